/*
 * Tests note sharing between two members of a team. The owner's side is the share dialog and
 * comments panel rendered in the owner's program. The member's side is reached through its HTTP
 * APIs, a bare bUnit context, or the member's own desktop program. The share level is changed
 * between steps to see what each level allows: listing at Read, commenting at Comment, saving at
 * Edit, and a refused autosave once it is lowered back to Read.
 */
using Bunit;
using JalraFen.Client;
using JalraFen.Contracts;
using JalraFen.Contracts.Notes;
using JalraFen.Contracts.Sharing;
using JalraFen.Tests.Desktop;
using JalraFen.Tests.Support;
using JalraFen.UI.Components.Notes;
using JalraFen.UI.Components.Sharing;
using JalraFen.Desktop.Core.Offline;
using Microsoft.Extensions.DependencyInjection;

namespace JalraFen.Tests.Jobs;

/// <summary>U7: a note shared with a colleague of the team at a level, and its comments.</summary>
[Collection(nameof(DesktopProgramTests))]
public class SharingTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task U7_ShareDialog_SetsALevel_TheMemberListsTheNote_AndCommentsPanelAddsAndDeletes()
    {
        var (_, members) = await Team.CreateAsync(server, "u7-owner@acme.test", "u7-member@acme.test");
        await using var owner = await DesktopProgram.StartAsync(server, "u7-owner@acme.test");
        using var context = owner.CreateContext();
        var note = await owner.Services.GetRequiredService<INotesApi>().CreateAsync(new CreateNoteRequest("Budget", "# Budget", null, null, DateTimeOffset.Now, null));

        // The dialog is opened as the author. Each change of the select is saved right away, as
        // the status message after every change shows.
        var dialog = context.Render<ShareDialog>(p => p.Add(x => x.NoteId, note.Id).Add(x => x.NoteTitle, note.Title).Add(x => x.IsAuthor, true));
        await dialog.On("select.an-select", e => e.Change("Read"));
        dialog.WaitForAssertion(() => Assert.Equal("Partage mis à jour.", dialog.Find("[role=status]").TextContent));
        // Team.CreateAsync returns the member's HTTP client, so the listing is checked on the
        // server as the member sees it.
        Assert.Contains(await new HttpNotesApi(members[0]).ListAsync(new NoteQuery(View: NoteListView.Shared)), n => n.Id == note.Id);
        var memberSharing = new HttpSharingApi(members[0]);
        // At Read the member can list the note, but adding a comment is forbidden.
        await Assert.ThrowsAsync<ApiForbiddenException>(() => memberSharing.AddCommentAsync(note.Id, new AddCommentRequest("Lu.")));

        await dialog.On("select.an-select", e => e.Change("Comment"));
        dialog.WaitForAssertion(() => Assert.Equal("Partage mis à jour.", dialog.Find("[role=status]").TextContent));
        Assert.Equal(ShareLevelDto.Comment, (await memberSharing.GetAccessAsync(note.Id)).Level);
        // The member's panel runs in a separate context holding only localization and the member's
        // sharing API, so its comment is posted as the member.
        using var member = new BunitContext();
        member.Services.AddLocalization();
        member.Services.AddSingleton<ISharingApi>(memberSharing);
        var panel = member.Render<CommentsPanel>(p => p.Add(x => x.NoteId, note.Id).Add(x => x.CanComment, true));
        await panel.On("textarea", e => e.Input("D'accord pour le budget."));
        await panel.On("form", e => e.Submit());
        panel.WaitForAssertion(() => Assert.Contains("D'accord pour le budget.", panel.Find("li").TextContent));

        // The author moderates the thread: the comment is deleted.
        var ownerPanel = context.Render<CommentsPanel>(p => p.Add(x => x.NoteId, note.Id).Add(x => x.CanModerate, true));
        // With moderation on, the owner's panel shows a delete button inside the comment's list
        // item.
        await ownerPanel.On("li button", e => e.Click());
        ownerPanel.WaitForAssertion(() => Assert.Empty(ownerPanel.FindAll("li")));
        // The member's own listing confirms that the deletion reached the server.
        Assert.Empty(await memberSharing.ListCommentsAsync(note.Id));
    }

    [Fact]
    public async Task U7_ANoteRaisedToEdit_SavesFromTheMembersProgram_ThoughTheLastSyncKeptRead()
    {
        var (ownerHttp, _) = await Team.CreateAsync(server, "u7e-owner@acme.test", "u7e-member@acme.test");
        var ownerNotes = new HttpNotesApi(ownerHttp);
        var ownerSharing = new HttpSharingApi(ownerHttp);
        var note = await ownerNotes.CreateAsync(new CreateNoteRequest("Plan", "Version 1", null, null, DateTimeOffset.Now, null));
        var memberId = (await new HttpWorkspacesApi(ownerHttp).GetCurrentAsync()).Members.Single(m => !m.IsMe).UserId;
        await ownerSharing.ShareAsync(note.Id, new ShareRequest(memberId, ShareLevelDto.Read));
        await using var member = await DesktopProgram.StartAsync(server, "u7e-member@acme.test");
        // The member's program syncs while the share is still Read, so its local copy records that
        // level.
        await member.Services.GetRequiredService<SyncScheduler>().SyncNowAsync();

        await ownerSharing.ShareAsync(note.Id, new ShareRequest(memberId, ShareLevelDto.Edit));
        // What the note editor does: it asks for the access when it opens the note, then saves.
        Assert.Equal(ShareLevelDto.Edit, (await member.Services.GetRequiredService<ISharingApi>().GetAccessAsync(note.Id)).Level);
        // The save goes through the member program's API and is accepted even though the last sync
        // kept Read. The owner then reads the new content.
        await member.Services.GetRequiredService<INotesApi>().SaveAsync(note.Id, new SaveNoteRequest(note.Title, "Version 2", note.Font, [], note.Version));

        Assert.Equal("Version 2", (await ownerNotes.GetAsync(note.Id)).Content);
    }

    [Fact]
    public async Task U7_AnAutosaveRefusedOnceTheShareIsLoweredToRead_KeepsTheEditUnsaved_AndSaysWhy()
    {
        var (ownerHttp, _) = await Team.CreateAsync(server, "u7r-owner@acme.test", "u7r-member@acme.test");
        var ownerSharing = new HttpSharingApi(ownerHttp);
        var note = await new HttpNotesApi(ownerHttp).CreateAsync(new CreateNoteRequest("Plan", "Version 1", null, null, DateTimeOffset.Now, null));
        var memberId = (await new HttpWorkspacesApi(ownerHttp).GetCurrentAsync()).Members.Single(m => !m.IsMe).UserId;
        await ownerSharing.ShareAsync(note.Id, new ShareRequest(memberId, ShareLevelDto.Edit));
        await using var member = await DesktopProgram.StartAsync(server, "u7r-member@acme.test");
        using var context = member.CreateContext();
        // The editor opens the note while the share is still Edit.
        var editor = context.Render<NoteEditor>(p => p.Add(e => e.NoteId, note.Id));
        editor.WaitForElement("textarea.an-source");

        // The level is lowered after the editor has loaded, so the typed text leads to a save the
        // server refuses. The editor keeps the text marked unsaved and shows the read-only banner.
        await ownerSharing.ShareAsync(note.Id, new ShareRequest(memberId, ShareLevelDto.Read));
        await editor.On("textarea.an-source", e => e.Input("Version 2"));

        // Waits up to five seconds for the refused save to show in the status.
        editor.WaitForAssertion(() => Assert.Equal("Modifications non enregistrées", editor.Find(".an-save-status.bad").TextContent), TimeSpan.FromSeconds(5));
        Assert.Equal("Cette note vous est partagée en lecture seule.", editor.Find(".an-banner.bad").TextContent);
    }
}
