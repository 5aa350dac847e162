namespace JalraFen.Contracts.Sharing;

/// <summary>The caller's effective access to a note: whether they author it and the highest level they hold.</summary>
public sealed record NoteAccessDto(bool IsAuthor, ShareLevelDto Level, string AuthorEmail);
