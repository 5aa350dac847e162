/*
 * Drives TemplatesPage on a single template through the program's services. The first test types a
 * body and a name, saves, and checks both the list entry and the copy held by the server; it then
 * duplicates the template and follows the navigation to the copy. The second test saves another
 * version behind the editor's back, so the editor's own save meets a conflict, then takes the
 * reload offered in the warning banner.
 */
using Bunit;
using JalraFen.Contracts.Notes;
using JalraFen.Contracts.Templates;
using JalraFen.Tests.Desktop;
using JalraFen.Tests.Support;
using JalraFen.UI.Pages;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace JalraFen.Tests.Jobs;

/// <summary>U12: the templates page and its editor through the program, against the server stand-in.</summary>
[Collection(nameof(DesktopProgramTests))]
public class TemplatesTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task U12_TheEditorSavesATemplate_AndDuplicatesIt()
    {
        await using var program = await DesktopProgram.StartAsync(server, "u12@jalrafen.test");
        var templates = program.Services.GetRequiredService<ITemplatesApi>();
        var created = await templates.CreateAsync(new CreateTemplateRequest("Réunion"));
        using var context = program.CreateContext();

        var page = context.Render<TemplatesPage>(p => p.Add(t => t.TemplateId, created.Id));
        await page.On("textarea.an-source", e => e.Input("## Décisions\n"));
        // The required input inside label.an-field is the name, as its value is later read back as
        // saved.Name.
        await page.On("label.an-field input[required]", e => e.Input("Compte rendu"));
        await page.On(".an-editor-actions .primary", e => e.ClickAsync(new()));

        page.WaitForAssertion(() => Assert.Equal("Compte rendu", page.Find("a.an-note-item .an-ellipsis").TextContent));
        var saved = await templates.GetAsync(created.Id);
        Assert.Equal(("Compte rendu", "## Décisions\n"), (saved.Name, saved.Body));

        // The first editor action button duplicates the template: a copy is created and the page
        // navigates to templates/{id}.
        await page.FindAll(".an-editor-actions button")[0].ClickAsync(new());

        // Single with a predicate fails unless exactly one template other than the original
        // exists.
        var copy = Assert.Single(await templates.ListAsync(), t => t.Id != created.Id);
        Assert.EndsWith($"templates/{copy.Id}", context.Services.GetRequiredService<NavigationManager>().Uri);
        Assert.Equal("## Décisions\n", (await templates.GetAsync(copy.Id)).Body);
    }

    [Fact]
    public async Task U12_AStaleSaveShowsTheConflict_AndReloadTakesTheOtherSave()
    {
        await using var program = await DesktopProgram.StartAsync(server, "u12-stale@jalrafen.test");
        var templates = program.Services.GetRequiredService<ITemplatesApi>();
        var created = await templates.CreateAsync(new CreateTemplateRequest("Réunion"));
        using var context = program.CreateContext();
        var page = context.Render<TemplatesPage>(p => p.Add(t => t.TemplateId, created.Id));
        await page.On("textarea.an-source", e => e.Input("Ma version"));

        // This save uses created.Version, the same version the editor holds, so the server moves
        // past it and the editor's save below is stale.
        await templates.SaveAsync(created.Id, new SaveTemplateRequest("Réunion", "", "Version d'ailleurs", NoteFontDto.Sans, [], [], "", created.Version));
        await page.On(".an-editor-actions .primary", e => e.ClickAsync(new()));

        // The warning banner's button reloads; after that the textarea holds the other save and no
        // banner is left.
        await page.On(".an-banner.warn button", e => e.ClickAsync(new()));
        page.WaitForAssertion(() => Assert.Equal("Version d'ailleurs", page.Find("textarea.an-source").GetAttribute("value")));
        Assert.Empty(page.FindAll(".an-banner"));
    }
}
