namespace Deskfolio.Server.Models;

/// <summary>
/// A reusable line-item template: Quantity-x-UnitRate pricing plus
/// a default quantity.
/// </summary>
public class CatalogItem
{
    public int Id { get; set; }

    public string Description { get; set; } = string.Empty;

    /// <summary>Suggested default unit rate for a new line using this item.</summary>
    public decimal DefaultUnitRate { get; set; }

    /// <summary>Suggested default quantity for a new line using this item.</summary>
    public decimal DefaultQuantity { get; set; } = 1m;

    public DateTime CreatedAtUtc { get; set; }

    public DateTime UpdatedAtUtc { get; set; }
}
