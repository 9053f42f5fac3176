/*
 * Manages invoices and estimates over their lifetime. It creates and edits drafts, moves documents
 * through Sent, Paid, Void, Accepted and Declined, records and removes payments, and lists or
 * reads documents back as DTOs. The create, update, duplicate and accept paths all do the same
 * steps: build line items, recompute money totals with TotalsCalculator from line quantities and
 * rates, freeze the business profile's currency onto the document, and save once. Every mutating
 * method except DeleteAsync returns a fresh read through GetDetailAsync. Paid total, balance and
 * the overdue or partial-payment flags are never stored; the static helpers derive them from the
 * loaded Document whenever a DTO is built.
 */
using Deskfolio.Server.Api;
using Deskfolio.Server.Data;
using Deskfolio.Server.Models;
using Microsoft.EntityFrameworkCore;

namespace Deskfolio.Server.Services;

/// <summary>
/// Keeps no state beyond the injected context and numbering service. Each public operation calls
/// SaveChangesAsync once, so a document's field changes, line items, payments and status move are
/// written together.
/// </summary>
public sealed class DocumentService
{
    /// <summary>
    /// All reads and writes go through this context. Methods that modify a document load it
    /// tracked, while QueryAsync and GetDetailAsync read with AsNoTracking.
    /// </summary>
    private readonly DeskfolioDbContext _db;
    /// <summary>
    /// Supplies the number for each new document, asked for with the document type and issue date
    /// in CreateAsync, DuplicateAsync and AcceptEstimateAsync.
    /// </summary>
    private readonly NumberingService _numbering;

    public DocumentService(DeskfolioDbContext db, NumberingService numbering)
    {
        _db = db;
        _numbering = numbering;
    }

    /// <param name="command">
    /// Discount validation: kind/value are sane (NormalizeDiscount), and a
    /// Percent discount can't exceed 100. LineInput values are the persisted
    /// unit rates/quantities the totals key on (ADR-0001).
    /// </param>
    public async Task<DocumentDetailDto> CreateAsync(CreateDocumentCommand command, CancellationToken cancellationToken = default)
    {
        // The client must exist because its PaymentTermsDays supplies the default due date below.
        // FindAsync returns null for a missing key, which becomes a BadRequest.
        var client = await _db.Clients.FindAsync([command.ClientId], cancellationToken)
            ?? throw DomainException.BadRequest($"Client {command.ClientId} not found.");

        // Domain guard: ClientId must be a positive integer
        ValidateClientId(command.ClientId);

        // Both dates are cut to midnight with .Date, so any time of day sent by the caller is
        // dropped. With no IssueDate, the current UTC day is used.
        var issueDate = (command.IssueDate ?? DateTime.UtcNow).Date;
        // Without an explicit due date, the client's terms are added to the issue date: a document
        // issued on day D to a client with 30-day terms is due on D + 30.
        var dueDate = (command.DueDate ?? issueDate.AddDays(client.PaymentTermsDays)).Date;
        // Every validation step throws before anything is added to the context, so a bad line,
        // discount or text field leaves no partial document behind.
        var lines = ValidateAndBuildLines(command.LineItems);

        // Discount validation: kind/value are sane
        var (discountKind, discountValue) = NormalizeDiscount(command.DiscountKind, command.DiscountValue);

        // Domain guard: Percent discount ≤ 100
        ValidateDiscountAgainstLines(lines, discountKind, discountValue);

        // Optional metadata
        var purchaseOrderNumber = NormalizeText(command.PurchaseOrderNumber, 100, "P.O. number");
        var project = NormalizeText(command.Project, 200, "Project");

        // Totals are recomputed server-side from the persisted line
        // quantities and rates (ADR-0001).
        var totals = TotalsCalculator.Calculate(
            lines.Select(l => new LineInput(l.Quantity, l.UnitRate, l.TaxRatePercent)).ToList(),
            discountKind,
            discountValue);

        // The code and symbol are copied onto the document now, so later changes to the business
        // profile don't change how this document is labelled.
        var (currencyCode, currencySymbol) = await GetCurrencySnapshotAsync(cancellationToken);

        // New documents always start as Draft, whatever the command says, and take their number
        // from NumberingService keyed on type and issue date.
        var document = new Document
        {
            Type = command.Type,
            Number = await _numbering.PrepareNextNumberAsync(command.Type, issueDate, cancellationToken),
            ClientId = client.Id,
            IssueDate = issueDate,
            DueDate = dueDate,
            Status = DocumentStatus.Draft,
            Notes = command.Notes,
            Terms = command.Terms,
            PurchaseOrderNumber = purchaseOrderNumber,
            Project = project,
            DiscountKind = discountKind,
            DiscountValue = discountValue,
            CurrencyCode = currencyCode,
            CurrencySymbol = currencySymbol,
            Subtotal = totals.Subtotal,
            DiscountAmount = totals.DiscountAmount,
            TaxAmount = totals.TaxAmount,
            Total = totals.Total,
            CreatedAtUtc = DateTime.UtcNow,
            UpdatedAtUtc = DateTime.UtcNow
        };

        // Lines are attached through the navigation collection, so EF Core inserts them with the
        // new document's generated key when saving.
        foreach (var line in lines)
        {
            document.LineItems.Add(line);
        }

        _db.Documents.Add(document);
        await _db.SaveChangesAsync(cancellationToken);
        // Re-reads through GetDetailAsync so the returned DTO carries the generated ids, the
        // client name and the derived payment fields.
        return await GetDetailAsync(document.Id, cancellationToken);
    }

