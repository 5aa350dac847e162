using System.Text.RegularExpressions;
using JalraFen.Contracts.Tasks;

namespace JalraFen.Contracts.Notes;

/// <summary>
/// The preview text of a note: its first few lines with the markdown markup an editor shows on
/// every render removed, capped at a fixed width.
/// </summary>
/// <remarks>
/// One implementation for every client, so the notes list and search results show the same words
/// as the note itself. Diagram source is not text a reader would recognise as what was written,
/// and the task anchor HTML carries the same task titles already shown below it.
/// </remarks>
public static partial class NoteExcerpt
{
    /// <summary>The maximum number of characters returned.</summary>
    public const int Length = 160;

    /// <summary>The excerpt of a note's Markdown.</summary>
    /// <param name="markdown">Body text; null or empty gives an empty excerpt.</param>
    /// <returns>The preview text, at most <see cref="Length"/> characters.</returns>
    public static string From(string? markdown)
    {
        if (string.IsNullOrEmpty(markdown))
        {
            return string.Empty;
        }

        // Anchors are stripped before the diagram pass, and any diagram block left becomes one
        // space so words either side stay apart.
        var text = DiagramBlock().Replace(TaskMarkdown.StripAnchors(markdown), " ");
        var result = new System.Text.StringBuilder(Length);
        var atStart = true;

        foreach (var ch in text)
        {
            // These markup characters are dropped outright, so a literal '#' or '_' in prose is
            // lost too.
            if (ch is '#' or '*' or '>' or '[' or ']' or '_' or '`' or '|' or '~')
            {
                continue;
            }

            // Markdown inserts a space where a line ends, so two words on different lines do
            // not read as one joined at write time.
            if (char.IsWhiteSpace(ch) || ch == '-')
            {
                if (!atStart)
                {
                    result.Append(' ');
                    atStart = true;
                }
            }
            else
            {
                result.Append(ch);
                atStart = false;
                // Only non-space characters can reach the cap, so the builder never holds more
                // than Length; the final Trim drops a trailing space.
                if (result.Length >= Length)
                {
                    break;
                }
            }
        }

        return result.ToString().Trim();
    }

    // Closing fence matching the opener: a three-backtick block inside a four-backtick outer
    // block does not end it, so the inner form runs until the end of the text being cut.
    [GeneratedRegex(@"^[ \t]*(`{3,}|~{3,})[ \t]*mermaid\b.*?(^[ \t]*\1[ \t]*$|\z)", RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.Multiline)]
    private static partial Regex DiagramBlock();
}
