/*
 * Turns one stored invoice or estimate into PDF bytes and a download file name. RenderAsync checks
 * the template name, then reads the document with its client, line items and payments, plus the
 * business profile with the lowest Id. BuildModel flattens these into a PdfModel of preformatted
 * text and amounts, and that model is the only input either renderer uses. RenderClassic or
 * RenderMinimal stacks section helpers that each fill one container, and both layouts share
 * ClassicBottom and the model's BillToLines and TotalsRows. The small IContainer methods at the
 * end are cell styles passed to Element, so every cell of a table gets the same border and
 * padding; the reads use AsNoTracking and nothing is saved.
 */
using System.Globalization;
using Deskfolio.Server.Data;
using Deskfolio.Server.Models;
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Deskfolio.Server.Services;

/// <summary>
/// Renders a document (invoice or estimate) to a PDF byte array with QuestPDF. Two
/// switchable layouts: classic (statement-style header with a Date / number box, a
/// P.O./Terms/Due Date/Account#/Project meta strip and a centered Work Order column on
/// each line) and minimal (quiet text-led). Visual design
/// only — it does not change any document data or totals.
/// </summary>
public sealed class DocumentPdfService(DeskfolioDbContext db)
{
    /// <summary>
    /// The classic layout: a statement-style header (company block and a Date + Invoice/Estimate
    /// number box), a Bill To block, a centered meta strip
    /// (P.O. No. · Terms · Due Date · Account # · Project), itemized lines with a centered Work Order
    /// column, a totals block, and notes / payment details.
    /// </summary>
    public const string ClassicTemplate = "classic";

    /// <summary>A quiet, text-led layout: company on the left, document meta on the right, plain rules.</summary>
    public const string MinimalTemplate = "minimal";

    static DocumentPdfService()
    {
        // A static constructor runs once before the type is first used, so this QuestPDF license
        // setting is in place before any GeneratePdf call made through this class.
        QuestPDF.Settings.License = LicenseType.Professional;
    }

    /// <returns>The PDF bytes plus a suggested download file name (document number + .pdf).</returns>
    public async Task<(byte[] Pdf, string FileName)> RenderAsync(
        int documentId, string? template, CancellationToken cancellationToken = default)
    {
        // A null template falls back to classic, and trimming plus lower-casing lets " Minimal "
        // select the minimal layout; the error message quotes the raw value the caller sent.
        // Validation runs before the queries, so an unknown name never reaches the database.
        var normalized = (template ?? ClassicTemplate).Trim().ToLowerInvariant();
        if (normalized != ClassicTemplate && normalized != MinimalTemplate)
            throw DomainException.BadRequest($"Unknown PDF template '{template}'. Valid: {ClassicTemplate}, {MinimalTemplate}.");

        // BuildModel reads all three navigations (client fields, ordered lines, payment sum), so
        // they are loaded together in this one query; a missing Id ends here as NotFound.
        var document = await db.Documents
            .AsNoTracking()
            .Include(d => d.Client)
            .Include(d => d.LineItems)
            .Include(d => d.Payments)
            .FirstOrDefaultAsync(d => d.Id == documentId, cancellationToken)
            ?? throw DomainException.NotFound($"Document {documentId} not found.");

        // Ordering by Id makes the pick deterministic when several profile rows exist, with the
        // lowest Id winning. If there is no row the result is null, and BuildModel then fills in
        // placeholder business text.
        var business = await db.BusinessProfiles.AsNoTracking()
            .OrderBy(p => p.Id)
            .FirstOrDefaultAsync(cancellationToken);

        // The template was already validated, so anything other than classic here is minimal. The
        // file name is built from the model's Number, which is the document number.
        var model = BuildModel(document, business);
        var pdf = normalized == ClassicTemplate ? RenderClassic(model) : RenderMinimal(model);
        return (pdf, SanitizeFileName(model.Number) + ".pdf");
    }

