using System.Globalization;

namespace JalraFen.Contracts.Ai;

/// <summary>Availability and free-seconds quota for GET /ai/transcribe/status.</summary>
public sealed record TranscriptionStatusDto(
    bool Available,
    int SecondsUsed,
    int SecondsLimit,
    long MaxFileBytes);

/// <summary>One timestamped transcript segment.</summary>
public sealed record TranscriptSegmentDto(double Start, double End, string Text);

/// <summary>POST /ai/transcribe response body.</summary>
public sealed record TranscriptionDto(
    string Text,
    double DurationSeconds,
    IReadOnlyList<TranscriptSegmentDto> Segments);

/// <summary>
/// POST /ai/transcript/draft request body: a completed transcript plus the user's own notes, turned
/// into one organised note (DRAFT, user reviews before saving - "AI never sends").
/// </summary>
public sealed record TranscriptDraftRequest(string Transcript, string Notes, Guid? TemplateId);

/// <summary>
/// Formatting uses the invariant culture so timestamps read the same on any server locale.
/// </summary>
public static class TranscriptFormat
{
    /// <summary>Section timestamp: mm:ss, or h:mm:ss past an hour.</summary>
    public static string Timestamp(double seconds)
    {
        // Fractional seconds are floored and negative input clamps to zero, so 59.9 shows as 00:59
        // rather than rounding up to 01:00.
        var t = TimeSpan.FromSeconds(Math.Max(0, Math.Floor(seconds)));
        // Under an hour the hour field is dropped: 75 seconds gives 01:15, while 3725 seconds
        // gives 1:02:05 with an unpadded hour.
        return t.TotalHours >= 1
            ? t.ToString(@"h\:mm\:ss", CultureInfo.InvariantCulture)
            : t.ToString(@"mm\:ss", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Organized text for the note body, timestamps as section anchors. Note content is a
    /// normalised markdown string (see the guard in GenerationsController.ContentText and the client
    /// note html->markdown migration), so no rich-text markup is safe here - it would be stored and
    /// rendered as literal text.
    /// </summary>
    public static string ToText(IEnumerable<TranscriptSegmentDto> segments) =>
        string.Join("\n", segments.Select(s => $"[{Timestamp(s.Start)}] {s.Text}"));
}
