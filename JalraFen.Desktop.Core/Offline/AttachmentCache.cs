using static JalraFen.Contracts.Notes.AttachmentLinks;

namespace JalraFen.Desktop.Core.Offline;

/// <summary>
/// Bytes des images jointes. Une image référencée par une note doit pouvoir
/// s'afficher sans réseau une fois au moins téléchargée : la copie locale est
/// donc consultée avant le serveur, quel que soit l'état du réseau.
/// </summary>
public sealed class AttachmentCache
{
    private readonly HttpClient api;
    private readonly LocalNoteStore store;

    public AttachmentCache(HttpClient api, LocalNoteStore store)
    {
        this.api = api;
        this.store = store;
    }

    /// <summary>
    /// Bytes déjà présents sur le poste, sans jamais joindre le serveur. Une image
    /// encore en clair est chiffrée à l'occasion de la lecture.
    /// </summary>
    public (string Type, byte[] Content)? TryGetCached(Guid id)
    {
        var path = PathOf(id);
        if (path is null || !File.Exists(path)) return null;

        var stored = File.ReadAllBytes(path);
        byte[]? content;
        if (LocalEncryption.IsProtected(stored))
        {
            content = store.Unprotect(stored);
        }
        else
        {
            content = stored;
            // Legacy plaintext images are rewritten encrypted on first read, but only when they
            // are a recognised image format.
            if (DetectImageType(content) is not null) Write(path, content);
        }

        // A record that fails decryption, or decrypts to an unknown format, is reported as missing
        // rather than shown.
        if (content is null || DetectImageType(content) is not { } type) return null;
        return (type, content);
    }

    /// <summary>
    /// Bytes de l'image : ceux du poste s'ils existent, sinon ceux du serveur,
    /// alors retenus localement. Un format non reconnu, une réponse en échec ou
    /// l'absence de réseau renvoient <c>null</c>.
    /// </summary>
    public async Task<(string Type, byte[] Content)?> GetAsync(
        Guid id, CancellationToken cancellationToken)
    {
        // The local copy wins even when online, so an image already downloaded never costs a
        // request.
        if (TryGetCached(id) is { } local) return local;

        try
        {
            using var response = await api.GetAsync(
                Url(id).TrimStart('/'), cancellationToken);
            if (!response.IsSuccessStatusCode) return null;

            var content = await response.Content.ReadAsByteArrayAsync(cancellationToken);
            if (DetectImageType(content) is not { } type) return null;
            var path = PathOf(id);
            // With no store open, the downloaded bytes are still returned but not kept on disk.
            if (path is not null) Write(path, content);
            return (type, content);
        }
        catch (OfflineException)
        {
            return null;
        }
    }

    /// <summary>
    /// Retient des bytes sur le poste, par exemple en attente de téléversement.
    /// </summary>
    public void Remember(Guid id, byte[] content)
    {
        var path = PathOf(id);
        // With no store open, the bytes are silently not retained.
        if (path is not null) Write(path, content);
    }

    /// <summary>Écriture atomique, chiffrée au repos comme les autres copies locales.</summary>
    private void Write(string path, byte[] content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + ".tmp";
        // Writing to a temporary file and then moving it means a crash never leaves a half-written
        // record under the final name.
        File.WriteAllBytes(temporary, store.Protect(content));
        File.Move(temporary, path, overwrite: true);
    }

    /// <summary>
    /// Copie de travail associée au coffre ouvert : un compte n'y entre jamais
    /// les fichiers d'un autre, ce que porterait un répertoire global.
    /// </summary>
    private string? PathOf(Guid id) =>
        store.IsOpen
            ? Path.Combine(store.NotesDirectory, "..", "attachments", id.ToString("D"))
            : null;
}
