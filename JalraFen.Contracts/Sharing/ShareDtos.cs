using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using JalraFen.Contracts.Notes;

namespace JalraFen.Contracts.Sharing;

/// <summary>
/// Ordered from least to most access: Read, then Comment, then Edit.
/// </summary>
public enum ShareLevelDto
{
    /// <summary>
    /// View only.
    /// </summary>
    Read,
    /// <summary>
    /// View and add comments.
    /// </summary>
    Comment,
    /// <summary>
    /// Full editing.
    /// </summary>
    Edit,
}

public interface ISharingApi
{
    /// <summary>What the current user can do with a note — decides whether the editor's
    /// Collaboration block is shown at all, without listing the shares with addresses.</summary>
    Task<NoteAccessDto> GetAccessAsync(Guid noteId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Lists the note's shares, with recipients.
    /// </summary>
    Task<IReadOnlyList<ShareDto>> ListSharesAsync(Guid noteId, CancellationToken cancellationToken = default);

    /// <summary>Takes an EMAIL (member or not) — a client never sees another user's id.</summary>
    Task<ShareDto> ShareAsync(Guid noteId, ShareRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the recipient id the share listing returned, not an email.
    /// </summary>
    Task UnshareAsync(Guid noteId, Guid recipientId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Lists the note's comments.
    /// </summary>
    Task<IReadOnlyList<CommentDto>> ListCommentsAsync(Guid noteId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Adds a comment to the note and returns it.
    /// </summary>
    Task<CommentDto> AddCommentAsync(Guid noteId, AddCommentRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Addressed by both the note id and the comment id.
    /// </summary>
    Task DeleteCommentAsync(Guid noteId, Guid commentId, CancellationToken cancellationToken = default);
}
