/*
 * Keeps one signed-in user's notes and sync bookkeeping on disk, encrypted, so they can be read
 * and edited offline. Open points the store at a per-user, per-tenant directory, converts older
 * plain-text files and loads the state. Until then, GetNote throws, ListNotes returns an empty
 * list and state changes stay in memory only. Every note goes through NoteFile, and every file,
 * the state included, goes through LocalEncryption and replaces the old one via a temporary file.
 * SaveNote queues pending changes that MarkSynced clears, recording a temporary-to-server id alias
 * that Resolve then applies to later lookups. One lock guards the directory and state, and
 * PendingChanged is raised after that lock is released.
 */
using System.Text.Json;

using JalraFen.Contracts.Notes;
using JalraFen.Contracts.Sharing;
using JalraFen.Contracts.Templates;
using JalraFen.Desktop.Core.Auth;

namespace JalraFen.Desktop.Core.Offline;

/// <summary>
/// Store hors-ligne d'une session, sous <c>{DataDirectory}\{user}\{tenant}\</c> :
/// chaque note est un fichier <c>*.note</c> (voir <see cref="NoteFile"/>) chiffré,
/// et un fichier d'état regroupe les modifications en attente, leurs états de partage, les
/// dossiers et modèles connus, ainsi que le dernier horodatage de synchronisation.
/// </summary>
public sealed class LocalNoteStore
{
    /// <summary>
    /// Indented output is used only when writing the state; Open reads it back with default
    /// serializer options.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private const string NoteExtension = ".note";
    /// <summary>
    /// Encrypted successor of the plain "state.json", which MigratePlainFiles converts into this
    /// file.
    /// </summary>
    private const string StateFile = "state.bin";

    private readonly DesktopOptions _options;
    private readonly LocalEncryption _encryption;
    private readonly Lock _sync = new();
    /// <summary>
    /// Null while no session is open; IsOpen, NotesDirectory and SaveState all test it.
    /// </summary>
    private string? _directory;
    /// <summary>
    /// In-memory copy of the state file; each mutating method writes it back through SaveState
    /// while still holding the lock.
    /// </summary>
    private StoreState _state = new();

    public LocalNoteStore(DesktopOptions options, LocalEncryption encryption)
    {
        _options = options;
        _encryption = encryption;
    }

    /// <summary>
    /// Raised after the lock is released, on the thread that made the change.
    /// </summary>
    public event Action? PendingChanged;

    public bool IsOpen => _directory is not null;

    public int PendingCount
    {
        get { lock (_sync) return _state.Pending.Count; }
    }

    public string NotesDirectory => Path.Combine(_directory
        ?? throw new InvalidOperationException("Aucune session ouverte."), "notes");

    public void Open(DesktopSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        lock (_sync)
        {
            // Ids in "N" format are 32 hex digits without hyphens, so each user and each tenant
            // gets one plain folder name.
            _directory = Path.Combine(_options.DataDirectory,
                session.UserId.ToString("N"), session.TenantId.ToString("N"));
            // Creates the user and tenant folders too, and does nothing if they exist; the notes
            // folder must exist before MigratePlainFiles enumerates it.
            Directory.CreateDirectory(Path.Combine(_directory, "notes"));
            // Migration runs first so that a converted state.json is the state loaded just below.
            MigratePlainFiles(_directory);
            // A missing state file, or JSON that deserializes to null, starts the session with an
            // empty state.
            _state = ReadText(Path.Combine(_directory, StateFile)) is { } json
                ? JsonSerializer.Deserialize<StoreState>(json) ?? new()
                : new();
        }
        PendingChanged?.Invoke();
    }

    public void Close()
    {
        lock (_sync)
        {
            _directory = null;
            _state = new();
        }
        // The pending count shown drops to 0 with the closed session.
        PendingChanged?.Invoke();
    }

    public IReadOnlyList<NoteDto> ListNotes()
    {
        lock (_sync)
        {
            if (_directory is null)
            {
                return [];
            }
            var notes = new List<NoteDto>();
            // Leftover "*.note.tmp" files do not end in ".note" and are not listed; files NoteFile
            // cannot parse are skipped.
            foreach (var file in Directory.EnumerateFiles(NotesDirectory, "*" + NoteExtension))
            {
                if (ReadText(file) is { } text && NoteFile.Read(text) is { } note)
                {
                    notes.Add(note);
                }
            }
            return notes;
        }
    }

