namespace Deskfolio.Server.Services;

/// <summary>
/// A single line's normalized numbers for the pure totals calculation.
/// This is the *calculator's* input shape, distinct from the domain
/// <see cref="Models.LineItem"/> entity.
/// </summary>
public readonly record struct LineInput(
    decimal Quantity,
    decimal UnitRate,
    decimal TaxRatePercent);

/// <summary>
/// Taxable amount and tax produced by one tax rate, summed across all lines
/// that share that rate.
/// </summary>
public readonly record struct TaxGroupResult(
    decimal TaxRatePercent,
    decimal TaxableAmount,
    decimal Tax);

/// <summary>
/// The full result of computing a document's totals.
/// </summary>
/// <remarks>
/// Total is <c>DiscountedTotal + TaxAmount</c>.
/// </remarks>
public record TotalsResult(
    decimal Subtotal,
    decimal DiscountAmount,
    decimal DiscountedTotal,
    decimal TaxAmount,
    decimal Total,
    IReadOnlyList<TaxGroupResult> TaxBreakdown);

/// <summary>
/// Pure money math for the Deskfolio document model.
/// </summary>
public static class TotalsCalculator
{
    /// <summary>Decimal places for monetary values.</summary>
    public const int MoneyScale = 2;

    /// <summary>
    /// Calculate line, discount, tax, and grand totals for a set of lines.
    /// </summary>
    /// <param name="lines">The lines to total. A zero-quantity line is invalid.</param>
    /// <param name="discountKind">How the document-level discount is expressed.</param>
    /// <param name="discountValue">
    /// Percent value for <see cref="Models.DiscountKind.Percent"/>, or an absolute
    /// money amount for <see cref="Models.DiscountKind.Flat"/>. Ignored for
    /// <see cref="Models.DiscountKind.None"/>.
    /// </param>
    public static TotalsResult Calculate(
        IReadOnlyList<LineInput> lines,
        Models.DiscountKind discountKind,
        decimal discountValue)
    {
        // Only zero quantities are rejected; negative quantities and unit rates pass through, and
        // the subtotal checks below handle a net value at or under zero.
        ArgumentNullException.ThrowIfNull(lines);

        foreach (LineInput line in lines)
        {
            if (line.Quantity == 0m)
            {
                throw new ArgumentException(
                    "Zero-quantity lines are rejected (ADR-0001).",
                    nameof(lines));
            }

            if (line.TaxRatePercent < 0m)
            {
                throw new ArgumentException(
                    $"Tax rate percent cannot be negative (got {line.TaxRatePercent}).",
                    nameof(lines));
            }
        }

        // Percent values over 100 are not rejected here; the discount is capped at the subtotal
        // below.
        if (discountValue < 0m)
        {
            throw new ArgumentException(
                $"Discount value cannot be negative (got {discountValue}).",
                nameof(discountValue));
        }

        // Per-line pretax totals, unrounded.
        var lineTotals = new decimal[lines.Count];
        for (var i = 0; i < lines.Count; i++)
        {
            // Line amounts stay unrounded, so the subtotal and tax groups round once, not per
            // line.
            lineTotals[i] = lines[i].Quantity * lines[i].UnitRate;
        }

        decimal rawSubtotal = 0m;
        foreach (decimal lineTotal in lineTotals)
        {
            rawSubtotal += lineTotal;
        }

        // Rounding after summing: three lines of 0.333 give 0.999, which rounds to 1.00, not 0.99.
        decimal subtotal = Round2(rawSubtotal);

        // A Percent discount is rounded; a Flat value is used as given, without Round2.
        decimal discountAmount = discountKind switch
        {
            Models.DiscountKind.None => 0m,
            Models.DiscountKind.Percent => Round2(subtotal * discountValue / 100m),
            Models.DiscountKind.Flat => discountValue,
            _ => throw new ArgumentOutOfRangeException(
                nameof(discountKind),
                discountKind,
                "Unknown discount kind."),
        };

        // No discount applies when the raw net is zero or negative. Otherwise it is capped at the
        // subtotal, so Flat 50 on a subtotal of 30 gives 30.
        decimal discount = rawSubtotal <= 0m ? 0m : Math.Min(discountAmount, subtotal);
        // A negative subtotal yields a discounted total of zero.
        decimal discountedTotal = Math.Max(subtotal - discount, 0m);

        // Group lines by tax rate, ordered by rate for deterministic output.
        var groups = new List<(decimal Rate, decimal RawTaxable)>();
        for (var i = 0; i < lines.Count; i++)
        {
            decimal rate = lines[i].TaxRatePercent;
            // Decimal equality ignores scale, so 7.5 and 7.50 fall into one group.
            var existing = groups.FindIndex(g => g.Rate == rate);
            if (existing < 0)
            {
                groups.Add((rate, lineTotals[i]));
            }
            else
            {
                groups[existing] = (rate, groups[existing].RawTaxable + lineTotals[i]);
            }
        }

        // Rates are unique after grouping, so the order is fully determined.
        groups.Sort((a, b) => a.Rate.CompareTo(b.Rate));

        var taxBreakdown = new List<TaxGroupResult>();
        decimal taxAmount = 0m;

        // With nothing positive to tax, the breakdown stays empty and the tax is zero.
        if (rawSubtotal > 0m && discountedTotal > 0m)
        {
            // Apportion the discount across taxable groups by raw taxable amount.
            foreach ((decimal rate, decimal rawTaxable) in groups)
            {
                // Shares are taken against the unrounded subtotal and left unrounded. Example: a
                // total of 90 after discount, with a group of 60 out of 100, gives 54.
                decimal discountedTaxable = discountedTotal * rawTaxable / rawSubtotal;
                decimal tax = Round2(discountedTaxable * rate / 100m);
                taxBreakdown.Add(new TaxGroupResult(rate, discountedTaxable, tax));
                taxAmount += tax;
            }

            // Reduce the rounding gap against the invoice-level rate.
            decimal weightedRawTax = 0m;
            foreach ((decimal rate, decimal rawTaxable) in groups)
            {
                weightedRawTax += rawTaxable * rate;
            }

            // The weighted average rate is rounded once. Example: 0.10 at 5% and 0.10 at 15% round
            // per group to 0.01 + 0.02 = 0.03, while the invoice level gives 0.02, so the delta is
            // -0.01.
            decimal invoiceLevelTax = Round2(
                discountedTotal * weightedRawTax / (rawSubtotal * 100m));

            decimal delta = invoiceLevelTax - taxAmount;
            if (delta != 0m)
            {
                // Pick the largest tax-causing group deterministically
                // (latest group wins ties). Zero-rate groups cause no tax and are passed over; a
                // delta means some group has a rate.
                var targetIndex = -1;
                // The index is shared with taxBreakdown because both lists were filled in the same
                // order. Using >= hands a tie to the later (higher-rate) group.
                for (var i = 0; i < groups.Count; i++)
                {
                    if (groups[i].Rate != 0m && (targetIndex < 0 || groups[i].RawTaxable >= groups[targetIndex].RawTaxable))
                    {
                        targetIndex = i;
                    }
                }

                TaxGroupResult target = taxBreakdown[targetIndex];
                // Only Tax changes; TaxableAmount is kept, so this group's tax may differ from its
                // own rounded rate product.
                taxBreakdown[targetIndex] = target with { Tax = target.Tax + delta };
                // This keeps the breakdown's sum equal to the reported tax.
                taxAmount = invoiceLevelTax;
            }
        }

        // There is no final rounding, so the total keeps any extra places from a Flat discount.
        decimal total = discountedTotal + taxAmount;

        return new TotalsResult(
            subtotal,
            discount,
            discountedTotal,
            taxAmount,
            total,
            taxBreakdown);
    }

    /// <summary>Round a monetary value to <see cref="MoneyScale"/> (midpoints away from zero).</summary>
    public static decimal Round2(decimal value)
        => Math.Round(value, MoneyScale, MidpointRounding.AwayFromZero);
}
