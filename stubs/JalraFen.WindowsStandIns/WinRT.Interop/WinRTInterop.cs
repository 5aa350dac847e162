// Stand-in for WinRT.Interop (CsWinRT's window interop, Windows only): WindowNative gives a
// window's handle, InitializeWithWindow gives a picker its owner window.
using Windows.Storage.Pickers;

namespace WinRT.Interop;

/// <summary>Window handles.</summary>
public static class WindowNative
{
    /// <summary>The handle of a WinUI window.</summary>
    public static nint GetWindowHandle(object target) =>
        target is Microsoft.UI.Xaml.Window window ? window.Handle : throw new ArgumentException("Not a window.", nameof(target));
}

/// <summary>Owner windows for pickers and dialogs.</summary>
public static class InitializeWithWindow
{
    /// <summary>Makes the window with handle <paramref name="hwnd"/> the owner of <paramref name="target"/>.</summary>
    public static void Initialize(object target, nint hwnd)
    {
        if (target is not FileSavePicker picker || hwnd == 0)
            throw new ArgumentException("Only a save picker and a window handle can be joined here.");
        picker.OwnerWindow = hwnd;
    }
}
