namespace JalraFen.Contracts.Notes;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>Разбор разделов Markdown-шаблона и проверка их заполненности в заметке.</summary>
public static class TemplateSections
{
    /// <summary>Отсутствующие заголовки необходимых секций шаблона.</summary>
    /// <remarks>
    /// Сверяется не только наличие заголовка, но и содержательный текст под ним: пустые
    /// заготовки («TASKS» без пунктов) не считаются заполненными. Строки, повторяющие тело
    /// шаблона, содержанием не считаются.
    /// </remarks>
    public static IReadOnlyList<string> FindMissing(string noteMarkdown, string templateBody, IEnumerable<string> requiredSections)
    {
        ArgumentNullException.ThrowIfNull(requiredSections);
        var note = Parse(noteMarkdown ?? string.Empty);
        var skeletons = Parse(templateBody ?? string.Empty);
        var missing = new List<string>();
        foreach (var section in requiredSections)
        {
            var key = Normalize(section);
            // Keys are trimmed and upper-cased, so "Tasks" and " TASKS " match the same note
            // heading.
            if (!note.TryGetValue(key, out var body))
            {
                missing.Add(section);
                continue;
            }

            // With no matching template section the skeleton is empty, so any non-empty meaningful
            // line fills it.
            var skeleton = skeletons.TryGetValue(key, out var skeletonBody)
                ? new HashSet<string>(skeletonBody.Select(Meaningful), StringComparer.Ordinal)
                : [];
            // A section counts as filled only if some line, after Meaningful strips markers,
            // spaces and '-', ':', '|', is non-empty and differs from every stripped skeleton
            // line; "- [ ] " alone or a copied template line leaves it missing.
            if (!body.Select(Meaningful).Any(line => line.Length > 0 && !skeleton.Contains(line)))
            {
                missing.Add(section);
            }
        }

        return missing;
    }

    /// <summary>Заголовки ATX (уровни 1–6) Markdown-документа, без повторов.</summary>
    public static IReadOnlyList<string> Headings(string markdown)
    {
        var headings = new List<string>();
        headings.AddRange((markdown ?? string.Empty).Split('\n').Select(HeadingText).Where(h => h is not null).Select(h => h!).Distinct());
        return headings;
    }

    /// <summary>Карта «заголовок → строки тела»; строки внутри code fence заголовками не считаются.</summary>
    private static Dictionary<string, List<string>> Parse(string markdown)
    {
        var sections = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        List<string>? current = null;
        var inFence = false;
        foreach (var raw in markdown.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            // The fence line itself toggles state before the heading check, so both opening and
            // closing fences land in the body, never as headings.
            if (line.TrimStart().StartsWith("```", StringComparison.Ordinal))
            {
                inFence = !inFence;
            }

            var heading = inFence ? null : HeadingText(line);
            if (heading is not null)
            {
                current = [];
                // TryAdd keeps the first body for a repeated heading; lines under a later
                // duplicate go into a list that is never returned.
                sections.TryAdd(Normalize(heading), current);
                continue;
            }

            // Lines before the first heading have no section and are dropped.
            current?.Add(line);
        }

        return sections;
    }

    /// <summary>Текст заголовка ATX или <c>null</c>, если строка не заголовок.</summary>
    private static string? HeadingText(string line)
    {
        var stripped = line.TrimEnd('\r');
        var level = 0;
        while (level < stripped.Length && stripped[level] == '#')
        {
            level++;
        }

        // A heading needs one to six '#' followed by a space, so "#Title" and "####### x" are
        // rejected.
        if (level < 1 || level > 6 || stripped.Length <= level || stripped[level] != ' ')
        {
            return null;
        }

        // Closing hashes are removed: "## Notes ##" gives "Notes". Hashes not set apart by a space
        // belong to the text: "## C#" gives "C#".
        var text = stripped[(level + 1)..].Trim();
        var closed = text.TrimEnd('#');
        return closed.Length == 0 || closed[^1] == ' ' ? closed.Trim() : text;
    }

    /// <summary>Содержательный сигнал строки: без маркеров списков, чекбоксов, нумерации, пробелов и символов '-', ':', '|'.</summary>
    private static string Meaningful(string line)
    {
        var text = line.Trim();
        // Only the first matching marker is removed; checkbox forms come before bare "-" and "*"
        // so the whole "- [ ]" is consumed.
        foreach (var marker in new[] { "- [ ]", "- [x]", "* [ ]", "-", "*", "+", ">" })
        {
            if (text.StartsWith(marker, StringComparison.OrdinalIgnoreCase))
            {
                text = text[marker.Length..].Trim();
                break;
            }
        }

        var number = 0;
        while (number < text.Length && char.IsDigit(text[number]))
        {
            number++;
        }

        // "12. item" loses its number, but "12" with no dot keeps its digits.
        if (number > 0 && number < text.Length && text[number] == '.')
        {
            text = text[(number + 1)..].Trim();
        }

        return new string(text.Where(c => c is not ('-' or ':' or '|') && !char.IsWhiteSpace(c)).ToArray());
    }

    private static string Normalize(string heading) => heading.Trim().ToUpperInvariant();
}
