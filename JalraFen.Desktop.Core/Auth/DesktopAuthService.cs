using System.Buffers.Text;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Web;
using JalraFen.Contracts;

namespace JalraFen.Desktop.Core.Auth;

/// <summary>
/// Session du poste : connexion par le navigateur du système (code d'autorisation avec PKCE,
/// rappel sur l'adresse de rebouclage), jeton d'accès gardé en mémoire et actualisé avant son
/// expiration, jeton d'actualisation conservé par <see cref="ITokenStore"/>.
/// </summary>
public sealed class DesktopAuthService
{
    /// <summary>Marge avant l'expiration à partir de laquelle le jeton d'accès est renouvelé.</summary>
    private static readonly TimeSpan ExpiryMargin = TimeSpan.FromMinutes(1);

    private static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    private readonly DesktopOptions options;
    private readonly ITokenStore tokenStore;
    private readonly IBrowserLauncher browser;
    private readonly ConnectivityState connectivity;
    private readonly HttpClient http;
    private readonly TimeProvider clock;
    private readonly IAuthorizationReceiver receiver;

    /// <summary>One refresh at a time: concurrent callers wait and reuse the new token.</summary>
    private readonly SemaphoreSlim gate = new(1, 1);

    private string? accessToken;
    private DateTimeOffset accessExpiry;
    private string? refreshToken;

    public DesktopAuthService(
        DesktopOptions options,
        ITokenStore tokenStore,
        IBrowserLauncher browser,
        ConnectivityState connectivity,
        HttpClient http,
        TimeProvider clock,
        IAuthorizationReceiver? receiver)
    {
        this.options = options;
        this.tokenStore = tokenStore;
        this.browser = browser;
        this.connectivity = connectivity;
        this.http = http;
        this.clock = clock;
        // Sans autre canal, le rappel arrive sur le serveur temporaire de rebouclage.
        this.receiver = receiver ?? new LoopbackAuthorizationReceiver();
    }

    /// <summary>Utilisateur connecté ; <c>null</c> hors session.</summary>
    public DesktopSession? Session { get; private set; }

    /// <summary>Levé après la connexion, la restauration, l'actualisation de la session et la déconnexion.</summary>
    public event Action? SessionChanged;

    /// <summary>
    /// Reprend la session enregistrée. Faux sans jeton, si le serveur le refuse (il est alors
    /// effacé) ou s'il est injoignable (le jeton est gardé pour le prochain démarrage).
    /// </summary>
    public async Task<bool> TryRestoreAsync(CancellationToken cancellationToken)
    {
        var stored = await tokenStore.ReadAsync(cancellationToken);
        if (stored is null)
        {
            return false;
        }

        try
        {
            await RefreshAsync(stored, force: true, cancellationToken);
            return true;
        }
        catch (Exception ex) when (ex is SessionExpiredException or OfflineException)
        {
            return false;
        }
    }

    /// <summary>
    /// Jeton d'accès valide, actualisé avant son expiration. Lève
    /// <see cref="SessionExpiredException"/> hors session ou si l'actualisation est refusée,
    /// <see cref="OfflineException"/> si le serveur est injoignable.
    /// </summary>
    public async Task<string> GetAccessTokenAsync(CancellationToken cancellationToken)
        => (await RefreshAsync(null, force: false, cancellationToken))!;

    /// <summary>Oublie le jeton d'accès (refusé par le serveur) : le prochain appel en demande un autre.</summary>
    public void InvalidateAccessToken() => accessToken = null;

    /// <summary>
    /// Connexion : ouvre la page d'autorisation du serveur dans le navigateur, attend le code
    /// sur le rappel, l'échange contre les jetons et enregistre le jeton d'actualisation.
    /// </summary>
    public async Task SignInAsync(CancellationToken cancellationToken)
    {
        var verifier = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
        var challenge = Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        var state = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(16));
        var redirect = options.RedirectUri.AbsoluteUri;
        var query = string.Join('&', new Dictionary<string, string>
        {
            ["response_type"] = "code",
            ["client_id"] = options.ClientId,
            ["redirect_uri"] = redirect,
            ["scope"] = options.Scopes,
            ["state"] = state,
            ["code_challenge"] = challenge,
            ["code_challenge_method"] = "S256",
        }.Select(pair => pair.Key + "=" + Uri.EscapeDataString(pair.Value)));

        // The receiver listens before the browser is opened, so the callback cannot be missed.
        var callback = receiver.ReceiveAsync(options.RedirectUri, cancellationToken);
        await browser.OpenAsync(new Uri(options.ServerUrl, "connect/authorize?" + query));
        var answer = HttpUtility.ParseQueryString((await callback).Query);
        if (answer["state"] != state || answer["code"] is not { } code)
        {
            throw new ApiException("Connexion refusée ou interrompue : réessayez.");
        }

