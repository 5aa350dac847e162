namespace JalraFen.Desktop.Core.Offline;

/// <summary>
/// Résultat d'une synchronisation : notes envoyées et récupérées, suppressions appliquées,
/// conflits, et indicateur d'achèvement.
/// </summary>
public sealed record SyncResult(int Pushed, int Pulled, int Removed, int Conflicts, bool Completed);
