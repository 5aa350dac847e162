/*
 * Exercises the sending side of the desktop program: the SMTP settings card, the share dialog's
 * e-mail tab, its download tab, and the connections card with the dialog's two export tabs. Each
 * test starts its own account in a program on the shared server fixture. Results are checked on
 * screen and in what the fixture records, namely the store's outbox and the JS interop calls used
 * for mail links and downloads. The dialog receives the note's id, title and content as
 * parameters, so one test saves the content through the API first to keep the server's copy and
 * the dialog in step.
 */
using System.IO.Compression;
using Bunit;
using JalraFen.Contracts.Diffusion;
using JalraFen.Contracts.Notes;
using JalraFen.Tests.Desktop;
using JalraFen.Tests.Support;
using JalraFen.UI.Components.Sharing;
using Microsoft.Extensions.DependencyInjection;

namespace JalraFen.Tests.Jobs;

/// <summary>U8: a note sent by e-mail (server or mail app), downloaded, and exported to Nextcloud and BookStack.</summary>
[Collection(nameof(DesktopProgramTests))]
public class SendingTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task U8_SmtpSettingsCard_SavesAndTests_ShareDialogSends_AndTheLevelRefusesAnOutsideAddress()
    {
        // Creates a team with an owner and one member. Later, under the organization-only level,
        // the member's address is accepted and an outside one is refused.
        await Team.CreateAsync(server, "u8-owner@acme.test", "u8-member@acme.test");
        await using var owner = await DesktopProgram.StartAsync(server, "u8-owner@acme.test");
        using var context = owner.CreateContext();

        // The card is rendered as seen by an owner. Its fields are found by class and type, the
        // host being the monospace input and the sender the e-mail input.
        var card = context.Render<SmtpSettingsCard>(p => p.Add(x => x.IsOwner, true));
        await card.On("input.mono", e => e.Change("smtp.acme.test"));
        await card.On("input[type=email]", e => e.Change("notes@acme.test"));
        await card.On("button.primary", e => e.Click());
        card.WaitForAssertion(() => Assert.Equal("Enregistré", card.Find("[role=status]").TextContent));
        // The second, non-primary button sends a test e-mail, and the outbox shows it going to the
        // signed-in owner.
        await card.On("button:not(.primary)", e => e.Click());
        card.WaitForAssertion(() => Assert.Equal("E-mail de test envoyé.", card.Find("[role=status]").TextContent));
        Assert.Equal(["u8-owner@acme.test"], server.Store.Outbox[^1].To);

        var notes = owner.Services.GetRequiredService<INotesApi>();
        var note = await notes.CreateAsync(new CreateNoteRequest("Devis", "Montant : 1200 €", null, null, DateTimeOffset.Now, null));
        // Takes the first level whose e-mail policy keeps mail inside the organization, then
        // classifies the note at that level with the private flag off.
        var confidential = (await owner.Services.GetRequiredService<IClassificationApi>().GetAsync()).Levels
            .First(l => l.EmailPolicy == ClassificationEmailPolicyDto.OrganizationOnly);
        await notes.ClassifyAsync(note.Id, new ClassifyNoteRequest(confidential.Id, false));
        var dialog = context.Render<ShareDialog>(p => p.Add(x => x.NoteId, note.Id).Add(x => x.NoteTitle, note.Title)
            .Add(x => x.NoteContent, note.Content).Add(x => x.ClassificationId, confidential.Id));
        // The send button starts disabled, and waiting for it to enable keeps the next input from
        // racing the dialog's load.
        dialog.WaitForElement("button.primary:not([disabled])");
        await dialog.On("input[type=text]", e => e.Change("u8-member@acme.test"));
        await dialog.On("form", e => e.Submit());
        dialog.WaitForAssertion(() => Assert.Equal("E-mail envoyé.", dialog.Find("[role=status]").TextContent));
        Assert.Equal(["u8-member@acme.test"], server.Store.Outbox[^1].To);
        Assert.Contains("Montant : 1200 €", server.Store.Outbox[^1].Body);

        // A comma-separated list with one outside address is refused as a whole. The outbox's last
        // message is still the earlier one sent to the member alone.
        await dialog.On("input[type=text]", e => e.Change("u8-member@acme.test, quelqu-un@ailleurs.example"));
        await dialog.On("form", e => e.Submit());
        dialog.WaitForAssertion(() => Assert.Contains("quelqu-un@ailleurs.example refusé", dialog.Find("[role=alert]").TextContent));
        Assert.Equal(["u8-member@acme.test"], server.Store.Outbox[^1].To);

        // A semicolon also splits recipients; with two inside addresses the message goes to both,
        // in the order typed.
        await dialog.On("input[type=text]", e => e.Change("u8-member@acme.test; u8-owner@acme.test"));
        await dialog.On("form", e => e.Submit());
        dialog.WaitForAssertion(() => Assert.Equal(["u8-member@acme.test", "u8-owner@acme.test"], server.Store.Outbox[^1].To));
    }

    [Fact]
    public async Task U8_ShareDialog_PreparesTheMailtoLink_AndDownloadsTheMarkdown_AndTheZipWithItsImage()
    {
        await using var owner = await DesktopProgram.StartAsync(server, "u8-files@acme.test");
        using var context = owner.CreateContext();
        var note = await owner.Services.GetRequiredService<INotesApi>().CreateAsync(new CreateNoteRequest("Schéma", "Voir :", null, null, DateTimeOffset.Now, null));
        var image = await owner.Services.GetRequiredService<IAttachmentsApi>().UploadAsync(note.Id, "schema.png",
            Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg=="));
        // The note content links the uploaded image through the Markdown the upload returned, and
        // the note is saved so the server's copy matches what the dialog is given.
        var content = "Voir :\n\n" + image.Markdown;
        await owner.Services.GetRequiredService<INotesApi>().SaveAsync(note.Id, new SaveNoteRequest(note.Title, content, note.Font, [], note.Version));
        var dialog = context.Render<ShareDialog>(p => p.Add(x => x.NoteId, note.Id).Add(x => x.NoteTitle, note.Title).Add(x => x.NoteContent, content));

        dialog.WaitForElement("button.primary:not([disabled])");
        await dialog.On("input[type=text]", e => e.Change("ami@exemple.org"));
        await dialog.On("button.primary", e => e.Click());
        // With an address typed, the primary button opens a mailto link through JS interop. The
        // address and subject are percent-encoded, and the subject carries the title after a
        // bracketed prefix.
        dialog.WaitForAssertion(() => Assert.StartsWith("mailto:ami%40exemple.org?subject=%5BINTERNE%5D%20Sch%C3%A9ma&body=",
            (string)context.JSInterop.Invocations["jalrafen.mail.open"].Single().Arguments[0]!));

        await dialog.On("[role=tab]:last-child", e => e.Click());
        await dialog.On("button:contains('.md')", e => e.Click());
        // The Markdown download takes its file name from the title, and its content has the
        // image's relative URL made absolute against the server's base address.
        dialog.WaitForAssertion(() => Assert.Equal(["Schéma.md", content.Replace(image.Url, new Uri(server.BaseAddress, image.Url).AbsoluteUri)],
            context.JSInterop.Invocations["jalrafen.download"].Single().Arguments));
        await dialog.On("button:contains('ZIP')", e => e.Click());
        dialog.WaitForAssertion(() => Assert.Single(context.JSInterop.Invocations["jalrafen.downloadBytes"]));
        // The ZIP bytes are the second interop argument; the archive holds the Markdown file and
        // the image under an attachments folder.
        using var zip = new ZipArchive(new MemoryStream((byte[])context.JSInterop.Invocations["jalrafen.downloadBytes"].Single().Arguments[1]!));
        Assert.Equal(["Schéma.md", "attachments/schema.png"], zip.Entries.Select(e => e.FullName));
    }

    [Fact]
    public async Task U8_ConnectionsCard_SavesAndTests_AndShareDialogExportsToNextcloudAndBookStack()
    {
        await using var owner = await DesktopProgram.StartAsync(server, "u8-cloud@acme.test");
        using var context = owner.CreateContext();
        var card = context.Render<ConnectionsCard>();
        // Each tuple holds one connection's fieldset index, URL, login and secret. The fieldset's
        // inputs are filled in that order and its primary button then saves them.
        foreach (var (index, url, login, secret) in new[] { (0, "https://cloud.acme.test", "u8", "app-pass"), (1, "https://wiki.acme.test", "jeton", "secret") })
        {
            string[] values = [url, login, secret];
            for (var i = 0; i < values.Length; i++)
            {
                await card.On("fieldset", f => f.QuerySelectorAll("input")[i].Change(values[i]), index);
            }
            await card.On("fieldset", f => f.QuerySelector("button.primary")!.Click(), index);
            // One more OK chip should appear after each save, so the count goes from 1 to 2.
            card.WaitForAssertion(() => Assert.Equal(index + 1, card.FindAll(".an-chip.ok[role=status]").Count));
        }
        // The first chip names the host of the first URL and the login used.
        Assert.StartsWith("Connecté à cloud.acme.test en tant que u8", card.FindAll(".an-chip.ok[role=status]")[0].TextContent);

        var note = await owner.Services.GetRequiredService<INotesApi>().CreateAsync(new CreateNoteRequest("Rapport", "# Rapport", null, null, DateTimeOffset.Now, null));
        var dialog = context.Render<ShareDialog>(p => p.Add(x => x.NoteId, note.Id).Add(x => x.NoteTitle, note.Title).Add(x => x.NoteContent, note.Content));
        await dialog.On("[role=tab]:nth-child(2)", e => e.Click());
        await dialog.On("form", e => e.Submit());
        // The second tab exports to the first connection, and the status shows a file path built
        // from the login, a JalraFen folder and the note title with .md.
        dialog.WaitForAssertion(() => Assert.Equal("Note exportée : https://cloud.acme.test/remote.php/dav/files/u8/JalraFen/Rapport.md",
            dialog.Find("[role=status]").TextContent));

        await dialog.On("[role=tab]:nth-child(3)", e => e.Click());
        // The third tab exports to the second connection after choosing the option with value 1 in
        // its select, and the page URL it returns starts under that book.
        await dialog.On("select:has(option[value='1'])", e => e.Change("1"));
        await dialog.On("form", e => e.Submit());
        dialog.WaitForAssertion(() => Assert.StartsWith("Note exportée : https://wiki.acme.test/books/1/page/", dialog.Find("[role=status]").TextContent));
    }
}
