/*
 * Converts a NoteDto to and from text: a header of "key: value" lines between two "---" lines,
 * followed by the unchanged Markdown content. Write escapes strings with Quote, and Read reverses
 * this with Unquote and ParseList, so titles and tags may contain newlines, quotes or commas
 * without breaking the header. Read accepts CRLF line ends and missing, unknown or malformed
 * values, falling back to defaults. It returns null only when the opening line, the closing line
 * or a valid id is missing.
 */
using System.Globalization;
using System.Text;

using JalraFen.Contracts.Notes;

namespace JalraFen.Desktop.Core.Offline;

/// <summary>
/// Sérialisation d'une note en fichier texte (<c>*.note</c>) : un en-tête YAML entre deux
/// séparateurs <c>---</c>, suivi du contenu Markdown de la note.
/// </summary>
/// <remarks>
/// Sans dépendance externe : l'en-tête n'utilise que des types scalaires simples et des
/// listes de chaînes entre crochets, écrits et relus nativement.
/// </remarks>
public static class NoteFile
{
    /// <summary>Écrit l'en-tête d'une note suivi de son contenu Markdown.</summary>
    public static string Write(NoteDto note)
    {
        ArgumentNullException.ThrowIfNull(note);
        var builder = new StringBuilder();
        // Lines always end in "\n" here; Read normalizes CRLF, so files rewritten with Windows
        // line ends still parse.
        builder.Append("---\n");
        builder.Append("id: ").Append(note.Id.ToString("D")).Append('\n');
        builder.Append("title: ").Append(Quote(note.Title)).Append('\n');
        // Each tag is quoted, so a comma inside a tag stays part of it when ParseList reads the
        // list.
        builder.Append("tags: [").AppendJoin(", ", note.Tags.Select(Quote)).Append("]\n");
        // Written in lower case; Read parses it ignoring case.
        builder.Append("font: ").Append(note.Font.ToString().ToLowerInvariant()).Append('\n');
        // An absent id is written as an empty value, which ParseGuid reads back as null.
        builder.Append("folder: ").Append(note.FolderId?.ToString("D") ?? string.Empty).Append('\n');
        builder.Append("template: ").Append(note.TemplateId?.ToString("D") ?? string.Empty).Append('\n');
        builder.Append("classification: ").Append(note.ClassificationId?.ToString("D") ?? string.Empty).Append('\n');
        builder.Append("private: ").Append(note.IsPrivate ? "true" : "false").Append('\n');
        builder.Append("favorite: ").Append(note.IsFavorite ? "true" : "false").Append('\n');
        // The "O" format keeps the offset and fractional seconds, so ParseDate restores the exact
        // value.
        builder.Append("completed: ")
            .Append(note.CompletedAt?.ToString("O", CultureInfo.InvariantCulture) ?? string.Empty).Append('\n');
        builder.Append("version: ").Append(note.Version.ToString(CultureInfo.InvariantCulture)).Append('\n');
        builder.Append("created: ").Append(note.CreatedAt.ToString("O", CultureInfo.InvariantCulture)).Append('\n');
        builder.Append("updated: ").Append(note.UpdatedAt.ToString("O", CultureInfo.InvariantCulture)).Append('\n');
        builder.Append("---\n");
        // The content is appended without escaping; Read takes everything after the first closing
        // separator, so a later "---" line inside the content is preserved.
        builder.Append(note.Content);
        return builder.ToString();
    }

