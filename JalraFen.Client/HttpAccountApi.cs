/*
 * Reads the profile and recent activity with HttpClient's JSON helpers instead of ApiHttp, so a
 * failed status raises HttpRequestException rather than the contract exceptions.
 */
using System.Net.Http.Json;
using JalraFen.Contracts.Account;

namespace JalraFen.Client;

public sealed class HttpAccountApi : IAccountApi
{
    private readonly HttpClient _client;

    public HttpAccountApi(HttpClient client) => _client = client;

    public Task<UserProfileDto?> GetProfileAsync(CancellationToken cancellationToken = default)
        => _client.GetFromJsonAsync<UserProfileDto>("api/account/profile", cancellationToken);

    public async Task<IReadOnlyList<ActivityDto>> GetRecentActivityAsync(
        CancellationToken cancellationToken = default)
        => await _client.GetFromJsonAsync<List<ActivityDto>>("api/account/activity", cancellationToken)
            ?? new List<ActivityDto>();
}
