#pragma warning disable CS0108
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
namespace JalraFen.Desktop
{
    public partial class MainPage : global::Microsoft.Maui.Controls.ContentPage
    {
        public MainPage()
        {
            InitializeComponent();
            blazorWebView.WebResourceRequested += OnWebResourceRequested;
            JalraFen.Desktop.Services.AppWebView.Current = blazorWebView;
            // CoreWebView2 is reached through this initialized event's web view, so the permission
            // hook is attached here rather than directly in the constructor.
            blazorWebView.BlazorWebViewInitialized += (_, e) =>
            {
                e.WebView.CoreWebView2.PermissionRequested += OnPermissionRequested;
            };
        }

        private static void OnPermissionRequested(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2PermissionRequestedEventArgs e)
        {
            if (e.PermissionKind != Microsoft.Web.WebView2.Core.CoreWebView2PermissionKind.Microphone)
                return;

            bool isLocal = Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) && uri.Host == "0.0.0.1";
            e.State = isLocal ? Microsoft.Web.WebView2.Core.CoreWebView2PermissionState.Allow : Microsoft.Web.WebView2.Core.CoreWebView2PermissionState.Deny;
            e.Handled = true;
        }

        private void OnWebResourceRequested(object? sender, WebViewWebResourceRequestedEventArgs e)
        {
            if (!e.Uri.AbsolutePath.StartsWith("/api/attachments/", StringComparison.OrdinalIgnoreCase))
                return;

            var id = JalraFen.Contracts.Notes.AttachmentLinks.TryParse(e.Uri.AbsolutePath);
            if (id is null)
                return;

            var cache = IPlatformApplication.Current.Services.GetRequiredService<JalraFen.Desktop.Core.Offline.AttachmentCache>();
            // Marked handled before any answer is set, so a request with a valid id always gets
            // one of the two responses below instead of the default handling.
            e.Handled = true;

            if (cache.TryGetCached(id.Value) is { } cached)
            {
                e.SetResponse(200, "OK", cached.Type, new MemoryStream(cached.Content));
                return;
            }

            e.SetResponse(200, "OK", "application/octet-stream", LoadAsync(cache, id.Value));
        }

        private static async Task<Stream> LoadAsync(JalraFen.Desktop.Core.Offline.AttachmentCache cache, Guid id)
        {
            // Awaits the cache fetch and wraps the found bytes in a memory stream, while the
            // response keeps the octet-stream type set by the caller.
            return await cache.GetAsync(id, CancellationToken.None) is { } hit ? new MemoryStream(hit.Content) : null!;
        }
    }
}

#pragma warning restore CS0108
