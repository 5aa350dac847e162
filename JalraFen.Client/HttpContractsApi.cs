/*
 * Client-side implementations of the note, folder, attachment, workspace, sharing, mail, export
 * and task contract interfaces, each turning a method call into one HTTP request on a relative
 * "api/..." path. Every class holds only the HttpClient given to its primary constructor, so the
 * relative paths resolve only if that client has a BaseAddress. Each method builds its path from
 * Guid ids, enum values or escaped text and sends any request object as JSON with PostAsJsonAsync
 * or PutAsJsonAsync. It passes the pending response task to ApiHttp.ReadAsync when a result must
 * be deserialized, or to ApiHttp.SendAsync when it returns nothing. Only the note and task
 * listings build query strings from a filter object, and only the mail settings call checks a
 * status code itself before handing the response on.
 */
using System.Net.Http.Json;
using JalraFen.Contracts.Notes;
using JalraFen.Contracts.Sharing;
using JalraFen.Contracts.Diffusion;
using JalraFen.Contracts.Tasks;

namespace JalraFen.Client;

/// <summary>Real <see cref="INotesApi"/> over HTTP.</summary>
public sealed class HttpNotesApi(HttpClient client) : INotesApi
{
    /// <summary>
    /// The injected client is the only state kept; nothing here disposes it, so its lifetime and
    /// configuration belong to whoever constructed this instance.
    /// </summary>
    private readonly HttpClient _http = client;

    /// <inheritdoc />
    public Task<IReadOnlyList<NoteSummaryDto>> ListAsync(NoteQuery query, CancellationToken cancellationToken = default)
    {
        // A null query fails here with ArgumentNullException before any request is sent.
        ArgumentNullException.ThrowIfNull(query);
        // The view parameter is always present and always first, so the joined string is never
        // empty and the URL never ends with a bare "?". The value is formatted with its default
        // string conversion.
        var filters = new List<string> { $"view={query.View}" };
        // folderId is added only when the nullable has a value; a Guid formats as hexadecimal
        // digits and hyphens, so it needs no escaping.
        if (query.FolderId is { } fid) filters.Add($"folderId={fid}");
        // Free text is escaped so characters such as '&', '=', '#' or spaces cannot split or end
        // the query string; for example, the tag "a&b" is sent as "a%26b". Null, empty and
        // whitespace-only tags are left out.
        if (!string.IsNullOrWhiteSpace(query.Tag)) filters.Add("tag=" + Uri.EscapeDataString(query.Tag));
        // The status parameter is sent only for a filter other than All, so requests without a
        // status filter carry no status parameter at all.
        if (query.Status != NoteStatusFilter.All) filters.Add($"status={query.Status}");
        if (!string.IsNullOrWhiteSpace(query.Search)) filters.Add("q=" + Uri.EscapeDataString(query.Search));
        // Parameters always appear in the order view, folderId, tag, status, q. For example, a
        // query with Tag "to do", no folder, Status All and no search produces
        // "api/notes?view=<View>&tag=to%20do".
        return ApiHttp.ReadAsync<IReadOnlyList<NoteSummaryDto>>(_http.GetAsync("api/notes?" + string.Join('&', filters), cancellationToken), cancellationToken);
    }

    /// <inheritdoc />
    public Task<NoteDto> GetAsync(Guid id, CancellationToken cancellationToken = default) =>
        ApiHttp.ReadAsync<NoteDto>(_http.GetAsync($"api/notes/{id}", cancellationToken), cancellationToken);

    /// <inheritdoc />
    public Task<NoteDto> CreateAsync(CreateNoteRequest request, CancellationToken cancellationToken = default) =>
        ApiHttp.ReadAsync<NoteDto>(_http.PostAsJsonAsync("api/notes", request, cancellationToken), cancellationToken);

    /// <inheritdoc />
    public Task<NewNoteContextDto> GetNewNoteContextAsync(Guid folderId, CancellationToken cancellationToken = default) =>
        ApiHttp.ReadAsync<NewNoteContextDto>(_http.GetAsync($"api/notes/new-context?folderId={folderId}", cancellationToken), cancellationToken);

    /// <inheritdoc />
    public Task<NoteDto> SaveAsync(Guid id, SaveNoteRequest request, CancellationToken cancellationToken = default) =>
        ApiHttp.ReadAsync<NoteDto>(_http.PutAsJsonAsync($"api/notes/{id}", request, cancellationToken), cancellationToken);

