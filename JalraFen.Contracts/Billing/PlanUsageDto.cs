namespace JalraFen.Contracts.Billing;

/// <summary>
/// Usage of a workspace's entitlement caps.
/// </summary>
public sealed record PlanUsageDto(
    int AiActionsUsed,
    int AiActionsLimit,
    bool OwnAiProvider,
    long StorageUsedBytes,
    long StorageLimitBytes,
    int Members,
    int MembersLimit);
