using JalraFen.Contracts.Notes;

namespace JalraFen.Contracts.Templates;

/// <summary>
/// One line of the template list; GetAsync loads the rest.
/// </summary>
public sealed record TemplateSummaryDto(Guid Id, string Name, string? Description, DateTimeOffset UpdatedAt);

/// <summary>
/// A template in full; Version is sent back as SaveTemplateRequest.ExpectedVersion.
/// </summary>
public sealed record TemplateDto(
    Guid Id,
    string Name,
    string Description,
    string Body,
    NoteFontDto Font,
    IReadOnlyList<string> DefaultTags,
    IReadOnlyList<string> RequiredSections,
    string AiInstructions,
    int Version,
    DateTimeOffset UpdatedAt);

public sealed record CreateTemplateRequest(string Name);
