namespace JalraFen.Desktop.Core.Offline;

/// <summary>
/// Nature d'une modification en attente : note créée hors ligne, inconnue du serveur,
/// ou note existante modifiée.
/// </summary>
public enum PendingKind
{
    Create,
    Update,
}
