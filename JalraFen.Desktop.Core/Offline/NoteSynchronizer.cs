using System.Globalization;
using System.Net.Http;
using JalraFen.Contracts;
using JalraFen.Contracts.Ai;
using JalraFen.Contracts.Notes;
using JalraFen.Contracts.Sharing;
using JalraFen.Contracts.Templates;

namespace JalraFen.Desktop.Core.Offline;

/// <summary>
/// Reconcilie la copie locale avec l'API : pousse les modifications faites hors ligne,
/// rapporte les conflits sur des brouillons datés, puis tire les notes que l'utilisateur
/// peut lire (possédées et partagées).
/// </summary>
public sealed class NoteSynchronizer(
    INotesApi remote,
    IFoldersApi remoteFolders,
    ITemplatesApi remoteTemplates,
    ISharingApi remoteSharing,
    LocalNoteStore store,
    TimeProvider clock) : IDisposable
{
    /// <summary>
    /// Serializes whole sync passes: a second SyncAsync waits here instead of pushing the same
    /// pending edits twice.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);

    /// <summary>L'application y branche sa boîte de notifications.</summary>
    public event Action<SyncResult>? Completed;

    /// <summary>Pousse puis tire. No-op sans compte ou en l'absence de réseau.</summary>
    public async Task<SyncResult> SyncAsync(CancellationToken cancellationToken)
    {
        // With no open store there is nothing to push or pull; the result reports an unsuccessful
        // pass without taking the gate.
        if (!store.IsOpen)
        {
            return new SyncResult(0, 0, 0, 0, false);
        }

        // Waiting is cancellable; if cancelled here the gate was never taken, so the finally below
        // is not reached.
        await gate.WaitAsync(cancellationToken);
        try
        {
            // Push runs before pull so that local edits reach the server first; pull then skips
            // any note still pending.
            var (pushed, conflicts) = await PushAsync(cancellationToken);
            var (pulled, removed) = await PullAsync(cancellationToken);
            // Only a pass that got through both push and pull records a sync time.
            store.SetLastSync(clock.GetUtcNow());
            var result = new SyncResult(pushed, pulled, removed, conflicts, true);
            Completed?.Invoke(result);
            return result;
        }
        catch (OfflineException)
        {
            // Réseau tombé en plein milieu : les modifications attendent, le prochain
            // passage reprend où celui-ci s'est arrêté.
            var aborted = new SyncResult(0, 0, 0, 0, false);
            Completed?.Invoke(aborted);
            return aborted;
        }
        finally
        {
            // Released on every path, including OfflineException and cancellation, so the next
            // pass is never blocked.
            gate.Release();
        }
    }

    public void Dispose() => gate.Dispose();

    private async Task<(int Pushed, int Conflicts)> PushAsync(CancellationToken cancellationToken)
    {
        var pushed = 0;
        var conflicts = 0;

        // Oldest change first, so edits reach the server in the order they were made.
        foreach (var (id, change) in store.Pending.OrderBy(pending => pending.Value.ChangedAt))
        {
            var local = store.GetNote(id);
            // A pending entry whose note no longer exists locally is skipped and stays pending.
            if (local is null)
            {
                continue;
            }

            if (change.Kind is PendingKind.Create)
            {
                // A note created offline has no server copy yet; MarkSynced is handed the server's
                // note for this id.
                store.MarkSynced(id, await CreateOnServerAsync(local, local.Title, cancellationToken));
                pushed++;
                continue;
            }

            var conflict = false;
            try
            {
                // BaseVersion lets the server reject the save with a conflict when someone else
                // changed the note since it was read.
                var saved = await remote.SaveAsync(id, new SaveNoteRequest(
                    local.Title, local.Content, local.Font, local.Tags, change.BaseVersion), cancellationToken);
                store.MarkSynced(id, saved);
                pushed++;
            }
            catch (ApiConflictException)
            {
                conflict = true;
            }
            catch (Exception ex) when (ex is ApiForbiddenException or ApiNotFoundException)
            {
                // Partager ou supprimer hors ligne n'a jamais été sûr (la note peut appartenir
                // à quelqu'un d'autre). La copie locale devient la vôtre.
                store.SetShare(id, null, null);
                // The local content is recreated as a new note owned by the user; it counts as a
                // conflict, not a push.
                store.MarkSynced(id, await CreateOnServerAsync(local, local.Title, cancellationToken));
                conflicts++;
                continue;
            }

            if (conflict)
            {
                // Example: title "Plan" edited offline becomes "Plan (conflit hors ligne
                // 03/05/2024 14:30)" in the user's culture and local time.
                var title = $"{local.Title} (conflit hors ligne {change.ChangedAt.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)})";
                var copy = await CreateOnServerAsync(local, title, cancellationToken);
                // The dated copy keeps the local edit; the original then takes the server version,
                // so nothing is lost on either side.
                store.SaveNote(copy, null);
                store.MarkSynced(id, await remote.GetAsync(id, cancellationToken));
                conflicts++;
            }
        }

        return (pushed, conflicts);
    }

    /// <summary>Crée sur le serveur ; la police passe par une sauvegarde (non supportée à la création).</summary>
    private async Task<NoteDto> CreateOnServerAsync(NoteDto local, string title, CancellationToken cancellationToken)
    {
        NoteDto created;
        try
        {
            // La note suit ses dossiers : on retente versée à la racine s'ils ont disparu.
            created = await remote.CreateAsync(new CreateNoteRequest(title, local.Content, FolderId: local.FolderId), cancellationToken);
        }
        catch (ApiNotFoundException)
        {
            created = await remote.CreateAsync(new CreateNoteRequest(title, local.Content, FolderId: null), cancellationToken);
        }

        // Create does not carry font or tags; a second save is made only when they differ from the
        // local note.
        if (created.Font == local.Font && created.Tags.SequenceEqual(local.Tags))
        {
            return created;
        }

        return await remote.SaveAsync(created.Id, new SaveNoteRequest(
            created.Title, created.Content, local.Font, local.Tags, created.Version), cancellationToken);
    }

    /// <summary>Tire ce qui a changé : possédé d'abord, puis partagé.</summary>
    private async Task<(int Pulled, int Removed)> PullAsync(CancellationToken cancellationToken)
    {
        var own = await remote.ListAsync(new NoteQuery(), cancellationToken);
        // A note in both lists is visited twice; the second visit finds it already current and
        // fetches nothing more.
        var shared = await remote.ListAsync(new NoteQuery(View: NoteListView.Shared), cancellationToken);

        var local = store.ListNotes().ToDictionary(note => note.Id);
        var pending = store.Pending;
        var pulled = 0;

        foreach (var summary in own.Concat(shared))
        {
            if (pending.ContainsKey(summary.Id))
            {
                // Such a note is also kept out of the deletion pass below.
                continue; // modification locale non remontée : elle gagnera au prochain push
            }

            var isShared = shared.Any(item => item.Id == summary.Id);

            // Summaries carry no content; the full note is fetched only when it is unknown, newer
            // on the server, or its favourite, folder or completion flag changed.
            if (!local.TryGetValue(summary.Id, out var known)
                || known.UpdatedAt < summary.UpdatedAt
                || known.IsFavorite != summary.IsFavorite
                || known.FolderId != summary.FolderId
                || known.IsCompleted != summary.IsCompleted)
            {
                var full = await remote.GetAsync(summary.Id, cancellationToken);
                store.SaveNote(full, null);
                pulled++;
            }

            if (isShared)
            {
                // Shared notes get a fresh access snapshot every pass, which the offline sharing
                // API serves when the network drops.
                var access = await remoteSharing.GetAccessAsync(summary.Id, cancellationToken);
                store.SetShare(summary.Id, access.Level, access.AuthorEmail);
            }
            else
            {
                // Clears any stale share snapshot from a note that is now owned or no longer
                // shared.
                store.SetShare(summary.Id, null, null);
            }
        }

        var knownIds = own.Select(note => note.Id).Concat(shared.Select(note => note.Id)).ToHashSet();
        var removed = 0;
        // Local notes the server no longer lists are deleted, unless they still hold unpushed
        // changes.
        foreach (var id in local.Keys.Where(id => !knownIds.Contains(id) && !pending.ContainsKey(id)))
        {
            store.DeleteNote(id);
            removed++;
        }

        store.CacheFolders(await remoteFolders.ListAsync(cancellationToken));
        await CacheTemplatesAsync(cancellationToken);
        return (pulled, removed);
    }

    /// <summary>
    /// Les modèles sont gardés en local pour rester disponibles hors ligne. Une copie à jour
    /// n'est pas retéléchargée.
    /// </summary>
    private async Task CacheTemplatesAsync(CancellationToken cancellationToken)
    {
        var summaries = await remoteTemplates.ListAsync(cancellationToken);
        var cached = store.Templates.ToDictionary(template => template.Id);
        var templates = new List<TemplateDto>();

        foreach (var summary in summaries)
        {
            // Cached copy is reused when it is at least as recent as the summary; otherwise the
            // full template is downloaded.
            templates.Add(cached.TryGetValue(summary.Id, out var known) && known.UpdatedAt >= summary.UpdatedAt
                ? known
                : await remoteTemplates.GetAsync(summary.Id, cancellationToken));
        }

        // The cache is replaced by the server's list, so templates removed online disappear here
        // too.
        store.CacheTemplates(templates);
    }
}
