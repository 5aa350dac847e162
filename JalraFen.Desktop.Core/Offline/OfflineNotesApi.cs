/*
 * Wraps a remote notes API around a LocalNoteStore, which holds the cached notes, their pending
 * local changes and their share entries. Every id is first passed through the store's Resolve, and
 * both store lookups and remote calls then use the resolved id. When no change is pending, reads
 * and saves go to the remote and refresh the cache with the result. An OfflineException sends them
 * to the store instead, where offline creates and saves record a PendingChange. Single-note
 * mutations such as move, classify or completion always need the remote. They are refused while a
 * change is still pending.
 */
using System.Globalization;
using JalraFen.Contracts;
using JalraFen.Contracts.Notes;
using JalraFen.Contracts.Templates;
using JalraFen.Desktop.Core.Auth;

namespace JalraFen.Desktop.Core.Offline;

/// <summary>
/// Décorateur de <see cref="INotesApi" /> offrant le mode hors-ligne :
/// lectures depuis le réseau avec repli sur le cache, écritures mises en file quand
/// le réseau est absent. Les opérations sans sens hors-ligne (versions, restauration
/// de note) passent directement par le réseau.
/// </summary>
public sealed class OfflineNotesApi(
    INotesApi remote,
    LocalNoteStore store,
    DesktopAuthService auth,
    TimeProvider clock) : INotesApi
{
    private readonly INotesApi _remote = remote;
    private readonly LocalNoteStore _store = store;
    private readonly DesktopAuthService _auth = auth;
    private readonly TimeProvider _clock = clock;

    /// <summary>Nombre maximal de notes de la liste hors-ligne.</summary>
    private const int MaxListSize = 500;

    // ================= Lecture : réseau, repli sur le cache =================

    public async Task<IReadOnlyList<NoteSummaryDto>> ListAsync(NoteQuery query, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        // A single pending change anywhere makes the whole list come from the cache. An
        // OfflineException also falls through to the local list, while any other exception
        // propagates.
        try
        {
            // Sans modification locale en attente, le réseau fait foi.
            if (_store.PendingCount == 0)
            {
                return await _remote.ListAsync(query, cancellationToken);
            }
        }
        catch (OfflineException)
        {
        }

        return ListLocal(query);
    }

    public async Task<NoteDto> GetAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // Later lookups of the pending state, the cached note and the remote call all use this
        // resolved id.
        id = _store.Resolve(id);

        // Une modification locale en attente prime : l'amont n'a pas encore raison.
        if (_store.GetPending(id) is not null)
        {
            // A pending entry with no cached note reports not found instead of asking the remote.
            return _store.GetNote(id) ?? throw new ApiNotFoundException("Note introuvable.");
        }

        try
        {
            // A successful fetch refreshes the cache, so a later offline GetAsync can return this
            // copy.
            var note = await _remote.GetAsync(id, cancellationToken);
            _store.SaveNote(note);
            return note;
        }
        catch (OfflineException)
        {
            // The offline fallback returns the last cached copy, which may be stale. A note that
            // was never cached raises OfflineException.
            return _store.GetNote(id) ?? throw new OfflineException("Note non disponible hors ligne : elle n'a pas encore été synchronisée.");
        }
    }

    // ================= Création =================

    public async Task<NoteDto> CreateAsync(CreateNoteRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        try
        {
            var note = await _remote.CreateAsync(request, cancellationToken);
            _store.SaveNote(note);
            return note;
        }
        catch (OfflineException)
        {
            // The draft is stored with a Create pending change whose base version is 0.
            // MoveToTrashAsync checks this Create kind to delete the draft without calling the
            // remote.
            var note = CreateLocal(request);
            _store.SaveNote(note, new PendingChange(PendingKind.Create, 0, note.UpdatedAt));
            return note;
        }
    }

    public async Task<NewNoteContextDto> GetNewNoteContextAsync(Guid folderId, CancellationToken cancellationToken = default)
    {
        try
        {
            return await _remote.GetNewNoteContextAsync(folderId, cancellationToken);
        }
        catch (OfflineException)
        {
            // Offline, an empty context is returned instead of propagating the failure.
            return NewNoteContextDto.Empty;
        }
    }

    // ================= Sauvegarde =================

    public async Task<NoteDto> SaveAsync(Guid id, SaveNoteRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        id = _store.Resolve(id);
        // A share entry with any level other than Edit blocks edits; notes with no share entry
        // are the user's own and pass.
        if (_store.GetShare(id) is { Level: not JalraFen.Contracts.Sharing.ShareLevelDto.Edit })
        {
            throw new ApiForbiddenException("Cette note vous est partagée en lecture seule.");
        }

        // Sans modification locale en attente, la sauvegarde part directement à l'amont.
        if (_store.GetPending(id) is null)
        {
            // Only a note with nothing pending is sent directly. If a change is already pending,
            // the edit is folded into the local copy instead. An OfflineException falls through to
            // that local path.
            try
            {
                var saved = await _remote.SaveAsync(id, request, cancellationToken);
                _store.SaveNote(saved);
                return saved;
            }
            catch (OfflineException)
            {
            }
        }

        // A note that is missing from the cache cannot be saved offline.
        var note = _store.GetNote(id) ?? throw new ApiNotFoundException("Note introuvable.");

        // Le contrôle de version ne s'applique qu'en l'absence de modification locale en attente.
        if (_store.GetPending(id) is null && request.ExpectedVersion != note.Version)
        {
            // Example: a cached Version of 4 with an ExpectedVersion of 3 throws here. Once a
            // change is pending the check is skipped, so repeated offline saves of the same note
            // never conflict.
            throw new ApiConflictException("La note a été modifiée ailleurs.");
        }

        // A blank title keeps the old one, and null content becomes empty. Tags are normalized,
        // empty results are dropped and duplicates removed, so ["#Work", "work", "#"] becomes
        // ["work"].
        var now = _clock.GetUtcNow();
        var updated = note with
        {
            Title = string.IsNullOrWhiteSpace(request.Title) ? note.Title : request.Title.Trim(),
            Content = request.Content ?? string.Empty,
            Font = request.Font,
            Tags = [.. (request.Tags ?? [])
                .Select(NormalizeTag)
                .Where(t => t.Length > 0)
                .Distinct()],
            UpdatedAt = now,
        };
        // Version is not changed by the with-expression, so every offline save records the same
        // base version the first edit started from.
        _store.SaveNote(updated, new PendingChange(PendingKind.Update, note.Version, now));
        return updated;
    }

    // ================= Mutations unitaires en ligne =================

    public Task<NoteDto> MoveAsync(Guid id, MoveNoteRequest request, CancellationToken cancellationToken = default)
        => RemoteThenCacheAsync(id, () => _remote.MoveAsync(_store.Resolve(id), request, cancellationToken));

    /// <summary>
    /// This call always goes to the remote, so offline it fails with whatever the remote throws.
    /// The cache is patched only when no change is pending, which leaves a pending local edit as it
    /// is.
    /// </summary>
    public async Task SetFavoriteAsync(Guid id, bool isFavorite, CancellationToken cancellationToken = default)
    {
        id = _store.Resolve(id);
        await _remote.SetFavoriteAsync(id, isFavorite, cancellationToken);
        if (_store.GetNote(id) is { } note && _store.GetPending(id) is null)
        {
            _store.SaveNote(note with { IsFavorite = isFavorite });
        }
    }

    /// <summary>
    /// Goes through RemoteThenCacheAsync, like MoveAsync, ClassifyAsync and RestoreVersionAsync: it
    /// is refused while a change is pending, and the remote result replaces the cached note.
    /// </summary>
    public Task<NoteDto> SetCompletedAsync(Guid id, bool isCompleted, CancellationToken cancellationToken = default)
        => RemoteThenCacheAsync(id, () => _remote.SetCompletedAsync(_store.Resolve(id), isCompleted, cancellationToken));

    public Task<NoteDto> ClassifyAsync(Guid id, ClassifyNoteRequest request, CancellationToken cancellationToken = default)
        => RemoteThenCacheAsync(id, () => _remote.ClassifyAsync(_store.Resolve(id), request, cancellationToken));

    public async Task<NoteDto> MoveToWorkspaceAsync(Guid id, MoveToWorkspaceRequest request, CancellationToken cancellationToken = default)
    {
        id = _store.Resolve(id);
        // Refused while a change is pending, like RemoteThenCacheAsync. On success the note leaves
        // the local store, and the copy that comes back is not cached.
        if (_store.GetPending(id) is not null)
        {
            throw new OfflineException("Note en attente de synchronisation : réessayez après l'envoi des modifications.");
        }

        var copy = await _remote.MoveToWorkspaceAsync(id, request, cancellationToken);
        _store.DeleteNote(id);
        return copy;
    }

    public async Task MoveToTrashAsync(Guid id, CancellationToken cancellationToken = default)
    {
        id = _store.Resolve(id);
        if (_store.GetPending(id) is { Kind: PendingKind.Create })
        {
            // Jamais parvenue à l'amont : supprimer localement suffit.
            _store.DeleteNote(id);
            return;
        }

        // Every other case needs the remote call to succeed first. If it fails, the local copy
        // stays in the store.
        await _remote.MoveToTrashAsync(id, cancellationToken);
        _store.DeleteNote(id);
    }
    /// <summary>
    /// The restored note is not written to the cache here. A later GetAsync or list fetch brings it
    /// back.
    /// </summary>
    public Task RestoreFromTrashAsync(Guid id, CancellationToken cancellationToken = default)
        => _remote.RestoreFromTrashAsync(_store.Resolve(id), cancellationToken);

    public async Task DeletePermanentlyAsync(Guid id, CancellationToken cancellationToken = default)
    {
        id = _store.Resolve(id);
        // The local copy is removed only after the remote deletion succeeds.
        await _remote.DeletePermanentlyAsync(id, cancellationToken);
        _store.DeleteNote(id);
    }

    /// <summary>
    /// Version history is remote-only. Offline, these calls fail with whatever the remote throws.
    /// </summary>
    public Task<IReadOnlyList<NoteVersionDto>> ListVersionsAsync(Guid id, CancellationToken cancellationToken = default)
        => _remote.ListVersionsAsync(_store.Resolve(id), cancellationToken);

    public Task<NoteVersionDetailDto> GetVersionAsync(Guid id, Guid versionId, CancellationToken cancellationToken = default)
        => _remote.GetVersionAsync(_store.Resolve(id), versionId, cancellationToken);

    public Task<NoteDto> RestoreVersionAsync(Guid id, Guid versionId, CancellationToken cancellationToken = default)
        => RemoteThenCacheAsync(id, () => _remote.RestoreVersionAsync(_store.Resolve(id), versionId, cancellationToken));

    // ================= Métadonnées =================

    public async Task<IReadOnlyList<string>> ListTagsAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            return await _remote.ListTagsAsync(cancellationToken);
        }
        catch (OfflineException)
        {
            // Repli : étiquettes du cache, tri Ordinal déterministe.
            return [.. _store.ListNotes().SelectMany(n => n.Tags).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal)];
        }
    }

    // ================= Outils internes =================

    internal IReadOnlyList<NoteSummaryDto> ListLocal(NoteQuery query)
    {
        // Applies the query's filters to the cached notes. The Trash view is always empty. Shared
        // lists only notes that have a share entry, while Favorites and the default view exclude
        // them.
        var notes = _store.ListNotes().AsEnumerable();
        notes = query.View switch
        {
            NoteListView.Trash => [],
            NoteListView.Shared => notes.Where(n => _store.GetShare(n.Id) is not null),
            NoteListView.Favorites => notes.Where(n => n.IsFavorite && _store.GetShare(n.Id) is null),
            _ => notes.Where(n => _store.GetShare(n.Id) is null),
        };
        notes = query.Status switch
        {
            NoteStatusFilter.InProgress => notes.Where(static n => !n.IsCompleted),
            NoteStatusFilter.Completed => notes.Where(static n => n.IsCompleted),
            _ => notes,
        };
        // Notes are matched only when their FolderId equals the requested folder.
        if (query.FolderId is { } folderId)
        {
            notes = notes.Where(n => n.FolderId == folderId);
        }

        // The query tag is normalized the same way saved tags are, so "#Work Items" matches the
        // stored "work-items".
        if (!string.IsNullOrWhiteSpace(query.Tag))
        {
            var tag = NormalizeTag(query.Tag);
            notes = notes.Where(n => n.Tags.Contains(tag, StringComparer.Ordinal));
        }

        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            // Each space-separated word must appear in either the title or the content, ignoring
            // case under the current culture. Example: "buy milk" matches a note titled "Milk"
            // whose content contains "Buy".
            var words = query.Search
                .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            notes = notes.Where(n => words.All(w =>
                n.Title.Contains(w, StringComparison.CurrentCultureIgnoreCase) ||
                n.Content.Contains(w, StringComparison.CurrentCultureIgnoreCase)));
        }

        // Results are sorted newest UpdatedAt first and cut to MaxListSize (500) before being
        // turned into summaries with an excerpt.
        return [.. notes
            .OrderByDescending(n => n.UpdatedAt)
            .Take(MaxListSize)
            .Select(n => new NoteSummaryDto(
                n.Id, n.Title, NoteExcerpt.From(n.Content), n.FolderId,
                n.Tags, n.IsFavorite, n.UpdatedAt, n.IsCompleted, n.ClassificationId, n.IsPrivate))];
    }

    /// <summary>
    /// Throws OfflineException when the resolved note has a pending change. Otherwise it awaits the
    /// remote call and caches the returned note. The call lambda resolves the id on its own.
    /// </summary>
    private async Task<NoteDto> RemoteThenCacheAsync(Guid id, Func<Task<NoteDto>> call)
    {
        if (_store.GetPending(_store.Resolve(id)) is not null)
        {
            throw new OfflineException("Note en attente de synchronisation : réessayez après l'envoi des modifications.");
        }

        var note = await call();
        _store.SaveNote(note);
        return note;
    }

    /// <summary>Ébauche hors-ligne d'une création, avec un identifiant v7 provisoire.</summary>
    private NoteDto CreateLocal(CreateNoteRequest request)
    {
        // The clock's now stamps the new id and the note's dates. LocalNow, when given, only feeds
        // the template's date and time variables.
        var now = _clock.GetUtcNow();
        var local = request.LocalNow ?? now;
        // An unknown TemplateId yields no template, and the draft then falls back to the default
        // font, no tags and the "Sans titre" title.
        TemplateDto? template = request.TemplateId is { } templateId
            ? _store.Templates.FirstOrDefault(t => t.Id == templateId)
            : null;

        // The title comes from the trimmed request title first, then the template name, then "Sans
        // titre".
        var title = !string.IsNullOrWhiteSpace(request.Title)
            ? request.Title.Trim()
            : template?.Name ?? "Sans titre";
        // Non-blank request content is kept as given. Otherwise the template body is filled with
        // the chosen title, the session email (empty when there is no session) and the local time.
        var content = !string.IsNullOrWhiteSpace(request.Content)
            ? request.Content
            : template is null
                ? string.Empty
                : FillTemplate(template.Body, title, _auth.Session?.Email, local);

        // The Version7 id is derived from the clock's now, so drafts created later get ids that
        // sort later.
        return new NoteDto(
            Guid.CreateVersion7(now),
            title,
            content,
            request.FolderId,
            template?.Font ?? NoteFontDto.Sans,
            template?.DefaultTags ?? [],
            false,
            false,
            0,
            now,
            now,
            template?.Id,
            null);
    }

    /// <summary>Réplique des variables <c>{{titre}}</c>, <c>{{utilisateur}}</c>, <c>{{date}}</c>, <c>{{heure}}</c>, <c>{{dateheure}}</c>.</summary>
    internal static string FillTemplate(string body, string title, string? user, DateTimeOffset local) =>
        body
            .Replace("{{titre}}", title, StringComparison.OrdinalIgnoreCase)
            .Replace("{{utilisateur}}", user ?? string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("{{dateheure}}", local.ToString("g", CultureInfo.CurrentCulture), StringComparison.OrdinalIgnoreCase)
            .Replace("{{date}}", local.ToString("d", CultureInfo.CurrentCulture), StringComparison.OrdinalIgnoreCase)
            .Replace("{{heure}}", local.ToString("t", CultureInfo.CurrentCulture), StringComparison.OrdinalIgnoreCase);

    /// <summary>Minuscules, sans dièse, espaces en tirets : la forme stockée des étiquettes.</summary>
    internal static string NormalizeTag(string tag) =>
        (tag ?? string.Empty).Trim().TrimStart('#').Trim().ToLowerInvariant().Replace(' ', '-');
}
