/*
 * Seeds an empty workspace with five sample clients, eleven invoices and estimates in assorted
 * lifecycle states, and a few catalog items, then reports how many clients, documents and payments
 * it created. The clients are saved first so their Ids exist before any document is created for
 * them. Each document then goes through DocumentService in order: create, then send, then pay,
 * void, accept or decline, so the service's own transition rules check every step. The counts are
 * kept by hand as the calls run rather than queried afterwards, and ClearAsync reports counts from
 * the rows it removes.
 */
using Deskfolio.Server.Api;
using Deskfolio.Server.Data;
using Deskfolio.Server.Models;
using Microsoft.EntityFrameworkCore;

namespace Deskfolio.Server.Services;

/// <summary>
/// Loads and clears bundled sample data through the same domain services and persistence
/// paths production uses, so the sample exercises totals, payment status, the paid/void
/// transitions and number allocation for real. Load fails with a conflict unless the
/// workspace is empty, and clear removes every client, document and sequence counter.
/// </summary>
public sealed class DemoDataService
{
    /// <summary>
    /// Used directly only for the emptiness check, the client and catalog inserts, and the bulk
    /// removal in ClearAsync.
    /// </summary>
    private readonly DeskfolioDbContext db;
    /// <summary>
    /// All document creation and state changes go through this service rather than the context.
    /// </summary>
    private readonly DocumentService documents;

    public DemoDataService(DeskfolioDbContext db, DocumentService documents)
    {
        this.db = db;
        this.documents = documents;
    }

