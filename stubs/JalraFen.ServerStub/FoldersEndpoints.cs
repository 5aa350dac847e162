// Stands in for the JalraFen server's binders (api/folders: the nested binders of the current
// workspace), as HttpFoldersApi calls it.
using System.Net;
using JalraFen.Contracts.Notes;

namespace JalraFen.ServerStub;

public static class FoldersEndpoints
{
    public static void MapFolders(this IEndpointRouteBuilder api)
    {
        api.MapGet("folders", (Caller me, StubStore store) =>
        {
            lock (store.Sync)
            {
                var workspaceId = store.Users[me.UserId].CurrentWorkspaceId;
                return store.Folders.Values.Where(f => f.WorkspaceId == workspaceId)
                    .OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase)
                    .Select(f => ToDto(store, me, f))
                    .ToList();
            }
        });

        api.MapPost("folders", (CreateFolderRequest request, Caller me, StubStore store) =>
        {
            if (string.IsNullOrWhiteSpace(request.Name))
            {
                return StubHttp.Problem(HttpStatusCode.BadRequest, "Donnez un nom au classeur.");
            }
            lock (store.Sync)
            {
                var workspaceId = store.Users[me.UserId].CurrentWorkspaceId;
                if (request.ParentId is { } parentId && !(store.Folders.TryGetValue(parentId, out var parent) && parent.WorkspaceId == workspaceId))
                {
                    return StubHttp.Problem(HttpStatusCode.NotFound, "Classeur parent introuvable.");
                }
                var folder = new StubFolder { Id = Guid.NewGuid(), WorkspaceId = workspaceId, ParentId = request.ParentId, Name = request.Name.Trim() };
                store.Folders[folder.Id] = folder;
                store.Audit(workspaceId, me.UserId, "note.folder_created", folder.Name);
                return Results.Ok(ToDto(store, me, folder));
            }
        });

        api.MapPut("folders/{id:guid}", (Guid id, RenameFolderRequest request, Caller me, StubStore store) =>
        {
            if (string.IsNullOrWhiteSpace(request.Name))
            {
                return StubHttp.Problem(HttpStatusCode.BadRequest, "Donnez un nom au classeur.");
            }
            lock (store.Sync)
            {
                if (Find(store, me, id) is not { } folder)
                {
                    return StubHttp.Problem(HttpStatusCode.NotFound, "Classeur introuvable.");
                }
                var before = folder.Name;
                folder.Name = request.Name.Trim();
                store.Audit(folder.WorkspaceId, me.UserId, "note.folder_renamed", $"{before} → {folder.Name}");
                return Results.Ok(ToDto(store, me, folder));
            }
        });

        // The binder's notes and sub-binders move up into its parent (the root for a top binder).
        api.MapDelete("folders/{id:guid}", (Guid id, Caller me, StubStore store) =>
        {
            lock (store.Sync)
            {
                if (Find(store, me, id) is not { } folder)
                {
                    return StubHttp.Problem(HttpStatusCode.NotFound, "Classeur introuvable.");
                }
                foreach (var child in store.Folders.Values.Where(f => f.ParentId == id))
                {
                    child.ParentId = folder.ParentId;
                }
                foreach (var note in store.Notes.Values.Where(n => n.FolderId == id))
                {
                    note.FolderId = folder.ParentId;
                }
                store.Folders.Remove(id);
                store.Audit(folder.WorkspaceId, me.UserId, "note.folder_deleted", folder.Name);
                return Results.NoContent();
            }
        });
    }

    private static StubFolder? Find(StubStore store, Caller me, Guid id) =>
        store.Folders.TryGetValue(id, out var folder) && folder.WorkspaceId == store.Users[me.UserId].CurrentWorkspaceId ? folder : null;

    /// <summary>The binder with the caller's notes filed directly in it (caller holds the lock).</summary>
    private static FolderDto ToDto(StubStore store, Caller me, StubFolder folder) =>
        new(folder.Id, folder.ParentId, folder.Name,
            store.Notes.Values.Count(n => n.FolderId == folder.Id && !n.IsDeleted && store.AccessOf(me, n) is not null));
}
