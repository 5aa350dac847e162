/*
 * Immutable records for note requests and responses: saving a note with tags, font and an expected
 * version number, listing versions and reading one version's content, and folder, favorite,
 * completion and workspace change requests.
 */
namespace JalraFen.Contracts.Notes;

public sealed record SaveNoteRequest(
    string Title,
    string Content,
    NoteFontDto Font,
    IReadOnlyList<string> Tags,
    int ExpectedVersion);

/// <summary>
/// Carries the same fields as NoteVersionDetailDto except Content, so a version list can be sent
/// without any note bodies.
/// </summary>
public sealed record NoteVersionDto(
    Guid Id,
    int Version,
    string Title,
    DateTimeOffset CreatedAt);

public sealed record NoteVersionDetailDto(
    Guid Id,
    int Version,
    string Title,
    string Content,
    DateTimeOffset CreatedAt);

public sealed record CreateFolderRequest(string Name, Guid? ParentId);
public sealed record RenameFolderRequest(string Name);
public sealed record MoveNoteRequest(Guid? FolderId);
public sealed record FavoriteRequest(bool IsFavorite);
public sealed record CompletedRequest(bool IsCompleted);
public sealed record MoveToWorkspaceRequest(Guid WorkspaceId);
