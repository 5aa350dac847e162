// Stand-in for MAUI's Launcher on Windows (Windows.System.Launcher), which throws on plain
// net10.0: it brings an address or a file to the person. It prints a clear line on the console,
// opens it with xdg-open when a desktop session is there (DISPLAY or WAYLAND_DISPLAY), and raises
// Opened, so a test can follow where the person was sent (the sign-in flow, for example).
using System.ComponentModel;
using System.Diagnostics;
using Microsoft.Maui.ApplicationModel;

namespace JalraFen.StandIns;

/// <summary>Opens addresses in the person's browser and files in their viewer.</summary>
public sealed class BrowserLauncher : ILauncher
{
    /// <summary>Raised with each address or file (as a file: URI) that is opened.</summary>
    public static event Action<Uri>? Opened;

    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);

    public Task<bool> OpenAsync(Uri uri) => Task.FromResult(Open(uri, "Open in your browser"));

    public Task<bool> OpenAsync(OpenFileRequest request) =>
        Task.FromResult(request.File is { } file && Open(new Uri(file.FullPath), "Open the file"));

    public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);

    private static bool Open(Uri uri, string what)
    {
        Console.WriteLine($"==> {what}: {(uri.IsFile ? uri.LocalPath : uri.AbsoluteUri)}");
        Opened?.Invoke(uri);
        // Without a desktop session xdg-open would fall back to a terminal browser: the line is enough.
        if (Environment.GetEnvironmentVariable("DISPLAY") is { Length: > 0 } || Environment.GetEnvironmentVariable("WAYLAND_DISPLAY") is { Length: > 0 })
        {
            try
            {
                Process.Start(new ProcessStartInfo("xdg-open", uri.AbsoluteUri) { UseShellExecute = false })?.Dispose();
            }
            catch (Win32Exception)
            {
                // No xdg-open: the printed line is the way.
            }
        }
        return true;
    }
}
