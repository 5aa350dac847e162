using Microsoft.AspNetCore.Components;

namespace JalraFen.UI.Components.Tasks;

/// <summary>Which widget-state slot a <see cref="TaskList"/> persists into.</summary>
public enum TaskBinderKind
{
    /// <summary>Summary page and global tasks rail (<see cref="Api.TaskWidgetStateKeys.Workspace"/>).</summary>
    Workspace,

    /// <summary>Folder-scoped rail (<see cref="Api.TaskWidgetStateKeys.Folder"/>).</summary>
    Folder,

    /// <summary>Notes view rail when not scoped to a folder (<see cref="Api.TaskWidgetStateKeys.NoFolder"/>).</summary>
    NoFolder,
}
