// Stands in for the JalraFen server's sign-in service (OpenID Connect authorization code with PKCE
// for the public desktop client) and its account pages: an email field, no password.
using System.Buffers.Text;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using JalraFen.Contracts.Admin;
using Microsoft.AspNetCore.WebUtilities;

namespace JalraFen.ServerStub;

public static class AuthEndpoints
{
    /// <summary>The only client (DesktopOptions.ClientId).</summary>
    public const string ClientId = "jalrafen-desktop";

    public const int AccessTokenSeconds = 3600;

    private const string SessionCookie = "jalrafen_stub_session";

    /// <summary>
    /// A nonce sent to connect/authorize is not among these carried fields, so it never reaches the
    /// ID token; OpenID Connect, by contrast, requires the ID token to return any nonce the request
    /// sent.
    /// </summary>
    private static readonly string[] FormFields =
        ["response_type", "client_id", "redirect_uri", "scope", "state", "code_challenge", "code_challenge_method"];

    public static void MapAuth(this IEndpointRouteBuilder app)
    {
        app.MapGet("connect/authorize", (HttpRequest request) =>
            Refusal(request.Query["client_id"], request.Query["redirect_uri"], request.Query["response_type"],
                request.Query["code_challenge"], request.Query["code_challenge_method"])
            ?? StubHttp.Page("Connexion", SignInForm(request.Query.ToDictionary(q => q.Key, q => q.Value.ToString()), null)));

        app.MapPost("connect/authorize", async (HttpContext context, StubStore store) =>
        {
            var form = (await context.Request.ReadFormAsync()).ToDictionary(f => f.Key, f => f.Value.ToString());
            var redirectUri = form.GetValueOrDefault("redirect_uri");
            if (Refusal(form.GetValueOrDefault("client_id"), redirectUri, form.GetValueOrDefault("response_type"),
                    form.GetValueOrDefault("code_challenge"), form.GetValueOrDefault("code_challenge_method")) is { } bad)
            {
                return bad;
            }
            var email = form.GetValueOrDefault("email")?.Trim().ToLowerInvariant() ?? string.Empty;
            if (email.IndexOf('@') is < 1 || email.EndsWith('@'))
            {
                return StubHttp.Page("Connexion", SignInForm(form, "Saisissez une adresse e-mail valide."), 400);
            }
            lock (store.Sync)
            {
                var user = store.FindUser(email);
                var refusal = user is { IsBlocked: true } ? "Ce compte est bloqué." : user is null ? RegistrationRefusal(store, email) : null;
                if (refusal is not null)
                {
                    store.Audit(user?.CurrentWorkspaceId, user?.Id, "auth.refused", email);
                    return StubHttp.Page("Connexion refusée", $"<p role=\"alert\">{WebUtility.HtmlEncode(refusal)}</p>", 403);
                }
                user ??= store.CreateUser(email);
                var session = StubStore.NewToken();
                store.BrowserSessions[session] = user.Id;
                context.Response.Cookies.Append(SessionCookie, session, new CookieOptions { HttpOnly = true, SameSite = SameSiteMode.Lax });
                var code = StubStore.NewToken();
                store.AuthCodes[code] = new StubAuthCode(user.Id, ClientId, redirectUri!, form["code_challenge"], store.Now.AddMinutes(5));
                var query = new Dictionary<string, string?> { ["code"] = code };
                if (!string.IsNullOrEmpty(form.GetValueOrDefault("state")))
                {
                    query["state"] = form["state"];
                }
                return Results.Redirect(QueryHelpers.AddQueryString(redirectUri!, query));
            }
        });

        app.MapPost("connect/token", async (HttpContext context, StubStore store) =>
        {
            var form = await context.Request.ReadFormAsync();
            if (form["client_id"] != ClientId)
            {
                return Results.Json(new { error = "invalid_client" }, statusCode: 400);
            }
            lock (store.Sync)
            {
                StubDevice? device = null;
                switch (form["grant_type"].ToString())
                {
                    case "authorization_code":
                        if (!store.AuthCodes.Remove(form["code"].ToString(), out var code)
                            || code.ExpiresAt <= store.Now
                            || code.RedirectUri != form["redirect_uri"]
                            || Challenge(form["code_verifier"].ToString()) != code.CodeChallenge
                            || !store.Users.TryGetValue(code.UserId, out var user) || user.IsBlocked)
                        {
                            return InvalidGrant();
                        }
                        user.LastSignInAt = store.Now;
                        var agent = context.Request.Headers.UserAgent.ToString();
                        device = new StubDevice
                        {
                            Id = Guid.NewGuid().ToString("N"),
                            UserId = user.Id,
                            Name = string.IsNullOrWhiteSpace(agent) ? "JalraFen desktop" : agent,
                            RefreshToken = StubStore.NewToken(),
                            ConnectedAt = store.Now,
                            LastUsedAt = store.Now,
                        };
                        store.Devices[device.Id] = device;
                        store.Audit(user.CurrentWorkspaceId, user.Id, "auth.signed_in", device.Name);
                        break;
                    case "refresh_token":
                        device = store.Devices.Values.FirstOrDefault(d => d.RefreshToken == form["refresh_token"]);
                        if (device is null || store.Users[device.UserId].IsBlocked)
                        {
                            return InvalidGrant();
                        }
                        device.LastUsedAt = store.Now;
                        break;
                    default:
                        return Results.Json(new { error = "unsupported_grant_type" }, statusCode: 400);
                }
                var accessToken = StubStore.NewToken();
                store.AccessTokens[accessToken] = new StubAccessToken(device.UserId, device.Id, store.Now.AddSeconds(AccessTokenSeconds));
                // The token response goes out without a Cache-Control: no-store header; RFC 6749
                // requires that header on token responses.
                return Results.Json(new
                {
                    access_token = accessToken,
                    token_type = "Bearer",
                    expires_in = AccessTokenSeconds,
                    refresh_token = device.RefreshToken,
                    id_token = IdToken(store, store.Users[device.UserId], StubHttp.ServerUrl(context.Request)),
                });
            }
        });

        app.MapGet("Account/Manage", (HttpContext context, StubStore store) =>
            AccountPage(context, store, "Mon compte", "<p>Les réglages du compte se font depuis l'application.</p>"));
        app.MapGet("Account/Manage/TwoFactorAuthentication", (HttpContext context, StubStore store) =>
            AccountPage(context, store, "Double authentification",
                "<p>Ce serveur de substitution ne propose pas de second facteur : la double authentification reste désactivée.</p>"));
    }

