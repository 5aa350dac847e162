using System.Diagnostics.CodeAnalysis;

namespace JalraFen.Contracts.Notes;

/// <summary>
/// The classification taxonomy an organisation offers, with the calling member's capability.
/// The server is authoritative (the gate also protects callers who bypass the UI); the edit controls
/// render only for those who can change the value.
/// </summary>
public sealed record ClassificationSettingsDto(
    IReadOnlyList<ClassificationLevelDto> Levels,
    bool CanEdit,
    // Wire default keeps an older SPA bundle deserialising during a rolling deploy.
    [property: SuppressMessage("Design", "CA1062:Validate arguments of public methods", Justification = "Set by the wire; optional during a rolling deploy.")]
    ClassificationPolicyDto? Policy = null)
{
    /// <summary>
    /// Resolves the level to render for a decoration id: the stored level when it is on the list
    /// (matched by id, never by name); otherwise the tenant default, else the first level. Null means the
    /// server returned a tenant with no levels; callers render none rather than guess.
    /// </summary>
    public ClassificationLevelDto? Resolve(Guid? classificationId) =>
        Levels.FirstOrDefault(l => l.Id == classificationId)
        ?? Levels.FirstOrDefault(l => l.IsDefault)
        ?? Levels.FirstOrDefault();
}
