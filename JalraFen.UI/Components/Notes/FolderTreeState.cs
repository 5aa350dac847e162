using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using JalraFen.Contracts.Notes;

namespace JalraFen.UI.Components.Notes;

/// <summary>
/// State of the folder tree in the navigation. It keeps which folders are collapsed so it can be remembered
/// across sessions (browser local storage).
///
/// The selected note expands its entire chain upwards, temporarily and without touching persistence
/// (<see cref="Reveal"/>).
/// </summary>
/// <remarks>
/// Stores the <b>collapsed</b> ones: open by default, so a folder that is created later always shows up open. The
/// state is a <b>list</b>, not a HashSet: it serializes deterministically and the 500 cap preserves insertion order,
/// which is meaningless in a set.
/// </remarks>
public sealed class FolderTreeState
{
    /// <summary>Key under which the collapsed folders are stored.</summary>
    public const string StorageKey = "binders.collapsed";

    /// <summary>Cap against unbounded growth: the oldest collapses are dropped, nothing more than opening a folder.</summary>
    public const int MaxStored = 500;

    /// <summary>
    /// Ordered by collapse time, oldest first; Add keeps it free of duplicates, so the 500 cap
    /// trims exactly the oldest entries.
    /// </summary>
    private readonly List<Guid> collapsed = [];
    /// <summary>
    /// Folders forced open for the current selection; never serialized, and cleared by every bulk
    /// operation.
    /// </summary>
    private readonly HashSet<Guid> revealed = [];
    /// <summary>
    /// Selection the reveal set was computed for; null also matches a null selection, so a first
    /// Reveal(null) does nothing.
    /// </summary>
    private Guid? revealedFor;

    /// <summary>
    /// A folder is drawn open if it is not collapsed or if it contains the selected note (<see cref="Reveal"/>).
    /// </summary>
    public bool IsCollapsed(Guid folderId) => collapsed.Contains(folderId) && !revealed.Contains(folderId);

    /// <summary>Loads the saved collapses (empty if the record never existed). Ignores invalid content.</summary>
    public void Load(string? json)
    {
        // Cleared before the checks, so empty, whitespace or corrupt input all leave zero
        // collapses.
        collapsed.Clear();
        if (string.IsNullOrWhiteSpace(json))
        {
            return;
        }
        try
        {
            foreach (var id in JsonSerializer.Deserialize<List<Guid>>(json) ?? [])
            {
                // Duplicates in stored JSON are dropped; the first occurrence keeps its place in
                // the order.
                if (!collapsed.Contains(id))
                {
                    collapsed.Add(id);
                }
            }
        }
        catch (JsonException)
        {
            // corrupt storage: better an empty tree than a crash
        }
        // Forces the next Reveal to recompute even for the same note, since the collapsed set may
        // differ now. Not reached when the input is empty.
        revealedFor = null; // a reload invalidates the computed reveal
    }

    public string Serialize() => JsonSerializer.Serialize(collapsed);

    /// <summary>
    /// Expands the chain of the selected note in memory, to see its folder. It does <b>not</b>
    /// change anything that is <see cref="Load"/>ed or <see cref="Serialize"/>d:
    /// when the selection changes it is recalculated, still without writing to storage.
    /// It is idempotent per selected note.
    /// </summary>
    public void Reveal(Guid? selectedId, IReadOnlyList<FolderDto> folders)
    {
        ArgumentNullException.ThrowIfNull(folders);
        // Same selection returns early, so Toggle/CollapseAll clearing revealed is not undone
        // until the selection changes or Load runs.
        if (selectedId == revealedFor)
        {
            return;
        }
        revealedFor = selectedId;
        revealed.Clear();

        // ToDictionary throws on duplicate folder ids.
        var byId = folders.ToDictionary(f => f.Id);
        // Starts at the note's parent: the selected id is looked up among folders, and an id not
        // found there reveals nothing.
        Guid? id = selectedId is { } sel && byId.TryGetValue(sel, out var selectedFolder) ? selectedFolder.ParentId : null;
        // walks up at most 16 levels of the tree
        for (var steps = 0; id is { } step && steps < 16; steps++)
        {
            if (collapsed.Contains(step))
            {
                revealed.Add(step); // in-memory only: persistent state does not change
            }
            // A parent missing from folders ends the walk; the 16-step limit also stops a cyclic
            // ParentId chain.
            id = byId.TryGetValue(step, out var f) ? f.ParentId : null;
        }
    }

    /// <summary>Toggles (<see cref="IsCollapsed"/> already includes the <see cref="Reveal"/>ed as open).</summary>
    public void Toggle(Guid folderId)
    {
        // Uses the effective state, so a revealed folder counts as open and a click collapses it.
        if (IsCollapsed(folderId))
        {
            collapsed.Remove(folderId);  // open it
        }
        else
        {
            // Without this the folder would stay revealed and still draw open after being
            // collapsed.
            revealed.Remove(folderId);
            Add(folderId);               // collapse it (also if it was just open by Reveal)
        }
    }

    public void Expand(Guid folderId)
    {
        collapsed.Remove(folderId);
        revealed.Remove(folderId);
    }

    /// <summary>Collapses folders that have children (empty folders do not collapse: they would have no effect).</summary>
    public void CollapseAll(IEnumerable<FolderDto> folders)
    {
        ArgumentNullException.ThrowIfNull(folders);
        var all = folders.ToList();
        revealed.Clear();
        // Quadratic in folder count: each folder scans the list for a child.
        foreach (var f in all.Where(f => all.Any(c => c.ParentId == f.Id)))
        {
            Add(f.Id);
        }
    }

    /// <summary>
    /// Collapses by ids. Preserves persisted collapses outside the list.
    /// </summary>
    public void CollapseAll(IEnumerable<Guid> ids)
    {
        ArgumentNullException.ThrowIfNull(ids);
        revealed.Clear();
        foreach (var id in ids)
        {
            Add(id);
        }
    }

    /// <summary>Expand everything: clear all collapsed ones.</summary>
    public void ExpandAllIds()
    {
        collapsed.Clear();
        revealed.Clear();
    }

    /// <summary>
    /// Only the given folders are opened; collapses of other ids stay persisted.
    /// </summary>
    public void ExpandAll(IEnumerable<FolderDto> folders)
    {
        ArgumentNullException.ThrowIfNull(folders);
        foreach (var f in folders)
        {
            collapsed.Remove(f.Id);
        }
        revealed.Clear();
    }

    private void Add(Guid folderId)
    {
        // Re-collapsing refreshes the entry's age, so it is the last one dropped by the cap.
        collapsed.Remove(folderId);   // move to the end if it were already there
        collapsed.Add(folderId);
        if (collapsed.Count > MaxStored)
        {
            // Example: 501 entries drops index 0, keeping the 500 most recent.
            collapsed.RemoveRange(0, collapsed.Count - MaxStored);
        }
    }
}
