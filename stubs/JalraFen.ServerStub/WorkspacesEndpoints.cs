// Stands in for the JalraFen server's workspace surface (api/workspaces: mine, current, team
// creation, switching, invitations, members, leaving), as HttpWorkspacesApi calls it.
using System.Net;
using JalraFen.Contracts.Sharing;

namespace JalraFen.ServerStub;

public static class WorkspacesEndpoints
{
    private static readonly TimeSpan InvitationLifetime = TimeSpan.FromDays(7);

    public static void MapWorkspaces(this IEndpointRouteBuilder api)
    {
        api.MapGet("workspaces", (Caller me, StubStore store) =>
        {
            lock (store.Sync)
            {
                var user = store.Users[me.UserId];
                return store.Memberships.Where(m => m.UserId == me.UserId)
                    .Select(m => Summary(store.Workspaces[m.WorkspaceId], m.Role, user))
                    .OrderByDescending(w => w.IsPersonal).ThenBy(w => w.Name)
                    .ToList();
            }
        });

        api.MapGet("workspaces/current", (Caller me, StubStore store) =>
        {
            lock (store.Sync)
            {
                var (_, workspace, role) = store.Current(me.UserId);
                var members = store.MembersOf(workspace.Id)
                    .Select(m => new MemberDto(m.UserId, store.Users[m.UserId].Email, m.Role, m.UserId == me.UserId))
                    .OrderByDescending(m => m.Role).ThenBy(m => m.Email)
                    .ToList();
                var invitations = role == WorkspaceRoleDto.Owner
                    ? store.PendingInvitations(workspace.Id).Select(i => Invitation(i, null)).ToList()
                    : [];
                return new WorkspaceDto(workspace.Id, workspace.Name, workspace.IsPersonal, role, members, invitations);
            }
        });

        api.MapPost("workspaces", (CreateWorkspaceRequest request, Caller me, StubStore store) =>
        {
            if (string.IsNullOrWhiteSpace(request.Name))
            {
                return StubHttp.Problem(HttpStatusCode.BadRequest, "Donnez un nom à l'espace d'équipe.");
            }
            lock (store.Sync)
            {
                var workspace = store.CreateWorkspace(request.Name.Trim(), isPersonal: false, me.UserId);
                store.Audit(workspace.Id, me.UserId, "workspace.created", workspace.Name);
                return Results.Ok(Summary(workspace, WorkspaceRoleDto.Owner, store.Users[me.UserId]));
            }
        });

        api.MapPost("workspaces/{workspaceId:guid}/switch", (Guid workspaceId, Caller me, StubStore store) =>
        {
            lock (store.Sync)
            {
                if (store.Membership(workspaceId, me.UserId) is null)
                {
                    return StubHttp.Problem(HttpStatusCode.NotFound, "Espace introuvable.");
                }
                store.Users[me.UserId].CurrentWorkspaceId = workspaceId;
                store.Audit(workspaceId, me.UserId, "workspace.switched", store.Workspaces[workspaceId].Name);
                return Results.NoContent();
            }
        });

        api.MapPost("workspaces/current/invitations", (InviteRequest request, HttpRequest http, Caller me, StubStore store) =>
        {
            lock (store.Sync)
            {
                var (_, workspace, role) = store.Current(me.UserId);
                var email = request.Email?.Trim().ToLowerInvariant() ?? string.Empty;
                if (role != WorkspaceRoleDto.Owner)
                {
                    return StubHttp.OwnerOnly();
                }
                if (workspace.IsPersonal)
                {
                    return StubHttp.Problem(HttpStatusCode.BadRequest, "Un espace personnel ne reçoit pas d'invités : créez un espace d'équipe.");
                }
                if (email.IndexOf('@') < 1 || email.EndsWith('@'))
                {
                    return StubHttp.Problem(HttpStatusCode.BadRequest, "Adresse e-mail invalide.");
                }
                if (store.MembersOf(workspace.Id).Any(m => store.Users[m.UserId].Email == email))
                {
                    return StubHttp.Problem(HttpStatusCode.Conflict, "Cette personne est déjà membre de l'espace.");
                }
                foreach (var earlier in store.PendingInvitations(workspace.Id).Where(i => i.Email == email))
                {
                    earlier.Revoked = true;
                }
                var invitation = new StubInvitation
                {
                    Id = Guid.NewGuid(),
                    WorkspaceId = workspace.Id,
                    Email = email,
                    Token = StubStore.NewToken(),
                    ExpiresAt = store.Now + InvitationLifetime,
                };
                store.Invitations.Add(invitation);
                store.Audit(workspace.Id, me.UserId, "workspace.invited", email);
                // No SMTP here: the owner passes the link on.
                return Results.Ok(Invitation(invitation, StubHttp.ServerUrl(http)));
            }
        });

        api.MapDelete("workspaces/current/invitations/{invitationId:guid}", (Guid invitationId, Caller me, StubStore store) =>
        {
            lock (store.Sync)
            {
                var (_, workspace, role) = store.Current(me.UserId);
                if (role != WorkspaceRoleDto.Owner)
                {
                    return StubHttp.OwnerOnly();
                }
                if (store.PendingInvitations(workspace.Id).FirstOrDefault(i => i.Id == invitationId) is not { } invitation)
                {
                    return StubHttp.Problem(HttpStatusCode.NotFound, "Invitation introuvable.");
                }
                invitation.Revoked = true;
                store.Audit(workspace.Id, me.UserId, "workspace.invitation_revoked", invitation.Email);
                return Results.NoContent();
            }
        });

        api.MapDelete("workspaces/current/members/{userId:guid}", (Guid userId, Caller me, StubStore store) =>
        {
            lock (store.Sync)
            {
                var (_, workspace, role) = store.Current(me.UserId);
                if (role != WorkspaceRoleDto.Owner)
                {
                    return StubHttp.OwnerOnly();
                }
                if (store.Membership(workspace.Id, userId) is not { } membership)
                {
                    return StubHttp.Problem(HttpStatusCode.NotFound, "Membre introuvable.");
                }
                if (membership.Role == WorkspaceRoleDto.Owner)
                {
                    return StubHttp.Problem(HttpStatusCode.BadRequest, "Le propriétaire ne peut pas être retiré de son espace.");
                }
                store.RemoveMembership(membership);
                store.Audit(workspace.Id, me.UserId, "workspace.member_removed", store.Users[userId].Email);
                return Results.NoContent();
            }
        });

        api.MapPost("workspaces/current/leave", (Caller me, StubStore store) =>
        {
            lock (store.Sync)
            {
                var (user, workspace, role) = store.Current(me.UserId);
                if (workspace.IsPersonal || role == WorkspaceRoleDto.Owner)
                {
                    return StubHttp.Problem(HttpStatusCode.BadRequest, workspace.IsPersonal
                        ? "Votre espace personnel ne se quitte pas."
                        : "Le propriétaire ne peut pas quitter son espace.");
                }
                store.RemoveMembership(store.Membership(workspace.Id, user.Id)!);
                store.Audit(workspace.Id, user.Id, "workspace.left", user.Email);
                return Results.NoContent();
            }
        });

        api.MapPost("workspaces/invitations/accept", (AcceptInvitationRequest request, Caller me, StubStore store) =>
        {
            lock (store.Sync)
            {
                var user = store.Users[me.UserId];
                var invitation = store.Invitations.FirstOrDefault(i => i.Token == request.Token && !i.Revoked);
                if (invitation is null || !store.Workspaces.TryGetValue(invitation.WorkspaceId, out var workspace))
                {
                    return StubHttp.Problem(HttpStatusCode.NotFound, "Invitation introuvable.");
                }
                if (invitation.Email != user.Email)
                {
                    return StubHttp.Problem(HttpStatusCode.Forbidden, "Cette invitation est destinée à une autre adresse.");
                }
                if (store.Membership(workspace.Id, user.Id) is null)
                {
                    if (invitation.Accepted || invitation.ExpiresAt <= store.Now)
                    {
                        return StubHttp.Problem(HttpStatusCode.BadRequest, "Cette invitation a expiré.");
                    }
                    store.Memberships.Add(new StubMembership(workspace.Id, user.Id, WorkspaceRoleDto.Member));
                    store.Audit(workspace.Id, user.Id, "workspace.joined", user.Email);
                }
                invitation.Accepted = true;
                return Results.Ok(new AcceptInvitationResult(workspace.Id, workspace.Name));
            }
        });
    }

