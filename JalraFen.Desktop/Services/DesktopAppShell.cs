using System.Globalization;
using JalraFen.Desktop.Core;
using JalraFen.Desktop.Core.Auth;
using JalraFen.Desktop.Core.Offline;
using JalraFen.UI.Hosting;
using Microsoft.AspNetCore.Components;

namespace JalraFen.Desktop.Services;

/// <summary>
/// Desktop host of the shared UI: offline state, pending changes, sync, updates, PDF export,
/// sign-out, account pages in the system browser, and the saved culture.
/// </summary>
internal sealed class DesktopAppShell : IAppShell, IDisposable
{
    private readonly ConnectivityState connectivity;
    private readonly LocalNoteStore store;
    private readonly IAppUpdates updates;
    private readonly SyncScheduler scheduler;
    private readonly INotePdfExporter pdf;
    private readonly DesktopAuthService auth;
    private readonly IBrowserLauncher browser;
    private readonly DesktopOptions options;
    private readonly NavigationManager navigation;

    public DesktopAppShell(ConnectivityState connectivity, LocalNoteStore store, IAppUpdates updates, SyncScheduler scheduler,
        INotePdfExporter pdf, DesktopAuthService auth, IBrowserLauncher browser, DesktopOptions options, NavigationManager navigation)
    {
        this.connectivity = connectivity;
        this.store = store;
        this.updates = updates;
        this.scheduler = scheduler;
        this.pdf = pdf;
        this.auth = auth;
        this.browser = browser;
        this.options = options;
        this.navigation = navigation;
        // A session change opens or closes the local store, so the count shown follows it too.
        connectivity.Changed += OnConnectivityChanged;
        store.PendingChanged += OnChanged;
        updates.Changed += OnChanged;
        auth.SessionChanged += OnChanged;
    }

    public bool IsDesktop => true;

    public event Action? Changed;

    public bool IsOffline => !connectivity.IsOnline;

    public int PendingChanges => store.PendingCount;

    public string? UpdateReadyVersion => updates.ReadyVersion;

    public Task OpenAccountPageAsync(string relativePath) => browser.OpenAsync(new Uri(options.ServerUrl, relativePath));

    public Task SetCultureAsync(string culture)
    {
        var settings = DesktopSettings.Load(options.DataDirectory);
        settings.Culture = culture;
        settings.Save(options.DataDirectory);
        var info = CultureInfo.GetCultureInfo(culture);
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = info;
        CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = info;
        // Reloading the page renders it again from the start, in the new culture.
        navigation.NavigateTo(navigation.Uri, forceLoad: true);
        return Task.CompletedTask;
    }

    public async Task ReloadSessionAsync(string relativeUrl = "")
    {
        // The refreshed session carries the tenant just chosen; the store follows it.
        await auth.RefreshSessionAsync(CancellationToken.None);
        navigation.NavigateTo(relativeUrl, forceLoad: true);
    }

    public Task SyncNowAsync() => scheduler.SyncNowAsync();

    public Task ApplyUpdateAsync()
    {
        updates.ApplyAndRestart();
        return Task.CompletedTask;
    }

    public Task SignOutAsync() => auth.SignOutAsync(CancellationToken.None);

    public Task<bool> SavePdfAsync(string title) => pdf.SaveAsync(title);

    public void Dispose()
    {
        connectivity.Changed -= OnConnectivityChanged;
        store.PendingChanged -= OnChanged;
        updates.Changed -= OnChanged;
        auth.SessionChanged -= OnChanged;
    }

    private void OnConnectivityChanged(bool online) => OnChanged();

    private void OnChanged() => Changed?.Invoke();
}
