/*
 * Unit tests for FolderTreeState, which holds the set of collapsed folders: toggling and its round
 * trip through Serialize and Load, CollapseAll with its cap of MaxStored entries, and Reveal
 * opening ancestors without touching what Serialize writes. The three folders form the chain Root,
 * Child, Leaf.
 */
using JalraFen.Contracts.Notes;
using JalraFen.UI.Components.Notes;

namespace JalraFen.Tests.UI;

public class FolderTreeStateTests
{
    private static readonly Guid Root = Guid.NewGuid(), Child = Guid.NewGuid(), Leaf = Guid.NewGuid();

    private static readonly FolderDto[] Folders =
    [
        new(Root, null, "Root", 0),
        new(Child, Root, "Child", 0),
        new(Leaf, Child, "Leaf", 0),
    ];

    [Fact]
    public void Collapses_survive_serialization_and_corrupt_storage_gives_an_open_tree()
    {
        var state = new FolderTreeState();
        state.Toggle(Root);
        state.Toggle(Child);
        // A second toggle reopens Child, so only Root stays collapsed.
        state.Toggle(Child);

        var restored = new FolderTreeState();
        restored.Load(state.Serialize());
        Assert.True(restored.IsCollapsed(Root));
        Assert.False(restored.IsCollapsed(Child));

        // Text that isn't JSON empties the state rather than keeping the earlier collapses.
        restored.Load("{not json");
        Assert.False(restored.IsCollapsed(Root));
    }

    [Fact]
    public void Collapse_all_skips_empty_folders_and_the_cap_drops_the_oldest()
    {
        var state = new FolderTreeState();
        // Leaf has no child folder, so CollapseAll leaves it open.
        state.CollapseAll(Folders);
        Assert.True(state.IsCollapsed(Root) && state.IsCollapsed(Child));
        Assert.False(state.IsCollapsed(Leaf));

        // With MaxStored + 1 new ids the cap drops the oldest entries: Root from before and
        // ids[0], while the newest stays.
        var ids = Enumerable.Range(0, FolderTreeState.MaxStored + 1).Select(_ => Guid.NewGuid()).ToList();
        state.CollapseAll(ids);
        Assert.False(state.IsCollapsed(Root));
        Assert.False(state.IsCollapsed(ids[0]));
        Assert.True(state.IsCollapsed(ids[^1]));
    }

    [Fact]
    public void Reveal_opens_the_ancestors_in_memory_only()
    {
        var state = new FolderTreeState();
        state.CollapseAll(Folders);
        var saved = state.Serialize();

        state.Reveal(Leaf, Folders);
        Assert.False(state.IsCollapsed(Root));
        Assert.False(state.IsCollapsed(Child));
        // Serialize still gives the form from before Reveal.
        Assert.Equal(saved, state.Serialize());

        // A toggle after Reveal collapses Child again.
        state.Toggle(Child);
        Assert.True(state.IsCollapsed(Child));
    }
}
