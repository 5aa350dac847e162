// Stand-in for Microsoft.UI.Xaml.Controls.WebView2 (the WinUI 3 WebView2 control, Windows only):
// the platform view of the BlazorWebView stand-in. Like the real control, its CoreWebView2 is null
// until the view is initialized, which the BlazorWebView stand-in does once it serves the page.
using Microsoft.Web.WebView2.Core;

namespace Microsoft.UI.Xaml.Controls;

/// <summary>A web view.</summary>
public class WebView2
{
    /// <summary>The browser core; null until initialized (not annotated, as in the real API).</summary>
#nullable disable
    public CoreWebView2 CoreWebView2 { get; private set; }
#nullable restore

    /// <summary>Creates the core over the page that <paramref name="readPage"/> reaches.</summary>
    internal CoreWebView2 Initialize(Func<Task<PrintedPage?>> readPage) => CoreWebView2 ??= new CoreWebView2(readPage);
}
