/*
 * Declares the client contract for templates: list summaries, fetch, create, save, duplicate and
 * delete by id, each cancellable through an optional token.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace JalraFen.Contracts.Templates;

public interface ITemplatesApi
{
    Task<IReadOnlyList<TemplateSummaryDto>> ListAsync(CancellationToken cancellationToken = default);
    Task<TemplateDto> GetAsync(Guid id, CancellationToken cancellationToken = default);
    Task<TemplateDto> CreateAsync(CreateTemplateRequest request, CancellationToken cancellationToken = default);
    Task<TemplateDto> SaveAsync(Guid id, SaveTemplateRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes only the source id, with no request body, and returns the resulting TemplateDto.
    /// </summary>
    Task<TemplateDto> DuplicateAsync(Guid id, CancellationToken cancellationToken = default);
    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
}
