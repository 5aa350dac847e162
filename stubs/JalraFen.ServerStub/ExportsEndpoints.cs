// Stands in for the JalraFen server's export surface (api/exports: a note's Markdown and ZIP archive,
// the instance-wide Nextcloud and BookStack connections, exports to them), as HttpExportsApi calls it,
// and for those two outside services: what is exported lands in an in-memory remote per account
// (StubStore.Remotes), whose whole content is written to the log under the category
// "JalraFen.ServerStub.Remote" after each export.
using System.IO.Compression;
using System.Net;
using System.Text;
using JalraFen.Contracts.Diffusion;
using JalraFen.Contracts.Notes;
using JalraFen.Contracts.Tasks;

namespace JalraFen.ServerStub;

public static class ExportsEndpoints
{
    public static void MapExports(this IEndpointRouteBuilder api)
    {
        api.MapGet("exports/notes/{noteId:guid}/markdown", (Guid noteId, HttpRequest http, Caller me, StubStore store) =>
        {
            lock (store.Sync)
            {
                if (!store.TryReadNote(me, noteId, out var note, out var error))
                {
                    return error!;
                }
                // One file travels alone: its images point back at this server.
                var markdown = AttachmentLinks.ToAbsolute(TaskMarkdown.StripAnchors(note.Content), new Uri(StubHttp.ServerUrl(http)));
                store.Audit(note.WorkspaceId, me.UserId, "note.exported", note.Title);
                return Results.Ok(new MarkdownFileDto(FileName(note.Title) + ".md", markdown));
            }
        });

        api.MapGet("exports/notes/{noteId:guid}/archive", (Guid noteId, Caller me, StubStore store) =>
        {
            lock (store.Sync)
            {
                if (!store.TryReadNote(me, noteId, out var note, out var error))
                {
                    return error!;
                }
                using var buffer = new MemoryStream();
                using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
                {
                    foreach (var file in Files(store, note))
                    {
                        using var entry = zip.CreateEntry(file.Name).Open();
                        entry.Write(file.Content);
                    }
                }
                store.Audit(note.WorkspaceId, me.UserId, "note.exported", note.Title);
                return Results.Ok(new NoteArchiveDto(FileName(note.Title) + ".zip", buffer.ToArray()));
            }
        });

        api.MapGet("exports/connections", (StubStore store) =>
        {
            lock (store.Sync)
            {
                return store.Connections.Values.OrderBy(c => c.Kind).Select(c => c.ToDto()).ToList();
            }
        });

        api.MapPut("exports/connections/{kind}", (ConnectorKindDto kind, SaveConnectionRequest request, Caller me, StubStore store) =>
        {
            if (!Uri.TryCreate(request.BaseUrl?.Trim(), UriKind.Absolute, out var url) || url.Scheme is not ("http" or "https"))
            {
                return StubHttp.Problem(HttpStatusCode.BadRequest, "L'adresse du serveur n'est pas une URL http(s).");
            }
            if (string.IsNullOrWhiteSpace(request.Login))
            {
                return StubHttp.Problem(HttpStatusCode.BadRequest, "Indiquez l'identifiant de connexion.");
            }
            lock (store.Sync)
            {
                // An empty secret keeps the stored one: the card never gets it back to resend.
                var stored = store.Connections.GetValueOrDefault(kind);
                var connection = new StubConnection
                {
                    Kind = kind,
                    BaseUrl = request.BaseUrl!.Trim().TrimEnd('/'),
                    Login = request.Login.Trim(),
                    Secret = string.IsNullOrEmpty(request.Secret) ? stored?.Secret : request.Secret,
                    DefaultPath = request.DefaultPath?.Trim().Trim('/') ?? string.Empty,
                };
                store.Connections[kind] = connection;
                store.Audit(store.Users[me.UserId].CurrentWorkspaceId, me.UserId, "connector.saved", $"{kind} · {connection.BaseUrl}");
                return Results.Ok(connection.ToDto());
            }
        });

        api.MapDelete("exports/connections/{kind}", (ConnectorKindDto kind, Caller me, StubStore store) =>
        {
            lock (store.Sync)
            {
                if (!store.Connections.Remove(kind, out var connection))
                {
                    return StubHttp.Problem(HttpStatusCode.NotFound, "Connexion introuvable.");
                }
                store.Audit(store.Users[me.UserId].CurrentWorkspaceId, me.UserId, "connector.deleted", $"{kind} · {connection.BaseUrl}");
                return Results.NoContent();
            }
        });

        // The remote answers from the saved values: a secret is needed, and it tells what the account holds.
        api.MapPost("exports/connections/{kind}/test", (ConnectorKindDto kind, StubStore store) =>
        {
            lock (store.Sync)
            {
                if (!store.Connections.TryGetValue(kind, out var connection))
                {
                    return StubHttp.Problem(HttpStatusCode.NotFound, "Connexion introuvable.");
                }
                var host = new Uri(connection.BaseUrl).Host;
                // Only the presence of a secret is checked here: any non-empty secret passes and
                // no server is contacted, whereas a real Nextcloud or BookStack account refuses a
                // wrong login or secret.
                if (string.IsNullOrEmpty(connection.Secret))
                {
                    return Results.Ok(new ConnectionTestDto(false, $"{host} refuse « {connection.Login} » : aucun secret enregistré."));
                }
                var remote = Remote(store, connection);
                return Results.Ok(new ConnectionTestDto(true, kind == ConnectorKindDto.Nextcloud
                    ? $"Connecté à {host} en tant que {connection.Login} : {remote.Files.Count} fichier(s), dossier par défaut « {Folder(connection, null)} »."
                    : $"Connecté à {host} en tant que {connection.Login} : {remote.Books.Count} livre(s), {remote.Books.Sum(b => b.Pages.Count)} page(s)."));
            }
        });

        api.MapPost("exports/notes/{noteId:guid}/nextcloud", (Guid noteId, NextcloudExportRequest request, Caller me, StubStore store, ILoggerFactory logs) =>
        {
            lock (store.Sync)
            {
                if (!TryExport(store, me, noteId, ConnectorKindDto.Nextcloud, out var note, out var connection, out var error))
                {
                    return error!;
                }
                if (request.Format != NoteFileFormatDto.Markdown && request.Content is not { Length: > 0 })
                {
                    return StubHttp.Problem(HttpStatusCode.BadRequest, "Le fichier à exporter manque.");
                }
                // Markdown: the server writes the note from its own copy, with its attachments beside it;
                // HTML and PDF: the file the client rendered.
                var folder = Folder(connection, request.Folder);
                var files = request.Format == NoteFileFormatDto.Markdown
                    ? Files(store, note)
                    : [new StubFile($"{FileName(note.Title)}.{request.Format.ToString().ToLowerInvariant()}",
                        request.Format == NoteFileFormatDto.Pdf ? "application/pdf" : "text/html", request.Content!)];
                var remote = Remote(store, connection);
                var path = $"{folder}/{files[0].Name}";
                var updated = remote.Files.ContainsKey(path);
                // Paths are plain dictionary keys here, so the target folder is neither created
                // nor checked, whereas a WebDAV upload to a real Nextcloud needs the parent folder
                // to exist.
                foreach (var file in files)
                {
                    remote.Files[$"{folder}/{file.Name}"] = file;
                }
                store.Audit(note.WorkspaceId, me.UserId, "note.exported", note.Title);
                Log(logs, connection, remote);
                return Results.Ok(new ExportResultDto(
                    $"{connection.BaseUrl}/remote.php/dav/files/{Uri.EscapeDataString(connection.Login)}/{string.Join('/', path.Split('/').Select(Uri.EscapeDataString))}",
                    updated));
            }
        });

        api.MapGet("exports/bookstack/books", (StubStore store) =>
        {
            lock (store.Sync)
            {
                return TryConnection(store, ConnectorKindDto.BookStack, out var connection, out var error)
                    ? Results.Ok(Remote(store, connection).Books.Select(b => new BookDto(b.Id, b.Name)).ToList())
                    : error!;
            }
        });

        api.MapGet("exports/bookstack/books/{bookId:int}/chapters", (int bookId, StubStore store) =>
        {
            lock (store.Sync)
            {
                if (!TryConnection(store, ConnectorKindDto.BookStack, out var connection, out var error))
                {
                    return error!;
                }
                return Remote(store, connection).Books.FirstOrDefault(b => b.Id == bookId) is { } book
                    ? Results.Ok(book.Chapters.Select(c => new ChapterDto(c.Id, c.Name)).ToList())
                    : StubHttp.Problem(HttpStatusCode.NotFound, "Livre introuvable.");
            }
        });

        api.MapPost("exports/notes/{noteId:guid}/bookstack", (Guid noteId, BookStackExportRequest request, HttpRequest http, Caller me, StubStore store, ILoggerFactory logs) =>
        {
            lock (store.Sync)
            {
                if (!TryExport(store, me, noteId, ConnectorKindDto.BookStack, out var note, out var connection, out var error))
                {
                    return error!;
                }
                var remote = Remote(store, connection);
                if (remote.Books.FirstOrDefault(b => b.Id == request.BookId) is not { } book)
                {
                    return StubHttp.Problem(HttpStatusCode.NotFound, "Livre introuvable.");
                }
                if (request.ChapterId is { } chosen && book.Chapters.All(c => c.Id != chosen))
                {
                    return StubHttp.Problem(HttpStatusCode.NotFound, "Chapitre introuvable.");
                }
                // No chapter chosen: a note kept in a binder goes to the chapter named after it, made on first use.
                var chapterId = request.ChapterId;
                if (chapterId is null && store.FolderPath(note.FolderId) is [.., var binder])
                {
                    var chapter = book.Chapters.FirstOrDefault(c => string.Equals(c.Name, binder.Name, StringComparison.OrdinalIgnoreCase));
                    if (chapter is null)
                    {
                        book.Chapters.Add(chapter = new StubChapter(store.NextRemoteId(), binder.Name));
                    }
                    chapterId = chapter.Id;
                }
                var markdown = AttachmentLinks.ToAbsolute(TaskMarkdown.StripAnchors(note.Content), new Uri(StubHttp.ServerUrl(http)));
                var page = book.Pages.FirstOrDefault(p => p.NoteId == note.Id);
                var updated = page is not null;
                if (page is null)
                {
                    book.Pages.Add(page = new StubPage { Id = store.NextRemoteId(), NoteId = note.Id, Name = note.Title, Markdown = markdown });
                }
                page.ChapterId = chapterId;
                page.Name = note.Title;
                page.Markdown = markdown;
                store.Audit(note.WorkspaceId, me.UserId, "note.exported", note.Title);
                Log(logs, connection, remote);
                return Results.Ok(new ExportResultDto($"{connection.BaseUrl}/books/{book.Id}/page/{page.Id}", updated));
            }
        });
    }