    /// <inheritdoc />
    public Task<NoteDto> MoveAsync(Guid id, MoveNoteRequest request, CancellationToken cancellationToken = default) =>
        ApiHttp.ReadAsync<NoteDto>(_http.PutAsJsonAsync($"api/notes/{id}/folder", request, cancellationToken), cancellationToken);

    /// <inheritdoc />
    public Task SetFavoriteAsync(Guid id, bool isFavorite, CancellationToken cancellationToken = default) =>
        ApiHttp.SendAsync(_http.PutAsJsonAsync($"api/notes/{id}/favorite", new FavoriteRequest(isFavorite), cancellationToken), cancellationToken);

    /// <inheritdoc />
    public Task<NoteDto> SetCompletedAsync(Guid id, bool isCompleted, CancellationToken cancellationToken = default) =>
        ApiHttp.ReadAsync<NoteDto>(_http.PutAsJsonAsync($"api/notes/{id}/completed", new CompletedRequest(isCompleted), cancellationToken), cancellationToken);

    /// <inheritdoc />
    public Task<NoteDto> ClassifyAsync(Guid id, ClassifyNoteRequest request, CancellationToken cancellationToken = default) =>
        ApiHttp.ReadAsync<NoteDto>(_http.PutAsJsonAsync($"api/notes/{id}/classification", request, cancellationToken), cancellationToken);

    /// <inheritdoc />
    public Task<NoteDto> MoveToWorkspaceAsync(Guid id, MoveToWorkspaceRequest request, CancellationToken cancellationToken = default) =>
        ApiHttp.ReadAsync<NoteDto>(_http.PostAsJsonAsync($"api/notes/{id}/workspace", request, cancellationToken), cancellationToken);

    /// <inheritdoc />
    public Task MoveToTrashAsync(Guid id, CancellationToken cancellationToken = default) =>
        ApiHttp.SendAsync(_http.PostAsync($"api/notes/{id}/trash", null, cancellationToken), cancellationToken);

    /// <inheritdoc />
    public Task RestoreFromTrashAsync(Guid id, CancellationToken cancellationToken = default) =>
        ApiHttp.SendAsync(_http.PostAsync($"api/notes/{id}/restore", null, cancellationToken), cancellationToken);

    /// <inheritdoc />
    public Task DeletePermanentlyAsync(Guid id, CancellationToken cancellationToken = default) =>
        ApiHttp.SendAsync(_http.DeleteAsync($"api/notes/{id}", cancellationToken), cancellationToken);

    /// <inheritdoc />
    public Task<IReadOnlyList<NoteVersionDto>> ListVersionsAsync(Guid id, CancellationToken cancellationToken = default) =>
        ApiHttp.ReadAsync<IReadOnlyList<NoteVersionDto>>(_http.GetAsync($"api/notes/{id}/versions", cancellationToken), cancellationToken);

    /// <inheritdoc />
    public Task<NoteVersionDetailDto> GetVersionAsync(Guid id, Guid versionId, CancellationToken cancellationToken = default) =>
        ApiHttp.ReadAsync<NoteVersionDetailDto>(_http.GetAsync($"api/notes/{id}/versions/{versionId}", cancellationToken), cancellationToken);

    /// <inheritdoc />
    public Task<NoteDto> RestoreVersionAsync(Guid id, Guid versionId, CancellationToken cancellationToken = default) =>
        ApiHttp.ReadAsync<NoteDto>(_http.PostAsync($"api/notes/{id}/versions/{versionId}/restore", null, cancellationToken), cancellationToken);

    /// <inheritdoc />
    public Task<IReadOnlyList<string>> ListTagsAsync(CancellationToken cancellationToken = default) =>
        ApiHttp.ReadAsync<IReadOnlyList<string>>(_http.GetAsync("api/notes/tags", cancellationToken), cancellationToken);
}

/// <summary>Real <see cref="IFoldersApi"/> over HTTP.</summary>
public sealed class HttpFoldersApi(HttpClient client) : IFoldersApi
{
    /// <summary>
    /// Folder calls map directly onto the folder resource. Renaming is a PUT on the folder id, and
    /// deletion returns no body, so it goes through SendAsync.
    /// </summary>
    private readonly HttpClient _http = client;

