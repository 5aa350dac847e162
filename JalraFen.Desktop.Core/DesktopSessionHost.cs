using JalraFen.Desktop.Core.Auth;
using JalraFen.Desktop.Core.Offline;

namespace JalraFen.Desktop.Core;

/// <summary>
/// Mise en route du client : restauration de la session et synchronisation, dans
/// un seul ordre partagé par les hôtes de bureau.
/// </summary>
/// <remarks>
/// À chaque changement de session, le coffre local est fermé si plus aucune
/// session n'existe, ou ouvert pour un nouvel utilisateur ou locataire, puis la
/// synchronisation est arrêtée ou relancée en conséquence.
/// </remarks>
public sealed class DesktopSessionHost : IAsyncDisposable
{
    private readonly DesktopAuthService auth;
    private readonly LocalNoteStore store;
    private readonly SyncScheduler scheduler;
    private DesktopSession? opened;

    public DesktopSessionHost(DesktopAuthService auth, LocalNoteStore store, SyncScheduler scheduler)
    {
        this.auth = auth;
        this.store = store;
        this.scheduler = scheduler;
        auth.SessionChanged += OnSessionChanged;
    }

    /// <summary>Restauration en tâche de fond de démarrage.</summary>
    public Task<bool> Startup { get; private set; } = Task.FromResult(false);

    /// <summary>Lance la restauration ; n'attend pas.</summary>
    public void Start() => Startup = RestoreAsync();

    public async ValueTask DisposeAsync()
    {
        auth.SessionChanged -= OnSessionChanged;
        // The handler is detached first so no session change can restart the scheduler after it
        // stops.
        await scheduler.StopAsync();
    }

    private async Task<bool> RestoreAsync()
    {
        try
        {
            // A restore failure from file access or decryption is treated as having no saved
            // session rather than crashing startup; other exceptions still fault the startup task.
            return await auth.TryRestoreAsync(CancellationToken.None);
        }
        catch (Exception exception) when (
            exception is System.IO.IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            return false;
        }
    }

    private void OnSessionChanged()
    {
        var session = auth.Session;
        if (session is null)
        {
            // Stopping is not awaited because this handler is synchronous; the store closes while
            // the scheduler may still be winding down.
            _ = scheduler.StopAsync();
            store.Close();
            opened = null;
            return;
        }

        // The store is reopened only when the user or tenant changes; a refreshed session for the
        // same account keeps the open store.
        if (opened is null || opened.UserId != session.UserId || opened.TenantId != session.TenantId)
        {
            store.Open(session);
            opened = session;
        }

        // Start is called on every non-null session change, including a refresh for the same
        // account.
        scheduler.Start();
    }
}
