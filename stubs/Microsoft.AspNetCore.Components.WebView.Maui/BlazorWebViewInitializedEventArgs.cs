// Stand-in for Microsoft.AspNetCore.Components.WebView.BlazorWebViewInitializedEventArgs (from the
// WebView.Maui package, not served here), as on Windows: WebView is the WinUI WebView2.
using Microsoft.UI.Xaml.Controls;

namespace Microsoft.AspNetCore.Components.WebView;

/// <summary>Arguments of BlazorWebView.BlazorWebViewInitialized.</summary>
public class BlazorWebViewInitializedEventArgs : EventArgs
{
    internal BlazorWebViewInitializedEventArgs(WebView2 webView) => WebView = webView;

    /// <summary>The platform web view; its CoreWebView2 exists.</summary>
    public WebView2 WebView { get; }
}
