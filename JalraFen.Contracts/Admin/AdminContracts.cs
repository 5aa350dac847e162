/*
 * Immutable request and response records for admin account queries, workspaces, plan grants,
 * registration settings and the admin log, with no behaviour of their own.
 */
namespace JalraFen.Contracts.Admin;

/// <summary>
/// Both parameters have defaults, so an empty query means no search text and the All filter.
/// </summary>
public sealed record AdminAccountQuery(
    string? Search = null,
    AdminAccountFilter Filter = AdminAccountFilter.All);

/// <summary>
/// The plan fields come last with defaults, so callers may omit them and get "Free" with one seat.
/// </summary>
public sealed record AdminWorkspaceDto(
    Guid Id,
    string Name,
    bool IsPersonal,
    int Members,
    string OwnerEmail,
    DateTimeOffset CreatedAt,
    string Plan = "Free",
    int Seats = 1,
    string? PlanSource = null,
    DateTimeOffset? PlanUntil = null);

public sealed record GrantPlanRequest(string Plan, int Seats, DateTimeOffset? Until);

public sealed record RegistrationSettingsDto(
    RegistrationModeDto Mode,
    IReadOnlyList<string> AllowedDomains,
    int? MaxAccounts,
    int CurrentAccounts);

/// <summary>
/// Holds the same fields as RegistrationSettingsDto except CurrentAccounts.
/// </summary>
public sealed record SaveRegistrationRequest(
    RegistrationModeDto Mode,
    IReadOnlyList<string> AllowedDomains,
    int? MaxAccounts);

public sealed record AdminLogEntryDto(
    DateTimeOffset OccurredAt,
    string AdminEmail,
    string Action,
    string Target);
