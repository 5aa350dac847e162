using System;
using System.Threading;
using System.Threading.Tasks;

namespace JalraFen.Contracts.Notes;

/// <summary>
/// Attachments are uploaded one file at a time against an existing note.
/// </summary>
public interface IAttachmentsApi
{
    /// <summary>Stores the bytes in blob storage and registers an attachment. Bytes (not a
    /// Blazor InputFile/IBrowserFile) so MAUI can send the same request.</summary>
    Task<AttachmentDto> UploadAsync(Guid noteId, string fileName, byte[] content, CancellationToken cancellationToken = default);
}
