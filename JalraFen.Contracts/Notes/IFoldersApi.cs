using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace JalraFen.Contracts.Notes;

/// <summary>
/// Folder tree management; moving notes between folders goes through INotesApi.MoveAsync.
/// </summary>
public interface IFoldersApi
{
    /// <summary>
    /// Lists the folders.
    /// </summary>
    Task<IReadOnlyList<FolderDto>> ListAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Always creates a new folder, even when the name already exists.
    /// </summary>
    Task<FolderDto> CreateAsync(CreateFolderRequest request, CancellationToken cancellationToken = default);

    /// <summary>Renames a folder — never reachable through <c>CreateAsync</c>, which would
    /// create a second, distinct folder with the same name.</summary>
    Task<FolderDto> RenameAsync(Guid id, RenameFolderRequest request, CancellationToken cancellationToken = default);

    /// <summary>Deletes a folder.</summary>
    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
}
