namespace Deskfolio.Server.Models;

/// <summary>
/// The issuer's own details, shown in the header of billable documents.
/// </summary>
public class BusinessProfile
{
    public int Id { get; set; }

    /// <summary>Path to the logo, or null for no logo.</summary>
    public string? LogoPath { get; set; }

    /// <summary>
    /// Non-nullable, so EF Core maps it as a required column; empty is the default, not null.
    /// </summary>
    public string BusinessName { get; set; } = string.Empty;

    /// <summary>ISO 4217 code for the business.</summary>
    public string CurrencyCode { get; set; } = "USD";

    /// <summary>Display symbol for <see cref="CurrencyCode"/>, e.g. "$".</summary>
    public string CurrencySymbol { get; set; } = "$";

    /// <summary>Tax / VAT / ABN registration number, or null if not registered.</summary>
    public string? TaxId { get; set; }

    public string? ContactEmail { get; set; }

    public string? ContactPhone { get; set; }

    /// <summary>The business's street address, possibly multi-line.</summary>
    public string? Address { get; set; }

    /// <summary>Payment instructions printed on documents.</summary>
    public string? BankDetails { get; set; }

    /// <summary>
    /// This is not set by this class and stays default until written.
    /// </summary>
    public DateTime UpdatedAtUtc { get; set; }
}
