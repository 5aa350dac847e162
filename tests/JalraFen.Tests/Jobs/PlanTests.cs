/*
 * Drives the plan page inside a started desktop program on the shared server fixture, with one
 * account per test so each test sees only its own workspace's plan. The billing state is set in
 * two ways: by writing the server store directly, or through the admin API. Each test then checks
 * what the page's chip and sections show.
 */
using Bunit;
using JalraFen.Client;
using JalraFen.Contracts.Admin;
using JalraFen.Contracts.Billing;
using JalraFen.Tests.Desktop;
using JalraFen.Tests.Support;
using JalraFen.UI.Pages;

namespace JalraFen.Tests.Jobs;

/// <summary>U15: the plan page on the desktop, against the billing stand-in (which answers unpaid).</summary>
[Collection(nameof(DesktopProgramTests))]
public class PlanTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task U15_PlanPage_ShowsFree_AndSendsBuyingToTheWeb()
    {
        await using var app = await DesktopProgram.StartAsync(server, "plan@jalrafen.test");
        using var context = app.CreateContext();

        var page = context.Render<PlanPage>();

        page.WaitForAssertion(() => Assert.Equal("Gratuit", page.Find("header .an-chip").TextContent));
        Assert.Contains("L'abonnement se souscrit depuis la version web.", page.Find(".an-offers").TextContent);
        // On the desktop the offers section shows the sentence about subscribing on the web and
        // contains no button at all.
        Assert.Empty(page.FindAll(".an-offers button"));
    }

    [Fact]
    public async Task PlanPage_ShowsTheBillingRefusal_WhenAPaidPlanIsCancelled()
    {
        await using var app = await DesktopProgram.StartAsync(server, "paid@jalrafen.test");
        // The test's own call: a paid plan, so the subscription's actions show.
        lock (server.Store.Sync)
        {
            // The store is shared with the running server, so the write is made under its Sync
            // lock. The entry marks the workspace as a paid Pro plan before the page is rendered,
            // so the subscription section has actions to show.
            var workspace = server.Store.Current(server.Store.FindUser("paid@jalrafen.test")!.Id).Workspace;
            server.Store.BilledPlans[workspace.Id] = (PlanTierDto.Pro, PlanSourceDto.Paid);
        }
        using var context = app.CreateContext();
        var page = context.Render<PlanPage>();
        // Two clicks in the subscription section, first its button and then its danger button. The
        // expected alert is the refusal the page shows when the server declines the cancellation.
        await page.On("section[aria-labelledby='sub-title'] button", e => e.ClickAsync(new()));

        await page.On("section[aria-labelledby='sub-title'] button.danger", e => e.ClickAsync(new()));

        page.WaitForAssertion(() => Assert.Equal("Les paiements ne sont pas activés sur ce serveur.", page.Find("[role=alert]").TextContent));
    }

    [Fact]
    public async Task PlanPage_StaysFree_AfterAnAdminGrant_ThatTheAdminListShows()
    {
        await using var app = await DesktopProgram.StartAsync(server, "granted@jalrafen.test");
        var admin = new HttpAdminApi(await server.SignInAsync(ServerFixture.AdminEmail));
        var workspace = (await admin.ListWorkspacesAsync()).Single(w => w.OwnerEmail == "granted@jalrafen.test");
        await admin.GrantPlanAsync(workspace.Id, new GrantPlanRequest("Pro", 1, null));
        using var context = app.CreateContext();

        var page = context.Render<PlanPage>();

        // Comparing the whole chip list, not a single element, proves that exactly one chip shows
        // and that it reads free even though the grant exists.
        page.WaitForAssertion(() => Assert.Equal(["Gratuit"], page.FindAll("header .an-chip").Select(c => c.TextContent)));
        // Read afterwards, the admin list carries the grant as Pro with a complimentary source, so
        // the grant took effect on the server while the page kept showing free.
        Assert.Contains(await admin.ListWorkspacesAsync(), w => w.Id == workspace.Id && w is { Plan: "Pro", PlanSource: "Complimentary" });
    }
}
