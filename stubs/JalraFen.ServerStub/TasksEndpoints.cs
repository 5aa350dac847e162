// Stands in for the JalraFen server's tasks (api/tasks: the checkbox lines of the notes of my
// workspaces, read and rewritten through TaskMarkdown), as HttpTasksApi calls it.
using System.Net;
using JalraFen.Contracts.Sharing;
using JalraFen.Contracts.Tasks;

namespace JalraFen.ServerStub;

public static class TasksEndpoints
{
    public static void MapTasks(this IEndpointRouteBuilder api)
    {
        api.MapGet("tasks", (TaskListView view, string? assignee, string? q, bool? all, Guid? workspace, Caller me, StubStore store) =>
        {
            lock (store.Sync)
            {
                var user = store.Users[me.UserId];
                if (all != true && workspace is { } asked && store.Membership(asked, me.UserId) is null)
                {
                    return StubHttp.Problem(HttpStatusCode.NotFound, "Espace introuvable.");
                }
                var scope = all == true
                    ? store.Memberships.Where(m => m.UserId == me.UserId).Select(m => m.WorkspaceId).ToList()
                    : [workspace ?? user.CurrentWorkspaceId];
                var today = Today(store);
                var tasks = scope.SelectMany(id => store.TasksOf(me, id)).Select(v => ToDto(store, user, v, today));
                tasks = view switch
                {
                    TaskListView.Open => tasks.Where(t => t.Status != TaskStatusDto.Done),
                    TaskListView.Mine => tasks.Where(t => t.AssignedToMe && t.Status != TaskStatusDto.Done),
                    TaskListView.Late => tasks.Where(t => t.IsLate),
                    TaskListView.Done => tasks.Where(t => t.Status == TaskStatusDto.Done),
                    _ => tasks,
                };
                if (!string.IsNullOrWhiteSpace(assignee))
                {
                    // "Jean Dupont", "@jean_dupont" and an address's handle name the same owner.
                    var token = TaskMarkdown.OwnerToken(assignee, out _);
                    tasks = tasks.Where(t => string.Equals(TaskMarkdown.OwnerToken(t.AssigneeName, out _), token, StringComparison.OrdinalIgnoreCase));
                }
                if (!string.IsNullOrWhiteSpace(q))
                {
                    tasks = tasks.Where(t => t.Text.Contains(q.Trim(), StringComparison.CurrentCultureIgnoreCase));
                }
                return Results.Ok(tasks.OrderBy(t => t.DueDate ?? DateOnly.MaxValue).ThenBy(t => t.Text, StringComparer.CurrentCultureIgnoreCase).ToList());
            }
        });

        api.MapGet("tasks/assignees", (Caller me, StubStore store) =>
        {
            lock (store.Sync)
            {
                return store.Memberships.Where(m => m.UserId == me.UserId)
                    .SelectMany(m => store.TasksOf(me, m.WorkspaceId))
                    .Select(v => v.Lines[0].Line.Owner).OfType<string>()
                    .Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.CurrentCultureIgnoreCase)
                    .ToList();
            }
        });

        api.MapPut("tasks/{taskId:guid}/status", (Guid taskId, SetTaskStatusRequest request, Caller me, StubStore store) =>
        {
            lock (store.Sync)
            {
                return Rewrite(store, me, taskId, (markdown, anchor) => TaskMarkdown.SetDone(markdown, anchor, request.Status == TaskStatusDto.Done),
                    task => task.InProgress = request.Status == TaskStatusDto.InProgress);
            }
        });

        api.MapPut("tasks/{taskId:guid}", (Guid taskId, UpdateTaskRequest request, Caller me, StubStore store) =>
        {
            var owner = TaskMarkdown.OwnerToken(request.Assignee, out var valid);
            if (!valid)
            {
                return StubHttp.Problem(HttpStatusCode.BadRequest, "Ce nom ne peut pas servir de responsable.");
            }
            lock (store.Sync)
            {
                return Rewrite(store, me, taskId, (markdown, anchor) => TaskMarkdown.SetDetails(markdown, anchor, owner, request.DueDate), _ => { });
            }
        });
    }

    public static DateOnly Today(StubStore store) => DateOnly.FromDateTime(store.Now.UtcDateTime);

    private static TaskDto ToDto(StubStore store, StubUser user, StubTaskView view, DateOnly today)
    {
        var (note, line) = view.Lines[0];
        var workspace = store.Workspaces[view.Task.WorkspaceId];
        var status = line.Done ? TaskStatusDto.Done : view.Task.InProgress ? TaskStatusDto.InProgress : TaskStatusDto.Todo;
        return new TaskDto(view.Task.Id, line.Text, status, line.Owner, store.IsOwner(line.Owner, user, note), line.Due,
            !line.Done && line.Due < today,
            [.. view.Lines.Select(l => l.Note).Distinct().Select(n => new TaskSourceDto(view.Task.Id, n.Id, n.Title))],
            new TaskWorkspaceDto(workspace.Id, workspace.Name, workspace.IsPersonal, workspace.Id == user.CurrentWorkspaceId),
            [.. store.FolderPath(note.FolderId).Select(f => new TaskFolderDto(f.Id, f.Name))]);
    }

    /// <summary>
    /// Rewrites the task's line in every note holding it that the caller may edit, keeping a version
    /// of each changed note, then updates what the stand-in keeps of the task.
    /// </summary>
    private static IResult Rewrite(StubStore store, Caller me, Guid taskId, Func<string, string, string?> rewrite, Action<StubTask> keep)
    {
        if (!store.Tasks.TryGetValue(taskId, out var task)
            || store.TasksOf(me, task.WorkspaceId).FirstOrDefault(v => v.Task.Id == taskId) is not { } view)
        {
            return StubHttp.Problem(HttpStatusCode.NotFound, "Tâche introuvable.");
        }
        var notes = view.Lines.Select(l => l.Note).Distinct().Where(n => store.AccessOf(me, n) == ShareLevelDto.Edit).ToList();
        if (notes.Count == 0)
        {
            return StubHttp.Problem(HttpStatusCode.Forbidden, "Cette tâche est dans une note partagée en lecture seule.");
        }
        foreach (var note in notes)
        {
            if (rewrite(note.Content, task.Anchor) is { } content && content != note.Content)
            {
                store.WriteNote(note, note.Title, content);
            }
        }
        keep(task);
        store.Audit(task.WorkspaceId, me.UserId, "note.task_updated", view.Lines[0].Line.Text);
        return Results.NoContent();
    }
}
