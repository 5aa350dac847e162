namespace JalraFen.UI.Localization;

/// <summary>
/// Marker type for localized components.
/// </summary>
public sealed class Strings
{
    /// <summary>Supported cultures.</summary>
    public static readonly string[] SupportedCultures = ["fr", "en"];

    /// <summary>
    /// Must be one of SupportedCultures.
    /// </summary>
    public const string DefaultCulture = "fr";

    /// <summary>
    /// Private constructor; the type is never instantiated.
    /// </summary>
    private Strings()
    {
    }
}
