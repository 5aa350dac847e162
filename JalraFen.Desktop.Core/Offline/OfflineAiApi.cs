/*
 * Wraps another IAiApi and changes only how it behaves without network. Status reads go to the
 * remote first, and each success is kept in one field so that a later OfflineException can be
 * answered from that copy. The six proposal calls work differently: they check the connectivity
 * flag before any request and raise OfflineException themselves. Settings and test calls pass
 * straight through, so any error from the remote reaches the caller unchanged.
 */
using JalraFen.Contracts.Ai;

namespace JalraFen.Desktop.Core.Offline;

/// <summary>
/// Hors ligne, le statut reprend le dernier connu en le marquant indisponible ; les propositions
/// (résumé, métadonnées, brouillon) échouent d'emblée sans réseau. Les réglages passent en ligne.
/// </summary>
public sealed class OfflineAiApi(IAiApi remote, ConnectivityState connectivity) : IAiApi
{
    /// <summary>
    /// Stays null until a status call succeeds; each success overwrites it, and a failure leaves it
    /// as it was.
    /// </summary>
    private AiStatusDto? lastStatus;

    public async Task<AiStatusDto> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            return lastStatus = await remote.GetStatusAsync(cancellationToken);
        }
        catch (OfflineException)
        {
            // If no status call has succeeded yet, Configured falls back to true and Provider and
            // Model are null; the second value is false in both cases.
            return new AiStatusDto(lastStatus?.Configured ?? true, false, lastStatus?.Provider, lastStatus?.Model);
        }
    }

    public Task<AiSettingsDto> GetSettingsAsync(CancellationToken cancellationToken = default)
        => remote.GetSettingsAsync(cancellationToken);

    public Task<AiSettingsDto> SaveSettingsAsync(SaveAiSettingsRequest request, CancellationToken cancellationToken = default)
        => remote.SaveSettingsAsync(request, cancellationToken);

    public Task<AiTestResultDto> TestAsync(SaveAiSettingsRequest request, CancellationToken cancellationToken = default)
        => remote.TestAsync(request, cancellationToken);

    public Task<AiSummaryDto> SummarizeAsync(Guid noteId, CancellationToken cancellationToken = default)
        => Online(() => remote.SummarizeAsync(noteId, cancellationToken));

    public Task<AiMetadataDto> SuggestMetadataAsync(Guid noteId, CancellationToken cancellationToken = default)
        => Online(() => remote.SuggestMetadataAsync(noteId, cancellationToken));

    public Task<AiSupportDto> SupportAsync(Guid noteId, CancellationToken cancellationToken = default)
        => Online(() => remote.SupportAsync(noteId, cancellationToken));

    public Task<AiActionsDto> DetectActionsAsync(Guid noteId, CancellationToken cancellationToken = default)
        => Online(() => remote.DetectActionsAsync(noteId, cancellationToken));

    public Task<AiDraftDto> DraftFromQuickNotesAsync(QuickNotesRequest request, CancellationToken cancellationToken = default)
        => Online(() => remote.DraftFromQuickNotesAsync(request, cancellationToken));

    public Task<AiDraftDto> DraftFromTranscriptAsync(TranscriptDraftRequest request, CancellationToken cancellationToken = default)
        => Online(() => remote.DraftFromTranscriptAsync(request, cancellationToken));

    /// <summary>
    /// The call is passed in unstarted so that no request begins when offline; the exception is
    /// raised by this method at the call itself instead of being placed in a returned task.
    /// </summary>
    private Task<T> Online<T>(Func<Task<T>> call)
        => connectivity.IsOnline ? call() : throw new OfflineException(OfflineMessage);

    private const string OfflineMessage = "Assistant IA indisponible hors ligne.";
}
