// Stands in for the JalraFen server's notes database: notes, their versions, binders, attachments,
// shares, comments, templates and the per-task state the Markdown cannot hold, in memory.
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using JalraFen.Contracts.Notes;
using JalraFen.Contracts.Sharing;
using JalraFen.Contracts.Tasks;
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
    // comments on it or edits it at the share's level, unless it is private. Nobody else sees it (404).

    /// <summary>
    /// The caller's access to a live or trashed note: the author holds Edit; a share recipient who is
    /// still a member of the note's workspace holds the share's level (none on a private note);
    /// anyone else gets null.
    /// </summary>
    internal ShareLevelDto? AccessOf(Caller caller, StubNote note)
    {
        if (note.AuthorId == caller.UserId)
        {
            return ShareLevelDto.Edit;
        }
        // A private note is its author's alone, whatever was shared before.
        return !note.IsPrivate && Membership(note.WorkspaceId, caller.UserId) is not null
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

    /// <summary>
    /// A note only its author may trash, restore, delete, move to another workspace or share
    /// (caller holds the lock): 404 when not visible, 403 for anyone else.
    /// </summary>
    internal bool TryAuthorNote(Caller caller, Guid noteId, out StubNote note, out IResult? error)
    {
        if (!TryReadNote(caller, noteId, out note, out error))
        {
            return false;
        }
        if (note.AuthorId != caller.UserId)
        {
            error = StubHttp.Problem(HttpStatusCode.Forbidden, "Réservé à l'auteur de la note.");
            return false;
        }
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

    /// <summary>
    /// Stores a new text for the note: its task lines get their anchors, the version goes up and is
    /// kept (caller holds the lock).
    /// </summary>
    internal void WriteNote(StubNote note, string title, string content)
    {
        note.Title = title;
        note.Content = WithTaskAnchors(note.WorkspaceId, content);
        note.Version++;
        note.UpdatedAt = Now;
        KeepVersion(note);
    }

    /// <summary>
    /// Gives every task line an anchor: the one its text already has in the workspace's notes, so a
    /// task carried into another note stays the same task, else a new one unused in the workspace.
    /// </summary>
    internal string WithTaskAnchors(Guid workspaceId, string content)
    {
        var known = new Dictionary<string, string>(StringComparer.Ordinal);
        var used = new HashSet<string>(StringComparer.Ordinal);
        foreach (var line in Notes.Values.Where(n => n.WorkspaceId == workspaceId).OrderByDescending(n => n.UpdatedAt)
            .SelectMany(n => TaskMarkdown.Parse(n.Content)).Where(t => t.Anchor is not null))
        {
            known.TryAdd(line.GroupKey!, line.Anchor);
            used.Add(line.Anchor);
        }
        return TaskMarkdown.EnsureAnchors(content, known, () =>
        {
            string anchor;
            do
            {
                anchor = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(4));
            }
            while (!used.Add(anchor));
            return anchor;
        });
    }

    /// <summary>
    /// The tasks of the workspace's notes the caller can read, each with its lines in those notes,
    /// newest note first (caller holds the lock).
    /// </summary>
    internal List<StubTaskView> TasksOf(Caller caller, Guid workspaceId)
    {
        var lines = Notes.Values
            .Where(n => n.WorkspaceId == workspaceId && !n.IsDeleted && AccessOf(caller, n) is not null)
            .OrderByDescending(n => n.UpdatedAt)
            .SelectMany(n => TaskMarkdown.Parse(n.Content).Where(t => t.Anchor is not null).Select(t => (Note: n, Line: t)));
        return [.. lines.GroupBy(l => l.Line.Anchor).Select(g => new StubTaskView(TaskFor(workspaceId, g.Key), [.. g]))];
    }

    /// <summary>The task of an anchor in a workspace, created on first sight.</summary>
    private StubTask TaskFor(Guid workspaceId, string anchor)
    {
        if (Tasks.Values.FirstOrDefault(t => t.WorkspaceId == workspaceId && t.Anchor == anchor) is not { } task)
        {
            task = new StubTask { Id = Guid.NewGuid(), WorkspaceId = workspaceId, Anchor = anchor };
            Tasks[task.Id] = task;
        }
        return task;
    }

    /// <summary>Whether a task's owner means this user: "moi"/"me" in their own note, their handle or their email.</summary>
    internal bool IsOwner(string? owner, StubUser user, StubNote note) =>
        owner is not null
        && ((TaskMarkdown.IsSelf(owner) && note.AuthorId == user.Id)
            || string.Equals(owner, TaskMarkdown.HandleFor(user.Email), StringComparison.OrdinalIgnoreCase)
            || string.Equals(owner, user.Email, StringComparison.OrdinalIgnoreCase));

    /// <summary>Removes a note and everything hanging on it (caller holds the lock).</summary>
    internal void DeleteNote(StubNote note)
    {
        Notes.Remove(note.Id);
        NoteVersions.RemoveAll(v => v.NoteId == note.Id);
        Shares.RemoveAll(s => s.NoteId == note.Id);
        Comments.RemoveAll(c => c.NoteId == note.Id);
        foreach (var attachment in AttachmentsOf(note.Id))
        {
            Attachments.Remove(attachment.Id);
        }
    }

    /// <summary>The account's own notes, as Markdown, with their attachments.</summary>
    partial void OnAccountExport(Guid userId, ZipArchive zip)
    {
        foreach (var note in Notes.Values.Where(n => n.AuthorId == userId))
        {
            var folder = $"notes/{note.Id:N}";
            using (var writer = new StreamWriter(zip.CreateEntry($"{folder}/note.md").Open(), Encoding.UTF8))
            {
                writer.Write($"# {note.Title}\n\n{note.Content}");
            }
            foreach (var attachment in AttachmentsOf(note.Id))
            {
                using var entry = zip.CreateEntry($"{folder}/{attachment.Id:N}-{attachment.FileName}").Open();
                entry.Write(attachment.Content);
            }
        }
    }

    /// <summary>The account's notes go with it, and so do its comments, shares and favourites.</summary>
    partial void OnUserDeleted(Guid userId)
    {
        foreach (var note in Notes.Values.Where(n => n.AuthorId == userId).ToList())
        {
            DeleteNote(note);
        }
        Shares.RemoveAll(s => s.RecipientId == userId);
        Comments.RemoveAll(c => c.AuthorId == userId);
        foreach (var note in Notes.Values)
        {
            note.FavoriteOf.Remove(userId);
        }
    }

    partial void OnWorkspaceDeleted(Guid workspaceId)
    {
        foreach (var note in Notes.Values.Where(n => n.WorkspaceId == workspaceId).ToList())
        {
            DeleteNote(note);
        }
        foreach (var folder in Folders.Values.Where(f => f.WorkspaceId == workspaceId).ToList())
        {
            Folders.Remove(folder.Id);
        }
        foreach (var template in Templates.Values.Where(t => t.WorkspaceId == workspaceId).ToList())
        {
            Templates.Remove(template.Id);
        }
        foreach (var task in Tasks.Values.Where(t => t.WorkspaceId == workspaceId).ToList())
        {
            Tasks.Remove(task.Id);
        }
    }

    /// <summary>The notes' text, their kept versions and their attachments.</summary>
    partial void AddStorageUsed(Guid workspaceId, ref long bytes)
    {
        foreach (var note in Notes.Values.Where(n => n.WorkspaceId == workspaceId))
        {
            bytes += Encoding.UTF8.GetByteCount(note.Content)
                + NoteVersions.Where(v => v.NoteId == note.Id).Sum(v => (long)Encoding.UTF8.GetByteCount(v.Content))
                + AttachmentsOf(note.Id).Sum(a => (long)a.Content.Length);
        }
    }
}

/// <summary>A task as one caller sees it: its lines in the notes they can read, newest note first.</summary>
public sealed record StubTaskView(StubTask Task, IReadOnlyList<(StubNote Note, ParsedTask Line)> Lines);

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
    public Guid? ParentId { get; set; }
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
