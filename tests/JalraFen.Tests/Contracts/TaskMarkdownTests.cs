/*
 * Tests TaskMarkdown, which reads and edits checkbox task lines in note Markdown. A task can carry
 * a ^t- anchor of eight characters, which SetDone and SetDetails use to find its line.
 * EnsureAnchors gives anchors to tasks that lack one. The rows pin how text, owner, due date and
 * anchor are read, which lines are skipped, and that edits keep the line's prefix, anchor and line
 * ending.
 */
using JalraFen.Contracts.Tasks;

namespace JalraFen.Tests.Contracts;

public class TaskMarkdownTests
{
    [Theory]
    [InlineData("- [ ] Appeler @jean_dupont   le client due:2024-03-05 ^t-0123abcd", false, "Appeler le client", "jean dupont", "2024-03-05", "0123abcd")]
    [InlineData("  * [X] Relire échéance:05/03/2024", true, "Relire", null, "2024-03-05", null)]
    [InlineData("+ [x] Écrire à a@b.fr due:2024-02-30", true, "Écrire à a@b.fr", null, null, null)]
    public void Parse_ReadsStateTextOwnerDueAndAnchor(string line, bool done, string text, string? owner, string? due, string? anchor)
    {
        var task = Assert.Single(TaskMarkdown.Parse(line));

        Assert.Equal(done, task.Done);
        Assert.Equal(text, task.Text);
        Assert.Equal(owner, task.Owner);
        Assert.Equal(due is null ? null : DateOnly.Parse(due), task.Due);
        Assert.Equal(anchor, task.Anchor);
    }

    [Fact]
    public void Parse_SkipsFencedOwnerOnlyAndMalformedLines()
    {
        // The task inside the fence, the task with only owner, due and anchor, and "-[ ]" without
        // a space are all skipped.
        var markdown = "```md\n- [ ] dans le bloc\n```\n- [ ] @paul due:2024-01-01 ^t-0123abcd\n-[ ] collé\n- [ ] Vraie tâche\r\n";

        var task = Assert.Single(TaskMarkdown.Parse(markdown));

        Assert.Equal((5, "Vraie tâche"), (task.LineIndex, task.Text));
        // 501 task lines are expected to be cut to MaxTasksPerNote tasks.
        Assert.Equal(TaskMarkdown.MaxTasksPerNote, TaskMarkdown.Parse(string.Concat(Enumerable.Repeat("- [ ] t\n", 501))).Count);
    }

    [Fact]
    public void GroupKey_DropsDiacriticsCaseAndPunctuation()
    {
        Assert.Equal("cafe deja", TaskMarkdown.GroupKey("  Café, DÉJÀ! "));
    }

    [Fact]
    public void EnsureAnchors_KeepsFirstReusesFreeKnownAndDrawsFreshOtherwise()
    {
        // Un and Deux share the anchor aaaaaaaa. known maps group keys to anchors, and draws
        // supplies fresh anchors in order.
        var markdown = "- [ ] Un ^t-aaaaaaaa\n- [ ] Deux ^t-aaaaaaaa\n- [ ] Trois  \r\n- [ ] Quatre";
        var known = new Dictionary<string, string> { ["deux"] = "bbbbbbbb", ["trois"] = "aaaaaaaa" };
        var draws = new Queue<string>(["bbbbbbbb", "cccccccc", "dddddddd"]);

        // Un keeps aaaaaaaa as its first holder. Deux's duplicate becomes bbbbbbbb. Trois's known
        // anchor is already held by Un, so Trois and Quatre end with the drawn cccccccc and
        // dddddddd. Trailing spaces go before the anchor, and the CRLF stays.
        var result = TaskMarkdown.EnsureAnchors(markdown, known, draws.Dequeue);

        Assert.Equal("- [ ] Un ^t-aaaaaaaa\n- [ ] Deux ^t-bbbbbbbb\n- [ ] Trois ^t-cccccccc\r\n- [ ] Quatre ^t-dddddddd", result);
        // A new task written above an anchored one with the same text leaves the older task its anchor.
        Assert.Equal("- [ ] Un ^t-bbbbbbbb\n- [ ] Un ^t-aaaaaaaa",
            TaskMarkdown.EnsureAnchors("- [ ] Un\n- [ ] Un ^t-aaaaaaaa", new Dictionary<string, string> { ["un"] = "aaaaaaaa" }, () => "bbbbbbbb"));
    }

