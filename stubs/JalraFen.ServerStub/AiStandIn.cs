// Stands in for the AI model the JalraFen server would call (an OpenAI-compatible chat model). It
// computes every answer from the text it is given — the first sentences, the frequent words that are
// existing tags or binders, the task lines and mentions — and has no fixed replies.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using JalraFen.Contracts.Ai;
using JalraFen.Contracts.Notes;
using JalraFen.Contracts.Tasks;

namespace JalraFen.ServerStub;

public static partial class AiStandIn
{
    private const int SummarySentences = 3;
    private const int MaxTags = 5;
    private const int MaxSupport = 8;
    private const int MaxTitle = 80;

    /// <summary>A note's summary: its first sentences of prose, else what its tasks amount to.</summary>
    public static string Summarize(string markdown)
    {
        var sentences = Sentences(markdown).Take(SummarySentences).ToList();
        if (sentences.Count > 0)
        {
            return string.Join(' ', sentences);
        }
        var tasks = TaskMarkdown.Parse(markdown ?? string.Empty);
        var open = tasks.Where(t => !t.Done).Select(t => t.Text).ToList();
        return tasks.Count == 0
            ? "La note ne contient pas encore de texte."
            : open.Count == 0
                ? $"{tasks.Count} tâche(s), toutes faites."
                : $"{tasks.Count} tâche(s), dont {open.Count} ouverte(s) : {string.Join(" ; ", open.Take(SummarySentences))}.";
    }

    /// <summary>Personal data (e-mail addresses) replaced before the text reaches the model.</summary>
    public static string Mask(string text) => EmailPattern().Replace(text ?? string.Empty, "[adresse masquée]");

    /// <summary>
    /// Tags: the existing tags the text uses most (the note's own excluded); folder: the existing
    /// binder whose name the title and text cite most.
    /// </summary>
    public static AiMetadataDto Metadata(string title, string markdown, IEnumerable<string> existingTags,
        IReadOnlyCollection<string> noteTags, IEnumerable<(Guid Id, string Name)> folders)
    {
        var text = $" {TaskMarkdown.GroupKey(title + " " + markdown)} ";
        var tags = existingTags.Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(t => !noteTags.Contains(t, StringComparer.OrdinalIgnoreCase))
            .Select(t => (Name: t, Count: Occurrences(text, t)))
            .Where(t => t.Count > 0)
            .OrderByDescending(t => t.Count).ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
            .Take(MaxTags).ToList();
        var folder = folders.Select(f => (f.Id, f.Name, Count: Occurrences(text, f.Name)))
            .Where(f => f.Count > 0)
            .OrderByDescending(f => f.Count).ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();
        var reasons = new List<string>();
        if (tags.Count > 0)
        {
            reasons.Add("Mots fréquents de la note déjà utilisés comme étiquettes : "
                + string.Join(", ", tags.Select(t => $"{t.Name} ({t.Count})")) + ".");
        }
        if (folder.Name is not null)
        {
            reasons.Add($"Le classeur « {folder.Name} » est cité {folder.Count} fois.");
        }
        return new AiMetadataDto(
            [.. tags.Select(t => t.Name)],
            folder.Name is null ? null : folder.Id,
            folder.Name,
            reasons.Count > 0 ? string.Join(' ', reasons) : "Aucun mot de la note ne correspond à une étiquette ou à un classeur existant.");
    }

