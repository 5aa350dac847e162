/*
 * Drives the owner's activity page over a team from Team.CreateAsync plus 100 extra audit entries
 * for the member. It checks that the first page shows exactly 100 rows, that "load more" keeps the
 * applied query when a filter was changed but not submitted, that filtering by the workspace
 * category and the member leaves the two entries the team setup wrote, that the CSV export holds
 * those entries, and that a date bound excludes everything.
 */
using System.Text;
using Bunit;
using JalraFen.Client;
using JalraFen.Contracts.Sharing;
using JalraFen.Tests.Desktop;
using JalraFen.Tests.Support;
using JalraFen.UI.Pages;

namespace JalraFen.Tests.Jobs;

/// <summary>U14: the owner's audit trail of the team, filtered, paged and exported.</summary>
[Collection(nameof(DesktopProgramTests))]
public class ActivityTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task U14_ActivityPage_FiltersByUserAndCategory_LoadsMore_AndExportsTheCsv()
    {
        var (ownerHttp, members) = await Team.CreateAsync(server, "u14-owner@acme.test", "u14-member@acme.test");
        var team = (await new HttpWorkspacesApi(ownerHttp).GetCurrentAsync()).Id;
        // The member's own user id, read from the member's view of the workspace through IsMe.
        var memberId = (await new HttpWorkspacesApi(members[0]).GetCurrentAsync()).Members.Single(m => m.IsMe).UserId;
        for (var i = 0; i < 100; i++)
        {
            // 100 entries, so together with the setup's own entries there is more than one page.
            server.Store.Audit(team, memberId, "note.updated", $"Note {i}");
        }
        await using var owner = await DesktopProgram.StartAsync(server, "u14-owner@acme.test");
        using var context = owner.CreateContext();
        var page = context.Render<ActivityPage>();

        // The first page stops at 100 rows although more entries exist.
        page.WaitForAssertion(() => Assert.Equal(100, page.FindAll("tbody tr").Count));
        // A filter changed but not applied leaves "load more" on the rows shown.
        await page.On("form select", e => e.Change("workspace"));
        await page.On("button:contains('Afficher plus')", e => e.Click());
        page.WaitForAssertion(() => Assert.True(page.FindAll("tbody tr").Count > 100));

        await page.On("form select", e => e.Change("workspace"));
        // The second select is the user filter.
        await page.On("form select", e => e.Change(memberId.ToString()), 1);
        await page.On("form", e => e.Submit());
        // Only the workspace.switched and workspace.joined entries from the team setup match the
        // member and this category.
        page.WaitForAssertion(() => Assert.Equal(2, page.FindAll("tbody tr").Count));
        await page.On("button:contains('Exporter en CSV')", e => e.Click());
        page.WaitForAssertion(() => Assert.Single(context.JSInterop.Invocations["jalrafen.downloadBytes"]));
        // The second argument of the download call is the CSV bytes; splitting on CRLF leaves an
        // empty last element after the final line break.
        var csv = Encoding.UTF8.GetString((byte[])context.JSInterop.Invocations["jalrafen.downloadBytes"].Single().Arguments[1]!).Split("\r\n");
        Assert.Equal("date,utilisateur,action,cible", csv[0]);
        // Column 2 is the action; [1..^1] skips the header and the trailing empty element, and the
        // order shown puts switched before joined.
        Assert.Equal(["workspace.switched", "workspace.joined"], csv[1..^1].Select(line => line.Split(',')[2]));

        // Yesterday's date, despite the name; the entries were all written during this run.
        var today = DateOnly.FromDateTime(DateTime.Now).AddDays(-1).ToString("yyyy-MM-dd");
        // The second date input, with yesterday's date, leaves no row.
        await page.On("input[type=date]", e => e.Change(today), 1);
        await page.On("form", e => e.Submit());
        page.WaitForAssertion(() => Assert.Empty(page.FindAll("tbody tr")));
    }
}