    /// <summary>
    /// The page the invitation link opens on the server. The server's own web app is not here: the
    /// page tells the person to open the same path in the JalraFen program, whose InvitationPage accepts.
    /// </summary>
    public static void MapInvitationPage(this IEndpointRouteBuilder app)
    {
        app.MapGet("invitations/{token}", (string token, StubStore store) =>
        {
            lock (store.Sync)
            {
                var invitation = store.Invitations.FirstOrDefault(i => i.Token == token && !i.Revoked);
                if (invitation is null || !store.Workspaces.TryGetValue(invitation.WorkspaceId, out var workspace))
                {
                    return StubHttp.Page("Invitation introuvable", "<p>Ce lien d'invitation a été révoqué ou n'existe pas.</p>", 404);
                }
                var path = WebUtility.HtmlEncode($"invitations/{Uri.EscapeDataString(token)}");
                return StubHttp.Page("Invitation",
                    $"<p>Invitation à rejoindre l'espace « {WebUtility.HtmlEncode(workspace.Name)} », pour {WebUtility.HtmlEncode(invitation.Email)}.</p>"
                    + $"<p>Ouvrez-la dans JalraFen : ajoutez <code>{path}</code> à l'adresse que le programme affiche au démarrage, connecté avec cette adresse e-mail.</p>");
            }
        });
    }

    private static WorkspaceSummaryDto Summary(StubWorkspace workspace, WorkspaceRoleDto role, StubUser user) =>
        new(workspace.Id, workspace.Name, workspace.IsPersonal, user.CurrentWorkspaceId == workspace.Id, role);

    /// <summary>The link opens the invitation page: <c>{server}/invitations/{token}</c>.</summary>
    private static InvitationDto Invitation(StubInvitation invitation, string? serverUrl) =>
        new(invitation.Id, invitation.Email, invitation.ExpiresAt,
            serverUrl is null ? null : $"{serverUrl}invitations/{Uri.EscapeDataString(invitation.Token)}", EmailSent: false);
}
