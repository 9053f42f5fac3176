/*
 * Holds the data for one billing PDF and turns client fields and amounts into display text.
 * BillToLines builds the bill-to address block, and TotalsRows builds the totals table using the
 * two money formatters at the end.
 */
using System.Globalization;

namespace Deskfolio.Server.Services;

internal sealed record PdfModel(
    string DocumentKind,
    string Number,
    string IssueDate,
    string DueDate,
    string Terms,
    string PurchaseOrderNumber,
    string Project,
    string Notes,
    IReadOnlyList<PdfLine> Lines,
    decimal Subtotal,
    decimal DiscountAmount,
    decimal TaxAmount,
    decimal Total,
    decimal PaidTotal,
    decimal BalanceDue,
    string CurrencyCode,
    string CurrencySymbol,
    string BusinessName,
    string BusinessAddressLine,
    string BusinessContactLine,
    string TaxId,
    string BankDetails,
    string ClientCompany,
    string ClientContact,
    string ClientAttention,
    string ClientAccountNumber,
    string ClientAddress)
{
    public IReadOnlyList<string> BillToLines()
    {
        var lines = new List<string>();
        // Uses the company name when present and falls back to the contact; whitespace-only values
        // count as missing.
        var org = !string.IsNullOrWhiteSpace(ClientCompany) ? ClientCompany : ClientContact;
        if (!string.IsNullOrWhiteSpace(org))
            lines.Add(org);
        if (!string.IsNullOrWhiteSpace(ClientAddress))
            lines.Add(ClientAddress);
        // The c/o line appears only when both names are set and differ after trimming, ignoring
        // case, so "Acme" and " acme" add no c/o line.
        if (!string.IsNullOrWhiteSpace(ClientCompany)
            && !string.IsNullOrWhiteSpace(ClientContact)
            && !string.Equals(ClientCompany.Trim(), ClientContact.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            lines.Add($"c/o {ClientContact}");
        }

        if (!string.IsNullOrWhiteSpace(ClientAttention))
            lines.Add($"Attention: {ClientAttention}");
        return lines;
    }

    public List<(string Label, string Value, bool Emphasis)> TotalsRows()
    {
        var rows = new List<(string, string, bool)>();
        // Subtotal, Discount and Tax rows appear only when discount or tax is nonzero; otherwise
        // the table starts at Total.
        var hasExtras = DiscountAmount != 0m || TaxAmount != 0m;
        if (hasExtras)
        {
            rows.Add(("Subtotal", Money(Subtotal), false));
            if (DiscountAmount != 0m)
                rows.Add(("Discount", $"-{Money(DiscountAmount)}", false));
            if (TaxAmount != 0m)
                rows.Add(("Tax", Money(TaxAmount), false));
        }

        // These three rows are always present, and only Total and Balance Due are emphasised.
        rows.Add(("Total", MoneyWithSymbol(Total), true));
        rows.Add(("Payments/Credits", MoneyWithSymbol(PaidTotal), false));
        rows.Add(("Balance Due", MoneyWithSymbol(BalanceDue), true));
        return rows;
    }

    /// <summary>
    /// Invariant N2 uses comma grouping and two decimals, for example 1234.5 gives "1,234.50".
    /// </summary>
    public string Money(decimal value) => value.ToString("N2", CultureInfo.InvariantCulture);

    /// <summary>
    /// The symbol is prepended as-is, so "$" and -5 give "$-5.00".
    /// </summary>
    public string MoneyWithSymbol(decimal value) => CurrencySymbol + value.ToString("N2", CultureInfo.InvariantCulture);
}
