using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using JalraFen.ServerStub;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.DependencyInjection;

namespace JalraFen.Tests.Support;

/// <summary>
/// Runs the server stand-in (stubs/JalraFen.ServerStub) on a free loopback port for a test class,
/// and signs people in the way the browser and the desktop do.
/// </summary>
public class ServerFixture : IAsyncLifetime
{
    /// <summary>The platform admin of the stand-in this fixture starts.</summary>
    public const string AdminEmail = "admin@jalrafen.test";

    /// <summary>DesktopOptions' client and redirect.</summary>
    public const string ClientId = "jalrafen-desktop";
    public const string RedirectUri = "http://127.0.0.1:47321/callback";

    private readonly string[] settings;
    private readonly List<HttpClient> clients = [];
    private WebApplication? app;

    public ServerFixture() : this([])
    {
    }

    /// <summary>Extra settings as command-line arguments, e.g. <c>--Stub:DesktopRelease:Version=1.2.3</c>.</summary>
    protected ServerFixture(params string[] settings) => this.settings = settings;

    /// <summary>The stand-in's address, ending with a slash.</summary>
    public Uri BaseAddress { get; private set; } = null!;

    /// <summary>The stand-in's data, for a test's own arrangements (hold <c>Store.Sync</c>).</summary>
    public StubStore Store => app!.Services.GetRequiredService<StubStore>();

    public async Task InitializeAsync()
    {
        app = ServerStubApp.Build(
        [
            "--urls", "http://127.0.0.1:0",
            "--Stub:AdminEmail=" + AdminEmail,
            "--Logging:LogLevel:Default=Warning",
            .. settings,
        ]);
        await app.StartAsync();
        BaseAddress = new Uri(app.Urls.First().TrimEnd('/') + "/");
    }

    public async Task DisposeAsync()
    {
        clients.ForEach(c => c.Dispose());
        if (app is not null)
        {
            await app.DisposeAsync();
        }
    }

    /// <summary>Signs in (creating the account on first use) and answers a client with its bearer token.</summary>
    public async Task<HttpClient> SignInAsync(string email) => CreateClient((await GetTokensAsync(email)).AccessToken);

    /// <summary>
    /// Plays the sign-in: the authorize page, the email form, the redirect's code (not followed), and
    /// the code exchanged with its PKCE verifier. A refused sign-in throws with the page's status.
    /// </summary>
    public async Task<TokenResponse> GetTokensAsync(string email)
    {
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
        {
            BaseAddress = BaseAddress,
        };
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        var request = new Dictionary<string, string?>
        {
            ["response_type"] = "code",
            ["client_id"] = ClientId,
            ["redirect_uri"] = RedirectUri,
            ["scope"] = "openid profile email offline_access api",
            ["state"] = Guid.NewGuid().ToString("N"),
            ["code_challenge"] = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))),
            ["code_challenge_method"] = "S256",
        };
        (await browser.GetAsync(QueryHelpers.AddQueryString("connect/authorize", request))).EnsureSuccessStatusCode();

        using var posted = await browser.PostAsync("connect/authorize",
            new FormUrlEncodedContent(request.Append(new("email", email))!));
        if (posted.StatusCode != HttpStatusCode.Redirect)
        {
            throw new HttpRequestException($"Sign-in refused ({(int)posted.StatusCode}).", null, posted.StatusCode);
        }
        var callback = QueryHelpers.ParseQuery(posted.Headers.Location!.Query);
        Assert.Equal(request["state"], callback["state"]);

        using var token = await browser.PostAsync("connect/token", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["code"] = callback["code"]!,
            ["redirect_uri"] = RedirectUri,
            ["client_id"] = ClientId,
            ["code_verifier"] = verifier,
        }));
        token.EnsureSuccessStatusCode();
        return (await token.Content.ReadFromJsonAsync<TokenResponse>())!;
    }

    /// <summary>A client of the stand-in, with the bearer token when one is given; disposed with the fixture.</summary>
    public HttpClient CreateClient(string? accessToken = null)
    {
        var client = new HttpClient { BaseAddress = BaseAddress };
        if (accessToken is not null)
        {
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }
        clients.Add(client);
        return client;
    }

    private static string Base64Url(byte[] bytes) => System.Buffers.Text.Base64Url.EncodeToString(bytes);

    /// <summary>The token endpoint's answer.</summary>
    public sealed record TokenResponse(
        [property: JsonPropertyName("access_token")] string AccessToken,
        [property: JsonPropertyName("token_type")] string TokenType,
        [property: JsonPropertyName("expires_in")] int ExpiresIn,
        [property: JsonPropertyName("refresh_token")] string RefreshToken,
        [property: JsonPropertyName("id_token")] string IdToken);
}
