// Stand-in for MAUI's Windows head (MauiWinUIApplication and its window), which is WinUI's and
// cannot run here. It does what that head does at start: sets IPlatformApplication.Current,
// installs the platform part (PlatformStandIns), creates the App's window and gives the window and
// its BlazorWebView their handlers (whose platform views are the WinUI stand-ins). Then it serves
// the page on a loopback address (setting JALRAFEN_DESKTOP_URL) to the person's own browser.
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Maui;
using Microsoft.Maui.Hosting;
using Microsoft.Extensions.DependencyInjection;
using MauiWindow = Microsoft.Maui.Controls.Window;

namespace JalraFen.StandIns;

/// <summary>The app's start on this machine: its window, served to a browser.</summary>
public sealed class LoopbackHead : IAsyncDisposable
{
    /// <summary>The setting with the address to serve on (a loopback address; port 0 picks a free one).</summary>
    public const string UrlSetting = "JALRAFEN_DESKTOP_URL";

    /// <summary>The address served when the setting is not given.</summary>
    public const string DefaultUrl = "http://127.0.0.1:7240/";

    private readonly BlazorWebViewHandler webViewHandler;

    private LoopbackHead(MauiWindow window, BlazorWebView webView, BlazorWebViewHandler webViewHandler)
    {
        Window = window;
        WebView = webView;
        this.webViewHandler = webViewHandler;
    }

    /// <summary>The App's window.</summary>
    public MauiWindow Window { get; }

    /// <summary>The window's BlazorWebView, the one served.</summary>
    public BlazorWebView WebView { get; }

    /// <summary>Creates the App's window of <paramref name="app"/> with its handlers.</summary>
    public static LoopbackHead Create(MauiApp app)
    {
        PlatformStandIns.Install();
        var application = app.Services.GetRequiredService<IApplication>();
        IPlatformApplication.Current = new PlatformApplication(app.Services, application);
        var context = new MauiContext(app.Services);
        var window = (MauiWindow)application.CreateWindow(new ActivationState(context));
        var windowHandler = new WinUIWindowHandler();
        windowHandler.SetMauiContext(context);
        window.Handler = windowHandler;

        var webView = Descendants(window).OfType<BlazorWebView>().FirstOrDefault()
            ?? throw new InvalidOperationException("The App's window has no BlazorWebView.");
        var webViewHandler = new BlazorWebViewHandler();
        webViewHandler.SetMauiContext(context);
        webView.Handler = webViewHandler;
        return new LoopbackHead(window, webView, webViewHandler);
    }

    /// <summary>
    /// Serves the page on <paramref name="url"/>, or else on the setting JALRAFEN_DESKTOP_URL, or
    /// else on <see cref="DefaultUrl"/>.
    /// </summary>
    /// <returns>The address to open in a browser.</returns>
    public Task<Uri> StartAsync(string? url = null)
    {
        var address = new Uri(url ?? (Environment.GetEnvironmentVariable(UrlSetting) is { Length: > 0 } set ? set : DefaultUrl));
        // The page holds the person's session: it is served to this machine only.
        if (!address.IsLoopback)
            throw new ArgumentException($"{UrlSetting} must be a loopback address, not {address}.");
        return webViewHandler.ServeAsync(address);
    }

    /// <summary>Completes when serving stops (Ctrl+C, SIGTERM or <see cref="DisposeAsync"/>).</summary>
    public Task WaitForShutdownAsync(CancellationToken cancellationToken = default) =>
        webViewHandler.WaitForShutdownAsync(cancellationToken);

    /// <summary>Stops serving.</summary>
    public async ValueTask DisposeAsync() => await webViewHandler.StopAsync();

    private static IEnumerable<IVisualTreeElement> Descendants(IVisualTreeElement element) =>
        element.GetVisualChildren().SelectMany(child => Descendants(child).Prepend(child));

    /// <summary>What MauiWinUIApplication is to IPlatformApplication: the app's services and application.</summary>
    private sealed class PlatformApplication(IServiceProvider services, IApplication application) : IPlatformApplication
    {
        public IServiceProvider Services { get; } = services;

        public IApplication Application { get; } = application;
    }
}