    /// <summary>A note's title as a file name: no path or reserved characters; "note" when nothing is left.</summary>
    public static string FileName(string title)
    {
        var name = new string([.. (title ?? string.Empty).Select(c => char.IsControl(c) || c is '/' or '\\' or ':' or '*' or '?' or '"' or '<' or '>' or '|' ? '-' : c)]).Trim().Trim('.');
        return name.Length == 0 ? "note" : name;
    }

    /// <summary>The note's Markdown and its attachments, the links rewritten to the attachments' files beside it.</summary>
    private static List<StubFile> Files(StubStore store, StubNote note)
    {
        var markdown = TaskMarkdown.StripAnchors(note.Content);
        var attachments = new List<StubFile>();
        foreach (var attachment in store.AttachmentsOf(note.Id))
        {
            var name = FileName(attachment.FileName);
            if (attachments.Any(a => string.Equals(a.Name, $"attachments/{name}", StringComparison.OrdinalIgnoreCase)))
            {
                name = $"{attachment.Id.ToString("N")[..8]}-{name}";
            }
            markdown = markdown.Replace(AttachmentLinks.Url(attachment.Id), $"attachments/{Uri.EscapeDataString(name)}", StringComparison.OrdinalIgnoreCase);
            attachments.Add(new StubFile($"attachments/{name}", attachment.ContentType, attachment.Content));
        }
        return [new StubFile(FileName(note.Title) + ".md", "text/markdown", Encoding.UTF8.GetBytes(markdown)), .. attachments];
    }

