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
public class DesktopProgramTests(ServerFixture server) : IClassFixture<ServerFixture>, IDisposable
{
    private static readonly string[] Settings = ["HOME", "XDG_DATA_HOME", "XDG_CONFIG_HOME", "JALRAFEN_SERVER", "JALRAFEN_SAVE_DIR"];
    private readonly Dictionary<string, string?> saved = Settings.ToDictionary(s => s, Environment.GetEnvironmentVariable);
    private readonly string home = Directory.CreateTempSubdirectory("jalrafen-home").FullName;

    [Fact]
    public async Task D1_AStoredSession_IsRestoredAtStart_AndRoutesShowsHome()
    {
        var tokens = await server.GetTokensAsync("d1-program@jalrafen.test");
        await using (var first = Start())
        {
            await first.Services.GetRequiredService<ITokenStore>().WriteAsync(tokens.RefreshToken, CancellationToken.None);
        }

        await using var app = Start();
        using var context = new BunitContext();
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        context.Services.AddFallbackServiceProvider(app.Services);
        // bunit puts placeholders in place of the app's session-backed provider and authorization.
        context.Services.AddSingleton(app.Services.GetRequiredService<AuthenticationStateProvider>());
        context.Services.AddSingleton(app.Services.GetRequiredService<IAuthorizationService>());
        context.Services.AddSingleton(app.Services.GetRequiredService<IAuthorizationPolicyProvider>());
        // Routes waits for the start-up restore; once it is done, Home renders at once.
        await app.Services.GetRequiredService<DesktopSessionHost>().Startup;
        var routes = context.Render<Routes>();

        Assert.Equal("Bienvenue", routes.Find("main h1").TextContent);
        Assert.Equal("d1-program@jalrafen.test", app.Services.GetRequiredService<DesktopAuthService>().Session?.Email);
    }

    [Fact]
    public async Task D5_SavePdf_WritesAPdfFile()
    {
        var folder = Path.Combine(home, "saved");
        Environment.SetEnvironmentVariable("JALRAFEN_SAVE_DIR", folder);
        await using var app = Start();
        await using var head = LoopbackHead.Create(app);
        await head.StartAsync("http://127.0.0.1:0/");
        await using var scope = app.Services.CreateAsyncScope();

        Assert.True(await scope.ServiceProvider.GetRequiredService<IAppShell>().SavePdfAsync("Compte rendu: lundi?"));

        Assert.StartsWith("%PDF-", File.ReadAllText(Path.Combine(folder, "Compte rendu_ lundi_.pdf")));
    }

    [Fact]
    public async Task D8_OpenAccountPage_SendsTheBrowserToTheServersAccountPage()
    {
        await using var app = Start();
        await using var head = LoopbackHead.Create(app);
        var opened = new List<Uri>();
        void OnOpened(Uri uri) => opened.Add(uri);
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

        Assert.Equal(new Uri(server.BaseAddress, "Account/Manage"), Assert.Single(opened));
    }

    [Fact]
    public async Task D9_ALogLine_LandsUnderTheDataDirectory()
    {
        await using var app = Start();
        app.Services.GetRequiredService<ILogger<DesktopProgramTests>>().LogWarning("Ligne du journal D9");

        var logs = Path.Combine(app.Services.GetRequiredService<DesktopOptions>().DataDirectory, "logs");
        Assert.Contains("Ligne du journal D9", File.ReadAllText(Assert.Single(Directory.GetFiles(logs))));
    }

    public void Dispose()
    {
        foreach (var (name, value) in saved)
        {
            Environment.SetEnvironmentVariable(name, value);
        }
    }

    /// <summary>Starts the program in a home of its own, against the stand-in.</summary>
    private MauiApp Start()
    {
        Environment.SetEnvironmentVariable("HOME", home);
        // As on Windows, the local application data folder exists before the program starts.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(home, "data")).FullName);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, "config"));
        Environment.SetEnvironmentVariable("JALRAFEN_SERVER", server.BaseAddress.AbsoluteUri);
        return MauiProgram.CreateMauiApp();
    }
}
