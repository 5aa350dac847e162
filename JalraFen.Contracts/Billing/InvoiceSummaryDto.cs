/*
 * Carries an invoice's summary fields, with its amount held as whole cents in a long.
 */
namespace JalraFen.Contracts.Billing;

public sealed record InvoiceSummaryDto(
    Guid Id,
    string Number,
    DateTimeOffset IssuedAt,
    string? Description,
    long AmountTtcCents);
