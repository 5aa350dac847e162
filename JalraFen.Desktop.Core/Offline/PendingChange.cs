namespace JalraFen.Desktop.Core.Offline;

/// <summary>
/// Modification locale en attente de synchronisation : sa nature, la version sur
/// laquelle elle repose et l'instant où elle a été faite.
/// </summary>
public sealed record PendingChange(PendingKind Kind, int BaseVersion, DateTimeOffset ChangedAt);
