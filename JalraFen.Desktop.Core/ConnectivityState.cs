namespace JalraFen.Desktop.Core;

/// <summary>
/// Signal de disponibilité du serveur pour l'application de bureau. Il ne mesure
/// pas Internet ou le réseau du système : seul le résultat des requêtes vers
/// JalraFen compte, ce qui reflète ce que l'utilisateur peut réellement faire.
/// </summary>
/// <remarks>
/// <para>
/// Hors ligne, <see cref="ShouldTryNetwork"/> autorise un nouvel essai du serveur
/// une fois <see cref="RetryDelay"/> écoulé depuis le dernier échec, ou dès que
/// <see cref="AllowRetry"/> a été appelé.
/// </para>
/// <para>
/// Chaque changement réel d'état, et seulement ceux-là, déclenche
/// <see cref="Changed"/>, hors du verrou.
/// </para>
/// </remarks>
public sealed class ConnectivityState
{
    /// <summary>
    /// Délai observé avant de retenter le serveur après un échec : vingt secondes.
    /// </summary>
    public static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(20);

    private readonly TimeProvider clock;
    private readonly Lock sync = new();

    private bool offline;
    private DateTimeOffset? lastFailure;

    public ConnectivityState(TimeProvider clock) => this.clock = clock;

    public ConnectivityState() : this(TimeProvider.System) { }

    /// <summary>
    /// Etat affiché dans l'interface. Concerne l'affichage seulement ; la décision
    /// d'essayer le réseau passe par <see cref="ShouldTryNetwork"/>.
    /// </summary>
    public bool IsOnline { get { lock (sync) return !offline; } }

    /// <summary>
    /// Vrai s'il faut essayer le serveur maintenant : l'état est en ligne, aucun
    /// échec n'est retenu, ou le délai depuis l'échec le plus récent est écoulé.
    /// </summary>
    public bool ShouldTryNetwork
    {
        get
        {
            lock (sync)
            {
                // While online, every request may try the network; the delay only applies after a
                // failure.
                if (!offline) return true;
                // Le délai évite de solliciter le serveur en continu pendant une panne.
                return lastFailure is not { } failed || clock.GetUtcNow() - failed >= RetryDelay;
            }
        }
    }

    /// <summary>Une requête vers le serveur a réussi : il est joignable.</summary>
    public void ReportOnline()
    {
        // The change flag is computed under the lock but the event is raised after it, so handlers
        // can call back into this class without deadlocking.
        bool changed;
        lock (sync)
        {
            changed = offline;
            offline = false;
            lastFailure = null;
        }

        // Only a real transition from offline raises the event; repeated successes while online
        // stay silent.
        if (changed) Changed?.Invoke(true);
    }

    /// <summary>
    /// Le serveur est injoignable : réseau coupé, délai dépassé ou erreur de
    /// serveur.
    /// </summary>
    public void ReportOffline()
    {
        bool changed;
        lock (sync)
        {
            changed = !offline;
            offline = true;
            // Every failure, even when already offline, moves the retry window forward, so a
            // failed retry waits another full twenty seconds.
            lastFailure = clock.GetUtcNow();
        }

        // Only the first failure raises the event; later failures just refresh the timestamp.
        if (changed) Changed?.Invoke(false);
    }

    /// <summary>
    /// Autorise un nouvel essai immédiat du serveur, sans attendre la fin du délai.
    /// </summary>
    public void AllowRetry()
    {
        lock (sync)
        {
            // The offline flag stays set, so the display remains offline until a request actually
            // succeeds; only the wait is lifted.
            lastFailure = null;
        }
    }

    /// <summary>
    /// Vrai au retour en ligne, faux à la transition vers hors ligne. Un seul
    /// événement par transition réelle, lancé hors du verrou.
    /// </summary>
    public event Action<bool>? Changed;
}
