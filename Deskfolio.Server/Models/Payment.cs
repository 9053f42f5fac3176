namespace Deskfolio.Server.Models;

/// <summary>
/// One recorded payment against a <see cref="Document"/>'s total.
/// </summary>
public class Payment
{
    public int Id { get; set; }

    public int DocumentId { get; set; }

    public Document Document { get; set; } = null!;

    /// <summary>Money received.</summary>
    public decimal Amount { get; set; }

    /// <summary>Calendar day the payment was received.</summary>
    public DateOnly Date { get; set; }

    /// <summary>Free-form, e.g. "Bank transfer", "Card", "Cash"; null allowed.</summary>
    public string? Method { get; set; }

    /// <summary>Free-form, e.g. a transaction reference; null allowed.</summary>
    public string? Notes { get; set; }

    public DateTime CreatedAtUtc { get; set; }
}
