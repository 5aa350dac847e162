/*
 * Sends audio to the server for transcription and reads the service's status; the audio is the raw
 * request body, while file name, offset and optional language go in the query string.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using JalraFen.Contracts.Ai;

namespace JalraFen.Client;

/// <summary>
/// HTTP implementation of <see cref="ITranscriptionApi"/> over the server's
/// <c>/api/ai/transcriptions</c> surface.
/// </summary>
public sealed class HttpTranscriptionApi : ITranscriptionApi
{
    private readonly HttpClient _client;

    public HttpTranscriptionApi(HttpClient client) => _client = client;

    public Task<TranscriptionStatusDto> GetStatusAsync(CancellationToken cancellationToken = default) =>
        ApiHttp.ReadAsync<TranscriptionStatusDto>(_client.GetAsync("api/ai/transcriptions/status", cancellationToken), cancellationToken);

    public async Task<TranscriptionDto> TranscribeAsync(
        string fileName,
        string contentType,
        byte[] audio,
        string? language,
        double offsetSeconds,
        CancellationToken cancellationToken = default)
    {
        using var body = new ByteArrayContent(audio);
        // A content type that fails to parse falls back to application/octet-stream rather than
        // throwing.
        body.Headers.ContentType = MediaTypeHeaderValue.TryParse(contentType, out var parsed)
            ? parsed
            : new MediaTypeHeaderValue("application/octet-stream");

        // Invariant culture keeps a dot as decimal separator and the format rounds to at most
        // three decimals: 3.14159 gives 3.142, 2.0 gives 2. Language is omitted when null or
        // empty.
        var query = $"name={Uri.EscapeDataString(fileName)}&offset={offsetSeconds.ToString("0.###", CultureInfo.InvariantCulture)}"
            + (string.IsNullOrEmpty(language) ? string.Empty : $"&language={Uri.EscapeDataString(language)}");

        return await ApiHttp.ReadAsync<TranscriptionDto>(
            _client.PostAsync($"api/ai/transcriptions?{query}", body, cancellationToken), cancellationToken);
    }
}
