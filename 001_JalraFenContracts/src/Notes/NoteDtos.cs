namespace JalraFen.Contracts.Notes;

/// <summary>
/// Optional trailing parameters default to not completed, unclassified and not private, so callers
/// that omit them still get a valid summary.
/// </summary>
public sealed record NoteSummaryDto(Guid Id, string Title, string Excerpt, Guid? FolderId, IReadOnlyList<string> Tags, bool IsFavorite, DateTimeOffset UpdatedAt, bool IsCompleted = false, Guid? ClassificationId = null, bool IsPrivate = false);

public sealed record NoteDto(Guid Id, string Title, string Content, Guid? FolderId, NoteFontDto Font, IReadOnlyList<string> Tags, bool IsFavorite, bool IsDeleted, int Version, DateTimeOffset CreatedAt, DateTimeOffset UpdatedAt, Guid? TemplateId = null, DateTimeOffset? CompletedAt = null, Guid? ClassificationId = null, bool IsPrivate = false);

/// <summary>
/// Every filter defaults to null or All, so an empty query applies no filtering.
/// </summary>
public sealed record NoteQuery(Guid? FolderId = null, string? Tag = null, string? Search = null, NoteListView View = NoteListView.All, NoteStatusFilter Status = NoteStatusFilter.All);
