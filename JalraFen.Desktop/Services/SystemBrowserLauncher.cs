using JalraFen.Desktop.Core.Auth;
using Microsoft.Maui.ApplicationModel;

namespace JalraFen.Desktop.Services;

/// <summary>Opens a URL in the user's default system browser.</summary>
internal sealed class SystemBrowserLauncher : IBrowserLauncher
{
    /// <inheritdoc />
    public Task OpenAsync(Uri uri) => MainThread.InvokeOnMainThreadAsync(() => Launcher.Default.OpenAsync(uri));
}
