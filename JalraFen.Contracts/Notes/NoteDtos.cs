using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace JalraFen.Contracts.Notes;

/// <summary>
/// Optional trailing parameters default to not completed, unclassified and not private, so callers
/// that omit them still get a valid summary.
/// </summary>
public sealed record NoteSummaryDto(Guid Id, string Title, string Excerpt, Guid? FolderId, IReadOnlyList<string> Tags, bool IsFavorite, DateTimeOffset UpdatedAt, bool IsCompleted = false, Guid? ClassificationId = null, bool IsPrivate = false);

public sealed record NoteDto(Guid Id, string Title, string Content, Guid? FolderId, NoteFontDto Font, IReadOnlyList<string> Tags, bool IsFavorite, bool IsDeleted, int Version, DateTimeOffset CreatedAt, DateTimeOffset UpdatedAt, Guid? TemplateId = null, DateTimeOffset? CompletedAt = null, Guid? ClassificationId = null, bool IsPrivate = false)
{
    public bool IsCompleted => CompletedAt is not null;
}

/// <summary>
/// Every filter defaults to null or All, so an empty query applies no filtering.
/// </summary>
public sealed record NoteQuery(Guid? FolderId = null, string? Tag = null, string? Search = null, NoteListView View = NoteListView.All, NoteStatusFilter Status = NoteStatusFilter.All);

/// <summary>
/// Which notes a listing returns. <see cref="Trash"/> and <see cref="Shared"/> mirror
/// the same routes in the legacy Blazor app — a soft-deleted note is hidden from every
/// other query.
/// </summary>
public enum NoteListView
{
    /// <summary>
    /// Everything not in the trash.
    /// </summary>
    All,
    /// <summary>
    /// Only notes marked as favorite.
    /// </summary>
    Favorites,
    /// <summary>
    /// Only soft-deleted notes, the one view that shows them.
    /// </summary>
    Trash,

    /// <summary>Everything shared with the current user, in the active workspace.</summary>
    Shared,
}

/// <summary>
/// Whether completed notes are listed — orthogonal to favorites and trash. Mirrors the
/// Blazor app's "Tout / En cours / Terminés" lens selector.
/// </summary>
public enum NoteStatusFilter
{
    /// <summary>
    /// Completed and in-progress notes alike.
    /// </summary>
    All,
    /// <summary>
    /// Only notes not marked completed.
    /// </summary>
    InProgress,
    /// <summary>
    /// Only notes marked completed.
    /// </summary>
    Completed,
}

/// <summary>
/// What to do with the note open in the editor before a new note is opened alongside it.
/// </summary>
public enum PreviousNoteMode
{
    /// <summary>
    /// The previous note is left as it is.
    /// </summary>
    None,

    /// <summary>The previous note stays in its folder, only its text is duplicated into
    /// the new one — the note has to exist already, so it must be saved first.</summary>
    CopyText,

    /// <summary>The AI's summary of the previous note.</summary>
    Summarize,

    /// <summary>The AI's synthesis of every open note. Open-draft content has
    /// to be flushed before the API can read it, like every other AI operation.</summary>
    SummarizeAll,
}

/// <summary>The note's editor font — a label mapped to the stack by each client.</summary>
public enum NoteFontDto
{
    /// <summary>
    /// Each client maps this label to its own font stack.
    /// </summary>
    Sans,
    /// <summary>
    /// Each client maps this label to its own font stack.
    /// </summary>
    Serif,
    /// <summary>
    /// Each client maps this label to its own font stack.
    /// </summary>
    Mono,
    /// <summary>
    /// Each client maps this label to its own font stack.
    /// </summary>
    Readable,
}

/// <summary>
/// Notes in the active workspace; trash is a soft delete reversible until DeletePermanentlyAsync.
/// </summary>
public interface INotesApi
{
    /// <summary>Query parameters: <c>folder</c>, <c>view</c> (<see cref="NoteListView"/>),
    /// <c>tag</c>, <c>take</c>, <c>status</c> (<see cref="NoteStatusFilter"/>) and
    /// <c>favoritesOnly</c> (legacy of <c>view=Favorites</c>).</summary>
    Task<IReadOnlyList<NoteSummaryDto>> ListAsync(NoteQuery query, CancellationToken cancellationToken = default);
    /// <summary>
    /// Fetches one note by id.
    /// </summary>
    Task<NoteDto> GetAsync(Guid id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Creates a note; GetNewNoteContextAsync tells what it inherits from its folder.
    /// </summary>
    Task<NoteDto> CreateAsync(CreateNoteRequest request, CancellationToken cancellationToken = default);

    /// <summary>What a new note in a given folder inherits — its classification when that
    /// folder hosts one.</summary>
    Task<NewNoteContextDto> GetNewNoteContextAsync(Guid folderId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Saves the note's content and returns the stored note.
    /// </summary>
    Task<NoteDto> SaveAsync(Guid id, SaveNoteRequest request, CancellationToken cancellationToken = default);

    /// <summary>Drag-and-drop across the folder tree — <c>folderId</c> is the target, null
    /// moving the note to the very root.</summary>
    Task<NoteDto> MoveAsync(Guid id, MoveNoteRequest request, CancellationToken cancellationToken = default);

    /// <summary>Idempotent — a favorite that already matches is a successful no-op.</summary>
    Task SetFavoriteAsync(Guid id, bool isFavorite, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns the updated note so the client can refresh its status lens.
    /// </summary>
    Task<NoteDto> SetCompletedAsync(Guid id, bool isCompleted, CancellationToken cancellationToken = default);

    /// <summary>The note's own classification — carried on the note itself, unlike the
    /// folder's one. An invalid or absent level falls back to public.</summary>
    Task<NoteDto> ClassifyAsync(Guid id, ClassifyNoteRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Soft delete: the note leaves every view except Trash.
    /// </summary>
    Task MoveToTrashAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>Switching between organization and personal — which the client asks the
    /// confirmation dialog about before sending.</summary>
    Task<NoteDto> MoveToWorkspaceAsync(Guid id, MoveToWorkspaceRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Brings a trashed note back into the regular views.
    /// </summary>
    Task RestoreFromTrashAsync(Guid id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Permanent removal; unlike MoveToTrashAsync, RestoreFromTrashAsync can no longer bring it
    /// back.
    /// </summary>
    Task DeletePermanentlyAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>Snapshots, newest first.</summary>
    Task<IReadOnlyList<NoteVersionDto>> ListVersionsAsync(Guid id, CancellationToken cancellationToken = default);
    /// <summary>
    /// One snapshot's full content, addressed by note id and version id.
    /// </summary>
    Task<NoteVersionDetailDto> GetVersionAsync(Guid id, Guid versionId, CancellationToken cancellationToken = default);

    /// <summary>Returns the note's current content AFTER restoring this snapshot's.</summary>
    Task<NoteDto> RestoreVersionAsync(Guid id, Guid versionId, CancellationToken cancellationToken = default);

    /// <summary>Every distinct tag in the active workspace, alphabetical — the same list
    /// the legacy app's datalist builds locally from the notes <c>ListAsync</c> returns.</summary>
    Task<IReadOnlyList<string>> ListTagsAsync(CancellationToken cancellationToken = default);
}
