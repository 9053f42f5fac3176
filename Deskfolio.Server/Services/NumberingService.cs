using Deskfolio.Server.Data;
using Deskfolio.Server.Models;
using Microsoft.EntityFrameworkCore;

namespace Deskfolio.Server.Services;

/// <summary>
/// Hands out the next invoice/estimate number inside a caller-managed
/// transaction by read-modify-write on a <see cref="SequenceCounter"/> row.
/// </summary>
public sealed class NumberingService
{
    private readonly DeskfolioDbContext db;

    public const string InvoicePrefix = "INV";
    public const string EstimatePrefix = "EST";
    public const int SequenceWidth = 4;

    public NumberingService(DeskfolioDbContext db)
    {
        this.db = db;
    }

    public static string PrefixFor(DocumentType type, DateTime issueDate)
    {
        var kind = type == DocumentType.Invoice ? InvoicePrefix : EstimatePrefix;
        // One counter row per type and calendar year of issue, so numbering restarts at 1 each
        // year.
        return $"{kind}-{issueDate.Year}";
    }

    /// <summary>
    /// FormatNumber("INV-X", 7) gives "INV-X-0007". Values past 9999 print in full, for example
    /// "INV-X-12345", and are never truncated.
    /// </summary>
    public static string FormatNumber(string prefix, int sequence)
        => $"{prefix}-{sequence.ToString("D" + SequenceWidth)}";

    /// <summary>
    /// Allocate the next sequence number for <paramref name="type"/> in the year
    /// of <paramref name="issueDate"/> and return its formatted number. The
    /// caller is responsible for saving the counter change together with the new
    /// document inside a single <c>SaveChangesAsync</c>.
    /// </summary>
    public async Task<string> PrepareNextNumberAsync(DocumentType type, DateTime issueDate, CancellationToken cancellationToken = default)
    {
        var prefix = PrefixFor(type, issueDate);

        // The read and the increment are not atomic here. The caller's transaction is what keeps
        // two allocations from reading the same LastNumber.
        var counter = await db.SequenceCounters
            .SingleOrDefaultAsync(c => c.Prefix == prefix, cancellationToken);
        if (counter is null)
        {
            counter = new SequenceCounter { Prefix = prefix, LastNumber = 0 };
            db.SequenceCounters.Add(counter);
        }

        // Nothing is saved here. If the caller never saves, the number is not consumed and the
        // next call hands out the same one.
        counter.LastNumber += 1;
        return FormatNumber(prefix, counter.LastNumber);
    }

    /// <summary>
    /// Reports every sequence from 1 to LastNumber that has no document. Numbers above LastNumber
    /// are ignored. All document numbers are loaded into memory.
    /// </summary>
    public async Task<IReadOnlyList<string>> DetectGapsAsync(CancellationToken cancellationToken = default)
    {
        var counters = await db.SequenceCounters.AsNoTracking().ToListAsync(cancellationToken);
        var numbers = await db.Documents.AsNoTracking().Select(d => d.Number).ToListAsync(cancellationToken);

        var gaps = new List<string>();
        foreach (var counter in counters)
        {
            var present = new HashSet<int>();
            var expectedPrefix = counter.Prefix + "-";
            foreach (var number in numbers)
            {
                // The padded suffix parses as an int, so "0007" matches 7. A suffix with extra
                // text fails to parse and is not counted as present.
                if (number.StartsWith(expectedPrefix, StringComparison.Ordinal)
                    && int.TryParse(number.AsSpan(expectedPrefix.Length), out var sequence))
                {
                    present.Add(sequence);
                }
            }

            for (var sequence = 1; sequence <= counter.LastNumber; sequence++)
            {
                if (!present.Contains(sequence))
                {
                    gaps.Add(FormatNumber(counter.Prefix, sequence));
                }
            }
        }

        return gaps;
    }
}
