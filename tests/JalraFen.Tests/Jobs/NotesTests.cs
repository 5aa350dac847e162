/*
 * Drives the notes screens in the desktop program against the server fixture, mostly checking
 * results through the program's own services or through a second client signed in separately. The
 * tests cover creating a note in a binder from its previous note, autosave and marking a note
 * done, sub-binders, moving an open note by drag and drop, restoring versions, a missing server
 * through TcpRelay, images served from the local cache, classification changes with a reason, the
 * level filter and save conflicts. The last theory renders ClassificationBadge alone in a plain
 * BunitContext to check when a reason is asked.
 */
using Bunit;
using JalraFen.Client;
using JalraFen.Contracts;
using JalraFen.Contracts.Auditing;
using JalraFen.Contracts.Notes;
using JalraFen.StandIns;
using JalraFen.Tests.Desktop;
using JalraFen.Tests.Support;
using JalraFen.UI.Components;
using JalraFen.UI.Components.Notes;
using JalraFen.UI.Pages;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace JalraFen.Tests.Jobs;

/// <summary>The notes jobs (U2–U6) through the desktop program's own services and the server stand-in.</summary>
[Collection(nameof(DesktopProgramTests))]
public class NotesTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task U2_NewNoteDialog_InABinder_CopiesThePreviousNote_AndTheListShowsIt()
    {
        await using var program = await DesktopProgram.StartAsync(server, "u2-new@jalrafen.test");
        var notes = program.Services.GetRequiredService<INotesApi>();
        var binder = await program.Services.GetRequiredService<IFoldersApi>().CreateAsync(new CreateFolderRequest("Hebdo", null));
        // The binder holds one note, so a new note in it has a previous note to copy from.
        await notes.CreateAsync(new CreateNoteRequest("Semaine 1", "Décisions prises", binder.Id));
        using var context = program.CreateContext();
        var navigation = context.Services.GetRequiredService<NavigationManager>();
        // Navigating before the render lets the page read the folder from the query.
        navigation.NavigateTo("notes?folder=" + binder.Id);
        var page = context.Render<NotesPage>();

        // The notes bar's primary button opens the new-note dialog, and the first pick is chosen.
        await page.On(".an-notes-nav button.primary", e => e.Click());
        await page.On(".an-pick", e => e.Click());
        // The binder has a previous note, so the dialog asks what to carry over: its text.
        page.WaitForElement("input[name=prepare-previous]");
        // The second option carries over the previous note's text.
        await page.On("input[name=prepare-previous]", e => e.Change(true), 1);
        // Waits until the choice is rendered as checked before confirming.
        page.WaitForAssertion(() => Assert.True(page.FindAll("input[name=prepare-previous]")[1].HasAttribute("checked")));
        await page.On(".an-prepare-foot button.primary", e => e.Click());

        // The page lists the new note, then opens it.
        var created = Guid.Empty;
        page.WaitForAssertion(() =>
        {
            Assert.Equal(2, page.FindAll(".an-note-item").Count);
            // After creation the page navigates to the new note, whose id is the last URL segment.
            Assert.True(Guid.TryParse(new Uri(navigation.Uri).Segments[^1], out created));
        });
        // Trimmed, because only the copied words are checked.
        Assert.Equal("Décisions prises", (await notes.GetAsync(created)).Content.Trim());
    }

    [Fact]
    public async Task U2_NoteEditor_AutosavesToTheServer_AndCtrlEnterMarksItDone()
    {
        await using var program = await DesktopProgram.StartAsync(server, "u2-edit@jalrafen.test");
        var note = await program.Services.GetRequiredService<INotesApi>().CreateAsync(new CreateNoteRequest("Plan", "", null));
        using var context = program.CreateContext();
        var editor = context.Render<NoteEditor>(p => p.Add(e => e.NoteId, note.Id));

        await editor.On("textarea.an-source", e => e.Input("## Objectifs"));
        editor.WaitForAssertion(() => Assert.Equal("Modifications non enregistrées", editor.Find(".an-save-status").TextContent));
        // Autosave has to finish within 5 s.
        editor.WaitForAssertion(() => Assert.Equal("Enregistré", editor.Find(".an-save-status").TextContent), TimeSpan.FromSeconds(5));
        // A separate sign-in reads the server's state independently of the program.
        var elsewhere = new HttpNotesApi(await server.SignInAsync("u2-edit@jalrafen.test"));
        Assert.Equal("## Objectifs", (await elsewhere.GetAsync(note.Id)).Content);
        // Two versions: the creation and the autosave.
        Assert.Equal(2, (await elsewhere.ListVersionsAsync(note.Id)).Count);

        // The shortcut comes from the page's script, outside any UI event: the done note shows read-only.
        await editor.InvokeAsync(() => editor.Instance.OnShortcut("enter"));
        // No textarea left: the done note is read-only.
        Assert.Empty(editor.FindAll("textarea"));
        // The done banner's button is enabled.
        Assert.False(editor.Find(".an-banner.ok button").HasAttribute("disabled"));
        Assert.True((await elsewhere.GetAsync(note.Id)).IsCompleted);
    }

    [Fact]
    public async Task U3_FolderTree_CreatesASubBinder()
    {
        await using var program = await DesktopProgram.StartAsync(server, "u3@jalrafen.test");
        var folders = program.Services.GetRequiredService<IFoldersApi>();
        var parent = await folders.CreateAsync(new CreateFolderRequest("Projets", null));
        var listed = await folders.ListAsync();
        using var context = program.CreateContext();
        // The tree receives the folder list and a link builder as parameters; it is not loaded by
        // the tree itself.
        var tree = context.Render<FolderTree>(p => p.Add(t => t.Folders, listed).Add(t => t.FolderHref, id => "notes?folder=" + id));

        await tree.On("button[aria-label='Nouveau sous-classeur']", e => e.Click());
        await tree.On(".an-tree-edit input", e => e.Change("Alpha"));
        // Waits until the typed name is bound before submitting, so the submit sends "Alpha".
        tree.WaitForAssertion(() => Assert.Equal("Alpha", tree.Find(".an-tree-edit input").GetAttribute("value")));
        await tree.On(".an-tree-edit", e => e.Submit());

        tree.WaitForAssertion(() => Assert.Empty(tree.FindAll(".an-tree-edit")));
        // The new binder is created under the existing one.
        Assert.Contains(await folders.ListAsync(), f => f is { Name: "Alpha" } && f.ParentId == parent.Id);
    }

    [Fact]
    public async Task U3_ANoteDroppedOnABinder_ShowsInItsOpenEditorTheTextSavedElsewhere()
    {
        await using var program = await DesktopProgram.StartAsync(server, "u3-drop@jalrafen.test");
        var binder = await program.Services.GetRequiredService<IFoldersApi>().CreateAsync(new CreateFolderRequest("Archives", null));
        var note = await program.Services.GetRequiredService<INotesApi>().CreateAsync(new CreateNoteRequest("Plan", "v1", null));
        using var context = program.CreateContext();
        var page = context.Render<NotesPage>(p => p.Add(x => x.NoteId, note.Id));
        page.WaitForElement("textarea.an-source");
        var elsewhere = new HttpNotesApi(await server.SignInAsync("u3-drop@jalrafen.test"));
        // The other client saves with the current version, so its save is accepted and the server
        // text changes.
        await elsewhere.SaveAsync(note.Id, new SaveNoteRequest("Plan", "modifié ailleurs", note.Font, note.Tags, note.Version));

        // Calls the drop handler directly with ids as strings, as a browser drop would pass them.
        await page.InvokeAsync(() => page.FindComponent<DragDropScope>().Instance.Drop(note.Id.ToString(), binder.Id.ToString()));

        // After the move the open editor reloads and shows the text saved elsewhere.
        page.WaitForAssertion(() => Assert.Equal("modifié ailleurs", page.Find("textarea.an-source").GetAttribute("value")));
        // The server has the note in the binder.
        Assert.Equal(binder.Id, (await elsewhere.GetAsync(note.Id)).FolderId);
    }

    [Fact]
    public async Task U4_VersionHistory_RestoresAnOlderVersion()
    {
        // The program talks to the server through the relay, so the test can cut the connection
        // with Down.
        using var relay = new TcpRelay(server.BaseAddress);
        await using var program = await DesktopProgram.StartAsync(server, "u4@jalrafen.test", relay.Address);
        var notes = program.Services.GetRequiredService<INotesApi>();
        var note = await notes.CreateAsync(new CreateNoteRequest("Plan", "v1", null));
        await notes.SaveAsync(note.Id, new SaveNoteRequest("Plan", "v2", note.Font, note.Tags, note.Version));
        NoteDto? restored = null;
        using var context = program.CreateContext();
        var history = context.Render<VersionHistory>(p => p.Add(h => h.NoteId, note.Id).Add(h => h.OnRestored, n => restored = n));

        history.WaitForAssertion(() => Assert.Equal(2, history.FindAll(".an-history-item").Count));
        // The second item is the older version, v1.
        await history.On(".an-history-item", e => e.Click(), 1);
        await history.On(".an-history-actions button.primary", e => e.Click());

        // The restore hands the restored note to OnRestored.
        history.WaitForAssertion(() => Assert.Equal("v1", restored?.Content));
        Assert.Equal("v1", (await notes.GetAsync(note.Id)).Content);
        // A version the server cannot send is said in the dialog.
        relay.Down = true;
        // Opening a version needs the server, which the relay now blocks.
        await history.On(".an-history-item", e => e.Click());
        history.WaitForAssertion(() => Assert.Contains("hors ligne", history.Find("[role=alert]").TextContent, StringComparison.OrdinalIgnoreCase));
    }

    [Fact]
    public async Task U5_AnUploadedImage_IsInsertedAsALink_ThatTheDesktopServesFromItsCache()
    {
        await using var program = await DesktopProgram.StartAsync(server, "u5@jalrafen.test");
        var note = await program.Services.GetRequiredService<INotesApi>().CreateAsync(new CreateNoteRequest("Image", "", null));
        // Serves the program's app on a system-chosen loopback port; StartAsync returns the real
        // address.
        await using var head = LoopbackHead.Create(program.App);
        var address = await head.StartAsync("http://127.0.0.1:0/");
        using var context = program.CreateContext();
        var editor = context.Render<NoteEditor>(p => p.Add(e => e.NoteId, note.Id));
        editor.WaitForElement("textarea.an-source");
        // The PNG signature followed by three filler bytes.
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3];

        // Calls the image handler directly, as the page's script would.
        await editor.InvokeAsync(() => editor.Instance.OnImageAdded("point.png", png));

        // The second argument of insertBlock is the markdown that was inserted.
        var markdown = (string)context.JSInterop.Invocations["insertBlock"].Single().Arguments[1]!;
        // The link is the text between the first "(" and the final character, which is ")".
        var link = markdown[(markdown.IndexOf('(') + 1)..^1];
        Assert.NotNull(AttachmentLinks.TryParse(link));
        using var browser = new HttpClient();
        // Fetching the link from the local host returns the uploaded bytes unchanged.
        Assert.Equal(png, await browser.GetByteArrayAsync(new Uri(address, link)));
    }

    [Fact]
    public async Task U6_ClassificationBadge_SendsTheReasonForADowngrade()
    {
        await using var program = await DesktopProgram.StartAsync(server, "u6@jalrafen.test");
        var notes = program.Services.GetRequiredService<INotesApi>();
        var levels = (await program.Services.GetRequiredService<IClassificationApi>().GetAsync()).Levels;
        var note = await notes.CreateAsync(new CreateNoteRequest("Budget", "", null));
        // The note starts at the last level in the list.
        await notes.ClassifyAsync(note.Id, new ClassifyNoteRequest(levels[^1].Id, false));
        using var context = program.CreateContext();
        var editor = context.Render<NoteEditor>(p => p.Add(e => e.NoteId, note.Id));

        await editor.On("button.an-cls-chip", e => e.Click());
        // The first option is levels[0], which is a downgrade from the last level.
        await editor.On(".an-cls-option", e => e.Click());
        await editor.On(".an-cls-reason textarea", e => e.Input("Publié sur le site"));
        // The submit button becomes enabled once a long enough reason is typed.
        editor.WaitForAssertion(() => Assert.False(editor.Find(".an-cls-reason button[type=submit]").HasAttribute("disabled")));
        await editor.On(".an-cls-reason", e => e.Submit());

        editor.WaitForAssertion(() => Assert.Contains(levels[0].Name, editor.Find(".an-cls-chip").TextContent));
        Assert.Equal(levels[0].Id, (await notes.GetAsync(note.Id)).ClassificationId);
        var activity = await program.Services.GetRequiredService<IActivityApi>().ListAsync(new ActivityQuery());
        // The audit entry's target joins the note title and the reason with " : ".
        Assert.Contains(activity.Entries, e => e is { Action: "note.classified", Target: "Budget : Publié sur le site" });
    }

    [Fact]
    public async Task U6_LevelFilter_ListsANewNoteUnderItsWorkspacesDefaultLevel()
    {
        await using var program = await DesktopProgram.StartAsync(server, "u6-filter@jalrafen.test");
        var levels = (await program.Services.GetRequiredService<IClassificationApi>().GetAsync()).Levels;
        // Created without a level, so it gets the workspace's default level.
        await program.Services.GetRequiredService<INotesApi>().CreateAsync(new CreateNoteRequest("Réunion", "", null));
        using var context = program.CreateContext();
        var page = context.Render<NotesPage>();

        page.WaitForElement(".an-note-item");
        await page.On("select.an-select.sm", e => e.Change(levels.Single(l => l.IsDefault).Id.ToString()));
        page.WaitForAssertion(() => Assert.Contains("Réunion", Assert.Single(page.FindAll(".an-note-item")).TextContent));
        await page.On("select.an-select.sm", e => e.Change(levels.First(l => !l.IsDefault).Id.ToString()));
        // Filtering by any other level lists nothing.
        page.WaitForAssertion(() => Assert.Empty(page.FindAll(".an-note-item")));
    }

    /// <summary>
    /// keepMine false reloads the server text; true saves the local text over it.
    /// </summary>
    [Theory]
    [InlineData(false, "modifié ailleurs")]
    [InlineData(true, "ma version")]
    public async Task NoteEditor_OnA409_ShowsTheConflict_ThenReloadsOrKeepsMine(bool keepMine, string expected)
    {
        await using var program = await DesktopProgram.StartAsync(server, $"conflict-{keepMine}@jalrafen.test");
        var note = await program.Services.GetRequiredService<INotesApi>().CreateAsync(new CreateNoteRequest("Plan", "v1", null));
        var elsewhere = new HttpNotesApi(await server.SignInAsync($"conflict-{keepMine}@jalrafen.test"));
        using var context = program.CreateContext();
        var editor = context.Render<NoteEditor>(p => p.Add(e => e.NoteId, note.Id));
        var textarea = editor.WaitForElement("textarea.an-source");
        // Saved elsewhere after the editor loaded, so the editor's save uses an outdated version.
        await elsewhere.SaveAsync(note.Id, new SaveNoteRequest("Plan", "modifié ailleurs", note.Font, note.Tags, note.Version));

        textarea.Input("ma version");
        editor.WaitForAssertion(() => Assert.Equal("Modifications non enregistrées", editor.Find(".an-save-status").TextContent));
        // The save shortcut triggers a save that conflicts with the newer server version.
        await editor.InvokeAsync(() => editor.Instance.OnShortcut("s"));

        // The local text is never sent over the other save; the person chooses.
        Assert.Equal("modifié ailleurs", (await elsewhere.GetAsync(note.Id)).Content);
        editor.WaitForElement(".an-banner.warn");
        // Button 0 reloads the server text; button 1 keeps the local text.
        editor.FindAll(".an-banner.warn button")[keepMine ? 1 : 0].Click();
        editor.WaitForAssertion(() => Assert.Equal("Enregistré", editor.Find(".an-save-status").TextContent));
        Assert.Empty(editor.FindAll(".an-banner.warn"));
        Assert.Equal(expected, editor.Find("textarea.an-source").GetAttribute("value"));
        // Either way, editor and server end with the same text.
        Assert.Equal(expected, (await elsewhere.GetAsync(note.Id)).Content);
    }

    [Theory]
    [InlineData(true, "Secret", "Public", true)]
    [InlineData(true, "Public", "Secret", false)]
    [InlineData(false, "Secret", "Public", false)]
    public async Task ClassificationBadge_AsksAReasonOnlyForADowngradeThePolicyCovers(bool policy, string from, string to, bool asks)
    {
        // Public comes before Secret, so moving from Secret to Public is the downgrade.
        ClassificationLevelDto[] levels = [new(Guid.NewGuid(), "Public", ClassificationColorDto.Green, "PUBLIC", null, true, false),
            new(Guid.NewGuid(), "Secret", ClassificationColorDto.Red, "SECRET", null, false, false)];
        // The last policy flag is the one the theory switches.
        var settings = new ClassificationSettingsDto(levels, false, new ClassificationPolicyDto([], [], false, policy));
        var sent = new List<ClassifyNoteRequest>();
        // A plain context with only localization is enough for the badge on its own.
        using var context = new BunitContext();
        context.Services.AddLocalization();
        // OnChange collects every request the badge sends.
        var badge = context.Render<ClassificationBadge>(p => p.Add(b => b.Settings, settings).Add(b => b.CanChange, true)
            .Add(b => b.ClassificationId, levels.Single(l => l.Name == from).Id).Add(b => b.OnChange, sent.Add));

        await badge.On("button.an-cls-chip", e => e.Click());
        badge.FindAll(".an-cls-option").Single(o => o.TextContent.Contains(to, StringComparison.Ordinal)).Click();

        // When a reason is asked, nothing is sent at the click.
        Assert.Equal(asks ? 0 : 1, sent.Count);
        if (asks)
        {
            await badge.On(".an-cls-reason textarea", e => e.Input("bof"));
            // "bof" is too short a reason, so submit stays disabled.
            Assert.True(badge.Find(".an-cls-reason button[type=submit]").HasAttribute("disabled"));
            await badge.On(".an-cls-reason textarea", e => e.Input("  Publié sur le site "));
            await badge.On(".an-cls-reason", e => e.Submit());
            // The reason is sent trimmed.
            Assert.Equal("Publié sur le site", Assert.Single(sent).Reason);
        }
    }
}
