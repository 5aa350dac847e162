// Stands in for the JalraFen server's classification surface (api/classification: the levels and
// policy of the current workspace), as HttpClassificationApi calls it.
using System.Net;
using JalraFen.Contracts.Notes;
using JalraFen.Contracts.Sharing;

namespace JalraFen.ServerStub;

public static class ClassificationEndpoints
{
    public static void MapClassification(this IEndpointRouteBuilder api)
    {
        api.MapGet("classification", (Caller me, StubStore store) =>
        {
            lock (store.Sync)
            {
                var (_, workspace, role) = store.Current(me.UserId);
                return Settings(store, workspace, role);
            }
        });

        api.MapPut("classification", (SaveClassificationRequest request, Caller me, StubStore store) =>
        {
            lock (store.Sync)
            {
                var (_, workspace, role) = store.Current(me.UserId);
                if (!CanEdit(workspace, role))
                {
                    return StubHttp.Problem(HttpStatusCode.Forbidden, "Seul le propriétaire d'un espace d'équipe modifie la classification.");
                }
                if (request.Levels is not { Count: > 0 } || request.Levels.Any(l => string.IsNullOrWhiteSpace(l.Name)))
                {
                    return StubHttp.Problem(HttpStatusCode.BadRequest, "Chaque niveau a besoin d'un nom.");
                }
                if (request.DefaultIndex < 0 || request.DefaultIndex >= request.Levels.Count)
                {
                    return StubHttp.Problem(HttpStatusCode.BadRequest, "Le niveau par défaut n'est pas dans la liste.");
                }
                var classification = store.ClassificationOf(workspace.Id);
                var levels = request.Levels.Select((input, index) =>
                {
                    var existing = classification.Levels.FirstOrDefault(l => l.Id == input.Id);
                    return new ClassificationLevelDto(
                        existing?.Id ?? Guid.NewGuid(), input.Name.Trim(), input.Color, input.Marking, input.Description,
                        index == request.DefaultIndex, input.Watermark,
                        input.EmailPolicy ?? existing?.EmailPolicy ?? ClassificationEmailPolicyDto.Allowed,
                        input.AllowExports ?? existing?.AllowExports ?? true);
                }).ToList();
                classification.Levels.Clear();
                classification.Levels.AddRange(levels);
                if (request.Policy is { } policy)
                {
                    classification.Domains = [.. policy.Domains.Select(d => d.Trim().TrimStart('@').ToLowerInvariant()).Where(d => d.Length > 0).Distinct()];
                    classification.LabelEmails = policy.LabelEmails;
                    classification.RequireDowngradeReason = policy.RequireDowngradeReason;
                }
                store.Audit(workspace.Id, me.UserId, "classification.updated", workspace.Name);
                return Results.Ok(Settings(store, workspace, role));
            }
        });
    }

    /// <summary>A workspace's settings as a member with this role sees them (caller holds the lock).</summary>
    public static ClassificationSettingsDto Settings(StubStore store, StubWorkspace workspace, WorkspaceRoleDto role)
    {
        var classification = store.ClassificationOf(workspace.Id);
        // With no domains saved, the organisation is the domains its members' addresses use.
        var effective = classification.Domains.Count > 0
            ? classification.Domains
            : store.MembersOf(workspace.Id).Select(m => ClassificationRules.DomainOf(store.Users[m.UserId].Email))
                .OfType<string>().Distinct().ToList();
        return new ClassificationSettingsDto(
            [.. classification.Levels],
            CanEdit(workspace, role),
            new ClassificationPolicyDto([.. classification.Domains], effective, classification.LabelEmails, classification.RequireDowngradeReason));
    }

    private static bool CanEdit(StubWorkspace workspace, WorkspaceRoleDto role) =>
        role == WorkspaceRoleDto.Owner && !workspace.IsPersonal;
}
