/*
 * Client for the billing endpoints: plan status, checkout, payment confirmation, seat changes,
 * cancellation and resumption, all through ApiHttp. The seat, cancel and resume calls read back a
 * PlanStatusDto, so the caller gets the plan state in the same round trip.
 */
using System.Net.Http.Json;

using JalraFen.Contracts.Billing;

namespace JalraFen.Client;

public sealed class HttpBillingApi : IBillingApi
{
    private readonly HttpClient _client;

    public HttpBillingApi(HttpClient client) => _client = client;

    /// <summary>
    /// The trailing slash belongs to the requested path. Against a BaseAddress it resolves to
    /// api/billing/, not api/billing.
    /// </summary>
    public Task<PlanStatusDto?> GetAsync(CancellationToken cancellationToken = default)
        => ApiHttp.ReadAsync<PlanStatusDto>(
            _client.GetAsync("api/billing/", cancellationToken), cancellationToken);

    public Task<CheckoutDto?> CheckoutAsync(
        CheckoutRequest request, CancellationToken cancellationToken = default)
        => ApiHttp.ReadAsync<CheckoutDto>(
            _client.PostAsJsonAsync("api/billing/checkout", request, cancellationToken),
            cancellationToken);

    /// <summary>
    /// This posts no body; the payment Guid in the path names the payment, and the answer is read
    /// as PaymentResultDto.
    /// </summary>
    public Task<PaymentResultDto?> ConfirmAsync(
        Guid paymentId, CancellationToken cancellationToken = default)
        => ApiHttp.ReadAsync<PaymentResultDto>(
            _client.PostAsync(
                $"api/billing/payments/{paymentId}/confirm", content: null, cancellationToken),
            cancellationToken);

    public Task<PlanStatusDto?> ChangeSeatsAsync(
        ChangeSeatsRequest request, CancellationToken cancellationToken = default)
        => ApiHttp.ReadAsync<PlanStatusDto>(
            _client.PutAsJsonAsync("api/billing/seats", request, cancellationToken),
            cancellationToken);

    /// <summary>
    /// Cancel and resume post no body.
    /// </summary>
    public Task<PlanStatusDto?> CancelAsync(CancellationToken cancellationToken = default)
        => ApiHttp.ReadAsync<PlanStatusDto>(
            _client.PostAsync("api/billing/cancel", content: null, cancellationToken),
            cancellationToken);

    public Task<PlanStatusDto?> ResumeAsync(CancellationToken cancellationToken = default)
        => ApiHttp.ReadAsync<PlanStatusDto>(
            _client.PostAsync("api/billing/resume", content: null, cancellationToken),
            cancellationToken);
}
