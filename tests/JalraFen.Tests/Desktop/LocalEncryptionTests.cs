/*
 * Checks that records made by LocalEncryption come back as null, not an exception, when read
 * through a second, separate MemoryKeyStore or after one bit is changed, and that a key store
 * handing out a 16-byte key is refused.
 */
using System.Security.Cryptography;
using JalraFen.Desktop.Core.Offline;

namespace JalraFen.Tests.Desktop;

public class LocalEncryptionTests
{
    [Fact]
    public void WrongKeyOrTamperedRecord_ReadsAsNull_AndAShortKeyIsRefused()
    {
        var record = new LocalEncryption(new MemoryKeyStore()).ProtectText("note secrète");
        var tampered = (byte[])record.Clone();
        // Flipping the low bit of the last byte changes the record by a single bit.
        tampered[^1] ^= 1;

        Assert.Null(new LocalEncryption(new MemoryKeyStore()).UnprotectText(record));
        Assert.Null(new LocalEncryption(new MemoryKeyStore()).UnprotectText(tampered));
        // The length check fires on the first protect call, with a CryptographicException.
        Assert.Throws<CryptographicException>(() => new LocalEncryption(new ShortKey()).ProtectText("x"));
    }

    private sealed class ShortKey : ILocalKeyStore
    {
        public byte[] GetOrCreateKey() => new byte[16];
    }
}