    /// <summary>
    /// Rebuilds a draft from a complete command. Every editable field and the whole line list are
    /// replaced rather than patched.
    /// </summary>
    public async Task<DocumentDetailDto> UpdateAsync(int id, UpdateDocumentCommand command, CancellationToken cancellationToken = default)
    {
        // LineItems is included so the existing rows are tracked and can be removed further down.
        var document = await _db.Documents.Include(d => d.LineItems).FirstOrDefaultAsync(d => d.Id == id, cancellationToken)
            ?? throw DomainException.NotFound($"Document {id} not found.");

        // Any status other than Draft is refused, so Sent, Paid and closed documents keep the
        // totals they were issued with.
        if (document.Status != DocumentStatus.Draft)
        {
            throw DomainException.Conflict(
                $"Only draft documents can be edited — {document.Number} is {document.Status} and its totals are an immutable snapshot (ADR-0001).");
        }

        var client = await _db.Clients.FindAsync([command.ClientId], cancellationToken)
            ?? throw DomainException.BadRequest($"Client {command.ClientId} not found.");

        // The issue date falls back to the stored one, but the due date does not. When DueDate is
        // omitted, it is recomputed from the possibly new issue date and the chosen client's
        // current terms, replacing any earlier due date.
        var issueDate = (command.IssueDate ?? document.IssueDate).Date;
        var dueDate = (command.DueDate ?? issueDate.AddDays(client.PaymentTermsDays)).Date;
        var lines = ValidateAndBuildLines(command.LineItems);

        // Discount validation: kind/value are sane
        var (discountKind, discountValue) = NormalizeDiscount(command.DiscountKind, command.DiscountValue);

        // Domain guard: Percent discount ≤ 100
        ValidateDiscountAgainstLines(lines, discountKind, discountValue);

        // Optional metadata
        var purchaseOrderNumber = NormalizeText(command.PurchaseOrderNumber, 100, "P.O. number");
        var project = NormalizeText(command.Project, 200, "Project");

        // Totals are recomputed server-side from the persisted line
        // quantities and rates (ADR-0001).
        var totals = TotalsCalculator.Calculate(
            lines.Select(l => new LineInput(l.Quantity, l.UnitRate, l.TaxRatePercent)).ToList(),
            discountKind,
            discountValue);

        // The currency snapshot is retaken on every draft edit, so a draft follows a changed
        // business profile until it leaves Draft.
        var (currencyCode, currencySymbol) = await GetCurrencySnapshotAsync(cancellationToken);

        // Type, Number and Status are not touched, so the document keeps its number even when the
        // issue date or client changes.
        document.ClientId = client.Id;
        document.IssueDate = issueDate;
        document.DueDate = dueDate;
        document.Notes = command.Notes;
        document.Terms = command.Terms;
        document.PurchaseOrderNumber = purchaseOrderNumber;
        document.Project = project;
        document.DiscountKind = discountKind;
        document.DiscountValue = discountValue;
        document.CurrencyCode = currencyCode;
        document.CurrencySymbol = currencySymbol;
        document.Subtotal = totals.Subtotal;
        document.DiscountAmount = totals.DiscountAmount;
        document.TaxAmount = totals.TaxAmount;
        document.Total = totals.Total;
        document.UpdatedAtUtc = DateTime.UtcNow;

        // Old rows are marked for deletion and the collection is emptied before the new ones are
        // added. After saving, the document holds only the new lines, each with a new id and
        // SortOrder counted again from 0.
        _db.LineItems.RemoveRange(document.LineItems);
        document.LineItems.Clear();
        foreach (var line in lines)
        {
            document.LineItems.Add(line);
        }

        await _db.SaveChangesAsync(cancellationToken);
        return await GetDetailAsync(id, cancellationToken);
    }

    public async Task<DocumentDetailDto> MarkSentAsync(int id, CancellationToken cancellationToken = default)
    {
        // Loads the document without lines or payments, since this transition only changes status
        // and timestamps.
        var document = await RequireDocumentAsync(id, cancellationToken);
        // Only a Draft can move to Sent. The UTC send time stamped below is what SentDateUtc shows
        // in the DTOs.
        if (document.Status != DocumentStatus.Draft)
        {
            throw DomainException.Conflict($"Only drafts can be marked Sent — {document.Number} is {document.Status}.");
        }

        document.Status = DocumentStatus.Sent;
        document.SentDateUtc = DateTime.UtcNow;
        document.UpdatedAtUtc = DateTime.UtcNow;
        await _db.SaveChangesAsync(cancellationToken);
        return await GetDetailAsync(id, cancellationToken);
    }

    /// <summary>
    /// Sums whatever Payments are in memory, and a null collection counts as 0. Every value built
    /// on it, such as balance and the paid flags, depends on Payments having been loaded.
    /// </summary>
    public static decimal PaidTotal(Document d) => d.Payments?.Sum(p => p.Amount) ?? 0m;
    /// <summary>
    /// Clamped at zero so overpayment never shows a negative balance: Total 100 with payments of 30
    /// and 80 gives max(100 − 110, 0) = 0.
    /// </summary>
    public static decimal BalanceDue(Document d) => Math.Max(d.Total - PaidTotal(d), 0m);

