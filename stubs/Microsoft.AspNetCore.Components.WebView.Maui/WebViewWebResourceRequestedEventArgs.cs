// Stand-in for the Windows side of Microsoft.Maui.Controls.WebViewWebResourceRequestedEventArgs.
// On plain net10.0 MAUI's own class drops every SetResponse (its platform part is empty), so this
// class derives from it and keeps the response for the BlazorWebView stand-in to send.
// It sits in the global namespace on purpose: C# looks in the global namespace before the files'
// `using` directives, so a handler written `WebViewWebResourceRequestedEventArgs e` with
// `using Microsoft.Maui.Controls;` (as MainPage.xaml.cs) binds here, without ambiguity, and its
// SetResponse calls reach these methods.

/// <summary>A request of the page, which a handler may answer.</summary>
public class WebViewWebResourceRequestedEventArgs : Microsoft.Maui.Controls.WebViewWebResourceRequestedEventArgs
{
    /// <summary>A request for <paramref name="uri"/> with the HTTP <paramref name="method"/>.</summary>
    public WebViewWebResourceRequestedEventArgs(Uri uri, string method)
        : base(uri, method)
    {
    }

    /// <summary>The answer given by a handler, if any.</summary>
    internal (int Code, string Reason, string ContentType, Task<Stream?> Content)? Response { get; private set; }

    /// <summary>Answers with <paramref name="content"/>.</summary>
    public new void SetResponse(int code, string reason, string contentType, Stream? content) =>
        Response = (code, reason, contentType, Task.FromResult(content));

    /// <summary>Answers with a body that is still loading.</summary>
    public new void SetResponse(int code, string reason, string contentType, Task<Stream?> contentTask) =>
        Response = (code, reason, contentType, contentTask);
}