    /// <summary>What the note leaves open: tasks late, without owner or due date, questions, cited links.</summary>
    public static AiSupportDto Support(string markdown, DateOnly today)
    {
        var items = new List<AiSupportItemDto>();
        foreach (var task in TaskMarkdown.Parse(markdown ?? string.Empty).Where(t => !t.Done))
        {
            if (task.Due is { } due && due < today)
            {
                items.Add(new($"« {task.Text} » est en retard (échéance du {due.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)}).", null));
            }
            if (task.Owner is null)
            {
                items.Add(new($"« {task.Text} » n'a pas de responsable : ajoutez une @mention.", null));
            }
            else if (task.Due is null)
            {
                items.Add(new($"« {task.Text} » n'a pas d'échéance : ajoutez due:AAAA-MM-JJ.", null));
            }
        }
        foreach (var question in ProseLines(markdown).SelectMany(Clauses).Where(c => c.EndsWith('?')))
        {
            items.Add(new($"Question restée ouverte : {question}", null));
        }
        foreach (Match link in LinkPattern().Matches(markdown ?? string.Empty))
        {
            if (Uri.TryCreate(link.Groups["url"].Value, UriKind.Absolute, out _))
            {
                items.Add(new($"Vérifiez la source citée « {link.Groups["text"].Value} ».", link.Groups["url"].Value));
            }
        }
        if (items.Count == 0)
        {
            items.Add(new("Aucune tâche ouverte, question ni source à vérifier dans cette note.", null));
        }
        return new AiSupportDto([.. items.Take(MaxSupport)]);
    }

    /// <summary>Actions: sentences outside task lines with a verb and an @owner (owner and due:date parsed by TaskMarkdown).</summary>
    public static AiActionsDto DetectActions(string markdown) =>
        new([.. ProseLines(markdown).SelectMany(Clauses).Select(Action).OfType<AiActionDto>()]);

    /// <summary>A draft from rough notes: a title, their summary, the notes as points and the actions they name.</summary>
    public static AiDraftDto DraftFromQuickNotes(string notes, StubTemplate? template, string user, DateTimeOffset local)
    {
        var points = Points(notes);
        return Draft(Title(points.FirstOrDefault(), template, "Notes"), Summarize(string.Join('\n', points)), points, DetectActions(notes), template, user, local);
    }

    /// <summary>A draft from a transcript ("[mm:ss] text" lines) and the person's own notes.</summary>
    public static AiDraftDto DraftFromTranscript(string transcript, string notes, StubTemplate? template, string user, DateTimeOffset local)
    {
        var spoken = string.Join('\n', (transcript ?? string.Empty).Split('\n').Select(l => TimestampPattern().Replace(l, string.Empty)));
        var points = Points(notes).Concat(Points(transcript)).ToList();
        return Draft(Title(points.FirstOrDefault(), template, "Compte rendu"), Summarize(spoken + "\n\n" + string.Join('\n', Points(notes))),
            points, DetectActions(notes + "\n" + spoken), template, user, local);
    }

    private static AiActionDto? Action(string sentence) =>
        TaskMarkdown.Parse("- [ ] " + sentence.TrimEnd('.', ';')) is [{ Owner: not null } task]
            && task.Text.Split(' ').Any(w => VerbPattern().IsMatch(w))
            ? new AiActionDto(task.Text, TaskMarkdown.OwnerToken(task.Owner, out _), task.Due)
            : null;

    /// <summary>One point per line of the notes: its sentences that are not actions.</summary>
    private static List<string> Points(string? notes) =>
        [.. ProseLines(notes).Select(l => string.Join(' ', Clauses(l).Where(c => Action(c) is null))).Where(p => p.Length > 0)];

    private static AiDraftDto Draft(string title, string summary, IReadOnlyList<string> points, AiActionsDto actions, StubTemplate? template,
        string user, DateTimeOffset local)
    {
        // The template's sections when it has some, its variables filled as for a new note from it: the
        // summary under the first, the points under the second; the actions go under its Actions
        // heading, or a new one (TaskMarkdown.AddFollowUp).
        var headings = template is null ? [] : TemplateSections.Headings(NotesEndpoints.Fill(template.Body, title, user, local));
        if (headings.Count == 0)
        {
            headings = ["Résumé", "Points abordés"];
        }
        var content = new StringBuilder();
        for (var i = 0; i < headings.Count; i++)
        {
            content.Append("## ").Append(headings[i]).Append("\n\n");
            if (i == 0)
            {
                content.Append(summary).Append("\n\n");
            }
            if (i == Math.Min(1, headings.Count - 1) && points.Count > 0)
            {
                content.Append(string.Join('\n', points.Select(p => "- " + p))).Append("\n\n");
            }
        }
        var lines = actions.Actions.Select(a => TaskMarkdown.FormatLine(a.Text, a.Owner, a.Due)).ToList();
        return new AiDraftDto(title, TaskMarkdown.AddFollowUp(content.ToString().TrimEnd() + "\n", lines, "Actions"));
    }

