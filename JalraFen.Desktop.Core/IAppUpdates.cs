namespace JalraFen.Desktop.Core;

/// <summary>Mises à jour de l'application : recherche en arrière-plan et application.</summary>
public interface IAppUpdates
{
    /// <summary>Version téléchargée, prête à être appliquée ; <c>null</c> sinon.</summary>
    string? ReadyVersion { get; }

    /// <summary>Levé quand <see cref="ReadyVersion"/> change.</summary>
    event Action? Changed;

    /// <summary>Lance la recherche en arrière-plan.</summary>
    void Start();

    /// <summary>Applique la mise à jour prête et relance l'application.</summary>
    void ApplyAndRestart();
}
