using System;
using System.Collections.Generic;

namespace JalraFen.Contracts.Sharing;

public sealed record WorkspaceSummaryDto(
    Guid Id, string Name, bool IsPersonal, bool IsActive, WorkspaceRoleDto Role);

public sealed record MemberDto(Guid UserId, string Email, WorkspaceRoleDto Role, bool IsMe);

/// <summary>
/// Link is nullable and may be absent.
/// </summary>
public sealed record InvitationDto(
    Guid Id, string Email, DateTimeOffset ExpiresAt, string? Link, bool EmailSent);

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
