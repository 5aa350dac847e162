/*
 * Turns the desktop session held by the auth service into Blazor authentication state. The
 * constructor subscribes to the service's session changes, and Dispose removes that handler. Each
 * change pushes a freshly built state. Queries first wait for host startup and then read the
 * current session.
 */
using System.Security.Claims;
using JalraFen.Desktop.Core;
using JalraFen.Desktop.Core.Auth;
using Microsoft.AspNetCore.Components.Authorization;

namespace JalraFen.Desktop.Services;

/// <summary>
/// Exposes the local desktop session to Blazor as identity claims.
/// </summary>
internal sealed class DesktopAuthenticationStateProvider : AuthenticationStateProvider, IDisposable
{
    private readonly DesktopAuthService auth;
    private readonly DesktopSessionHost host;

    public DesktopAuthenticationStateProvider(DesktopAuthService auth, DesktopSessionHost host)
    {
        this.auth = auth;
        this.host = host;
        auth.SessionChanged += OnSessionChanged;
    }

    /// <inheritdoc />
    public override async Task<AuthenticationState> GetAuthenticationStateAsync()
    {
        // Until startup has tried the stored token, every route and role section must wait.
        await host.Startup;
        return Build(auth.Session);
    }

    /// <summary>Releases the auth service subscription.</summary>
    public void Dispose() => auth.SessionChanged -= OnSessionChanged;

    private void OnSessionChanged() => NotifyAuthenticationStateChanged(Task.FromResult(Build(auth.Session)));

    private static AuthenticationState Build(DesktopSession? session)
    {
        if (session is null)
        {
            // An identity with no authentication type reports IsAuthenticated as false, so a null
            // session yields an anonymous user rather than a null principal.
            return new AuthenticationState(new ClaimsPrincipal(new ClaimsIdentity()));
        }

        var claims = new[]
        {
            new Claim(ClaimTypes.NameIdentifier, session.UserId.ToString()),
            new Claim(ClaimTypes.Name, session.Email),
            new Claim("tenant_id", session.TenantId.ToString())
        };
        // Passing an authentication type is what makes this identity count as authenticated.
        return new AuthenticationState(
            new ClaimsPrincipal(new ClaimsIdentity(claims, "JalraFen.Desktop")));
    }
}
