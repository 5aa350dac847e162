// Stand-in for Microsoft.UI.Xaml.Window (a WinUI 3 top-level window, Windows only): the platform
// view of the MAUI Window. It has no screen of its own here; it only carries the handle that
// WinRT.Interop gives to pickers as their owner.
namespace Microsoft.UI.Xaml;

/// <summary>A top-level window.</summary>
public class Window
{
    private static int lastHandle;

    /// <summary>The window's handle (HWND on Windows), unique in the process.</summary>
    internal nint Handle { get; } = Interlocked.Increment(ref lastHandle);
}
