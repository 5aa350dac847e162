namespace JalraFen.Contracts.Admin;

/// <summary>
/// One account in the platform-admin directory (GET /api/admin/accounts): who registered, when they
/// last signed in, how many workspaces they own and what protects them. There is deliberately no
/// "online" flag and no per-account note count - neither the server nor any client tracks presence,
/// and counting a user's notes here would be an N+1.
/// </summary>
public sealed record AdminAccountDto(
    Guid Id,
    string Email,
    DateTimeOffset CreatedAt,
    DateTimeOffset? LastSignInAt,
    int Workspaces,
    MfaKindDto Mfa,
    bool EmailConfirmed,
    bool IsBlocked,
    bool IsAdmin);
