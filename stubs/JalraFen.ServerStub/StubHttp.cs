// Stands in for the JalraFen server's request plumbing: who the bearer token signs in, and the
// problem+json answers the 003 clients turn into their typed exceptions.
using System.Net;

namespace JalraFen.ServerStub;

/// <summary>The signed-in caller of an <c>api/*</c> request, as the bearer check found it.</summary>
public sealed record Caller(Guid UserId)
{
    /// <summary>Lets an endpoint take a <see cref="Caller"/> parameter.</summary>
    public static ValueTask<Caller?> BindAsync(HttpContext context) =>
        ValueTask.FromResult(context.Items[typeof(Caller)] as Caller);
}

public static class StubHttp
{
    /// <summary>A problem+json answer whose title the client shows.</summary>
    public static IResult Problem(HttpStatusCode status, string title) =>
        Results.Problem(title: title, statusCode: (int)status);

    public static IResult OwnerOnly() =>
        Problem(HttpStatusCode.Forbidden, "Réservé au propriétaire de l'espace.");

    /// <summary>The caller of a valid, unexpired bearer token of a device that is not revoked.</summary>
    public static Caller? Authenticate(StubStore store, string? authorization)
    {
        const string Scheme = "Bearer ";
        if (authorization is null || !authorization.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        lock (store.Sync)
        {
            return store.AccessTokens.TryGetValue(authorization[Scheme.Length..].Trim(), out var token)
                && token.ExpiresAt > store.Now
                && store.Devices.ContainsKey(token.DeviceId)
                && store.Users.TryGetValue(token.UserId, out var user) && !user.IsBlocked
                ? new Caller(token.UserId)
                : null;
        }
    }

    /// <summary>The server's own address, as the request reached it, ending with a slash.</summary>
    public static string ServerUrl(HttpRequest request) =>
        $"{request.Scheme}://{request.Host}{request.PathBase}/";

    private static string Html(string title, string body) =>
        $"<!DOCTYPE html><html lang=\"fr\"><head><meta charset=\"utf-8\"><title>{WebUtility.HtmlEncode(title)} · JalraFen</title></head>"
        + $"<body><main><h1>{WebUtility.HtmlEncode(title)}</h1>{body}</main></body></html>";

    public static IResult Page(string title, string body, int status = 200) =>
        Results.Content(Html(title, body), "text/html; charset=utf-8", statusCode: status);
}
