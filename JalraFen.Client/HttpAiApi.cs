/*
 * Client for the AI features: status and settings, a connection test, summaries, metadata, support
 * and action detection for one note, and drafts built from quick notes or a transcript. Every
 * method goes through ApiHttp, but GetSettingsAsync first checks for 204 itself, so that having no
 * stored settings yields null before any body is parsed.
 */
using System.Net;
using System.Net.Http.Json;

using JalraFen.Contracts.Ai;

namespace JalraFen.Client;

public sealed class HttpAiApi : IAiApi
{
    private readonly HttpClient _client;

    public HttpAiApi(HttpClient client) => _client = client;

    public Task<AiStatusDto?> GetStatusAsync(CancellationToken cancellationToken = default)
        => ApiHttp.ReadAsync<AiStatusDto>(
            _client.GetAsync("api/ai/status", cancellationToken), cancellationToken);

    public async Task<AiSettingsDto?> GetSettingsAsync(CancellationToken cancellationToken = default)
    {
        // The request is awaited here, not handed to ApiHttp as a pending task, so the status can
        // be checked before the body is read.
        using var response = await _client.GetAsync("api/ai/settings", cancellationToken);

        // 204 : rien n'est encore stocké.
        if (response.StatusCode == HttpStatusCode.NoContent)
            return null;

        // Task.FromResult wraps the response already received, so ApiHttp's error mapping and JSON
        // reading apply without a second request.
        return await ApiHttp.ReadAsync<AiSettingsDto>(Task.FromResult(response), cancellationToken);
    }

    public Task<AiSettingsDto?> SaveSettingsAsync(
        SaveAiSettingsRequest request,
        CancellationToken cancellationToken = default)
        => ApiHttp.ReadAsync<AiSettingsDto>(
            _client.PutAsJsonAsync("api/ai/settings", request, cancellationToken),
            cancellationToken);

    /// <summary>
    /// The test posts the same SaveAiSettingsRequest as SaveSettingsAsync, but to api/ai/test, and
    /// reads back an AiTestResultDto.
    /// </summary>
    public Task<AiTestResultDto?> TestAsync(
        SaveAiSettingsRequest request, CancellationToken cancellationToken = default)
        => ApiHttp.ReadAsync<AiTestResultDto>(
            _client.PostAsJsonAsync("api/ai/test", request, cancellationToken),
            cancellationToken);

    /// <summary>
    /// The four per-note calls post no body. The note Guid in the path selects the note, and the
    /// last segment (summary, metadata, support or actions) selects the result.
    /// </summary>
    public Task<AiSummaryDto?> SummarizeAsync(
        Guid noteId, CancellationToken cancellationToken = default)
        => ApiHttp.ReadAsync<AiSummaryDto>(
            _client.PostAsync($"api/ai/notes/{noteId}/summary", content: null, cancellationToken),
            cancellationToken);

    public Task<AiMetadataDto?> SuggestMetadataAsync(
        Guid noteId, CancellationToken cancellationToken = default)
        => ApiHttp.ReadAsync<AiMetadataDto>(
            _client.PostAsync($"api/ai/notes/{noteId}/metadata", content: null, cancellationToken),
            cancellationToken);

    public Task<AiSupportDto?> SupportAsync(
        Guid noteId, CancellationToken cancellationToken = default)
        => ApiHttp.ReadAsync<AiSupportDto>(
            _client.PostAsync($"api/ai/notes/{noteId}/support", content: null, cancellationToken),
            cancellationToken);

    public Task<AiActionsDto?> DetectActionsAsync(
        Guid noteId, CancellationToken cancellationToken = default)
        => ApiHttp.ReadAsync<AiActionsDto>(
            _client.PostAsync($"api/ai/notes/{noteId}/actions", content: null, cancellationToken),
            cancellationToken);

    /// <summary>
    /// Both drafting calls return an AiDraftDto, built either from quick notes or from a transcript
    /// request.
    /// </summary>
    public Task<AiDraftDto?> DraftFromQuickNotesAsync(
        QuickNotesRequest request, CancellationToken cancellationToken = default)
        => ApiHttp.ReadAsync<AiDraftDto>(
            _client.PostAsJsonAsync("api/ai/quick-notes", request, cancellationToken),
            cancellationToken);

    public Task<AiDraftDto?> DraftFromTranscriptAsync(
        TranscriptDraftRequest request, CancellationToken cancellationToken = default)
        => ApiHttp.ReadAsync<AiDraftDto>(
            _client.PostAsJsonAsync("api/ai/transcript-minutes", request, cancellationToken),
            cancellationToken);
}
