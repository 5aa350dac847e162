using System.Globalization;
using JalraFen.Contracts.Notes;
using JalraFen.Contracts.Tasks;

namespace JalraFen.UI.Components.Tasks;

/// <summary>A node in the task binder: a workspace, a (sub)folder, or the task-less group.</summary>
public sealed class TaskBinderNode
{
    public TaskBinderNode(Guid id, string name, TaskBinderKind kind)
    {
        Id = id;
        Name = name;
        Kind = kind;
    }

    public Guid Id { get; }

    public string Name { get; }

    public TaskBinderKind Kind { get; }

    /// <summary>Folders, already sorted by name.</summary>
    public List<TaskBinderNode> Children { get; } = new();

    /// <summary>
    /// Tasks sitting directly in this node, in the order the tasks were loaded.
    /// </summary>
    public List<TaskDto> Tasks { get; } = new();

    /// <summary>Open tasks here or in any sub folder (after <see cref="TaskBinderTree.Build"/>).</summary>
    public int OpenCount { get; private set; }

    /// <summary>Open tasks in sub folders only — the contribution of this node to its parent.</summary>
    public int OpenInChildren { get; private set; }

    /// <summary>Late tasks here or in any sub folder (after <see cref="TaskBinderTree.Build"/>).</summary>
    public int LateCount { get; private set; }

    /// <summary>
    /// Depth-first, so every child's totals are final before its parent adds them up.
    /// </summary>
    internal void Count()
    {
        foreach (var child in Children)
        {
            child.Count();
        }

        OpenInChildren = Children.Sum(c => c.OpenCount);
        // A task counts as open unless its status is Done.
        OpenCount = Tasks.Count(t => t.Status != TaskStatusDto.Done) + OpenInChildren;
        LateCount = Tasks.Count(t => t.IsLate) + Children.Sum(c => c.LateCount);
    }
}

/// <summary>
/// Tree building for the task binder: groups tasks by workspace (when a workspace name is
/// given), buckets them by their folder path, optionally adds the (empty) folders of a unit,
/// merges tasks without a folder into one "no folder" group and counts open tasks and late
/// tasks per subtree.
/// </summary>
public static class TaskBinderTree
{
    public static IReadOnlyList<TaskBinderNode> Build(
        IEnumerable<TaskDto> tasks,
        string noFolderName,
        Func<TaskWorkspaceDto, string>? workspaceName = null,
        IReadOnlyList<FolderDto>? emptyFolders = null)
    {
        ArgumentNullException.ThrowIfNull(tasks);
        ArgumentNullException.ThrowIfNull(noFolderName);

        var list = tasks.ToList();
        // Grouping by workspace needs both a naming function and at least one task that has a
        // workspace; otherwise every task lands in a single group.
        var byWorkspace = workspaceName is not null && list.Any(t => t.Workspace is not null);
        var roots = new List<TaskBinderNode>();

        foreach (var group in list.GroupBy(t => byWorkspace ? t.Workspace?.Id : null))
        {
            var workspace = group.First().Workspace;
            var level = new List<TaskBinderNode>();
            var nodes = new Dictionary<Guid, TaskBinderNode>();

            // Empty folders are only merged in without workspace grouping, because the folders
            // carry no workspace to place them under.
            if (!byWorkspace && emptyFolders is not null)
            {
                AddFolders(emptyFolders, level, nodes);
            }

            TaskBinderNode? noFolder = null;
            foreach (var task in group)
            {
                // A null folder path is treated as an empty one, putting the task in the no-folder
                // group.
                var path = task.Folder ?? Array.Empty<TaskFolderDto>();
                if (path.Count == 0)
                {
                    noFolder ??= new TaskBinderNode(NoFolderId(byWorkspace ? workspace?.Id : null), noFolderName, TaskBinderKind.NoFolder);
                    noFolder.Tasks.Add(task);
                    continue;
                }

                var nodeList = level;
                TaskBinderNode? node = null;
                // Walks the path from its first entry, reusing nodes by folder id, so two tasks
                // sharing a path prefix share the same nodes.
                foreach (var folder in path)
                {
                    if (!nodes.TryGetValue(folder.Id, out node))
                    {
                        node = new TaskBinderNode(folder.Id, folder.Name, TaskBinderKind.Folder);
                        nodes[folder.Id] = node;
                        nodeList.Add(node);
                    }

                    nodeList = node.Children;
                }

                // Non-null here because the path held at least one folder.
                node!.Tasks.Add(task);
            }

            // Folders are sorted before the no-folder group is appended, so that group always
            // stays last.
            Sort(level);
            if (noFolder is not null)
            {
                level.Add(noFolder);
            }

            // Tasks without a workspace during workspace grouping form a null-keyed group that
            // goes straight into the roots, not under a workspace node.
            if (byWorkspace && workspace is not null)
            {
                var workspaceNode = new TaskBinderNode(workspace.Id, workspaceName!(workspace), TaskBinderKind.Workspace);
                workspaceNode.Children.AddRange(level);
                roots.Add(workspaceNode);
            }
            else
            {
                roots.AddRange(level);
            }
        }

        // No tasks at all: the empty folders alone make up the tree.
        if (roots.Count == 0 && emptyFolders is not null)
        {
            var nodes = new Dictionary<Guid, TaskBinderNode>();
            AddFolders(emptyFolders, roots, nodes);
            Sort(roots);
        }

        foreach (var root in roots)
        {
            root.Count();
        }

        return roots;
    }

    public static IEnumerable<TaskBinderNode> Flatten(IEnumerable<TaskBinderNode> nodes) =>
        nodes.SelectMany(n => Flatten(n.Children).Prepend(n));

    /// <summary>
    /// Stable identity of the merged task-less group, derived from the workspace id (or an
    /// empty id) by XOR-ing every byte with 0x5A.
    /// </summary>
    public static Guid NoFolderId(Guid? workspaceId)
    {
        // With no workspace the bytes of the empty id are flipped, so each workspace, and no
        // workspace, keeps its own stable group id.
        var bytes = (workspaceId ?? Guid.Empty).ToByteArray();
        for (var i = 0; i < bytes.Length; i++)
        {
            bytes[i] ^= 0x5A;
        }

        return new Guid(bytes);
    }

    private static void AddFolders(
        IReadOnlyList<FolderDto> folders,
        List<TaskBinderNode> level,
        Dictionary<Guid, TaskBinderNode> nodes)
    {
        // Creates every node before linking, so a parent listed after its child is still found.
        foreach (var folder in folders)
        {
            nodes[folder.Id] = new TaskBinderNode(folder.Id, folder.Name, TaskBinderKind.Folder);
        }

        foreach (var folder in folders)
        {
            // A folder whose parent is missing from the list becomes a top-level node.
            var parent = folder.ParentId is { } parentId && nodes.TryGetValue(parentId, out var p) ? p : null;
            (parent?.Children ?? level).Add(nodes[folder.Id]);
        }
    }

    private static void Sort(List<TaskBinderNode> level)
    {
        // Compares names case-insensitively using the current culture.
        level.Sort((a, b) => CultureInfo.CurrentCulture.CompareInfo.Compare(a.Name, b.Name, CompareOptions.IgnoreCase));
        foreach (var node in level)
        {
            Sort(node.Children);
        }
    }
}
