using Bunit;
using JalraFen.Client;
using JalraFen.Contracts.Account;
using JalraFen.Contracts.Notes;
using JalraFen.Contracts.Tasks;
using JalraFen.Tests.Support;
using JalraFen.UI.Hosting;
using JalraFen.UI.Pages;
using Microsoft.Extensions.DependencyInjection;

namespace JalraFen.Tests.UI;

public class HomeTests(ServerFixture server) : BunitContext, IClassFixture<ServerFixture>
{
    [Fact]
    public async Task Home_shows_the_recent_notes()
    {
        var http = await server.SignInAsync("home@jalrafen.test");
        var notes = new HttpNotesApi(http);
        var note = await notes.CreateAsync(new CreateNoteRequest("Réunion lundi", "# Ordre du jour", null, null, DateTimeOffset.Now, null));
        Services.AddLocalization();
        Services.AddSingleton<INotesApi>(notes);
        Services.AddSingleton<ITasksApi>(new HttpTasksApi(http));
        Services.AddSingleton<IAccountApi>(new HttpAccountApi(http));
        Services.AddScoped<IAppShell, WebAppShell>();

        var page = Render<Home>();

        page.WaitForAssertion(() =>
            Assert.Equal("Réunion lundi", page.Find($"section[aria-labelledby='recent-title'] a[href='notes/{note.Id}']").TextContent));
    }
}
