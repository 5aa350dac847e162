/*
 * Tests how the desktop behaves with the server unreachable: session restore, the bearer handler
 * sending nothing while offline, and the local store's pending-count event on close. Each test
 * builds its own ConnectivityState and in-memory stores.
 */
using System.Net;
using JalraFen.Desktop.Core;
using JalraFen.Desktop.Core.Auth;
using JalraFen.Desktop.Core.Offline;

namespace JalraFen.Tests.Desktop;

public class DesktopOfflineRulesTests
{
    [Fact]
    public async Task UnreachableServer_RestoreIsFalse_ConnectivityOffline_TokenKept()
    {
        // A free port with nothing listening, so the connection fails.
        var port = TestNetwork.FreePort();
        var tokens = new MemoryTokenStore { Token = "jeton" };
        var connectivity = new ConnectivityState();
        var auth = new DesktopAuthService(new DesktopOptions { ServerUrl = new Uri($"http://127.0.0.1:{port}/") },
            tokens, new NoBrowser(), connectivity, new HttpClient(), TimeProvider.System, null);

        // The failed restore keeps the stored token and marks connectivity offline. With no
        // session, asking for an access token throws SessionExpiredException.
        Assert.False(await auth.TryRestoreAsync(CancellationToken.None));
        Assert.Equal((false, "jeton"), (connectivity.IsOnline, tokens.Token));
        await Assert.ThrowsAsync<SessionExpiredException>(() => auth.GetAccessTokenAsync(CancellationToken.None));
    }

    [Fact]
    public async Task BearerTokenHandler_WhileOffline_ThrowsWithoutSending()
    {
        var connectivity = new ConnectivityState();
        connectivity.ReportOffline();
        var auth = new DesktopAuthService(new DesktopOptions(), new MemoryTokenStore(), new NoBrowser(), connectivity,
            new HttpClient(), TimeProvider.System, null);
        var inner = new CountingHandler();
        using var client = new HttpClient(new BearerTokenHandler(auth, connectivity) { InnerHandler = inner });

        // The handler throws OfflineException before passing the request on, and the counting
        // inner handler shows that nothing was sent.
        await Assert.ThrowsAsync<OfflineException>(() => client.GetAsync("http://127.0.0.1/api/notes"));
        Assert.Equal(0, inner.Calls);
    }

    [Fact]
    public void ClosingTheStore_RaisesPendingChanged_WithNothingPending()
    {
        // A fresh temporary directory and an in-memory key store keep this store apart from other
        // tests.
        var store = new LocalNoteStore(new DesktopOptions { DataDirectory = Directory.CreateTempSubdirectory().FullName },
            new LocalEncryption(new MemoryKeyStore()));
        store.Open(new DesktopSession(Guid.NewGuid(), Guid.NewGuid(), "a@example.test"));
        var note = new JalraFen.Contracts.Notes.NoteDto(Guid.NewGuid(), "t", "c", null, default, [], false, false, 0,
            DateTimeOffset.UtcNow, DateTimeOffset.UtcNow);
        // One pending create is saved before the handler is attached, so only the event raised by
        // Close is recorded.
        store.SaveNote(note, new PendingChange(PendingKind.Create, 0, DateTimeOffset.UtcNow));
        var counts = new List<int>();
        store.PendingChanged += () => counts.Add(store.PendingCount);

        store.Close();

        // Close is expected to raise PendingChanged exactly once, with PendingCount already 0 at
        // that moment.
        Assert.Equal([0], counts);
    }

    private sealed class NoBrowser : IBrowserLauncher
    {
        /// <summary>
        /// Any attempt to open a browser fails the test.
        /// </summary>
        public Task OpenAsync(Uri uri) => throw new InvalidOperationException("No browser in this test.");
    }

    private sealed class CountingHandler : HttpMessageHandler
    {
        public int Calls { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Calls++;
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK));
        }
    }
}
