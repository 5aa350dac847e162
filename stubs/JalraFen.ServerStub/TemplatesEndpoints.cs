// Stands in for the JalraFen server's note templates (api/templates: those of the current
// workspace), as HttpTemplatesApi calls it.
using System.Net;
using JalraFen.Contracts.Notes;
using JalraFen.Contracts.Templates;

namespace JalraFen.ServerStub;

public static class TemplatesEndpoints
{
    public static void MapTemplates(this IEndpointRouteBuilder api)
    {
        api.MapGet("templates", (Caller me, StubStore store) =>
        {
            lock (store.Sync)
            {
                var workspaceId = store.Users[me.UserId].CurrentWorkspaceId;
                return store.Templates.Values.Where(t => t.WorkspaceId == workspaceId)
                    .OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase)
                    .Select(t => new TemplateSummaryDto(t.Id, t.Name, t.Description, t.UpdatedAt))
                    .ToList();
            }
        });

        api.MapGet("templates/{id:guid}", (Guid id, Caller me, StubStore store) =>
        {
            lock (store.Sync)
            {
                return Find(store, me, id) is { } template ? Results.Ok(template.ToDto()) : NotFound();
            }
        });

        api.MapPost("templates", (CreateTemplateRequest request, Caller me, StubStore store) =>
        {
            if (string.IsNullOrWhiteSpace(request.Name))
            {
                return StubHttp.Problem(HttpStatusCode.BadRequest, "Donnez un nom au modèle.");
            }
            lock (store.Sync)
            {
                var workspaceId = store.Users[me.UserId].CurrentWorkspaceId;
                var template = new StubTemplate { Id = Guid.NewGuid(), WorkspaceId = workspaceId, Name = request.Name.Trim(), UpdatedAt = store.Now };
                store.Templates[template.Id] = template;
                store.Audit(workspaceId, me.UserId, "template.created", template.Name);
                return Results.Ok(template.ToDto());
            }
        });

        api.MapPut("templates/{id:guid}", (Guid id, SaveTemplateRequest request, Caller me, StubStore store) =>
        {
            if (string.IsNullOrWhiteSpace(request.Name))
            {
                return StubHttp.Problem(HttpStatusCode.BadRequest, "Donnez un nom au modèle.");
            }
            lock (store.Sync)
            {
                if (Find(store, me, id) is not { } template)
                {
                    return NotFound();
                }
                if (request.ExpectedVersion != template.Version)
                {
                    return StubHttp.Problem(HttpStatusCode.Conflict, "Le modèle a été modifié ailleurs.");
                }
                template.Name = request.Name.Trim();
                template.Description = request.Description?.Trim() ?? string.Empty;
                template.Body = request.Body ?? string.Empty;
                template.Font = request.Font ?? template.Font;
                if (request.DefaultTags is not null)
                {
                    template.DefaultTags = [.. request.DefaultTags.Select(NotesEndpoints.Tag).Where(t => t.Length > 0).Distinct()];
                }
                if (request.RequiredSections is not null)
                {
                    // A section written as one of the body's headings takes that heading's spelling.
                    var headings = TemplateSections.Headings(template.Body);
                    template.RequiredSections = [.. request.RequiredSections.Select(s => s.Trim()).Where(s => s.Length > 0)
                        .Select(s => headings.FirstOrDefault(h => string.Equals(h, s, StringComparison.OrdinalIgnoreCase)) ?? s)
                        .Distinct(StringComparer.OrdinalIgnoreCase)];
                }
                template.AiInstructions = request.AiInstructions?.Trim() ?? string.Empty;
                template.Version++;
                template.UpdatedAt = store.Now;
                store.Audit(template.WorkspaceId, me.UserId, "template.updated", template.Name);
                return Results.Ok(template.ToDto());
            }
        });

        api.MapPost("templates/{id:guid}/duplicate", (Guid id, Caller me, StubStore store) =>
        {
            lock (store.Sync)
            {
                if (Find(store, me, id) is not { } source)
                {
                    return NotFound();
                }
                var copy = new StubTemplate
                {
                    Id = Guid.NewGuid(),
                    WorkspaceId = source.WorkspaceId,
                    Name = $"{source.Name} (copie)",
                    Description = source.Description,
                    Body = source.Body,
                    Font = source.Font,
                    DefaultTags = [.. source.DefaultTags],
                    RequiredSections = [.. source.RequiredSections],
                    AiInstructions = source.AiInstructions,
                    UpdatedAt = store.Now,
                };
                store.Templates[copy.Id] = copy;
                store.Audit(copy.WorkspaceId, me.UserId, "template.duplicated", copy.Name);
                return Results.Ok(copy.ToDto());
            }
        });

        api.MapDelete("templates/{id:guid}", (Guid id, Caller me, StubStore store) =>
        {
            lock (store.Sync)
            {
                if (Find(store, me, id) is not { } template)
                {
                    return NotFound();
                }
                store.Templates.Remove(id);
                store.Audit(template.WorkspaceId, me.UserId, "template.deleted", template.Name);
                return Results.NoContent();
            }
        });
    }

    /// <summary>A template of a workspace the caller is a member of.</summary>
    private static StubTemplate? Find(StubStore store, Caller me, Guid id) =>
        store.Templates.TryGetValue(id, out var template) && store.Membership(template.WorkspaceId, me.UserId) is not null ? template : null;

    private static IResult NotFound() => StubHttp.Problem(HttpStatusCode.NotFound, "Modèle introuvable.");
}
