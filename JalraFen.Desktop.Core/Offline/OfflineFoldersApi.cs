using JalraFen.Contracts.Notes;

namespace JalraFen.Desktop.Core.Offline;

/// <summary>
/// Sert l'arbre des dossiers depuis la dernière copie en cache quand le réseau manque, avec des
/// compteurs recalculés sur les notes locales : le sélecteur de dossier reste utilisable sans réseau.
/// </summary>
public sealed class OfflineFoldersApi(IFoldersApi remote, LocalNoteStore store) : IFoldersApi
{
    public async Task<IReadOnlyList<FolderDto>> ListAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var folders = await remote.ListAsync(cancellationToken);
            // Each successful online listing refreshes the cache used when offline.
            store.CacheFolders(folders);
            return folders;
        }
        catch (OfflineException)
        {
            var notes = store.ListNotes();
            // Cached counts may be stale; they are recomputed from the notes stored locally, so
            // offline moves are reflected.
            return store.Folders
                .Select(folder => folder with
                {
                    NoteCount = notes.Count(note => note.FolderId == folder.Id),
                })
                .ToList();
        }
    }

    /// <summary>
    /// Writes are not queued: offline they fail with whatever the remote call throws.
    /// </summary>
    public Task<FolderDto> CreateAsync(CreateFolderRequest request, CancellationToken cancellationToken = default)
        => remote.CreateAsync(request, cancellationToken);

    public Task<FolderDto> RenameAsync(Guid id, RenameFolderRequest request, CancellationToken cancellationToken = default)
        => remote.RenameAsync(id, request, cancellationToken);

    public Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
        => remote.DeleteAsync(id, cancellationToken);
}
