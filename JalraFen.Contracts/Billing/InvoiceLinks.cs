namespace JalraFen.Contracts.Billing;

/// <summary>
/// Builds a relative path, so the caller supplies the base address. The "D" format gives the
/// hyphenated id, for example 00000000-0000-0000-0000-000000000000.
/// </summary>
public static class InvoiceLinks
{
    /// <summary>Where the client reads a document once it has the id.</summary>
    public static string Url(Guid id) => $"api/billing/invoices/{id:D}";
}
