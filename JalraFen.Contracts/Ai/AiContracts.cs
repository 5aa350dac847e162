using System;
using System.Threading;
using System.Threading.Tasks;

namespace JalraFen.Contracts.Ai;

/// <summary>
/// LatencyMs is whole milliseconds, so a sub-millisecond round trip reads as 0.
/// </summary>
public sealed record AiTestResultDto(bool Success, string Message, int LatencyMs);

public sealed record AiSummaryDto(string Summary);

/// <summary>
/// FolderId and FolderName are both nullable.
/// </summary>
public sealed record AiMetadataDto(
    IReadOnlyList<string> Tags,
    Guid? FolderId,
    string? FolderName,
    string? Reason);

public sealed record AiSupportItemDto(string Text, string? Reference);

public sealed record AiSupportDto(IReadOnlyList<AiSupportItemDto> Suggestions);

/// <summary>
/// Due is a DateOnly with no time or zone; Owner and Due may both be null.
/// </summary>
public sealed record AiActionDto(string Text, string? Owner, DateOnly? Due);

public sealed record AiActionsDto(IReadOnlyList<AiActionDto> Actions);

public sealed record QuickNotesRequest(string Notes, Guid? TemplateId);

public sealed record AiDraftDto(string Title, string Content);

/// <summary>The signed-in workspace's own AI-provider configuration (<c>/api/ai/settings</c>).</summary>
public interface IAiApi
{
    /// <summary>Whether this server can reach AI at all, and who may choose it.</summary>
    Task<AiStatusDto> GetStatusAsync(CancellationToken cancellationToken = default);

    /// <summary>The workspace's provider settings, shaped for rendering (no key echo).</summary>
    Task<AiSettingsDto> GetSettingsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the settings shaped for rendering, so a saved key is never echoed back.
    /// </summary>
    Task<AiSettingsDto> SaveSettingsAsync(
        SaveAiSettingsRequest request, CancellationToken cancellationToken = default);

    /// <summary>One test call against the settings as given (which may be unsaved).</summary>
    Task<AiTestResultDto> TestAsync(
        SaveAiSettingsRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Works on one note by id; the workspace's provider settings decide which provider runs.
    /// </summary>
    Task<AiSummaryDto> SummarizeAsync(Guid noteId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Suggestions only; the note is left to the user to change.
    /// </summary>
    Task<AiMetadataDto> SuggestMetadataAsync(Guid noteId, CancellationToken cancellationToken = default);

    /// <summary>Stuck / what's next / why don't these run — the contribution's "Assist me" prompts.</summary>
    Task<AiSupportDto> SupportAsync(Guid noteId, CancellationToken cancellationToken = default);

    /// <summary>Action items with confidence and source for one note.</summary>
    Task<AiActionsDto> DetectActionsAsync(Guid noteId, CancellationToken cancellationToken = default);

    /// <summary>An editable draft from notes picked in the tree ("from these notes" in the assist bar).</summary>
    Task<AiDraftDto> DraftFromQuickNotesAsync(
        QuickNotesRequest request, CancellationToken cancellationToken = default);

    /// <summary>An editable draft from an uploaded recording ("from this transcript").</summary>
    Task<AiDraftDto> DraftFromTranscriptAsync(
        TranscriptDraftRequest request, CancellationToken cancellationToken = default);
}

/// <summary>
/// Speech-to-text transcription (<c>/api/transcription</c>) — a platform-wide Whisper-compatible
/// service whose key stays server-side, like the AI providers'.
/// </summary>
public interface ITranscriptionApi
{
    /// <summary>Whether transcription is configured on this server, and who may use it.</summary>
    Task<TranscriptionStatusDto> GetStatusAsync(CancellationToken cancellationToken = default);

    /// <summary>Transcribes one uploaded recording (raw request body — see the route for the headers).</summary>
    Task<TranscriptionDto> TranscribeAsync(
        string fileName, string? contentType, byte[] audio, string? language,
        double offsetSeconds, CancellationToken cancellationToken = default);
}
