/*
 * Covers teams with two people at once: the owner runs the full desktop program, while each other
 * person gets a small bunit context from MemberContext whose workspace and classification APIs
 * wrap that person's own signed-in HttpClient. The first test creates a team from WorkspacePage
 * and watches the session's tenant change, invites by email, fetches the link shown, and lets the
 * second person accept it on InvitationPage before the owner sees two members. The second test
 * builds the team with Team.CreateAsync. The owner then revokes a pending invitation and removes a
 * member, one member leaves, and the owner switches back to the personal workspace through
 * WorkspaceSwitcher.
 */
using Bunit;
using JalraFen.Client;
using JalraFen.Contracts.Sharing;
using JalraFen.Desktop.Core.Auth;
using JalraFen.Tests.Desktop;
using JalraFen.Tests.Support;
using JalraFen.UI.Components.Sharing;
using JalraFen.UI.Hosting;
using JalraFen.UI.Pages;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace JalraFen.Tests.Jobs;

/// <summary>U13: teams, invitations and members, two people against the server stand-in.</summary>
[Collection(nameof(DesktopProgramTests))]
public class WorkspaceTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task U13_CreateTeam_SwitchesTheSessionTenant_WorkspacePageInvites_AndInvitationPageAccepts()
    {
        await using var owner = await DesktopProgram.StartAsync(server, "u13-owner@acme.test");
        using var context = owner.CreateContext();
        var auth = owner.Services.GetRequiredService<DesktopAuthService>();
        // Read before the team exists, so a different TenantId afterwards shows the session
        // followed the switch to the team.
        var personal = auth.Session!.TenantId;
        var page = context.Render<WorkspacePage>();
        await page.On("#team-name", e => e.Change("Équipe U13"));
        await page.On("form:has(#team-name)", e => e.Submit());
        page.WaitForAssertion(() => Assert.NotEqual(personal, auth.Session!.TenantId));

        // A fresh render, now under the team's tenant.
        page = context.Render<WorkspacePage>();
        await page.On("#invite-email", e => e.Change("u13-member@acme.test"));
        await page.On("form:has(#invite-email)", e => e.Submit());
        // The link must start with the server's invitations path, and fetching it without a token
        // must succeed.
        var link = page.WaitForElement("code.an-break").TextContent;
        Assert.StartsWith(server.BaseAddress + "invitations/", link);
        (await server.CreateClient().GetAsync(link)).EnsureSuccessStatusCode();

        // The second person opens /invitations/{token} in their own program and joins.
        using var member = MemberContext(await server.SignInAsync("u13-member@acme.test"));
        // The token is the part of the link after /invitations/.
        var invitation = member.Render<InvitationPage>(p => p.Add(x => x.Token, link.Split("/invitations/")[1]));
        await invitation.On("button.primary", e => e.Click());
        // Accepting navigates the member to /workspace.
        invitation.WaitForAssertion(() => Assert.EndsWith("/workspace", member.Services.GetRequiredService<NavigationManager>().Uri));

        page = context.Render<WorkspacePage>();
        // The members list now holds two entries, one of them the new member.
        page.WaitForAssertion(() => Assert.Equal(2, page.FindAll("section[aria-labelledby='members-title'] li").Count));
        Assert.Contains("u13-member@acme.test", page.Find("section[aria-labelledby='members-title']").TextContent);
    }

    [Fact]
    public async Task U13_OwnerRevokesAndRemoves_AMemberLeaves_AndTheSwitcherChangesTheTenant()
    {
        // members[1] is the one that leaves below, as its email says.
        var (ownerHttp, members) = await Team.CreateAsync(server, "u13b-owner@acme.test", "u13b-stays@acme.test", "u13b-leaves@acme.test");
        // An invitation nobody accepts, so the page has something to revoke.
        await new HttpWorkspacesApi(ownerHttp).InviteAsync(new InviteRequest("u13b-pending@acme.test"));
        await using var owner = await DesktopProgram.StartAsync(server, "u13b-owner@acme.test");
        using var context = owner.CreateContext();

        var page = context.Render<WorkspacePage>();
        await page.On("button:contains('Révoquer')", e => e.Click());
        page.WaitForAssertion(() => Assert.DoesNotContain("u13b-pending@acme.test", page.Markup));
        // Removing takes two clicks: the member's Retirer button, then the danger button in a list
        // item.
        await page.On("button[aria-label='Retirer u13b-stays@acme.test']", e => e.Click());
        await page.On("li button.danger", e => e.Click());
        page.WaitForAssertion(() => Assert.DoesNotContain("u13b-stays@acme.test", page.Markup));

        using var leaving = MemberContext(members[1]);
        var memberPage = leaving.Render<WorkspacePage>();
        // Leaving also takes two clicks in section.an-row: its first button, then its danger
        // button.
        await memberPage.On("section.an-row button", e => e.Click());
        await memberPage.On("section.an-row button.danger", e => e.Click());
        memberPage.WaitForAssertion(() => Assert.EndsWith("/workspace", leaving.Services.GetRequiredService<NavigationManager>().Uri));
        // After leaving, the member's current workspace is the personal one.
        Assert.True((await new HttpWorkspacesApi(members[1]).GetCurrentAsync()).IsPersonal);

        // The owner switches back to the personal workspace from the switcher: the session's tenant follows.
        var personal = (await new HttpWorkspacesApi(ownerHttp).ListMineAsync()).Single(w => w.IsPersonal).Id;
        // Rendered in the owner's context, so the change must reach the program's
        // DesktopAuthService session.
        var switcher = context.Render<WorkspaceSwitcher>();
        await switcher.On("select", e => e.Change(personal.ToString()));
        switcher.WaitForAssertion(() => Assert.Equal(personal, owner.Services.GetRequiredService<DesktopAuthService>().Session!.TenantId));
    }

    /// <summary>The second person's screens over their own Http clients.</summary>
    private static BunitContext MemberContext(HttpClient http)
    {
        var context = new BunitContext();
        // Loose mode answers any JS call with defaults, as no interop is set up here.
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        context.Services.AddLocalization();
        // Only these services are registered, so pages rendered here get nothing else from the
        // program.
        context.Services.AddSingleton<IWorkspacesApi>(new HttpWorkspacesApi(http));
        context.Services.AddSingleton<JalraFen.Contracts.Notes.IClassificationApi>(new HttpClassificationApi(http));
        context.Services.AddScoped<ClassificationStore>();
        context.Services.AddScoped<IAppShell, WebAppShell>();
        return context;
    }
}