    private static PdfModel BuildModel(Deskfolio.Server.Models.Document document, BusinessProfile? profile)
    {
        // The paid total is the sum of every loaded payment. The balance is floored at zero, so a
        // total of 100 with payments of 120 shows a balance of 0 rather than -20, while PaidTotal
        // still shows 120.
        var amountPaid = document.Payments.Sum(p => p.Amount);
        var balance = Math.Max(document.Total - amountPaid, 0m);
        // The one-element array sends the address through the same blank filter as the contact
        // line: a blank or missing address joins to an empty string, which becomes null in the
        // model below.
        var businessAddress = string.Join("\n", new[] { profile?.Address }.Where(s => !string.IsNullOrWhiteSpace(s)));
        // Only non-blank parts are joined, so email plus phone gives "email · phone", a single
        // value appears alone with no separator, and neither gives an empty string that becomes
        // null.
        var businessContact = string.Join(" · ", new[] { profile?.ContactEmail, profile?.ContactPhone }.Where(s => !string.IsNullOrWhiteSpace(s)));

        // Dates and numbers use the invariant culture, so output does not depend on the server
        // locale. "0.##" drops trailing zeros (3 gives "3", 2.50 gives "2.5", 1.234 gives "1.23"),
        // and N2 adds group separators and two decimals (1234.5 gives "1,234.50"). Line amounts
        // are computed here as quantity times rate (2.5 × 40 gives "100.00"), whereas the totals
        // come from the stored document. Lines sort by SortOrder with Id breaking ties. Blank
        // currency falls back to USD and $, a blank business name to "Your Business", and a
        // missing client leaves all client fields null.
        return new PdfModel(
            DocumentKind: document.Type == DocumentType.Invoice ? "Invoice" : "Estimate",
            Number: document.Number,
            IssueDate: document.IssueDate.Date.ToString("M/d/yyyy", CultureInfo.InvariantCulture),
            DueDate: document.DueDate?.ToString("M/d/yyyy", CultureInfo.InvariantCulture),
            Terms: document.Terms,
            PurchaseOrderNumber: document.PurchaseOrderNumber,
            Project: document.Project,
            Notes: document.Notes,
            Lines: document.LineItems
                .OrderBy(l => l.SortOrder)
                .ThenBy(l => l.Id)
                .Select(l => new PdfLine(
                    l.ServiceDate?.ToString("M/d/yyyy", CultureInfo.InvariantCulture) ?? string.Empty,
                    l.WorkOrder ?? string.Empty,
                    l.Description,
                    l.Quantity.ToString("0.##", CultureInfo.InvariantCulture),
                    l.UnitRate.ToString("N2", CultureInfo.InvariantCulture),
                    (l.Quantity * l.UnitRate).ToString("N2", CultureInfo.InvariantCulture)))
                .ToList(),
            Subtotal: document.Subtotal,
            DiscountAmount: document.DiscountAmount,
            TaxAmount: document.TaxAmount,
            Total: document.Total,
            PaidTotal: amountPaid,
            BalanceDue: balance,
            CurrencyCode: string.IsNullOrWhiteSpace(document.CurrencyCode) ? "USD" : document.CurrencyCode,
            CurrencySymbol: string.IsNullOrWhiteSpace(document.CurrencySymbol) ? "$" : document.CurrencySymbol,
            BusinessName: string.IsNullOrWhiteSpace(profile?.BusinessName) ? "Your Business" : profile!.BusinessName!,
            BusinessAddressLine: string.IsNullOrWhiteSpace(businessAddress) ? null : businessAddress,
            BusinessContactLine: string.IsNullOrWhiteSpace(businessContact) ? null : businessContact,
            TaxId: profile?.TaxId,
            BankDetails: profile?.BankDetails,
            ClientCompany: document.Client?.CompanyName,
            ClientContact: document.Client?.Name,
            ClientAttention: document.Client?.Attention,
            ClientAccountNumber: document.Client?.AccountNumber,
            ClientAddress: document.Client?.BillingAddress);
    }

