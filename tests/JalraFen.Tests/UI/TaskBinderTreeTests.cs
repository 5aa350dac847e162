/*
 * Exercises the static builder that groups task DTOs into binder nodes, by folder path by default
 * or under workspace roots when a workspace name selector is passed. The tests check root order,
 * where the no-folder group lands, counts rolled up from child folders, depth-first flattening,
 * and when folders without tasks are added.
 */
using JalraFen.Contracts.Notes;
using JalraFen.Contracts.Tasks;
using JalraFen.UI.Components.Tasks;

namespace JalraFen.Tests.UI;

public class TaskBinderTreeTests
{
    private static readonly TaskFolderDto Projects = new(Guid.NewGuid(), "projects"), Alpha = new(Guid.NewGuid(), "Alpha"), Admin = new(Guid.NewGuid(), "Admin");

    /// <summary>
    /// The folder path runs from root to leaf in the order given; the remaining DTO fields get
    /// fixed values these tests never inspect.
    /// </summary>
    private static TaskDto Task(string text, TaskStatusDto status, bool late, TaskWorkspaceDto? workspace, params TaskFolderDto[] path) =>
        new(Guid.NewGuid(), text, status, null, false, null, late, [], workspace, path);

    [Fact]
    public void Tasks_group_by_folder_path_with_the_no_folder_group_last_and_counts_rolled_up()
    {
        var roots = TaskBinderTree.Build(
            [
                Task("loose", TaskStatusDto.Todo, false, null),
                Task("a1", TaskStatusDto.Todo, true, null, Projects, Alpha),
                Task("a2", TaskStatusDto.Done, false, null, Projects, Alpha),
                Task("p", TaskStatusDto.InProgress, false, null, Projects),
                Task("adm", TaskStatusDto.Todo, false, null, Admin),
            ],
            "No binder");

        Assert.Equal(["Admin", "projects", "No binder"], roots.Select(r => r.Name));
        // Tasks with no folder gather in a group of their own kind that ends the root list.
        Assert.Equal(TaskBinderKind.NoFolder, roots[^1].Kind);
        var projects = roots[1];
        Assert.Equal(["p"], projects.Tasks.Select(t => t.Text));
        Assert.Equal(["a1", "a2"], Assert.Single(projects.Children).Tasks.Select(t => t.Text));
        // Open counts p (in progress) and a1 but not the done a2, giving 2; a1 alone sits in the
        // child Alpha, giving 1, and is also the one late task.
        Assert.Equal((2, 1, 1), (projects.OpenCount, projects.OpenInChildren, projects.LateCount));
        // Flattening is depth-first, so Alpha follows its parent before the next root.
        Assert.Equal(["Admin", "projects", "Alpha", "No binder"], TaskBinderTree.Flatten(roots).Select(n => n.Name));
    }

    [Fact]
    public void Workspaces_group_tasks_and_empty_folders_join_only_without_workspaces()
    {
        var mine = new TaskWorkspaceDto(Guid.NewGuid(), "Mine", true, true);
        var team = new TaskWorkspaceDto(Guid.NewGuid(), "Team", false, false);
        var tasks = new[] { Task("m", TaskStatusDto.Todo, false, mine), Task("t", TaskStatusDto.Todo, false, team, Admin) };
        var empty = new FolderDto[] { new(Guid.NewGuid(), null, "Empty", 0) };

        // With a workspace selector the roots are workspaces, and Mine's folderless task lands in
        // a no-folder child keyed by that workspace.
        var grouped = TaskBinderTree.Build(tasks, "None", w => w.Name, empty);
        Assert.Equal(["Mine", "Team"], grouped.Select(r => r.Name));
        Assert.All(grouped, r => Assert.Equal(TaskBinderKind.Workspace, r.Kind));
        Assert.Equal(TaskBinderTree.NoFolderId(mine.Id), Assert.Single(grouped[0].Children).Id);
        // The no-folder id is derived from the workspace id, so each workspace gets a distinct
        // one.
        Assert.NotEqual(TaskBinderTree.NoFolderId(team.Id), TaskBinderTree.NoFolderId(mine.Id));

        // Without a selector the empty folder joins the roots, still ahead of the no-folder group.
        var flat = TaskBinderTree.Build(tasks, "None", emptyFolders: empty);
        Assert.Equal(["Admin", "Empty", "None"], flat.Select(r => r.Name));
    }
}
