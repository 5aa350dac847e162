/*
 * Queries and exports the activity log. Both methods post the same ActivityQuery as JSON to their
 * own endpoint and read the typed result through ApiHttp.
 */
using System.Net.Http.Json;
using JalraFen.Contracts.Auditing;

namespace JalraFen.Client;

public sealed class HttpActivityApi : IActivityApi
{
    private readonly HttpClient _client;

    public HttpActivityApi(HttpClient client) => _client = client;

    public Task<ActivityPageDto?> ListAsync(
        ActivityQuery query, CancellationToken cancellationToken = default)
        => ApiHttp.ReadAsync<ActivityPageDto>(
            _client.PostAsJsonAsync("api/activity/query", query, cancellationToken),
            cancellationToken);

    public Task<ActivityExportDto?> ExportAsync(
        ActivityQuery query, CancellationToken cancellationToken = default)
        => ApiHttp.ReadAsync<ActivityExportDto>(
            _client.PostAsJsonAsync("api/activity/export", query, cancellationToken),
            cancellationToken);
}