    /// <summary>A note the caller reads, whose level allows exports, and the connection of that kind.</summary>
    private static bool TryExport(StubStore store, Caller me, Guid noteId, ConnectorKindDto kind,
        out StubNote note, out StubConnection connection, out IResult? error)
    {
        connection = null!;
        if (!store.TryReadNote(me, noteId, out note, out error))
        {
            return false;
        }
        if (store.ClassificationLevelOf(note) is { AllowExports: false } level)
        {
            error = StubHttp.Problem(HttpStatusCode.Forbidden, $"Le niveau « {level.Name} » interdit l'export de la note.");
            return false;
        }
        return TryConnection(store, kind, out connection, out error);
    }

    /// <summary>The connection of that kind, when it has its secret (400 otherwise).</summary>
    private static bool TryConnection(StubStore store, ConnectorKindDto kind, out StubConnection connection, out IResult? error)
    {
        error = store.Connections.TryGetValue(kind, out connection!) && !string.IsNullOrEmpty(connection.Secret)
            ? null
            : StubHttp.Problem(HttpStatusCode.BadRequest, $"La connexion {kind} n'est pas réglée (adresse, identifiant et secret).");
        return error is null;
    }

    private static string Folder(StubConnection connection, string? requested)
    {
        var folder = (string.IsNullOrWhiteSpace(requested) ? connection.DefaultPath : requested).Trim().Trim('/');
        return folder.Length == 0 ? "JalraFen" : folder;
    }