    /// <inheritdoc />
    public Task<IReadOnlyList<FolderDto>> ListAsync(CancellationToken cancellationToken = default) =>
        ApiHttp.ReadAsync<IReadOnlyList<FolderDto>>(_http.GetAsync("api/folders", cancellationToken), cancellationToken);

    /// <inheritdoc />
    public Task<FolderDto> CreateAsync(CreateFolderRequest request, CancellationToken cancellationToken = default) =>
        ApiHttp.ReadAsync<FolderDto>(_http.PostAsJsonAsync("api/folders", request, cancellationToken), cancellationToken);

    /// <inheritdoc />
    public Task<FolderDto> RenameAsync(Guid id, RenameFolderRequest request, CancellationToken cancellationToken = default) =>
        ApiHttp.ReadAsync<FolderDto>(_http.PutAsJsonAsync($"api/folders/{id}", request, cancellationToken), cancellationToken);

    /// <inheritdoc />
    public Task DeleteAsync(Guid id, CancellationToken cancellationToken = default) =>
        ApiHttp.SendAsync(_http.DeleteAsync($"api/folders/{id}", cancellationToken), cancellationToken);
}

/// <summary>Real <see cref="IAttachmentsApi"/> over HTTP.</summary>
public sealed class HttpAttachmentsApi(HttpClient client) : IAttachmentsApi
{
    /// <summary>
    /// Upload is the only call in this file that sends raw bytes instead of JSON.
    /// </summary>
    private readonly HttpClient _http = client;

    /// <inheritdoc />
    public async Task<AttachmentDto> UploadAsync(Guid noteId, string fileName, byte[] content, CancellationToken cancellationToken = default)
    {
        // The method is async so that the using declaration disposes the content only after the
        // awaited request has finished. With a plain expression-bodied return, the content would
        // be disposed while the request was still in flight. A null array fails here, because
        // ByteArrayContent rejects it.
        using var body = new ByteArrayContent(content);
        // The body is the file's raw bytes with a generic binary media type rather than a
        // multipart form, so the file name has to travel separately in the query string.
        body.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
        // The file name is escaped into the name parameter; for example, "report final.pdf" is
        // sent as "report%20final.pdf". A null name makes EscapeDataString throw before the
        // request starts, and the using declaration still disposes the body.
        return await ApiHttp.ReadAsync<AttachmentDto>(
            _http.PostAsync($"api/notes/{noteId}/attachments?name={Uri.EscapeDataString(fileName)}", body, cancellationToken), cancellationToken);
    }
}

/// <summary>Real <see cref="IWorkspacesApi"/> over HTTP.</summary>
public sealed class HttpWorkspacesApi(HttpClient client) : IWorkspacesApi
{
    /// <summary>
    /// Paths under api/workspaces/current carry no workspace id, so the workspace that invite,
    /// revoke, remove-member and leave act on is decided by the server, not by this client.
    /// SwitchAsync is the call here that names a workspace for that purpose.
    /// </summary>
    private readonly HttpClient _http = client;

    /// <inheritdoc />
    public Task<IReadOnlyList<WorkspaceSummaryDto>> ListMineAsync(CancellationToken cancellationToken = default) =>
        ApiHttp.ReadAsync<IReadOnlyList<WorkspaceSummaryDto>>(_http.GetAsync("api/workspaces", cancellationToken), cancellationToken);

    /// <inheritdoc />
    public Task<WorkspaceDto> GetCurrentAsync(CancellationToken cancellationToken = default) =>
        ApiHttp.ReadAsync<WorkspaceDto>(_http.GetAsync("api/workspaces/current", cancellationToken), cancellationToken);

    /// <inheritdoc />
    public Task<WorkspaceSummaryDto> CreateTeamAsync(CreateWorkspaceRequest request, CancellationToken cancellationToken = default) =>
        ApiHttp.ReadAsync<WorkspaceSummaryDto>(_http.PostAsJsonAsync("api/workspaces", request, cancellationToken), cancellationToken);

    /// <inheritdoc />
    public Task SwitchAsync(Guid workspaceId, CancellationToken cancellationToken = default) =>
        ApiHttp.SendAsync(_http.PostAsync($"api/workspaces/{workspaceId}/switch", null, cancellationToken), cancellationToken);

    /// <inheritdoc />
    public Task<InvitationDto> InviteAsync(InviteRequest request, CancellationToken cancellationToken = default) =>
        ApiHttp.ReadAsync<InvitationDto>(_http.PostAsJsonAsync("api/workspaces/current/invitations", request, cancellationToken), cancellationToken);

