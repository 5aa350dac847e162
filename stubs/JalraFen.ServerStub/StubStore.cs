// Stands in for the JalraFen server's database: the users, workspaces, tokens, audit trail and
// settings the server would keep, held in memory for as long as the stand-in runs. Other parts of
// the stand-in add their own data in further `partial` files of this class.
using System.Buffers.Text;
using System.IO.Compression;
using System.Security.Cryptography;
using JalraFen.Contracts.Admin;
using JalraFen.Contracts.Billing;
using JalraFen.Contracts.Notes;
using JalraFen.Contracts.Sharing;

namespace JalraFen.ServerStub;

/// <summary>Everything the stand-in stores. Every read and write holds <see cref="Sync"/>.</summary>
public sealed partial class StubStore
{
    public object Sync { get; } = new();

    /// <summary>The clock of every stored time; a test may replace it.</summary>
    public TimeProvider Clock { get; set; } = TimeProvider.System;

    public DateTimeOffset Now => Clock.GetUtcNow();

    /// <summary>The platform administrator's email (setting <c>Stub:AdminEmail</c>).</summary>
    public string? AdminEmail { get; set; }

    public Dictionary<Guid, StubUser> Users { get; } = [];
    public Dictionary<Guid, StubWorkspace> Workspaces { get; } = [];
    public List<StubMembership> Memberships { get; } = [];
    public List<StubInvitation> Invitations { get; } = [];
    /// <summary>Desktop devices by id; each holds the refresh token of one desktop sign-in.</summary>
    public Dictionary<string, StubDevice> Devices { get; } = [];
    public Dictionary<string, StubAuthCode> AuthCodes { get; } = [];
    public Dictionary<string, StubAccessToken> AccessTokens { get; } = [];
    /// <summary>Browser cookie value → user, set by the sign-in form for the account pages.</summary>
    public Dictionary<string, Guid> BrowserSessions { get; } = [];
    public List<StubAuditEntry> AuditTrail { get; } = [];
    public List<AdminLogEntryDto> AdminLog { get; } = [];
    public Dictionary<Guid, StubClassification> Classifications { get; } = [];
    /// <summary>
    /// The plan billing reports per workspace, set only by a test's own call; any other workspace is
    /// billed Free, whatever an admin granted.
    /// </summary>
    public Dictionary<Guid, (PlanTierDto Tier, PlanSourceDto Source)> BilledPlans { get; } = [];
    public StubRegistration Registration { get; } = new();

