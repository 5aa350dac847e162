using Microsoft.AspNetCore.Components.WebView.Maui;

namespace JalraFen.Desktop.Services;

/// <summary>The application's web view, for services that act on the page (PDF export).</summary>
internal static class AppWebView
{
    /// <summary>The characters Windows refuses in a file name.</summary>
    private static readonly char[] Invalid = ['\\', '/', ':', '*', '?', '"', '<', '>', '|'];

    /// <summary>Set by MainPage when it is built.</summary>
    public static BlazorWebView? Current { get; set; }

    /// <summary>A PDF file name for a note title, its forbidden characters replaced.</summary>
    public static string FileName(string title)
    {
        var name = new string(title.Select(c => char.IsControl(c) || Invalid.Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
        return (name.Length == 0 ? "note" : name) + ".pdf";
    }
}
