namespace JalraFen.Contracts.Notes;

/// <summary>The organisation's data-handling policy, as the SPA reads it to gate controls.</summary>
public sealed record ClassificationPolicyDto(IReadOnlyList<string> Domains, IReadOnlyList<string> EffectiveDomains, bool LabelEmails, bool RequireDowngradeReason);
