/*
 * Bundles a discount kind, discount value and line items into one positional record, whose
 * equality compares the list by reference.
 */
using Deskfolio.Server.Models;

namespace Deskfolio.Server.Api;

public record CalculateTotalsCommand(DiscountKind DiscountKind, decimal DiscountValue, List<LineItemCommand> LineItems);
