// Stands in for the JalraFen server's note sharing and comments (api/notes/{id}/access, shares and
// comments), as HttpSharingApi calls it.
using System.Net;
using JalraFen.Contracts.Sharing;

namespace JalraFen.ServerStub;

public static class SharingEndpoints
{
    public static void MapSharing(this IEndpointRouteBuilder api)
    {
        api.MapGet("notes/{noteId:guid}/access", (Guid noteId, Caller me, StubStore store) =>
        {
            lock (store.Sync)
            {
                return store.TryReadNote(me, noteId, out var note, out var error)
                    ? Results.Ok(new NoteAccessDto(note.AuthorId == me.UserId, store.AccessOf(me, note)!.Value, store.Users[note.AuthorId].Email))
                    : error!;
            }
        });

        api.MapGet("notes/{noteId:guid}/shares", (Guid noteId, Caller me, StubStore store) =>
        {
            lock (store.Sync)
            {
                return store.TryAuthorNote(me, noteId, out var note, out var error)
                    ? Results.Ok(store.Shares.Where(s => s.NoteId == note.Id).Select(s => ToDto(store, s)).OrderBy(s => s.RecipientEmail).ToList())
                    : error!;
            }
        });

        api.MapPut("notes/{noteId:guid}/shares", (Guid noteId, ShareRequest request, Caller me, StubStore store) =>
        {
            lock (store.Sync)
            {
                if (!store.TryAuthorNote(me, noteId, out var note, out var error))
                {
                    return error!;
                }
                if (note.IsPrivate)
                {
                    return StubHttp.Problem(HttpStatusCode.BadRequest, "Une note privée ne se partage pas.");
                }
                if (request.RecipientId == me.UserId || store.Membership(note.WorkspaceId, request.RecipientId) is null)
                {
                    return StubHttp.Problem(HttpStatusCode.BadRequest, "La note se partage avec les autres membres de son espace.");
                }
                if (store.Shares.FirstOrDefault(s => s.NoteId == note.Id && s.RecipientId == request.RecipientId) is not { } share)
                {
                    share = new StubShare { NoteId = note.Id, RecipientId = request.RecipientId };
                    store.Shares.Add(share);
                }
                share.Level = request.Level;
                store.Audit(note.WorkspaceId, me.UserId, "note.shared", $"{note.Title} → {store.Users[share.RecipientId].Email} ({share.Level})");
                return Results.Ok(ToDto(store, share));
            }
        });

        api.MapDelete("notes/{noteId:guid}/shares/{recipientId:guid}", (Guid noteId, Guid recipientId, Caller me, StubStore store) =>
        {
            lock (store.Sync)
            {
                if (!store.TryAuthorNote(me, noteId, out var note, out var error))
                {
                    return error!;
                }
                if (store.Shares.RemoveAll(s => s.NoteId == note.Id && s.RecipientId == recipientId) == 0)
                {
                    return StubHttp.Problem(HttpStatusCode.NotFound, "Partage introuvable.");
                }
                var email = store.Users.TryGetValue(recipientId, out var recipient) ? recipient.Email : recipientId.ToString();
                store.Audit(note.WorkspaceId, me.UserId, "note.unshared", $"{note.Title} → {email}");
                return Results.NoContent();
            }
        });

        api.MapGet("notes/{noteId:guid}/comments", (Guid noteId, Caller me, StubStore store) =>
        {
            lock (store.Sync)
            {
                return store.TryReadNote(me, noteId, out var note, out var error)
                    ? Results.Ok(store.Comments.Where(c => c.NoteId == note.Id).OrderBy(c => c.CreatedAt).Select(c => ToDto(store, me, c)).ToList())
                    : error!;
            }
        });

        api.MapPost("notes/{noteId:guid}/comments", (Guid noteId, AddCommentRequest request, Caller me, StubStore store) =>
        {
            lock (store.Sync)
            {
                if (!store.TryAccessNote(me, noteId, ShareLevelDto.Comment, out var note, out var error))
                {
                    return error!;
                }
                if (string.IsNullOrWhiteSpace(request.Text))
                {
                    return StubHttp.Problem(HttpStatusCode.BadRequest, "Le commentaire est vide.");
                }
                var comment = new StubComment(Guid.NewGuid(), note.Id, me.UserId, request.Text.Trim(), store.Now);
                store.Comments.Add(comment);
                store.Audit(note.WorkspaceId, me.UserId, "note.commented", note.Title);
                return Results.Ok(ToDto(store, me, comment));
            }
        });

        // Your own comments, or any comment of a note you wrote.
        api.MapDelete("notes/{noteId:guid}/comments/{commentId:guid}", (Guid noteId, Guid commentId, Caller me, StubStore store) =>
        {
            lock (store.Sync)
            {
                if (!store.TryReadNote(me, noteId, out var note, out var error))
                {
                    return error!;
                }
                if (store.Comments.FirstOrDefault(c => c.NoteId == note.Id && c.Id == commentId) is not { } comment)
                {
                    return StubHttp.Problem(HttpStatusCode.NotFound, "Commentaire introuvable.");
                }
                if (comment.AuthorId != me.UserId && note.AuthorId != me.UserId)
                {
                    return StubHttp.Problem(HttpStatusCode.Forbidden, "Vous ne pouvez supprimer que vos propres commentaires.");
                }
                store.Comments.Remove(comment);
                store.Audit(note.WorkspaceId, me.UserId, "note.comment_deleted", note.Title);
                return Results.NoContent();
            }
        });
    }

    private static ShareDto ToDto(StubStore store, StubShare share) =>
        new(share.RecipientId, store.Users[share.RecipientId].Email, share.Level);

    private static CommentDto ToDto(StubStore store, Caller me, StubComment comment) =>
        new(comment.Id, comment.AuthorId, store.Users[comment.AuthorId].Email, comment.Text, comment.CreatedAt, comment.AuthorId == me.UserId);
}