    /// <summary>
    /// Compares calendar days only, and only Draft and Sent documents qualify. A Sent document due
    /// yesterday is overdue; one due today is not. Paid, Void and closed estimates never are, and
    /// neither is a document without a DueDate.
    /// </summary>
    public static bool IsOverdue(Document d, DateTime todayUtc)
        => d.DueDate.HasValue && d.DueDate.Value.Date < todayUtc.Date
           && d.Status is DocumentStatus.Draft or DocumentStatus.Sent;

    /// <summary>Some-but-not-all of the total has been paid on a Sent document.
    /// A zero-total document is never partially paid; Paid status is excluded
    /// (that's fully paid, a different state).</summary>
    public static bool IsPartiallyPaid(Document d)
    {
        // Example: a Sent document with Total 100 and payments of 40 gives true. After another 60,
        // paid equals Total and the result is false.
        var paid = PaidTotal(d);
        return d.Status == DocumentStatus.Sent && paid > 0m && paid < d.Total;
    }

    /// <summary>The received payments consume the whole total. A document
    /// marked Paid without payment lines isn't fully accounted for and
    /// isn't here either.</summary>
    public static bool IsFullyPaid(Document d) => d.Total > 0m && PaidTotal(d) >= d.Total;

    /// <summary>
    /// Settles a Sent invoice in one step. It records a payment for whatever is still owed, then
    /// sets the status to Paid.
    /// </summary>
    public async Task<DocumentDetailDto> MarkPaidAsync(int id, CancellationToken cancellationToken = default)
    {
        var document = await RequireDocumentAsync(id, cancellationToken);
        // The checks run in this order. A non-invoice gets BadRequest whatever its status, a Paid
        // invoice gets the "already paid" conflict, and Draft or Void invoices are told to mark
        // the document Sent first.
        if (document.Type != DocumentType.Invoice)
        {
            throw DomainException.BadRequest("Only invoices can be marked paid.");
        }
        if (document.Status == DocumentStatus.Paid)
        {
            throw DomainException.Conflict($"{document.Number} is already paid.");
        }
        if (document.Status != DocumentStatus.Sent)
        {
            throw DomainException.Conflict($"Mark {document.Number} Sent before recording payment (currently {document.Status}).");
        }

        // Close out whatever's still owed: record a payment for the exact
        // remaining balance so the ledger always sums to Total once Paid.
        var recordedTotal = await _db.Payments.Where(p => p.DocumentId == id).SumAsync(p => (decimal?)p.Amount, cancellationToken) ?? 0m;
        // Example: Total 250 with 100 already recorded leaves 150, which becomes the closing
        // payment. The sum is queried from the database because RequireDocumentAsync does not load
        // Payments.
        var remaining = document.Total - recordedTotal;
        // A Sent invoice whose payments already reach Total, or whose Total is zero, is rejected
        // here instead of receiving a zero or negative payment.
        if (remaining <= 0m)
        {
            throw DomainException.BadRequest($"{document.Number} is already fully paid.");
        }

        // The generated payment is dated with today's UTC calendar day, and its fixed note tells
        // it apart from payments entered through AddPaymentAsync.
        _db.Payments.Add(new Payment
        {
            DocumentId = id,
            Amount = remaining,
            Date = DateOnly.FromDateTime(DateTime.UtcNow),
            Notes = "Recorded via Mark Paid",
            CreatedAtUtc = DateTime.UtcNow,
        });

        // The new payment and the status change are written by the same SaveChangesAsync call
        // below.
        document.Status = DocumentStatus.Paid;
        document.UpdatedAtUtc = DateTime.UtcNow;
        await _db.SaveChangesAsync(cancellationToken);
        return await GetDetailAsync(id, cancellationToken);
    }

    /// <summary>
    /// A document can be voided only from Draft or Sent. Paid has its own message, and Accepted,
    /// Declined and already-Void documents fall to the default conflict. Lines and payments are
    /// left in place.
    /// </summary>
    public async Task<DocumentDetailDto> VoidAsync(int id, CancellationToken cancellationToken = default)
    {
        var document = await RequireDocumentAsync(id, cancellationToken);
        switch (document.Status)
        {
            case DocumentStatus.Draft:
            case DocumentStatus.Sent:
                document.Status = DocumentStatus.Void;
                document.UpdatedAtUtc = DateTime.UtcNow;
                await _db.SaveChangesAsync(cancellationToken);
                return await GetDetailAsync(id, cancellationToken);
            case DocumentStatus.Paid:
                throw DomainException.Conflict($"{document.Number} is paid — a paid document cannot be voided.");
            default:
                throw DomainException.Conflict($"{document.Number} is {document.Status} and cannot be voided.");
        }
    }

