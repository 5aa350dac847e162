using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace JalraFen.Contracts.Tasks;

/// <summary>
/// Reads and rewrites the checkbox task lines of a note's markdown.
/// </summary>
public static partial class TaskMarkdown
{
    public const int MaxTasksPerNote = 500;

    /// <summary>
    /// The checkbox lines of <paramref name="markdown"/> outside code fences,
    /// at most <see cref="MaxTasksPerNote"/> of them.
    /// </summary>
    public static IReadOnlyList<ParsedTask> Parse(string markdown)
    {
        var tasks = new List<ParsedTask>();
        var lines = (markdown ?? string.Empty).Split('\n');
        var fence = false;
        // The cap stops the scan early, so checkbox lines after the 500th are never seen by any
        // rewrite method.
        for (var i = 0; i < lines.Length && tasks.Count < MaxTasksPerNote; i++)
        {
            var line = lines[i].TrimEnd('\r');
            // Any line starting with ``` toggles the fence, including one carrying a language tag;
            // an unclosed fence hides every line after it.
            if (line.TrimStart().StartsWith("```", StringComparison.Ordinal))
            {
                fence = !fence;
                continue;
            }

            if (fence)
            {
                continue;
            }

            var match = TaskLinePattern().Match(line);
            if (!match.Success)
            {
                continue;
            }

            var body = match.Groups["body"].Value;
            var anchorMatch = AnchorPattern().Match(body);
            var anchor = anchorMatch.Success ? anchorMatch.Groups[1].Value : null;
            if (anchorMatch.Success)
            {
                body = body[..anchorMatch.Index];
            }

            var ownerMatch = OwnerPattern().Match(body);
            // Underscores stand for spaces in owner tokens, so "@jean_dupont" reads as "jean
            // dupont".
            var owner = ownerMatch.Success ? ownerMatch.Groups[1].Value.Replace('_', ' ') : null;
            var dueMatch = DuePattern().Match(body);
            var due = dueMatch.Success ? ParseDate(dueMatch.Groups[1].Value) : null;
            // Owner and due tokens are replaced by a space, not removed, so words around them stay
            // apart before collapsing.
            var text = Collapse(DuePattern().Replace(OwnerPattern().Replace(body, " "), " "));
            // A line holding only an owner, a due date or an anchor is not a task, so it gets no
            // anchor and cannot be toggled.
            if (text.Length == 0)
            {
                continue;
            }

            var done = match.Groups["state"].Value is "x" or "X";
            tasks.Add(new ParsedTask(i, done, text, anchor, owner, due, GroupKey(text)));
        }

        return tasks;
    }

    /// <summary>
    /// Ensures every task carries a stable anchor, reusing the anchor known
    /// for its text when that anchor is still free.
    /// </summary>
    /// <remarks>
    /// Known anchors are looked up by the task's normalized text. A task with
    /// no anchor, or whose anchor an earlier task already holds, takes the
    /// known anchor for its text when no task holds it, otherwise a fresh one.
    /// </remarks>
    public static string EnsureAnchors(
        string markdown,
        IReadOnlyDictionary<string, string> knownAnchors,
        Func<string> newAnchor,
        IReadOnlySet<string>? ignoredGroupKeys = null)
    {
        ArgumentNullException.ThrowIfNull(markdown);
        ArgumentNullException.ThrowIfNull(knownAnchors);
        ArgumentNullException.ThrowIfNull(newAnchor);

        var tasks = Parse(markdown);
        if (tasks.Count == 0)
        {
            return markdown;
        }

        var lines = markdown.Split('\n');
        var taken = new HashSet<string>(StringComparer.Ordinal);
        var changed = false;

        foreach (var task in tasks)
        {
            // Ignored tasks keep whatever anchor they have, and it is not reserved in taken.
            if (ignoredGroupKeys is not null && ignoredGroupKeys.Contains(task.GroupKey))
            {
                continue;
            }

            // The first task holding an anchor keeps it; a later duplicate falls through and is
            // re-anchored.
            if (task.Anchor is not null && taken.Add(task.Anchor))
            {
                continue;
            }

            // A known anchor is reused only when still free and held by no task of the note, so two
            // tasks with the same text never share one and a new task never takes an older one's.
            var anchor = knownAnchors.TryGetValue(task.GroupKey, out var known) && !taken.Contains(known)
                && tasks.All(t => t.Anchor != known)
                ? known
                : NextFree(taken, newAnchor);
            taken.Add(anchor);

            // A CRLF line's trailing \r is kept out of the edit and put back after.
            var original = lines[task.LineIndex].TrimEnd('\r');
            var tail = lines[task.LineIndex].EndsWith('\r') ? "\r" : string.Empty;
            // A new anchor is added after trimmed trailing space; an existing one is swapped in
            // place by the anchor pattern.
            original = task.Anchor is null
                ? original.TrimEnd() + " ^t-" + anchor
                : AnchorPattern().Replace(original, " ^t-" + anchor);
            lines[task.LineIndex] = original + tail;
            changed = true;
        }

        // Returning the input untouched when nothing changed lets callers skip a save on reference
        // equality.
        return changed ? string.Join('\n', lines) : markdown;
    }