    /// <inheritdoc />
    public Task RevokeInvitationAsync(Guid invitationId, CancellationToken cancellationToken = default) =>
        ApiHttp.SendAsync(_http.DeleteAsync($"api/workspaces/current/invitations/{invitationId}", cancellationToken), cancellationToken);

    /// <inheritdoc />
    public Task RemoveMemberAsync(Guid userId, CancellationToken cancellationToken = default) =>
        ApiHttp.SendAsync(_http.DeleteAsync($"api/workspaces/current/members/{userId}", cancellationToken), cancellationToken);

    /// <inheritdoc />
    public Task LeaveAsync(CancellationToken cancellationToken = default) =>
        ApiHttp.SendAsync(_http.PostAsync("api/workspaces/current/leave", null, cancellationToken), cancellationToken);

    /// <inheritdoc />
    public Task<AcceptInvitationResult> AcceptInvitationAsync(string token, CancellationToken cancellationToken = default) =>
        ApiHttp.ReadAsync<AcceptInvitationResult>(
            _http.PostAsJsonAsync("api/workspaces/invitations/accept", new AcceptInvitationRequest(token), cancellationToken), cancellationToken);
}

/// <summary>Real <see cref="ISharingApi"/> over HTTP.</summary>
public sealed class HttpSharingApi(HttpClient client) : ISharingApi
{
    /// <summary>
    /// Sharing and comments are addressed under the note's own path. ShareAsync uses PUT on the
    /// shares collection, and removing a share or a comment targets the recipient or comment id
    /// beneath the same note.
    /// </summary>
    private readonly HttpClient _http = client;

    /// <inheritdoc />
    public Task<NoteAccessDto> GetAccessAsync(Guid noteId, CancellationToken cancellationToken = default) =>
        ApiHttp.ReadAsync<NoteAccessDto>(_http.GetAsync($"api/notes/{noteId}/access", cancellationToken), cancellationToken);

    /// <inheritdoc />
    public Task<IReadOnlyList<ShareDto>> ListSharesAsync(Guid noteId, CancellationToken cancellationToken = default) =>
        ApiHttp.ReadAsync<IReadOnlyList<ShareDto>>(_http.GetAsync($"api/notes/{noteId}/shares", cancellationToken), cancellationToken);

    /// <inheritdoc />
    public Task<ShareDto> ShareAsync(Guid noteId, ShareRequest request, CancellationToken cancellationToken = default) =>
        ApiHttp.ReadAsync<ShareDto>(_http.PutAsJsonAsync($"api/notes/{noteId}/shares", request, cancellationToken), cancellationToken);

    /// <inheritdoc />
    public Task UnshareAsync(Guid noteId, Guid recipientId, CancellationToken cancellationToken = default) =>
        ApiHttp.SendAsync(_http.DeleteAsync($"api/notes/{noteId}/shares/{recipientId}", cancellationToken), cancellationToken);

    /// <inheritdoc />
    public Task<IReadOnlyList<CommentDto>> ListCommentsAsync(Guid noteId, CancellationToken cancellationToken = default) =>
        ApiHttp.ReadAsync<IReadOnlyList<CommentDto>>(_http.GetAsync($"api/notes/{noteId}/comments", cancellationToken), cancellationToken);

    /// <inheritdoc />
    public Task<CommentDto> AddCommentAsync(Guid noteId, AddCommentRequest request, CancellationToken cancellationToken = default) =>
        ApiHttp.ReadAsync<CommentDto>(_http.PostAsJsonAsync($"api/notes/{noteId}/comments", request, cancellationToken), cancellationToken);

    /// <inheritdoc />
    public Task DeleteCommentAsync(Guid noteId, Guid commentId, CancellationToken cancellationToken = default) =>
        ApiHttp.SendAsync(_http.DeleteAsync($"api/notes/{noteId}/comments/{commentId}", cancellationToken), cancellationToken);
}

/// <summary>Real <see cref="IMailApi"/> over HTTP.</summary>
public sealed class HttpMailApi(HttpClient client) : IMailApi
{
    /// <summary>
    /// GetSettingsAsync is the only method in this class that awaits the response itself; the
    /// others hand the pending task to ApiHttp like the rest of the file.
    /// </summary>
    private readonly HttpClient _http = client;

