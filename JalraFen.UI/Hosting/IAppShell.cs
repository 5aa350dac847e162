namespace JalraFen.UI.Hosting;

/// <summary>
/// What the UI asks of its host: the browser (<see cref="WebAppShell"/>) or the desktop app.
/// </summary>
public interface IAppShell
{
    bool IsDesktop { get; }

    /// <summary>Raised when the offline state, pending count or ready update changes.</summary>
    event Action? Changed;

    bool IsOffline { get; }

    int PendingChanges { get; }

    string? UpdateReadyVersion { get; }

    Task OpenAccountPageAsync(string relativePath);

    Task SetCultureAsync(string culture);

    /// <summary>Reloads the session at <paramref name="relativeUrl"/>; the default is the app's root.</summary>
    Task ReloadSessionAsync(string relativeUrl = "");

    Task SyncNowAsync();

    Task ApplyUpdateAsync();

    Task SignOutAsync();

    /// <summary>True when a file was written, so the print portal can be cleaned up.</summary>
    Task<bool> SavePdfAsync(string title);
}
