namespace JalraFen.Contracts.Notes;

/// <summary>
/// Pure classification behaviors shared by clients and server: badge prefixing, email enforcement,
/// and downgrade detection. No I/O — both sides get the one implementation.
/// </summary>
public static class ClassificationRules
{
    /// <summary>The bracketed header prefix for a level, e.g. CUI → "[CUI]".</summary>
    public static string SubjectPrefix(ClassificationLevelDto level)
    {
        ArgumentNullException.ThrowIfNull(level);
        return $"[{level.Name.ToUpperInvariant()}]";
    }

    /// <summary>Title or subject with the prefix applied exactly once.</summary>
    public static string WithPrefix(string? subject, ClassificationLevelDto level)
    {
        var prefix = SubjectPrefix(level);
        var trimmed = (subject ?? string.Empty).Trim();
        // The check ignores case, so "[cui] Memo" is kept as is rather than becoming "[CUI] [cui]
        // Memo".
        return trimmed.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            ? trimmed
            : $"{prefix} {trimmed}";
    }

    /// <summary>
    /// Recipients the level's email policy forbids: organization-only CUI may not go to external
    /// domains or addresses without a domain, forbidden may not be emailed at all.
    /// </summary>
    public static IReadOnlyList<string> RejectedRecipients(
        IEnumerable<string> recipients,
        ClassificationLevelDto level,
        IReadOnlyCollection<string> organizationDomains)
    {
        ArgumentNullException.ThrowIfNull(recipients);
        ArgumentNullException.ThrowIfNull(level);
        ArgumentNullException.ThrowIfNull(organizationDomains);
        return level.EmailPolicy switch
        {
            ClassificationEmailPolicyDto.OrganizationOnly =>
                [.. recipients.Where(r => DomainOf(r) is not { } domain
                    || !organizationDomains.Contains(domain, StringComparer.OrdinalIgnoreCase))],
            ClassificationEmailPolicyDto.Forbidden => [.. recipients],
            _ => [],
        };
    }

    /// <summary>
    /// Whether a change lowers a note's classification. Lowering is leaving the private
    /// notebook, or moving to a level that appears earlier in the configured list than the source
    /// (Unclassified sits before every level). Raising is always free.
    /// </summary>
    public static bool IsDowngrade(
        ClassificationSettingsDto settings,
        Guid? fromLevel,
        bool fromPrivate,
        Guid? toLevel,
        bool toPrivate)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // A move out of the private notebook is a downgrade even when the target level ranks
        // higher.
        return (fromPrivate && !toPrivate) || RankOf(settings, toLevel) < RankOf(settings, fromLevel);
    }

    /// <summary>
    /// Unclassified and ids that do not resolve rank -1, below index 0, so moving from a level to
    /// null is a downgrade and from null to any level is not.
    /// </summary>
    private static int RankOf(ClassificationSettingsDto settings, Guid? levelId)
        => settings.Levels.FirstOrDefault(l => l.Id == levelId) is { } level
            ? settings.Levels.ToList().IndexOf(level)
            : -1;

    /// <summary>The domain part of an email address, lower-cased; null when absent.</summary>
    public static string? DomainOf(string email)
    {
        var at = email?.LastIndexOf('@') ?? -1;
        return at < 0 || at == email!.Length - 1
            ? null
            : email.Substring(at + 1).Trim().ToLowerInvariant();
    }
}