    /// <inheritdoc />
    public Task<MailStatusDto> GetStatusAsync(CancellationToken cancellationToken = default) =>
        ApiHttp.ReadAsync<MailStatusDto>(_http.GetAsync("api/mail/status", cancellationToken), cancellationToken);

    /// <inheritdoc />
    public async Task<SmtpSettingsDto?> GetSettingsAsync(CancellationToken cancellationToken = default)
    {
        // 204 = aucun SMTP configuré.
        var response = await _http.GetAsync("api/mail/settings", cancellationToken);
        // The response is awaited here rather than passed on pending, because its status code has
        // to be inspected before deciding whether there is anything to deserialize.
        if (response.StatusCode == System.Net.HttpStatusCode.NoContent)
        {
            // The response is not handed to ApiHttp on this path, so it is disposed here before
            // returning.
            response.Dispose();
            // Null is the only way this method reports that no SMTP settings exist; callers must
            // check for it.
            return null;
        }
        // Task.FromResult wraps the already received response so that every status other than 204,
        // including error statuses, goes through the same ApiHttp.ReadAsync handling as the other
        // calls.
        return await ApiHttp.ReadAsync<SmtpSettingsDto>(Task.FromResult(response), cancellationToken);
    }

    /// <inheritdoc />
    public Task<SmtpSettingsDto> SaveSettingsAsync(SaveSmtpSettingsRequest request, CancellationToken cancellationToken = default) =>
        ApiHttp.ReadAsync<SmtpSettingsDto>(_http.PutAsJsonAsync("api/mail/settings", request, cancellationToken), cancellationToken);

    /// <inheritdoc />
    public Task TestAsync(CancellationToken cancellationToken = default) =>
        ApiHttp.SendAsync(_http.PostAsync("api/mail/test", null, cancellationToken), cancellationToken);

    /// <inheritdoc />
    public Task SendNoteAsync(Guid noteId, SendNoteEmailRequest request, CancellationToken cancellationToken = default) =>
        ApiHttp.SendAsync(_http.PostAsJsonAsync($"api/mail/notes/{noteId}", request, cancellationToken), cancellationToken);
}

/// <summary>Real <see cref="IExportsApi"/> over HTTP.</summary>
public sealed class HttpExportsApi(HttpClient client) : IExportsApi
{
    /// <summary>
    /// Connector kinds are placed into the path through their default string conversion, so
    /// changing how ConnectorKindDto converts to text changes the URLs used for saving, deleting
    /// and testing connections.
    /// </summary>
    private readonly HttpClient _http = client;

    /// <inheritdoc />
    public Task<MarkdownFileDto> GetMarkdownAsync(Guid noteId, CancellationToken cancellationToken = default) =>
        ApiHttp.ReadAsync<MarkdownFileDto>(_http.GetAsync($"api/exports/notes/{noteId}/markdown", cancellationToken), cancellationToken);

    /// <inheritdoc />
    public Task<NoteArchiveDto> GetArchiveAsync(Guid noteId, CancellationToken cancellationToken = default) =>
        ApiHttp.ReadAsync<NoteArchiveDto>(_http.GetAsync($"api/exports/notes/{noteId}/archive", cancellationToken), cancellationToken);

    /// <inheritdoc />
    public Task<IReadOnlyList<ConnectionDto>> ListConnectionsAsync(CancellationToken cancellationToken = default) =>
        ApiHttp.ReadAsync<IReadOnlyList<ConnectionDto>>(_http.GetAsync("api/exports/connections", cancellationToken), cancellationToken);

    /// <inheritdoc />
    public Task<ConnectionDto> SaveConnectionAsync(ConnectorKindDto kind, SaveConnectionRequest request, CancellationToken cancellationToken = default) =>
        ApiHttp.ReadAsync<ConnectionDto>(_http.PutAsJsonAsync($"api/exports/connections/{kind}", request, cancellationToken), cancellationToken);

    /// <inheritdoc />
    public Task DeleteConnectionAsync(ConnectorKindDto kind, CancellationToken cancellationToken = default) =>
        ApiHttp.SendAsync(_http.DeleteAsync($"api/exports/connections/{kind}", cancellationToken), cancellationToken);

    /// <inheritdoc />
    public Task<ConnectionTestDto> TestConnectionAsync(ConnectorKindDto kind, CancellationToken cancellationToken = default) =>
        ApiHttp.ReadAsync<ConnectionTestDto>(_http.PostAsync($"api/exports/connections/{kind}/test", null, cancellationToken), cancellationToken);