    public NoteDto? GetNote(Guid id)
    {
        lock (_sync)
        {
            // After MarkSynced, the file exists only under the server id, so a temporary id must
            // be mapped first.
            id = Resolve(id);
            return ReadText(NotePath(id)) is { } text ? NoteFile.Read(text) : null;
        }
    }

    public void SaveNote(NoteDto note, PendingChange? pending = null)
    {
        ArgumentNullException.ThrowIfNull(note);
        lock (_sync)
        {
            // The id is not resolved here, so the file is named after note.Id exactly as given.
            WriteAtomically(NotePath(note.Id), NoteFile.Write(note));
            if (pending is not null)
            {
                // An offline-created note keeps its Create kind through later edits, so sync still
                // creates it on the server. Example: a pending Create followed by an Update yields
                // the new change with Kind set back to Create.
                _state.Pending[note.Id] = _state.Pending.TryGetValue(note.Id, out var previous)
                    && previous.Kind == PendingKind.Create
                        ? pending with { Kind = PendingKind.Create, ChangedAt = pending.ChangedAt }
                        : pending;
                SaveState();
            }
        }
        if (pending is not null)
        {
            PendingChanged?.Invoke();
        }
    }

    public void DeleteNote(Guid id)
    {
        lock (_sync)
        {
            // A temporary id from an offline creation is mapped to the server id, as in GetNote.
            id = Resolve(id);
            // File.Delete does not throw when the note file is already absent.
            File.Delete(NotePath(id));
            _state.Pending.Remove(id);
            _state.Shared.Remove(id);
            _state.SharedAuthors.Remove(id);
            SaveState();
        }
        PendingChanged?.Invoke();
    }

    public IReadOnlyDictionary<Guid, PendingChange> Pending
    {
        get
        {
            lock (_sync)
            {
                // Returns a copy, so callers can enumerate it without holding the lock while other
                // threads change the state.
                return new Dictionary<Guid, PendingChange>(_state.Pending);
            }
        }
    }

    public PendingChange? GetPending(Guid id)
    {
        lock (_sync)
        {
            return _state.Pending.GetValueOrDefault(Resolve(id));
        }
    }

    /// <summary>Remplace la copie locale par la version confirmée par le serveur.</summary>
    public void MarkSynced(Guid localId, NoteDto synced)
    {
        ArgumentNullException.ThrowIfNull(synced);
        lock (_sync)
        {
            // Removed under localId, which is the key SaveNote used when the change was queued.
            _state.Pending.Remove(localId);
            if (localId != synced.Id)
            {
                // Création : le serveur attribue l'identifiant définitif.
                File.Delete(NotePath(localId));
                // The temporary file is gone, and the alias lets GetNote, GetPending, GetShare and
                // DeleteNote still find the note by its old id.
                _state.Aliases[localId] = synced.Id;
            }
            // The server copy overwrites the local one, bringing its version and timestamps.
            WriteAtomically(NotePath(synced.Id), NoteFile.Write(synced));
            SaveState();
        }
        PendingChanged?.Invoke();
    }

    /// <summary>Résout l'identifiant temporaire d'une note créée hors-ligne.</summary>
    public Guid Resolve(Guid id)
    {
        lock (_sync)
        {
            return _state.Aliases.GetValueOrDefault(id, id);
        }
    }

    public (ShareLevelDto Level, string Author)? GetShare(Guid id)
    {
        lock (_sync)
        {
            id = Resolve(id);
            // A share level with no recorded author reports an empty author.
            return _state.Shared.TryGetValue(id, out var level)
                ? (level, _state.SharedAuthors.GetValueOrDefault(id, string.Empty))
                : null;
        }
    }

