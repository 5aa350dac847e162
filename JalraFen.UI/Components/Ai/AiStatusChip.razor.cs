using JalraFen.Contracts;
using JalraFen.Contracts.Ai;
using JalraFen.UI.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace JalraFen.UI.Components.Ai;

/// <summary>
/// Header indicator for the assistant: not configured (links to Settings), unavailable, or
/// connected. Refreshes whenever the AI configuration changes.
/// </summary>
public partial class AiStatusChip : IDisposable
{
    private AiStatusDto? status;

    protected override async Task OnInitializedAsync()
    {
        // Subscribing before the first load means a change raised during loading still triggers a
        // refresh.
        Notifier.Changed += RefreshAsync;
        await LoadAsync();
    }

    private async Task RefreshAsync()
    {
        await LoadAsync();
        // InvokeAsync is used because the notifier may raise Changed outside the renderer's
        // context.
        await InvokeAsync(StateHasChanged);
    }

    private async Task LoadAsync()
    {
        try
        {
            status = await AiApi.GetStatusAsync();
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or UnauthorizedAccessException)
        {
            // A null status also covers failures, including unauthorized access.
            status = null;
        }
    }

    public void Dispose()
    {
        Notifier.Changed -= RefreshAsync;
    }
}
