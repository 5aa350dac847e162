// Stand-in for System.Security.Cryptography.ProtectedData (Windows DPAPI, CryptProtectData /
// CryptUnprotectData), which is not available on Linux. Only the members the desktop calls:
// Protect and Unprotect with optional entropy and DataProtectionScope.CurrentUser.
// Like DPAPI, the data is encrypted for the current user: with AES-GCM under a per-user key kept
// in a key file readable by that user only (ProtectedData/user.key under the user's
// configuration folder, ~/.config by default, mode 0600). Another user, or another key file, cannot
// decrypt it; a wrong entropy or any change of the data fails with a CryptographicException.
namespace System.Security.Cryptography;

/// <summary>The scope of the protection: only the current user is supported here.</summary>
public enum DataProtectionScope
{
    CurrentUser = 0,
}

/// <summary>Encrypts and decrypts data for the current user.</summary>
public static class ProtectedData
{
    private const byte Version = 1;
    private const int NonceSize = 12;
    private const int TagSize = 16;

    /// <summary>Encrypts <paramref name="userData"/>; the entropy must be given again to decrypt.</summary>
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        using var aes = new AesGcm(UserKey(scope), TagSize);
        var blob = new byte[1 + NonceSize + TagSize + userData.Length];
        blob[0] = Version;
        var nonce = blob.AsSpan(1, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        aes.Encrypt(nonce, userData, blob.AsSpan(1 + NonceSize + TagSize), blob.AsSpan(1 + NonceSize, TagSize), optionalEntropy);
        return blob;
    }

    /// <summary>Decrypts data made by <see cref="Protect"/> for the same user with the same entropy.</summary>
    /// <exception cref="CryptographicException">The data was not protected for this user and entropy.</exception>
    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (encryptedData.Length < 1 + NonceSize + TagSize || encryptedData[0] != Version)
            throw new CryptographicException("The data is not protected data.");
        using var aes = new AesGcm(UserKey(scope), TagSize);
        var plain = new byte[encryptedData.Length - 1 - NonceSize - TagSize];
        // AuthenticationTagMismatchException is a CryptographicException, as DPAPI's errors are.
        aes.Decrypt(encryptedData.AsSpan(1, NonceSize), encryptedData.AsSpan(1 + NonceSize + TagSize),
            encryptedData.AsSpan(1 + NonceSize, TagSize), plain, optionalEntropy);
        return plain;
    }

    /// <summary>The current user's 256-bit key, created on first use.</summary>
    private static byte[] UserKey(DataProtectionScope scope)
    {
        if (scope != DataProtectionScope.CurrentUser)
            throw new PlatformNotSupportedException("Only DataProtectionScope.CurrentUser is supported.");
        // DoNotVerify: the folder follows HOME / XDG_CONFIG_HOME even before it exists.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData,
            Environment.SpecialFolderOption.DoNotVerify), "ProtectedData");
        var path = Path.Combine(folder, "user.key");
        if (!File.Exists(path))
        {
            if (OperatingSystem.IsWindows())
                Directory.CreateDirectory(folder);
            else
                Directory.CreateDirectory(folder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            try
            {
                var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
                if (!OperatingSystem.IsWindows())
                    options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
                using var stream = new FileStream(path, options);
                var key = RandomNumberGenerator.GetBytes(32);
                stream.Write(key);
                return key;
            }
            catch (IOException) when (File.Exists(path))
            {
                // Another process created the key first: use that one.
            }
        }
        var stored = File.ReadAllBytes(path);
        if (stored.Length != 32)
            throw new CryptographicException($"The key file {path} is not a 256-bit key.");
        return stored;
    }
}
