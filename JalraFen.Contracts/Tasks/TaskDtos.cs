using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace JalraFen.Contracts.Tasks;

/// <summary>Which tasks a listing returns — mirrors the same views the legacy Blazor
/// member page had. <see cref="Mine"/> excludes tasks already done.</summary>
public enum TaskListView
{
    /// <summary>
    /// Tasks not yet done.
    /// </summary>
    Open,
    /// <summary>
    /// Tasks assigned to the caller; needs the me parameter.
    /// </summary>
    Mine,
    /// <summary>
    /// Tasks considered late.
    /// </summary>
    Late,
    /// <summary>
    /// Tasks marked done.
    /// </summary>
    Done,
    /// <summary>
    /// Every task regardless of status.
    /// </summary>
    All,
}

/// <summary>
/// A task moves between these three states through SetStatusAsync.
/// </summary>
public enum TaskStatusDto
{
    /// <summary>
    /// Not started.
    /// </summary>
    Todo,
    /// <summary>
    /// Started but not finished.
    /// </summary>
    InProgress,
    /// <summary>
    /// Finished; such tasks are left out of the Mine view.
    /// </summary>
    Done,
}

public interface ITasksApi
{
    /// <summary>Query parameters: <c>folder</c>, <c>tag</c>, <c>view</c>
    /// (<see cref="TaskListView"/>) and <c>me</c> (the caller's own user id —
    /// <see cref="TaskListView.Mine"/> needs anchoring like the share endpoints already do).</summary>
    Task<IReadOnlyList<TaskDto>> ListAsync(TaskQuery query, CancellationToken cancellationToken = default);

    /// <summary>
    /// Changes only the status, separately from UpdateAsync.
    /// </summary>
    Task SetStatusAsync(Guid taskId, SetTaskStatusRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Edits the task's other fields; status goes through SetStatusAsync.
    /// </summary>
    Task UpdateAsync(Guid taskId, UpdateTaskRequest request, CancellationToken cancellationToken = default);

    /// <summary>Everyone who can be assigned a task — a picker list.</summary>
    Task<IReadOnlyList<string>> ListAssigneesAsync(CancellationToken cancellationToken = default);
}
