namespace JalraFen.Desktop.Core.Auth;

/// <summary>
/// Canal qui remet à <see cref="DesktopAuthService"/> le rappel d'autorisation
/// (<c>redirect_uri?code=…&amp;state=…</c>) après la connexion dans le navigateur.
/// </summary>
public interface IAuthorizationReceiver
{
    /// <summary>
    /// Se met à l'écoute de <paramref name="redirectUri"/> avant de rendre la main, puis
    /// termine avec l'adresse complète du rappel reçu.
    /// </summary>
    Task<Uri> ReceiveAsync(Uri redirectUri, CancellationToken cancellationToken);
}