    /// <summary>
    /// Makes a new Draft of the same type from any existing document, whatever the source's status.
    /// </summary>
    public async Task<DocumentDetailDto> DuplicateAsync(int id, CancellationToken cancellationToken = default)
    {
        var source = await _db.Documents.Include(d => d.LineItems).FirstOrDefaultAsync(d => d.Id == id, cancellationToken)
            ?? throw DomainException.NotFound($"Document {id} not found.");
        // Read the client's terms rather than copying the source's span — the
        // copy is a fresh draft being billed today, and the client's current
        // terms are what applies now.
        var client = await _db.Clients.FindAsync([source.ClientId], cancellationToken)
            ?? throw DomainException.BadRequest(
                $"Client {source.ClientId} not found — cannot duplicate {source.Number}.");
        // Dates are not copied from the source. The copy is issued on today's UTC day and falls
        // due after the client's current PaymentTermsDays.
        var issueDate = DateTime.UtcNow.Date;
        var dueDate = issueDate.AddDays(client.PaymentTermsDays);

        // Lines are copied field by field into new LineItem objects, in the source's display
        // order, so the copy owns separate rows. LineTotal is carried over as stored, and these
        // lines are not passed through ValidateAndBuildLines.
        var lines = source.LineItems
            .OrderBy(l => l.SortOrder)
            .ThenBy(l => l.Id)
            .Select(l => new LineItem
            {
                Description = l.Description,
                Quantity = l.Quantity,
                UnitRate = l.UnitRate,
                TaxRatePercent = l.TaxRatePercent,
                ServiceDate = l.ServiceDate,
                WorkOrder = l.WorkOrder,
                LineTotal = l.LineTotal
            })
            .ToList();

        // Totals from current rules against the frozen rows — never copied from
        // the source (ADR-0001).
        var totals = TotalsCalculator.Calculate(
            lines.Select(l => new LineInput(l.Quantity, l.UnitRate, l.TaxRatePercent)).ToList(),
            source.DiscountKind,
            source.DiscountValue);

        // The currency is taken from today's business profile, not from the source document.
        var (currencyCode, currencySymbol) = await GetCurrencySnapshotAsync(cancellationToken);

        // Payments, SentDateUtc and SourceDocumentId are not copied, so the duplicate starts
        // unpaid, unsent and unlinked. Notes, terms, P.O. number, project and discount are carried
        // over.
        var copy = new Document
        {
            Type = source.Type,
            Number = await _numbering.PrepareNextNumberAsync(source.Type, issueDate, cancellationToken),
            ClientId = client.Id,
            IssueDate = issueDate,
            DueDate = dueDate,
            Status = DocumentStatus.Draft,
            Notes = source.Notes,
            Terms = source.Terms,
            PurchaseOrderNumber = source.PurchaseOrderNumber,
            Project = source.Project,
            DiscountKind = source.DiscountKind,
            DiscountValue = source.DiscountValue,
            CurrencyCode = currencyCode,
            CurrencySymbol = currencySymbol,
            Subtotal = totals.Subtotal,
            DiscountAmount = totals.DiscountAmount,
            TaxAmount = totals.TaxAmount,
            Total = totals.Total,
            CreatedAtUtc = DateTime.UtcNow,
            UpdatedAtUtc = DateTime.UtcNow
        };
        foreach (var line in lines)
        {
            copy.LineItems.Add(line);
        }

        _db.Documents.Add(copy);
        await _db.SaveChangesAsync(cancellationToken);
        return await GetDetailAsync(copy.Id, cancellationToken);
    }

