/*
 * Immutable records for connection settings, connection-test outcomes, book and chapter listings,
 * export requests and results, and exported note files, with value-based equality.
 */
namespace JalraFen.Contracts.Diffusion;

public sealed record SaveConnectionRequest(string BaseUrl, string Login, string Secret, string DefaultPath);
public sealed record ConnectionTestDto(bool Success, string Message);

public sealed record BookDto(int Id, string Name);
public sealed record ChapterDto(int Id, string Name);

/// <summary>
/// Callers may omit the last two arguments, in which case Format is NoteFileFormatDto.Markdown and
/// Content is null.
/// </summary>
public sealed record NextcloudExportRequest(string Folder, NoteFileFormatDto Format = NoteFileFormatDto.Markdown, byte[]? Content = null);
public sealed record BookStackExportRequest(int BookId, int? ChapterId);
public sealed record ExportResultDto(string Location, bool Updated);

public sealed record MarkdownFileDto(string FileName, string Content);
public sealed record NoteArchiveDto(string FileName, byte[] Content);
