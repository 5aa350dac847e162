/*
 * Loads the user's devices on start, revokes a device and then reloads the list, downloads a data
 * export through a JavaScript helper, and deletes the account. Every action runs through RunAsync,
 * which sets busy, clears the previous message and error, and turns an ApiException into the error
 * text.
 */
using JalraFen.Contracts;
using JalraFen.Contracts.Account;
using JalraFen.UI.Hosting;
using JalraFen.UI.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

namespace JalraFen.UI.Components.Account;

/// <summary>
/// Your data: your connected devices, an export of your own data and deleting the account.
/// </summary>
public partial class AccountDataCard : ComponentBase
{
    private IReadOnlyList<DeviceDto>? devices;
    private bool busy;
    private bool confirmDelete;
    private string email = string.Empty;
    private string password = string.Empty;
    private string? message;
    private string? error;

    [Inject]
    private IStringLocalizer<Strings> L { get; set; } = default!;

    [Inject]
    private IAppShell Shell { get; set; } = default!;

    [Inject]
    private IAccountDataApi AccountData { get; set; } = default!;

    protected override Task OnInitializedAsync()
        => RunAsync(async () => devices = await AccountData.ListDevicesAsync());

    private Task RevokeAsync(string id)
        => RunAsync(async () =>
        {
            await AccountData.RevokeDeviceAsync(id);
            // The list is fetched again after the revoke, so it shows what the server now holds.
            devices = await AccountData.ListDevicesAsync();
            message = L["DeviceRevoked"];
        });

    private Task ExportAsync()
        => RunAsync(async () =>
        {
            var export = await AccountData.ExportAsync();
            await JS.InvokeVoidAsync("jalrafen.downloadBase64", export.FileName, export.ContentBase64, "application/zip");
        });

    private Task DeleteAsync()
        => RunAsync(async () =>
        {
            // An empty password is sent as null.
            await AccountData.DeleteAsync(new DeleteAccountRequest(email, string.IsNullOrEmpty(password) ? null : password));
            // This runs only after a successful delete; if the delete throws, the typed password
            // is kept.
            password = string.Empty;
            if (Shell.IsDesktop)
            {
                await Shell.SignOutAsync();
            }
            else
            {
                await Shell.ReloadSessionAsync();
            }
        });

    private async Task RunAsync(Func<Task> action)
    {
        busy = true;
        error = null;
        message = null;
        try
        {
            await action();
        }
        catch (ApiException e)
        {
            error = e.Message;
        }
        finally
        {
            // Busy is reset even when an exception other than ApiException leaves the method.
            busy = false;
        }
    }
}
