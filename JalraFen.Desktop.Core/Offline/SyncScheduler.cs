using JalraFen.Contracts;
using JalraFen.Desktop.Core.Auth;

namespace JalraFen.Desktop.Core.Offline;

/// <summary>
/// Synchronisation en arrière-plan : au lancement, au retour du réseau,
/// après les écritures locales (rafale regroupée sur trois secondes) et sur la
/// relance manuelle « Synchroniser maintenant ». Les déclencheurs passent tous
/// par <see cref="NoteSynchronizer.SyncAsync" />.
/// </summary>
public sealed class SyncScheduler(
    NoteSynchronizer synchronizer,
    LocalNoteStore store,
    ConnectivityState connectivity,
    DesktopOptions options) : IAsyncDisposable
{
    private readonly NoteSynchronizer _synchronizer = synchronizer;
    private readonly LocalNoteStore _store = store;
    private readonly ConnectivityState _connectivity = connectivity;
    private readonly DesktopOptions _options = options;

    /// <summary>Délai de regroupement des écritures en rafale.</summary>
    private static readonly TimeSpan PendingDelay = TimeSpan.FromSeconds(3);

    /// <summary>Pause entre deux tentatives tant que l'API est injoignable.</summary>
    private static readonly TimeSpan OfflineRetry = TimeSpan.FromSeconds(30);

    private CancellationTokenSource? loop;
    private CancellationTokenSource? debounce;
    private Task? running;

    public void Start()
    {
        // A second Start is ignored, so handlers are never subscribed twice.
        if (this.loop is not null)
        {
            return;
        }

        this.loop = new CancellationTokenSource();
        this._connectivity.Changed += this.OnConnectivityChanged;
        this._store.PendingChanged += this.OnPendingChanged;
        this.running = this.RunAsync(this.loop.Token);
    }

    public async Task StopAsync()
    {
        // Unsubscribing first stops events from starting new syncs while the loop is being
        // cancelled.
        this._connectivity.Changed -= this.OnConnectivityChanged;
        this._store.PendingChanged -= this.OnPendingChanged;
        if (this.loop is { } lifetime)
        {
            // Taken at once, so a second Stop (sign-out, then disposal) or a new Start never
            // reaches this loop again.
            var running = this.running;
            this.loop = null;
            await lifetime.CancelAsync();
            try
            {
                // Waits for the loop to finish before disposing its token source, which the
                // running delay still uses.
                await (running ?? Task.CompletedTask);
            }
            catch (OperationCanceledException)
            {
            }

            lifetime.Dispose();
        }

        this.debounce?.Dispose();
        this.debounce = null;
    }

    /// <summary>Relance manuelle : autorise aussi une nouvelle tentative réseau.</summary>
    public Task<SyncResult> SyncNowAsync(CancellationToken cancellationToken = default)
    {
        // A manual sync bypasses any offline back-off held by the connectivity state, and its
        // errors reach the caller, unlike background runs.
        this._connectivity.AllowRetry();
        return this._synchronizer.SyncAsync(cancellationToken);
    }

    public async ValueTask DisposeAsync() => await this.StopAsync();

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            await this.SafeSyncAsync(cancellationToken);
            // Hors ligne : on ne retente qu'à faible cadence.
            await Task.Delay(this._connectivity.IsOnline ? this._options.SyncInterval : OfflineRetry, cancellationToken);
        }
    }

    private void OnConnectivityChanged(bool online)
    {
        if (online && this.loop is { } lifetime)
        {
            // Retour du réseau : on rejoue tout de suite plutôt qu'au cycle suivant.
            _ = this.SafeSyncAsync(lifetime.Token);
        }
    }

    private void OnPendingChanged()
    {
        // Nothing is scheduled when the scheduler is stopped, the queue is empty or the network is
        // down; the network's return triggers its own sync.
        if (this.loop is not { } lifetime || this._store.PendingCount == 0 || !this._connectivity.IsOnline)
        {
            return;
        }

        // Écritures en rafale : une seule synchronisation après la dernière.
        this.debounce?.Cancel();
        this.debounce?.Dispose();
        // Linked to the loop token so StopAsync also cancels a pending debounced sync.
        CancellationTokenSource burst = this.debounce = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        var token = burst.Token;
        _ = Task.Run(async () =>
        {
            await Task.Delay(PendingDelay, token);
            await this.SafeSyncAsync(token);
        }, token);
    }

    private async Task SafeSyncAsync(CancellationToken cancellationToken)
    {
        try
        {
            await this._synchronizer.SyncAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Arrêt du planificateur.
        }
        catch (Exception exception) when (exception is ApiException or HttpRequestException or SessionExpiredException or IOException
                                              or UnauthorizedAccessException)
        {
            // Échec transitoire : le prochain déclencheur retentera.
        }
    }
}
