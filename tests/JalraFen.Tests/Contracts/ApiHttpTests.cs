/*
 * Checks how HttpTemplatesApi turns a failed HTTP answer into an exception, using an HttpClient
 * whose handler answers every request with one fixed status and body and never reaches a network.
 * Each test builds a fresh client through Api, calls one API method, and checks the exception's
 * type, status code and message.
 */
using System.Net;
using System.Text;
using JalraFen.Client;
using JalraFen.Contracts;

namespace JalraFen.Tests.Contracts;

public class ApiHttpTests
{
    /// <summary>
    /// With a title, the body is a problem+json document that carries the title and the numeric
    /// status. Without one, the body is an HTML page, so the expected message comes from the
    /// mapping's own default. The $$ raw string leaves single braces as JSON and interpolates
    /// {{...}}.
    /// </summary>
    private static HttpTemplatesApi Api(HttpStatusCode status, string? title) =>
        new(new HttpClient(new StatusHandler(status, title is null
            ? new StringContent("<h1>Erreur</h1>", Encoding.UTF8, "text/html")
            : new StringContent($$"""{"title":"{{title}}","status":{{(int)status}}}""", Encoding.UTF8, "application/problem+json")))
        {
            // HttpClient resolves a relative request URI only against a BaseAddress, so one must
            // be set.
            BaseAddress = new Uri("http://localhost/"),
        });

    /// <summary>
    /// Each row gives the status, the title, then the expected type, StatusCode and Message. A 429
    /// is expected to report 503 with a fixed message whatever its title. Untitled 409 and 503
    /// answers expect default messages.
    /// </summary>
    [Theory]
    [InlineData(404, "Modèle supprimé", typeof(ApiNotFoundException), 404, "Modèle supprimé")]
    [InlineData(409, null, typeof(ApiConflictException), 409, "La ressource a été modifiée ailleurs.")]
    [InlineData(400, "Nom requis", typeof(ApiValidationException), 400, "Nom requis")]
    [InlineData(503, null, typeof(ApiUnavailableException), 503, "Service indisponible.")]
    [InlineData(429, "Quota", typeof(ApiUnavailableException), 503, "Trop de demandes. Patientez une minute.")]
    [InlineData(403, "Réservé aux administrateurs", typeof(ApiForbiddenException), 403, "Réservé aux administrateurs")]
    public async Task FailureStatus_BecomesTheContractException(int status, string? title, Type type, int code, string message)
    {
        var ex = await Assert.ThrowsAnyAsync<ApiException>(() => Api((HttpStatusCode)status, title).GetAsync(Guid.NewGuid()));

        // The three values are compared as one tuple, so a failure shows all of them at once.
        Assert.Equal((type, code, message), (ex.GetType(), ex.StatusCode, ex.Message));
    }

    /// <summary>
    /// A 403 without a title, or a 401 even with one, is expected to raise
    /// UnauthorizedAccessException rather than an ApiException. The titled 403 row above gives
    /// ApiForbiddenException instead.
    /// </summary>
    [Theory]
    [InlineData(403, null)]
    [InlineData(401, "Jeton expiré")]
    public async Task UntitledForbiddenOrUnauthorized_MeansAnExpiredSession(int status, string? title)
    {
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Api((HttpStatusCode)status, title).DeleteAsync(Guid.NewGuid()));
    }

    [Fact]
    public async Task OtherFailureStatus_IsAnHttpRequestException()
    {
        // A status with no contract exception of its own (502) is expected to surface as
        // HttpRequestException with StatusCode set.
        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => Api(HttpStatusCode.BadGateway, "Passerelle").ListAsync());

        Assert.Equal(HttpStatusCode.BadGateway, ex.StatusCode);
    }

    private sealed class StatusHandler(HttpStatusCode status, HttpContent content) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(status) { Content = content, RequestMessage = request });
    }
}
