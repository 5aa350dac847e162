/*
 * Wraps the server's template endpoints for listing, fetching, creating, saving, duplicating and
 * deleting. Each method sends one request through the injected HttpClient and passes the pending
 * response task, with the same cancellation token, to ApiHttp, typed by the expected DTO except
 * for deletion. Relative paths resolve against the client's BaseAddress.
 */
using System.Net.Http.Json;
using JalraFen.Contracts.Templates;

namespace JalraFen.Client;

/// <summary>
/// HTTP implementation of <see cref="ITemplatesApi"/> over the server's <c>/api/templates</c>
/// surface.
/// </summary>
public sealed class HttpTemplatesApi : ITemplatesApi
{
    /// <summary>
    /// Injected and never disposed here, so its lifetime and base address stay with the caller.
    /// </summary>
    private readonly HttpClient _client;

    public HttpTemplatesApi(HttpClient client) => _client = client;

    public Task<IReadOnlyList<TemplateSummaryDto>> ListAsync(CancellationToken cancellationToken = default) =>
        ApiHttp.ReadAsync<IReadOnlyList<TemplateSummaryDto>>(_client.GetAsync("api/templates", cancellationToken), cancellationToken);

    public Task<TemplateDto> GetAsync(Guid id, CancellationToken cancellationToken = default) =>
        ApiHttp.ReadAsync<TemplateDto>(_client.GetAsync($"api/templates/{id}", cancellationToken), cancellationToken);

    public Task<TemplateDto> CreateAsync(CreateTemplateRequest request, CancellationToken cancellationToken = default) =>
        ApiHttp.ReadAsync<TemplateDto>(_client.PostAsJsonAsync("api/templates", request, cancellationToken), cancellationToken);

    public Task<TemplateDto> SaveAsync(Guid id, SaveTemplateRequest request, CancellationToken cancellationToken = default) =>
        ApiHttp.ReadAsync<TemplateDto>(_client.PutAsJsonAsync($"api/templates/{id}", request, cancellationToken), cancellationToken);

    /// <summary>
    /// Null content sends the POST with no body; the id in the path alone picks the template to
    /// copy.
    /// </summary>
    public Task<TemplateDto> DuplicateAsync(Guid id, CancellationToken cancellationToken = default) =>
        ApiHttp.ReadAsync<TemplateDto>(_client.PostAsync($"api/templates/{id}/duplicate", content: null, cancellationToken), cancellationToken);

    public Task DeleteAsync(Guid id, CancellationToken cancellationToken = default) =>
        ApiHttp.SendAsync(_client.DeleteAsync($"api/templates/{id}", cancellationToken), cancellationToken);
}
