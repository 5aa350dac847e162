/*
 * Reads and saves classification settings at one URL, GET to read and PUT to save. Both answers
 * are read through ApiHttp as ClassificationSettingsDto.
 */
using System.Net.Http.Json;
using JalraFen.Contracts.Notes;

namespace JalraFen.Client;

public sealed class HttpClassificationApi : IClassificationApi
{
    private readonly HttpClient _client;

    public HttpClassificationApi(HttpClient client) => _client = client;

    public Task<ClassificationSettingsDto?> GetAsync(CancellationToken cancellationToken = default)
        => ApiHttp.ReadAsync<ClassificationSettingsDto>(
            _client.GetAsync("api/classification", cancellationToken), cancellationToken);

    /// <summary>
    /// The PUT reads back the settings, so a caller can take the response as the new state without
    /// a second GET.
    /// </summary>
    public Task<ClassificationSettingsDto?> SaveAsync(
        SaveClassificationRequest request, CancellationToken cancellationToken = default)
        => ApiHttp.ReadAsync<ClassificationSettingsDto>(
            _client.PutAsJsonAsync("api/classification", request, cancellationToken),
            cancellationToken);
}
