// Stands in for the JalraFen server's notes database: notes, their versions, binders, attachments,
// shares, comments, templates and the per-task state the Markdown cannot hold, in memory.
using System.Net;
using JalraFen.Contracts.Notes;
using JalraFen.Contracts.Sharing;
using JalraFen.Contracts.Templates;

namespace JalraFen.ServerStub;

public sealed partial class StubStore
{
    public Dictionary<Guid, StubNote> Notes { get; } = [];
    public List<StubNoteVersion> NoteVersions { get; } = [];
    public Dictionary<Guid, StubFolder> Folders { get; } = [];
    public Dictionary<Guid, StubAttachment> Attachments { get; } = [];
    public List<StubShare> Shares { get; } = [];
    public List<StubComment> Comments { get; } = [];
    public Dictionary<Guid, StubTemplate> Templates { get; } = [];
    /// <summary>Tasks by id; one per anchor of a workspace, whichever notes hold its line.</summary>
    public Dictionary<Guid, StubTask> Tasks { get; } = [];

    // Who sees what: a note is its author's; a member of its workspace it is shared with reads it,
    // comments on it or edits it at the share's level. Nobody else sees it (404).

    /// <summary>
    /// The caller's access to a live or trashed note: the author holds Edit; a share recipient who is
    /// still a member of the note's workspace holds the share's level; anyone else gets null.
    /// </summary>
    internal ShareLevelDto? AccessOf(Caller caller, StubNote note)
    {
        if (note.AuthorId == caller.UserId)
        {
            return ShareLevelDto.Edit;
        }
        return Membership(note.WorkspaceId, caller.UserId) is not null
            && Shares.FirstOrDefault(s => s.NoteId == note.Id && s.RecipientId == caller.UserId) is { } share
            ? share.Level
            : null;
    }

    /// <summary>A note the caller may read (caller holds the lock); 404 when missing or not visible.</summary>
    internal bool TryReadNote(Caller caller, Guid noteId, out StubNote note, out IResult? error) =>
        TryAccessNote(caller, noteId, ShareLevelDto.Read, out note, out error);

    /// <summary>A note the caller may edit (caller holds the lock): 404 when not visible, 403 below Edit.</summary>
    internal bool TryEditNote(Caller caller, Guid noteId, out StubNote note, out IResult? error) =>
        TryAccessNote(caller, noteId, ShareLevelDto.Edit, out note, out error);

    /// <summary>A note the caller holds at least <paramref name="level"/> on (caller holds the lock).</summary>
    internal bool TryAccessNote(Caller caller, Guid noteId, ShareLevelDto level, out StubNote note, out IResult? error)
    {
        note = null!;
        if (!Notes.TryGetValue(noteId, out var found) || AccessOf(caller, found) is not { } held)
        {
            error = StubHttp.Problem(HttpStatusCode.NotFound, "Note introuvable.");
            return false;
        }
        if (held < level)
        {
            error = StubHttp.Problem(HttpStatusCode.Forbidden, level == ShareLevelDto.Edit
                ? "Cette note vous est partagée en lecture seule."
                : "Ce partage ne permet pas de commenter.");
            return false;
        }
        note = found;
        error = null;
        return true;
    }

    /// <summary>The note's classification level as its workspace resolves it (null: no levels).</summary>
    internal ClassificationLevelDto? ClassificationLevelOf(StubNote note) =>
        ClassificationEndpoints.Settings(this, Workspaces[note.WorkspaceId], WorkspaceRoleDto.Member).Resolve(note.ClassificationId);

    /// <summary>The note's attachments, oldest first.</summary>
    internal IReadOnlyList<StubAttachment> AttachmentsOf(Guid noteId) =>
        [.. Attachments.Values.Where(a => a.NoteId == noteId).OrderBy(a => a.CreatedAt)];

