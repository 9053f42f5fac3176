/*
 * Builds two reports over open invoices, meaning documents of type Invoice whose status is in
 * OpenIssuedStatuses. The aging endpoint takes each invoice's balance as its total minus the sum
 * of its payments. It drops balances at or below zero, sorts the rest by days past due into five
 * fixed buckets and returns their counts and sums in that fixed order. The PDF endpoint loads the
 * same invoices with clients and payments and orders them by due date. It builds HTML rows and a
 * grand total, wraps them in the business-profile layout through DocumentRenderer and returns the
 * rendered PDF as a download.
 */
using Deskfolio.Server.Api.Pdf;
using Deskfolio.Server.Data;
using Deskfolio.Server.Models;
using Microsoft.EntityFrameworkCore;

namespace Deskfolio.Server.Api;

public record AgingBucketDto(string Bucket, int Count, decimal Total);
public record OutstandingRowDto(
    string Number,
    string? ClientName,
    DateTime IssueDate,
    DateTime? DueDate,
    int? DaysPastDue,
    string Bucket,
    decimal Total,
    decimal PaidTotal,
    decimal BalanceDue);

public static class ReportEndpoints
{
    /// <summary>
    /// Only invoices in these statuses count as open in both reports. Part-paid and overdue
    /// invoices are still Sent.
    /// </summary>
    private static readonly DocumentStatus[] OpenIssuedStatuses = new[]
    {
        DocumentStatus.Sent
    };

    public static void MapReportEndpoints(this WebApplication app)
    {
        app.MapGet("/api/reports/aging", async (DeskfolioDbContext db) =>
        {
            // EF Core's SQLite provider sums the decimal payments in the query with its own
            // ef_sum function; the buckets are filled client-side below.
            var open = await db.Documents
                .Where(d => d.Type == DocumentType.Invoice
                            && OpenIssuedStatuses.Contains(d.Status))
                .Include(d => d.Payments)
                .Select(d => new { d.DueDate, d.Total, Paid = d.Payments.Sum(p => (decimal?)p.Amount) ?? 0m })
                .ToListAsync();

            // Taking today at UTC midnight and comparing it with DueDate.Value.Date makes overdue
            // counts whole days.
            var today = DateTime.UtcNow.Date;
            // Only the Bucket names are read from these records; they fix the five names and the
            // order of the output.
            var buckets = new[]
            {
                new AgingBucketDto("Current", 0, 0m),
                new AgingBucketDto("1–30 days", 0, 0m),
                new AgingBucketDto("31–60 days", 0, 0m),
                new AgingBucketDto("61–90 days", 0, 0m),
                new AgingBucketDto("90+ days", 0, 0m)
            };

            // The records cannot be changed in place, so counts and totals build up in these
            // tuples.
            var accumulated = buckets.Select(b => (Bucket: b.Bucket, Count: 0, Total: 0m)).ToArray();

            foreach (var doc in open)
            {
                var balance = doc.Total - doc.Paid;
                // Fully paid or overpaid invoices are left out of every count and total.
                if (balance <= 0m)
                {
                    continue;
                }
                // A missing due date, or a due date today or later, gives 0 and so "Current". A
                // due date 36 days before today gives 36.
                var overdueDays = doc.DueDate is not null && doc.DueDate.Value.Date < today
                    ? (int)(today - doc.DueDate.Value.Date).TotalDays
                    : 0;

                // Boundaries are inclusive: 30 days goes to "1–30 days", 31 to "31–60 days" and 91
                // to "90+ days".
                var bucketName = overdueDays == 0 ? "Current"
                    : overdueDays <= 30 ? "1–30 days"
                    : overdueDays <= 60 ? "31–60 days"
                    : overdueDays <= 90 ? "61–90 days"
                    : "90+ days";

                for (var i = 0; i < accumulated.Length; i++)
                {
                    // A match needs the name to be exactly the same, en dash included. A name that
                    // matches no bucket drops that balance without any error.
                    if (accumulated[i].Bucket == bucketName)
                    {
                        accumulated[i] = (
                            accumulated[i].Bucket,
                            accumulated[i].Count + 1,
                            accumulated[i].Total + balance);
                        break;
                    }
                }
            }

            // The result always has all five buckets in the order of the array, empty ones with
            // zeros.
            var result = accumulated
                .Select(a => new AgingBucketDto(a.Bucket, a.Count, a.Total))
                .ToArray();
            return Results.Ok(result);
        });

        app.MapGet(
            "/api/reports/outstanding/export.pdf",
            async (DeskfolioDbContext db) =>
            {
                // Invoices with no due date are sorted by their issue date.
                var docs = await db.Documents
                    .Where(d => d.Type == DocumentType.Invoice && OpenIssuedStatuses.Contains(d.Status))
                    .Include(d => d.Client)
                    .Include(d => d.Payments)
                    .AsNoTracking()
                    .OrderBy(d => d.DueDate ?? d.IssueDate)
                    .ToListAsync();

                var today = DateTime.UtcNow.Date;
                // Each balance stays at the same index as its document, so the row builder reads
                // it with i. Unlike the aging report, zero and negative balances are kept here and
                // count toward the total.
                var balances = docs
                    .Select(doc => doc.Total - doc.Payments.Sum(p => p.Amount))
                    .ToArray();
                var totalOutstanding = balances.Sum();

                var rowsHtml = string.Join("", docs.Select((doc, i) =>
                {
                    // The month abbreviation comes from the server's current culture.
                    var dueLabel = doc.DueDate is null ? "—" : doc.DueDate.Value.ToString("dd MMM yyyy");
                    var balance = balances[i];
                    // The invoice number and client name go through DocumentRenderer.Esc before
                    // being placed in the HTML. The due label and balance are formatted values
                    // placed as they are.
                    return $"<tr><td>{DocumentRenderer.Esc(doc.Number)}</td><td>{DocumentRenderer.Esc(doc.Client?.Name ?? "—")}</td><td class=\"cell-right\">{dueLabel}</td><td class=\"cell-right\">{balance:0.00}</td></tr>";
                }));

                var content = $@"<h1>Outstanding invoices</h1>
<table class=""meta"">
<tr><th>Invoice</th><th>Client</th><th class=""cell-right"">Due</th><th class=""cell-right"">Balance</th></tr>
{rowsHtml}
</table>
<table class=""totals"">
<tr class=""total""><td>Total Outstanding</td><td>{totalOutstanding:0.00}</td></tr>
</table>";

                // The profile can be null when none has been saved; it is passed on either way.
                var profile = await db.BusinessProfiles.SingleOrDefaultAsync();
                var html = DocumentRenderer.BuildReportHtml("OUTSTANDING INVOICES", content, profile, today);
                var pdfService = DocumentRenderer.GetPdfService();
                var pdfBytes = pdfService.RenderHtmlToPdf(html);

                // The file name carries today's UTC date as yyyyMMdd.
                return Results.File(pdfBytes, "application/pdf", $"outstanding-{today:yyyyMMdd}.pdf");
            }
        );
    }
}
