using System;
using System.Threading;
using System.Threading.Tasks;

namespace JalraFen.Contracts.Diffusion;

/// <summary>
/// Mail settings and sending; SMTP is configured by the operator, and sending depends on it.
/// </summary>
public interface IMailApi
{
    /// <summary>Which SMTP parameters the operator still has to fill in — shown in the
    /// Email window instead of querying the ASP.NET configuration from WASM.</summary>
    Task<MailStatusDto> GetStatusAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads the stored SMTP settings that the Email window edits.
    /// </summary>
    Task<SmtpSettingsDto> GetSettingsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Replaces the SMTP settings and returns what was stored.
    /// </summary>
    Task<SmtpSettingsDto> SaveSettingsAsync(SaveSmtpSettingsRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Tries the saved SMTP settings without sending a note.
    /// </summary>
    Task TestAsync(CancellationToken cancellationToken = default);

    /// <summary>Sends a note by email — only when the operator has configured SMTP.</summary>
    Task SendNoteAsync(Guid noteId, SendNoteEmailRequest request, CancellationToken cancellationToken = default);
}

/// <summary>Rendering format of the note's body once converted into an email (modes 1 and 2).</summary>
public enum NoteEmailFormatDto
{
    /// <summary>The app's current render — no conversion, the raw <c>ContentHtml</c>.</summary>
    Summary,

    /// <summary>Plain text.</summary>
    Markdown,

    /// <summary>The note is in Markdown: attached as a file rather than converted.</summary>
    File,
}

/// <summary>
/// File format for a note sent as an attachment rather than rendered into the email body.
/// </summary>
public enum NoteFileFormatDto
{
    Markdown,
    Html,
    Pdf,
}

/// <summary>
/// Transport security for the SMTP connection; each value pairs with the port named in its comment.
/// </summary>
public enum SmtpSecurityDto
{
    /// <summary>STARTTLS — the usual port 587.</summary>
    StartTls,

    /// <summary>SSL — the legacy port 465.</summary>
    SslOnConnect,

    /// <summary>
    /// No transport encryption at all.
    /// </summary>
    None,
}
