using JalraFen.Contracts;
using JalraFen.Contracts.Billing;

namespace JalraFen.UI.Hosting;

/// <summary>
/// Decides whether documents carry the product's footer mark: free plan only.
/// </summary>
public sealed class Branding
{
    private static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(10);

    private readonly IBillingApi billing;
    private bool? free;
    private DateTimeOffset loadedAt;

    public Branding(IBillingApi billing) => this.billing = billing;

    /// <summary>Whether documents carry the mark (free plan only).</summary>
    public async Task<bool> ShowAsync()
    {
        // Only successful answers are cached, for ten minutes.
        if (this.free is { } cached && TimeProvider.System.GetUtcNow() - this.loadedAt < CacheDuration)
        {
            return cached;
        }

        try
        {
            var status = await this.billing.GetAsync();
            // Any tier other than Free hides the mark.
            this.free = status.Tier == PlanTierDto.Free;
            this.loadedAt = TimeProvider.System.GetUtcNow();
            // Only the listed exception types are absorbed. Any other exception reaches the
            // caller.
            return this.free.Value;
        }
        catch (Exception exc) when (exc is ApiException or HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            // On failure the mark stays hidden and the status is asked again next time.
            return false;
        }
    }

    /// <summary>UTM-tagged link so site analytics attribute the install source.</summary>
    public static string Link(string source) =>
        "https://www.jalrafen.com/?utm_source=" + Uri.EscapeDataString(source);
}