    public static string NewToken() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));

    public bool IsAdmin(StubUser user) =>
        !string.IsNullOrWhiteSpace(AdminEmail)
        && string.Equals(user.Email, AdminEmail.Trim(), StringComparison.OrdinalIgnoreCase);

    public StubUser? FindUser(string email) =>
        Users.Values.FirstOrDefault(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase));

    /// <summary>A new account, with its personal workspace as the current one.</summary>
    public StubUser CreateUser(string email)
    {
        var user = new StubUser { Id = Guid.NewGuid(), Email = email, CreatedAt = Now };
        var personal = CreateWorkspace(email, isPersonal: true, user.Id);
        user.PersonalWorkspaceId = user.CurrentWorkspaceId = personal.Id;
        Users[user.Id] = user;
        return user;
    }

    public StubWorkspace CreateWorkspace(string name, bool isPersonal, Guid ownerId)
    {
        var workspace = new StubWorkspace { Id = Guid.NewGuid(), Name = name, IsPersonal = isPersonal, CreatedAt = Now };
        Workspaces[workspace.Id] = workspace;
        Memberships.Add(new StubMembership(workspace.Id, ownerId, WorkspaceRoleDto.Owner));
        return workspace;
    }

    public StubMembership? Membership(Guid workspaceId, Guid userId) =>
        Memberships.FirstOrDefault(m => m.WorkspaceId == workspaceId && m.UserId == userId);

    public IEnumerable<StubMembership> MembersOf(Guid workspaceId) =>
        Memberships.Where(m => m.WorkspaceId == workspaceId);

    public StubUser OwnerOf(Guid workspaceId) =>
        Users[MembersOf(workspaceId).First(m => m.Role == WorkspaceRoleDto.Owner).UserId];

    /// <summary>The caller's current workspace and role in it.</summary>
    public (StubUser User, StubWorkspace Workspace, WorkspaceRoleDto Role) Current(Guid userId)
    {
        var user = Users[userId];
        return (user, Workspaces[user.CurrentWorkspaceId], Membership(user.CurrentWorkspaceId, userId)!.Role);
    }

    /// <summary>Drops a membership; whoever had that workspace current is moved to their personal one.</summary>
    public void RemoveMembership(StubMembership membership)
    {
        Memberships.Remove(membership);
        if (Users.TryGetValue(membership.UserId, out var user) && user.CurrentWorkspaceId == membership.WorkspaceId)
        {
            user.CurrentWorkspaceId = user.PersonalWorkspaceId;
        }
    }

    public IEnumerable<StubInvitation> PendingInvitations(Guid workspaceId) =>
        Invitations.Where(i => i.WorkspaceId == workspaceId && !i.Revoked && !i.Accepted && i.ExpiresAt > Now);

    /// <summary>Records one entry of a workspace's audit trail (null workspace: no workspace yet).</summary>
    public void Audit(Guid? workspaceId, Guid? userId, string action, string target)
    {
        lock (Sync)
        {
            var email = userId is { } id && Users.TryGetValue(id, out var user) ? user.Email : string.Empty;
            AuditTrail.Add(new StubAuditEntry(workspaceId, userId, email, action, target, Now));
        }
    }

    public void AdminAudit(StubUser admin, string action, string target) =>
        AdminLog.Add(new AdminLogEntryDto(Now, admin.Email, action, target));

    /// <summary>The workspace's classification, with the default levels when none were saved.</summary>
    public StubClassification ClassificationOf(Guid workspaceId)
    {
        if (!Classifications.TryGetValue(workspaceId, out var classification))
        {
            classification = new StubClassification();
            classification.Levels.AddRange(
            [
                new(Guid.NewGuid(), "Public", ClassificationColorDto.Green, "PUBLIC", "Diffusable sans restriction.", false, false),
                new(Guid.NewGuid(), "Interne", ClassificationColorDto.Blue, "INTERNE", "Réservé aux membres de l'organisation.", true, false),
                new(Guid.NewGuid(), "Confidentiel", ClassificationColorDto.Orange, "CONFIDENTIEL", "Diffusion restreinte à l'organisation.", false, true, ClassificationEmailPolicyDto.OrganizationOnly),
                new(Guid.NewGuid(), "Secret", ClassificationColorDto.Red, "SECRET", "Ne quitte pas l'espace.", false, true, ClassificationEmailPolicyDto.Forbidden, false),
            ]);
            Classifications[workspaceId] = classification;
        }
        return classification;
    }

    /// <summary>The plan in force: a granted plan whose end date has passed is Free again.</summary>
    public (PlanTierDto Tier, int Seats, PlanSourceDto Source, DateTimeOffset? Until) PlanOf(StubWorkspace workspace) =>
        workspace.PlanUntil is { } until && until <= Now
            ? (PlanTierDto.Free, 1, PlanSourceDto.None, null)
            : (workspace.Plan, workspace.Seats, workspace.PlanSource, workspace.PlanUntil);

    public void RevokeDevice(StubDevice device)
    {
        Devices.Remove(device.Id);
        foreach (var token in AccessTokens.Where(t => t.Value.DeviceId == device.Id).ToList())
        {
            AccessTokens.Remove(token.Key);
        }
    }

    /// <summary>Deletes an account: its devices, memberships and the workspaces it owns.</summary>
    public void DeleteUser(StubUser user)
    {
        foreach (var device in Devices.Values.Where(d => d.UserId == user.Id).ToList())
        {
            RevokeDevice(device);
        }
        foreach (var session in BrowserSessions.Where(s => s.Value == user.Id).ToList())
        {
            BrowserSessions.Remove(session.Key);
        }
        foreach (var membership in Memberships.Where(m => m.UserId == user.Id).ToList())
        {
            if (membership.Role == WorkspaceRoleDto.Owner)
            {
                DeleteWorkspace(membership.WorkspaceId);
            }
            else
            {
                Audit(membership.WorkspaceId, user.Id, "account.deleted", user.Email);
                RemoveMembership(membership);
            }
        }
        Audit(null, user.Id, "account.deleted", user.Email);
        OnUserDeleted(user.Id);
        Users.Remove(user.Id);
    }

    public void DeleteWorkspace(Guid workspaceId)
    {
        foreach (var membership in MembersOf(workspaceId).ToList())
        {
            RemoveMembership(membership);
        }
        Invitations.RemoveAll(i => i.WorkspaceId == workspaceId);
        Classifications.Remove(workspaceId);
        OnWorkspaceDeleted(workspaceId);
        Workspaces.Remove(workspaceId);
    }

    /// <summary>Adds the account's data to its export; each part of the stand-in adds its own.</summary>
    public void ExportAccount(Guid userId, ZipArchive zip) => OnAccountExport(userId, zip);

    public long StorageUsed(Guid workspaceId)
    {
        long bytes = 0;
        AddStorageUsed(workspaceId, ref bytes);
        return bytes;
    }

    public bool OwnAiProvider(Guid workspaceId)
    {
        var own = false;
        HasOwnAiProvider(workspaceId, ref own);
        return own;
    }

    // Extension points for the parts of the stand-in that keep notes, attachments and AI settings.
    partial void OnAccountExport(Guid userId, ZipArchive zip);
    partial void OnUserDeleted(Guid userId);
    partial void OnWorkspaceDeleted(Guid workspaceId);
    partial void AddStorageUsed(Guid workspaceId, ref long bytes);
    partial void HasOwnAiProvider(Guid workspaceId, ref bool own);
}