    /// <summary>Relit le fichier ; <c>null</c> s'il est illisible ou tronqué.</summary>
    public static NoteDto? Read(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        text = text.Replace("\r\n", "\n", StringComparison.Ordinal);
        if (!text.StartsWith("---\n", StringComparison.Ordinal))
        {
            return null;
        }
        // The search starts at 3 so the newline of the opening "---\n" can match: an empty header
        // "---\n---\n" is found at 3, and read as unreadable like a missing one, since it has no id.
        var end = text.IndexOf("\n---\n", 3, StringComparison.Ordinal);
        // Here end is -1 when there is no closing line, and 3 for an empty header.
        if (end < 4)
        {
            return null;
        }

        var header = new Dictionary<string, string>(StringComparer.Ordinal);
        // Example: in "---\nid: X\n---\nbody", end is 9, the header is text[4..9] = "id: X", and
        // the content starts at 9 + 5 = 14, giving "body".
        foreach (var line in text[4..end].Split('\n'))
        {
            // Only the first colon splits the line, so time values in timestamps keep their own
            // colons. Lines without a colon, or starting with one, are ignored.
            var separator = line.IndexOf(':', StringComparison.Ordinal);
            if (separator > 0)
            {
                // If a key appears twice, its last value wins.
                header[line[..separator].Trim()] = line[(separator + 1)..].Trim();
            }
        }
        if (!header.TryGetValue("id", out var id) || !Guid.TryParse(id, out var identifier))
        {
            return null;
        }

        var content = text[(end + 5)..];
        // Missing keys fall back to an empty title, no tags, the Sans font, version 0 and the Unix
        // epoch for dates.
        return new NoteDto(
            identifier,
            Unquote(header.GetValueOrDefault("title", "\"\"")),
            content,
            ParseGuid(header.GetValueOrDefault("folder")),
            Enum.TryParse<NoteFontDto>(header.GetValueOrDefault("font"), true, out var font) ? font : NoteFontDto.Sans,
            ParseList(header.GetValueOrDefault("tags", "[]")),
            header.GetValueOrDefault("favorite") == "true",
            false,
            int.TryParse(header.GetValueOrDefault("version"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var version) ? version : 0,
            ParseDate(header.GetValueOrDefault("created")),
            ParseDate(header.GetValueOrDefault("updated")),
            ParseGuid(header.GetValueOrDefault("template")),
            string.IsNullOrEmpty(header.GetValueOrDefault("completed"))
                ? null
                : ParseDate(header["completed"]),
            ParseGuid(header.GetValueOrDefault("classification")),
            header.GetValueOrDefault("private") == "true");
    }

    /// <summary>Échappement minimal, relu par <see cref="Unquote"/>.</summary>
    internal static string Quote(string value)
    {
        // Example: the text a"b followed by a newline becomes "a\"b\n", with the quote and newline
        // as escape sequences and surrounding quotes added.
        var builder = new StringBuilder("\"");
        foreach (var character in value)
        {
            builder.Append(character switch
            {
                '"' => "\\\"",
                '\n' => "\\n",
                '\r' => "\\r",
                '\t' => "\\t",
                '\\' => "\\\\",
                _ when char.IsControl(character) => $"\\u{(int)character:X4}",
                _ => character.ToString(),
            });
        }
        return builder.Append('"').ToString();
    }

    internal static string Unquote(string value)
    {
        value = value.Trim();
        // A value that is not wrapped in quotes is returned trimmed but otherwise unchanged.
        if (value.Length < 2 || value[0] != '"' || value[^1] != '"')
        {
            return value;
        }

        var builder = new StringBuilder();
        for (var index = 1; index < value.Length - 1; index++)
        {
            var character = value[index];
            // A backslash just before the closing quote has nothing to escape, so it is kept
            // literally.
            if (character != '\\' || index + 1 >= value.Length - 1)
            {
                builder.Append(character);
                continue;
            }
            var escape = value[++index];
            switch (escape)
            {
                case 'n': builder.Append('\n'); break;
                case 'r': builder.Append('\r'); break;
                case 't': builder.Append('\t'); break;
                case 'u' when index + 4 < value.Length - 1
                    && int.TryParse(value.AsSpan(index + 1, 4), NumberStyles.HexNumber,
                        CultureInfo.InvariantCulture, out var code):
                    builder.Append((char)code);
                    index += 4;
                    break;
                // This case turns \" and \\ back into " and \, and keeps any other escaped
                // character unchanged.
                default: builder.Append(escape); break;
            }
        }
        return builder.ToString();
    }

    /// <summary>Relit une liste de chaînes (<c>["a", "b"]</c>).</summary>
    internal static List<string> ParseList(string value)
    {
        var result = new List<string>();
        value = value.Trim();
        if (value.Length < 2 || value[0] != '[' || value[^1] != ']')
        {
            return result;
        }
        // Commas and whitespace between items are skipped; items are either quoted or bare.
        var content = value[1..^1];
        for (var index = 0; index < content.Length;)
        {
            if (content[index] == ',' || char.IsWhiteSpace(content[index]))
            {
                index++;
                continue;
            }
            if (content[index] == '"')
            {
                var start = index++;
                while (index < content.Length && content[index] != '"')
                {
                    // An escaped character is skipped in pairs, so \" does not end the item.
                    index += content[index] == '\\' ? 2 : 1;
                }
                // The slice includes the closing quote for Unquote. When the quote is missing,
                // Math.Min stops at the end of the text, and Unquote then returns the text as
                // written. Example: "a, b", c yields the items a, b and c.
                result.Add(Unquote(content[start..Math.Min(index + 1, content.Length)]));
                index++;
            }
            else
            {
                var start = index;
                while (index < content.Length && content[index] != ',')
                {
                    index++;
                }
                // A bare item runs up to the next comma and is trimmed.
                result.Add(content[start..index].Trim());
            }
        }
        return result;
    }

    private static Guid? ParseGuid(string? value) => Guid.TryParse(value, out var id) ? id : null;

    /// <summary>
    /// The Unix epoch stands in for a missing or unreadable date, which keeps the fields non-null.
    /// </summary>
    private static DateTimeOffset ParseDate(string? value)
        => DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at)
            ? at : DateTimeOffset.UnixEpoch;
}