    /// <inheritdoc />
    public Task<ExportResultDto> ExportToNextcloudAsync(Guid noteId, NextcloudExportRequest request, CancellationToken cancellationToken = default) =>
        ApiHttp.ReadAsync<ExportResultDto>(_http.PostAsJsonAsync($"api/exports/notes/{noteId}/nextcloud", request, cancellationToken), cancellationToken);

    /// <inheritdoc />
    public Task<IReadOnlyList<BookDto>> ListBooksAsync(CancellationToken cancellationToken = default) =>
        ApiHttp.ReadAsync<IReadOnlyList<BookDto>>(_http.GetAsync("api/exports/bookstack/books", cancellationToken), cancellationToken);

    /// <inheritdoc />
    public Task<IReadOnlyList<ChapterDto>> ListChaptersAsync(int bookId, CancellationToken cancellationToken = default) =>
        ApiHttp.ReadAsync<IReadOnlyList<ChapterDto>>(_http.GetAsync($"api/exports/bookstack/books/{bookId}/chapters", cancellationToken), cancellationToken);

    /// <inheritdoc />
    public Task<ExportResultDto> ExportToBookStackAsync(Guid noteId, BookStackExportRequest request, CancellationToken cancellationToken = default) =>
        ApiHttp.ReadAsync<ExportResultDto>(_http.PostAsJsonAsync($"api/exports/notes/{noteId}/bookstack", request, cancellationToken), cancellationToken);
}

/// <summary>Real <see cref="ITasksApi"/> over HTTP.</summary>
public sealed class HttpTasksApi(HttpClient client) : ITasksApi
{
    /// <summary>
    /// Task calls share the same single-client pattern. Only ListAsync builds its URL from a filter
    /// object; status and update calls send their request as JSON to the task id.
    /// </summary>
    private readonly HttpClient _http = client;

    /// <inheritdoc />
    public Task<IReadOnlyList<TaskDto>> ListAsync(TaskQuery query, CancellationToken cancellationToken = default)
    {
        // A null query fails here with ArgumentNullException before any request is sent.
        ArgumentNullException.ThrowIfNull(query);
        // The view always comes first and opens the query string, so every later parameter can
        // simply be appended with '&'.
        var url = $"api/tasks?view={query.View}";
        // Whitespace-only assignees are not sent.
        if (!string.IsNullOrWhiteSpace(query.Assignee)) url += "&assignee=" + Uri.EscapeDataString(query.Assignee);
        // The search text is escaped for the same reason as the assignee, and it is skipped when
        // null, empty or whitespace-only.
        if (!string.IsNullOrWhiteSpace(query.Search)) url += "&q=" + Uri.EscapeDataString(query.Search);
        // AllWorkspaces takes precedence over WorkspaceId. For example, a query with AllWorkspaces
        // true and a WorkspaceId set produces only "&all=true", and the id is dropped. The
        // workspace parameter is sent only when AllWorkspaces is false and an id is present.
        if (query.AllWorkspaces) url += "&all=true";
        else if (query.WorkspaceId is { } wid) url += "&workspace=" + wid;
        // Query parameters appear in the fixed order view, assignee, q, then all or workspace. For
        // example, Assignee "Ann Lee" with no search and no workspace options yields
        // "api/tasks?view=<View>&assignee=Ann%20Lee".
        return ApiHttp.ReadAsync<IReadOnlyList<TaskDto>>(_http.GetAsync(url, cancellationToken), cancellationToken);
    }

    /// <inheritdoc />
    public Task SetStatusAsync(Guid taskId, SetTaskStatusRequest request, CancellationToken cancellationToken = default) =>
        ApiHttp.SendAsync(_http.PutAsJsonAsync($"api/tasks/{taskId}/status", request, cancellationToken), cancellationToken);

    /// <inheritdoc />
    public Task UpdateAsync(Guid taskId, UpdateTaskRequest request, CancellationToken cancellationToken = default) =>
        ApiHttp.SendAsync(_http.PutAsJsonAsync($"api/tasks/{taskId}", request, cancellationToken), cancellationToken);

    /// <inheritdoc />
    public Task<IReadOnlyList<string>> ListAssigneesAsync(CancellationToken cancellationToken = default) =>
        ApiHttp.ReadAsync<IReadOnlyList<string>>(_http.GetAsync("api/tasks/assignees", cancellationToken), cancellationToken);
}
