using Bunit;
using JalraFen.Desktop;
using JalraFen.Desktop.Core;
using JalraFen.Desktop.Core.Auth;
using JalraFen.UI.Hosting;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Hosting;

namespace JalraFen.Tests.Support;

/// <summary>
/// The desktop program as MauiProgram builds it, in a home of its own, against the server stand-in,
/// signed in as one email. It sets process-wide variables: use it only in the
/// <c>DesktopProgramTests</c> collection, whose tests never run in parallel.
/// </summary>
public sealed class DesktopProgram : IAsyncDisposable
{
    private static readonly string[] Settings = ["HOME", "XDG_DATA_HOME", "XDG_CONFIG_HOME", "JALRAFEN_SERVER", "JALRAFEN_SAVE_DIR"];
    private readonly Dictionary<string, string?> saved = Settings.ToDictionary(s => s, Environment.GetEnvironmentVariable);

    private DesktopProgram(ServerFixture server, string? home, Uri? address = null)
    {
        Home = home ?? Directory.CreateTempSubdirectory("jalrafen-home").FullName;
        Environment.SetEnvironmentVariable("HOME", Home);
        // As on Windows, the local application data folder exists before the program starts.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Home, "data")).FullName);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, "config"));
        Environment.SetEnvironmentVariable("JALRAFEN_SAVE_DIR", Path.Combine(Home, "saved"));
        Environment.SetEnvironmentVariable("JALRAFEN_SERVER", (address ?? server.BaseAddress).AbsoluteUri);
        App = MauiProgram.CreateMauiApp();
    }

    public string Home { get; }

    public MauiApp App { get; }

    public IServiceProvider Services => App.Services;

    /// <summary>Starts the program, signed out unless its home (a new one by default) holds a session.</summary>
    public static DesktopProgram Start(ServerFixture server, string? home = null) => new(server, home);

    /// <summary>
    /// Starts the program and signs it in as <paramref name="email"/> (a stored session restored); it
    /// reaches the server at <paramref name="address"/> when given (e.g. a <see cref="TcpRelay"/>).
    /// </summary>
    public static async Task<DesktopProgram> StartAsync(ServerFixture server, string email, Uri? address = null)
    {
        var tokens = await server.GetTokensAsync(email);
        var program = new DesktopProgram(server, null, address);
        await program.Services.GetRequiredService<DesktopSessionHost>().Startup;
        await program.Services.GetRequiredService<ITokenStore>().WriteAsync(tokens.RefreshToken, CancellationToken.None);
        Assert.True(await program.Services.GetRequiredService<DesktopAuthService>().TryRestoreAsync(CancellationToken.None));
        return program;
    }

    /// <summary>A bunit context whose services are the program's own (JS interop left loose).</summary>
    public BunitContext CreateContext()
    {
        // The machines running the tests are shared: a page's calls to the stand-in may take more than bunit's one second.
        BunitContext.DefaultWaitTimeout = TimeSpan.FromSeconds(10);
        var context = new BunitContext();
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        context.Services.AddFallbackServiceProvider(Services);
        // bunit puts placeholders in place of the app's session-backed provider and authorization.
        context.Services.AddSingleton(Services.GetRequiredService<AuthenticationStateProvider>());
        context.Services.AddSingleton(Services.GetRequiredService<IAuthorizationService>());
        context.Services.AddSingleton(Services.GetRequiredService<IAuthorizationPolicyProvider>());
        // The shell is scoped to the page, as in the web view: it navigates with bunit's NavigationManager.
        var shell = typeof(MauiProgram).Assembly.GetType("JalraFen.Desktop.Services.DesktopAppShell", true)!;
        context.Services.AddScoped(sp => (IAppShell)ActivatorUtilities.CreateInstance(Services, shell, sp.GetRequiredService<NavigationManager>()));
        return context;
    }

    public async ValueTask DisposeAsync()
    {
        await App.DisposeAsync();
        foreach (var (name, value) in saved)
        {
            Environment.SetEnvironmentVariable(name, value);
        }
    }
}
