// Stands in for the JalraFen server's transcription surface (api/ai/transcriptions: status and
// transcribe, the recording sent as the raw body), as HttpTranscriptionApi calls it. The
// speech-to-text model it would call is SpeechToTextStandIn.
using System.Net;
using JalraFen.Contracts.Ai;

namespace JalraFen.ServerStub;

public static class TranscriptionEndpoints
{
    /// <summary>The largest recording accepted (a Whisper-compatible service's limit).</summary>
    public const long MaxFileBytes = 25 * 1024 * 1024;

    /// <summary>Seconds of audio a workspace may have transcribed.</summary>
    public const int SecondsLimit = 10 * 3600;

    public static void MapTranscription(this IEndpointRouteBuilder api)
    {
        api.MapGet("ai/transcriptions/status", (Caller me, StubStore store) =>
        {
            lock (store.Sync)
            {
                var (_, workspace, _) = store.Current(me.UserId);
                return new TranscriptionStatusDto(true, Used(store, workspace.Id), SecondsLimit, MaxFileBytes);
            }
        });

        api.MapPost("ai/transcriptions", async (HttpRequest http, Caller me, StubStore store, string? name, double? offset, string? language) =>
        {
            if (http.ContentLength > MaxFileBytes)
            {
                return StubHttp.Problem(HttpStatusCode.BadRequest, "L'enregistrement dépasse la taille acceptée.");
            }
            using var buffer = new MemoryStream();
            await http.Body.CopyToAsync(buffer, http.HttpContext.RequestAborted);
            if (buffer.Length == 0 || buffer.Length > MaxFileBytes)
            {
                return StubHttp.Problem(HttpStatusCode.BadRequest, buffer.Length == 0
                    ? "L'enregistrement est vide."
                    : "L'enregistrement dépasse la taille acceptée.");
            }
            lock (store.Sync)
            {
                var (_, workspace, _) = store.Current(me.UserId);
                if (Used(store, workspace.Id) >= SecondsLimit)
                {
                    return StubHttp.Problem(HttpStatusCode.ServiceUnavailable, "Le quota de transcription de cet espace est atteint.");
                }
                var result = SpeechToTextStandIn.Transcribe(
                    string.IsNullOrWhiteSpace(name) ? "audio" : name, http.ContentType ?? "application/octet-stream",
                    buffer.ToArray(), language, Math.Max(0, offset ?? 0));
                store.TranscribedSeconds[workspace.Id] = store.TranscribedSeconds.GetValueOrDefault(workspace.Id)
                    + result.Segments.Sum(s => s.End - s.Start);
                return Results.Ok(result);
            }
        });
    }

    private static int Used(StubStore store, Guid workspaceId) =>
        (int)Math.Ceiling(store.TranscribedSeconds.GetValueOrDefault(workspaceId));
}
