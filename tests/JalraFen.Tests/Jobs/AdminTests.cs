/*
 * Tests the admin page in the desktop program. The admin blocks an account from its row, and a
 * later token request for that account gets 403 Forbidden. Any other user sees only the forbidden
 * banner.
 */
using Bunit;
using JalraFen.Tests.Desktop;
using JalraFen.Tests.Support;
using JalraFen.UI.Pages;

namespace JalraFen.Tests.Jobs;

/// <summary>U16: the admin page, reached at /admin on the desktop.</summary>
[Collection(nameof(DesktopProgramTests))]
public class AdminTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task U16_AdminPage_BlocksAnAccount_WhoseSignInIsThenRefused()
    {
        // Signing in once creates the account, so it is listed on the admin page.
        await server.GetTokensAsync("blocked@jalrafen.test");
        await using var app = await DesktopProgram.StartAsync(server, ServerFixture.AdminEmail);
        using var context = app.CreateContext();
        var page = context.Render<AdminPage>();
        // A function, so each use finds the row again after a render has replaced its elements.
        var row = () => page.FindAll("tbody tr").Single(r => r.TextContent.Contains("blocked@jalrafen.test"));
        page.WaitForAssertion(() => row());
        // The row's first button opens the block step; the danger button then confirms it.
        await row().QuerySelector("button")!.ClickAsync(new());

        await row().QuerySelector("button.danger")!.ClickAsync(new());

        // The row now offers to unblock, so the block is saved.
        page.WaitForAssertion(() => Assert.Contains("Débloquer", row().TextContent));
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => server.GetTokensAsync("blocked@jalrafen.test"));
        // The server refuses a new sign-in with 403 rather than another error status.
        Assert.Equal(System.Net.HttpStatusCode.Forbidden, refused.StatusCode);
    }

    [Fact]
    public async Task AdminPage_ShowsTheForbiddenBanner_ToAnyOtherUser()
    {
        await using var app = await DesktopProgram.StartAsync(server, "member@jalrafen.test");
        using var context = app.CreateContext();

        var page = context.Render<AdminPage>();

        page.WaitForAssertion(() => Assert.Equal("Cette page est réservée aux administrateurs de la plateforme.", page.Find("[role=alert]").TextContent));
    }
}