    public async Task<DemoDataResult> LoadAsync(CancellationToken cancellationToken = default)
    {
        // The document query runs only when no clients exist, so a workspace with clients costs
        // one query before the conflict.
        var hasClients = await db.Clients.AnyAsync(cancellationToken);
        var hasDocuments = hasClients
            || await db.Documents.AnyAsync(cancellationToken);
        // Catalog items and sequence counters are not checked, so leftover catalog entries do not
        // block a load.
        if (hasDocuments)
        {
            throw DomainException.Conflict(
                "Demo data loads only into an empty workspace (no clients or documents). Clear the workspace first.");
        }

        // today is midnight UTC and anchors every issue and due date offset; now is the full
        // timestamp for the audit fields.
        var today = DateTime.UtcNow.Date;
        var now = DateTime.UtcNow;

        // Addresses are single-line.
        var sampleClients = new (string Name, string Company, string? Attention, string? AccountNumber, string Email, string Address, int TermsDays)[]
        {
            ("Marisol Vega", "Blue Ridge Coffee Roasters", "Accounts Payable", "BRC-1042", "ap@blueridgecoffee.example", "18 Roastery Lane, Asheville, NC 28801", 30),
            ("Devin Okafor", "Harbor Dental Group", "Front Office", "HDG-77", "billing@hardbordental.example", "402 Harbor View Drive, San Diego, CA 92101", 15),
            ("Priya Raman", "Northstar Yoga Studio", null, null, "priya@northstaryoga.example", "77 Lakeside Avenue, Portland, OR 97205", 30),
            ("Tom Peterson", "Peterson & Sons Plumbing", "Office Manager", "PSP-0091", "office@petersonsonsplumbing.example", "1200 Mill Creek Road, Chula Vista, CA 91913", 45),
            ("Elena Castillo", "Lakeview Bookkeeping", null, null, "elena@lakeviewbookkeeping.example", "9 Harbor Way, San Diego, CA 92110", 30)
        };

        // Every client gets the same created and updated timestamp.
        var clients = sampleClients.Select(s => new Client
        {
            Name = s.Name,
            CompanyName = s.Company,
            Attention = s.Attention,
            AccountNumber = s.AccountNumber,
            Email = s.Email,
            BillingAddress = s.Address,
            PaymentTermsDays = s.TermsDays,
            CreatedAtUtc = now,
            UpdatedAtUtc = now
        }).ToList();
        // Saving here gives each client its Id before it is passed to DocumentService.CreateAsync
        // below.
        db.Clients.AddRange(clients);
        await db.SaveChangesAsync(cancellationToken);

        // Single throws if a name is missing or appears twice; the five sample names are distinct.
        Client Client(string name) => clients.Single(c => c.Name == name);

        // These tallies must be updated by hand whenever a scenario below is added or changed,
        // because they are what LoadAsync returns.
        var docCount = 0;
        var paymentCount = 0;

        // 1) Invoice, sent, fully unpaid, past due (no payments recorded).
        var inv1 = await documents.CreateAsync(new CreateDocumentCommand(
            DocumentType.Invoice,
            Client("Marisol Vega").Id,
            IssueDate: today.AddDays(-75),
            DueDate: today.AddDays(-45),
            Notes: "Sample invoice, intentionally past due.",
            Terms: "Net 30",
            DiscountKind: DiscountKind.None,
            DiscountValue: 0m,
            LineItems:
            [
                new LineItemCommand("Quarterly website maintenance", 8m, 95m, 0m),
                new LineItemCommand("SSL certificate renewal", 1m, 120m, 0m)
            ]), cancellationToken);
        // The invoice is sent and never paid; with a due date 45 days ago it shows as past due.
        await documents.MarkSentAsync(inv1.Id, cancellationToken);
        docCount++;

        // 2) Invoice, sent, partially paid (one payment below the balance).
        var inv2 = await documents.CreateAsync(new CreateDocumentCommand(
            DocumentType.Invoice,
            Client("Devin Okafor").Id,
            IssueDate: today.AddDays(-20),
            DueDate: today.AddDays(10),
            Notes: null,
            Terms: "Net 15",
            DiscountKind: DiscountKind.None,
            DiscountValue: 0m,
            LineItems:
            [
                new LineItemCommand("Mobile app prototype, phase 1", 1m, 2400m, 8.5m),
                new LineItemCommand("Discovery workshop (2 days)", 2m, 450m, 8.5m)
            ]), cancellationToken);
        await documents.MarkSentAsync(inv2.Id, cancellationToken);
        // Forty percent of the total returned by CreateAsync, rounded to the money scale, so the
        // payment always leaves a balance; for a total of 100.05 at scale 2 the payment is 40.02.
        var partialAmount = Math.Round(inv2.Total * 0.4m, TotalsCalculator.MoneyScale, MidpointRounding.AwayFromZero);
        await documents.AddPaymentAsync(inv2.Id, new AddPaymentCommand(
            partialAmount,
            Date: DateOnly.FromDateTime(today.AddDays(-5)),
            Method: "bank transfer",
            Notes: "Sample: partial payment."), cancellationToken);
        // One document and the single payment above.
        docCount++;
        paymentCount++;

        // 3) Invoice, sent, fully paid (marked paid adds the balance as a payment).
        var inv3 = await documents.CreateAsync(new CreateDocumentCommand(
            DocumentType.Invoice,
            Client("Priya Raman").Id,
            IssueDate: today.AddDays(-40),
            DueDate: today.AddDays(-10),
            Notes: null,
            Terms: "Net 30",
            DiscountKind: DiscountKind.None,
            DiscountValue: 0m,
            LineItems:
            [
                new LineItemCommand("Consulting retainer, March", 1m, 1500m, 0m)
            ]), cancellationToken);
        await documents.MarkSentAsync(inv3.Id, cancellationToken);
        // The invoice has to be sent before it can be marked paid.
        await documents.MarkPaidAsync(inv3.Id, cancellationToken);
        docCount++;
        // Counts the balance payment that MarkPaidAsync records.
        paymentCount++;

        // 4) Draft with an invoice-level percent discount and mixed tax rates.
        await documents.CreateAsync(new CreateDocumentCommand(
            DocumentType.Invoice,
            Client("Tom Peterson").Id,
            IssueDate: today.AddDays(-2),
            DueDate: today.AddDays(43),
            Notes: "Sample draft with a 10% invoice discount and mixed tax rates.",
            Terms: "Net 45",
            DiscountKind: DiscountKind.Percent,
            DiscountValue: 10m,
            LineItems:
            [
                new LineItemCommand("ERP integration spike", 1m, 1800m, 8.5m),
                new LineItemCommand("Implementation documentation", 1m, 300m, 0m)
            ]), cancellationToken);
        // No MarkSentAsync call, so this invoice stays a draft.
        docCount++;

        // 5) Invoice, sent, then voided afterwards.
        var inv5 = await documents.CreateAsync(new CreateDocumentCommand(
            DocumentType.Invoice,
            Client("Elena Castillo").Id,
            IssueDate: today.AddDays(-60),
            DueDate: today.AddDays(-30),
            Notes: null,
            Terms: "Net 30",
            DiscountKind: DiscountKind.None,
            DiscountValue: 0m,
            LineItems:
            [
                new LineItemCommand("Office hardware setup", 1m, 600m, 0m)
            ]), cancellationToken);
        await documents.MarkSentAsync(inv5.Id, cancellationToken);
        // The voided invoice still counts toward docCount.
        await documents.VoidAsync(inv5.Id, cancellationToken);
        docCount++;

        // 6) Invoice, sent today, not yet due.
        var inv6 = await documents.CreateAsync(new CreateDocumentCommand(
            DocumentType.Invoice,
            Client("Devin Okafor").Id,
            IssueDate: today,
            DueDate: today.AddDays(30),
            Notes: null,
            Terms: "Net 30",
            DiscountKind: DiscountKind.None,
            DiscountValue: 0m,
            LineItems:
            [
                new LineItemCommand("Mobile app prototype, phase 2 deposit", 1m, 1200m, 8.5m)
            ]), cancellationToken);
        await documents.MarkSentAsync(inv6.Id, cancellationToken);
        docCount++;

        // 7) Estimate, sent, awaiting a response.
        var est1 = await documents.CreateAsync(new CreateDocumentCommand(
            DocumentType.Estimate,
            Client("Marisol Vega").Id,
            IssueDate: today.AddDays(-10),
            DueDate: today.AddDays(20),
            Notes: null,
            Terms: "Quote valid 30 days",
            DiscountKind: DiscountKind.None,
            DiscountValue: 0m,
            LineItems:
            [
                new LineItemCommand("Annual penetration test", 1m, 3200m, 0m)
            ]), cancellationToken);
        await documents.MarkSentAsync(est1.Id, cancellationToken);
        docCount++;

        // 8) Estimate, sent, accepted; the resulting copy is sent as well.
        var est2 = await documents.CreateAsync(new CreateDocumentCommand(
            DocumentType.Estimate,
            Client("Priya Raman").Id,
            IssueDate: today.AddDays(-15),
            DueDate: today.AddDays(15),
            Notes: null,
            Terms: "Quote valid 30 days",
            DiscountKind: DiscountKind.None,
            DiscountValue: 0m,
            LineItems:
            [
                new LineItemCommand("Data migration weekend", 1m, 2100m, 0m)
            ]), cancellationToken);
        await documents.MarkSentAsync(est2.Id, cancellationToken);
        // Accepting returns a separate document, and that copy's Id is the one sent next; the
        // original estimate is not sent again.
        var est2Copy = await documents.AcceptEstimateAsync(est2.Id, cancellationToken);
        await documents.MarkSentAsync(est2Copy.Id, cancellationToken);
        docCount += 2; // the accepted copy and the original are both documents

        // 9) Estimate, sent, declined.
        var est3 = await documents.CreateAsync(new CreateDocumentCommand(
            DocumentType.Estimate,
            Client("Tom Peterson").Id,
            IssueDate: today.AddDays(-25),
            DueDate: today.AddDays(-5),
            Notes: null,
            Terms: "Quote valid 30 days",
            DiscountKind: DiscountKind.None,
            DiscountValue: 0m,
            LineItems:
            [
                new LineItemCommand("Landing page refresh", 1m, 950m, 0m)
            ]), cancellationToken);
        await documents.MarkSentAsync(est3.Id, cancellationToken);
        // The estimate is sent before it is declined.
        await documents.DeclineEstimateAsync(est3.Id, cancellationToken);
        docCount++;

        // 10) Draft estimate.
        await documents.CreateAsync(new CreateDocumentCommand(
            DocumentType.Estimate,
            Client("Elena Castillo").Id,
            IssueDate: today.AddDays(-1),
            DueDate: today.AddDays(29),
            Notes: null,
            Terms: "Quote valid 30 days",
            DiscountKind: DiscountKind.None,
            DiscountValue: 0m,
            LineItems:
            [
                new LineItemCommand("POS terminal configuration", 1m, 480m, 0m)
            ]), cancellationToken);
        // Like scenario 4, this estimate is never sent and stays a draft.
        docCount++;

        // 11) Catalog items (skip descriptions that already exist).
        var sampleCatalog = new (string Description, decimal Quantity, decimal UnitRate)[]
        {
            ("Hourly consulting", 1m, 150m),
            ("Discovery workshop (per day)", 1m, 450m),
            ("Monthly website maintenance", 1m, 95m),
            ("Technical documentation", 1m, 300m)
        };
        // ClearAsync leaves catalog items in place, so a load after a clear finds them here; the
        // case-insensitive set keeps them from being added twice.
        var existingDescriptions = (await db.CatalogItems
                .Select(c => c.Description)
                .ToListAsync(cancellationToken))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A sample whose description matches an existing item, even with different letter case, is
        // skipped.
        db.CatalogItems.AddRange(sampleCatalog
            .Where(s => !existingDescriptions.Contains(s.Description))
            .Select(s => new CatalogItem
            {
                Description = s.Description,
                DefaultQuantity = s.Quantity,
                DefaultUnitRate = s.UnitRate,
                CreatedAtUtc = now,
                UpdatedAtUtc = now
            }));
        await db.SaveChangesAsync(cancellationToken);

        // With the scenarios above this returns 5 clients, 11 documents and 2 payments.
        return new DemoDataResult(clients.Count, docCount, paymentCount);
    }

    public async Task<DemoDataResult> ClearAsync(CancellationToken cancellationToken = default)
    {
        // Line items and payments are loaded with their documents so the context tracks them when
        // the documents are removed, and so the payments can be counted.
        var docs = await db.Documents
            .Include(d => d.LineItems)
            .Include(d => d.Payments)
            .ToListAsync(cancellationToken);
        // Payments are counted from the loaded rows before anything is removed.
        var payments = docs.Sum(d => d.Payments.Count);
        // Counted with a separate query; the clients themselves are loaded again below for
        // removal.
        var clientCount = await db.Clients.CountAsync(cancellationToken);

        // Documents, clients and sequence counters are all staged here and committed in one
        // SaveChangesAsync, and catalog items are kept.
        db.Documents.RemoveRange(docs);
        db.Clients.RemoveRange(await db.Clients.ToListAsync(cancellationToken));
        db.SequenceCounters.RemoveRange(await db.SequenceCounters.ToListAsync(cancellationToken));
        await db.SaveChangesAsync(cancellationToken);

        // Reports what was removed, in the same shape LoadAsync returns.
        return new DemoDataResult(clientCount, docs.Count, payments);
    }
}
