using JalraFen.Contracts;

namespace JalraFen.Desktop.Core;

/// <summary>
/// Une action exige le serveur alors que le client est hors ligne.
/// </summary>
public sealed class OfflineException : ApiException
{
    public OfflineException() : base("Hors ligne : cette action sera disponible une fois reconnecté.")
    {
    }

    public OfflineException(string message) : base(message)
    {
    }

    /// <summary>
    /// The inner exception keeps the underlying network error available for diagnosis.
    /// </summary>
    public OfflineException(string message, Exception innerException) : base(message, innerException)
    {
    }

    /// <remarks>
    /// Code distinct de 401 : c'est le client qui conçoit l'erreur. Un 401
    /// signifierait « ouvrez une session » et provoquerait un écran de
    /// connexion sans aucun rapport avec l'incident.
    /// </remarks>
    public override int StatusCode => 503;
}
