namespace JalraFen.Contracts.Sharing;

public sealed record WorkspaceSummaryDto(
    Guid Id, string Name, bool IsPersonal, bool IsActive, WorkspaceRoleDto Role);

public sealed record MemberDto(Guid UserId, string Email, WorkspaceRoleDto Role, bool IsMe);

/// <summary>
/// Link is nullable and may be absent.
/// </summary>
public sealed record InvitationDto(
    Guid Id, string Email, DateTimeOffset ExpiresAt, string? Link, bool EmailSent);
