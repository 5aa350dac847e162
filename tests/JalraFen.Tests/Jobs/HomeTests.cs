/*
 * Opens Home in the desktop program after creating one note with tasks. It checks the recent note
 * link, the profile address, the count of open and late tasks, the task links and the "Note créée"
 * activity entry.
 */
using Bunit;
using JalraFen.Contracts.Notes;
using JalraFen.Tests.Desktop;
using JalraFen.Tests.Support;
using JalraFen.UI.Pages;
using Microsoft.Extensions.DependencyInjection;

namespace JalraFen.Tests.Jobs;

/// <summary>U1: Home, through the desktop program against the server stand-in.</summary>
[Collection(nameof(DesktopProgramTests))]
public class HomeTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task U1_Home_ShowsTheProfile_OpenAndLateTasks_RecentNotes_AndMyActivity()
    {
        await using var app = await DesktopProgram.StartAsync(server, "home@jalrafen.test");
        // One open task past due, one open task in the future and one done task give "2 open, 1
        // late".
        var note = await app.Services.GetRequiredService<INotesApi>().CreateAsync(new CreateNoteRequest("Réunion lundi",
            "- [ ] Envoyer le compte rendu due:2020-01-02\n- [ ] Préparer le budget due:2099-01-02\n- [x] Déjà fait", null));
        using var context = app.CreateContext();

        var home = context.Render<Home>();

        home.WaitForAssertion(() => Assert.Equal("Réunion lundi", home.Find($"section[aria-labelledby='recent-title'] a[href='notes/{note.Id}']").TextContent));
        Assert.Contains("home@jalrafen.test", home.Find("section[aria-labelledby='account-title']").TextContent);
        Assert.Equal("2 tâches ouvertes, dont 1 en retard", home.Find("section[aria-labelledby='tasks-title'] p.an-error").TextContent);
        // Every task link leads to the note that holds the task.
        Assert.All(home.FindAll("section[aria-labelledby='tasks-title'] li a"), a => Assert.Equal($"notes/{note.Id}", a.GetAttribute("href")));
        Assert.Contains("Note créée", home.Find("section[aria-labelledby='activity-title']").TextContent);
    }
}
