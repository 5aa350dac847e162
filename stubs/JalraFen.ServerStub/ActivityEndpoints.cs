// Stands in for the JalraFen server's activity surface (api/activity: the current workspace's audit
// trail, paged and filtered, and its CSV export), as HttpActivityApi calls it.
using System.Globalization;
using System.Text;
using JalraFen.Contracts.Auditing;
using JalraFen.Contracts.Sharing;

namespace JalraFen.ServerStub;

public static class ActivityEndpoints
{
    public static void MapActivity(this IEndpointRouteBuilder api)
    {
        api.MapPost("activity/query", (ActivityQuery query, Caller me, StubStore store) =>
        {
            lock (store.Sync)
            {
                var (_, workspace, role) = store.Current(me.UserId);
                if (role != WorkspaceRoleDto.Owner)
                {
                    return StubHttp.OwnerOnly();
                }
                var trail = Trail(store, workspace.Id);
                var matching = Filter(trail, query).ToList();
                var page = Math.Max(0, query.Page);
                var members = trail.Where(e => e.UserId is not null)
                    .DistinctBy(e => e.UserId)
                    .Select(e => new ActivityMemberDto(e.UserId!.Value,
                        store.Users.TryGetValue(e.UserId.Value, out var user) ? user.Email : e.UserEmail))
                    .OrderBy(m => m.Email)
                    .ToList();
                return Results.Ok(new ActivityPageDto(
                    [.. matching.Skip(page * ActivityQuery.PageSize).Take(ActivityQuery.PageSize).Select(Entry)],
                    matching.Count > (page + 1) * ActivityQuery.PageSize,
                    members));
            }
        });

        api.MapPost("activity/export", (ActivityQuery query, Caller me, StubStore store) =>
        {
            lock (store.Sync)
            {
                var (_, workspace, role) = store.Current(me.UserId);
                if (role != WorkspaceRoleDto.Owner)
                {
                    return StubHttp.OwnerOnly();
                }
                var csv = new StringBuilder("date,utilisateur,action,cible\r\n");
                foreach (var e in Filter(Trail(store, workspace.Id), query))
                {
                    csv.Append(string.Join(',', Csv(e.At.ToString("O", CultureInfo.InvariantCulture)), Csv(e.UserEmail), Csv(e.Action), Csv(e.Target)))
                        .Append("\r\n");
                }
                store.Audit(workspace.Id, me.UserId, "activity.exported", workspace.Name);
                return Results.Ok(new ActivityExportDto($"activite-{store.Now:yyyy-MM-dd}.csv", csv.ToString()));
            }
        });
    }

    /// <summary>The workspace's trail, most recent first.</summary>
    private static List<StubAuditEntry> Trail(StubStore store, Guid workspaceId) =>
        [.. store.AuditTrail.AsEnumerable().Reverse().Where(e => e.WorkspaceId == workspaceId)];

    private static IEnumerable<StubAuditEntry> Filter(IEnumerable<StubAuditEntry> trail, ActivityQuery query) =>
        trail.Where(e => (query.From is null || e.At >= query.From)
            && (query.Until is null || e.At < query.Until)
            && (string.IsNullOrEmpty(query.Category) || e.Action.StartsWith(query.Category + ".", StringComparison.Ordinal))
            && (query.UserId is null || e.UserId == query.UserId));

    private static ActivityEntryDto Entry(StubAuditEntry e) => new(e.At, e.UserEmail, e.Action, e.Target);

    private static string Csv(string value) =>
        value.IndexOfAny([',', '"', '\r', '\n']) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
}
