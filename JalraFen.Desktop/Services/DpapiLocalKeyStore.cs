using System.Text;
using JalraFen.Desktop.Core;
using JalraFen.Desktop.Core.Offline;

namespace JalraFen.Desktop.Services;

/// <summary>Stores the offline mirror key encrypted with Windows DPAPI.</summary>
internal sealed class DpapiLocalKeyStore(DesktopOptions options) : ILocalKeyStore
{
    /// <summary>
    /// The entropy must match on both protect and unprotect; changing this string makes every
    /// existing key file unreadable and forces a new key.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("JalraFen.LocalKey.v1");

    /// <summary>The encrypted file location.</summary>
    private string PathName => Path.Combine(options.DataDirectory, "local-key.bin");

    /// <summary>Reads the key, creating it on first use.</summary>
    /// <returns>A stable 256-bit key.</returns>
    public byte[] GetOrCreateKey()
    {
        // The key is only replaced when decryption fails, never when it succeeds.
        if (File.Exists(PathName))
        {
            try
            {
                return System.Security.Cryptography.ProtectedData.Unprotect(File.ReadAllBytes(PathName), Entropy,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser);
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                // Tied to this Windows account; another context cannot read it. Create a new mirror there.
            }
        }

        // A new 32-byte key means data encrypted with any previous key can no longer be read.
        var key = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
        Directory.CreateDirectory(options.DataDirectory);
        var protectedKey = System.Security.Cryptography.ProtectedData.Protect(key, Entropy,
            System.Security.Cryptography.DataProtectionScope.CurrentUser);
        // Writing a temporary file and then moving it leaves either the old file or the complete
        // new one in place, never a partial file.
        var temp = PathName + ".tmp";
        File.WriteAllBytes(temp, protectedKey);
        File.Move(temp, PathName, true);
        return key;
    }
}
