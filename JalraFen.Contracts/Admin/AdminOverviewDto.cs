namespace JalraFen.Contracts.Admin;

/// <summary>
/// Platform-admin dashboard overview: a few whole-platform KPI counters
/// (GET /api/admin/overview). The admin console computes no counter itself - same principle as billing
/// revenue.
/// </summary>
public sealed record AdminOverviewDto(
    int Accounts,
    int ActiveLast30Days,
    int WithMfa,
    int Workspaces,
    int Blocked,
    int Unconfirmed);
