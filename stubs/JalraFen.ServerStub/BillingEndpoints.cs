// Stands in for the JalraFen server's billing surface (api/billing) and its payment provider: it
// always answers unpaid: Free, with no source, for every workspace, whatever an admin granted (the
// grant stays what the admin endpoints store and list). Payments are not enabled, so checkout, seats,
// cancel and resume are refused. Only a test's own call on StubStore.BilledPlans sets a granted or
// paid plan that billing reports.
using System.Net;
using JalraFen.Contracts.Billing;
using JalraFen.Contracts.Sharing;

namespace JalraFen.ServerStub;

public static class BillingEndpoints
{
    private const string Refused = "Les paiements ne sont pas activés sur ce serveur.";

    private const long MiB = 1024 * 1024;

    /// <summary>The stand-in's catalogue.</summary>
    public static readonly IReadOnlyList<PlanOfferDto> Offers =
    [
        new(PlanTierDto.Free, 20, 100 * MiB, MaxMembers: 3, MinSeats: 1, 0, 0, Integrations: false, TeamSmtp: false, AdvancedAiModel: false),
        new(PlanTierDto.Pro, 200, 5 * 1024 * MiB, MaxMembers: 1, MinSeats: 1, 900, 9000, Integrations: true, TeamSmtp: false, AdvancedAiModel: true),
        new(PlanTierDto.Team, 300, 10 * 1024 * MiB, MaxMembers: null, MinSeats: 3, 1200, 12000, Integrations: true, TeamSmtp: true, AdvancedAiModel: true),
    ];

    public static void MapBilling(this IEndpointRouteBuilder api)
    {
        api.MapGet("billing/", (Caller me, StubStore store) =>
        {
            lock (store.Sync)
            {
                return Status(store, me.UserId);
            }
        });

        api.MapPost("billing/checkout", (CheckoutRequest request, Caller me, StubStore store) => Refuse(store, me, "checkout"));
        api.MapPut("billing/seats", (ChangeSeatsRequest request, Caller me, StubStore store) => Refuse(store, me, "seats"));
        api.MapPost("billing/cancel", (Caller me, StubStore store) => Refuse(store, me, "cancel"));
        api.MapPost("billing/resume", (Caller me, StubStore store) => Refuse(store, me, "resume"));

        // No checkout ever succeeds, so no payment exists to confirm.
        api.MapPost("billing/payments/{paymentId:guid}/confirm", (Guid paymentId) =>
            StubHttp.Problem(HttpStatusCode.NotFound, "Paiement introuvable."));
    }

    private static IResult Refuse(StubStore store, Caller me, string what)
    {
        lock (store.Sync)
        {
            store.Audit(store.Users[me.UserId].CurrentWorkspaceId, me.UserId, "billing.refused", what);
        }
        return StubHttp.Problem(HttpStatusCode.BadRequest, Refused);
    }

    private static PlanStatusDto Status(StubStore store, Guid userId)
    {
        var (_, workspace, role) = store.Current(userId);
        var (tier, source) = store.BilledPlans.GetValueOrDefault(workspace.Id, (PlanTierDto.Free, PlanSourceDto.None));
        const int seats = 1;
        var offer = Offers.First(o => o.Tier == tier);
        var monthStart = new DateTimeOffset(store.Now.Year, store.Now.Month, 1, 0, 0, 0, TimeSpan.Zero);
        var usage = new PlanUsageDto(
            store.AuditTrail.Count(e => e.WorkspaceId == workspace.Id && e.Action == "ai.used" && e.At >= monthStart),
            offer.AiActionsPerSeat * seats,
            store.OwnAiProvider(workspace.Id),
            store.StorageUsed(workspace.Id),
            offer.StorageBytesPerSeat * seats,
            store.MembersOf(workspace.Id).Count(),
            offer.MaxMembers ?? seats);
        return new PlanStatusDto(tier, source, BillingPeriodDto.Monthly, seats, PendingSeats: null, PastDue: false,
            CancelAtPeriodEnd: false, null, workspace.IsPersonal, CanManage: role == WorkspaceRoleDto.Owner,
            PaymentsEnabled: false, usage, Offers, Invoices: []);
    }
}
