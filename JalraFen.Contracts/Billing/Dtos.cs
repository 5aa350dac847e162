/*
 * Immutable billing records: plan status with usage, offers and invoices, checkout requests and
 * replies, payment results and seat changes.
 */
namespace JalraFen.Contracts.Billing;

/// <summary>
/// Bundles the whole plan state into one reply; PendingSeats and CurrentPeriodEnd are nullable, so
/// either may be absent.
/// </summary>
public sealed record PlanStatusDto(
    PlanTierDto Tier,
    PlanSourceDto Source,
    BillingPeriodDto Period,
    int Seats,
    int? PendingSeats,
    bool PastDue,
    bool CancelAtPeriodEnd,
    DateTimeOffset? CurrentPeriodEnd,
    bool IsPersonalWorkspace,
    bool CanManage,
    bool PaymentsEnabled,
    PlanUsageDto Usage,
    IReadOnlyList<PlanOfferDto> Offers,
    IReadOnlyList<InvoiceSummaryDto> Invoices);

/// <summary>Request to subscribe the workspace to a plan.</summary>
public sealed record CheckoutRequest(PlanTierDto Tier, BillingPeriodDto Period, int Seats);

/// <summary>What the client needs to pay.</summary>
public sealed record CheckoutDto(Guid PaymentId, Uri? RedirectUrl, long AmountTtcCents);

/// <summary>
/// Message is nullable, so a result can carry only the payment id and its state.
/// </summary>
public sealed record PaymentResultDto(Guid PaymentId, PaymentStateDto State, string? Message);

public sealed record ChangeSeatsRequest(int Seats);
