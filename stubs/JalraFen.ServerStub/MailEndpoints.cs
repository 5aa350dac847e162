// Stands in for the JalraFen server's mail surface (api/mail: each workspace's SMTP settings, status,
// test mail, a note sent by mail), as HttpMailApi calls it, and for the SMTP server it would hand the
// mails to: no mail leaves the machine; each one goes to StubStore.Outbox and is written to the log
// under the category "JalraFen.ServerStub.Outbox".
using System.Net;
using System.Text;
using JalraFen.Contracts.Diffusion;
using JalraFen.Contracts.Notes;
using JalraFen.Contracts.Sharing;
using JalraFen.Contracts.Tasks;

namespace JalraFen.ServerStub;

public static class MailEndpoints
{
    private const string NotConfigured = "Aucun serveur d'envoi (SMTP) n'est configuré pour cet espace.";

    public static void MapMail(this IEndpointRouteBuilder api)
    {
        api.MapGet("mail/status", (Caller me, StubStore store) =>
        {
            lock (store.Sync)
            {
                return new MailStatusDto(store.SmtpSettings.ContainsKey(store.Users[me.UserId].CurrentWorkspaceId));
            }
        });

        // Every member reads the settings (the card shows them, disabled, to non-owners); none saved: 204.
        api.MapGet("mail/settings", (Caller me, StubStore store) =>
        {
            lock (store.Sync)
            {
                return store.SmtpSettings.TryGetValue(store.Users[me.UserId].CurrentWorkspaceId, out var settings)
                    ? Results.Ok(settings.ToDto())
                    : Results.NoContent();
            }
        });

        api.MapPut("mail/settings", (SaveSmtpSettingsRequest request, Caller me, StubStore store) =>
        {
            lock (store.Sync)
            {
                var (_, workspace, role) = store.Current(me.UserId);
                if (role != WorkspaceRoleDto.Owner)
                {
                    return StubHttp.OwnerOnly();
                }
                if (string.IsNullOrWhiteSpace(request.Host) || request.Port is < 1 or > 65535)
                {
                    return StubHttp.Problem(HttpStatusCode.BadRequest, "Indiquez le serveur SMTP et un port entre 1 et 65535.");
                }
                if (!IsAddress(request.FromAddress?.Trim()))
                {
                    return StubHttp.Problem(HttpStatusCode.BadRequest, "L'adresse d'expédition n'est pas une adresse e-mail.");
                }
                // An empty password keeps the stored one, as the card sends it when left blank.
                var stored = store.SmtpSettings.GetValueOrDefault(workspace.Id);
                var settings = new StubSmtpSettings
                {
                    Host = request.Host.Trim(),
                    Port = request.Port,
                    Security = request.Security,
                    Username = request.Username?.Trim() ?? string.Empty,
                    Password = string.IsNullOrEmpty(request.Password) ? stored?.Password : request.Password,
                    FromAddress = request.FromAddress!.Trim(),
                    FromName = request.FromName?.Trim() ?? string.Empty,
                };
                store.SmtpSettings[workspace.Id] = settings;
                store.Audit(workspace.Id, me.UserId, "smtp.settings_updated", settings.Host);
                return Results.Ok(settings.ToDto());
            }
        });

        // The test mail goes to the owner who asks for it.
        api.MapPost("mail/test", (Caller me, StubStore store, ILoggerFactory logs) =>
        {
            lock (store.Sync)
            {
                var (user, workspace, role) = store.Current(me.UserId);
                if (role != WorkspaceRoleDto.Owner)
                {
                    return StubHttp.OwnerOnly();
                }
                if (!TrySmtp(store, workspace.Id, out var settings, out var error))
                {
                    return error!;
                }
                Send(store, logs, settings, workspace.Id, [user.Email], "Test d'envoi JalraFen",
                    $"Ce message confirme que l'espace « {workspace.Name} » envoie par {settings.Host}:{settings.Port} ({settings.Security}).", []);
                store.Audit(workspace.Id, me.UserId, "smtp.test_sent", user.Email);
                return Results.NoContent();
            }
        });

        api.MapPost("mail/notes/{noteId:guid}", (Guid noteId, SendNoteEmailRequest request, HttpRequest http, Caller me, StubStore store, ILoggerFactory logs) =>
        {
            lock (store.Sync)
            {
                if (!store.TryReadNote(me, noteId, out var note, out var error))
                {
                    return error!;
                }
                var recipients = (request.To ?? []).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                if (recipients.Count == 0)
                {
                    return StubHttp.Problem(HttpStatusCode.BadRequest, "Indiquez au moins un destinataire.");
                }
                if (recipients.FirstOrDefault(r => !IsAddress(r)) is { } invalid)
                {
                    return StubHttp.Problem(HttpStatusCode.BadRequest, $"« {invalid} » n'est pas une adresse e-mail.");
                }

                // The classification's e-mail policy decides who may receive the note.
                var level = store.ClassificationLevelOf(note);
                var policy = ClassificationEndpoints.Settings(store, store.Workspaces[note.WorkspaceId], WorkspaceRoleDto.Member).Policy!;
                if (level is not null && ClassificationRules.RejectedRecipients(recipients, level, policy.EffectiveDomains) is { Count: > 0 } rejected)
                {
                    return StubHttp.Problem(HttpStatusCode.Forbidden, level.EmailPolicy == ClassificationEmailPolicyDto.Forbidden
                        ? $"Le niveau « {level.Name} » interdit l'envoi de la note par e-mail."
                        : $"Le niveau « {level.Name} » réserve l'envoi à l'organisation ({string.Join(", ", policy.EffectiveDomains)}) : {string.Join(", ", rejected)} refusé(s).");
                }
                if (!TrySmtp(store, note.WorkspaceId, out var settings, out error))
                {
                    return error!;
                }

                var label = level is not null && policy.LabelEmails;
                var subject = string.IsNullOrWhiteSpace(request.Subject) ? note.Title : request.Subject.Trim();
                var text = AttachmentLinks.ToAbsolute(TaskMarkdown.StripAnchors(note.Content), new Uri(StubHttp.ServerUrl(http)));
                var format = request.Format ?? NoteEmailFormatDto.Summary;
                var body = new StringBuilder();
                if (label && !string.IsNullOrWhiteSpace(level!.Marking))
                {
                    body.Append(level.Marking).Append("\n\n");
                }
                if (!string.IsNullOrWhiteSpace(request.Summary))
                {
                    body.Append(request.Summary.Trim()).Append("\n\n");
                }
                // Summary and Markdown carry the note in the body; File attaches it, with its attachments.
                body.Append(format == NoteEmailFormatDto.File ? $"La note « {note.Title} » est jointe." : text);
                var files = new List<StubFile>();
                if (format == NoteEmailFormatDto.File || request.AttachMarkdown)
                {
                    files.Add(new StubFile(ExportsEndpoints.FileName(note.Title) + ".md", "text/markdown", Encoding.UTF8.GetBytes(text)));
                }
                if (format == NoteEmailFormatDto.File)
                {
                    files.AddRange(store.AttachmentsOf(note.Id).Select(a => new StubFile(a.FileName, a.ContentType, a.Content)));
                }
                Send(store, logs, settings, note.WorkspaceId, recipients, label ? ClassificationRules.WithPrefix(subject, level!) : subject, body.ToString(), files);
                store.Audit(note.WorkspaceId, me.UserId, "note.emailed", note.Title);
                return Results.NoContent();
            }
        });
    }

