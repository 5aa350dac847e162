using System.Diagnostics.CodeAnalysis;
using JalraFen.Contracts;
using JalraFen.Contracts.Admin;
using JalraFen.UI.Localization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace JalraFen.UI.Pages;

/// <summary>
/// `/admin` — the admin backoffice: accounts, workspaces, registration settings and the admin log.
/// Access is decided by the server; a forbidden response only shows a banner here.
/// </summary>
[Authorize]
[Route("/admin")]
[Route("/admin/{Section}")]
[SuppressMessage("Maintainability", "CA1506:Avoid excessive class coupling",
    Justification = "The admin backoffice spans four sections of one page.")]
public partial class AdminPage
{
    /// <summary>The tab route segments, in display order.</summary>
    private static readonly string[] Tabs = ["accounts", "workspaces", "registration", "log"];

    /// <summary>The active tab; unknown or missing values fall back to accounts.</summary>
    [Parameter] public string? Section { get; set; }

    [Inject] private IStringLocalizer<Strings> L { get; set; } = default!;
    [Inject] private IAdminApi AdminApi { get; set; } = default!;

    /// <summary>
    /// Case-insensitive match, lower-cased so the switch and the tab links compare equal; anything
    /// else maps to "accounts".
    /// </summary>
    private string CurrentSection => Section is not null && Tabs.Contains(Section, StringComparer.OrdinalIgnoreCase)
        ? Section.ToLowerInvariant()
        : Tabs[0];

    private string? loadedSection;
    private bool forbidden;
    private bool busy;
    private bool saved;
    private string? error;

    // ---- accounts ----
    private AdminOverviewDto? overview;
    private IReadOnlyList<AdminAccountDto>? accounts;
    private string search = string.Empty;
    private AdminAccountFilter filter = AdminAccountFilter.All;
    private Guid? confirmBlock;
    private CancellationTokenSource? searchTimer;

    // ---- workspaces ----
    private IReadOnlyList<AdminWorkspaceDto>? workspaces;
    private Guid? grantFor;
    private string grantPlan = "Free";
    private int grantSeats = 3;
    private DateTime? grantUntil;

    // ---- registration ----
    private RegistrationSettingsDto? registration;
    private RegistrationModeDto mode;
    private List<string> domains = [];
    private string newDomain = string.Empty;
    private int? maxAccounts;

    // ---- log ----
    private IReadOnlyList<AdminLogEntryDto>? log;

    protected override async Task OnParametersSetAsync()
    {
        // Runs only when the tab changes, so a re-render with the same section does not refetch;
        // the error and saved flag are reset only on a real switch.
        if (loadedSection == CurrentSection) return;
        loadedSection = CurrentSection;
        error = null;
        saved = false;
        await RunAsync(LoadSectionAsync);
    }

    private async Task LoadSectionAsync()
    {
        switch (CurrentSection)
        {
            case "workspaces":
                workspaces = await AdminApi.ListWorkspacesAsync();
                break;
            case "registration":
                ApplyRegistration(await AdminApi.GetRegistrationAsync());
                break;
            case "log":
                log = await AdminApi.ListLogAsync();
                break;
            default:
                overview = await AdminApi.GetOverviewAsync();
                await LoadAccountsAsync();
                break;
        }
    }

    private async Task LoadAccountsAsync(CancellationToken cancellationToken = default) =>
        accounts = await AdminApi.ListAccountsAsync(new AdminAccountQuery(search, filter), cancellationToken);

    private Task SetFilterAsync(AdminAccountFilter value)
    {
        filter = value;
        return RunAsync(() => LoadAccountsAsync());
    }

    /// <summary>Text search, debounced — no request per keystroke.</summary>
    private void OnSearchInput(ChangeEventArgs e)
    {
        search = e.Value?.ToString() ?? string.Empty;
        // Cancelling the previous source makes its pending delay throw, so only the last keystroke
        // within 300 ms reaches the server.
        searchTimer?.Cancel();
        searchTimer?.Dispose();
        searchTimer = new CancellationTokenSource();
        _ = SearchLaterAsync(searchTimer.Token);
    }

    private async Task SearchLaterAsync(CancellationToken token)
    {
        try
        {
            await Task.Delay(300, token);
            // The token reaches the request too, so a newer search drops an older one still in flight.
            await RunAsync(() => LoadAccountsAsync(token));
            // The delayed search completes outside a UI event handler, so the render must be
            // requested explicitly.
            await InvokeAsync(StateHasChanged);
        }
        catch (OperationCanceledException)
        {
            // A newer keystroke restarted the timer — nothing to fetch here.
        }
    }

