namespace JalraFen.Desktop.Core.Offline;

/// <summary>Source de la clé de chiffrement de la copie locale.</summary>
public interface ILocalKeyStore
{
    /// <summary>La clé de 32 octets, créée à la première demande.</summary>
    byte[] GetOrCreateKey();
}