    /// <summary>
    /// A filesystem/download-safe name derived from the document number: invalid path
    /// characters (notably "/" from "EST-2025/0004") become "_" so the number reads back
    /// intact and the file saves instead of the path being split into folders.
    /// </summary>
    private static string SanitizeFileName(string name)
    {
        // GetInvalidFileNameChars depends on the platform. On Linux it holds only '/' and the null
        // character, while on Windows it also includes characters such as ':' and '*'.
        var invalid = Path.GetInvalidFileNameChars();
        // Each invalid character is replaced one-for-one by '_', which keeps the length unchanged,
        // and Trim then strips leading and trailing whitespace.
        var sanitized = new string(name.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray()).Trim();
        // A number that is empty or all whitespace trims to nothing, and this fallback keeps the
        // download from being named just ".pdf".
        return sanitized.Length > 0 ? sanitized : "document";
    }

    // ------------------------------------------------------------------ classic layout

    private static byte[] RenderClassic(PdfModel m) => QuestPDF.Fluent.Document.Create(container =>
    {
        container.Page(page =>
        {
            // Letter is 612 pt wide. A 54 pt (0.75 in) margin on each side leaves 504 pt of
            // content width, which the fixed column widths in the tables are sized against.
            page.Size(PageSizes.Letter);
            page.Margin(54);
            // 9.5 pt is the size for any text in this layout that does not set its own.
            page.DefaultTextStyle(x => x.FontSize(9.5f));

            page.Content().Column(col =>
            {
                // With zero spacing, each item's PaddingTop alone sets the vertical gap above it,
                // and the sections appear in the order they are added here.
                col.Spacing(0);
                col.Item().Element(c => ClassicTopSection(c, m));
                col.Item().PaddingTop(28).Element(c => ClassicBillTo(c, m));
                col.Item().PaddingTop(24).Element(c => ClassicMetaStrip(c, m));
                col.Item().PaddingTop(24).Element(c => ClassicLines(c, m));
                col.Item().PaddingTop(14).Element(c => ClassicTotals(c, m));
                col.Item().PaddingTop(30).Element(c => ClassicBottom(c, m));
            });
        });
    }).GeneratePdf();

