namespace JalraFen.Contracts.Notes;

/// <summary>
/// One level in a save request. Id null means a new level.
/// </summary>
/// <param name="Id">Existing identifier, or null for a new level.</param>
/// <param name="Name">Display name.</param>
/// <param name="Color">Swatch color.</param>
/// <param name="Marking">Marking text.</param>
/// <param name="Description">CUI category breakdown.</param>
/// <param name="Watermark">Whether exports are watermarked.</param>
/// <param name="EmailPolicy">Email policy; null means keep the existing level's policy.</param>
/// <param name="AllowExports">Whether exports are permitted; null means keep the existing level's setting.</param>
public sealed record ClassificationLevelInput(
    Guid? Id,
    string Name,
    ClassificationColorDto Color,
    string Marking,
    string Description,
    bool Watermark,
    ClassificationEmailPolicyDto? EmailPolicy = null,
    bool? AllowExports = null);

/// <summary>Policy block within a save request.</summary>
/// <param name="Domains">Organization email domains.</param>
/// <param name="LabelEmails">Whether outgoing mail is labeled with the marking.</param>
/// <param name="RequireDowngradeReason">Whether downgrades require a reason.</param>
public sealed record ClassificationPolicyInput(
    IReadOnlyList<string> Domains,
    bool LabelEmails,
    bool RequireDowngradeReason);

/// <summary>Request to save the entire classification configuration.</summary>
/// <param name="Levels">Levels ordered most permissive to most restrictive.</param>
/// <param name="DefaultIndex">Index of the default level.</param>
/// <param name="Policy">Organization-wide policy; null means keep the existing policy.</param>
public sealed record SaveClassificationRequest(
    IReadOnlyList<ClassificationLevelInput> Levels,
    int DefaultIndex,
    ClassificationPolicyInput? Policy = null);

/// <summary>Request to set one note's classification.</summary>
/// <param name="ClassificationId">Target level, or null for Unclassified.</param>
/// <param name="IsPrivate">Move into the Private notebook.</param>
/// <param name="Reason">Downgrade justification.</param>
public sealed record ClassifyNoteRequest(
    Guid? ClassificationId,
    bool IsPrivate,
    string? Reason = null);