    /// <summary>The names from the root binder down to this one.</summary>
    internal IReadOnlyList<StubFolder> FolderPath(Guid? folderId)
    {
        var path = new List<StubFolder>();
        while (folderId is { } id && Folders.TryGetValue(id, out var folder))
        {
            path.Insert(0, folder);
            folderId = folder.ParentId;
        }
        return path;
    }

    /// <summary>The note as the caller sees it: favourites are per user.</summary>
    internal NoteDto ToDto(StubNote note, Caller caller) =>
        new(note.Id, note.Title, note.Content, note.FolderId, note.Font, [.. note.Tags], note.FavoriteOf.Contains(caller.UserId),
            note.IsDeleted, note.Version, note.CreatedAt, note.UpdatedAt, note.TemplateId, note.CompletedAt, note.ClassificationId, note.IsPrivate);

    internal NoteSummaryDto ToSummary(StubNote note, Caller caller) =>
        new(note.Id, note.Title, NoteExcerpt.From(note.Content), note.FolderId, [.. note.Tags], note.FavoriteOf.Contains(caller.UserId),
            note.UpdatedAt, note.CompletedAt is not null, note.ClassificationId, note.IsPrivate);

    /// <summary>Keeps the note's current text as a version (caller holds the lock).</summary>
    internal void KeepVersion(StubNote note) =>
        NoteVersions.Add(new StubNoteVersion(Guid.NewGuid(), note.Id, note.Version, note.Title, note.Content, Now));
}

public sealed class StubNote
{
    public Guid Id { get; init; }
    public Guid WorkspaceId { get; set; }
    public Guid AuthorId { get; init; }
    public required string Title { get; set; }
    public required string Content { get; set; }
    public Guid? FolderId { get; set; }
    public NoteFontDto Font { get; set; }
    public List<string> Tags { get; set; } = [];
    /// <summary>The users who marked it as a favourite.</summary>
    public HashSet<Guid> FavoriteOf { get; } = [];
    public DateTimeOffset? CompletedAt { get; set; }
    public Guid? ClassificationId { get; set; }
    public bool IsPrivate { get; set; }
    /// <summary>In the trash.</summary>
    public bool IsDeleted { get; set; }
    public int Version { get; set; } = 1;
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; set; }
    public Guid? TemplateId { get; init; }
}

public sealed record StubNoteVersion(Guid Id, Guid NoteId, int Version, string Title, string Content, DateTimeOffset CreatedAt);

public sealed class StubFolder
{
    public Guid Id { get; init; }
    public Guid WorkspaceId { get; init; }
    public Guid? ParentId { get; init; }
    public required string Name { get; set; }
}

public sealed record StubAttachment(Guid Id, Guid NoteId, string FileName, string ContentType, byte[] Content, DateTimeOffset CreatedAt);

public sealed class StubShare
{
    public Guid NoteId { get; init; }
    public Guid RecipientId { get; init; }
    public ShareLevelDto Level { get; set; }
}

public sealed record StubComment(Guid Id, Guid NoteId, Guid AuthorId, string Text, DateTimeOffset CreatedAt);

public sealed class StubTemplate
{
    public Guid Id { get; init; }
    public Guid WorkspaceId { get; init; }
    public required string Name { get; set; }
    public string Description { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    public NoteFontDto Font { get; set; }
    public List<string> DefaultTags { get; set; } = [];
    public List<string> RequiredSections { get; set; } = [];
    public string AiInstructions { get; set; } = string.Empty;
    public int Version { get; set; } = 1;
    public DateTimeOffset UpdatedAt { get; set; }

    public TemplateDto ToDto() =>
        new(Id, Name, Description, Body, Font, [.. DefaultTags], [.. RequiredSections], AiInstructions, Version, UpdatedAt);
}

/// <summary>A task's identity and what its Markdown line cannot hold (InProgress).</summary>
public sealed class StubTask
{
    public Guid Id { get; init; }
    public Guid WorkspaceId { get; set; }
    /// <summary>The <c>^t-xxxxxxxx</c> anchor of its lines, without the prefix.</summary>
    public required string Anchor { get; init; }
    public bool InProgress { get; set; }
}
