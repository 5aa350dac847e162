namespace JalraFen.Contracts.Notes;

/// <summary>
/// A folder in the user's notes tree. Folders nest arbitrarily deep via ParentId.
/// </summary>
/// <param name="Id">Folder identifier.</param>
/// <param name="ParentId">Parent folder; null marks a root.</param>
/// <param name="Name">Display name.</param>
/// <param name="NoteCount">Number of notes filed directly in this folder.</param>
public sealed record FolderDto(Guid Id, Guid? ParentId, string Name, int NoteCount);