    private static bool IsAddress(string? address) =>
        address is not null && address.IndexOf('@') > 0 && ClassificationRules.DomainOf(address) is { } domain && !domain.Contains(' ');

    /// <summary>The workspace's SMTP settings, when the server would accept them (caller holds the lock).</summary>
    private static bool TrySmtp(StubStore store, Guid workspaceId, out StubSmtpSettings settings, out IResult? error)
    {
        error = null;
        if (!store.SmtpSettings.TryGetValue(workspaceId, out settings!))
        {
            error = StubHttp.Problem(HttpStatusCode.ServiceUnavailable, NotConfigured);
        }
        else if (settings.Username.Length > 0 && string.IsNullOrEmpty(settings.Password))
        {
            // Only an empty password is turned down here; any other is taken as right, unlike a
            // real SMTP server, which checks the username and password when the client
            // authenticates.
            error = StubHttp.Problem(HttpStatusCode.BadRequest, $"{settings.Host} refuse l'identifiant « {settings.Username} » sans mot de passe.");
        }
        return error is null;
    }

    /// <summary>What the SMTP server is handed: kept in the outbox and written to the log.</summary>
    private static void Send(StubStore store, ILoggerFactory logs, StubSmtpSettings settings, Guid workspaceId,
        IReadOnlyList<string> to, string subject, string body, IReadOnlyList<StubFile> attachments)
    {
        var from = settings.FromName.Length > 0 ? $"{settings.FromName} <{settings.FromAddress}>" : settings.FromAddress;
        var mail = new StubMail(workspaceId, store.Now, $"{settings.Host}:{settings.Port}", from, to, subject, body, attachments);
        store.Outbox.Add(mail);
        logs.CreateLogger("JalraFen.ServerStub.Outbox").LogInformation(
            "Mail n°{Number} via {Server}\nDe : {From}\nÀ : {To}\nObjet : {Subject}\nPièces jointes : {Attachments}\n\n{Body}",
            store.Outbox.Count, mail.Server, mail.From, string.Join(", ", to), subject,
            attachments.Count == 0 ? "aucune" : string.Join(", ", attachments.Select(a => $"{a.Name} ({a.Content.Length} o)")), body);
    }
}
