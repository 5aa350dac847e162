using Microsoft.AspNetCore.Components;
using JalraFen.Contracts;
using JalraFen.Contracts.Notes;

namespace JalraFen.UI.Hosting;

/// <summary>
/// The org's banner catalogue, cached for a few minutes. Tenant-customised labels are the whole
/// point of the banner, so the list comes from the backend rather than the shipped defaults.
/// </summary>
public sealed class ClassificationStore
{
    private static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(5);

    private readonly IClassificationApi api;
    private ClassificationSettingsDto? settings;
    private DateTimeOffset loadedAt;

    public ClassificationStore(IClassificationApi api) => this.api = api;

    /// <summary>Current settings; refreshed at most every few minutes or on demand.</summary>
    public async Task<ClassificationSettingsDto?> GetAsync(bool refresh = false)
    {
        // refresh skips the cache. A null cache always triggers a fetch.
        if (!refresh && this.settings is not null && TimeProvider.System.GetUtcNow() - this.loadedAt < CacheDuration)
        {
            return this.settings;
        }
        try
        {
            // Only a successful fetch goes through Set. A failed one leaves loadedAt old, so the
            // next call tries again.
            this.Set(await this.api.GetAsync());
        }
        catch (Exception exc) when (exc is ApiException or HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            // Keep serving the stale copy when offline.
        }
        // Returns null if nothing has loaded yet and the fetch failed.
        return this.settings;
    }

    /// <summary>Replaces the cached settings after a save.</summary>
    public void Set(ClassificationSettingsDto value)
    {
        // A value saved here counts as fresh for the next five minutes.
        this.settings = value;
        this.loadedAt = TimeProvider.System.GetUtcNow();
    }

    /// <summary>
    /// The level mapped onto the PDF print shape; null when there is no level.
    /// </summary>
    public static object? PrintMarking(ClassificationLevelDto? level, string foot) =>
        level is null
            ? null
            : new
            {
                Level = level.Color.ToString().ToLowerInvariant(),
                Message = string.IsNullOrEmpty(level.Marking) ? null : level.Marking,
                Foot = foot,
                level.Name,
                level.Watermark,
            };

    /// <summary>Editor pill / viewer banner CSS modifier for a color.</summary>
    public static string ColorClass(ClassificationColorDto color) => "an-cls-" + color.ToString().ToLowerInvariant();
}
