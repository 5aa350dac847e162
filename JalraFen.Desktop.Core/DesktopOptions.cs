namespace JalraFen.Desktop.Core;

/// <summary>
/// Configuration du client résolue une fois au démarrage.
/// </summary>
public sealed class DesktopOptions
{
    /// <summary>
    /// URL racine du serveur.
    /// </summary>
    public Uri ServerUrl { get; set; } = new("https://localhost:7233/");

    /// <summary>Identifiant du client public d'authentification.</summary>
    public string ClientId { get; set; } = "jalrafen-desktop";

    /// <summary>Port du serveur temporaire de rappel sur l'hôte de rebouclage.</summary>
    public int LoopbackPort { get; set; } = 47321;

    /// <summary>Portées demandées ; <c>offline_access</c> obtient le jeton d'actualisation.</summary>
    public string Scopes { get; set; } = "openid profile email offline_access api";

    /// <summary>Répertoire par défaut des documents du poste.</summary>
    public string DataDirectory { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalraFen");

    /// <summary>Adresse que peut emprunter le rappel après une authentification.</summary>
    public Uri RedirectUri => new($"http://127.0.0.1:{LoopbackPort}/callback");

    /// <summary>
    /// Intervalle entre deux synchronisations en arrière-plan.
    /// </summary>
    public TimeSpan SyncInterval { get; set; } = TimeSpan.FromMinutes(2);
}
