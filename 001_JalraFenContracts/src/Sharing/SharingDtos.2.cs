using System;
using System.Collections.Generic;

namespace JalraFen.Contracts.Sharing;

/// <summary>Level of access a note share grants (mirrors the Server's <c>NoteRole</c>).</summary>
public enum ShareLevelDto
{
    /// <summary>
    /// Members take implicit values 0, 1 and 2 in this order, so default(ShareLevelDto) is Read.
    /// Reordering or inserting members shifts these values, and any client that sends or stores the
    /// level as a number would then disagree with the server's NoteRole.
    /// </summary>
    Read,
    Write,
    Admin,
}

/// <summary>Role within a workspace (mirrors the Server's <c>WorkspaceRoleDto</c>).</summary>
public enum WorkspaceRoleDto
{
    /// <summary>
    /// Member is 0 and therefore the default for an unset WorkspaceRoleDto, so a MyRole left
    /// unassigned reads as Member rather than Admin.
    /// </summary>
    Member,
    /// <summary>
    /// Admin takes the value 1. New roles should be appended after it so existing numeric values
    /// stay aligned with the server's roles.
    /// </summary>
    Admin,
}

/// <summary>A workspace member (shape mirrors <c>WorkspaceMemberDto</c>).</summary>
public sealed record MemberDto(Guid UserId, string Email, WorkspaceRoleDto Role);

/// <summary>A pending (unaccepted) workspace invitation (shape mirrors <c>WorkspaceInvitationDto</c>).</summary>
public sealed record InvitationDto(Guid Id, string Email, string Token);

/// <summary>A workspace and its roster (group shape mirrors <c>WorkspaceResponse</c>).</summary>
public sealed record WorkspaceDto(
    Guid Id,
    string Name,
    bool IsPersonal,
    WorkspaceRoleDto MyRole,
    IReadOnlyList<MemberDto> Members,
    IReadOnlyList<InvitationDto> PendingInvitations);

/// <summary>Body for <c>POST /workspaces</c>.</summary>
public sealed record CreateWorkspaceRequest(string Name);

/// <summary>Body for <c>POST /workspaces/{id}/invitations</c>.</summary>
public sealed record InviteRequest(string Email);

/// <summary>Body for <c>POST /invitations/accept</c>.</summary>
public sealed record AcceptInvitationRequest(string Token);

/// <summary>Invitation-acceptance result, so clients can switch to the joined workspace.</summary>
public sealed record AcceptInvitationResult(Guid WorkspaceId, string WorkspaceName);

/// <summary>A note share with resolved recipient identity (mirrors <c>NoteShareDto</c>).</summary>
public sealed record ShareDto(Guid RecipientId, string RecipientEmail, ShareLevelDto Level);

/// <summary>Body for <c>PUT /notes/{noteId}/shares</c>.</summary>
public sealed record ShareRequest(Guid RecipientId, ShareLevelDto Level);

/// <summary>A note comment with resolved author identity (mirrors the Server's <c>CommentDto</c>).</summary>
public sealed record CommentDto(Guid Id, Guid AuthorId, string AuthorEmail, string Text, DateTimeOffset CreatedAt, bool IsMine);

/// <summary>Body for <c>POST /notes/{noteId}/comments</c>.</summary>
public sealed record AddCommentRequest(string Text);