    /// <summary>The 400 page for a request the desktop client could not have sent; null when it is acceptable.</summary>
    private static IResult? Refusal(string? clientId, string? redirectUri, string? responseType, string? challenge, string? method)
    {
        var reason = clientId != ClientId ? "client_id inconnu."
            : !IsLoopbackCallback(redirectUri) ? "redirect_uri refusée : seule http://127.0.0.1:{port}/callback est acceptée."
            : responseType != "code" ? "response_type doit valoir code."
            : string.IsNullOrEmpty(challenge) || method != "S256" ? "PKCE S256 requis (code_challenge, code_challenge_method)."
            : null;
        return reason is null ? null : StubHttp.Page("Demande invalide", $"<p>{WebUtility.HtmlEncode(reason)}</p>", 400);
    }

    /// <summary>DesktopOptions.RedirectUri's form, on any loopback port.</summary>
    private static bool IsLoopbackCallback(string? value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri)
        && uri.Scheme == Uri.UriSchemeHttp && uri.Host == "127.0.0.1"
        && uri.AbsolutePath == "/callback" && uri.Query.Length == 0;

    private static string SignInForm(IReadOnlyDictionary<string, string> request, string? error)
    {
        var html = new StringBuilder();
        if (error is not null)
        {
            html.Append($"<p role=\"alert\">{WebUtility.HtmlEncode(error)}</p>");
        }
        html.Append("<form method=\"post\" action=\"authorize\">");
        foreach (var field in FormFields)
        {
            html.Append($"<input type=\"hidden\" name=\"{field}\" value=\"{WebUtility.HtmlEncode(request.GetValueOrDefault(field))}\">");
        }
        html.Append("<label>Adresse e-mail <input type=\"email\" name=\"email\" required autofocus></label> ");
        html.Append("<button type=\"submit\">Se connecter</button></form>");
        return html.ToString();
    }

    /// <summary>Why a new account may not register, from the registration settings; null when it may.</summary>
    private static string? RegistrationRefusal(StubStore store, string email)
    {
        var registration = store.Registration;
        return registration.Mode switch
        {
            RegistrationModeDto.Closed => "Les inscriptions sont fermées.",
            RegistrationModeDto.AllowedDomains when !registration.AllowedDomains.Contains(email[(email.LastIndexOf('@') + 1)..])
                => "Ce domaine de messagerie n'est pas autorisé à s'inscrire.",
            RegistrationModeDto.InvitationOnly when !store.Invitations.Any(i =>
                    i.Email == email && !i.Revoked && !i.Accepted && i.ExpiresAt > store.Now)
                => "L'inscription se fait uniquement sur invitation.",
            _ when store.Users.Count >= registration.MaxAccounts => "Le nombre maximal de comptes est atteint.",
            _ => null,
        };
    }

    private static string Challenge(string verifier) =>
        Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

    private static IResult InvalidGrant() => Results.Json(new { error = "invalid_grant" }, statusCode: 400);

    /// <summary>An unsigned JWT (alg none) whose tenant_id is the user's current workspace.</summary>
    private static string IdToken(StubStore store, StubUser user, string issuer)
    {
        static string Part(object value) => Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(value));
        var now = store.Now.ToUnixTimeSeconds();
        return Part(new { alg = "none", typ = "JWT" }) + "."
            + Part(new
            {
                iss = issuer,
                aud = ClientId,
                sub = user.Id,
                email = user.Email,
                tenant_id = user.CurrentWorkspaceId,
                iat = now,
                exp = now + AccessTokenSeconds,
            }) + ".";
    }

    private static IResult AccountPage(HttpContext context, StubStore store, string title, string body)
    {
        string? email = null;
        lock (store.Sync)
        {
            if (context.Request.Cookies[SessionCookie] is { } session
                && store.BrowserSessions.TryGetValue(session, out var userId)
                && store.Users.TryGetValue(userId, out var user))
            {
                email = user.Email;
            }
        }
        return StubHttp.Page(title, email is null
            ? "<p>Vous n'êtes pas connecté dans ce navigateur.</p>"
            : $"<p>Connecté en tant que <strong>{WebUtility.HtmlEncode(email)}</strong>.</p>{body}");
    }
}
