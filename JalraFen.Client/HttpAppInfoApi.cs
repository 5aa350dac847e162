/*
 * Fetches the published desktop release through ApiHttp and returns null when the server answers
 * 204.
 */
using System.Net;
using JalraFen.Contracts.Account;

namespace JalraFen.Client;

public sealed class HttpAppInfoApi : IAppInfoApi
{
    private readonly HttpClient _client;

    public HttpAppInfoApi(HttpClient client) => _client = client;

    public async Task<DesktopReleaseDto?> GetDesktopReleaseAsync(
        CancellationToken cancellationToken = default)
    {
        // The request is awaited directly so the 204 check runs first, because ApiHttp would count
        // 204 as success and go on to read a body.
        using var response = await _client.GetAsync(
            "api/account/desktop-release", cancellationToken);

        // 204 : aucune release publiée — pas une erreur.
        if (response.StatusCode == HttpStatusCode.NoContent) { return null; }

        return await ApiHttp.ReadAsync<DesktopReleaseDto>(
            Task.FromResult(response), cancellationToken);
    }
}