    private static void ClassicTopSection(IContainer c, PdfModel m)
    {
        // The two RelativeItem columns have equal weight, so the company block and the title block
        // each take half of the 504 pt width.
        c.Row(row =>
        {
            row.RelativeItem().Column(col =>
            {
                col.Item().Text(m.BusinessName).FontSize(17).Bold();
                // Optional lines are skipped rather than drawn empty, so a missing address or
                // contact leaves no blank gap. TaxId is checked for blankness here because
                // BuildModel passes it through unchanged.
                if (m.BusinessAddressLine is not null)
                    col.Item().PaddingTop(4).Text(m.BusinessAddressLine).FontSize(8.5f);
                if (m.BusinessContactLine is not null)
                    col.Item().Text(m.BusinessContactLine).FontSize(8.5f);
                if (!string.IsNullOrWhiteSpace(m.TaxId))
                    col.Item().Text($"Tax ID: {m.TaxId}").FontSize(8.5f);
            });

            row.RelativeItem().Column(col =>
            {
                col.Item().AlignRight().Text(m.DocumentKind).FontSize(26).Bold();
                // Table cells fill left to right and wrap to the next row, so the date cell must
                // be added before the number cell in both the header and the value row.
                col.Item().PaddingTop(10).AlignRight().Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.RelativeColumn();
                        columns.RelativeColumn();
                    });

                    table.Header(header =>
                    {
                        header.Cell().Element(ClassicHeaderCell).AlignCenter().Text("Date").FontColor(Colors.White);
                        // BuildModel produces only "Invoice" or "Estimate", so this comparison
                        // gives the correct number label for both kinds.
                        header.Cell().Element(ClassicHeaderCell).AlignCenter().Text(m.DocumentKind == "Invoice" ? "Invoice #" : "Estimate #").FontColor(Colors.White);
                    });

                    table.Cell().Element(ClassicValueCell).AlignCenter().Text(m.IssueDate);
                    table.Cell().Element(ClassicValueCell).AlignCenter().Text(m.Number);
                });
            });
        });
    }

    private static void ClassicBillTo(IContainer c, PdfModel m)
    {
        c.Column(col =>
        {
            // The label is plain body text, and the lines below come from the model's BillToLines
            // in the order it yields them.
            col.Item().Text("Bill To");
            foreach (var line in m.BillToLines())
                col.Item().Text(line);
        });
    }

    private static void ClassicMetaStrip(IContainer c, PdfModel m)
    {
        // Five equal relative columns split the width, about 100.8 pt each at 504 pt.
        c.Table(table =>
        {
            table.ColumnsDefinition(columns =>
            {
                columns.RelativeColumn();
                columns.RelativeColumn();
                columns.RelativeColumn();
                columns.RelativeColumn();
                columns.RelativeColumn();
            });

            table.Header(header =>
            {
                header.Cell().Element(HeaderCell).AlignCenter().Text("P.O. No.").FontColor(Colors.White);
                header.Cell().Element(HeaderCell).AlignCenter().Text("Terms").FontColor(Colors.White);
                header.Cell().Element(HeaderCell).AlignCenter().Text("Due Date").FontColor(Colors.White);
                header.Cell().Element(HeaderCell).AlignCenter().Text("Account #").FontColor(Colors.White);
                header.Cell().Element(HeaderCell).AlignCenter().Text("Project").FontColor(Colors.White);
            });

            // Null values become empty strings so all five cells are always drawn and the strip
            // keeps its full grid even when fields are missing; the minimal layout hides the same
            // fields instead.
            table.Cell().Element(ValueCell).AlignCenter().Text(m.PurchaseOrderNumber ?? string.Empty);
            table.Cell().Element(ValueCell).AlignCenter().Text(m.Terms ?? string.Empty);
            table.Cell().Element(ValueCell).AlignCenter().Text(m.DueDate ?? string.Empty);
            table.Cell().Element(ValueCell).AlignCenter().Text(m.ClientAccountNumber ?? string.Empty);
            table.Cell().Element(ValueCell).AlignCenter().Text(m.Project ?? string.Empty);
        });
    }

    private static void ClassicLines(IContainer c, PdfModel m)
    {
        c.Table(table =>
        {
            table.ColumnsDefinition(columns =>
            {
                // The fixed widths sum to 284 pt, so Description gets the remaining 220 pt of the
                // 504 pt width and wraps within it. As the only relative column, its weight of 3
                // has no effect on its width.
                columns.ConstantColumn(62);   // Date
                columns.ConstantColumn(62);   // Work Order
                columns.RelativeColumn(3);    // Description
                columns.ConstantColumn(38);   // Qty
                columns.ConstantColumn(56);   // Rate
                columns.ConstantColumn(66);   // Amount
            });

            // QuestPDF repeats a table header at the top of each page when the line table runs
            // onto further pages.
            table.Header(header =>
            {
                header.Cell().Element(HeaderCell).AlignCenter().Text("Date").FontColor(Colors.White);
                header.Cell().Element(HeaderCell).AlignCenter().Text("Work Order").FontColor(Colors.White);
                header.Cell().Element(HeaderCell).Text("Description").FontColor(Colors.White);
                header.Cell().Element(HeaderCell).AlignRight().Text("Qty").FontColor(Colors.White);
                header.Cell().Element(HeaderCell).AlignRight().Text("Rate").FontColor(Colors.White);
                header.Cell().Element(HeaderCell).AlignRight().Text("Amount").FontColor(Colors.White);
            });

            // Each line adds exactly six cells in the column order defined above. Adding more or
            // fewer would shift every following line out of its columns.
            foreach (var line in m.Lines)
            {
                table.Cell().Element(BodyCell).Text(line.ServiceDate);
                table.Cell().Element(BodyCell).Text(line.WorkOrder);
                table.Cell().Element(BodyCell).Text(line.Description);
                table.Cell().Element(BodyCell).AlignRight().Text(line.Quantity);
                table.Cell().Element(BodyCell).AlignRight().Text(line.Rate);
                table.Cell().Element(BodyCell).AlignRight().Text(line.Amount);
            }
        });
    }

    private static void ClassicTotals(IContainer c, PdfModel m)
    {
        // The two constant columns total 215 pt, and AlignRight pushes the block to the right edge
        // of the page.
        c.AlignRight().Table(table =>
        {
            table.ColumnsDefinition(columns =>
            {
                columns.ConstantColumn(120);
                columns.ConstantColumn(95);
            });

            // The labels, values and bold flags all come from the model's TotalsRows; this method
            // only styles and places them.
            foreach (var (label, value, bold) in m.TotalsRows())
            {
                // Rows flagged bold are set bold at 10.5 pt instead of 9.5 pt.
                table.Cell().Element(TotalLabelCell).Text(label).FontSize(bold ? 10.5f : 9.5f).Weight(bold ? FontWeight.Bold : FontWeight.Normal);
                table.Cell().Element(TotalValueCell).AlignRight().Text(value).FontSize(bold ? 10.5f : 9.5f).Weight(bold ? FontWeight.Bold : FontWeight.Normal);
            }
        });
    }

    private static void ClassicBottom(IContainer c, PdfModel m)
    {
        c.Column(col =>
        {
            // The minimal layout also calls this block, so any change here affects both templates.
            col.Spacing(14);

            // ShowIf only keeps a hidden item from being drawn, and the fluent calls inside still
            // run, which is why the text passed stays non-null through the empty-string fallback.
            col.Item().ShowIf(!string.IsNullOrWhiteSpace(m.Notes)).Column(notes =>
            {
                notes.Item().Text("Notes").FontSize(9).Bold();
                notes.Item().Text(m.Notes ?? string.Empty).FontSize(9);
            });

            col.Item().ShowIf(!string.IsNullOrWhiteSpace(m.BankDetails)).Column(bank =>
            {
                bank.Item().Text("Payment details").FontSize(9).Bold();
                bank.Item().Text(m.BankDetails ?? string.Empty).FontSize(9);
            });
        });
    }

    private static byte[] RenderMinimal(PdfModel m) => QuestPDF.Fluent.Document.Create(container =>
    {
        container.Page(page =>
        {
            page.Size(PageSizes.Letter);
            page.Margin(54);
            // Body text defaults to a near-black grey, and the business name below overrides it
            // with pure black.
            page.DefaultTextStyle(x => x.FontSize(9.5f).FontColor(Colors.Grey.Darken4));

            page.Content().Column(col =>
            {
                // Unlike classic, the items here get 6 pt of spacing on top of each PaddingTop, so
                // a PaddingTop(14) item ends up 20 pt below the one before it.
                col.Spacing(6);

                col.Item().Row(row =>
                {
                    row.RelativeItem().Column(left =>
                    {
                        left.Item().Text(m.BusinessName).FontSize(14).Bold().FontColor(Colors.Black);
                        if (m.BusinessAddressLine is not null) left.Item().Text(m.BusinessAddressLine).FontSize(8.5f);
                        if (m.BusinessContactLine is not null) left.Item().Text(m.BusinessContactLine).FontSize(8.5f);
                    });

                    row.RelativeItem().Column(right =>
                    {
                        right.Item().AlignRight().Text(m.DocumentKind.ToUpperInvariant()).FontSize(20).FontColor(Colors.Grey.Darken3);
                        right.Item().AlignRight().Text("#" + m.Number + " · " + m.IssueDate).FontSize(9);
                        // When DueDate is null the concatenation still runs and yields "Due ", but
                        // ShowIf keeps that line from being drawn.
                        right.Item().ShowIf(m.DueDate is not null).AlignRight().Text("Due " + m.DueDate).FontSize(9);
                    });
                });

                col.Item().PaddingTop(14).Element(c => MinimalBillTo(c, m));
                col.Item().PaddingTop(14).Column(refs =>
                {
                    refs.Spacing(2);
                    // Each reference line appears only when its value is non-blank, so a document
                    // without any of them draws no reference lines. The order here (P.O., Project,
                    // Account #, Terms) differs from the classic strip.
                    refs.Item().ShowIf(!string.IsNullOrWhiteSpace(m.PurchaseOrderNumber)).Text("P.O. No.: " + m.PurchaseOrderNumber).FontSize(9);
                    refs.Item().ShowIf(!string.IsNullOrWhiteSpace(m.Project)).Text("Project: " + m.Project).FontSize(9);
                    refs.Item().ShowIf(!string.IsNullOrWhiteSpace(m.ClientAccountNumber)).Text("Account #: " + m.ClientAccountNumber).FontSize(9);
                    refs.Item().ShowIf(!string.IsNullOrWhiteSpace(m.Terms)).Text("Terms: " + m.Terms).FontSize(9);
                });
                col.Item().PaddingTop(16).Element(c => MinimalLines(c, m));
                col.Item().PaddingTop(12).Element(c => MinimalTotals(c, m));
                col.Item().PaddingTop(24).Element(c => ClassicBottom(c, m));
            });
        });
    }).GeneratePdf();

    private static void MinimalBillTo(IContainer c, PdfModel m)
    {
        c.Column(col =>
        {
            col.Item().Text("BILL TO").FontSize(8).Bold().FontColor(Colors.Grey.Darken2);
            foreach (var line in m.BillToLines())
                col.Item().Text(line).FontSize(9.5f);
        });
    }

    private static void MinimalLines(IContainer c, PdfModel m)
    {
        c.Table(table =>
        {
            table.ColumnsDefinition(columns =>
            {
                // The fixed widths sum to 272 pt, which leaves the Description column 232 pt of
                // the 504 pt width. Description comes first here, and every other column is
                // right-aligned.
                columns.RelativeColumn(3);
                columns.ConstantColumn(56);
                columns.ConstantColumn(56);
                columns.ConstantColumn(38);
                columns.ConstantColumn(56);
                columns.ConstantColumn(66);
            });

            table.Header(header =>
            {
                header.Cell().Element(MinimalHeaderCell).Text("Description");
                header.Cell().Element(MinimalHeaderCell).AlignRight().Text("Date");
                header.Cell().Element(MinimalHeaderCell).AlignRight().Text("Work Order");
                header.Cell().Element(MinimalHeaderCell).AlignRight().Text("Qty");
                header.Cell().Element(MinimalHeaderCell).AlignRight().Text("Rate");
                header.Cell().Element(MinimalHeaderCell).AlignRight().Text("Amount");
            });

            // As in the classic table, each line must add exactly six cells in the defined column
            // order.
            foreach (var line in m.Lines)
            {
                table.Cell().Element(MinimalBodyCell).Text(line.Description).FontSize(9.5f);
                table.Cell().Element(MinimalBodyCell).AlignRight().Text(line.ServiceDate).FontSize(9.5f);
                table.Cell().Element(MinimalBodyCell).AlignRight().Text(line.WorkOrder).FontSize(9.5f);
                table.Cell().Element(MinimalBodyCell).AlignRight().Text(line.Quantity).FontSize(9.5f);
                table.Cell().Element(MinimalBodyCell).AlignRight().Text(line.Rate).FontSize(9.5f);
                table.Cell().Element(MinimalBodyCell).AlignRight().Text(line.Amount).FontSize(9.5f);
            }
        });
    }

    private static void MinimalTotals(IContainer c, PdfModel m)
    {
        c.AlignRight().Column(col =>
        {
            col.Spacing(3);
            // The rows come from the same TotalsRows as the classic layout, but are drawn as
            // borderless right-aligned rows instead of a table.
            foreach (var (label, value, bold) in m.TotalsRows())
            {
                col.Item().Row(row =>
                {
                    // Label and value widths total 225 pt. Flagged rows are set bold at 11 pt.
                    row.ConstantItem(130).Text(label).FontSize(bold ? 11 : 9.5f).Weight(bold ? FontWeight.Bold : FontWeight.Normal);
                    row.ConstantItem(95).AlignRight().Text(value).FontSize(bold ? 11 : 9.5f).Weight(bold ? FontWeight.Bold : FontWeight.Normal);
                });
            }
        });
    }

    // Classic-table cell styles (meta strip, line table, top-section date/number box and
    // totals table).
    private static IContainer HeaderCell(IContainer container) =>
        container.Background(Colors.Black).Border(1).BorderColor(Colors.Black).PaddingVertical(4).DefaultTextStyle(x => x.Bold().FontSize(9));

    /// <summary>
    /// Pads 4 pt sideways, half of ClassicValueCell's 8 pt, which leaves more room for text in the
    /// five narrow meta-strip columns.
    /// </summary>
    private static IContainer ValueCell(IContainer container) =>
        container.Border(1).BorderColor(Colors.Black).PaddingVertical(5).PaddingHorizontal(4);

    /// <summary>
    /// Styled the same as HeaderCell, but used only for the header of the top-section date and
    /// number box.
    /// </summary>
    private static IContainer ClassicHeaderCell(IContainer container) =>
        container.Background(Colors.Black).Border(1).BorderColor(Colors.Black).PaddingVertical(4).DefaultTextStyle(x => x.Bold().FontSize(9));

    private static IContainer ClassicValueCell(IContainer container) =>
        container.Border(1).BorderColor(Colors.Black).PaddingVertical(5).PaddingHorizontal(8);

    /// <summary>
    /// Frames each line cell with a 0.75 pt border, thinner than the 1 pt border the other boxed
    /// cells use.
    /// </summary>
    private static IContainer BodyCell(IContainer container) =>
        container.Border(0.75f).BorderColor(Colors.Black).PaddingVertical(5).PaddingHorizontal(4);

    /// <summary>
    /// QuestPDF padding calls stack, so PaddingLeft(8) after PaddingHorizontal(8) gives labels 16
    /// pt of left padding and 8 pt on the right.
    /// </summary>
    private static IContainer TotalLabelCell(IContainer container) =>
        container.Border(1).BorderColor(Colors.Black).PaddingVertical(5).PaddingHorizontal(8).PaddingLeft(8);

    /// <summary>
    /// Uses the same border and vertical padding as the label cell, so both cells of a totals row
    /// line up.
    /// </summary>
    private static IContainer TotalValueCell(IContainer container) =>
        container.Border(1).BorderColor(Colors.Black).PaddingVertical(5).PaddingHorizontal(8);

    // Minimal-layout cell styles: a single bottom rule per row, shaded header row.
    private static IContainer MinimalHeaderCell(IContainer container) =>
        container.Background(Colors.Grey.Lighten4).BorderBottom(1).BorderColor(Colors.Grey.Medium).PaddingVertical(5).PaddingHorizontal(4)
            .DefaultTextStyle(x => x.Bold().FontSize(8.5f).FontColor(Colors.Grey.Darken3));

    /// <summary>
    /// Body rows get a thinner, lighter rule than the 1 pt medium-grey rule under the header.
    /// </summary>
    private static IContainer MinimalBodyCell(IContainer container) =>
        container.BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten1).PaddingVertical(5).PaddingHorizontal(4);
}
