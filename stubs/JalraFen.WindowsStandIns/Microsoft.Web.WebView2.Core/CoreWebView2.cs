// Stand-in for Microsoft.Web.WebView2.Core.CoreWebView2 (the WebView2 runtime's browser core,
// Windows only). Here the "browser" is the person's own browser tab that the BlazorWebView stand-in
// serves the page to; the core reaches that page through the stand-in's socket bridge.
// Only the members the desktop calls: PermissionRequested, Environment and PrintToPdfAsync.
namespace Microsoft.Web.WebView2.Core;

/// <summary>The browser core of a <see cref="Microsoft.UI.Xaml.Controls.WebView2"/>.</summary>
public sealed class CoreWebView2
{
    private readonly Func<Task<PrintedPage?>> readPage;

    /// <param name="readPage">Asks the page for what it prints; null when the page went away meanwhile.</param>
    internal CoreWebView2(Func<Task<PrintedPage?>> readPage) => this.readPage = readPage;

    /// <summary>The environment the core was created in.</summary>
    public CoreWebView2Environment Environment { get; } = new();

    /// <summary>Raised when the page asks for a permission (here: the microphone).</summary>
    public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;

    /// <summary>
    /// Renderer stand-in: writes at <paramref name="ResultFilePath"/> a PDF of the text the page
    /// prints (its print view, i.e. the text shown under its print styles).
    /// </summary>
    /// <returns>False when the page went away or the file cannot be written.</returns>
    public async Task<bool> PrintToPdfAsync(string ResultFilePath, CoreWebView2PrintSettings printSettings)
    {
        var page = await readPage();
        if (page is null)
            return false;
        try
        {
            await File.WriteAllBytesAsync(ResultFilePath, TextPdf.Write(page, printSettings.ShouldPrintHeaderAndFooter));
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Raises <see cref="PermissionRequested"/> and returns what the handlers decided.</summary>
    internal CoreWebView2PermissionState RequestPermission(CoreWebView2PermissionKind kind, string uri)
    {
        var args = new CoreWebView2PermissionRequestedEventArgs(kind, uri);
        PermissionRequested?.Invoke(this, args);
        return args.State;
    }
}

/// <summary>What a page gives to be printed: its title, address and print-view text.</summary>
internal sealed record PrintedPage(string Title, string Uri, string Text);

/// <summary>The WebView2 environment; here it only makes print settings.</summary>
public sealed class CoreWebView2Environment
{
    internal CoreWebView2Environment() { }

    /// <summary>New print settings with WebView2's defaults.</summary>
    public CoreWebView2PrintSettings CreatePrintSettings() => new();
}

/// <summary>Settings for <see cref="CoreWebView2.PrintToPdfAsync"/>.</summary>
public sealed class CoreWebView2PrintSettings
{
    internal CoreWebView2PrintSettings() { }

    /// <summary>Background colours and images; a text PDF has none, so this changes nothing here.</summary>
    public bool ShouldPrintBackgrounds { get; set; }

    /// <summary>True: each page gets the title and date at the top, the address and page number at the bottom.</summary>
    public bool ShouldPrintHeaderAndFooter { get; set; }
}

/// <summary>A permission request from the page.</summary>
public sealed class CoreWebView2PermissionRequestedEventArgs : EventArgs
{
    internal CoreWebView2PermissionRequestedEventArgs(CoreWebView2PermissionKind kind, string uri)
    {
        PermissionKind = kind;
        Uri = uri;
    }

    /// <summary>What is asked for.</summary>
    public CoreWebView2PermissionKind PermissionKind { get; }

    /// <summary>The address of the page that asks.</summary>
    public string Uri { get; }

    /// <summary>The answer; <see cref="CoreWebView2PermissionState.Default"/> leaves it to the browser.</summary>
    public CoreWebView2PermissionState State { get; set; }

    /// <summary>True when a handler answered.</summary>
    public bool Handled { get; set; }
}

/// <summary>Kinds of permission the page can ask for (only the one the desktop checks).</summary>
public enum CoreWebView2PermissionKind
{
    Microphone = 1,
}

/// <summary>Answer to a permission request.</summary>
public enum CoreWebView2PermissionState
{
    Default = 0,
    Allow = 1,
    Deny = 2,
}
