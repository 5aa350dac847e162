/*
 * Tests the classification rules against settings with three levels, Public, Interne and Secret in
 * that order, where Interne is the default. IdOf turns a level name into that level's id, null
 * into null, and "Inconnu" into a fresh id that matches no level. These ids are fed to Resolve and
 * to ClassificationRules.
 */
using JalraFen.Contracts.Notes;

namespace JalraFen.Tests.Contracts;

public class ClassificationTests
{
    private static readonly ClassificationLevelDto Public = Level("Public", isDefault: false);
    private static readonly ClassificationLevelDto Interne = Level("Interne", isDefault: true);
    private static readonly ClassificationLevelDto Secret = Level("Secret", isDefault: false);
    /// <summary>
    /// The IsDowngrade rows expect a move from Secret to Public to count as a downgrade, which
    /// matches this list order.
    /// </summary>
    private static readonly ClassificationSettingsDto Settings = new([Public, Interne, Secret], CanEdit: true);

    /// <summary>
    /// Each call draws a new Guid, so two levels built here never share an id. Watermark is off and
    /// the email policy defaults to Allowed.
    /// </summary>
    private static ClassificationLevelDto Level(string name, bool isDefault, ClassificationEmailPolicyDto policy = ClassificationEmailPolicyDto.Allowed) =>
        new(Guid.NewGuid(), name, ClassificationColorDto.Gray, null, null, isDefault, Watermark: false, policy);

    private static Guid? IdOf(string? name) => name switch
    {
        null => null,
        "Inconnu" => Guid.NewGuid(),
        _ => Settings.Levels.Single(l => l.Name == name).Id,
    };

    /// <summary>
    /// The rows trace the fallback order. A known id gives its level. An unknown id gives the
    /// default, Interne. No id, with the default filtered out, gives the first remaining level,
    /// Public. An empty level list gives null.
    /// </summary>
    [Theory]
    [InlineData("Secret", "Public,Interne,Secret", "Secret")]
    [InlineData("Inconnu", "Public,Interne,Secret", "Interne")]
    [InlineData(null, "Public,Secret", "Public")]
    [InlineData(null, "", null)]
    public void Resolve_MatchesIdThenDefaultThenFirst(string? id, string levels, string? expected)
    {
        // Keeps only the named levels, in their original order. The `with` copy leaves the shared
        // Settings untouched. An empty string splits into one empty name, which matches no level.
        var settings = Settings with { Levels = [.. Settings.Levels.Where(l => levels.Split(',').Contains(l.Name))] };

        Assert.Equal(expected, settings.Resolve(IdOf(id))?.Name);
    }

    /// <summary>
    /// The subject is trimmed and prefixed with the level name in upper case inside brackets. If it
    /// already starts with that prefix in any case, it is only trimmed.
    /// </summary>
    [Theory]
    [InlineData("  Memo ", "[CUI] Memo")]
    [InlineData(" [cui] Memo", "[cui] Memo")]
    public void WithPrefix_AppliesTheUpperCasedPrefixOnce(string subject, string expected)
    {
        Assert.Equal(expected, ClassificationRules.WithPrefix(subject, Level("cui", false)));
    }

    [Theory]
    [InlineData(ClassificationEmailPolicyDto.Allowed, "")]
    [InlineData(ClassificationEmailPolicyDto.OrganizationOnly, "b@ext.com|sans-domaine|c@")]
    [InlineData(ClassificationEmailPolicyDto.Forbidden, "a@Corp.FR |b@ext.com|sans-domaine|c@")]
    public void RejectedRecipients_FollowsTheLevelEmailPolicy(ClassificationEmailPolicyDto policy, string expected)
    {
        var rejected = ClassificationRules.RejectedRecipients(
            ["a@Corp.FR ", "b@ext.com", "sans-domaine", "c@"], Level("L", false, policy), ["corp.fr"]);

        Assert.Equal(expected, string.Join('|', rejected));
    }

    /// <summary>
    /// The rows expect these cases. Higher to lower rank is a downgrade. Leaving private is a
    /// downgrade even toward a higher level. A level to no level is a downgrade. No level to a
    /// level is not.
    /// </summary>
    [Theory]
    [InlineData("Secret", false, "Public", false, true)]
    [InlineData("Public", true, "Secret", false, true)]
    [InlineData("Public", false, null, false, true)]
    [InlineData(null, false, "Public", false, false)]
    public void IsDowngrade_LowerRankOrLeavingPrivate(string? from, bool fromPrivate, string? to, bool toPrivate, bool expected)
    {
        Assert.Equal(expected, ClassificationRules.IsDowngrade(Settings, IdOf(from), fromPrivate, IdOf(to), toPrivate));
    }
}
