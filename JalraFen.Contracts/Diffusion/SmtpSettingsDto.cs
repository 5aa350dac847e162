namespace JalraFen.Contracts.Diffusion;

using System.Collections.Generic;

/// <summary>Публичная проекция SMTP-параметров. Пароль отсюда не ходит: признак наличия закреплённого пароля достаточен для оценки состояния.</summary>
public sealed record SmtpSettingsDto(
    string Host,
    int Port,
    SmtpSecurityDto Security,
    string Username,
    bool HasPassword,
    string FromAddress,
    string FromName);

/// <summary>Запрос «сохранить настройки SMTP». <c>Password = null</c> оставляет закреплённый пароль.</summary>
public sealed record SaveSmtpSettingsRequest(
    string Host,
    int Port,
    SmtpSecurityDto Security,
    string Username,
    string? Password,
    string FromAddress,
    string FromName);

/// <summary>Готовность почтовой отправки: общий SMTP настроен.</summary>
public sealed record MailStatusDto(bool SmtpConfigured);

/// <summary>Запрос «отправить заметку по почте».</summary>
public sealed record SendNoteEmailRequest(
    IReadOnlyList<string> To,
    string Subject,
    string? Summary,
    bool AttachMarkdown,
    NoteEmailFormatDto? Format = null);