    private static string Title(string? first, StubTemplate? template, string fallback)
    {
        var title = string.IsNullOrWhiteSpace(first) ? fallback : TimestampPattern().Replace(first, string.Empty).Trim();
        title = title.Length > MaxTitle ? title[..MaxTitle].TrimEnd() + "…" : title;
        return template is null ? title : $"{template.Name} – {title}";
    }

    /// <summary>The sentences of the note's prose (headings, tasks and code left out).</summary>
    private static IEnumerable<string> Sentences(string? markdown) =>
        ProseLines(markdown).SelectMany(Clauses).Select(s => char.IsPunctuation(s[^1]) ? s : s + ".");

    /// <summary>The sentences of one line, once its markup is gone.</summary>
    private static IEnumerable<string> Clauses(string line) =>
        SentenceEnd().Split(Plain(line)).Select(s => s.Trim()).Where(s => s.Length > 0);

    /// <summary>The note's lines outside code fences, without headings, task lines, anchors or blank lines.</summary>
    private static IEnumerable<string> ProseLines(string? markdown)
    {
        var fence = false;
        foreach (var raw in TaskMarkdown.StripAnchors(markdown ?? string.Empty).Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith("```", StringComparison.Ordinal))
            {
                fence = !fence;
                continue;
            }
            if (fence || line.Length == 0 || TaskLine().IsMatch(line) || line.StartsWith('#'))
            {
                continue;
            }
            yield return line;
        }
    }

    /// <summary>A line without its list/quote/heading marker, images, link targets and emphasis marks.</summary>
    private static string Plain(string line)
    {
        var text = ImagePattern().Replace(line, string.Empty);
        text = LinkPattern().Replace(text, "${text}");
        text = MarkerPattern().Replace(text, string.Empty);
        return text.Replace("**", string.Empty, StringComparison.Ordinal).Replace("`", string.Empty, StringComparison.Ordinal).Trim();
    }

    /// <summary>How often a name's words stand in the (GroupKey-normalised, space-padded) text.</summary>
    private static int Occurrences(string text, string name)
    {
        var key = TaskMarkdown.GroupKey(name);
        if (key.Length == 0)
        {
            return 0;
        }
        var count = 0;
        for (var at = text.IndexOf($" {key} ", StringComparison.Ordinal); at >= 0; at = text.IndexOf($" {key} ", at + key.Length + 1, StringComparison.Ordinal))
        {
            count++;
        }
        return count;
    }

    [GeneratedRegex(@"^[-*+] \[[ xX]\] ")]
    private static partial Regex TaskLine();

    [GeneratedRegex(@"(?<=[.!?…])\s+")]
    private static partial Regex SentenceEnd();

    [GeneratedRegex(@"^(?:#{1,6}\s+|>\s*|[-*+]\s+|\d+[.)]\s+)+")]
    private static partial Regex MarkerPattern();

    [GeneratedRegex(@"!\[[^\]]*\]\([^)]*\)")]
    private static partial Regex ImagePattern();

    [GeneratedRegex(@"(?<!!)\[(?<text>[^\]]*)\]\((?<url>[^)\s]+)\)")]
    private static partial Regex LinkPattern();

    [GeneratedRegex(@"^\[\d{1,2}:\d{2}(?::\d{2})?\]\s*")]
    private static partial Regex TimestampPattern();

    [GeneratedRegex(@"[\w.+-]+@[\w-]+(?:\.[\w-]+)+")]
    private static partial Regex EmailPattern();

    /// <summary>A verb as the stand-in knows one: French infinitive or imperative endings.</summary>
    [GeneratedRegex(@"^\p{L}{2,}(?:er|ir|re|oir|ez)$", RegexOptions.IgnoreCase)]
    private static partial Regex VerbPattern();
}
