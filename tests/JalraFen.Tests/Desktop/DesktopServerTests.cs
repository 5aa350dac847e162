using System.Net;
using JalraFen.Client;
using JalraFen.Contracts.Notes;
using JalraFen.Contracts.Sharing;
using JalraFen.Desktop.Core;
using JalraFen.Desktop.Core.Auth;
using JalraFen.Desktop.Core.Offline;
using JalraFen.Tests.Support;
using Microsoft.AspNetCore.WebUtilities;

namespace JalraFen.Tests.Desktop;

/// <summary>The desktop's jobs through DesktopAuthService and the offline layer, against the server stand-in.</summary>
public class DesktopServerTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so this state does not carry from one test
    /// to the next.
    /// </summary>
    private readonly ConnectivityState connectivity = new();

    [Fact]
    public async Task SignIn_Restore_SignOut_AndARevokedDevice()
    {
        var tokens = new MemoryTokenStore();
        var browser = new Browser("d1@jalrafen.test");
        var auth = Service(tokens, browser);
        var changes = 0;
        auth.SessionChanged += () => changes++;

        // Signing in opens the Browser, which drives the server's page through to the loopback
        // callback.
        await auth.SignInAsync(CancellationToken.None);

        // The sign-in raises one SessionChanged, and the callback page shown in the browser
        // confirms it.
        Assert.Equal(("d1@jalrafen.test", 1), (auth.Session?.Email, changes));
        Assert.Contains("Connexion terminée", browser.CallbackPage);
        // The stored refresh token is kept so it can be put back after the device is revoked.
        var saved = Assert.IsType<string>(tokens.Token);
        // A second service restores the same session from the shared token store, with no browser.
        var restored = Service(tokens);
        Assert.True(await restored.TryRestoreAsync(CancellationToken.None));
        Assert.Equal(auth.Session, restored.Session);

        await restored.SignOutAsync(CancellationToken.None);
        Assert.Equal((null, null), (tokens.Token, restored.Session));

        // This uses the first service, which is still signed in after the second one signs out.
        var devices = new HttpAccountDataApi(Api(auth));
        await devices.RevokeDeviceAsync(Assert.Single(await devices.ListDevicesAsync()).Id);
        // The revoked device's access token gets a 401 and its refresh is refused: the session ends.
        await Assert.ThrowsAsync<SessionExpiredException>(() => devices.ListDevicesAsync());
        // The count reaches 2: one change for the sign-in and one for the forced end.
        Assert.Equal((null, 2), (auth.Session, changes));
        // The refresh token saved before the revocation is put back. Restoring with it fails, and
        // the store is cleared.
        tokens.Token = saved;
        Assert.False(await Service(tokens).TryRestoreAsync(CancellationToken.None));
        Assert.Null(tokens.Token);
    }

    [Fact]
    public async Task BearerTokenHandler_RetriesOnceWithAFreshToken_AfterA401()
    {
        var auth = await SignedInAsync("handler@jalrafen.test");
        // The current access token is fetched so it can be removed on the server's side.
        var expired = await auth.GetAccessTokenAsync(CancellationToken.None);
        var statuses = new List<HttpStatusCode>();
        var devices = new HttpAccountDataApi(Api(auth, new Recording(statuses)));
        lock (server.Store.Sync)
        {
            // The server no longer honours the access token (expired there); the desktop still holds it.
            server.Store.AccessTokens.Remove(expired);
        }

        // One ListDevicesAsync call succeeds from the caller's view, while Recording sees a 401
        // followed by a 200 from the retried request.
        Assert.Single(await devices.ListDevicesAsync());

        Assert.Equal([HttpStatusCode.Unauthorized, HttpStatusCode.OK], statuses);
        // A new access token has replaced the one that was removed.
        Assert.NotEqual(expired, await auth.GetAccessTokenAsync(CancellationToken.None));
    }

    [Fact]
    public async Task RefreshSession_AfterAWorkspaceSwitch_GivesTheNewTenant()
    {
        var auth = await SignedInAsync("team@jalrafen.test");
        var changes = 0;
        auth.SessionChanged += () => changes++;
        var workspaces = new HttpWorkspacesApi(Api(auth));
        var team = await workspaces.CreateTeamAsync(new CreateWorkspaceRequest("Équipe"));
        await workspaces.SwitchAsync(team.Id);

        // Refreshing after the switch gives the team's tenant id and raises one SessionChanged.
        await auth.RefreshSessionAsync(CancellationToken.None);

        Assert.Equal((team.Id, 1), (auth.Session?.TenantId, changes));
    }

    [Fact]
    public async Task OfflineWork_IsPushedWhenTheServerIsBack_AndAConflictKeepsADatedCopy()
    {
        var auth = await SignedInAsync("d3@jalrafen.test");
        // TcpRelay forwards traffic to the server, and setting Down cuts it, so the desktop sees
        // the network fail.
        using var network = new TcpRelay(server.BaseAddress);
        var http = Api(auth, address: network.Address);
        var remote = new HttpNotesApi(http);
        var store = OpenStore(auth);
        var notes = new OfflineNotesApi(remote, store, auth, TimeProvider.System);
        // The synchronizer's notes, folders, templates and sharing clients all use the same
        // relayed client as the rest of the test.
        var scheduler = new SyncScheduler(new NoteSynchronizer(remote, new HttpFoldersApi(http), new HttpTemplatesApi(http),
            new HttpSharingApi(http), store, TimeProvider.System), store, connectivity, new DesktopOptions());
        // This note is created online, so plan.Version is the version both devices start from.
        var plan = await notes.CreateAsync(new CreateNoteRequest("Plan", "v1", null));

        network.Down = true;
        var offline = await notes.CreateAsync(new CreateNoteRequest("Hors ligne", "écrite sans réseau", null));
        // Both offline writes go to the local store: a pending create and a pending edit based on
        // plan.Version.
        await notes.SaveAsync(plan.Id, new SaveNoteRequest("Plan", "modifié hors ligne", plan.Font, plan.Tags, plan.Version));
        Assert.Equal((false, 2), (connectivity.IsOnline, store.PendingCount));
        // Meanwhile the same note is changed from another device.
        var elsewhere = new HttpNotesApi(await server.SignInAsync("d3@jalrafen.test"));
        await elsewhere.SaveAsync(plan.Id, new SaveNoteRequest("Plan", "modifié ailleurs", plan.Font, plan.Tags, plan.Version));

        network.Down = false;
        var result = await scheduler.SyncNowAsync();

        // The offline note is pushed, and the edit of Plan conflicts, leaving nothing pending. The
        // server keeps "modifié ailleurs", the local edit returns as a copy titled "Plan (conflit
        // hors ligne …", and the local store takes the server's content.
        Assert.Equal((1, 1, 0), (result.Pushed, result.Conflicts, store.PendingCount));
        var titles = (await elsewhere.ListAsync(new NoteQuery())).Select(n => n.Title).ToList();
        Assert.Contains("Hors ligne", titles);
        Assert.Contains(titles, t => t.StartsWith("Plan (conflit hors ligne ", StringComparison.Ordinal));
        Assert.Equal("modifié ailleurs", store.GetNote(plan.Id)?.Content);
        // The note created offline is deleted through the id it was created with.
        store.DeleteNote(offline.Id);
        Assert.Null(store.GetNote(offline.Id));
    }

    [Fact]
    public async Task AttachmentCache_ServesAnImageOffline_AfterOneOnlineRead()
    {
        var auth = await SignedInAsync("d4@jalrafen.test");
        using var network = new TcpRelay(server.BaseAddress);
        var http = Api(auth, address: network.Address);
        var note = await new HttpNotesApi(http).CreateAsync(new CreateNoteRequest("Image", "", null));
        // The offline read is expected to report image/png for these bytes.
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3];
        var attachment = await new HttpAttachmentsApi(http).UploadAsync(note.Id, "point.png", png);
        var cache = new AttachmentCache(http, OpenStore(auth));
        // The first read goes online and fills the cache's local store.
        Assert.Equal(png, (await cache.GetAsync(attachment.Id, CancellationToken.None))?.Content);

        network.Down = true;

        // With the relay down, the same read is answered from the store.
        var offline = await cache.GetAsync(attachment.Id, CancellationToken.None);
        Assert.Equal("image/png", offline?.Type);
        Assert.Equal(png, offline?.Content);
    }

    /// <summary>
    /// Each service gets its own free loopback port for its sign-in callback. Without a browser
    /// given, a Browser with an empty email is used.
    /// </summary>
    private DesktopAuthService Service(ITokenStore tokens, IBrowserLauncher? browser = null) =>
        new(new DesktopOptions { ServerUrl = server.BaseAddress, LoopbackPort = TestNetwork.FreePort() },
            tokens, browser ?? new Browser(""), connectivity, new HttpClient(), TimeProvider.System, null);

    private async Task<DesktopAuthService> SignedInAsync(string email)
    {
        var auth = Service(new MemoryTokenStore(), new Browser(email));
        await auth.SignInAsync(CancellationToken.None);
        return auth;
    }

    /// <summary>The API client as the desktop joins it: bearer handler over the network.</summary>
    private HttpClient Api(DesktopAuthService auth, HttpMessageHandler? inner = null, Uri? address = null) =>
        new(new BearerTokenHandler(auth, connectivity) { InnerHandler = inner ?? new SocketsHttpHandler() })
        {
            // The relay tests pass network.Address so every call goes through the TcpRelay.
            BaseAddress = address ?? server.BaseAddress,
        };

    private static LocalNoteStore OpenStore(DesktopAuthService auth)
    {
        // Each store gets its own temporary directory and an in-memory key.
        var store = new LocalNoteStore(new DesktopOptions { DataDirectory = Directory.CreateTempSubdirectory().FullName },
            new LocalEncryption(new MemoryKeyStore()));
        // The store opens for the signed-in session, so auth must already be signed in.
        store.Open(auth.Session!);
        return store;
    }

    /// <summary>Plays the person's browser: the authorize page, the email form, then the redirect to the loopback callback.</summary>
    private sealed class Browser(string email) : IBrowserLauncher
    {
        public string CallbackPage { get; private set; } = "";

        public async Task OpenAsync(Uri uri)
        {
            // A plain client with no bearer handler, as a browser holds no API token.
            using var http = new HttpClient();
            (await http.GetAsync(uri)).EnsureSuccessStatusCode();
            // The form is the query of the opened URL plus the email, posted to "authorize"
            // resolved against that URL. The client follows the redirect, so the body read
            // afterwards is the loopback callback's page.
            var form = QueryHelpers.ParseQuery(uri.Query).ToDictionary(q => q.Key, q => q.Value.ToString());
            form["email"] = email;
            using var callback = await http.PostAsync(new Uri(uri, "authorize"), new FormUrlEncodedContent(form));
            CallbackPage = await callback.Content.ReadAsStringAsync();
        }
    }

    /// <summary>Passes requests to the network and notes each answer's status.</summary>
    private sealed class Recording(List<HttpStatusCode> statuses) : DelegatingHandler(new SocketsHttpHandler())
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The status is recorded after the SocketsHttpHandler answers, so every attempt,
            // retries included, is listed in order.
            var response = await base.SendAsync(request, cancellationToken);
            statuses.Add(response.StatusCode);
            return response;
        }
    }
}
