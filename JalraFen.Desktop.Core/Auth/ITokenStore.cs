namespace JalraFen.Desktop.Core.Auth;

/// <summary>
/// Stockage protégé du jeton d'actualisation, seule donnée de session gardée sur le poste.
/// </summary>
public interface ITokenStore
{
    /// <summary>Le jeton enregistré, ou <c>null</c> hors session ou s'il est illisible.</summary>
    Task<string?> ReadAsync(CancellationToken cancellationToken);

    Task WriteAsync(string refreshToken, CancellationToken cancellationToken);

    Task ClearAsync(CancellationToken cancellationToken);
}
