namespace JalraFen.Contracts.Notes;

/// <summary>One level of the classification taxonomy.</summary>
public sealed record ClassificationLevelDto(
    Guid Id,
    string Name,
    ClassificationColorDto Color,
    string? Marking,
    string? Description,
    bool IsDefault,
    bool Watermark,
    // Wire default keeps older SPA bundles deserialising during a rolling deploy.
    ClassificationEmailPolicyDto EmailPolicy = ClassificationEmailPolicyDto.Allowed,
    bool AllowExports = true);
