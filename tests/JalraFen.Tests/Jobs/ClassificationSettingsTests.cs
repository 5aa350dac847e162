/*
 * Tests the classification settings card for a team owner. It adds a level, renames, moves and
 * marks levels as default, sets the policy domains and saves. It then reads the saved settings
 * back through IClassificationApi and through the ClassificationStore that the note editor uses.
 */
using Bunit;
using JalraFen.Contracts.Notes;
using JalraFen.Tests.Desktop;
using JalraFen.Tests.Support;
using JalraFen.UI.Components.Notes;
using JalraFen.UI.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace JalraFen.Tests.Jobs;

/// <summary>U6 (workspace part): the owner edits the team's classification levels and policy.</summary>
[Collection(nameof(DesktopProgramTests))]
public class ClassificationSettingsTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task U6_ClassificationSettingsCard_AddsReordersAndSaves_AndTheEditorsStoreOffersTheNewLevels()
    {
        // The account needs a team workspace that it owns.
        await Team.CreateAsync(server, "u6-owner@acme.test");
        await using var owner = await DesktopProgram.StartAsync(server, "u6-owner@acme.test");
        using var context = owner.CreateContext();
        // IsOwner makes the card editable.
        var card = context.Render<ClassificationSettingsCard>(p => p.Add(x => x.IsOwner, true));

        await card.On("button:contains('Ajouter un niveau')", e => e.Click());
        // Indices from the end (^3, ^1, ^2) select among the fields after the new level was added.
        await card.On("fieldset.an-cls-level input.an-input", e => e.Change("Restreint"), ^3);
        await card.On("fieldset.an-cls-level button[aria-label='Monter']", e => e.Click(), ^1);
        await card.On("fieldset.an-cls-level input[type=radio]", e => e.Change(true), ^2);
        await card.On("fieldset.an-cls-level input.an-input", e => e.Change("Publique"));
        await card.On("input[placeholder='exemple.fr, exemple.com']", e => e.Change("acme.test, acme.example"));
        await card.On("form", e => e.Submit());
        // The status message confirms that the save succeeded.
        card.WaitForAssertion(() => Assert.Equal("Classification enregistrée.", card.Find("[role=status]").TextContent));

        var saved = await owner.Services.GetRequiredService<IClassificationApi>().GetAsync();
        // The expected order fixes the combined result of the add, rename, move and default steps
        // above.
        Assert.Equal(["Publique", "Interne", "Confidentiel", "Restreint", "Secret"], saved.Levels.Select(l => l.Name));
        Assert.Equal("Restreint", saved.Levels.Single(l => l.IsDefault).Name);
        // The typed list is split on commas and trimmed into two domains.
        Assert.Equal(["acme.test", "acme.example"], saved.Policy!.Domains);
        // The note editor's classification menu reads the same store.
        var offered = await context.Services.GetRequiredService<ClassificationStore>().GetAsync();
        // The store returns the same level ids the API saved, within the same context.
        Assert.Equal(saved.Levels.Select(l => l.Id), offered!.Levels.Select(l => l.Id));
    }
}
