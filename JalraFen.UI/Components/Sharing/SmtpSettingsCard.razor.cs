/*
 * Loads the active base's SMTP settings into editable fields, then lets the user save them or send
 * a test. Each action runs through RunAsync, which raises the busy flag, clears the previous
 * message and error, and shows an ApiException's text as the error. After a save the password
 * field is emptied, so it must be typed again to be sent.
 */
using JalraFen.Contracts;
using JalraFen.Contracts.Diffusion;
using JalraFen.UI.Hosting;
using JalraFen.UI.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace JalraFen.UI.Components.Sharing;

/// <summary>
/// Section « Mon compte ▸ Envoi » : réglages SMTP de la base active. Modifiables par le
/// propriétaire seul, ce qu'un bandeau d'information signale ici. Le bouton d'essai déclenche
/// un envoi de test.
/// </summary>
public partial class SmtpSettingsCard
{
    [Parameter]
    public bool IsOwner { get; set; }

    [Inject]
    private IStringLocalizer<Strings> L { get; set; } = default!;

    [Inject]
    private IMailApi MailApi { get; set; } = default!;

    private SmtpSettingsDto? settings;
    private string host = string.Empty;
    private int port = 587;
    private SmtpSecurityDto security;
    private string username = string.Empty;
    // Vide = inchangé côté serveur : on ne renvoie jamais le secret affiché.
    private string password = string.Empty;
    private string fromAddress = string.Empty;
    private string fromName = "JalraFen";
    private bool busy;
    private string? message;
    private string? error;

    protected override async Task OnInitializedAsync() => await RunAsync(async () =>
    {
        settings = await MailApi.GetSettingsAsync();
        // With no stored settings, the fields keep their defaults: port 587 and sender name
        // JalraFen.
        if (settings is not null)
        {
            host = settings.Host;
            port = settings.Port;
            security = settings.Security;
            username = settings.Username;
            fromAddress = settings.FromAddress;
            fromName = settings.FromName;
        }
    });

    private Task SaveAsync() => RunAsync(async () =>
    {
        // A blank or whitespace-only username is sent as null. The server's reply replaces the
        // loaded settings.
        settings = await MailApi.SaveSettingsAsync(new SaveSmtpSettingsRequest(host, port, security, string.IsNullOrWhiteSpace(username) ? null : username, password, fromAddress, fromName));
        password = string.Empty;
        message = L["Saved"];
    });

    private Task TestAsync() => RunAsync(async () =>
    {
        await MailApi.TestAsync();
        message = L["SmtpTestSent"];
    });

    private async Task RunAsync(Func<Task> action)
    {
        busy = true;
        // Both are cleared first, so only the latest action's outcome is shown.
        error = null;
        message = null;
        try
        {
            await action();
        }
        catch (ApiException ex)
        {
            error = ex.Message;
        }
        finally
        {
            // Runs even when the action throws, so the busy flag is always released. Exceptions
            // other than ApiException still propagate.
            busy = false;
        }
    }
}
