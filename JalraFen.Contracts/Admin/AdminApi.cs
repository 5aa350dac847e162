using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace JalraFen.Contracts.Admin;

/// <summary>Roles recognised beyond <c>JalraFen.Identity</c>'s authorisation roles.</summary>
public static class AdminRoles
{
    /// <summary>The platform administrator — signs in to the console in <c>JalraFen.Admin</c>.</summary>
    public const string PlatformAdmin = "PlatformAdmin";
}

/// <summary>The account filters the directory offers.</summary>
public enum AdminAccountFilter
{
    /// <summary>Every account.</summary>
    All,

    /// <summary>Only blocked accounts.</summary>
    Blocked,

    /// <summary>Only accounts still awaiting email confirmation.</summary>
    Unconfirmed,
}

/// <summary>
/// The admin surface (<c>/api/admin</c>) — the self-host console an instance's own administrators use.
/// Read and act on accounts, workspaces and platform settings, never on note contents.
/// </summary>
public interface IAdminApi
{
    /// <summary>
    /// Counts and summaries for the console's landing view.
    /// </summary>
    Task<AdminOverviewDto> GetOverviewAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The query narrows the directory, for example to blocked or unconfirmed accounts.
    /// </summary>
    Task<IReadOnlyList<AdminAccountDto>> ListAccountsAsync(
        AdminAccountQuery query, CancellationToken cancellationToken = default);

    /// <summary>
    /// Acts on the account by id; note contents are never touched.
    /// </summary>
    Task BlockAccountAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Reverses a block on the account with this id.
    /// </summary>
    Task UnblockAccountAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Every workspace on the instance, for plan administration.
    /// </summary>
    Task<IReadOnlyList<AdminWorkspaceDto>> ListWorkspacesAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The plan goes to the workspace, not to an account; such a grant is free of charge, unlike a
    /// bought plan.
    /// </summary>
    Task GrantPlanAsync(
        Guid workspaceId, GrantPlanRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// The registration mode currently applied to newly created accounts.
    /// </summary>
    Task<RegistrationSettingsDto> GetRegistrationAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the settings as stored, so the console renders what was saved rather than what it
    /// sent.
    /// </summary>
    Task<RegistrationSettingsDto> SaveRegistrationAsync(
        SaveRegistrationRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// The administrators' own action log, not the tenants' activity.
    /// </summary>
    Task<IReadOnlyList<AdminLogEntryDto>> ListLogAsync(CancellationToken cancellationToken = default);
}

/// <summary>The second factor an account has set up.</summary>
public enum MfaKindDto
{
    /// <summary>No second factor.</summary>
    None,

    /// <summary>An authenticator app.</summary>
    Authenticator,

    /// <summary>A passkey.</summary>
    Passkey,
}

/// <summary>The mode applied to newly created accounts.</summary>
public enum RegistrationModeDto
{
    /// <summary>Anyone may register.</summary>
    Open,

    /// <summary>Only the allowed email domains may register.</summary>
    AllowedDomains,

    /// <summary>Only with an invitation.</summary>
    InvitationOnly,

    /// <summary>Closed to new accounts.</summary>
    Closed,
}
