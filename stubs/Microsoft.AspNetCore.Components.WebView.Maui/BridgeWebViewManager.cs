// Part of the BlazorWebView stand-in: the real WebViewManager (Microsoft.AspNetCore.Components.WebView)
// for one page, talking to it over the bridge's WebSocket instead of WebView2's postMessage.
// Blazor's messages (which blazor.webview.js sends and takes through window.external) pass as they
// are; the stand-in's own ones start with "__standin:" and carry JSON: the page's print text for
// CoreWebView2.PrintToPdfAsync, microphone requests for CoreWebView2.PermissionRequested, and
// navigations.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using JalraFen.StandIns;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.FileProviders;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.AspNetCore.Components.WebView.Maui;

internal sealed class BridgeWebViewManager : WebViewManager
{
    private const string Prefix = "__standin:";

    /// <summary>
    /// The address the real control gives its page on Windows. The page served here is that page,
    /// so permission requests name it, as WebView2 would.
    /// </summary>
    private static readonly Uri AppOrigin = new("https://0.0.0.1/");

    private readonly Uri baseUri;
    private readonly WebSocket socket;
    private readonly CoreWebView2 core;
    private readonly Channel<string> outbox = Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleReader = true });
    private readonly ConcurrentDictionary<int, TaskCompletionSource<PrintedPage?>> printing = new();
    private int lastId;

    public BridgeWebViewManager(IServiceProvider services, Uri baseUri, IFileProvider files, JSComponentConfigurationStore jsComponents,
        string hostPage, WebSocket socket, CoreWebView2 core)
        : base(services, WebViewDispatcher.Main, baseUri, files, jsComponents, hostPage)
    {
        this.baseUri = baseUri;
        this.socket = socket;
        this.core = core;
    }

    /// <summary>Asks the page for its print-view text; null if the page goes first.</summary>
    public Task<PrintedPage?> PrintAsync()
    {
        var id = Interlocked.Increment(ref lastId);
        var answer = new TaskCompletionSource<PrintedPage?>(TaskCreationOptions.RunContinuationsAsynchronously);
        printing[id] = answer;
        Send(new { op = "print", id });
        return answer.Task;
    }

    /// <summary>Carries the page's messages until it closes the socket.</summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        var sending = SendAllAsync(cancellationToken);
        try
        {
            var buffer = new byte[16 * 1024];
            var message = new MemoryStream();
            while (true)
            {
                var received = await socket.ReceiveAsync(buffer, cancellationToken);
                if (received.MessageType == WebSocketMessageType.Close)
                    break;
                message.Write(buffer, 0, received.Count);
                if (!received.EndOfMessage)
                    continue;
                var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                message.SetLength(0);
                if (text.StartsWith(Prefix, StringComparison.Ordinal))
                    OnBridgeMessage(JsonDocument.Parse(text[Prefix.Length..]).RootElement);
                else
                    MessageReceived(baseUri, text);
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException)
        {
            // The page went away.
        }
        finally
        {
            outbox.Writer.TryComplete();
            foreach (var answer in printing.Values)
                answer.TrySetResult(null);
            await sending;
        }
    }

    protected override void NavigateCore(Uri absoluteUri) => Send(new { op = "navigate", uri = absoluteUri.AbsoluteUri });

    protected override void SendMessage(string message) => outbox.Writer.TryWrite(message);

    private void OnBridgeMessage(JsonElement message)
    {
        var id = message.GetProperty("id").GetInt32();
        switch (message.GetProperty("op").GetString())
        {
            case "print" when printing.TryRemove(id, out var answer):
                answer.TrySetResult(new PrintedPage(message.GetProperty("title").GetString() ?? "",
                    message.GetProperty("uri").GetString() ?? "", message.GetProperty("text").GetString() ?? ""));
                break;
            case "permission":
                _ = AnswerPermissionAsync(id, message.GetProperty("path").GetString() ?? "/");
                break;
        }
    }

    /// <summary>Raises PermissionRequested on the UI dispatcher; only a Deny refuses the microphone.</summary>
    private async Task AnswerPermissionAsync(int id, string path)
    {
        var state = await Dispatcher.InvokeAsync(() =>
            core.RequestPermission(CoreWebView2PermissionKind.Microphone, new Uri(AppOrigin, path).AbsoluteUri));
        Send(new { op = "permission", id, allow = state != CoreWebView2PermissionState.Deny });
    }

    private void Send(object message) => outbox.Writer.TryWrite(Prefix + JsonSerializer.Serialize(message));

    /// <summary>Writes the queued messages one at a time, as a WebSocket needs.</summary>
    private async Task SendAllAsync(CancellationToken cancellationToken)
    {
        try
        {
            await foreach (var message in outbox.Reader.ReadAllAsync(cancellationToken))
                await socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, cancellationToken);
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException)
        {
            // The page went away.
        }
    }
}
