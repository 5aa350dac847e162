using System.Security.Cryptography;
using System.Text;

namespace JalraFen.Desktop.Core.Offline;

/// <summary>
/// Chiffrement symétrique des documents locaux : AES-GCM 256 avec un nonce
/// aléatoire par message.
/// </summary>
/// <remarks>
/// Un enregistrement se compose d'un en-tête de quatre octets, du nonce, de
/// l'étiquette d'authentification de 16 octets puis du texte chiffré. Toute
/// altération fait échouer la vérification de l'étiquette.
/// </remarks>
public sealed class LocalEncryption
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private static readonly byte[] Magic = "ANE1"u8.ToArray();

    private readonly ILocalKeyStore keys;
    private readonly Lock sync = new();
    private byte[]? key;

    public LocalEncryption(ILocalKeyStore keys) => this.keys = keys;

    /// <summary>Vrai pour un enregistrement produit par <see cref="Protect"/>.</summary>
    public static bool IsProtected(ReadOnlySpan<byte> data) =>
        data.Length >= Magic.Length + NonceSize + TagSize && data.StartsWith(Magic);

    public byte[] Protect(ReadOnlySpan<byte> plain)
    {
        // Layout is header (4) + nonce (12) + tag (16) + ciphertext; a 100-byte image becomes 132
        // bytes, since GCM ciphertext has the same length as the plaintext.
        var data = new byte[Magic.Length + NonceSize + TagSize + plain.Length];
        Magic.CopyTo(data, 0);

        var nonce = data.AsSpan(Magic.Length, NonceSize);
        var tag = data.AsSpan(Magic.Length + NonceSize, TagSize);
        // A fresh random nonce per record is required; reusing a nonce with the same key breaks
        // GCM confidentiality and authentication.
        RandomNumberGenerator.Fill(nonce);

        using var aes = new AesGcm(Key, TagSize);
        aes.Encrypt(nonce, plain, data.AsSpan(Magic.Length + NonceSize + TagSize), tag);
        return data;
    }

    /// <returns>
    /// Texte clair, ou <c>null</c> si l'enregistrement ne porte pas l'en-tête ou si
    /// la vérification échoue : l'altération doit être perceptible, jamais masquée
    /// par un résultat silencieusement faux.
    /// </returns>
    public byte[]? Unprotect(ReadOnlySpan<byte> data)
    {
        // Data without the header or shorter than 32 bytes returns null instead of throwing.
        if (!IsProtected(data)) return null;

        var nonce = data.Slice(Magic.Length, NonceSize);
        var tag = data.Slice(Magic.Length + NonceSize, TagSize);
        var encrypted = data.Slice(Magic.Length + NonceSize + TagSize);
        var plain = new byte[encrypted.Length];

        try
        {
            using var aes = new AesGcm(Key, TagSize);
            aes.Decrypt(nonce, encrypted, tag, plain);
            return plain;
        }
        catch (AuthenticationTagMismatchException)
        {
            return null;
        }
    }

    public byte[] ProtectText(string text) => Protect(Encoding.UTF8.GetBytes(text));

    public string? UnprotectText(ReadOnlySpan<byte> data) =>
        Unprotect(data) is { } plain ? Encoding.UTF8.GetString(plain) : null;

    private byte[] Key
    {
        get
        {
            // The lock ensures the key store is asked only once even when several threads encrypt
            // at the same time.
            using var scope = sync.EnterScope();
            // Lue une fois, puis gardée en mémoire.
            return key ??= keys.GetOrCreateKey() is { Length: 32 } k
                ? key = k
                : throw new CryptographicException("Clé locale invalide.");
        }
    }
}

/// <summary>Clé volatile, gardée en mémoire le temps du processus.</summary>
public sealed class MemoryKeyStore : ILocalKeyStore
{
    /// <summary>
    /// This key is lost when the process exits, so records written with it cannot be read by a
    /// later run.
    /// </summary>
    private readonly byte[] key = RandomNumberGenerator.GetBytes(32);

    public byte[] GetOrCreateKey() => key;
}
