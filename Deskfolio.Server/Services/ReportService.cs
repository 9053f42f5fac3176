using Deskfolio.Server.Api;
using Deskfolio.Server.Data;
using Deskfolio.Server.Models;
using Microsoft.EntityFrameworkCore;

namespace Deskfolio.Server.Services;

/// <summary>
/// Owns the aging-bucket rule and produces the three Reports-screen data
/// contracts. Read-only: a report's whole job is to be a window onto what the
/// people who owe you haven't paid and what work you've banked but never sent,
/// and neither question is allowed to write anything to reach its answer.
///
/// <para>
/// "Outstanding" and "overdue" are deliberately not synonyms here. An invoice
/// sent a week ago with a net-30 due date is still outstanding — the cash is
/// owed, just not late yet — and lands in the "Not yet due" bucket instead of
/// being dropped.
/// </para>
///
/// <para>
/// Balance and paid-total come from <see cref="DocumentService"/>'s static
/// ledger methods rather than being re-derived here, so a report agrees to the
/// cent with the Documents list and the open document, by construction: one
/// ledger truth, read three ways.
/// </para>
/// </summary>
public sealed class ReportService
{
    private readonly DeskfolioDbContext db;

    public ReportService(DeskfolioDbContext db)
    {
        this.db = db;
    }

    public async Task<OutstandingReportDto> GetOutstandingAsync(CancellationToken cancellationToken = default)
    {
        // One cut-off is used for every row. Days are counted on UTC calendar dates, so the time
        // of day is ignored.
        var asOf = DateTime.UtcNow;

        // Sent invoices, before the balance > 0 filter — an invoice that is
        // fully paid or credited while still Sent has a non-positive balance
        // and belongs in no outstanding row.
        var sent = await db.Documents
            .AsNoTracking()
            .Include(d => d.Client)
            .Include(d => d.Payments)
            .Where(d => d.Type == DocumentType.Invoice && d.Status == DocumentStatus.Sent)
            .ToListAsync(cancellationToken);

        var rows = new List<OutstandingRowDto>();
        foreach (var d in sent)
        {
            var paid = DocumentService.PaidTotal(d);
            var balance = DocumentService.BalanceDue(d);
            if (balance <= 0)
            {
                continue;
            }

            // Null when there is no due date or the due date is still ahead. Due today gives 0,
            // which lands in "0-30", not "Not yet due".
            int? daysPastDue = d.DueDate is { } due && due.Date <= asOf.Date
                ? (asOf.Date - due.Date).Days
                : null;

            rows.Add(new OutstandingRowDto(
                d.Number,
                d.Client?.Name ?? string.Empty,
                d.IssueDate,
                d.DueDate,
                daysPastDue,
                AgingBuckets.For(daysPastDue),
                d.Total,
                paid,
                balance));
        }

        // Rows without days past due (not yet due or no due date) sort last.
        var ordered = rows
            .OrderByDescending(r => r.DaysPastDue ?? int.MinValue)
            .ThenBy(r => r.Number, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Every bucket is listed in AgingBuckets.Order, including empty ones with count 0 and sum
        // 0.
        var buckets = AgingBuckets.Order
            .Select(label =>
            {
                var inBucket = ordered.Where(r => r.Bucket == label).ToList();
                return new AgingBucketDto(label, inBucket.Count, inBucket.Sum(r => r.BalanceDue));
            })
            .ToList();

        return new OutstandingReportDto(asOf, buckets, ordered.Sum(r => r.BalanceDue), ordered.Count, ordered);
    }

    public async Task<IncomeReportDto> GetIncomeAsync(DateOnly from, DateOnly to, CancellationToken cancellationToken = default)
    {
        // from equal to to is allowed and covers one day. Both ends are inclusive.
        if (from > to)
        {
            throw DomainException.BadRequest($"The 'from' date ({from:yyyy-MM-dd}) must be on or before the 'to' date ({to:yyyy-MM-dd}).");
        }

        var payments = await db.Payments
            .AsNoTracking()
            .Include(p => p.Document).ThenInclude(d => d.Client)
            .Where(p => p.Date >= from && p.Date <= to)
            .ToListAsync(cancellationToken);

        // Months with no payments are left out rather than returned as zero rows.
        var byMonth = payments
            .GroupBy(p => new { p.Date.Year, p.Date.Month })
            .OrderBy(g => g.Key.Year)
            .ThenBy(g => g.Key.Month)
            .Select(g => new IncomeByMonthDto(g.Key.Year, g.Key.Month, g.Count(), g.Sum(p => p.Amount)))
            .ToList();

        // Grouped by both id and name, so rows are keyed by the pair rather than by id alone.
        var byClient = payments
            .GroupBy(p => new { p.Document.ClientId, p.Document.Client.Name })
            .Select(g => new IncomeByClientDto(g.Key.ClientId, g.Key.Name, g.Count(), g.Sum(p => p.Amount)))
            .OrderByDescending(r => r.Total)
            .ToList();

        // Totals cover every payment in the range, whatever the status of its document.
        return new IncomeReportDto(from, to, payments.Sum(p => p.Amount), payments.Count, byMonth, byClient);
    }

    public async Task<DraftsReportDto> GetDraftsAsync(CancellationToken cancellationToken = default)
    {
        var asOf = DateTime.UtcNow;

        var drafts = await db.Documents
            .AsNoTracking()
            .Include(d => d.Client)
            .Where(d => d.Status == DocumentStatus.Draft)
            .ToListAsync(cancellationToken);

        var rows = drafts.Select(d => new DraftRowDto(
            d.Type,
            d.Number,
            d.Client?.Name ?? string.Empty,
            d.IssueDate,
            d.DueDate,
            (asOf.Date - d.CreatedAtUtc.Date).Days,
            d.CreatedAtUtc,
            d.Total));

        var ordered = OrderDrafts(rows);
        return new DraftsReportDto(asOf, ordered.Count, ordered.Sum(r => r.Total), ordered);
    }

    /// <summary>
    /// Sorted oldest-neglected first, then by number.
    /// </summary>
    public static IReadOnlyList<DraftRowDto> OrderDrafts(IEnumerable<DraftRowDto> rows)
        => rows.OrderByDescending(r => r.DaysOpen)
            .ThenBy(r => r.Number, StringComparer.OrdinalIgnoreCase)
            .ToList();
}

/// <summary>
/// The aging buckets of the outstanding report.
///
/// "Not yet due" covers two cases in one label, both meaning "has not
/// crossed its due date": an invoice sent but not yet past its own due date,
/// and an invoice with no due date at all.
/// </summary>
public static class AgingBuckets
{
    public const string NotYetDue = "Not yet due";
    public const string D0_30 = "0-30";
    public const string D31_60 = "31-60";
    public const string D61_90 = "61-90";
    public const string D90Plus = "90+";

    /// <summary>
    /// This array fixes the order in which buckets appear in the report.
    /// </summary>
    public static readonly string[] Order = { NotYetDue, D0_30, D31_60, D61_90, D90Plus };

    /// <summary>
    /// Boundaries are inclusive: 30 gives "0-30", 31 gives "31-60", 90 gives "61-90", 91 gives
    /// "90+". Negative values map to "Not yet due".
    /// </summary>
    public static string For(int? daysPastDue) => daysPastDue switch
    {
        null or < 0 => NotYetDue,
        <= 30 => D0_30,
        <= 60 => D31_60,
        <= 90 => D61_90,
        _ => D90Plus,
    };
}
