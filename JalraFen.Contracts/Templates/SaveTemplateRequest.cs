/*
 * Carries the data of a request to save a template as one immutable positional record.
 */
using JalraFen.Contracts.Notes;

namespace JalraFen.Contracts.Templates;

/// <summary>
/// Description, Font, DefaultTags, RequiredSections and AiInstructions are declared nullable; Name
/// and Body are not.
/// </summary>
public sealed record SaveTemplateRequest(
    string Name,
    string? Description,
    string Body,
    NoteFontDto? Font,
    IReadOnlyList<string>? DefaultTags,
    IReadOnlyList<string>? RequiredSections,
    string? AiInstructions,
    int ExpectedVersion);
