/*
 * Forwards each upload to the wrapped attachments API and, once the remote call returns, keeps the
 * uploaded bytes in the local cache under the attachment id the server assigned.
 */
using JalraFen.Contracts.Notes;

namespace JalraFen.Desktop.Core.Offline;

/// <summary>Décorateur des pièces jointes : l'envoi amont est mis en cache pour l'offline.</summary>
public sealed class OfflineAttachmentsApi(IAttachmentsApi remote, AttachmentCache cache) : IAttachmentsApi
{
    private readonly IAttachmentsApi _remote = remote;
    private readonly AttachmentCache _cache = cache;

    public async Task<AttachmentDto> UploadAsync(Guid noteId, string fileName, byte[] content, CancellationToken cancellationToken = default)
    {
        var dto = await _remote.UploadAsync(noteId, fileName, content, cancellationToken);
        // Runs only after the upload succeeds, so a failed remote call leaves nothing cached.
        _cache.Remember(dto.Id, content);
        return dto;
    }
}
