namespace JalraFen.Desktop.Core.Auth;

/// <summary>Ouvre une adresse dans le navigateur du système (page de connexion, compte).</summary>
public interface IBrowserLauncher
{
    Task OpenAsync(Uri uri);
}
