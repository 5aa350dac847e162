using JalraFen.Contracts;
using JalraFen.Contracts.Sharing;
using JalraFen.UI.Hosting;
using JalraFen.UI.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace JalraFen.UI.Components.Sharing;

/// <summary>
/// Sélecteur d'espace de travail du rail. Affiché seulement quand l'utilisateur dispose de
/// plusieurs espaces : sinon le rail garde sa disposition d'origine.
/// </summary>
public partial class WorkspaceSwitcher
{
    [Inject]
    private IStringLocalizer<Strings> L { get; set; } = default!;

    [Inject]
    private IWorkspacesApi WorkspacesApi { get; set; } = default!;

    [Inject]
    private IAppShell Shell { get; set; } = default!;

    private IReadOnlyList<WorkspaceSummaryDto>? workspaces;
    private Guid? active;
    private bool busy;

    protected override async Task OnInitializedAsync()
    {
        try
        {
            workspaces = await WorkspacesApi.ListMineAsync();
            // Active stays null when no workspace is flagged active.
            active = workspaces.FirstOrDefault(w => w.IsActive)?.Id;
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or UnauthorizedAccessException)
        {
            // Non rattaché ou hors connexion : la liste reste absente, le sélecteur aussi.
            workspaces = null;
        }
    }

    private string Label(WorkspaceSummaryDto workspace) =>
        workspace.IsPersonal ? L["PersonalWorkspace"] : workspace.Name;

    private async Task SwitchAsync(ChangeEventArgs e)
    {
        // Ignores values that are not a Guid and reselection of the already active workspace, so
        // no switch call is made.
        if (!Guid.TryParse(e.Value?.ToString(), out var id) || id == active)
        {
            return;
        }

        // Busy is never reset here because the session reload follows; if SwitchAsync throws, the
        // selector stays disabled.
        busy = true;
        await WorkspacesApi.SwitchAsync(id);

        // Les données chargées sont propres à chaque base : on recharge la session.
        await Shell.ReloadSessionAsync("notes");
    }
}
