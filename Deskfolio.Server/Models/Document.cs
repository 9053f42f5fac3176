namespace Deskfolio.Server.Models;

/// <summary>
/// A quote or invoice. Always belongs to exactly one <see cref="Client"/>.
/// </summary>
public class Document
{
    public int Id { get; set; }

    public DocumentType Type { get; set; }

    public string Number { get; set; } = string.Empty;

    public int ClientId { get; set; }

    /// <summary>
    /// The null-forgiving default holds only once EF Core loads the navigation; unloaded, it reads
    /// null.
    /// </summary>
    public Client Client { get; set; } = null!;

    /// <remarks>The issuer's currency, snapshotted for display.</remarks>
    public string CurrencyCode { get; set; } = "USD";

    /// <remarks>Display symbol for <see cref="CurrencyCode"/>, e.g. "$".</remarks>
    public string CurrencySymbol { get; set; } = "$";

    public DateTime IssueDate { get; set; }

    /// <remarks>Null = no due date.</remarks>
    public DateTime? DueDate { get; set; }

    public DocumentStatus Status { get; set; }

    public string? Notes { get; set; }

    /// <remarks>Printed as-is.</remarks>
    public string? Terms { get; set; }

    /// <summary>Free-form purchase-order reference, e.g. a client's own PO number.</summary>
    public string? PurchaseOrderNumber { get; set; }

    /// <summary>Free-form "project" / job reference printed on the document.</summary>
    public string? Project { get; set; }

    /// <summary>
    /// When the document was sent, in UTC; null if it has not been sent.
    /// </summary>
    public DateTime? SentDateUtc { get; set; }

    /// <summary>
    /// The document this one was converted from, or null for a document
    /// that did not originate from a conversion.
    /// </summary>
    public int? SourceDocumentId { get; set; }

    /// <summary>
    /// This is a self-reference whose inverse is ConvertedDocuments.
    /// </summary>
    public Document? SourceDocument { get; set; }

    /// <summary>
    /// Every document that points back here via
    /// <see cref="SourceDocumentId"/>.
    /// </summary>
    public List<Document> ConvertedDocuments { get; set; } = [];

    /// <remarks>
    /// How <see cref="DiscountValue"/> is expressed. For
    /// <see cref="DiscountKind.None"/>, <see cref="DiscountValue"/> is ignored.
    /// </remarks>
    public DiscountKind DiscountKind { get; set; }

    /// <summary>
    /// For <see cref="DiscountKind.Percent"/>: the percent value itself
    /// (e.g. 10 means 10%). For <see cref="DiscountKind.Flat"/>: an absolute
    /// money amount. Ignored for <see cref="DiscountKind.None"/>.
    /// </summary>
    public decimal DiscountValue { get; set; }

    /// <remarks>Pre-discount subtotal.</remarks>
    public decimal Subtotal { get; set; }

    /// <summary>
    /// This holds money, not the DiscountValue input. The calculator caps it at the subtotal and
    /// sets it to zero when the net is at or under zero.
    /// </summary>
    public decimal DiscountAmount { get; set; }

    public decimal TaxAmount { get; set; }

    public decimal Total { get; set; }

    public List<LineItem> LineItems { get; set; } = [];

    /// <summary>
    /// Recorded payments applied against this document's
    /// <see cref="Total"/>.
    /// </summary>
    public List<Payment> Payments { get; set; } = [];

    public DateTime CreatedAtUtc { get; set; }

    public DateTime UpdatedAtUtc { get; set; }
}
