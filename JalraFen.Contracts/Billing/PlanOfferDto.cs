namespace JalraFen.Contracts.Billing;

/// <summary>
/// A purchasable plan tier offer with its commercial terms.
/// </summary>
public sealed record PlanOfferDto(
    PlanTierDto Tier,
    int AiActionsPerSeat,
    long StorageBytesPerSeat,
    int? MaxMembers,
    int MinSeats,
    long MonthlyPriceCents,
    long YearlyPriceCents,
    bool Integrations,
    bool TeamSmtp,
    bool AdvancedAiModel);
