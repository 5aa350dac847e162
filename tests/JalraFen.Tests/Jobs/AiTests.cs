/*
 * Exercises the AI features through the desktop program. One test saves a provider preset from the
 * settings page and watches the status chip switch from warning to ok. Two tests use
 * ConfiguredNoteAsync to save AI settings through IAiApi and create a note, then run the assistant
 * on that note in the editor: one inserts a summary, one inserts only the ticked actions. The last
 * test revokes the program's own device before opening the assistant and expects the
 * session-expired message.
 */
using Bunit;
using JalraFen.Contracts.Account;
using JalraFen.Contracts.Ai;
using JalraFen.Contracts.Notes;
using JalraFen.Tests.Desktop;
using JalraFen.Tests.Support;
using JalraFen.UI.Components.Ai;
using JalraFen.UI.Components.Notes;
using JalraFen.UI.Pages;
using Microsoft.Extensions.DependencyInjection;

namespace JalraFen.Tests.Jobs;

/// <summary>U9: AI settings, the status chip and the assistant on a note, through the program, against the server stand-in.</summary>
[Collection(nameof(DesktopProgramTests))]
public class AiTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task U9_SettingsSaveAPreset_AndTheStatusChipShowsTheProvider()
    {
        await using var program = await DesktopProgram.StartAsync(server, "u9-settings@jalrafen.test");
        using var context = program.CreateContext();
        var chip = context.Render<AiStatusChip>();
        // With nothing set up, the chip is a warning link to the settings page.
        chip.WaitForAssertion(() => Assert.Equal("settings", chip.Find("a.an-chip.warn").GetAttribute("href")));

        var page = context.Render<SettingsPage>();
        // The AI fieldset stays disabled until the page has loaded the settings; clicking earlier
        // would miss it.
        page.WaitForAssertion(() => Assert.False(page.Find("section[aria-labelledby=ai-title] fieldset").HasAttribute("disabled")));
        // The preset button fills in the provider and model; only the key is typed.
        await page.FindAll("section[aria-labelledby=ai-title] .an-tag-cloud button").Single(b => b.TextContent == "Mistral AI").ClickAsync(new());
        await page.On("section[aria-labelledby=ai-title] input[type=password]", e => e.Input("sk-test-1234"));
        await page.On("section[aria-labelledby=ai-title] .an-btn.primary", e => e.ClickAsync(new()));

        // The ok chip's title shows provider and model joined by " · ".
        chip.WaitForAssertion(() => Assert.Equal("mistral · mistral-small-latest", chip.Find(".an-chip.ok").GetAttribute("title")));
    }

    [Fact]
    public async Task U9_TheAssistantInsertsASummaryIntoTheNote()
    {
        await using var program = await DesktopProgram.StartAsync(server, "u9-summary@jalrafen.test");
        var note = await ConfiguredNoteAsync(program, "Réunion avec le client. Le budget est validé.");
        using var context = program.CreateContext();
        var editor = context.Render<NoteEditor>(p => p.Add(e => e.NoteId, note.Id));

        // Opens the assistant, picks its first action, then the first button of the result, which
        // inserts it.
        await editor.On("button[aria-label=Assistant]", e => e.ClickAsync(new()));
        await editor.On(".an-ai-actions button", e => e.ClickAsync(new()));
        await editor.On(".an-ai-buttons button", e => e.ClickAsync(new()));

        // The summary is appended as a "## Résumé" section; with this server fixture its text
        // matches the note text.
        Assert.EndsWith("## Résumé\n\nRéunion avec le client. Le budget est validé.\n", editor.Find("textarea.an-source").GetAttribute("value"));
    }

    [Fact]
    public async Task U9_OnlyTickedActionsAreAdded_AtTheEndOfTheNotesActionsSection()
    {
        await using var program = await DesktopProgram.StartAsync(server, "u9-actions@jalrafen.test");
        // Two sentences that read as tasks, plus an existing Actions section with one task and a
        // following section that must stay after it.
        var note = await ConfiguredNoteAsync(program,
            "Marie doit envoyer le devis @marie due:2099-01-15. Paul va appeler le fournisseur @paul.\n\n## Actions\n- [ ] Réserver la salle\n\n## Suite\nFin.\n");
        using var context = program.CreateContext();
        var editor = context.Render<NoteEditor>(p => p.Add(e => e.NoteId, note.Id));

        await editor.On("button[aria-label=Assistant]", e => e.ClickAsync(new()));
        // The last action button proposes tasks from the text.
        await editor.On(".an-ai-actions button:last-child", e => e.ClickAsync(new()));
        // Unticks the second proposal, so only the first one is added.
        await editor.WaitForElements(".an-ai-list input[type=checkbox]")[1].ChangeAsync(new() { Value = false });
        await editor.On(".an-ai-panel .an-card button", e => e.ClickAsync(new()));

        // The existing task gains a "^t-" marker, the ticked task is added after it inside Actions
        // and before "## Suite", and the unticked one is absent.
        Assert.Matches(@"## Actions\n- \[ \] Réserver la salle \^t-\w+\n- \[ \] Marie doit envoyer le devis @marie due:2099-01-15\n\n## Suite",
            editor.Find("textarea.an-source").GetAttribute("value"));
    }

    [Fact]
    public async Task U9_TheAssistantOpenedOnceThisComputerIsSignedOut_SaysWhy()
    {
        await using var program = await DesktopProgram.StartAsync(server, "u9-revoked@jalrafen.test");
        // No AI settings are saved here; only a note is needed.
        var note = await program.Services.GetRequiredService<INotesApi>().CreateAsync(new CreateNoteRequest("Point projet", "Budget validé.", null));
        using var context = program.CreateContext();
        var editor = context.Render<NoteEditor>(p => p.Add(e => e.NoteId, note.Id));
        editor.WaitForElement("textarea.an-source");

        // The device is revoked from the account's list of devices.
        var devices = program.Services.GetRequiredService<IAccountDataApi>();
        // The account's single device is this program's own, so revoking it ends the program's
        // session.
        await devices.RevokeDeviceAsync(Assert.Single(await devices.ListDevicesAsync()).Id);
        await editor.On("button[aria-label=Assistant]", e => e.ClickAsync(new()));

        // The panel reports the lost session instead of failing silently.
        editor.WaitForAssertion(() => Assert.Equal("Session expirée : reconnectez-vous.", editor.Find(".an-ai-panel [role=alert]").TextContent));
    }

    /// <summary>The workspace's AI set up, and a note with the given text.</summary>
    private static async Task<NoteDto> ConfiguredNoteAsync(DesktopProgram program, string content)
    {
        // Saves a Mistral set-up for the workspace directly through the API instead of the
        // settings page.
        await program.Services.GetRequiredService<IAiApi>().SaveSettingsAsync(
            new SaveAiSettingsRequest("mistral", "https://api.mistral.ai/v1", "mistral-small-latest", "sk-test-1234", true));
        return await program.Services.GetRequiredService<INotesApi>().CreateAsync(new CreateNoteRequest("Point projet", content, null));
    }
}
