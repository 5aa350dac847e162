// Part of the CoreWebView2 stand-in: the "renderer" behind PrintToPdfAsync. It lays out the page's
// print-view text as a plain PDF (Letter pages, WebView2's default 1 cm margins, Helvetica in
// WinAnsi encoding), so the file opens in any viewer and its text can be read back.
using System.Text;

namespace Microsoft.Web.WebView2.Core;

internal static class TextPdf
{
    private const int Width = 612, Height = 792, Margin = 28, FontSize = 10, Leading = 13, Columns = 105;

    public static byte[] Write(PrintedPage page, bool headerAndFooter)
    {
        var lines = Wrap(page.Text);
        var perPage = (Height - 2 * Margin) / Leading - (headerAndFooter ? 4 : 0);
        var pages = lines.Chunk(perPage).ToList();
        if (pages.Count == 0)
            pages.Add([]);

        // Objects: 1 catalog, 2 page tree, 3 font, 4 info, then a page and its content per page.
        var objects = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            $"<< /Type /Pages /Count {pages.Count} /Kids [{string.Join(' ', pages.Select((_, i) => $"{5 + 2 * i} 0 R"))}] >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
            $"<< /Title ({Escape(page.Title)}) /Producer (WebView2 stand-in) /CreationDate (D:{DateTime.UtcNow:yyyyMMddHHmmss}Z) >>",
        };
        var date = DateTime.Now.ToString("g");
        for (var i = 0; i < pages.Count; i++)
        {
            var content = new StringBuilder($"BT /F1 {FontSize} Tf {Leading} TL {Margin} {Height - Margin - FontSize} Td\n");
            if (headerAndFooter)
                content.Append($"({Escape($"{date}   {page.Title}")}) Tj T* T*\n");
            foreach (var line in pages[i])
                content.Append($"({Escape(line)}) Tj T*\n");
            content.Append("ET\n");
            if (headerAndFooter)
                content.Append($"BT /F1 {FontSize} Tf {Margin} {Margin} Td ({Escape($"{page.Uri}   {i + 1}/{pages.Count}")}) Tj ET\n");
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {Width} {Height}] /Resources << /Font << /F1 3 0 R >> >> /Contents {6 + 2 * i} 0 R >>");
            objects.Add($"<< /Length {content.Length} >>\nstream\n{content}endstream");
        }

        // Every character is a WinAnsi byte by now, so Latin-1 writes each as that byte.
        var pdf = new StringBuilder("%PDF-1.4\n%\u00e2\u00e3\u00cf\u00d3\n");
        var offsets = new List<int>();
        for (var n = 0; n < objects.Count; n++)
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{n + 1} 0 obj\n{objects[n]}\nendobj\n");
        }
        var xref = pdf.Length;
        pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets)
            pdf.Append($"{offset:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R /Info 4 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.Latin1.GetBytes(pdf.ToString());
    }

    /// <summary>Cuts the text into lines of at most <see cref="Columns"/> characters, at spaces where possible.</summary>
    private static List<string> Wrap(string text)
    {
        var lines = new List<string>();
        foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.Replace("\t", "    ").TrimEnd();
            while (line.Length > Columns)
            {
                var cut = line.LastIndexOf(' ', Columns);
                if (cut <= 0)
                    cut = Columns;
                lines.Add(line[..cut]);
                line = line[cut..].TrimStart();
            }
            lines.Add(line);
        }
        return lines;
    }

    /// <summary>A PDF string body: WinAnsi characters, with the delimiters escaped.</summary>
    private static string Escape(string text)
    {
        var result = new StringBuilder(text.Length);
        foreach (var c in text)
        {
            var b = c switch
            {
                '\u20ac' => '\u0080', '\u2026' => '\u0085', '\u2018' => '\u0091', '\u2019' => '\u0092',
                '\u201c' => '\u0093', '\u201d' => '\u0094', '\u2022' => '\u0095', '\u2013' => '\u0096',
                '\u2014' => '\u0097', '\u0153' => '\u009c', '\u0152' => '\u008c',
                '\u00a0' or '\u202f' or '\u2009' => ' ',
                < ' ' => ' ',
                > '\u00ff' => '?',
                _ => c,
            };
            if (b is '(' or ')' or '\\')
                result.Append('\\');
            result.Append(b);
        }
        return result.ToString();
    }
}
