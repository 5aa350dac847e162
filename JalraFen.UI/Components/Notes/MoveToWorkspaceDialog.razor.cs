using JalraFen.Contracts.Sharing;
using JalraFen.UI.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace JalraFen.UI.Components.Notes;

/// <summary>
/// Overlay picker: choose which of the user's workspaces the current note should
/// be moved into. Loads the caller's workspaces on open, excluding the active
/// one, and reports the pick back to the parent, which actually performs the move.
/// </summary>
public partial class MoveToWorkspaceDialog
{
    [Inject] private IStringLocalizer<Strings> L { get; set; } = null!;
    [Inject] private IWorkspacesApi WorkspacesApi { get; set; } = null!;

    /// <summary>Disables rows while the move request is in flight.</summary>
    [Parameter] public bool Busy { get; set; }

    /// <summary>Upstream failure to show in an inline alert, or null.</summary>
    [Parameter] public string? Error { get; set; }

    /// <summary>Fired with the chosen workspace; the parent performs the move.</summary>
    [Parameter] public EventCallback<WorkspaceSummaryDto> OnPick { get; set; }

    /// <summary>Fired when the dialog is dismissed without a choice.</summary>
    [Parameter] public EventCallback OnClose { get; set; }

    // Null until loaded, so the list can say "Loading" rather than that there are
    // no workspaces.
    private List<WorkspaceSummaryDto>? workspaces;

    /// <summary>
    /// Runs once per component instance, so the list reflects the workspaces at the moment the
    /// dialog was opened; changes made elsewhere while it stays open are not picked up.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        var all = await WorkspacesApi.ListMineAsync();
        // The active workspace holds the note already, so it is left out. If it is the only
        // workspace, the filtered list is empty and the markup shows the "none" message.
        workspaces = all.Where(w => !w.IsActive).ToList();
    }
}