    /// <summary>
    /// Only drafts are removed from the database. Issued documents have to go through VoidAsync
    /// instead.
    /// </summary>
    public async Task DeleteAsync(int id, CancellationToken cancellationToken = default)
    {
        var document = await RequireDocumentAsync(id, cancellationToken);
        if (document.Status != DocumentStatus.Draft)
        {
            throw DomainException.Conflict($"Only drafts can be deleted — {document.Number} is {document.Status}. " +
                                           "Void it instead; issued documents are financial records.");
        }

        _db.Documents.Remove(document);
        await _db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Records a payment and derives the status. Invoice-only: Draft and Void
    /// documents are rejected; a Sent invoice flips to Paid once the payments
    /// cover the total.
    /// </summary>
    public async Task<DocumentDetailDto> AddPaymentAsync(int id, AddPaymentCommand command, CancellationToken cancellationToken = default)
    {
        // This is checked before any database read, so a zero or negative amount fails without
        // loading the document.
        if (command.Amount <= 0m)
        {
            throw DomainException.BadRequest("Payment amount must be greater than zero.");
        }

        // Payments are included so that PaidTotal below counts every earlier payment on this
        // document.
        var document = await _db.Documents.Include(d => d.Payments).FirstOrDefaultAsync(d => d.Id == id, cancellationToken)
            ?? throw DomainException.NotFound($"Document {id} not found.");
        if (document.Type != DocumentType.Invoice)
        {
            throw DomainException.BadRequest("Estimates do not accept payments in v0.1.");
        }

        // Only Draft and Void are refused here. Sent invoices accept payments, and so do Paid
        // invoices, where the extra amount is recorded without any status change.
        switch (document.Status)
        {
            case DocumentStatus.Draft:
                throw DomainException.Conflict($"Mark {document.Number} Sent before recording payments.");
            case DocumentStatus.Void:
                throw DomainException.Conflict($"{document.Number} is void — no payments can be recorded.");
        }

        // Summed before Add, since the tracked document.Payments picks up the new row at once.
        var totalAfter = PaidTotal(document) + command.Amount;
        // Blank Method or Notes are stored as null, and other values are trimmed. Without a date,
        // the payment is dated with today's UTC day.
        _db.Payments.Add(new Payment
        {
            DocumentId = id,
            Amount = command.Amount,
            Date = command.Date ?? DateOnly.FromDateTime(DateTime.UtcNow),
            Method = string.IsNullOrWhiteSpace(command.Method) ? null : command.Method.Trim(),
            Notes = string.IsNullOrWhiteSpace(command.Notes) ? null : command.Notes.Trim(),
            CreatedAtUtc = DateTime.UtcNow
        });

        // Only Sent auto-derives; a Paid document stays Paid.
        if (document.Status == DocumentStatus.Sent && totalAfter >= document.Total)
        {
            // Example: Total 200 with 150 already paid. A 50 payment gives totalAfter 200 ≥ 200,
            // so the invoice becomes Paid; a 40 payment leaves it Sent.
            document.Status = DocumentStatus.Paid;
        }
        document.UpdatedAtUtc = DateTime.UtcNow;

        await _db.SaveChangesAsync(cancellationToken);
        return await GetDetailAsync(id, cancellationToken);
    }

    /// <summary>
    /// Deletes a recorded payment — for mistakes and corrections. A Paid
    /// document whose remaining payments no longer cover the total flips back
    /// to Sent; only Sent or Paid documents are accepted.
    /// </summary>
    public async Task<DocumentDetailDto> DeletePaymentAsync(int id, int paymentId, CancellationToken cancellationToken = default)
    {
        // Payments are included so the target payment can be found among this document's own
        // payments and the remaining sum computed.
        var document = await _db.Documents.Include(d => d.Payments).FirstOrDefaultAsync(d => d.Id == id, cancellationToken)
            ?? throw DomainException.NotFound($"Document {id} not found.");

        switch (document.Status)
        {
            case DocumentStatus.Sent:
            case DocumentStatus.Paid:
                break;
            default:
                throw DomainException.Conflict(
                    $"Payments can only be managed on Sent or Paid documents — {document.Number} is {document.Status}.");
        }

        // Only this document's payments are searched, so a payment id that belongs to another
        // document results in NotFound.
        var payment = document.Payments.FirstOrDefault(p => p.Id == paymentId)
            ?? throw DomainException.NotFound($"Payment {paymentId} not found on document {id}.");

        // Example: a Paid invoice with Total 200 has payments of 120 and 80. Removing the 80 gives
        // paidAfter 120 < 200, so the invoice returns to Sent. A Sent document never becomes Paid
        // here.
        var paidAfter = PaidTotal(document) - payment.Amount;

        _db.Payments.Remove(payment);
        if (document.Status == DocumentStatus.Paid && paidAfter < document.Total)
        {
            document.Status = DocumentStatus.Sent;
        }
        document.UpdatedAtUtc = DateTime.UtcNow;

        await _db.SaveChangesAsync(cancellationToken);
        return await GetDetailAsync(id, cancellationToken);
    }

    /// <summary>
    /// Turns an estimate into a draft invoice (ADR-0005): a new invoice copy
    /// with fresh line item ids, current numbering and recomputed totals,
    /// linked to the estimate via SourceDocumentId; the estimate records
    /// Accepted. One-way.
    /// </summary>
    public async Task<DocumentDetailDto> AcceptEstimateAsync(int id, CancellationToken cancellationToken = default)
    {
        // LineItems is included because the estimate's lines are copied into the invoice. The
        // estimate's own rows stay as they are.
        var estimate = await _db.Documents.Include(d => d.LineItems).FirstOrDefaultAsync(d => d.Id == id, cancellationToken)
            ?? throw DomainException.NotFound($"Document {id} not found.");
        if (estimate.Type != DocumentType.Estimate)
        {
            throw DomainException.BadRequest("Only estimates can be accepted.");
        }
        // Draft accepts too — a proposal can be agreed without ever being
        // marked Sent; the estimate still ends up Accepted.
        if (estimate.Status != DocumentStatus.Draft && estimate.Status != DocumentStatus.Sent)
        {
            throw DomainException.Conflict($"Estimate {estimate.Number} is {estimate.Status} — only Draft or Sent estimates can be accepted.");
        }
        // The invoice's payment terms come from the client's current record.
        var client = await _db.Clients.FindAsync([estimate.ClientId], cancellationToken)
            ?? throw DomainException.BadRequest(
                $"Client {estimate.ClientId} not found — cannot accept {estimate.Number}.");
        // The invoice is issued on today's UTC day and falls due after the client's current terms,
        // independent of the estimate's own dates.
        var issueDate = DateTime.UtcNow.Date;
        var dueDate = issueDate.AddDays(client.PaymentTermsDays);

        // New LineItem objects are built in the estimate's display order, carrying each stored
        // LineTotal over unchanged.
        var lines = estimate.LineItems
            .OrderBy(l => l.SortOrder)
            .ThenBy(l => l.Id)
            .Select(l => new LineItem
            {
                Description = l.Description,
                Quantity = l.Quantity,
                UnitRate = l.UnitRate,
                TaxRatePercent = l.TaxRatePercent,
                ServiceDate = l.ServiceDate,
                WorkOrder = l.WorkOrder,
                LineTotal = l.LineTotal
            })
            .ToList();

        // The totals are recalculated from the copied rows with the estimate's discount kind and
        // value, rather than taken from the estimate's stored amounts.
        var totals = TotalsCalculator.Calculate(
            lines.Select(l => new LineInput(l.Quantity, l.UnitRate, l.TaxRatePercent)).ToList(),
            estimate.DiscountKind,
            estimate.DiscountValue);

        var (currencyCode, currencySymbol) = await GetCurrencySnapshotAsync(cancellationToken);

        // The new invoice is a Draft with a number from the invoice series. SourceDocumentId links
        // it back to the estimate it came from.
        var invoice = new Document
        {
            Type = DocumentType.Invoice,
            Number = await _numbering.PrepareNextNumberAsync(DocumentType.Invoice, issueDate, cancellationToken),
            ClientId = client.Id,
            IssueDate = issueDate,
            DueDate = dueDate,
            Status = DocumentStatus.Draft,
            Notes = estimate.Notes,
            Terms = estimate.Terms,
            PurchaseOrderNumber = estimate.PurchaseOrderNumber,
            Project = estimate.Project,
            DiscountKind = estimate.DiscountKind,
            DiscountValue = estimate.DiscountValue,
            CurrencyCode = currencyCode,
            CurrencySymbol = currencySymbol,
            Subtotal = totals.Subtotal,
            DiscountAmount = totals.DiscountAmount,
            TaxAmount = totals.TaxAmount,
            Total = totals.Total,
            SourceDocumentId = estimate.Id,
            CreatedAtUtc = DateTime.UtcNow,
            UpdatedAtUtc = DateTime.UtcNow
        };
        foreach (var line in lines)
        {
            invoice.LineItems.Add(line);
        }

        // The estimate's move to Accepted and the insert of the new invoice are both written by
        // the single SaveChangesAsync below.
        estimate.Status = DocumentStatus.Accepted;
        estimate.UpdatedAtUtc = DateTime.UtcNow;

        _db.Documents.Add(invoice);
        await _db.SaveChangesAsync(cancellationToken);
        return await GetDetailAsync(invoice.Id, cancellationToken);
    }

    /// <summary>Records that the client declined an estimate — terminal, no
    /// document follows from it.</summary>
    public async Task<DocumentDetailDto> DeclineEstimateAsync(int id, CancellationToken cancellationToken = default)
    {
        // The estimate is kept; only its status and timestamp change.
        var document = await RequireDocumentAsync(id, cancellationToken);
        if (document.Type != DocumentType.Estimate)
        {
            throw DomainException.BadRequest("Only estimates can be declined.");
        }
        // Draft declines too, as with accept: a draft estimate that never
        // went to the client can still be closed out.
        if (document.Status != DocumentStatus.Draft && document.Status != DocumentStatus.Sent)
        {
            throw DomainException.Conflict($"Estimate {document.Number} is {document.Status} — only Draft or Sent estimates can be declined.");
        }
        document.Status = DocumentStatus.Declined;
        document.UpdatedAtUtc = DateTime.UtcNow;
        await _db.SaveChangesAsync(cancellationToken);
        return await GetDetailAsync(id, cancellationToken);
    }

    /// <summary>
    /// Type, Status and ClientId filters are applied in the database query. Search, the chip filter
    /// and sorting then run in memory on the mapped summaries.
    /// </summary>
    public async Task<IReadOnlyList<DocumentSummaryDto>> QueryAsync(DocumentQuery query, CancellationToken cancellationToken = default)
    {
        var q = _db.Documents.AsNoTracking().AsQueryable();
        if (query.Type is { } type)
        {
            q = q.Where(d => d.Type == type);
        }
        if (query.Status is { } status)
        {
            q = q.Where(d => d.Status == status);
        }
        if (query.ClientId is { } clientId)
        {
            q = q.Where(d => d.ClientId == clientId);
        }

        // Client and Payments are loaded for every matching row, so each summary has its client
        // name and paid figures.
        var docs = await q.Include(d => d.Client).Include(d => d.Payments).ToListAsync(cancellationToken);
        // One timestamp is used for the whole list, so every row's overdue flag is judged against
        // the same day.
        var today = DateTime.UtcNow;
        IEnumerable<DocumentSummaryDto> results = docs.Select(d => ToSummary(d, today));

        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            // Example: a search of " inv " is trimmed to "inv" and matches, ignoring case,
            // anywhere in the document number or the client name.
            var term = query.Search.Trim();
            results = results.Where(d =>
                d.Number.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                d.ClientName.Contains(term, StringComparison.OrdinalIgnoreCase));
        }

        // Derived chip filters are applied here like Search, off fields
        // already in hand. Supported filter: partially_paid.
        if (string.Equals(query.Filter, "partially_paid", StringComparison.OrdinalIgnoreCase))
        {
            results = results.Where(d => d.IsPartiallyPaid);
        }
        else if (!string.IsNullOrEmpty(query.Filter))
        {
            // Any non-empty filter other than partially_paid is rejected rather than ignored.
            throw DomainException.BadRequest(
                $"Unknown filter '{query.Filter}'. Supported: 'partially_paid'.");
        }

        // Any Order other than "asc", including null, sorts descending.
        var asc = string.Equals(query.Order, "asc", StringComparison.OrdinalIgnoreCase);
        // A missing or unrecognised Sort falls to the default order: issue date, then Id, so
        // documents issued on the same day keep a stable order.
        results = query.Sort?.ToLowerInvariant() switch
        {
            "number" => asc ? results.OrderBy(d => d.Number) : results.OrderByDescending(d => d.Number),
            "total" => asc ? results.OrderBy(d => d.Total) : results.OrderByDescending(d => d.Total),
            "duedate" => asc ? results.OrderBy(d => d.DueDate) : results.OrderByDescending(d => d.DueDate),
            "client" => asc ? results.OrderBy(d => d.ClientName) : results.OrderByDescending(d => d.ClientName),
            _ => asc ? results.OrderBy(d => d.IssueDate).ThenBy(d => d.Id) : results.OrderByDescending(d => d.IssueDate).ThenByDescending(d => d.Id)
        };

        // The list is materialised here, so the deferred in-memory filters and sorts run once
        // before returning.
        return results.ToList();
    }

