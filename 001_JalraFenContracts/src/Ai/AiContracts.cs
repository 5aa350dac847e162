namespace JalraFen.Contracts.Ai;

/// <summary>
/// LatencyMs is whole milliseconds, so a sub-millisecond round trip reads as 0.
/// </summary>
public sealed record AiTestResultDto(bool Success, string Message, int LatencyMs);

public sealed record AiSummaryDto(string Summary);

/// <summary>
/// FolderId and FolderName are both nullable.
/// </summary>
public sealed record AiMetadataDto(
    IReadOnlyList<string> Tags,
    Guid? FolderId,
    string? FolderName,
    string? Reason);

public sealed record AiSupportItemDto(string Text, string? Reference);

public sealed record AiSupportDto(IReadOnlyList<AiSupportItemDto> Suggestions);

/// <summary>
/// Due is a DateOnly with no time or zone; Owner and Due may both be null.
/// </summary>
public sealed record AiActionDto(string Text, string? Owner, DateOnly? Due);

public sealed record AiActionsDto(IReadOnlyList<AiActionDto> Actions);

public sealed record QuickNotesRequest(string Notes, Guid? TemplateId);

public sealed record AiDraftDto(string Title, string Content);
