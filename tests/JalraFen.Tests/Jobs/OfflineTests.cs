using Bunit;
using JalraFen.Client;
using JalraFen.Contracts;
using JalraFen.Contracts.Notes;
using JalraFen.Tests.Desktop;
using JalraFen.Tests.Support;
using JalraFen.Desktop.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace JalraFen.Tests.Jobs;

/// <summary>
/// D3 through the screens (the offline classes alone are in DesktopServerTests): the editor saves
/// with the server cut, the layout counts it, and its "Sync now" button pushes it.
/// </summary>
[Collection(nameof(DesktopProgramTests))]
public class OfflineTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task D3_AnEditSavedOffline_ShowsOnTheBadge_AndSyncNowPushesIt()
    {
        using var relay = new TcpRelay(server.BaseAddress);
        await using var program = await DesktopProgram.StartAsync(server, "d3-ui@jalrafen.test", relay.Address);
        var notes = program.Services.GetRequiredService<INotesApi>();
        var note = await notes.CreateAsync(new CreateNoteRequest("Plan", "v1", null));
        await notes.ClassifyAsync(note.Id, new ClassifyNoteRequest(note.ClassificationId, true));
        using var context = program.CreateContext();
        context.Services.GetRequiredService<NavigationManager>().NavigateTo("notes/" + note.Id);
        var layout = context.Render<Routes>();

        // The note is open (and so kept locally) before the network drops.
        layout.WaitForElement("textarea.an-source");
        relay.Down = true;
        await layout.On("textarea.an-source", e => e.Input("écrit hors ligne"));

        layout.WaitForAssertion(() => Assert.Equal("1", layout.Find(".an-sync-badge").TextContent), TimeSpan.FromSeconds(5));
        Assert.Contains("offline", layout.Find(".an-sync").ClassName);
        // The list, read from the local copy while the edit waits, keeps the note's private flag.
        Assert.True((await notes.ListAsync(new NoteQuery())).Single().IsPrivate);

        relay.Down = false;
        await layout.On(".an-sync", e => e.Click());

        layout.WaitForAssertion(() => Assert.Empty(layout.FindAll(".an-sync-badge")), TimeSpan.FromSeconds(5));
        var elsewhere = new HttpNotesApi(await server.SignInAsync("d3-ui@jalrafen.test"));
        Assert.Equal("écrit hors ligne", (await elsewhere.GetAsync(note.Id)).Content);
    }
}
