/*
 * Request records for querying task lists and changing a task's status, assignee or due date, each
 * with an optional workspace id.
 */
namespace JalraFen.Contracts.Tasks;

/// <summary>
/// With every default, the query asks for the Open view, with no assignee or search filter and no
/// cross-workspace listing.
/// </summary>
public sealed record TaskQuery(
    TaskListView View = TaskListView.Open,
    string? Assignee = null,
    string? Search = null,
    bool AllWorkspaces = false,
    Guid? WorkspaceId = null);

public sealed record SetTaskStatusRequest(TaskStatusDto Status, Guid? WorkspaceId = null);

public sealed record UpdateTaskRequest(string Assignee, DateOnly? DueDate, Guid? WorkspaceId = null);
