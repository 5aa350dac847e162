/*
 * Lists and revokes devices, exports the account and deletes it, all through ApiHttp, so error
 * statuses become the contract exceptions and a null JSON body throws.
 */
using System.Net.Http.Json;
using JalraFen.Contracts.Account;

namespace JalraFen.Client;

public sealed class HttpAccountDataApi : IAccountDataApi
{
    private readonly HttpClient _client;

    public HttpAccountDataApi(HttpClient client) => _client = client;

    public Task<IReadOnlyList<DeviceDto>> ListDevicesAsync(CancellationToken cancellationToken = default)
        => ApiHttp.ReadAsync<IReadOnlyList<DeviceDto>>(
            _client.GetAsync("api/account/devices", cancellationToken), cancellationToken);

    public Task RevokeDeviceAsync(string id, CancellationToken cancellationToken = default)
        => ApiHttp.SendAsync(
            _client.DeleteAsync(
                "api/account/devices/" + Uri.EscapeDataString(id), cancellationToken),
            cancellationToken);

    public Task<AccountExportDto?> ExportAsync(CancellationToken cancellationToken = default)
        => ApiHttp.ReadAsync<AccountExportDto>(
            _client.PostAsync("api/account/export", content: null, cancellationToken),
            cancellationToken);

    public Task DeleteAsync(DeleteAccountRequest request, CancellationToken cancellationToken = default)
        => ApiHttp.SendAsync(
            _client.PostAsJsonAsync("api/account/delete", request, cancellationToken),
            cancellationToken);
}
