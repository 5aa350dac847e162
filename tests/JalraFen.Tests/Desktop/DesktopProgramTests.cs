/*
 * Runs the desktop program as DesktopProgram.Start builds it against ServerFixture's server and
 * checks four things: start-up session restore, PDF saving, the account page link and file
 * logging. Start can take an existing home folder, and this is how state written by one run is
 * found by the next.
 */
using Bunit;
using JalraFen.Desktop;
using JalraFen.Desktop.Components;
using JalraFen.Desktop.Core;
using JalraFen.Desktop.Core.Auth;
using JalraFen.StandIns;
using JalraFen.Tests.Support;
using JalraFen.UI.Hosting;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Hosting;

namespace JalraFen.Tests.Desktop;

/// <summary>These tests change process-wide settings (HOME, JALRAFEN_SERVER…): they run alone.</summary>
[CollectionDefinition(nameof(DesktopProgramTests), DisableParallelization = true)]
public class DesktopProgramCollection;

/// <summary>The desktop jobs through the program as MauiProgram builds it, against the server stand-in.</summary>
[Collection(nameof(DesktopProgramTests))]
public class DesktopProgramTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task D1_AStoredSession_IsRestoredAtStart_AndRoutesShowsHome()
    {
        var tokens = await server.GetTokensAsync("d1-program@jalrafen.test");
        string home;
        // The first run only writes the refresh token into its token store and keeps its home
        // folder. It is disposed before the second run starts on that folder.
        await using (var first = DesktopProgram.Start(server))
        {
            await first.Services.GetRequiredService<ITokenStore>().WriteAsync(tokens.RefreshToken, CancellationToken.None);
            home = first.Home;
        }

        // The second run reuses the first run's home folder, so it finds the stored refresh token
        // at start.
        await using var app = DesktopProgram.Start(server, home);
        using var context = app.CreateContext();
        // Routes waits for the start-up restore; once it is done, Home renders at once.
        await app.Services.GetRequiredService<DesktopSessionHost>().Startup;
        var routes = context.Render<Routes>();

        // A main h1 of "Bienvenue" is taken as the Home page, and the restored session's email
        // must be this user's.
        Assert.Equal("Bienvenue", routes.Find("main h1").TextContent);
        Assert.Equal("d1-program@jalrafen.test", app.Services.GetRequiredService<DesktopAuthService>().Session?.Email);
    }

    [Fact]
    public async Task D5_SavePdf_WritesAPdfFile()
    {
        await using var app = DesktopProgram.Start(server);
        await using var head = LoopbackHead.Create(app.App);
        // Port 0 lets the system choose a free port for the loopback head.
        await head.StartAsync("http://127.0.0.1:0/");
        await using var scope = app.Services.CreateAsyncScope();

        // The title holds ':' and '?', and the expected file name under home/saved shows each one
        // replaced by '_'.
        Assert.True(await scope.ServiceProvider.GetRequiredService<IAppShell>().SavePdfAsync("Compte rendu: lundi?"));

        // "%PDF-" is the header that every PDF file begins with.
        Assert.StartsWith("%PDF-", File.ReadAllText(Path.Combine(app.Home, "saved", "Compte rendu_ lundi_.pdf")));
    }

    [Fact]
    public async Task D8_OpenAccountPage_SendsTheBrowserToTheServersAccountPage()
    {
        await using var app = DesktopProgram.Start(server);
        await using var head = LoopbackHead.Create(app.App);
        var opened = new List<Uri>();
        void OnOpened(Uri uri) => opened.Add(uri);
        // Opened is a static event, so the handler is removed in finally to keep it out of other
        // tests.
        BrowserLauncher.Opened += OnOpened;
        try
        {
            await using var scope = app.Services.CreateAsyncScope();
            await scope.ServiceProvider.GetRequiredService<IAppShell>().OpenAccountPageAsync("Account/Manage");
        }
        finally
        {
            BrowserLauncher.Opened -= OnOpened;
        }

        // The relative path is joined onto the server's base address.
        Assert.Equal(new Uri(server.BaseAddress, "Account/Manage"), Assert.Single(opened));
    }

    [Fact]
    public async Task D9_ALogLine_LandsUnderTheDataDirectory()
    {
        await using var app = DesktopProgram.Start(server);
        app.Services.GetRequiredService<ILogger<DesktopProgramTests>>().LogWarning("Ligne du journal D9");

        var logs = Path.Combine(app.Services.GetRequiredService<DesktopOptions>().DataDirectory, "logs");
        // The logger's output is expected in exactly one file under DataDirectory/logs.
        Assert.Contains("Ligne du journal D9", File.ReadAllText(Assert.Single(Directory.GetFiles(logs))));
    }
}