    /// <summary>The account the connection reaches; a BookStack one starts with a book named after the saved path or login.</summary>
    private static StubRemote Remote(StubStore store, StubConnection connection)
    {
        if (!store.Remotes.TryGetValue(connection.RemoteKey, out var remote))
        {
            store.Remotes[connection.RemoteKey] = remote = new StubRemote();
            if (connection.Kind == ConnectorKindDto.BookStack)
            {
                remote.Books.Add(new StubBook(store.NextRemoteId(),
                    connection.DefaultPath.Length > 0 ? connection.DefaultPath : $"Notes de {connection.Login}"));
            }
        }
        return remote;
    }

    /// <summary>Lists what the remote account holds, for a person reading the stand-in's log.</summary>
    private static void Log(ILoggerFactory logs, StubConnection connection, StubRemote remote)
    {
        var lines = connection.Kind == ConnectorKindDto.Nextcloud
            ? remote.Files.OrderBy(f => f.Key, StringComparer.Ordinal).Select(f => $"  {f.Key} ({f.Value.Content.Length} o)")
            : remote.Books.SelectMany(b => new[] { $"  livre {b.Id} « {b.Name} »" }
                .Concat(b.Pages.Select(p => $"    page {p.Id} « {p.Name} »"
                    + (b.Chapters.FirstOrDefault(c => c.Id == p.ChapterId) is { } c ? $", chapitre {c.Id} « {c.Name} »" : string.Empty)
                    + $" ({p.Markdown.Length} car.)")));
        logs.CreateLogger("JalraFen.ServerStub.Remote").LogInformation(
            "{Kind} {BaseUrl} ({Login}) contient :\n{Content}", connection.Kind, connection.BaseUrl, connection.Login, string.Join('\n', lines));
    }
}
