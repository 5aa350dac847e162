/*
 * Runs the account card in the desktop program against the server fixture. The first test adds a
 * second device for the same account, ages it and revokes it from the card. The second test shows
 * that deleting the account needs the account's own address, then signs the program out. Both
 * tests read the server's in-memory store under its Sync lock to check the outcome.
 */
using Bunit;
using JalraFen.Desktop.Core.Auth;
using JalraFen.Tests.Desktop;
using JalraFen.Tests.Support;
using JalraFen.UI.Components.Account;
using Microsoft.Extensions.DependencyInjection;

namespace JalraFen.Tests.Jobs;

/// <summary>U17: my devices and my account, from the desktop program.</summary>
[Collection(nameof(DesktopProgramTests))]
public class AccountDataTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task U17_AccountDataCard_RevokesAnotherDevice()
    {
        await using var app = await DesktopProgram.StartAsync(server, "devices@jalrafen.test");
        // A second sign-in for the same address creates the other device whose refresh token
        // identifies it in the store.
        var other = await server.GetTokensAsync("devices@jalrafen.test");
        // The other device was last used days ago: it is listed last.
        lock (server.Store.Sync)
        {
            server.Store.Devices.Values.Single(d => d.RefreshToken == other.RefreshToken).LastUsedAt = server.Store.Now.AddDays(-3);
        }
        using var context = app.CreateContext();
        var card = context.Render<AccountDataCard>();
        // Two rows: this program's own device and the one just created.
        card.WaitForAssertion(() => Assert.Equal(2, card.FindAll("li").Count));

        // Index 1 is the aged device, which is sorted after this program's own device.
        await card.FindAll("li button")[1].ClickAsync(new());

        card.WaitForAssertion(() => Assert.Single(card.FindAll("li")));
        lock (server.Store.Sync)
        {
            Assert.DoesNotContain(server.Store.Devices.Values, d => d.RefreshToken == other.RefreshToken);
        }
        // Revoking another device leaves this program's own session in place.
        Assert.NotNull(app.Services.GetRequiredService<DesktopAuthService>().Session);
    }

    [Fact]
    public async Task DeletingTheAccount_NeedsItsEmail_AndThenSignsTheProgramOut()
    {
        await using var app = await DesktopProgram.StartAsync(server, "leaving@jalrafen.test");
        using var context = app.CreateContext();
        var card = context.Render<AccountDataCard>();
        card.WaitForElement("li");
        // Opens the delete form in the danger fieldset.
        await card.On("fieldset button.danger", e => e.ClickAsync(new()));

        // A wrong address shows the alert and deletes nothing; the matching one is then typed into
        // the same form.
        await card.Find("input[type=email]").ChangeAsync(new() { Value = "someone@else.test" });
        await card.Find("form").SubmitAsync();
        Assert.Equal("L'adresse saisie ne correspond pas à ce compte.", card.Find("[role=alert]").TextContent);
        await card.Find("input[type=email]").ChangeAsync(new() { Value = "leaving@jalrafen.test" });
        await card.Find("form").SubmitAsync();

        // Waited for, because the sign-out follows the delete asynchronously.
        card.WaitForAssertion(() => Assert.Null(app.Services.GetRequiredService<DesktopAuthService>().Session));
        lock (server.Store.Sync)
        {
            Assert.Null(server.Store.FindUser("leaving@jalrafen.test"));
        }
    }
}