    /// <summary>Draws new anchors until one not already used comes up.</summary>
    private static string NextFree(HashSet<string> used, Func<string> newAnchor)
    {
        var candidate = newAnchor();
        // Loops until newAnchor yields an unused value; a generator that only repeats used values
        // never returns.
        while (used.Contains(candidate))
        {
            candidate = newAnchor();
        }

        return candidate;
    }

    /// <summary>
    /// Returns <paramref name="markdown"/> with the task's checkbox set —
    /// changing nothing else — or <see langword="null"/> when the anchor does
    /// not resolve (already rewritten since the client saw the note).
    /// </summary>
    public static string? SetDone(string markdown, string anchor, bool done)
    {
        ArgumentNullException.ThrowIfNull(markdown);

        var task = Parse(markdown).FirstOrDefault(t => t.Anchor == anchor);
        if (task is null)
        {
            return null;
        }

        var lines = markdown.Split('\n');
        var line = lines[task.LineIndex];
        // TaskLinePattern guarantees the first '[' is the checkbox, with its state character right
        // after it.
        var open = line.IndexOf('[', StringComparison.Ordinal);
        // Only the state character is replaced, so a CRLF ending and the anchor stay as they were.
        lines[task.LineIndex] = line[..(open + 1)] + (done ? "x" : " ") + line[(open + 2)..];
        return string.Join('\n', lines);
    }