    /// <summary>
    /// Unlike GetShare, this method does not resolve aliases, so callers must pass the id the share
    /// should be stored under. A null level removes both the level and the author.
    /// </summary>
    public void SetShare(Guid id, ShareLevelDto? level, string author)
    {
        lock (_sync)
        {
            if (level is { } value)
            {
                _state.Shared[id] = value;
                _state.SharedAuthors[id] = author ?? string.Empty;
            }
            else
            {
                _state.Shared.Remove(id);
                _state.SharedAuthors.Remove(id);
            }
            SaveState();
        }
    }

    public IReadOnlyList<FolderDto> Folders
    {
        // Returns the stored list itself, not a copy.
        get { lock (_sync) return _state.Folders; }
    }

    public IReadOnlyList<TemplateDto> Templates
    {
        get { lock (_sync) return _state.Templates; }
    }

    public void CacheFolders(IReadOnlyList<FolderDto> folders)
    {
        lock (_sync)
        {
            // The list is copied, so later changes to the caller's list leave the cached folders
            // unchanged.
            _state.Folders = [.. folders];
            SaveState();
        }
    }

    public void CacheTemplates(IReadOnlyList<TemplateDto> templates)
    {
        lock (_sync)
        {
            _state.Templates = [.. templates];
            SaveState();
        }
    }

    public DateTimeOffset? LastSync
    {
        get { lock (_sync) return _state.LastSync; }
    }

    public void SetLastSync(DateTimeOffset at)
    {
        lock (_sync)
        {
            _state.LastSync = at;
            SaveState();
        }
    }

    /// <summary>Chiffrement d'un contenu binaire avec le chiffrement local.</summary>
    public byte[] Protect(byte[] content) => _encryption.Protect(content);

    public byte[] Unprotect(byte[] content) => _encryption.Unprotect(content);

    /// <summary>
    /// Uses the hyphenated "D" format. It throws through NotesDirectory when no session is open.
    /// </summary>
    private string NotePath(Guid id) => Path.Combine(NotesDirectory, id.ToString("D") + NoteExtension);

    private void SaveState()
    {
        // With no session open, changes stay in memory and are dropped by the next Open or Close.
        if (_directory is not null)
        {
            WriteAtomically(Path.Combine(_directory, StateFile), JsonSerializer.Serialize(_state, Json));
        }
    }

    private string? ReadText(string path)
    {
        return File.Exists(path) ? _encryption.UnprotectText(File.ReadAllBytes(path)) : null;
    }

    private void WriteAtomically(string path, string content)
    {
        // The temporary file sits beside the target, so the move is a rename within one folder. If
        // writing fails, the previous file stays intact.
        var temporary = path + ".tmp";
        File.WriteAllBytes(temporary, _encryption.ProtectText(content));
        File.Move(temporary, path, overwrite: true);
    }

    /// <summary>Migre les anciens fichiers en clair (notes <c>.md</c>, état JSON).</summary>
    private void MigratePlainFiles(string root)
    {
        var state = Path.Combine(root, "state.json");
        if (File.Exists(state))
        {
            // The old state is read as plain text and written back encrypted under state.bin,
            // replacing any existing one.
            WriteAtomically(Path.Combine(root, StateFile), File.ReadAllText(state));
            File.Delete(state);
        }
        // ToArray takes the list before new files are written into the same folder.
        foreach (var file in Directory.EnumerateFiles(Path.Combine(root, "notes"), "*.md").ToArray())
        {
            // The content is kept as is; only the extension changes (x.md becomes x.note) and
            // encryption is added.
            WriteAtomically(Path.ChangeExtension(file, NoteExtension), File.ReadAllText(file));
            File.Delete(file);
        }
    }

    /// <summary>
    /// Serialized as JSON; dictionary keys are written as Guid strings.
    /// </summary>
    private sealed class StoreState
    {
        public DateTimeOffset? LastSync { get; set; }

        public Dictionary<Guid, PendingChange> Pending { get; set; } = [];

        public Dictionary<Guid, Guid> Aliases { get; set; } = [];

        public Dictionary<Guid, ShareLevelDto> Shared { get; set; } = [];

        public Dictionary<Guid, string> SharedAuthors { get; set; } = [];

        public List<FolderDto> Folders { get; set; } = [];

        public List<TemplateDto> Templates { get; set; } = [];
    }
}