    /// <summary>
    /// Reads straight from the database without tracking, loading the client, lines and payments
    /// that ToDetail uses. The result therefore reflects what a preceding SaveChangesAsync wrote.
    /// </summary>
    public async Task<DocumentDetailDto> GetDetailAsync(int id, CancellationToken cancellationToken = default)
    {
        var document = await _db.Documents.AsNoTracking()
            .Include(d => d.Client)
            .Include(d => d.LineItems)
            .Include(d => d.Payments)
            .FirstOrDefaultAsync(d => d.Id == id, cancellationToken)
            ?? throw DomainException.NotFound($"Document {id} not found.");

        return ToDetail(document, DateTime.UtcNow);
    }

    /// <summary>
    /// Takes today as a parameter so a caller mapping many documents uses one reference time. A
    /// missing Client gives an empty client name.
    /// </summary>
    public static DocumentSummaryDto ToSummary(Document d, DateTime todayUtc) => new(
        d.Id, d.Type, d.Number, d.Status, d.ClientId, d.Client?.Name ?? string.Empty,
        d.IssueDate, d.DueDate, d.SentDateUtc, d.SourceDocumentId, d.CurrencyCode, d.CurrencySymbol,
        d.Subtotal, d.DiscountAmount, d.TaxAmount, d.Total, PaidTotal(d), BalanceDue(d),
        IsOverdue(d, todayUtc), IsPartiallyPaid(d), IsFullyPaid(d), d.UpdatedAtUtc);

