using System.Globalization;
using System.Text.RegularExpressions;
using Markdig;
using Markdig.Extensions.AutoLinks;
using Markdig.Extensions.EmphasisExtras;
using Markdig.Extensions.Tables;
using Markdig.Renderers.Html;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using Microsoft.AspNetCore.Components;
using JalraFen.Contracts.Tasks;

namespace JalraFen.UI.Markdown;

/// <summary>
/// Renders the user's Markdown to HTML with a strict security profile: no inline HTML, no
/// arbitrary URLs (blocked targets become inert), and external links forced behind a
/// <c>rel="noopener noreferrer nofollow"</c> with <c>target="_blank"</c>.
/// GFM tables, task lists, autolinks and footnotes are enabled.
/// </summary>
public sealed partial class MarkdownRenderer
{
    /// <summary>
    /// @name — the @ must be followed by a letter or digit and must not be glued to a word,
    /// so emails survive: preceded by whitespace/start or punctuation other than . @ / - _.
    /// Unicode letters keep accents and CJK.
    /// </summary>
    [GeneratedRegex(@"(?<![\p{L}\p{N}_.@/\-])@([\p{L}\p{N}][\p{L}\p{N}._\-]{0,59})", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex MentionPattern();

    private static void HighlightMentions(MarkdownDocument document)
    {
        // Snapshot with ToList, because the loop inserts and removes inlines and would otherwise
        // change the tree it is walking.
        foreach (var literal in document.Descendants<LiteralInline>().ToList())
        {
            // Link text is left untouched, so no mention span is ever placed inside an anchor.
            if (IsInsideLink(literal))
            {
                continue;
            }
            var text = literal.Content.ToString();
            var matches = MentionPattern().Matches(text);
            if (matches.Count == 0)
            {
                continue;
            }
            var last = 0;
            foreach (Match match in matches)
            {
                // Trailing separators are trimmed from the name. For "@ana." the name is "ana", so
                // the dot stays as plain text.
                var name = match.Groups[1].Value.TrimEnd('.', '-', '_');
                if (match.Index > last)
                {
                    literal.InsertBefore(new LiteralInline(text[last..match.Index]));
                }
                literal.InsertBefore(new HtmlInline("<span class=\"an-mention\">"));
                literal.InsertBefore(new LiteralInline("@" + name));
                literal.InsertBefore(new HtmlInline("</span>"));
                // The 1 counts the @. For "@ana." at index 4, last becomes 8, so the trailing "."
                // at index 8 goes out with the remaining text.
                last = match.Index + 1 + name.Length;
            }
            if (last < text.Length)
            {
                literal.InsertBefore(new LiteralInline(text[last..]));
            }
            // The original literal goes only after all its pieces sit before it, which keeps the
            // text in the same order.
            literal.Remove();
        }
    }

    private static bool IsInsideLink(Inline inline)
    {
        for (var p = inline.Parent; p is not null; p = p.Parent)
        {
            if (p is LinkInline)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Schemes are compared case-insensitively, so "HTTPS:" is accepted as well.
    /// </summary>
    private static readonly string[] AllowedLinkSchemes = ["http", "https", "mailto"];

    private static readonly string[] AllowedImageDataPrefixes =
    [
        "data:image/png;",
        "data:image/jpeg;",
        "data:image/gif;",
        "data:image/webp;",
    ];

    /// <summary>
    /// DisableHtml turns raw HTML in user input into text. The only HtmlInline nodes in the output
    /// are the fixed span tags added by HighlightMentions.
    /// </summary>
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder()
        .DisableHtml()
        .UsePipeTables()
        .UseGridTables()
        .UseTaskLists()
        .UseAutoLinks()
        .UseEmphasisExtras(EmphasisExtraOptions.Default)
        .UseListExtras()
        .UseFootnotes()
        .UseSoftlineBreakAsHardlineBreak()
        .Build();

    public string ToHtml(string markdown) => ToHtml(markdown, sourceLines: false);

    /// <summary>
    /// Renders the document; when <paramref name="sourceLines"/> is true every block except lists
    /// carries its source line as <c>data-line</c>, so the preview can be mapped back to the editor.
    /// </summary>
    public string ToHtml(string markdown, bool sourceLines)
    {
        // Null and empty input both render to an empty string.
        if (string.IsNullOrEmpty(markdown))
        {
            return string.Empty;
        }

        var document = Markdig.Markdown.Parse(TaskMarkdown.StripAnchors(markdown), Pipeline);

        if (sourceLines)
        {
            // Lists stay unmarked; each of their items carries its own line.
            foreach (var block in document.Descendants<Block>())
            {
                if (block is ListBlock)
                {
                    continue;
                }
                // AddPropertyIfNotExist keeps any data-line a block already carries.
                block.GetAttributes().AddPropertyIfNotExist("data-line", block.Line.ToString(CultureInfo.InvariantCulture));
            }
        }

        foreach (var link in document.Descendants<LinkInline>())
        {
            SanitizeLink(link);
        }

        // Autolinks are their own inline type, not LinkInline, so they need their own pass.
        // Allowed email autolinks are left in the same window.
        foreach (var auto in document.Descendants<AutolinkInline>())
        {
            if (!IsAllowedLink(auto.Url))
            {
                auto.Url = "#";
                continue;
            }
            if (!auto.IsEmail)
            {
                MarkExternal(auto);
            }
        }

        // Runs after link sanitising and skips literals inside links, so mentions never alter a
        // URL or link text.
        HighlightMentions(document);
        return Markdig.Markdown.ToHtml(document, Pipeline);
    }

    /// <summary>
    /// Images may be data URIs of common raster types, app-relative paths (attachments) or
    /// absolute http(s) URLs; anything else is dropped. Blocked links become inert, and
    /// absolute ones open in a new window.
    /// </summary>
    private static void SanitizeLink(LinkInline link)
    {
        if (link.IsImage)
        {
            if (!IsAllowedImage(link.Url))
            {
                // A refused image keeps its alt text but has no source.
                link.Url = string.Empty;
            }
            return;
        }

        if (!IsAllowedLink(link.Url))
        {
            // A refused link keeps its text but points to "#", so it goes nowhere.
            link.Url = "#";
            return;
        }

        // Only http(s) URLs open in a new window. mailto, fragments and relative paths stay in the
        // same window.
        if (IsAbsolute(link.Url))
        {
            MarkExternal(link);
        }
    }

    private static void MarkExternal(Inline inline)
    {
        var attributes = inline.GetAttributes();
        attributes.AddPropertyIfNotExist("target", "_blank");
        attributes.AddPropertyIfNotExist("rel", "noopener noreferrer nofollow");
    }

    internal static bool IsAllowedLink(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return true; // empty hrefs stay as they are
        }

        var trimmed = Normalize(url);
        // A leading "//" is protocol-relative and may point to another host, so it does not count
        // as app-relative.
        if (trimmed.StartsWith('#') || (trimmed.StartsWith('/') && !trimmed.StartsWith("//", StringComparison.Ordinal)))
        {
            return true; // in-document fragments and app-relative paths
        }

        // Everything before the first colon is treated as the scheme. "javascript:x" yields
        // "javascript" and is refused, and "a/b:c" yields "a/b", also refused.
        var colon = trimmed.IndexOf(':', StringComparison.Ordinal);
        if (colon < 0)
        {
            // No scheme: a relative URL; protocol-relative ones are refused.
            return !trimmed.StartsWith("//", StringComparison.Ordinal);
        }

        var scheme = trimmed[..colon];
        return AllowedLinkSchemes.Contains(scheme, StringComparer.OrdinalIgnoreCase);
    }

    internal static bool IsAllowedImage(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            // Unlike links, an empty image source is refused.
            return false;
        }

        var trimmed = Normalize(url);
        if (trimmed.StartsWith('/') && !trimmed.StartsWith("//", StringComparison.Ordinal))
        {
            return true; // attachments served by the api host itself
        }
        // Data URIs are limited to the four listed raster types, so any other data: type,
        // including SVG, is dropped. The second test accepts only absolute http(s) URLs.
        return AllowedImageDataPrefixes.Any(prefix => trimmed.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            || (IsAllowedLink(trimmed) && IsAbsolute(trimmed) && !trimmed.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsAbsolute(string? url) =>
        url is not null && (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                            || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Browsers ignore tabs, newlines and leading whitespace inside scheme tokens, so a
    /// markdown author can split <c>javascript:</c> across a control character.
    /// Strip every control/whitespace codepoint before judging.
    /// </summary>
    private static string Normalize(string url)
    {
        // For example, "java\tscript:alert" becomes "javascript:alert", and its scheme is then
        // refused.
        return new string(url.Trim().Where(c => !char.IsControl(c) && !char.IsWhiteSpace(c)).ToArray());
    }
}
