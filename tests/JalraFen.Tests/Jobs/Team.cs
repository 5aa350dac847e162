/*
 * Builds a team for a test: the owner signs in, creates a team and switches to it; then, for each
 * member email, the owner invites that person, who signs in, accepts with the token taken from the
 * link after /invitations/, and switches to the team. Returns the owner's client and the members'
 * clients in the order given.
 */
using JalraFen.Client;
using JalraFen.Contracts.Sharing;
using JalraFen.Tests.Support;

namespace JalraFen.Tests.Jobs;

/// <summary>A team on the server stand-in: its owner and members signed in, each with the team active.</summary>
internal static class Team
{
    public static async Task<(HttpClient Owner, HttpClient[] Members)> CreateAsync(ServerFixture server, string owner, params string[] members)
    {
        var ownerHttp = await server.SignInAsync(owner);
        var workspaces = new HttpWorkspacesApi(ownerHttp);
        var team = await workspaces.CreateTeamAsync(new CreateWorkspaceRequest("Équipe " + owner));
        await workspaces.SwitchAsync(team.Id);
        var joined = new List<HttpClient>();
        foreach (var email in members)
        {
            var link = (await workspaces.InviteAsync(new InviteRequest(email))).Link!;
            var member = await server.SignInAsync(email);
            await new HttpWorkspacesApi(member).AcceptInvitationAsync(link.Split("/invitations/")[1]);
            await new HttpWorkspacesApi(member).SwitchAsync(team.Id);
            joined.Add(member);
        }
        return (ownerHttp, [.. joined]);
    }
}
