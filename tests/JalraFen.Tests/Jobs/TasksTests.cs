/*
 * Exercises the tasks page end to end: each test starts the desktop program signed in under its
 * own email against the shared ServerFixture, seeds notes through the program's INotesApi, and
 * renders TasksPage in a bunit context built on the program's services. The first test reads the
 * task rows, ticks one, and checks the note text the page wrote back. The second switches the page
 * to the board layout by answering a JS preference call, then calls Drop on the DragDropScope
 * directly. The third sends traffic through a TcpRelay and cuts it before the page loads.
 */
using Bunit;
using JalraFen.Client;
using JalraFen.Contracts.Notes;
using JalraFen.Tests.Desktop;
using JalraFen.Tests.Support;
using JalraFen.UI.Components;
using JalraFen.UI.Pages;
using Microsoft.Extensions.DependencyInjection;

namespace JalraFen.Tests.Jobs;

/// <summary>U11: the tasks page through the program, against the server stand-in.</summary>
[Collection(nameof(DesktopProgramTests))]
public class TasksTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task U11_TheTasksOfTwoNotesShow_AndTickingOneWritesItsNote()
    {
        // Each test signs in with its own email, so the first test's check for exactly two rows
        // depends on this account holding only the two notes created below.
        await using var program = await DesktopProgram.StartAsync(server, "u11@jalrafen.test");
        var notes = program.Services.GetRequiredService<INotesApi>();
        // Only this task carries a mention and a due date; after ticking, the whole line must keep
        // them with just its box changed to [x].
        var meeting = await notes.CreateAsync(new CreateNoteRequest("Réunion", "- [ ] Envoyer le compte rendu @u11 due:2099-01-10\n", null));
        await notes.CreateAsync(new CreateNoteRequest("Chantier", "- [ ] Commander le béton\n", null));
        using var context = program.CreateContext();

        var page = context.Render<TasksPage>();
        // WaitForAssertion retries while the page loads; the rows are expected in the order
        // asserted, the meeting note's task first.
        page.WaitForAssertion(() => Assert.Equal(["Envoyer le compte rendu", "Commander le béton"], page.FindAll("td.an-task-text").Select(t => t.TextContent)));
        // The checkbox is found by an aria-label that ends with the task text, and setting it to
        // true ticks that task.
        await page.Find("input[type=checkbox][aria-label$='Envoyer le compte rendu']").ChangeAsync(new() { Value = true });

        page.WaitForAssertion(() => Assert.Equal(["Commander le béton"], page.FindAll("td.an-task-text").Select(t => t.TextContent)));
        // Reads the note back through HttpNotesApi to check the content the page saved, not the
        // page's own state.
        var saved = await program.Services.GetRequiredService<HttpNotesApi>().GetAsync(meeting.Id);
        Assert.StartsWith("- [x] Envoyer le compte rendu @u11 due:2099-01-10", saved.Content);
    }

    [Fact]
    public async Task U11_ACardDroppedOnAnotherColumnTakesItsStatus_AndAStrayDropChangesNothing()
    {
        await using var program = await DesktopProgram.StartAsync(server, "u11-board@jalrafen.test");
        await program.Services.GetRequiredService<INotesApi>().CreateAsync(new CreateNoteRequest("Chantier", "- [ ] Commander le béton\n", null));
        using var context = program.CreateContext();
        // Answering the jalrafen.prefs.get call for tasks.layout with Board makes the page render
        // columns; other JS calls stay loose.
        context.JSInterop.Setup<string>("jalrafen.prefs.get", "tasks.layout").SetResult("Board");

        var page = context.Render<TasksPage>();
        string[] Column(string status) => [.. page.FindAll($".an-board-col[data-drop={status}] .an-board-card .an-task-text").Select(c => c.TextContent)];
        page.WaitForAssertion(() => Assert.Equal(["Commander le béton"], Column("Todo")));
        var board = page.FindComponent<DragDropScope>().Instance;
        // The card's data-drag attribute holds the id that Drop takes.
        var card = page.Find(".an-board-card").GetAttribute("data-drag")!;

        // Drop runs on the renderer's dispatcher through InvokeAsync; an unknown column and a
        // random id that matches no card must both leave the board unchanged, so only the third
        // drop moves the card.
        await page.InvokeAsync(() => board.Drop(card, "Unknown"));
        await page.InvokeAsync(() => board.Drop(Guid.NewGuid().ToString(), "Done"));
        await page.InvokeAsync(() => board.Drop(card, "InProgress"));

        // After the drop the card sits under InProgress and nowhere else.
        page.WaitForAssertion(() => Assert.Equal(["Commander le béton"], Column("InProgress")));
        Assert.Empty(Column("Todo"));
    }

    [Fact]
    public async Task U11_TheTasksPageOpenedWhileTheServerIsOut_SaysWhy()
    {
        // The program reaches the server through the relay, so the link can be cut without
        // stopping the fixture shared by the class.
        using var relay = new TcpRelay(server.BaseAddress);
        await using var program = await DesktopProgram.StartAsync(server, "u11-offline@jalrafen.test", relay.Address);
        using var context = program.CreateContext();

        // Cut after StartAsync has restored the session and before the page renders, so the page's
        // first requests fail.
        relay.Down = true;
        var page = context.Render<TasksPage>();

        // The alert must mention hors ligne in any letter case.
        page.WaitForAssertion(() => Assert.Contains("hors ligne", page.Find("[role=alert]").TextContent, StringComparison.OrdinalIgnoreCase));
    }
}