    /// <summary>
    /// Rewrites a task's owner and due date together — its line is the ONE
    /// place both live — changing nothing else, or <see langword="null"/>
    /// when the anchor no longer resolves.
    /// </summary>
    public static string? SetDetails(string markdown, string anchor, string? owner, DateOnly? due)
    {
        ArgumentNullException.ThrowIfNull(markdown);

        var task = Parse(markdown).FirstOrDefault(t => t.Anchor == anchor);
        if (task is null)
        {
            return null;
        }

        var lines = markdown.Split('\n');
        var line = lines[task.LineIndex];
        var tail = line.EndsWith('\r') ? "\r" : string.Empty;
        var bare = line.TrimEnd('\r');

        // The body is parsed again from the bare line because Parse returns only cleaned text, not
        // offsets.
        var match = TaskLinePattern().Match(bare);
        var body = match.Groups["body"].Value;
        var anchorMatch = AnchorPattern().Match(body);
        var anchorText = anchorMatch.Success ? " " + anchorMatch.Value.Trim() : string.Empty;
        if (anchorMatch.Success)
        {
            body = body[..anchorMatch.Index];
        }

        // Old owner and due tokens are dropped from the text, then the new ones are appended; null
        // clears each.
        var detail = new StringBuilder(Collapse(DuePattern().Replace(OwnerPattern().Replace(body, " "), " ")));
        if (owner is not null)
        {
            detail.Append(" @").Append(owner);
        }

        if (due is { } date)
        {
            detail.Append(" due:").Append(date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        }

        // Keeps the original prefix, bullet and checkbox, and puts the anchor back last so it
        // still ends the line.
        lines[task.LineIndex] = bare[..match.Groups["body"].Index] + detail + anchorText + tail;
        return string.Join('\n', lines);
    }

    /// <summary>
    /// Turns a free-form answer into a single owner token, or
    /// <see langword="null"/> to clear. Handles are returned as typed — the
    /// caller decides whether "moi" means its own login.
    /// </summary>
    public static string? OwnerToken(string? name, out bool valid)
    {
        valid = true;
        // Only one leading '@' group is stripped, so "@@x" and "@x" give the same token.
        var trimmed = name?.Trim().TrimStart('@') ?? string.Empty;
        if (trimmed.Length == 0)
        {
            return null;
        }

        // An e-mail address keeps only its handle; spaces in a name become
        // underscores.
        var token = trimmed.Contains('@', StringComparison.Ordinal)
            ? HandleFor(trimmed)
            : WhitespacePattern().Replace(trimmed, "_");
        // An e-mail whose local part is not a valid handle gives null and valid false; empty input
        // gives null with valid true.
        valid = token is not null && OwnerTokenPattern().IsMatch(token);
        return valid ? token : null;
    }

    /// <summary>A task line for the editor's add form.</summary>
    public static string FormatLine(string text, string? owner, DateOnly? due)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(text);

        var line = new StringBuilder("- [ ] ").Append(Collapse(text));
        if (owner is not null)
        {
            line.Append(" @").Append(owner);
        }

        if (due is { } date)
        {
            line.Append(" due:").Append(date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        }

        return line.ToString();
    }

    /// <summary>
    /// Returns <paramref name="markdown"/> with <paramref name="lines"/> added
    /// — right under the first "Actions" heading outside code fences, or under
    /// a new <paramref name="heading"/> at the end — preserving the note's own
    /// newline style.
    /// </summary>
    public static string AddFollowUp(string markdown, IReadOnlyList<string> lines, string heading)
    {
        ArgumentNullException.ThrowIfNull(markdown);
        ArgumentNullException.ThrowIfNull(lines);
        ArgumentException.ThrowIfNullOrWhiteSpace(heading);

        if (lines.Count == 0)
        {
            return markdown;
        }

        // One CRLF anywhere makes the whole note count as CRLF for inserted lines.
        var eol = markdown.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        var source = markdown.Split('\n');
        var fence = false;
        for (var i = 0; i < source.Length; i++)
        {
            var line = source[i].TrimEnd('\r');
            if (line.TrimStart().StartsWith("```", StringComparison.Ordinal))
            {
                fence = !fence;
                continue;
            }

            if (fence || !ActionsHeadingPattern().IsMatch(line))
            {
                continue;
            }

            // The heading line loses its \r here, since the note's own line
            // ending is written after it.
            var head = string.Join('\n', source[..(i + 1)]).TrimEnd('\r');
            var rest = string.Join('\n', source[(i + 1)..]);
            // Lines go right under the heading, before any existing items in that section.
            return head + eol + string.Join(eol, lines) + (i + 1 < source.Length ? eol + rest : string.Empty);
        }

        // Trailing whitespace is dropped, then a blank line separates the new heading; an empty
        // note starts with the heading.
        var trimmedEnd = markdown.TrimEnd();
        var joiner = trimmedEnd.Length == 0 ? string.Empty : trimmedEnd + eol + eol;
        return joiner + "## " + heading + eol + string.Join(eol, lines) + eol;
    }

    /// <summary>
    /// Whether an owner means the note's own login — the app's "me".
    /// </summary>
    public static bool IsSelf(string owner)
    {
        // Case-insensitive; "ME" and "Moi" count as self.
        return string.Equals(owner, "moi", StringComparison.OrdinalIgnoreCase)
            || string.Equals(owner, "me", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns <paramref name="markdown"/> with every self-reference —
    /// <c>@moi</c>, <c>@me</c> — on a CHECKBOX line turned
    /// into <c>@<paramref name="handle"/></c>, or the note's body unchanged
    /// when none is found.
    /// </summary>
    public static string ReplaceSelfMentions(string markdown, string handle)
    {
        ArgumentNullException.ThrowIfNull(markdown);
        ArgumentException.ThrowIfNullOrWhiteSpace(handle);

        var lines = Parse(markdown)
            .Where(t => IsSelf(t.Owner))
            .Select(t => t.LineIndex)
            .ToList();
        if (lines.Count == 0)
        {
            return markdown;
        }

        var source = markdown.Split('\n');
        foreach (var index in lines)
        {
            source[index] = SelfMentionPattern().Replace(source[index], "@" + handle);
        }

        return string.Join('\n', source);
    }

    /// <summary>
    /// The owner's short handle for an e-mail address — its local part —
    /// or null when that part is not a valid handle.
    /// </summary>
    public static string? HandleFor(string email)
    {
        var local = email?.Split('@')[0];
        return local is not null && HandlePattern().IsMatch(local) ? local : null;
    }

    /// <summary>
    /// Removes every <c>^t-xxxxxxxx</c> anchor at the end of a line.
    /// </summary>
    public static string StripAnchors(string markdown)
    {
        return string.IsNullOrEmpty(markdown)
            ? string.Empty
            : AnchorAnywherePattern().Replace(markdown, string.Empty);
    }

    /// <summary>
    /// The identity a task keeps regardless of which note it lands in: its
    /// text lowercased, diacritics removed, and other characters collapsed
    /// into single spaces.
    /// </summary>
    public static string GroupKey(string text)
    {
        // Decomposing first splits "é" into "e" plus a mark, which is then dropped; "Café, déjà!"
        // gives "cafe deja".
        var normalized = (text ?? string.Empty).Normalize(NormalizationForm.FormD);
        var key = new StringBuilder(normalized.Length);
        var separator = false;
        foreach (var c in normalized)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            if (char.IsLetterOrDigit(c))
            {
                key.Append(char.ToLowerInvariant(c));
                separator = false;
            }
            else if (!separator && key.Length > 0)
            {
                key.Append(' ');
                separator = true;
            }
        }

        return key.ToString().TrimEnd();
    }

    private static DateOnly? ParseDate(string value)
    {
        // Accepts ISO or day-first dates; a date matching the pattern but not real, such as
        // 2024-02-30, gives null.
        return DateOnly.TryParseExact(
            value,
            ["yyyy-MM-dd", "dd/MM/yyyy"],
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out var date)
            ? date
            : null;
    }

    private static string Collapse(string text)
    {
        return WhitespacePattern().Replace(text, " ").Trim();
    }

    [GeneratedRegex(@"^\s*[-*+] \[(?<state>[ xX])\] (?<body>.*)$", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex TaskLinePattern();

    /// <summary>
    /// The anchor must be whitespace-separated and end the body, so "^t-" inside the text is left
    /// alone; exactly eight lowercase hex digits.
    /// </summary>
    [GeneratedRegex(@"\s\^t-([0-9a-f]{8})\s*$", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex AnchorPattern();

    /// <summary>
    /// Spaces or tabs only, so a newline never gets eaten; the lookahead lets a CRLF line keep its
    /// \r when the anchor is removed.
    /// </summary>
    [GeneratedRegex(@"[ \t]\^t-[0-9a-f]{8}(?=[ \t]*\r?$)", RegexOptions.CultureInvariant | RegexOptions.Multiline, 1000)]
    private static partial Regex AnchorAnywherePattern();

    /// <summary>
    /// The lookbehind ignores '@' inside a word, so e-mail addresses in the text are not read as
    /// owners.
    /// </summary>
    [GeneratedRegex(@"(?<!\S)@([\p{L}\p{N}._\-]{1,60})", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex OwnerPattern();

    [GeneratedRegex(@"(?<!\S)@(?:moi|me)(?![\p{L}\p{N}._\-])", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase, 1000)]
    private static partial Regex SelfMentionPattern();

    // Starts with a letter or digit; dots and hyphens may follow, as in
    // "prenom.nom", and accented letters are allowed.
    [GeneratedRegex(@"^[\p{L}\p{N}][\p{L}\p{N}.\-]{0,59}$", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex HandlePattern();

    /// <summary>
    /// A due token in both date forms is removed from the text, even when its date is invalid.
    /// </summary>
    [GeneratedRegex(@"(?<!\S)(?:due|échéance|echeance):(\d{4}-\d{2}-\d{2}|\d{2}/\d{2}/\d{4})", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase, 1000)]
    private static partial Regex DuePattern();

    [GeneratedRegex(@"^[\p{L}\p{N}._\-]{1,60}$", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex OwnerTokenPattern();

    [GeneratedRegex(@"^#{1,6}\s+(?:actions?|action items|suivi des actions|action follow-up)\s*:?\s*$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase, 1000)]
    private static partial Regex ActionsHeadingPattern();

    [GeneratedRegex(@"\s+", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex WhitespacePattern();
}