public sealed class StubUser
{
    public Guid Id { get; init; }
    public required string Email { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset? LastSignInAt { get; set; }
    public bool IsBlocked { get; set; }
    /// <summary>Signing in through the email form proves the address in this stand-in.</summary>
    public bool EmailConfirmed { get; set; } = true;
    public Guid PersonalWorkspaceId { get; set; }
    public Guid CurrentWorkspaceId { get; set; }
}

public sealed class StubWorkspace
{
    public Guid Id { get; init; }
    public required string Name { get; init; }
    public bool IsPersonal { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public PlanTierDto Plan { get; set; } = PlanTierDto.Free;
    public int Seats { get; set; } = 1;
    public PlanSourceDto PlanSource { get; set; } = PlanSourceDto.None;
    public DateTimeOffset? PlanUntil { get; set; }
}

public sealed record StubMembership(Guid WorkspaceId, Guid UserId, WorkspaceRoleDto Role);

public sealed class StubInvitation
{
    public Guid Id { get; init; }
    public Guid WorkspaceId { get; init; }
    public required string Email { get; init; }
    public required string Token { get; init; }
    public DateTimeOffset ExpiresAt { get; init; }
    public bool Revoked { get; set; }
    public bool Accepted { get; set; }
}

public sealed class StubDevice
{
    public required string Id { get; init; }
    public Guid UserId { get; init; }
    public required string Name { get; init; }
    public required string RefreshToken { get; init; }
    public DateTimeOffset ConnectedAt { get; init; }
    public DateTimeOffset LastUsedAt { get; set; }
}

public sealed record StubAuthCode(
    Guid UserId, string ClientId, string RedirectUri, string CodeChallenge, DateTimeOffset ExpiresAt);

public sealed record StubAccessToken(Guid UserId, string DeviceId, DateTimeOffset ExpiresAt);

public sealed record StubAuditEntry(
    Guid? WorkspaceId, Guid? UserId, string UserEmail, string Action, string Target, DateTimeOffset At);

public sealed class StubClassification
{
    public List<ClassificationLevelDto> Levels { get; } = [];
    public List<string> Domains { get; set; } = [];
    public bool LabelEmails { get; set; } = true;
    public bool RequireDowngradeReason { get; set; } = true;
}

public sealed class StubRegistration
{
    public RegistrationModeDto Mode { get; set; } = RegistrationModeDto.Open;
    public List<string> AllowedDomains { get; set; } = [];
    public int? MaxAccounts { get; set; }
}
