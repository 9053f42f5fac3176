/*
 * Positional record pairing a tax rate percent with its taxable amount and tax.
 */
namespace Deskfolio.Server.Api;

public record TaxGroupDto(decimal TaxRatePercent, decimal TaxableAmount, decimal Tax);
