using JalraFen.Contracts.Sharing;

namespace JalraFen.Desktop.Core.Offline;

/// <summary>
/// Les droits sur une note sont servis depuis le dernier instantané connu quand le réseau manque.
/// Les autres appels passent en ligne, sur l'identifiant résolu de la note.
/// </summary>
public sealed class OfflineSharingApi(ISharingApi remote, LocalNoteStore store) : ISharingApi
{
    public async Task<NoteAccessDto> GetAccessAsync(Guid noteId, CancellationToken cancellationToken = default)
    {
        // Every call works on the resolved id, so a note referenced by the id it had before sync
        // still maps to its server note.
        noteId = store.Resolve(noteId);

        // Checked before any network call: a note not yet on the server cannot be asked about.
        if (store.GetPending(noteId)?.Kind == PendingKind.Create)
        {
            // Créée hors ligne, pas encore envoyée : elle est la vôtre.
            return new NoteAccessDto(IsAuthor: true, Level: ShareLevelDto.Comment, AuthorEmail: string.Empty);
        }

        try
        {
            var access = await remote.GetAccessAsync(noteId, cancellationToken);
            // The server's answer is the latest snapshot: a level raised since the last sync pass
            // lets the note be saved (OfflineNotesApi.SaveAsync checks the snapshot).
            store.SetShare(noteId, access.IsAuthor ? null : access.Level, access.AuthorEmail);
            return access;
        }
        catch (OfflineException)
        {
            // Sans instantané de partage, la note est présumée vous appartenir.
            var share = store.GetShare(noteId);
            return share is null
                ? new NoteAccessDto(IsAuthor: true, Level: ShareLevelDto.Comment, AuthorEmail: string.Empty)
                : new NoteAccessDto(IsAuthor: false, Level: share.Value.Level, AuthorEmail: share.Value.Author);
        }
    }

    public Task<IReadOnlyList<ShareDto>> ListSharesAsync(Guid noteId, CancellationToken cancellationToken = default)
        => remote.ListSharesAsync(store.Resolve(noteId), cancellationToken);

    public Task<ShareDto> ShareAsync(Guid noteId, ShareRequest request, CancellationToken cancellationToken = default)
        => remote.ShareAsync(store.Resolve(noteId), request, cancellationToken);

    public Task UnshareAsync(Guid noteId, Guid recipientId, CancellationToken cancellationToken = default)
        => remote.UnshareAsync(store.Resolve(noteId), recipientId, cancellationToken);

    public Task<IReadOnlyList<CommentDto>> ListCommentsAsync(Guid noteId, CancellationToken cancellationToken = default)
        => remote.ListCommentsAsync(store.Resolve(noteId), cancellationToken);

    public Task<CommentDto> AddCommentAsync(Guid noteId, AddCommentRequest request, CancellationToken cancellationToken = default)
        => remote.AddCommentAsync(store.Resolve(noteId), request, cancellationToken);

    public Task DeleteCommentAsync(Guid noteId, Guid commentId, CancellationToken cancellationToken = default)
        => remote.DeleteCommentAsync(store.Resolve(noteId), commentId, cancellationToken);
}
