/*
 * Attaches a bearer token to each outgoing request, retries once with a fresh token after a 401,
 * and reports reachability to the shared connectivity state. When that state says not to try the
 * network, the request fails with OfflineException before any token is fetched. Transport failures
 * and timeouts become the same exception.
 */
using System.Net;
using System.Net.Http.Headers;

namespace JalraFen.Desktop.Core.Auth;

public sealed class BearerTokenHandler : DelegatingHandler
{
    private readonly DesktopAuthService _auth;
    private readonly ConnectivityState _connectivity;

    public BearerTokenHandler(DesktopAuthService auth, ConnectivityState connectivity)
    {
        _auth = auth;
        _connectivity = connectivity;
    }
    
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        if (!_connectivity.ShouldTryNetwork)
        {
            throw new OfflineException();
        }

        var response = await SendWithTokenAsync(request, cancellationToken);
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            // Invalidating the cached token makes the retry fetch a new one; a second 401 is
            // returned to the caller unchanged.
            response.Dispose();
            _auth.InvalidateAccessToken();
            response = await SendWithTokenAsync(request, cancellationToken);
        }

        return response;
    }

    private async Task<HttpResponseMessage> SendWithTokenAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var token = await _auth.GetAccessTokenAsync(cancellationToken);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        try
        {
            var response = await base.SendAsync(request, cancellationToken);
            // Only 502 and 504 count as offline; any other status, including 401 or 500, marks the
            // server reachable.
            if (response.StatusCode is HttpStatusCode.BadGateway or HttpStatusCode.GatewayTimeout)
            {
                _connectivity.ReportOffline();
            }
            else
            {
                _connectivity.ReportOnline();
            }

            return response;
        }
        catch (Exception ex) when (ex is HttpRequestException
                                   || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            // Cancellation requested by the caller is excluded and propagates as is; other
            // cancellations are treated as timeouts.
            _connectivity.ReportOffline();
            throw new OfflineException("Serveur injoignable : mode hors ligne.", ex);
        }
    }
}
