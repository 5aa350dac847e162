using System.Threading;
using System.Threading.Tasks;

namespace JalraFen.Contracts.Billing;

/// <summary>The billing period of a paid plan.</summary>
public enum BillingPeriodDto
{
    /// <summary>Billed every month.</summary>
    Monthly,

    /// <summary>Billed every year.</summary>
    Yearly,
}

/// <summary>The plan surface (<c>/api/billing</c>); the client derives from the server's interface.</summary>
public interface IBillingApi
{
    /// <summary>The workspace's own plan; <see cref="PlanTierDto.Free"/> when none applies.</summary>
    Task<PlanStatusDto> GetAsync(CancellationToken cancellationToken = default);

    /// <summary>Starts a checkout. Requires workspace administration.</summary>
    Task<CheckoutDto> CheckoutAsync(CheckoutRequest request, CancellationToken cancellationToken = default);

    /// <summary>Confirms a payment by id. No session, so one tab can confirm another's checkout.</summary>
    Task<PaymentResultDto> ConfirmAsync(
        System.Guid paymentId, CancellationToken cancellationToken = default);

    /// <summary>Changes the seat count. Requires workspace administration.</summary>
    Task<PlanStatusDto> ChangeSeatsAsync(
        ChangeSeatsRequest request, CancellationToken cancellationToken = default);

    /// <summary>Schedules cancellation at period end. The paid time is what was bought.</summary>
    Task<PlanStatusDto> CancelAsync(CancellationToken cancellationToken = default);

    /// <summary>Undoes a scheduled cancellation. Impossible once the plan has lapsed.</summary>
    Task<PlanStatusDto> ResumeAsync(CancellationToken cancellationToken = default);
}

/// <summary>The state of one payment.</summary>
public enum PaymentStateDto
{
    /// <summary>Not yet settled.</summary>
    Pending,

    /// <summary>Paid.</summary>
    Paid,

    /// <summary>Failed.</summary>
    Failed,
}

/// <summary>Where the workspace's plan comes from.</summary>
public enum PlanSourceDto
{
    /// <summary>No plan.</summary>
    None,

    /// <summary>Bought.</summary>
    Paid,

    /// <summary>Granted free of charge.</summary>
    Complimentary,
}

/// <summary>The plan tiers.</summary>
public enum PlanTierDto
{
    /// <summary>The free tier.</summary>
    Free,

    /// <summary>The pro tier.</summary>
    Pro,

    /// <summary>The team tier.</summary>
    Team,
}
