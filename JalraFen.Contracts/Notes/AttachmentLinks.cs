namespace JalraFen.Contracts.Notes;

/// <summary>Shared handling of the in-body reference form for embedded images: /api/attachments/{guid}. Used by the server to render inline content, by the client to resolve the URL against its base, and by the MCP server to embed images in replies.</summary>
public static class AttachmentLinks
{
    public const string Prefix = "/api/attachments/";

    public static string Url(Guid id) => $"{Prefix}{id:D}";

    /// <summary>Extracts the attachment guid from a url in either form (root or fully qualified), ignoring any query or fragment.</summary>
    public static Guid? TryParse(string? url)
    {
        if (url is null)
            return null;

        // Matches the prefix anywhere, so both root-relative and fully qualified URLs resolve to
        // the same guid.
        var at = url.IndexOf(Prefix, StringComparison.OrdinalIgnoreCase);
        if (at < 0)
            return null;

        var tail = url[(at + Prefix.Length)..];
        var end = tail.IndexOfAny(['?', '#', '/', ')']);
        // Stops at '?', '#', '/' or ')', so a link inside Markdown "(…)" or carrying a query still
        // parses; an invalid guid yields null.
        return Guid.TryParse(end < 0 ? tail : tail[..end], out var id) ? id : null;
    }

    /// <summary>Identifies the image type from magic bytes; only the formats that can be embedded inline.</summary>
    public static string? DetectImageType(ReadOnlySpan<byte> content)
    {
        if (content.StartsWith<byte>([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]))
            return "image/png";

        if (content.StartsWith<byte>([0xFF, 0xD8, 0xFF]))
            return "image/jpeg";

        if (content.StartsWith("GIF87a"u8) || content.StartsWith("GIF89a"u8))
            return "image/gif";

        // WebP needs twelve bytes: "RIFF", a four-byte size, then "WEBP" at offset 8.
        if (content.Length >= 12 && content.StartsWith("RIFF"u8) && content.Slice(8, 4).SequenceEqual("WEBP"u8))
            return "image/webp";

        return null;
    }

    /// <summary>Rewrites root-relative attachment links in a body to be absolute, so it embeds wherever it travels; external URLs are left untouched.</summary>
    public static string ToAbsolute(string markdown, Uri baseUrl)
    {
        ArgumentNullException.ThrowIfNull(markdown);
        ArgumentNullException.ThrowIfNull(baseUrl);

        var baseFull = baseUrl.AbsoluteUri.TrimEnd('/');
        // Only links opened by "](" directly followed by the prefix change, so already absolute
        // links are left alone.
        return markdown.Replace("](" + Prefix, $"]({baseFull}{Prefix}", StringComparison.Ordinal);
    }

    /// <summary>Builds the inline snippet, using the file name as the alt text (brackets are not allowed inside).</summary>
    public static string Markdown(Guid id, string fileName)
    {
        var alt = Path.GetFileNameWithoutExtension(fileName).Replace('[', '(').Replace(']', ')').Replace('\n', ' ').Replace('\r', ' ').Trim();
        // A name that reduces to nothing falls back to "image" so the alt text is never empty.
        return $"![{(alt.Length == 0 ? "image" : alt)}]({Url(id)})";
    }
}
