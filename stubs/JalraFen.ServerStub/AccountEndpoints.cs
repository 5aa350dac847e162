// Stands in for the JalraFen server's account surface (api/account: profile, own activity, devices,
// data export and deletion), as HttpAccountApi and HttpAccountDataApi call it.
using System.IO.Compression;
using System.Net;
using System.Text.Json;
using JalraFen.Contracts.Account;
using JalraFen.Contracts.Sharing;

namespace JalraFen.ServerStub;

public static class AccountEndpoints
{
    private const int RecentActivity = 20;

    public static void MapAccount(this IEndpointRouteBuilder api)
    {
        api.MapGet("account/profile", (Caller me, StubStore store) =>
        {
            lock (store.Sync)
            {
                var (user, workspace, _) = store.Current(me.UserId);
                return new UserProfileDto(user.Id, user.Email, workspace.Name, TwoFactorEnabled: false);
            }
        });

        api.MapGet("account/activity", (Caller me, StubStore store) =>
        {
            lock (store.Sync)
            {
                return OwnActivity(store, me.UserId).Take(RecentActivity).ToList();
            }
        });

        api.MapGet("account/devices", (Caller me, StubStore store) =>
        {
            lock (store.Sync)
            {
                return store.Devices.Values.Where(d => d.UserId == me.UserId)
                    .OrderByDescending(d => d.LastUsedAt)
                    .Select(d => new DeviceDto(d.Id, d.Name, d.ConnectedAt, d.LastUsedAt))
                    .ToList();
            }
        });

        api.MapDelete("account/devices/{id}", (string id, Caller me, StubStore store) =>
        {
            lock (store.Sync)
            {
                if (!store.Devices.TryGetValue(id, out var device) || device.UserId != me.UserId)
                {
                    return StubHttp.Problem(HttpStatusCode.NotFound, "Appareil introuvable.");
                }
                store.RevokeDevice(device);
                store.Audit(store.Users[me.UserId].CurrentWorkspaceId, me.UserId, "account.device_revoked", device.Name);
                return Results.NoContent();
            }
        });

        api.MapPost("account/export", (Caller me, StubStore store) =>
        {
            lock (store.Sync)
            {
                var user = store.Users[me.UserId];
                using var buffer = new MemoryStream();
                using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
                {
                    var account = new
                    {
                        user.Id,
                        user.Email,
                        user.CreatedAt,
                        user.LastSignInAt,
                        Workspaces = store.Memberships.Where(m => m.UserId == user.Id).Select(m => new
                        {
                            m.WorkspaceId,
                            store.Workspaces[m.WorkspaceId].Name,
                            store.Workspaces[m.WorkspaceId].IsPersonal,
                            Role = m.Role.ToString(),
                        }),
                        Devices = store.Devices.Values.Where(d => d.UserId == user.Id)
                            .Select(d => new DeviceDto(d.Id, d.Name, d.ConnectedAt, d.LastUsedAt)),
                        Activity = OwnActivity(store, user.Id),
                    };
                    using (var entry = zip.CreateEntry("account.json").Open())
                    {
                        JsonSerializer.Serialize(entry, account, new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true });
                    }
                    store.ExportAccount(user.Id, zip);
                }
                store.Audit(user.CurrentWorkspaceId, user.Id, "account.exported", user.Email);
                return Results.Ok(new AccountExportDto(
                    $"jalrafen-{store.Now:yyyy-MM-dd}.zip", Convert.ToBase64String(buffer.ToArray())));
            }
        });

        // The stand-in has no passwords: the typed email is the check.
        api.MapPost("account/delete", (DeleteAccountRequest request, Caller me, StubStore store) =>
        {
            lock (store.Sync)
            {
                var user = store.Users[me.UserId];
                if (!string.Equals(request.Email?.Trim(), user.Email, StringComparison.OrdinalIgnoreCase))
                {
                    return StubHttp.Problem(HttpStatusCode.BadRequest, "L'adresse saisie ne correspond pas à ce compte.");
                }
                if (store.Memberships.Any(m => m.UserId == user.Id && m.Role == WorkspaceRoleDto.Owner
                        && store.MembersOf(m.WorkspaceId).Count() > 1))
                {
                    return StubHttp.Problem(HttpStatusCode.Conflict, "Retirez d'abord les membres des espaces d'équipe que vous possédez.");
                }
                store.DeleteUser(user);
                return Results.NoContent();
            }
        });
    }

    private static IEnumerable<ActivityDto> OwnActivity(StubStore store, Guid userId) =>
        store.AuditTrail.AsEnumerable().Reverse().Where(e => e.UserId == userId)
            .Select(e => new ActivityDto(e.Action, e.Target, e.At))
            .ToList();
}
