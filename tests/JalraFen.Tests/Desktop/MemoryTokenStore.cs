/*
 * Holds the refresh token in one property: writes replace it, clearing sets it to null, and every
 * call completes at once without using its cancellation token.
 */
using JalraFen.Desktop.Core.Auth;

namespace JalraFen.Tests.Desktop;

/// <summary>Test stand-in for the Windows-only DpapiTokenStore: keeps the refresh token in memory.</summary>
internal sealed class MemoryTokenStore : ITokenStore
{
    public string? Token { get; set; }

    public Task<string?> ReadAsync(CancellationToken cancellationToken) => Task.FromResult(Token);

    public Task WriteAsync(string refreshToken, CancellationToken cancellationToken)
    {
        Token = refreshToken;
        return Task.CompletedTask;
    }

    public Task ClearAsync(CancellationToken cancellationToken)
    {
        // A later ReadAsync then answers null, the same as when no token was ever written.
        Token = null;
        return Task.CompletedTask;
    }
}
