/*
 * Unit tests for MarkdownRenderer.ToHtml on one shared renderer: which link targets keep their
 * href and which become href="#", which image sources survive, where mentions are wrapped and raw
 * HTML escaped, and how task items and source-line attributes come out.
 */
using JalraFen.UI.Markdown;

namespace JalraFen.Tests.UI;

public class MarkdownRendererTests
{
    private readonly MarkdownRenderer renderer = new();

    [Fact]
    public void Links_are_kept_opened_apart_or_made_inert()
    {
        // Links a, b and e get href="#": the javascript scheme in either letter case, and the
        // protocol-relative one. The absolute https link gets target and rel; the site path keeps
        // a plain anchor.
        var html = renderer.ToHtml("[a](javascript:alert(1)) [b](//evil.example) [c](https://ok.example) [d](/notes/1) [e](JavaScript:x)");

        Assert.DoesNotContain("javascript", html);
        Assert.DoesNotContain("evil.example", html);
        Assert.Contains("<a href=\"https://ok.example\" target=\"_blank\" rel=\"noopener noreferrer nofollow\">c</a>", html);
        Assert.Contains("<a href=\"/notes/1\">d</a>", html);
        Assert.Equal(3, html.Split("href=\"#\"").Length - 1);
    }

    [Fact]
    public void Only_attachments_http_and_raster_data_images_keep_their_source()
    {
        // The svg data image and the bare relative file name both lose their source.
        var html = renderer.ToHtml("![a](/api/attachments/1) ![b](https://img.example/b.png) ![c](data:image/png;base64,AA) ![d](data:image/svg+xml;base64,AA) ![e](e.png)");

        Assert.Contains("src=\"/api/attachments/1\"", html);
        Assert.Contains("src=\"https://img.example/b.png\"", html);
        Assert.Contains("src=\"data:image/png;base64,AA\"", html);
        Assert.DoesNotContain("svg", html);
        Assert.DoesNotContain("e.png", html);
    }

    [Fact]
    public void Mentions_are_marked_outside_emails_and_links_and_raw_html_is_escaped()
    {
        // @ana is wrapped with the period left outside; the @ in the email address and the one in
        // the link text are not wrapped.
        var html = renderer.ToHtml("Hi @ana. mail bob@x.example, see [@carl](/c) <script>");

        Assert.Contains("<span class=\"an-mention\">@ana</span>.", html);
        Assert.DoesNotContain("an-mention\">@x", html);
        Assert.DoesNotContain("an-mention\">@carl", html);
        Assert.Contains("&lt;script&gt;", html);
    }

    [Fact]
    public void Task_items_become_disabled_checkboxes_and_blocks_carry_their_source_line()
    {
        // With sourceLines, blocks carry their zero-based source line (heading 0, second list item
        // 3) but the ul gets none; the ^t- marker is dropped.
        var html = renderer.ToHtml("# T\n\n- [x] done ^t-1a2b3c4d\n- [ ] open", sourceLines: true);

        Assert.Contains("<h1 data-line=\"0\"", html);
        Assert.Contains("<input disabled=\"disabled\" type=\"checkbox\" checked=\"checked\" />", html);
        Assert.DoesNotContain("^t-", html);
        Assert.Contains("data-line=\"3\"", html);
        Assert.DoesNotContain("<ul data-line", html);
        // Without sourceLines no data-line appears.
        Assert.DoesNotContain("data-line", renderer.ToHtml("# T"));
    }
}
