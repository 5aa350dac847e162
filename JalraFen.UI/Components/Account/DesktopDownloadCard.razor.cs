using JalraFen.Contracts;
using JalraFen.Contracts.Account;
using JalraFen.UI.Hosting;
using JalraFen.UI.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace JalraFen.UI.Components.Account;

/// <summary>
/// Download links for the desktop app — it is not offered inside the desktop app itself.
/// </summary>
public partial class DesktopDownloadCard : ComponentBase
{
    private DesktopReleaseDto? release;

    /// <summary>
    /// The base address of the current page, shown so the desktop app can be pointed at this
    /// server.
    /// </summary>
    private string Server => Navigation.BaseUri;

    [Inject]
    private IStringLocalizer<Strings> L { get; set; } = default!;

    [Inject]
    private IAppShell Shell { get; set; } = default!;

    [Inject]
    private IAppInfoApi AppInfo { get; set; } = default!;

    /// <summary>
    /// Asks the server for the latest desktop release; the card renders only outside the desktop
    /// app and when this succeeds.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            release = await AppInfo.GetDesktopReleaseAsync();
        }
        catch (Exception e) when (e is ApiException or HttpRequestException)
        {
            // No release information available – the card simply stays hidden.
            release = null;
        }
    }
}
