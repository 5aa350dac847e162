// Stand-in for Microsoft.AspNetCore.Components.WebView.Maui.BlazorWebView (MAUI's Blazor web view,
// whose package is not served here). Only the members the desktop calls: HostPage, RootComponents,
// WebResourceRequested and BlazorWebViewInitialized. Its handler (BlazorWebViewHandler) plays the
// WebView2 window: it serves the host page on a loopback address to the person's own browser.
using System.Collections.ObjectModel;
using Microsoft.AspNetCore.Components.WebView;
using Microsoft.Maui.Controls;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2021/maui", "Microsoft.AspNetCore.Components.WebView.Maui")]

namespace Microsoft.AspNetCore.Components.WebView.Maui;

/// <summary>A view that shows Blazor components in a web page.</summary>
public class BlazorWebView : View
{
    /// <summary>The host page, relative to the app's folder (for example wwwroot/index.html).</summary>
    public string? HostPage { get; set; }

    /// <summary>The components rendered into the host page.</summary>
    public RootComponentsCollection RootComponents { get; } = new();

    /// <summary>
    /// Raised for every request of the page before it is served; a handler that sets Handled
    /// answers it with SetResponse.
    /// </summary>
    public event EventHandler<global::WebViewWebResourceRequestedEventArgs>? WebResourceRequested;

    /// <summary>Raised once the web view and its CoreWebView2 exist.</summary>
    public event EventHandler<BlazorWebViewInitializedEventArgs>? BlazorWebViewInitialized;

    internal void OnWebResourceRequested(global::WebViewWebResourceRequestedEventArgs e) => WebResourceRequested?.Invoke(this, e);

    internal void OnInitialized(BlazorWebViewInitializedEventArgs e) => BlazorWebViewInitialized?.Invoke(this, e);
}

/// <summary>The root components of a <see cref="BlazorWebView"/>.</summary>
public class RootComponentsCollection : ObservableCollection<RootComponent>;

/// <summary>A component rendered at a selector of the host page.</summary>
public class RootComponent
{
    /// <summary>The CSS selector of the element the component replaces (for example #app).</summary>
    public string? Selector { get; set; }

    /// <summary>The component's type.</summary>
    public Type? ComponentType { get; set; }

    /// <summary>The component's parameters, if any.</summary>
    public IDictionary<string, object?>? Parameters { get; set; }
}
