using System;

namespace JalraFen.Contracts.Auditing;

/// <summary>A user referenced by the activity log, for name resolution.</summary>
/// <param name="UserId">The user's identifier.</param>
/// <param name="Email">The user's current login email.</param>
public sealed record ActivityMemberDto(Guid UserId, string Email);