    [Fact]
    public void EnsureAnchors_ReturnsSameInstanceWhenAllAnchoredOrIgnored()
    {
        var markdown = "- [ ] Un ^t-aaaaaaaa\n- [ ] Sans ancre";

        // The set holds group keys of tasks to leave without an anchor. When nothing needs
        // changing, the very same string instance is expected back, which Assert.Same checks by
        // reference.
        var result = TaskMarkdown.EnsureAnchors(markdown, new Dictionary<string, string>(), () => "bbbbbbbb", new HashSet<string> { "sans ancre" });

        Assert.Same(markdown, result);
    }

    /// <summary>
    /// Only the checkbox character changes: X becomes a space, a space becomes x, and line endings
    /// and the other lines are kept. An anchor inside a fence is not found, which gives null.
    /// </summary>
    [Theory]
    [InlineData("Titre\n- [ ] Un ^t-0123abcd\n", "0123abcd", true, "Titre\n- [x] Un ^t-0123abcd\n")]
    [InlineData("- [X] Un ^t-0123abcd\r\nfin", "0123abcd", false, "- [ ] Un ^t-0123abcd\r\nfin")]
    [InlineData("```\n- [ ] Un ^t-0123abcd\n```", "0123abcd", true, null)]
    public void SetDone_ChangesOnlyTheCheckboxOrGivesNull(string markdown, string anchor, bool done, string? expected)
    {
        Assert.Equal(expected, TaskMarkdown.SetDone(markdown, anchor, done));
    }

    [Theory]
    [InlineData("marie", "2024-03-05", "  - [ ] Appeler client @marie due:2024-03-05 ^t-0123abcd\r\nx")]
    [InlineData(null, null, "  - [ ] Appeler client ^t-0123abcd\r\nx")]
    public void SetDetails_ReplacesOwnerAndDueKeepingPrefixAnchorAndEnding(string? owner, string? due, string expected)
    {
        // The old @paul and due: are taken out of the text. The new owner and due date go after
        // the text and before the anchor. With null for both, neither is written.
        var markdown = "  - [ ] Appeler @paul due:2024-01-02 client ^t-0123abcd\r\nx";

        var result = TaskMarkdown.SetDetails(markdown, "0123abcd", owner, due is null ? null : DateOnly.Parse(due));

        Assert.Equal(expected, result);
    }

    /// <summary>
    /// For a name, leading @ signs are dropped, the name is trimmed and inner spaces become one
    /// underscore. For an email, the local part is used. A local part starting with an underscore
    /// gives null and invalid.
    /// </summary>
    [Theory]
    [InlineData(" @@Jean  Dupont ", "Jean_Dupont", true)]
    [InlineData("jean.dupont@exemple.fr", "jean.dupont", true)]
    [InlineData("_x@exemple.fr", null, false)]
    public void OwnerToken_NormalizesNamesAndEmails(string name, string? token, bool valid)
    {
        Assert.Equal(token, TaskMarkdown.OwnerToken(name, out var isValid));
        Assert.Equal(valid, isValid);
    }

    /// <summary>
    /// Row 1 finds "Actions :" despite its level and colon, and inserts the lines right after it
    /// using CRLF. In row 2 the fenced heading is ignored, so a "## Suivi" section with LF endings
    /// is appended after the text.
    /// </summary>
    [Theory]
    [InlineData("# Réunion\r\n## Actions :\r\n- [ ] Ancienne\r\n", "# Réunion\r\n## Actions :\r\n- [ ] A\r\n- [ ] B\r\n- [ ] Ancienne\r\n")]
    [InlineData("```\n## Actions\n```\nTexte\n\n", "```\n## Actions\n```\nTexte\n\n## Suivi\n- [ ] A\n- [ ] B\n")]
    public void AddFollowUp_InsertsUnderActionsHeadingOrAddsOne(string markdown, string expected)
    {
        Assert.Equal(expected, TaskMarkdown.AddFollowUp(markdown, ["- [ ] A", "- [ ] B"], "Suivi"));
    }

    [Fact]
    public void ReplaceSelfMentions_RewritesOnlyTaskLinesOwnedBySelf()
    {
        // @moi is replaced in any case, but only on task lines. @moi in plain text and @memo are
        // left as they are.
        var markdown = "Note de @moi\n- [ ] Appeler @MOI\n- [ ] Voir @memo";

        Assert.Equal("Note de @moi\n- [ ] Appeler @jdupont\n- [ ] Voir @memo", TaskMarkdown.ReplaceSelfMentions(markdown, "jdupont"));
    }
}
