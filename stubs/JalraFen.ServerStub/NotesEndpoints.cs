// Stands in for the JalraFen server's notes surface (api/notes: listing, creation and its
// preparation, saving with versions, binder and workspace moves, favourites, completion,
// classification, trash, versions, tags; attachments up and down), as HttpNotesApi and
// HttpAttachmentsApi call it.
using System.Globalization;
using System.Net;
using JalraFen.Contracts.Notes;
using JalraFen.Contracts.Tasks;

namespace JalraFen.ServerStub;

public static class NotesEndpoints
{
    /// <summary>How many of a binder's earlier notes the "summarize all" preparation reads.</summary>
    private const int MaxHistoryNotes = 12;

    private static readonly CultureInfo French = CultureInfo.GetCultureInfo("fr-FR");

    public static void MapNotes(this IEndpointRouteBuilder api)
    {
        api.MapGet("notes", (NoteListView view, Guid? folderId, string? tag, NoteStatusFilter? status, string? q, Caller me, StubStore store) =>
        {
            lock (store.Sync)
            {
                var workspaceId = store.Users[me.UserId].CurrentWorkspaceId;
                var notes = store.Notes.Values.Where(n => n.WorkspaceId == workspaceId && n.IsDeleted == (view == NoteListView.Trash));
                notes = view == NoteListView.Shared
                    ? notes.Where(n => n.AuthorId != me.UserId && store.AccessOf(me, n) is not null)
                    : notes.Where(n => n.AuthorId == me.UserId);
                if (view == NoteListView.Favorites)
                {
                    notes = notes.Where(n => n.FavoriteOf.Contains(me.UserId));
                }
                if (status is NoteStatusFilter.InProgress or NoteStatusFilter.Completed)
                {
                    notes = notes.Where(n => (n.CompletedAt is not null) == (status == NoteStatusFilter.Completed));
                }
                if (folderId is not null)
                {
                    notes = notes.Where(n => n.FolderId == folderId);
                }
                if (!string.IsNullOrWhiteSpace(tag))
                {
                    notes = notes.Where(n => n.Tags.Contains(Tag(tag)));
                }
                // Every word of the search is in the title or the text.
                foreach (var word in (q ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    notes = notes.Where(n => n.Title.Contains(word, StringComparison.CurrentCultureIgnoreCase)
                        || n.Content.Contains(word, StringComparison.CurrentCultureIgnoreCase));
                }
                return notes.OrderByDescending(n => n.UpdatedAt).Select(n => store.ToSummary(n, me)).ToList();
            }
        });

        api.MapGet("notes/tags", (Caller me, StubStore store) =>
        {
            lock (store.Sync)
            {
                var workspaceId = store.Users[me.UserId].CurrentWorkspaceId;
                return store.Notes.Values.Where(n => n.WorkspaceId == workspaceId && !n.IsDeleted && store.AccessOf(me, n) is not null)
                    .SelectMany(n => n.Tags).Distinct().Order(StringComparer.Ordinal).ToList();
            }
        });

        api.MapGet("notes/{id:guid}", (Guid id, Caller me, StubStore store) =>
        {
            lock (store.Sync)
            {
                return store.TryReadNote(me, id, out var note, out var error) ? Results.Ok(store.ToDto(note, me)) : error!;
            }
        });

        api.MapPost("notes", (CreateNoteRequest request, Caller me, StubStore store) =>
        {
            lock (store.Sync)
            {
                var (user, workspace, _) = store.Current(me.UserId);
                if (request.FolderId is { } folderId && !(store.Folders.TryGetValue(folderId, out var folder) && folder.WorkspaceId == workspace.Id))
                {
                    return StubHttp.Problem(HttpStatusCode.NotFound, "Classeur introuvable.");
                }
                StubTemplate? template = null;
                if (request.TemplateId is { } templateId
                    && (!store.Templates.TryGetValue(templateId, out template) || template.WorkspaceId != workspace.Id))
                {
                    return StubHttp.Problem(HttpStatusCode.NotFound, "Modèle introuvable.");
                }
                // The template's variables take the creator's local time when the client sends it.
                var local = request.LocalNow ?? store.Now;
                var title = !string.IsNullOrWhiteSpace(request.Title) ? request.Title.Trim() : template?.Name ?? "Sans titre";
                var content = !string.IsNullOrWhiteSpace(request.Content) ? request.Content
                    : template is null ? string.Empty : Fill(template.Body, title, user.Email, local);
                if (request.Preparation is { } preparation)
                {
                    content = Prepare(store, me, workspace.Id, request.FolderId, preparation, content);
                }
                var note = new StubNote
                {
                    Id = Guid.NewGuid(),
                    WorkspaceId = workspace.Id,
                    AuthorId = me.UserId,
                    Title = title,
                    Content = string.Empty,
                    FolderId = request.FolderId,
                    Font = template?.Font ?? NoteFontDto.Sans,
                    Tags = [.. template?.DefaultTags ?? []],
                    Version = 0,
                    CreatedAt = store.Now,
                    TemplateId = template?.Id,
                };
                // A new note starts at its workspace's default level, as the editor shows it.
                note.ClassificationId = store.ClassificationLevelOf(note)?.Id;
                store.Notes[note.Id] = note;
                store.WriteNote(note, title, content);
                store.Audit(workspace.Id, me.UserId, "note.created", note.Title);
                return Results.Ok(store.ToDto(note, me));
            }
        });

        api.MapGet("notes/new-context", (Guid folderId, Caller me, StubStore store) =>
        {
            lock (store.Sync)
            {
                var workspaceId = store.Users[me.UserId].CurrentWorkspaceId;
                if (!store.Folders.TryGetValue(folderId, out var folder) || folder.WorkspaceId != workspaceId)
                {
                    return StubHttp.Problem(HttpStatusCode.NotFound, "Classeur introuvable.");
                }
                var earlier = BinderNotes(store, me, folderId);
                // The binder and every binder under it.
                var subtree = store.Folders.Values.Where(f => store.FolderPath(f.Id).Any(p => p.Id == folderId)).Select(f => (Guid?)f.Id).ToHashSet();
                var today = TasksEndpoints.Today(store);
                var open = store.TasksOf(me, workspaceId)
                    .Where(v => !v.Lines[0].Line.Done && v.Lines.Any(l => subtree.Contains(l.Note.FolderId)))
                    .Select(v =>
                    {
                        var latest = v.Lines[0].Line;
                        var source = v.Lines.First(l => subtree.Contains(l.Note.FolderId)).Note;
                        return new CarryTaskDto(v.Task.Id, latest.Text, latest.Owner, latest.Due, latest.Due < today, v.Task.InProgress,
                            source.Id, source.Title, source.CreatedAt, store.Folders[source.FolderId!.Value].Name, source.FolderId != folderId);
                    })
                    .ToList();
                return Results.Ok(new NewNoteContextDto(
                    earlier.FirstOrDefault() is { } previous ? new NoteRefDto(previous.Id, previous.Title, previous.CreatedAt) : null,
                    earlier.Count,
                    open));
            }
        });

        api.MapPut("notes/{id:guid}", (Guid id, SaveNoteRequest request, Caller me, StubStore store) =>
        {
            lock (store.Sync)
            {
                if (!store.TryEditNote(me, id, out var note, out var error))
                {
                    return error!;
                }
                if (request.ExpectedVersion != note.Version)
                {
                    return StubHttp.Problem(HttpStatusCode.Conflict, "La note a été modifiée ailleurs.");
                }
                note.Font = request.Font;
                note.Tags = [.. (request.Tags ?? []).Select(Tag).Where(t => t.Length > 0).Distinct()];
                store.WriteNote(note, string.IsNullOrWhiteSpace(request.Title) ? note.Title : request.Title.Trim(), request.Content ?? string.Empty);
                store.Audit(note.WorkspaceId, me.UserId, "note.updated", note.Title);
                return Results.Ok(store.ToDto(note, me));
            }
        });

        api.MapPut("notes/{id:guid}/folder", (Guid id, MoveNoteRequest request, Caller me, StubStore store) =>
        {
            lock (store.Sync)
            {
                if (!store.TryEditNote(me, id, out var note, out var error))
                {
                    return error!;
                }
                if (request.FolderId is { } folderId && !(store.Folders.TryGetValue(folderId, out var folder) && folder.WorkspaceId == note.WorkspaceId))
                {
                    return StubHttp.Problem(HttpStatusCode.NotFound, "Classeur introuvable.");
                }
                note.FolderId = request.FolderId;
                store.Audit(note.WorkspaceId, me.UserId, "note.moved", note.Title);
                return Results.Ok(store.ToDto(note, me));
            }
        });

        api.MapPut("notes/{id:guid}/favorite", (Guid id, FavoriteRequest request, Caller me, StubStore store) =>
        {
            lock (store.Sync)
            {
                if (!store.TryReadNote(me, id, out var note, out var error))
                {
                    return error!;
                }
                if (request.IsFavorite ? note.FavoriteOf.Add(me.UserId) : note.FavoriteOf.Remove(me.UserId))
                {
                    store.Audit(note.WorkspaceId, me.UserId, "note.favorite", note.Title);
                }
                return Results.NoContent();
            }
        });

        api.MapPut("notes/{id:guid}/completed", (Guid id, CompletedRequest request, Caller me, StubStore store) =>
        {
            lock (store.Sync)
            {
                if (!store.TryEditNote(me, id, out var note, out var error))
                {
                    return error!;
                }
                if (request.IsCompleted != note.CompletedAt is not null)
                {
                    note.CompletedAt = request.IsCompleted ? store.Now : null;
                    store.Audit(note.WorkspaceId, me.UserId, request.IsCompleted ? "note.completed" : "note.reopened", note.Title);
                }
                return Results.Ok(store.ToDto(note, me));
            }
        });

        api.MapPut("notes/{id:guid}/classification", (Guid id, ClassifyNoteRequest request, Caller me, StubStore store) =>
        {
            lock (store.Sync)
            {
                if (!store.TryEditNote(me, id, out var note, out var error))
                {
                    return error!;
                }
                var settings = ClassificationEndpoints.Settings(store, store.Workspaces[note.WorkspaceId], store.Membership(note.WorkspaceId, me.UserId)!.Role);
                // A level that is not on the workspace's list leaves the note unclassified.
                var level = settings.Levels.Any(l => l.Id == request.ClassificationId) ? request.ClassificationId : null;
                if (settings.Policy is { RequireDowngradeReason: true }
                    && ClassificationRules.IsDowngrade(settings, note.ClassificationId, note.IsPrivate, level, request.IsPrivate)
                    && string.IsNullOrWhiteSpace(request.Reason))
                {
                    return StubHttp.Problem(HttpStatusCode.BadRequest, "Indiquez pourquoi la classification de cette note est abaissée.");
                }
                note.ClassificationId = level;
                note.IsPrivate = request.IsPrivate;
                store.Audit(note.WorkspaceId, me.UserId, "note.classified",
                    string.IsNullOrWhiteSpace(request.Reason) ? note.Title : $"{note.Title} : {request.Reason.Trim()}");
                return Results.Ok(store.ToDto(note, me));
            }
        });

        api.MapPost("notes/{id:guid}/workspace", (Guid id, MoveToWorkspaceRequest request, Caller me, StubStore store) =>
        {
            lock (store.Sync)
            {
                if (!store.TryAuthorNote(me, id, out var note, out var error))
                {
                    return error!;
                }
                if (store.Membership(request.WorkspaceId, me.UserId) is null)
                {
                    return StubHttp.Problem(HttpStatusCode.NotFound, "Espace introuvable.");
                }
                if (request.WorkspaceId != note.WorkspaceId)
                {
                    var from = note.WorkspaceId;
                    // Binders, shares and classification levels are the old workspace's own.
                    note.WorkspaceId = request.WorkspaceId;
                    note.FolderId = null;
                    store.Shares.RemoveAll(s => s.NoteId == note.Id);
                    if (store.ClassificationOf(request.WorkspaceId).Levels.All(l => l.Id != note.ClassificationId))
                    {
                        note.ClassificationId = null;
                    }
                    note.UpdatedAt = store.Now;
                    store.Audit(from, me.UserId, "note.moved_workspace", $"{note.Title} → {store.Workspaces[request.WorkspaceId].Name}");
                }
                return Results.Ok(store.ToDto(note, me));
            }
        });

        api.MapPost("notes/{id:guid}/trash", (Guid id, Caller me, StubStore store) => SetTrashed(store, me, id, true));
        api.MapPost("notes/{id:guid}/restore", (Guid id, Caller me, StubStore store) => SetTrashed(store, me, id, false));

        api.MapDelete("notes/{id:guid}", (Guid id, Caller me, StubStore store) =>
        {
            lock (store.Sync)
            {
                if (!store.TryAuthorNote(me, id, out var note, out var error))
                {
                    return error!;
                }
                store.DeleteNote(note);
                store.Audit(note.WorkspaceId, me.UserId, "note.deleted", note.Title);
                return Results.NoContent();
            }
        });

        api.MapGet("notes/{id:guid}/versions", (Guid id, Caller me, StubStore store) =>
        {
            lock (store.Sync)
            {
                return store.TryReadNote(me, id, out _, out var error)
                    ? Results.Ok(store.NoteVersions.Where(v => v.NoteId == id).OrderByDescending(v => v.Version)
                        .Select(v => new NoteVersionDto(v.Id, v.Version, v.Title, v.CreatedAt)).ToList())
                    : error!;
            }
        });

        api.MapGet("notes/{id:guid}/versions/{versionId:guid}", (Guid id, Guid versionId, Caller me, StubStore store) =>
        {
            lock (store.Sync)
            {
                if (!store.TryReadNote(me, id, out _, out var error))
                {
                    return error!;
                }
                return store.NoteVersions.FirstOrDefault(v => v.NoteId == id && v.Id == versionId) is { } version
                    ? Results.Ok(new NoteVersionDetailDto(version.Id, version.Version, version.Title, version.Content, version.CreatedAt))
                    : StubHttp.Problem(HttpStatusCode.NotFound, "Version introuvable.");
            }
        });

        api.MapPost("notes/{id:guid}/versions/{versionId:guid}/restore", (Guid id, Guid versionId, Caller me, StubStore store) =>
        {
            lock (store.Sync)
            {
                if (!store.TryEditNote(me, id, out var note, out var error))
                {
                    return error!;
                }
                if (store.NoteVersions.FirstOrDefault(v => v.NoteId == id && v.Id == versionId) is not { } version)
                {
                    return StubHttp.Problem(HttpStatusCode.NotFound, "Version introuvable.");
                }
                store.WriteNote(note, version.Title, version.Content);
                store.Audit(note.WorkspaceId, me.UserId, "note.version_restored", $"{note.Title} (version {version.Version})");
                return Results.Ok(store.ToDto(note, me));
            }
        });

        api.MapPost("notes/{id:guid}/attachments", async (Guid id, string? name, HttpRequest http, Caller me, StubStore store) =>
        {
            using var buffer = new MemoryStream();
            await http.Body.CopyToAsync(buffer);
            var content = buffer.ToArray();
            lock (store.Sync)
            {
                if (!store.TryEditNote(me, id, out var note, out var error))
                {
                    return error!;
                }
                // Only the images a note can show inline are kept.
                if (AttachmentLinks.DetectImageType(content) is not { } type)
                {
                    return StubHttp.Problem(HttpStatusCode.BadRequest, "Seules les images PNG, JPEG, GIF et WebP peuvent être jointes.");
                }
                var fileName = string.IsNullOrWhiteSpace(name) ? "image" : Path.GetFileName(name.Trim());
                var attachment = new StubAttachment(Guid.NewGuid(), note.Id, fileName, type, content, store.Now);
                store.Attachments[attachment.Id] = attachment;
                store.Audit(note.WorkspaceId, me.UserId, "note.attachment_added", $"{note.Title} : {fileName}");
                return Results.Ok(new AttachmentDto(attachment.Id, fileName, type, content.Length,
                    AttachmentLinks.Url(attachment.Id), AttachmentLinks.Markdown(attachment.Id, fileName)));
            }
        });

        api.MapGet("attachments/{id:guid}", (Guid id, Caller me, StubStore store) =>
        {
            lock (store.Sync)
            {
                if (!store.Attachments.TryGetValue(id, out var attachment))
                {
                    return StubHttp.Problem(HttpStatusCode.NotFound, "Pièce jointe introuvable.");
                }
                return store.TryReadNote(me, attachment.NoteId, out _, out var error)
                    ? Results.File(attachment.Content, attachment.ContentType, attachment.FileName)
                    : error!;
            }
        });
    }

    /// <summary>The stored form of a tag: lower case, no '#', dashes for spaces.</summary>
    public static string Tag(string tag) =>
        (tag ?? string.Empty).Trim().TrimStart('#').Trim().ToLowerInvariant().Replace(' ', '-');

    /// <summary>The template variables {{titre}}, {{utilisateur}}, {{date}}, {{heure}} and {{dateheure}}.</summary>
    internal static string Fill(string body, string title, string user, DateTimeOffset local) =>
        body
            .Replace("{{titre}}", title, StringComparison.OrdinalIgnoreCase)
            .Replace("{{utilisateur}}", user, StringComparison.OrdinalIgnoreCase)
            .Replace("{{dateheure}}", local.ToString("g", French), StringComparison.OrdinalIgnoreCase)
            .Replace("{{date}}", local.ToString("d", French), StringComparison.OrdinalIgnoreCase)
            .Replace("{{heure}}", local.ToString("t", French), StringComparison.OrdinalIgnoreCase);

    /// <summary>A binder's notes the caller can read, newest first (caller holds the lock).</summary>
    private static List<StubNote> BinderNotes(StubStore store, Caller me, Guid? folderId) =>
        [.. store.Notes.Values
            .Where(n => folderId is not null && n.FolderId == folderId && !n.IsDeleted && store.AccessOf(me, n) is not null)
            .OrderByDescending(n => n.CreatedAt)];

    /// <summary>
    /// A new note's text after its preparation: the binder's previous note copied or summarised
    /// below it, then the chosen open tasks carried over under its actions heading.
    /// </summary>
    private static string Prepare(StubStore store, Caller me, Guid workspaceId, Guid? folderId, NotePreparation preparation, string content)
    {
        var earlier = BinderNotes(store, me, folderId);
        var open = earlier.Where(n => n.CompletedAt is null).Take(MaxHistoryNotes).Reverse().Select(n => n.Content).ToList();
        var previous = preparation.Previous switch
        {
            PreviousNoteMode.CopyText => earlier.FirstOrDefault()?.Content,
            PreviousNoteMode.Summarize => earlier.FirstOrDefault() is { } note ? AiStandIn.Summarize(note.Content) : null,
            PreviousNoteMode.SummarizeAll => open.Count > 0 ? AiStandIn.Summarize(string.Join("\n\n", open)) : null,
            _ => null,
        };
        if (!string.IsNullOrWhiteSpace(previous))
        {
            content = content.Length == 0 ? previous : content.TrimEnd() + "\n\n" + previous;
        }
        // A carried task keeps its anchor, so it stays the same task in both notes.
        var present = TaskMarkdown.Parse(content).Select(t => t.Anchor).ToHashSet();
        var tasks = store.TasksOf(me, workspaceId);
        var lines = (preparation.CarryTaskIds ?? [])
            .Select(id => tasks.FirstOrDefault(v => v.Task.Id == id))
            .OfType<StubTaskView>()
            .Where(v => !present.Contains(v.Task.Anchor))
            .Select(v => v.Lines[0].Line)
            .Select(t => TaskMarkdown.FormatLine(t.Text, TaskMarkdown.OwnerToken(t.Owner, out _), t.Due) + " ^t-" + t.Anchor)
            .ToList();
        return TaskMarkdown.AddFollowUp(content, lines, "Actions");
    }

    private static IResult SetTrashed(StubStore store, Caller me, Guid id, bool trashed)
    {
        lock (store.Sync)
        {
            if (!store.TryAuthorNote(me, id, out var note, out var error))
            {
                return error!;
            }
            if (note.IsDeleted != trashed)
            {
                note.IsDeleted = trashed;
                note.UpdatedAt = store.Now;
                store.Audit(note.WorkspaceId, me.UserId, trashed ? "note.trashed" : "note.restored", note.Title);
            }
            return Results.NoContent();
        }
    }
}
