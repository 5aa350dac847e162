/*
 * Client for the admin endpoints: the overview, account listing with block and unblock, workspace
 * listing with plan grants, registration settings and the admin log. Every call goes through
 * ApiHttp, so a non-success status throws the matching contract exception and a null JSON body
 * throws InvalidOperationException. Reads use GET and changes use POST or PUT, and calls aimed at
 * one account or workspace carry its Guid in the path.
 */
using System.Net.Http.Json;
using JalraFen.Contracts.Admin;

namespace JalraFen.Client;

public sealed class HttpAdminApi : IAdminApi
{
    private readonly HttpClient _client;

    public HttpAdminApi(HttpClient client) => _client = client;

    public Task<AdminOverviewDto?> GetOverviewAsync(CancellationToken cancellationToken = default)
        => ApiHttp.ReadAsync<AdminOverviewDto>(
            _client.GetAsync("api/admin/overview", cancellationToken), cancellationToken);

    public Task<IReadOnlyList<AdminAccountDto>> ListAccountsAsync(
        AdminAccountQuery query, CancellationToken cancellationToken = default)
    {
        // A null query is rejected before any URL is built.
        ArgumentNullException.ThrowIfNull(query);
        // Filter is always sent. Search is added as q only when it has non-whitespace text, and it
        // is escaped: "a b" yields &q=a%20b, while "  " adds nothing.
        var url = $"api/admin/accounts?filter={query.Filter}";
        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            url += "&q=" + Uri.EscapeDataString(query.Search);
        }

        return ApiHttp.ReadAsync<IReadOnlyList<AdminAccountDto>>(
            _client.GetAsync(url, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Block and unblock post no body; the account Guid in the path selects the account.
    /// </summary>
    public Task BlockAccountAsync(Guid id, CancellationToken cancellationToken = default)
        => ApiHttp.SendAsync(
            _client.PostAsync($"api/admin/accounts/{id}/block", content: null, cancellationToken),
            cancellationToken);

    public Task UnblockAccountAsync(Guid id, CancellationToken cancellationToken = default)
        => ApiHttp.SendAsync(
            _client.PostAsync($"api/admin/accounts/{id}/unblock", content: null, cancellationToken),
            cancellationToken);

    public Task<IReadOnlyList<AdminWorkspaceDto>> ListWorkspacesAsync(
        CancellationToken cancellationToken = default)
        => ApiHttp.ReadAsync<IReadOnlyList<AdminWorkspaceDto>>(
            _client.GetAsync("api/admin/workspaces", cancellationToken), cancellationToken);

    /// <summary>
    /// The workspace is named by the path and the plan to grant travels as the JSON body.
    /// </summary>
    public Task GrantPlanAsync(
        Guid workspaceId, GrantPlanRequest request, CancellationToken cancellationToken = default)
        => ApiHttp.SendAsync(
            _client.PostAsJsonAsync(
                $"api/admin/workspaces/{workspaceId}/plan", request, cancellationToken),
            cancellationToken);

    public Task<RegistrationSettingsDto?> GetRegistrationAsync(
        CancellationToken cancellationToken = default)
        => ApiHttp.ReadAsync<RegistrationSettingsDto>(
            _client.GetAsync("api/admin/registration", cancellationToken), cancellationToken);

    /// <summary>
    /// The PUT reads back a RegistrationSettingsDto, the same shape that GetRegistrationAsync
    /// returns.
    /// </summary>
    public Task<RegistrationSettingsDto?> SaveRegistrationAsync(
        SaveRegistrationRequest request, CancellationToken cancellationToken = default)
        => ApiHttp.ReadAsync<RegistrationSettingsDto>(
            _client.PutAsJsonAsync("api/admin/registration", request, cancellationToken),
            cancellationToken);

    public Task<IReadOnlyList<AdminLogEntryDto>> ListLogAsync(
        CancellationToken cancellationToken = default)
        => ApiHttp.ReadAsync<IReadOnlyList<AdminLogEntryDto>>(
            _client.GetAsync("api/admin/log", cancellationToken), cancellationToken);
}
