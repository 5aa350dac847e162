// Stands in for the JalraFen server's AI surface (api/ai: the workspace's provider settings, status,
// test, the note actions and the drafts), as HttpAiApi calls it. The model it would call is
// AiStandIn, which computes its answers from the note's own text.
using System.Diagnostics;
using System.Net;
using JalraFen.Contracts.Ai;
using JalraFen.Contracts.Sharing;

namespace JalraFen.ServerStub;

public static class AiEndpoints
{
    private const string NotConfigured = "L'assistant IA n'est pas configuré pour cet espace. Le propriétaire le règle dans Paramètres.";

    public static void MapAi(this IEndpointRouteBuilder api)
    {
        api.MapGet("ai/status", (Caller me, StubStore store) =>
        {
            lock (store.Sync)
            {
                var (_, workspace, _) = store.Current(me.UserId);
                return store.AiOf(workspace.Id) is { } ai
                    ? new AiStatusDto(true, true, ai.Provider, ai.Model)
                    : new AiStatusDto(false, false, string.Empty, string.Empty);
            }
        });

        // Every member reads the settings (the page shows them, disabled, to non-owners); none saved: 204.
        api.MapGet("ai/settings", (Caller me, StubStore store) =>
        {
            lock (store.Sync)
            {
                var (_, workspace, _) = store.Current(me.UserId);
                return store.AiSettings.TryGetValue(workspace.Id, out var settings)
                    ? Results.Ok(settings.ToDto())
                    : Results.NoContent();
            }
        });

        api.MapPut("ai/settings", (SaveAiSettingsRequest request, Caller me, StubStore store) =>
        {
            lock (store.Sync)
            {
                var (_, workspace, role) = store.Current(me.UserId);
                if (role != WorkspaceRoleDto.Owner)
                {
                    return StubHttp.OwnerOnly();
                }
                var stored = store.AiSettings.GetValueOrDefault(workspace.Id);
                var settings = Settings(request, stored);
                if (settings.Problem() is { } problem)
                {
                    return StubHttp.Problem(HttpStatusCode.BadRequest, problem);
                }
                store.AiSettings[workspace.Id] = settings;
                store.Audit(workspace.Id, me.UserId, "ai.settings_updated", $"{settings.Provider} · {settings.Model}");
                return Results.Ok(settings.ToDto());
            }
        });

        // Tries the settings as given (a blank key: the stored one) with one call to the model.
        api.MapPost("ai/test", (SaveAiSettingsRequest request, Caller me, StubStore store) =>
        {
            lock (store.Sync)
            {
                var (_, workspace, role) = store.Current(me.UserId);
                if (role != WorkspaceRoleDto.Owner)
                {
                    return StubHttp.OwnerOnly();
                }
                var clock = Stopwatch.StartNew();
                var settings = Settings(request, store.AiSettings.GetValueOrDefault(workspace.Id));
                var problem = settings.Problem();
                var answer = problem ?? $"{settings.Model} répond depuis {new Uri(settings.BaseUrl).Host} ({settings.Provider}).";
                return Results.Ok(new AiTestResultDto(problem is null, answer, (int)clock.ElapsedMilliseconds));
            }
        });

        api.MapPost("ai/notes/{noteId:guid}/summary", (Guid noteId, Caller me, StubStore store) =>
            OnNote(store, me, noteId, (note, text) => new AiSummaryDto(AiStandIn.Summarize(text))));

        api.MapPost("ai/notes/{noteId:guid}/metadata", (Guid noteId, Caller me, StubStore store) =>
            OnNote(store, me, noteId, (note, text) => AiStandIn.Metadata(note.Title, text,
                store.Notes.Values.Where(n => n.WorkspaceId == note.WorkspaceId && !n.IsDeleted).SelectMany(n => n.Tags),
                note.Tags,
                store.Folders.Values.Where(f => f.WorkspaceId == note.WorkspaceId).Select(f => (f.Id, f.Name)))));

        api.MapPost("ai/notes/{noteId:guid}/support", (Guid noteId, Caller me, StubStore store) =>
            OnNote(store, me, noteId, (note, text) => AiStandIn.Support(text, DateOnly.FromDateTime(store.Now.UtcDateTime))));

        api.MapPost("ai/notes/{noteId:guid}/actions", (Guid noteId, Caller me, StubStore store) =>
            OnNote(store, me, noteId, (note, text) => AiStandIn.DetectActions(text)));

        api.MapPost("ai/quick-notes", (QuickNotesRequest request, Caller me, StubStore store) =>
            OnDraft(store, me, request.TemplateId, "Notes rapides", (ai, template) =>
                AiStandIn.DraftFromQuickNotes(Input(ai, request.Notes), template, store.Users[me.UserId].Email, store.Now)));

        api.MapPost("ai/transcript-minutes", (TranscriptDraftRequest request, Caller me, StubStore store) =>
            OnDraft(store, me, request.TemplateId, "Transcription", (ai, template) =>
                AiStandIn.DraftFromTranscript(Input(ai, request.Transcript), Input(ai, request.Notes), template, store.Users[me.UserId].Email, store.Now)));
    }

    /// <summary>The settings a request makes: its values, with the stored key when it gives none.</summary>
    private static StubAiSettings Settings(SaveAiSettingsRequest request, StubAiSettings? stored) => new()
    {
        Provider = request.Provider?.Trim() ?? string.Empty,
        BaseUrl = request.BaseUrl?.Trim() ?? string.Empty,
        Model = request.Model?.Trim() ?? string.Empty,
        ApiKey = string.IsNullOrWhiteSpace(request.ApiKey) ? stored?.ApiKey : request.ApiKey.Trim(),
        MaskPersonalData = request.MaskPersonalData,
    };

    /// <summary>The text the model receives: masked when the workspace asks for it.</summary>
    private static string Input(StubAiSettings ai, string? text) =>
        ai.MaskPersonalData ? AiStandIn.Mask(text ?? string.Empty) : text ?? string.Empty;

    /// <summary>An action on a note the caller reads, with the AI of the note's workspace (503 without one).</summary>
    private static IResult OnNote<T>(StubStore store, Caller me, Guid noteId, Func<StubNote, string, T> action)
    {
        lock (store.Sync)
        {
            if (!store.TryReadNote(me, noteId, out var note, out var error))
            {
                return error!;
            }
            if (store.AiOf(note.WorkspaceId) is not { } ai)
            {
                return StubHttp.Problem(HttpStatusCode.ServiceUnavailable, NotConfigured);
            }
            var answer = action(note, Input(ai, note.Content));
            store.Audit(note.WorkspaceId, me.UserId, "ai.used", note.Title);
            return Results.Ok(answer);
        }
    }

    private static IResult OnDraft(StubStore store, Caller me, Guid? templateId, string target, Func<StubAiSettings, StubTemplate?, AiDraftDto> draft)
    {
        lock (store.Sync)
        {
            var (_, workspace, _) = store.Current(me.UserId);
            if (store.AiOf(workspace.Id) is not { } ai)
            {
                return StubHttp.Problem(HttpStatusCode.ServiceUnavailable, NotConfigured);
            }
            StubTemplate? template = null;
            if (templateId is { } id && (!store.Templates.TryGetValue(id, out template) || template.WorkspaceId != workspace.Id))
            {
                return StubHttp.Problem(HttpStatusCode.NotFound, "Modèle introuvable.");
            }
            var answer = draft(ai, template);
            store.Audit(workspace.Id, me.UserId, "ai.used", target);
            return Results.Ok(answer);
        }
    }
}
