/*
 * Wraps another ITemplatesApi so that reading templates falls back to the store's saved copies
 * whenever the remote throws OfflineException. Listing rebuilds summaries from the full cached
 * templates, and opening one looks it up by id. Create, save, duplicate and delete are forwarded
 * to the remote as they are and are never served from the store.
 */
using JalraFen.Contracts;
using JalraFen.Contracts.Templates;

namespace JalraFen.Desktop.Core.Offline;

/// <summary>
/// Quand le réseau manque, la liste et les ouvertures servent la dernière copie sauvegardée ;
/// les écritures passent toujours en ligne.
/// </summary>
public sealed class OfflineTemplatesApi(ITemplatesApi remote, LocalNoteStore store) : ITemplatesApi
{
    public async Task<IReadOnlyList<TemplateSummaryDto>> ListAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            return await remote.ListAsync(cancellationToken);
        }
        catch (OfflineException)
        {
            // Offline, only the templates the store holds are listed, sorted by name under the
            // current culture's rules, with each summary built from the full cached template.
            return store.Templates
                .OrderBy(template => template.Name, StringComparer.CurrentCulture)
                .Select(template => new TemplateSummaryDto(template.Id, template.Name, template.Description, template.UpdatedAt))
                .ToList();
        }
    }

    public async Task<TemplateDto> GetAsync(Guid id, CancellationToken cancellationToken = default)
    {
        try
        {
            return await remote.GetAsync(id, cancellationToken);
        }
        catch (OfflineException)
        {
            // A template the store lacks turns the offline case into ApiNotFoundException instead
            // of OfflineException, so callers receive a not-found error.
            return store.Templates.FirstOrDefault(template => template.Id == id)
                ?? throw new ApiNotFoundException("Template non disponible hors ligne.");
        }
    }

    public Task<TemplateDto> CreateAsync(CreateTemplateRequest request, CancellationToken cancellationToken = default)
        => remote.CreateAsync(request, cancellationToken);

    public Task<TemplateDto> SaveAsync(Guid id, SaveTemplateRequest request, CancellationToken cancellationToken = default)
        => remote.SaveAsync(id, request, cancellationToken);

    public Task<TemplateDto> DuplicateAsync(Guid id, CancellationToken cancellationToken = default)
        => remote.DuplicateAsync(id, cancellationToken);

    public Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
        => remote.DeleteAsync(id, cancellationToken);
}
