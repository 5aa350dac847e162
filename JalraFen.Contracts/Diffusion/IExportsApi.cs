using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace JalraFen.Contracts.Diffusion;

/// <summary>Exports a note's Markdown as a file — the same on web and mobile, via a
/// native save dialog rather than a Blazor-only JavaScript download.</summary>
public interface IExportsApi
{
    /// <summary>
    /// Returns the Markdown as a DTO rather than triggering a download, so each client saves it
    /// through its own native dialog.
    /// </summary>
    Task<MarkdownFileDto> GetMarkdownAsync(Guid noteId, CancellationToken cancellationToken = default);

    /// <summary>Exports the Markdown, its attachments and any <c>voice.webm</c> recording —
    /// the same ZIP archive on web and mobile.</summary>
    Task<NoteArchiveDto> GetArchiveAsync(Guid noteId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Lists the instance-wide connector settings, one per connector kind rather than one per user.
    /// </summary>
    Task<IReadOnlyList<ConnectionDto>> ListConnectionsAsync(CancellationToken cancellationToken = default);

    /// <summary>Saves a single instance-wide setting for a connector — not per user.</summary>
    Task<ConnectionDto> SaveConnectionAsync(ConnectorKindDto kind, SaveConnectionRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes the instance-wide setting for this connector kind, so it is gone for every user.
    /// </summary>
    Task DeleteConnectionAsync(ConnectorKindDto kind, CancellationToken cancellationToken = default);

    /// <summary>
    /// Checks the saved setting for this connector kind; the result is returned as a DTO rather
    /// than thrown.
    /// </summary>
    Task<ConnectionTestDto> TestConnectionAsync(ConnectorKindDto kind, CancellationToken cancellationToken = default);

    /// <summary>Exports the note to Nextcloud (Markdown + attachments). The API server
    /// performs the WebDAV upload itself, so the browser never needs to reach Nextcloud.</summary>
    Task<ExportResultDto> ExportToNextcloudAsync(Guid noteId, NextcloudExportRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// BookStack books, listed so the client can pick an export target.
    /// </summary>
    Task<IReadOnlyList<BookDto>> ListBooksAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Chapters of one book, addressed by BookStack's integer id rather than a Guid.
    /// </summary>
    Task<IReadOnlyList<ChapterDto>> ListChaptersAsync(int bookId, CancellationToken cancellationToken = default);

    /// <summary>Exports to BookStack (HTML + images).</summary>
    Task<ExportResultDto> ExportToBookStackAsync(Guid noteId, BookStackExportRequest request, CancellationToken cancellationToken = default);
}
