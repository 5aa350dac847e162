/*
 * Context offered when starting a note: an optional previous note, a count, and open tasks with
 * their source-note details.
 */
namespace JalraFen.Contracts.Notes;

public sealed record NewNoteContextDto(
    NoteRefDto? Previous,
    int PreviousCount,
    IReadOnlyList<CarryTaskDto> OpenTasks)
{
    public static NewNoteContextDto Empty { get; } = new(null, 0, []);
    /// <summary>
    /// PreviousCount is ignored here, so Empty and a count without a reference both report false.
    /// </summary>
    public bool HasContent => Previous is not null || OpenTasks.Count > 0;
}

public sealed record NoteRefDto(
    Guid Id,
    string Title,
    DateTimeOffset CreatedAt);

public sealed record CarryTaskDto(
    Guid TaskId,
    string Text,
    string? AssigneeName,
    DateOnly? DueDate,
    bool IsLate,
    bool InProgress,
    Guid NoteId,
    string NoteTitle,
    DateTimeOffset NoteCreatedAt,
    string? FolderName,
    bool InSubfolder);