    private Task BlockAsync(AdminAccountDto account) => RunAsync(async () =>
    {
        confirmBlock = null;
        await AdminApi.BlockAccountAsync(account.Id);
        // The overview is refetched with the list because its counts, including the Blocked badge,
        // change with the block.
        overview = await AdminApi.GetOverviewAsync();
        await LoadAccountsAsync();
    });

    private Task UnblockAsync(AdminAccountDto account) => RunAsync(async () =>
    {
        await AdminApi.UnblockAccountAsync(account.Id);
        overview = await AdminApi.GetOverviewAsync();
        await LoadAccountsAsync();
    });

    /// <summary>
    /// Grants a plan on a workspace. Only the Team plan sends the chosen seat count, every other plan
    /// one seat; a chosen end date counts up to the end of that local day.
    /// </summary>
    private Task GrantAsync(AdminWorkspaceDto workspace) => RunAsync(async () =>
    {
        // The end date is inclusive: it becomes the last tick of that day in local time, e.g. a
        // picked 2 March gives 2 March 23:59:59.9999999 with the local offset.
        DateTimeOffset? until = grantUntil is { } day
            ? new DateTimeOffset(day.Date.AddDays(1).AddTicks(-1))
            : null;
        await AdminApi.GrantPlanAsync(workspace.Id, new GrantPlanRequest(
            grantPlan, grantPlan == "Team" ? grantSeats : 1, until));
        grantFor = null;
        workspaces = await AdminApi.ListWorkspacesAsync();
    });

    /// <summary>Opens the grant form pre-filled with the current state, so amending it is cheap.</summary>
    private void StartGrant(AdminWorkspaceDto workspace)
    {
        grantFor = workspace.Id;
        grantPlan = workspace.Plan;
        // The seat input has a minimum of 3, so a smaller stored count is raised to 3 when the
        // form opens.
        grantSeats = Math.Max(3, workspace.Seats);
        // Converted to the local calendar day to match the date input; GrantAsync turns it back
        // into that day's end.
        grantUntil = workspace.PlanUntil?.LocalDateTime.Date;
    }

    private void ApplyRegistration(RegistrationSettingsDto settings)
    {
        registration = settings;
        mode = settings.Mode;
        domains = settings.AllowedDomains.ToList();
        maxAccounts = settings.MaxAccounts;
    }

    private void SelectMode(RegistrationModeDto value)
    {
        mode = value;
        saved = false;
    }

    private void OnDomainKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Enter") AddDomain();
    }

    private void AddDomain()
    {
        // Lower-cased and stripped of a leading @ so it matches however the address is spelled.
        string domain = newDomain.Trim().TrimStart('@').ToLowerInvariant();
        newDomain = string.Empty;
        // Empty input and duplicates are dropped silently; the input is cleared either way.
        if (domain.Length == 0 || domains.Contains(domain)) return;
        domains.Add(domain);
        saved = false;
    }

    /// <summary>
    /// Saves mode, domains and the cap in one request. A pending typed domain is folded in first —
    /// someone who types the last domain and clicks Save has not meant to lose it.
    /// </summary>
    private Task SaveRegistrationAsync() => RunAsync(async () =>
    {
        // A domain still in the input box is added before the request, so pressing Save keeps it.
        AddDomain();
        RegistrationSettingsDto stored = await AdminApi.SaveRegistrationAsync(
            new SaveRegistrationRequest(mode, domains, maxAccounts));
        // The form is reset from the server's reply, so the page shows what was stored rather than
        // what was sent.
        ApplyRegistration(stored);
        saved = true;
    });

    /// <summary>
    /// The log stores an action code; the UI shows its localized label and falls back to the code
    /// when no label exists.
    /// </summary>
    private string ActionLabel(string action)
    {
        // Dots in the action code become underscores to form the resource key.
        var key = L["AdminLog_" + action.Replace('.', '_')];
        return key.ResourceNotFound ? action : key.Value;
    }

    private async Task RunAsync(Func<Task> action)
    {
        busy = true;
        try
        {
            // Cleared before each action so a stale message does not outlive a successful retry.
            error = null;
            await action();
        }
        catch (ApiForbiddenException)
        {
            // A forbidden response replaces the whole section with a banner; it stays set for the
            // life of the page.
            forbidden = true;
        }
        catch (ApiException ex)
        {
            error = ex.Message;
        }
        finally
        {
            busy = false;
        }
    }
}
