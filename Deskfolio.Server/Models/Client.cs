namespace Deskfolio.Server.Models;

/// <summary>
/// A client a quote/invoice is billed to.
/// </summary>
public class Client
{
    public int Id { get; set; }

    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Default tax rate for new lines, or null for "no client-level
    /// default".
    /// </summary>
    public decimal? TaxRatePercent { get; set; }

    /// <summary>Default payment terms, in days, for documents issued to this client.</summary>
    public int PaymentTermsDays { get; set; } = 30;

    public string? CompanyName { get; set; }

    /// <summary>The individual the document should be addressed to, e.g. "Attn."</summary>
    public string? Attention { get; set; }

    /// <summary>The client's own account / ledger number.</summary>
    public string? AccountNumber { get; set; }

    public string? Email { get; set; }

    /// <summary>Billing address, possibly multi-line.</summary>
    public string? BillingAddress { get; set; }

    public string? Notes { get; set; }

    public DateTime CreatedAtUtc { get; set; }

    public DateTime UpdatedAtUtc { get; set; }

    /// <summary>
    /// This is the inverse of Document.ClientId, and it starts empty so it is never null on a new
    /// instance.
    /// </summary>
    public List<Document> Documents { get; set; } = [];
}
