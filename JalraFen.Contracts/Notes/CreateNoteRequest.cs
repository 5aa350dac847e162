/*
 * Holds input for creating a note; template, local time and preparation default to null.
 */
namespace JalraFen.Contracts.Notes;

public sealed record CreateNoteRequest(
    string Title,
    string Content,
    Guid? FolderId,
    Guid? TemplateId = null,
    DateTimeOffset? LocalNow = null,
    NotePreparation? Preparation = null);
  
public sealed record NotePreparation(
    PreviousNoteMode Previous,
    IReadOnlyList<Guid> CarryTaskIds);
