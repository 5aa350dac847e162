/*
 * Immutable records that carry task data: a parsed task tied to a line index, and a task view
 * linking its source notes, optional workspace and optional folder list.
 */
using System;
using System.Collections.Generic;

namespace JalraFen.Contracts.Tasks;

public sealed record ParsedTask(
    int LineIndex, bool Done, string Text,
    string Anchor, string? Owner, DateOnly? Due, string? GroupKey);

public sealed record TaskSourceDto(Guid TaskId, Guid NoteId, string NoteTitle);

public sealed record TaskWorkspaceDto(Guid Id, string Name, bool IsPersonal, bool IsCurrent);

/// <summary>
/// Workspace and Folder default to null, so construction may omit them.
/// </summary>
public sealed record TaskDto(
    Guid Id, string Text, TaskStatusDto Status,
    string? AssigneeName, bool AssignedToMe, DateOnly? DueDate,
    bool IsLate, IReadOnlyList<TaskSourceDto> Sources,
    TaskWorkspaceDto? Workspace = null,
    IReadOnlyList<TaskFolderDto>? Folder = null);

public sealed record TaskFolderDto(Guid Id, string Name);
