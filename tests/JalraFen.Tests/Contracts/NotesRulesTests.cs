/*
 * Tests the note helpers: section checks against a template, heading lists, excerpts and
 * attachment links. Under Tâches, Template holds only an empty checkbox and a bullet with its own
 * text. The FindMissing rows expect neither of these, when copied into a note, to fill the
 * section.
 */
using JalraFen.Contracts.Notes;

namespace JalraFen.Tests.Contracts;

public class NotesRulesTests
{
    private const string Template = "# Résumé\n\n# Tâches\n- [ ] \n* Relancer le client\n";
    private const string Id = "3f2504e0-4f89-11d3-9a0c-0305e82c3301";

    /// <summary>
    /// The section name is matched ignoring case, surrounding spaces, heading level and closing
    /// hashes. In row 3, an empty checkbox plus a copy of the template bullet leaves the section
    /// missing. In row 4, a heading inside a code fence does not count.
    /// </summary>
    [Theory]
    [InlineData("# Tâches\n- [ ] Appeler la banque", false)]
    [InlineData("## TÂCHES ##\n1. fait", false)]
    [InlineData("# Tâches\n- [ ] \n- Relancer le client :\n# Autre\nTexte", true)]
    [InlineData("```\n# Tâches\n```\nTexte", true)]
    public void FindMissing_NeedsMeaningfulTextUnderTheHeading(string note, bool missing)
    {
        // Only one section is asked for, so a count of 1 means it is missing.
        Assert.Equal(missing, TemplateSections.FindMissing(note, Template, [" tâches "]).Count == 1);
    }

    [Fact]
    public void FindMissing_AnySectionTextFillsASectionTheTemplateLacks()
    {
        // A quote line fills Suivi. A line of only table punctuation leaves Risques missing.
        Assert.Equal(["Risques"], TemplateSections.FindMissing("# Suivi\n> ok\n# Risques\n| - |", Template, ["Suivi", "Risques"]));
    }

    [Fact]
    public void Headings_ListsValidAtxHeadingsOnce()
    {
        // The expected output shows that "#B" (no space) and seven hashes are not headings, that
        // the repeated A is listed once, that D loses its closing hashes, and that CRLF lines are
        // read like LF lines.
        Assert.Equal(["A", "D"], TemplateSections.Headings("# A\r\n#B\n## A\n####### C\n### D ###\n"));
    }

    /// <summary>
    /// Emphasis, list, checkbox and quote markers and ^t- anchors are removed, and the words are
    /// joined by single spaces. A fenced Mermaid block is dropped whole, whatever the case of its
    /// info string.
    /// </summary>
    [Theory]
    [InlineData("# Titre\n\n**gras** _x_\n- [ ] tâche ^t-0123abcd\n> cité", "Titre gras x tâche cité")]
    [InlineData("avant\n```Mermaid\ngraph TD\nA-->B\n```\naprès", "avant après")]
    public void Excerpt_StripsMarkupAnchorsAndDiagrams(string markdown, string expected)
    {
        Assert.Equal(expected, NoteExcerpt.From(markdown));
    }

    [Fact]
    public void Excerpt_IsCappedAtLength()
    {
        // The expected value is the first NoteExcerpt.Length letters with nothing added, so the
        // cut falls within the 200-letter run.
        Assert.Equal(new string('a', NoteExcerpt.Length), NoteExcerpt.From(new string('a', 200) + " fin"));
    }

    /// <summary>
    /// The prefix is found case-insensitively inside a full URL with host, query and fragment. A
    /// non-GUID after the prefix, or a different path, gives null.
    /// </summary>
    [Theory]
    [InlineData("https://h/API/Attachments/" + Id + "?v=1#f", true)]
    [InlineData("/api/attachments/pas-un-guid", false)]
    [InlineData("/api/files/" + Id, false)]
    public void TryParse_FindsTheGuidAfterThePrefix(string url, bool found)
    {
        Assert.Equal(found ? Guid.Parse(Id) : null, AttachmentLinks.TryParse(url));
    }

    /// <summary>
    /// The third row is the first four bytes of the second, and is expected to give null.
    /// </summary>
    [Theory]
    [InlineData("89504E470D0A1A0A00", "image/png")]
    [InlineData("524946460000000057454250", "image/webp")]
    [InlineData("52494646", null)]
    public void DetectImageType_ReadsMagicBytes(string hex, string? expected)
    {
        Assert.Equal(expected, AttachmentLinks.DetectImageType(Convert.FromHexString(hex)));
    }

    [Fact]
    public void ToAbsolute_RewritesOnlyRootRelativeLinks()
    {
        // Only the root-relative link is joined under the base's /app/ path. The absolute URL is
        // left as it is.
        var markdown = "![a](/api/attachments/x) [b](https://o/api/attachments/y)";

        Assert.Equal(
            "![a](https://srv/app/api/attachments/x) [b](https://o/api/attachments/y)",
            AttachmentLinks.ToAbsolute(markdown, new Uri("https://srv/app/")));
    }

    /// <summary>
    /// Brackets in the file name become parentheses and the extension is dropped. A name that is
    /// only an extension falls back to "image".
    /// </summary>
    [Theory]
    [InlineData("photo [1].png", "![photo (1)](/api/attachments/" + Id + ")")]
    [InlineData(".png", "![image](/api/attachments/" + Id + ")")]
    public void Markdown_UsesASafeAltText(string fileName, string expected)
    {
        Assert.Equal(expected, AttachmentLinks.Markdown(Guid.Parse(Id), fileName));
    }
}
