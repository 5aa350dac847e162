using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace JalraFen.Contracts.Account;

/// <summary>Profile of the signed-in account, shown in the user menu.</summary>
public sealed record UserProfileDto(Guid Id, string Email, string TenantName, bool TwoFactorEnabled);

/// <summary>One entry of the signed-in account's own activity timeline.</summary>
public sealed record ActivityDto(string Action, string Target, DateTimeOffset OccurredAt);

/// <summary>A desktop device connected to the account.</summary>
public sealed record DeviceDto(
    string Id, string Name, DateTimeOffset? ConnectedAt, DateTimeOffset? LastUsedAt);

/// <summary>A machine-readable export of the account's data, for download.</summary>
public sealed record AccountExportDto(string FileName, string ContentBase64);

/// <summary>Irreversible deletion: the password is re-checked and the exact account email typed.</summary>
public sealed record DeleteAccountRequest(string Email, string Password);

/// <summary>The account surface (<c>/api/account</c>); the client derives from the server's interface.</summary>
public interface IAccountApi
{
    /// <summary>
    /// The profile of the account the request is signed in as; no id is passed, so one account can
    /// never read another's.
    /// </summary>
    Task<UserProfileDto> GetProfileAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Only the caller's own activity, unlike the tenant-wide activity surface.
    /// </summary>
    Task<IReadOnlyList<ActivityDto>> GetRecentActivityAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// The account's data surface (<c>/api/account/…</c>) — devices, data export and closure. Separate from
/// <see cref="IAccountApi"/> (profile and recent activity) so each consumer depends on only what it uses.
/// </summary>
public interface IAccountDataApi
{
    /// <summary>
    /// Lists the desktop devices connected to the signed-in account.
    /// </summary>
    Task<IReadOnlyList<DeviceDto>> ListDevicesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The id is a string, matching DeviceDto.Id, not a Guid.
    /// </summary>
    Task RevokeDeviceAsync(string id, CancellationToken cancellationToken = default);

    /// <summary>
    /// The file arrives as base64 text in ContentBase64, so the client decodes it before saving
    /// under FileName.
    /// </summary>
    Task<AccountExportDto> ExportAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Irreversible; the request carries the password and the typed email for re-checking.
    /// </summary>
    Task DeleteAsync(DeleteAccountRequest request, CancellationToken cancellationToken = default);
}
