using System.Text.Json;

namespace JalraFen.Desktop.Services;

/// <summary>
/// Mutable preferences edited from the desktop settings page, stored as JSON in the data folder.
/// </summary>
internal sealed class DesktopSettings
{
    /// <summary>The API base address of the server to use, without a trailing slash.</summary>
    public string? ServerUrl { get; set; }

    /// <summary>The culture of the user interface, such as <c>fr</c> or <c>en</c>.</summary>
    public string? Culture { get; set; }

    /// <summary>Resolves the file holding the preferences.</summary>
    /// <param name="dataDirectory">The folder shared with the local database and the offline key.</param>
    public static string FilePath(string dataDirectory) => Path.Combine(dataDirectory, "settings.json");

    /// <summary>Reads the preferences, falling back to the defaults when the file is missing or unreadable.</summary>
    /// <param name="dataDirectory">The folder shared with the local database and the offline key.</param>
    public static DesktopSettings Load(string dataDirectory)
    {
        // Only JsonException is caught; I/O errors such as a locked or denied file still propagate
        // out of Load.
        try
        {
            var path = FilePath(dataDirectory);
            // A file containing only the JSON literal null deserializes to null, which also falls
            // back to the defaults.
            return File.Exists(path)
                ? JsonSerializer.Deserialize<DesktopSettings>(File.ReadAllText(path)) ?? new DesktopSettings()
                : new DesktopSettings();
        }
        catch (JsonException)
        {
            // A damaged file must not block startup; defaults take over.
            return new DesktopSettings();
        }
    }

    /// <summary>Persists the preferences.</summary>
    /// <param name="dataDirectory">The folder shared with the local database and the offline key.</param>
    public void Save(string dataDirectory)
    {
        Directory.CreateDirectory(dataDirectory);
        // The file is overwritten in place, so a crash during the write can leave broken JSON,
        // which Load then treats as defaults.
        File.WriteAllText(FilePath(dataDirectory), JsonSerializer.Serialize(this));
    }
}
