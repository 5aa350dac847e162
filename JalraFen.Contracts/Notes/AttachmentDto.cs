namespace JalraFen.Contracts.Notes;

/// <summary>An image embedded in a note. Fetch the bytes from the Url with the session cookie; Markdown is the image snippet to inline into the body.</summary>
public sealed record AttachmentDto(Guid Id, string FileName, string ContentType, int Size, string Url, string Markdown);
