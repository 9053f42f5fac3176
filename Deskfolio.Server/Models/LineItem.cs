namespace Deskfolio.Server.Models;

/// <summary>
/// One row of a <see cref="Document"/>. A line is
/// <c>Quantity x UnitRate</c>: "Qty" on a document is a multiplier, not an
/// item count.
/// </summary>
public class LineItem
{
    public int Id { get; set; }

    public int DocumentId { get; set; }

    public Document Document { get; set; } = null!;

    public string Description { get; set; } = string.Empty;

    /// <remarks>This is a multiplier.</remarks>
    public decimal Quantity { get; set; } = 1m;

    /// <summary>Money per one unit of <see cref="Quantity"/>.</summary>
    public decimal UnitRate { get; set; }

    /// <remarks>Tax-exclusive pricing: this tax is added on top of the line amount.</remarks>
    public decimal TaxRatePercent { get; set; }

    /// <summary>
    /// Optional service date for this line (e.g. the day work was done).
    /// </summary>
    public DateOnly? ServiceDate { get; set; }

    /// <summary>
    /// Optional work-order reference for this line (e.g. a ticket or job number).
    /// </summary>
    public string? WorkOrder { get; set; }

    public int SortOrder { get; set; }

    /// <remarks>Per-line total.</remarks>
    public decimal LineTotal { get; set; }
}
