/*
 * Immutable record pairing a user id, tenant id and email address.
 */
namespace JalraFen.Desktop.Core.Auth;

public sealed record DesktopSession(Guid UserId, Guid TenantId, string Email);
