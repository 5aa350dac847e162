// Stand-in for Microsoft.AspNetCore.Components.WebView.Maui.BlazorWebViewHandler on Windows, where
// it hosts the page in a WinUI WebView2. Here its platform view is the WebView2 stand-in, and it
// plays the WebView2 window: it serves the host page on a loopback address to any browser.
// Each request goes first through BlazorWebView.WebResourceRequested, then to the static files
// (wwwroot next to the app, _framework/blazor.webview.js, _content/<library>/...), then to the host
// page, into which a small bridge script is put. Each page that connects over the bridge's WebSocket
// gets its own WebViewManager on the app's services, as the real control has one per page.
using System.Reflection;
using JalraFen.StandIns;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Handlers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.AspNetCore.Components.WebView.Maui;

/// <summary>Hands a <see cref="BlazorWebView"/> its WebView2 and serves its page.</summary>
public class BlazorWebViewHandler() : ViewHandler<BlazorWebView, WebView2>(new PropertyMapper<BlazorWebView, BlazorWebViewHandler>())
{
    /// <summary>The path of the bridge's WebSocket.</summary>
    internal const string BridgePath = "/_webview/bridge";

    private static readonly string BridgeScript = ReadBridgeScript();
    private readonly JSComponentConfigurationStore jsComponents = new();
    private WebApplication? web;
    private BridgeWebViewManager? currentPage;

    protected override WebView2 CreatePlatformView() => new();

    /// <summary>Serves the page at <paramref name="address"/> and initializes the web view.</summary>
    /// <returns>The address served (with the port chosen when it was 0).</returns>
    internal async Task<Uri> ServeAsync(Uri address)
    {
        var view = VirtualView;
        var hostPage = view.HostPage ?? throw new InvalidOperationException("BlazorWebView.HostPage is not set.");
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
        {
            ContentRootPath = AppContext.BaseDirectory,
            // The host page's folder is the web root, as it is the real control's content root.
            WebRootPath = Path.Combine(AppContext.BaseDirectory, Path.GetDirectoryName(hostPage) ?? ""),
        });
        // Serves the static web assets of the app and its libraries (blazor.webview.js,
        // _content/<library>/...) from where the build left them, in any environment.
        builder.WebHost.UseStaticWebAssets();
        builder.WebHost.UseUrls(address.GetLeftPart(UriPartial.Authority));
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        web = builder.Build();
        var files = web.Environment.WebRootFileProvider;
        var hostPageName = Path.GetFileName(hostPage);

        web.UseWebSockets();
        web.Use(async (context, next) =>
        {
            if (context.Request.Path != BridgePath && await AnsweredByViewAsync(view, context))
                return;
            await next(context);
        });
        web.Map(BridgePath, context => ConnectAsync(context, files, hostPageName));
        web.MapGet("/" + hostPageName, context => SendHostPageAsync(context, files, hostPageName));
        web.UseStaticFiles();
        // The fallback skips paths with a file extension: those are files, found or not.
        web.MapFallback(context => SendHostPageAsync(context, files, hostPageName));
        await web.StartAsync();

        // With no page connected the web view shows a blank page, and that is what prints.
        PlatformView.Initialize(() => currentPage?.PrintAsync() ?? Task.FromResult<PrintedPage?>(new PrintedPage("", "about:blank", "")));
        await WebViewDispatcher.Main.InvokeAsync(() => view.OnInitialized(new BlazorWebViewInitializedEventArgs(PlatformView)));
        return new Uri(web.Urls.First().TrimEnd('/') + "/");
    }

    /// <summary>Completes when the server stops (Ctrl+C or <see cref="StopAsync"/>).</summary>
    internal Task WaitForShutdownAsync(CancellationToken cancellationToken) =>
        web?.WaitForShutdownAsync(cancellationToken) ?? Task.CompletedTask;

    /// <summary>Stops serving.</summary>
    internal async Task StopAsync()
    {
        if (web is not null)
        {
            await web.StopAsync();
            await web.DisposeAsync();
        }
    }

    /// <summary>Raises WebResourceRequested on the UI dispatcher and sends the handler's answer.</summary>
    private static async Task<bool> AnsweredByViewAsync(BlazorWebView view, HttpContext context)
    {
        var args = new global::WebViewWebResourceRequestedEventArgs(new Uri(context.Request.GetEncodedUrl()), context.Request.Method);
        await WebViewDispatcher.Main.InvokeAsync(() => view.OnWebResourceRequested(args));
        if (!args.Handled)
            return false;
        if (args.Response is not { } response)
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return true;
        }
        context.Response.StatusCode = response.Code;
        context.Features.GetRequiredFeature<IHttpResponseFeature>().ReasonPhrase = response.Reason;
        context.Response.ContentType = response.ContentType;
        await using var body = await response.Content;
        if (body is not null)
            await body.CopyToAsync(context.Response.Body, context.RequestAborted);
        return true;
    }

    /// <summary>The host page with the bridge script before its end.</summary>
    private static async Task SendHostPageAsync(HttpContext context, IFileProvider files, string hostPageName)
    {
        var file = files.GetFileInfo(hostPageName);
        if (!file.Exists)
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }
        string html;
        using (var reader = new StreamReader(file.CreateReadStream()))
            html = await reader.ReadToEndAsync();
        var end = html.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
        html = html.Insert(end < 0 ? html.Length : end, "<script>" + BridgeScript + "</script>\n");
        context.Response.ContentType = "text/html; charset=utf-8";
        context.Response.Headers.CacheControl = "no-store";
        await context.Response.WriteAsync(html);
    }

    /// <summary>One page: a WebViewManager over the page's WebSocket, until the page goes.</summary>
    private async Task ConnectAsync(HttpContext context, IFileProvider files, string hostPageName)
    {
        if (!context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }
        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        var baseUri = new Uri($"{context.Request.Scheme}://{context.Request.Host}/");
        var page = new BridgeWebViewManager(Services ?? throw new InvalidOperationException("The handler has no MauiContext."),
            baseUri, files, jsComponents, hostPageName, socket, PlatformView.CoreWebView2!);
        foreach (var root in VirtualView.RootComponents)
        {
            await page.AddRootComponentAsync(root.ComponentType ?? throw new InvalidOperationException("RootComponent.ComponentType is not set."),
                root.Selector ?? throw new InvalidOperationException("RootComponent.Selector is not set."),
                ParameterView.FromDictionary(root.Parameters ?? new Dictionary<string, object?>()));
        }
        // The newest page is the one the web view shows (and prints).
        currentPage = page;
        try
        {
            await page.RunAsync(context.RequestAborted);
        }
        finally
        {
            Interlocked.CompareExchange(ref currentPage, null, page);
            await WebViewDispatcher.Main.InvokeAsync(() => page.DisposeAsync().AsTask());
        }
    }

    private static string ReadBridgeScript()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("bridge.js")!;
        return new StreamReader(stream).ReadToEnd();
    }
}
