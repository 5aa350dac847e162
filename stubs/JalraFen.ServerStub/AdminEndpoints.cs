// Stands in for the JalraFen server's platform-admin surface (api/admin: overview, accounts,
// workspaces and plan grants, registration settings, admin log), as HttpAdminApi calls it. Only the
// email of the setting Stub:AdminEmail is admin.
using System.Net;
using JalraFen.Contracts.Admin;
using JalraFen.Contracts.Billing;
using JalraFen.Contracts.Sharing;

namespace JalraFen.ServerStub;

public static class AdminEndpoints
{
    public static void MapAdmin(this IEndpointRouteBuilder api)
    {
        var admin = api.MapGroup("admin").AddEndpointFilter(async (context, next) =>
        {
            var store = context.HttpContext.RequestServices.GetRequiredService<StubStore>();
            var me = (Caller)context.HttpContext.Items[typeof(Caller)]!;
            bool isAdmin;
            lock (store.Sync)
            {
                isAdmin = store.IsAdmin(store.Users[me.UserId]);
            }
            return isAdmin
                ? await next(context)
                : StubHttp.Problem(HttpStatusCode.Forbidden, "Réservé à l'administrateur de la plateforme.");
        });

        admin.MapGet("overview", (StubStore store) =>
        {
            lock (store.Sync)
            {
                var users = store.Users.Values.ToList();
                return new AdminOverviewDto(
                    users.Count,
                    users.Count(u => u.LastSignInAt >= store.Now.AddDays(-30)),
                    WithMfa: 0,
                    store.Workspaces.Count,
                    users.Count(u => u.IsBlocked),
                    users.Count(u => !u.EmailConfirmed));
            }
        });

        admin.MapGet("accounts", (AdminAccountFilter? filter, string? q, StubStore store) =>
        {
            lock (store.Sync)
            {
                return store.Users.Values
                    .Where(u => filter switch
                    {
                        AdminAccountFilter.Blocked => u.IsBlocked,
                        AdminAccountFilter.Unconfirmed => !u.EmailConfirmed,
                        _ => true,
                    })
                    .Where(u => string.IsNullOrWhiteSpace(q) || u.Email.Contains(q.Trim(), StringComparison.OrdinalIgnoreCase))
                    .OrderBy(u => u.CreatedAt)
                    .Select(u => new AdminAccountDto(u.Id, u.Email, u.CreatedAt, u.LastSignInAt,
                        store.Memberships.Count(m => m.UserId == u.Id && m.Role == WorkspaceRoleDto.Owner),
                        MfaKindDto.None, u.EmailConfirmed, u.IsBlocked, store.IsAdmin(u)))
                    .ToList();
            }
        });

        admin.MapPost("accounts/{id:guid}/block", (Guid id, Caller me, StubStore store) => SetBlocked(store, me, id, true));
        admin.MapPost("accounts/{id:guid}/unblock", (Guid id, Caller me, StubStore store) => SetBlocked(store, me, id, false));

        admin.MapGet("workspaces", (StubStore store) =>
        {
            lock (store.Sync)
            {
                return store.Workspaces.Values.OrderBy(w => w.CreatedAt).Select(w =>
                {
                    var (tier, seats, source, until) = store.PlanOf(w);
                    return new AdminWorkspaceDto(w.Id, w.Name, w.IsPersonal, store.MembersOf(w.Id).Count(),
                        store.OwnerOf(w.Id).Email, w.CreatedAt, tier.ToString(), seats,
                        source == PlanSourceDto.None ? null : source.ToString(), until);
                }).ToList();
            }
        });

        admin.MapPost("workspaces/{workspaceId:guid}/plan", (Guid workspaceId, GrantPlanRequest request, Caller me, StubStore store) =>
        {
            if (!Enum.TryParse<PlanTierDto>(request.Plan, out var tier) || !Enum.IsDefined(tier))
            {
                return StubHttp.Problem(HttpStatusCode.BadRequest, "Offre inconnue.");
            }
            lock (store.Sync)
            {
                if (!store.Workspaces.TryGetValue(workspaceId, out var workspace))
                {
                    return StubHttp.Problem(HttpStatusCode.NotFound, "Espace introuvable.");
                }
                if (store.PlanOf(workspace).Source == PlanSourceDto.Paid)
                {
                    return StubHttp.Problem(HttpStatusCode.Conflict, "Cet espace a un abonnement payant.");
                }
                var free = tier == PlanTierDto.Free;
                workspace.Plan = tier;
                workspace.Seats = free ? 1 : Math.Max(1, request.Seats);
                workspace.PlanSource = free ? PlanSourceDto.None : PlanSourceDto.Complimentary;
                workspace.PlanUntil = free ? null : request.Until;
                var target = $"{workspace.Name} : {tier}";
                store.AdminAudit(store.Users[me.UserId], "admin.plan_granted", target);
                store.Audit(workspace.Id, me.UserId, "billing.plan_granted", target);
                return Results.NoContent();
            }
        });

        admin.MapGet("registration", (StubStore store) =>
        {
            lock (store.Sync)
            {
                return Registration(store);
            }
        });

        admin.MapPut("registration", (SaveRegistrationRequest request, Caller me, StubStore store) =>
        {
            if (request.MaxAccounts < 1)
            {
                return StubHttp.Problem(HttpStatusCode.BadRequest, "Le nombre maximal de comptes doit être positif.");
            }
            lock (store.Sync)
            {
                store.Registration.Mode = request.Mode;
                store.Registration.AllowedDomains = [.. (request.AllowedDomains ?? [])
                    .Select(d => d.Trim().TrimStart('@').ToLowerInvariant()).Where(d => d.Length > 0).Distinct()];
                store.Registration.MaxAccounts = request.MaxAccounts;
                store.AdminAudit(store.Users[me.UserId], "admin.registration_updated", request.Mode.ToString());
                return Results.Ok(Registration(store));
            }
        });

        admin.MapGet("log", (StubStore store) =>
        {
            lock (store.Sync)
            {
                return store.AdminLog.AsEnumerable().Reverse().ToList();
            }
        });
    }

    private static IResult SetBlocked(StubStore store, Caller me, Guid id, bool blocked)
    {
        lock (store.Sync)
        {
            if (!store.Users.TryGetValue(id, out var user))
            {
                return StubHttp.Problem(HttpStatusCode.NotFound, "Compte introuvable.");
            }
            if (store.IsAdmin(user))
            {
                return StubHttp.Problem(HttpStatusCode.BadRequest, "Le compte administrateur ne se bloque pas.");
            }
            user.IsBlocked = blocked;
            store.AdminAudit(store.Users[me.UserId], blocked ? "admin.account_blocked" : "admin.account_unblocked", user.Email);
            return Results.NoContent();
        }
    }

    private static RegistrationSettingsDto Registration(StubStore store) =>
        new(store.Registration.Mode, [.. store.Registration.AllowedDomains], store.Registration.MaxAccounts, store.Users.Count);
}