    /// <summary>
    /// Lines are ordered by SortOrder then Id. Payments are ordered by date then Id, so payments on
    /// the same day appear in id order.
    /// </summary>
    public static DocumentDetailDto ToDetail(Document d, DateTime todayUtc) => new(
        d.Id, d.Type, d.Number, d.Status, d.ClientId, d.Client?.Name ?? string.Empty, d.IssueDate,
        d.DueDate, d.SentDateUtc, d.SourceDocumentId, d.CurrencyCode, d.CurrencySymbol, d.Subtotal, d.DiscountAmount, d.TaxAmount,
        d.Total, PaidTotal(d), BalanceDue(d), IsOverdue(d, todayUtc), IsPartiallyPaid(d), IsFullyPaid(d), d.UpdatedAtUtc,
        d.Notes, d.Terms, d.PurchaseOrderNumber, d.Project, d.DiscountKind, d.DiscountValue,
        d.LineItems
            .OrderBy(l => l.SortOrder)
            .ThenBy(l => l.Id)
            .Select(l => new LineItemDto(l.Id, l.Description, l.Quantity, l.UnitRate, l.TaxRatePercent, l.ServiceDate, l.WorkOrder, l.SortOrder, l.LineTotal))
            .ToList(),
        d.Payments
            .OrderBy(p => p.Date)
            .ThenBy(p => p.Id)
            .Select(p => new PaymentDto(p.Id, p.Amount, p.Date, p.Method, p.Notes, p.CreatedAtUtc))
            .ToList());

    /// <summary>
    /// Loads the document alone, without client, lines or payments. It is used by transitions that
    /// only need status, type, number and total.
    /// </summary>
    private async Task<Document> RequireDocumentAsync(int id, CancellationToken cancellationToken) =>
        await _db.Documents.FirstOrDefaultAsync(d => d.Id == id, cancellationToken)
        ?? throw DomainException.NotFound($"Document {id} not found.");

    /// <summary>Upper bound on the magnitude of a line's quantity and unit rate.</summary>
    internal const decimal MaxMagnitude = 999_999_999.99m;

    /// <summary>
    /// Rejects zero and negative ids with BadRequest.
    /// </summary>
    private static void ValidateClientId(int clientId)
    {
        if (clientId <= 0)
        {
            throw DomainException.BadRequest("A valid ClientId is required.");
        }
    }

    /// <summary>
    /// A negative value is rejected for every kind, including None. None then discards whatever
    /// value was sent, and any enum value outside the three known kinds is rejected. Example:
    /// (None, 15) becomes (None, 0), while (Flat, 15) stays as sent.
    /// </summary>
    private static (DiscountKind Kind, decimal Value) NormalizeDiscount(DiscountKind kind, decimal value)
    {
        if (value < 0m)
        {
            throw DomainException.BadRequest("Discount value cannot be negative.");
        }
        return kind switch
        {
            // No discount: the persisted value is normalized to 0 so the
            // totals' discount_value is 0 regardless of what the caller sent.
            DiscountKind.None => (DiscountKind.None, 0m),
            DiscountKind.Percent or DiscountKind.Flat => (kind, value),
            _ => throw DomainException.BadRequest($"Unknown discount kind '{kind}'.")
        };
    }

