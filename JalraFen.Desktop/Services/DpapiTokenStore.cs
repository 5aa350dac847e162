/*
 * Keeps the refresh token in token.bin in the data folder, encrypted with DPAPI for the current
 * Windows user together with a fixed entropy value. A missing or undecryptable file reads as no
 * token. Writes go through a temporary file, and clearing deletes the file.
 */
using System.Text;
using JalraFen.Desktop.Core;
using JalraFen.Desktop.Core.Auth;

namespace JalraFen.Desktop.Services;

/// <summary>Stores the refresh token encrypted with Windows DPAPI, scoped to the current Windows account.</summary>
internal sealed class DpapiTokenStore(DesktopOptions options) : ITokenStore
{
    /// <summary>
    /// Protect and Unprotect must be given the same entropy. A changed value makes existing files
    /// fail to decrypt, which ReadAsync turns into null.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("JalraFen.RefreshToken.v1");

    /// <summary>The encrypted file location.</summary>
    private string PathName => Path.Combine(options.DataDirectory, "token.bin");

    /// <inheritdoc />
    public async Task<string?> ReadAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(PathName))
            return null;
        try
        {
            var bytes = System.Security.Cryptography.ProtectedData.Unprotect(
                await File.ReadAllBytesAsync(PathName, cancellationToken), Entropy,
                System.Security.Cryptography.DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            // Unreadable under this account (login switch, restore). Start signed out instead of crashing.
            return null;
        }
    }

    /// <inheritdoc />
    public async Task WriteAsync(string refreshToken, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(options.DataDirectory);
        var protectedBytes = System.Security.Cryptography.ProtectedData.Protect(Encoding.UTF8.GetBytes(refreshToken),
            Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
        var path = PathName;
        var temp = path + ".tmp";
        // Writing to a .tmp file and then moving it over the target means an interrupted write
        // leaves the previous token file intact.
        await File.WriteAllBytesAsync(temp, protectedBytes, cancellationToken);
        File.Move(temp, path, true);
    }

    /// <inheritdoc />
    public Task ClearAsync(CancellationToken cancellationToken)
    {
        File.Delete(PathName);
        return Task.CompletedTask;
    }
}
