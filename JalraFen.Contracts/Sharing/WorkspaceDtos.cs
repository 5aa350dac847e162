using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace JalraFen.Contracts.Sharing;

/// <summary>
/// Owner is the role that can run owner-only commands such as RemoveMemberAsync.
/// </summary>
public enum WorkspaceRoleDto
{
    /// <summary>
    /// A regular workspace member.
    /// </summary>
    Member,
    /// <summary>
    /// The creator of an organization through CreateTeamAsync.
    /// </summary>
    Owner,
}

/// <summary>
/// Invitation, removal and leaving are deliberately three separate commands rather than
/// one "edit members" surface: each one has a distinct server-side check, an active
/// workspace to drop, and a way to go wrong the others do not have.
/// </summary>
public interface IWorkspacesApi
{
    /// <summary>Personal + organization — what the workspace picker offers.</summary>
    Task<IReadOnlyList<WorkspaceSummaryDto>> ListMineAsync(CancellationToken cancellationToken = default);

    /// <summary>The active workspace with its members — the owner/member check the Members
    /// dialog would otherwise have to guess from who appears in the picker.</summary>
    Task<WorkspaceDto> GetCurrentAsync(CancellationToken cancellationToken = default);

    /// <summary>A new organization the caller owns.</summary>
    Task<WorkspaceSummaryDto> CreateTeamAsync(CreateWorkspaceRequest request, CancellationToken cancellationToken = default);

    /// <summary>Switches the active workspace.</summary>
    Task SwitchAsync(Guid workspaceId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Invites someone into the active workspace; acceptance happens later through the token.
    /// </summary>
    Task<InvitationDto> InviteAsync(InviteRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Withdraws a pending invitation; it is the server that checks this like RemoveMemberAsync.
    /// </summary>
    Task RevokeInvitationAsync(Guid invitationId, CancellationToken cancellationToken = default);

    /// <summary>Owner-only — the server's own check (like <see cref="RevokeInvitationAsync"/>),
    /// on top of what the UI already hides from non-owners.</summary>
    Task RemoveMemberAsync(Guid userId, CancellationToken cancellationToken = default);

    /// <summary>
    /// The caller leaves the active workspace, which then has to be dropped as active.
    /// </summary>
    Task LeaveAsync(CancellationToken cancellationToken = default);

    /// <summary>The deep-link confirmation step — the token only travels by URL, never a list.</summary>
    Task<AcceptInvitationResult> AcceptInvitationAsync(string token, CancellationToken cancellationToken = default);
}
