/*
 * Browser version of `IAppShell`. The desktop, offline, sync and update members report fixed idle
 * values, and their actions finish without doing anything. Account pages, culture changes and
 * session reloads are full page loads through `NavigationManager`, and PDF saving goes through the
 * script print routine.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace JalraFen.UI.Hosting;

public sealed class WebAppShell : IAppShell
{
    private readonly NavigationManager navigation;
    private readonly IJSRuntime js;

    public WebAppShell(NavigationManager navigation, IJSRuntime js)
    {
        this.navigation = navigation;
        this.js = js;
    }

    public bool IsDesktop => false;

    /// <summary>
    /// Handlers are accepted and then discarded, so subscribers are never called.
    /// </summary>
    public event Action? Changed
    {
        add { }
        remove { }
    }

    public bool IsOffline => false;

    public int PendingChanges => 0;

    public string? UpdateReadyVersion => null;

    public Task OpenAccountPageAsync(string relativePath)
    {
        this.navigation.NavigateTo(relativePath, forceLoad: true);
        return Task.CompletedTask;
    }

    public Task SetCultureAsync(string culture)
    {
        var here = "/" + this.navigation.ToBaseRelativePath(this.navigation.Uri);
        // `forceLoad` sends the request to the server's culture endpoint, which gets the culture
        // and the path to come back to.
        this.navigation.NavigateTo(
            "culture/set?culture=" + Uri.EscapeDataString(culture) + "&redirectUri=" + Uri.EscapeDataString(here),
            forceLoad: true);
        return Task.CompletedTask;
    }

    public Task ReloadSessionAsync(string relativeUrl)
    {
        this.navigation.NavigateTo(relativeUrl, forceLoad: true);
        return Task.CompletedTask;
    }

    public Task SyncNowAsync() => Task.CompletedTask;

    public Task ApplyUpdateAsync() => Task.CompletedTask;

    public Task SignOutAsync() => Task.CompletedTask;

    public async Task<bool> SavePdfAsync(string title)
    {
        await this.js.InvokeVoidAsync("jalrafen.print.run");
        // Returns false in every case, after the print routine has been called.
        return false;
    }
}
