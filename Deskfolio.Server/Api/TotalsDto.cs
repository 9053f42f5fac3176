/*
 * Positional record of summary amounts plus a read-only list of tax group records.
 */
namespace Deskfolio.Server.Api;

public record TotalsDto(decimal Subtotal, decimal DiscountAmount, decimal DiscountedTotal, decimal TaxAmount, decimal Total, IReadOnlyList<TaxGroupDto> TaxBreakdown);