        var tokens = await PostTokenAsync(new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["code"] = code,
            ["redirect_uri"] = redirect,
            ["client_id"] = options.ClientId,
            ["code_verifier"] = verifier,
        }, cancellationToken) ?? throw new ApiException("Connexion refusée : réessayez.");

        await gate.WaitAsync(cancellationToken);
        try
        {
            await ApplyAsync(tokens, cancellationToken);
        }
        finally
        {
            gate.Release();
        }

        SessionChanged?.Invoke();
    }

    /// <summary>Déconnexion : efface le jeton enregistré et la session.</summary>
    public async Task SignOutAsync(CancellationToken cancellationToken)
    {
        await tokenStore.ClearAsync(cancellationToken);
        accessToken = null;
        refreshToken = null;
        Session = null;
        SessionChanged?.Invoke();
    }

    /// <summary>
    /// Nouvelle session après un changement d'espace de travail : l'id_token actualisé porte le
    /// nouveau locataire.
    /// </summary>
    public Task RefreshSessionAsync(CancellationToken cancellationToken)
        => RefreshAsync(null, force: true, cancellationToken);

    /// <summary>
    /// Actualise sous le verrou (sauf jeton d'accès encore valide) ; une session changée, autre
    /// espace de travail ou session effacée après un refus, est annoncée hors du verrou.
    /// </summary>
    private async Task<string?> RefreshAsync(string? token, bool force, CancellationToken cancellationToken)
    {
        var before = Session;
        await gate.WaitAsync(cancellationToken);
        try
        {
            if (!force && accessToken is { } current && clock.GetUtcNow() < accessExpiry - ExpiryMargin)
            {
                return current;
            }

            return await RefreshCoreAsync(token ?? refreshToken ?? throw new SessionExpiredException(), cancellationToken);
        }
        finally
        {
            gate.Release();
            if (Session != before)
            {
                SessionChanged?.Invoke();
            }
        }
    }

    /// <summary>Échange le jeton d'actualisation ; refusé, la session est effacée.</summary>
    private async Task<string> RefreshCoreAsync(string token, CancellationToken cancellationToken)
    {
        var tokens = await PostTokenAsync(new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = token,
            ["client_id"] = options.ClientId,
        }, cancellationToken);
        if (tokens is null)
        {
            await tokenStore.ClearAsync(cancellationToken);
            accessToken = null;
            refreshToken = null;
            Session = null;
            throw new SessionExpiredException();
        }

        return await ApplyAsync(tokens, cancellationToken);
    }

    /// <returns>Les jetons, ou <c>null</c> quand le serveur refuse l'octroi (invalid_grant).</returns>
    private async Task<TokenResponse?> PostTokenAsync(Dictionary<string, string> form, CancellationToken cancellationToken)
    {
        HttpResponseMessage response;
        try
        {
            response = await http.PostAsync(new Uri(options.ServerUrl, "connect/token"), new FormUrlEncodedContent(form), cancellationToken);
        }
        catch (Exception ex) when (ex is HttpRequestException
                                   || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            connectivity.ReportOffline();
            throw new OfflineException("Serveur injoignable : mode hors ligne.", ex);
        }

        using (response)
        {
            if (response.StatusCode is HttpStatusCode.BadGateway or HttpStatusCode.GatewayTimeout)
            {
                connectivity.ReportOffline();
                throw new OfflineException("Serveur injoignable : mode hors ligne.");
            }

            connectivity.ReportOnline();
            if (response.StatusCode == HttpStatusCode.BadRequest)
            {
                return null;
            }

            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<TokenResponse>(Json, cancellationToken)
                ?? throw new ApiException("Réponse du serveur d'authentification illisible.");
        }
    }

    /// <summary>Retient les jetons et la session que porte l'id_token (sub, email, tenant_id).</summary>
    private async Task<string> ApplyAsync(TokenResponse tokens, CancellationToken cancellationToken)
    {
        if (tokens.RefreshToken != refreshToken)
        {
            await tokenStore.WriteAsync(tokens.RefreshToken, cancellationToken);
        }

        using var claims = JsonDocument.Parse(Base64Url.DecodeFromChars(tokens.IdToken.Split('.')[1]));
        var root = claims.RootElement;
        Session = new DesktopSession(
            Guid.Parse(root.GetProperty("sub").GetString()!),
            Guid.Parse(root.GetProperty("tenant_id").GetString()!),
            root.GetProperty("email").GetString()!);
        refreshToken = tokens.RefreshToken;
        accessExpiry = clock.GetUtcNow().AddSeconds(tokens.ExpiresIn);
        accessToken = tokens.AccessToken;
        return tokens.AccessToken;
    }

    private sealed record TokenResponse(string AccessToken, string TokenType, int ExpiresIn, string RefreshToken, string IdToken);
}
