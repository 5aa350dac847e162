/*
 * Turns HttpClient responses into typed results or exceptions for the client API classes. Each
 * caller passes the request task, not yet awaited, to ReadAsync or SendAsync. Both await it,
 * dispose the response and pass any non-success status to EnsureSuccessAsync, which picks the
 * exception type from the status code and uses the problem details title as its message when the
 * body has one.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using JalraFen.Contracts;

namespace JalraFen.Client;

/// <summary>
/// Traduction interne des codes HTTP en exceptions techniques du contrat —
/// les pages ne voient jamais de HttpResponseMessage.
/// </summary>
internal static class ApiHttp
{
    public static async Task<T> ReadAsync<T>(Task<HttpResponseMessage> call, CancellationToken cancellationToken)
    {
        // The body is read inside this using scope, before the response is disposed.
        using var response = await call;
        await EnsureSuccessAsync(response, cancellationToken);
        // A JSON body of null deserializes to null and is turned into an exception, so callers
        // never get null from this method.
        return await response.Content.ReadFromJsonAsync<T>(cancellationToken)
            ?? throw new InvalidOperationException("Réponse vide du serveur.");
    }

    public static async Task SendAsync(Task<HttpResponseMessage> call, CancellationToken cancellationToken)
    {
        using var response = await call;
        await EnsureSuccessAsync(response, cancellationToken);
    }

    private static async Task EnsureSuccessAsync(
        HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode) { return; }

        string? title = null;
        try
        {
            // A body that isn't valid JSON leaves title null, and each arm below uses its default
            // text.
            title = (await response.Content.ReadFromJsonAsync<ProblemBody>(cancellationToken))
                ?.Title;
        }
        catch (JsonException) { /* corps non-JSON : message par défaut */ }

        // The guarded 403 arm must come before the combined 401/403 arm, or a titled 403 would
        // read as an expired session. 429 ignores the title, and any other status, e.g. 500, gives
        // "Erreur serveur (500)."
        throw response.StatusCode switch
        {
            HttpStatusCode.NotFound => new ApiNotFoundException(title ?? "Élément introuvable."),
            HttpStatusCode.Conflict => new ApiConflictException(title ?? "La ressource a été modifiée ailleurs."),
            HttpStatusCode.BadRequest => new ApiValidationException(title ?? "Requête invalide."),
            HttpStatusCode.ServiceUnavailable => new ApiUnavailableException(
                title ?? "Service indisponible."),
            HttpStatusCode.TooManyRequests => new ApiUnavailableException(
                "Trop de demandes. Patientez une minute."),
            HttpStatusCode.Forbidden when title is not null => new ApiForbiddenException(title),
            // 401, ou 403 sans titre : session expirée ou invalide.
            HttpStatusCode.Forbidden or HttpStatusCode.Unauthorized => new UnauthorizedAccessException("Session expirée."),
            _ => new HttpRequestException(
                $"Erreur serveur ({(int)response.StatusCode}).", null, response.StatusCode),
        };
    }

    /// <summary>Corps des problem details ASP.NET.</summary>
    private sealed record ProblemBody(string? Title);
}