    /// <summary>
    /// Validates a command's lines the same way regardless of path.
    /// Rejections: descriptions outside 1–500 characters, zero-quantity lines
    /// (ADR-0001), tax rates &lt; 0, and quantities or rates beyond
    /// ±999,999,999.99. Credit lines are allowed, but no tax-rate group may net
    /// below zero.
    /// </summary>
    /// <returns>Lines carrying the persisted totals — always qty × rate.</returns>
    private static List<LineItem> ValidateAndBuildLines(List<LineItemCommand> commands)
    {
        // A null list throws ArgumentNullException. An empty list is accepted and yields a
        // document with no lines.
        ArgumentNullException.ThrowIfNull(commands);
        var lines = new List<LineItem>(commands.Count);
        // SortOrder follows the order of the commands, starting at 0.
        var sort = 0;
        foreach (var c in commands)
        {
            // The length is checked on the untrimmed description, so leading and trailing spaces
            // count toward the 500 limit.
            if (string.IsNullOrWhiteSpace(c.Description) || c.Description.Length > 500)
            {
                throw DomainException.BadRequest("Every line item needs a description of 1–500 characters.");
            }
            if (c.Quantity == 0m)
            {
                throw DomainException.BadRequest(
                    $"Zero-quantity lines are rejected (ADR-0001): '{c.Description.Trim()}'.");
            }
            // Negative quantities or rates pass this check, which is how credit lines get in, as
            // long as each magnitude stays within the bound.
            if (Math.Abs(c.Quantity) > MaxMagnitude || Math.Abs(c.UnitRate) > MaxMagnitude)
            {
                throw DomainException.BadRequest($"Quantity and unit rate must be within ±{MaxMagnitude}.");
            }
            if (c.TaxRatePercent < 0m)
            {
                throw DomainException.BadRequest($"Tax rate cannot be negative (line '{c.Description.Trim()}').");
            }

            // Example: quantity 3 at rate 40 gives LineTotal 120, and quantity −1 at rate 40 gives
            // −40.
            lines.Add(new LineItem
            {
                Description = c.Description.Trim(),
                Quantity = c.Quantity,
                UnitRate = c.UnitRate,
                TaxRatePercent = c.TaxRatePercent,
                ServiceDate = c.ServiceDate,
                WorkOrder = NormalizeText(c.WorkOrder, 100, "Work order"),
                SortOrder = sort++,
                // Persisted total = qty × rate (ADR-0001) — the identity invariant.
                LineTotal = c.Quantity * c.UnitRate
            });
        }

        // Lines are grouped by exact tax rate, and each group must net to zero or more. Example:
        // at 10%, a line of 2 × 50 = 100 plus a credit of −1 × 120 = −120 nets −20 and is
        // rejected, even if lines at other rates keep the document total positive.
        foreach (var group in lines.GroupBy(l => l.TaxRatePercent))
        {
            var signed = group.Sum(l => l.LineTotal);
            if (signed < 0m)
            {
                throw DomainException.BadRequest(
                    $"The {group.Key}% tax group nets to {signed} — credit lines may not " +
                    "drive a rate group below zero (ADR-0001).");
            }
        }

        return lines;
    }

    /// <summary>
    /// Flat discounts have no upper bound here, while Percent is limited to 0–100. The lower bound
    /// comes from NormalizeDiscount.
    /// </summary>
    private static void ValidateDiscountAgainstLines(List<LineItem> lines, DiscountKind kind, decimal value)
    {
        if (kind == DiscountKind.Percent && value > 100m)
        {
            throw DomainException.BadRequest(
                $"Percent discount cannot exceed 100 (got {value}). 100 = fully discounted.");
        }
    }

    /// <summary>
    /// Returns null for null, empty or whitespace-only input, and the trimmed text otherwise.
    /// </summary>
    private static string? TrimOrNull(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// The length limit applies after trimming, so "  PO-7  " is stored as "PO-7" and only its 4
    /// characters count. Blank input yields null without error.
    /// </summary>
    private static string? NormalizeText(string? value, int maxLength, string fieldName)
    {
        var trimmed = TrimOrNull(value);
        if (trimmed is not null && trimmed.Length > maxLength)
        {
            throw DomainException.BadRequest($"{fieldName} must be {maxLength} characters or fewer.");
        }

        return trimmed;
    }

    /// <summary>Issue-time currency snapshot (like TaxAmount, ADR-0001): new
    /// documents freeze the business profile's currency, falling back to
    /// USD and "$" when it isn't set.</summary>
    private async Task<(string Code, string Symbol)> GetCurrencySnapshotAsync(
        CancellationToken cancellationToken)
    {
        // The profile with the lowest Id is used. When no profile exists, both fallbacks apply.
        var profile = await _db.BusinessProfiles
            .AsNoTracking()
            .OrderBy(p => p.Id)
            .FirstOrDefaultAsync(cancellationToken);
        // Code and symbol fall back independently, so a profile with a code but a blank symbol
        // yields that code with "$".
        var code = string.IsNullOrWhiteSpace(profile?.CurrencyCode)
            ? "USD"
            : profile.CurrencyCode;
        var symbol = string.IsNullOrWhiteSpace(profile?.CurrencySymbol)
            ? "$"
            : profile.CurrencySymbol;
        return (code, symbol);
    }

    /// <summary>
    /// The statuses an invoice can hold: Draft, Sent, Paid and Void.
    /// </summary>
    private static readonly DocumentStatus[] InvoiceStatuses =
        [DocumentStatus.Draft, DocumentStatus.Sent, DocumentStatus.Paid, DocumentStatus.Void];

    /// <summary>
    /// The statuses an estimate can hold. Unlike invoices, this set adds Accepted and Declined and
    /// has no Paid. Every type other than Invoice receives this set.
    /// </summary>
    private static readonly DocumentStatus[] EstimateStatuses =
        [DocumentStatus.Draft, DocumentStatus.Sent, DocumentStatus.Accepted, DocumentStatus.Declined, DocumentStatus.Void];

    /// <summary>The states a document of this type can legitimately hold —
    /// drives the merged editor's status selector.</summary>
    public static IReadOnlyList<DocumentStatus> ValidStatuses(DocumentType type)
        => type == DocumentType.Invoice ? InvoiceStatuses : EstimateStatuses;
}
