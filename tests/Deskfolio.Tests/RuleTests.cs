/*
 * Checks the rules behind the server's jobs: totals arithmetic, request validation, status
 * transitions, numbering per type and year, aging bucket bounds and CSV formatting. Some tests
 * call the static helpers directly. Others go through a TestServer and assert the HTTP status
 * together with a fragment of the error text.
 */
using System.Net;
using System.Text;
using Deskfolio.Server.Api;
using Deskfolio.Server.Models;
using Deskfolio.Server.Services;

namespace Deskfolio.Tests;

/// <summary>The rules the jobs rest on, grouped by what they guard.</summary>
public class RuleTests
{
    private static readonly HttpMethod Get = HttpMethod.Get, Post = HttpMethod.Post, Put = HttpMethod.Put, Delete = HttpMethod.Delete;

    [Fact]
    public void Totals_round_after_summing_cap_the_discount_and_settle_the_tax_delta()
    {
        // Summing comes before rounding: 3 × 0.333 = 0.999 rounds to 1.00, whereas rounding each
        // line first would give 0.99.
        var thirds = TotalsCalculator.Calculate(Enumerable.Repeat(new LineInput(1m, 0.333m, 0m), 3).ToList(), DiscountKind.None, 0m);
        Assert.Equal(1.00m, thirds.Subtotal);

        // A flat discount of 50 on a subtotal of 30 is capped at 30, leaving nothing to tax or
        // pay.
        var capped = TotalsCalculator.Calculate([new LineInput(1m, 30m, 0m)], DiscountKind.Flat, 50m);
        Assert.Equal((30m, 0m, 0m), (capped.DiscountAmount, capped.DiscountedTotal, capped.Total));

        // 0.10 at 5% and 0.10 at 15% round to 0.01 + 0.02 per group, but 0.02 at the invoice level.
        var mixed = TotalsCalculator.Calculate([new LineInput(1m, 0.10m, 5m), new LineInput(1m, 0.10m, 15m)], DiscountKind.None, 0m);
        Assert.Equal(0.02m, mixed.TaxAmount);
        // The groups overshoot the invoice tax by one cent, so that cent is taken from a group and
        // the breakdown sums to 0.02.
        Assert.Equal([0.01m, 0.01m], mixed.TaxBreakdown.Select(g => g.Tax));
        // The delta passes over a larger 0% group.
        var zeroRated = TotalsCalculator.Calculate([new LineInput(1m, 100m, 0m), new LineInput(1m, 0.10m, 5m), new LineInput(1m, 0.10m, 15m)], DiscountKind.None, 0m);
        Assert.Equal([0m, 0.01m, 0.01m], zeroRated.TaxBreakdown.Select(g => g.Tax));

        // 10 − 20 gives a subtotal of −10. The calculator then applies no discount and no tax and
        // lists no tax groups instead of throwing; only the zero quantity below raises
        // ArgumentException.
        var credit = TotalsCalculator.Calculate([new LineInput(1m, 10m, 10m), new LineInput(-1m, 20m, 10m)], DiscountKind.Percent, 10m);
        Assert.Equal((0m, 0m, 0m), (credit.DiscountAmount, credit.DiscountedTotal, credit.TaxAmount));
        Assert.Empty(credit.TaxBreakdown);
        Assert.Throws<ArgumentException>(() => TotalsCalculator.Calculate([new LineInput(0m, 1m, 0m)], DiscountKind.None, 0m));
    }

    [Fact]
    public async Task Calculate_rejects_bad_lines_and_discounts()
    {
        await using var t = await TestServer.StartAsync();
        const string url = "/api/documents/calculate";

        // Each rejection is matched by part of its error text: a zero quantity, a percent above
        // 100, a negative discount, a line beyond the amount limit and an undefined DiscountKind
        // value.
        Assert.Contains("Zero-quantity", await t.Error(Post, url, new CalculateTotalsCommand(DiscountKind.None, 0m, [new("A", 0m, 1m, 0m)]), HttpStatusCode.BadRequest));
        Assert.Contains("exceed 100", await t.Error(Post, url, new CalculateTotalsCommand(DiscountKind.Percent, 101m, []), HttpStatusCode.BadRequest));
        Assert.Contains("negative", await t.Error(Post, url, new CalculateTotalsCommand(DiscountKind.None, -1m, []), HttpStatusCode.BadRequest));
        Assert.Contains("±999999999.99", await t.Error(Post, url, new CalculateTotalsCommand(DiscountKind.None, 0m, [new("A", 1m, 1_000_000_000m, 0m)]), HttpStatusCode.BadRequest));
        Assert.Contains("Unknown discount kind", await t.Error(Post, url, new CalculateTotalsCommand((DiscountKind)7, 1m, []), HttpStatusCode.BadRequest));
    }

    [Fact]
    public async Task Status_transitions_refuse_what_the_status_does_not_allow()
    {
        await using var t = await TestServer.StartAsync();
        var clientId = (await t.CreateClient()).Id;
        var draft = await t.CreateDraft(clientId, DocumentType.Invoice, new LineItemCommand("Work", 1m, 10m, 0m));
        var sent = await t.CreateSentInvoice(clientId, 10m);
        var estimate = await t.CreateDraft(clientId, DocumentType.Estimate, new LineItemCommand("Work", 1m, 10m, 0m));
        var update = new UpdateDocumentCommand(clientId, null, null, null, null, DiscountKind.None, 0m, []);

        // 409 marks a step the current status forbids: editing, deleting or re-sending a sent
        // invoice, and paying a draft. 400 marks a request invalid in itself: a zero payment,
        // paying an estimate or accepting an invoice.
        await t.Send(Put, $"/api/documents/{sent.Id}", update, HttpStatusCode.Conflict);
        await t.Send(Delete, $"/api/documents/{sent.Id}", expected: HttpStatusCode.Conflict);
        await t.Send(Post, $"/api/documents/{sent.Id}/sent", expected: HttpStatusCode.Conflict);
        await t.Send(Post, $"/api/documents/{draft.Id}/paid", expected: HttpStatusCode.Conflict);
        await t.Send(Post, $"/api/documents/{draft.Id}/payments", new AddPaymentCommand(5m, null, null, null), HttpStatusCode.Conflict);
        await t.Send(Post, $"/api/documents/{sent.Id}/payments", new AddPaymentCommand(0m, null, null, null), HttpStatusCode.BadRequest);
        await t.Send(Post, $"/api/documents/{estimate.Id}/paid", expected: HttpStatusCode.BadRequest);
        await t.Send(Post, $"/api/documents/{sent.Id}/accept", expected: HttpStatusCode.BadRequest);

        // Once paid, the invoice can be neither paid again nor voided.
        await t.Send(Post, $"/api/documents/{sent.Id}/paid");
        await t.Send(Post, $"/api/documents/{sent.Id}/paid", expected: HttpStatusCode.Conflict);
        await t.Send(Post, $"/api/documents/{sent.Id}/void", expected: HttpStatusCode.Conflict);

        // A declined estimate can no longer be accepted or voided.
        await t.Send(Post, $"/api/documents/{estimate.Id}/decline");
        await t.Send(Post, $"/api/documents/{estimate.Id}/accept", expected: HttpStatusCode.Conflict);
        await t.Send(Post, $"/api/documents/{estimate.Id}/void", expected: HttpStatusCode.Conflict);
        await t.Send(Post, "/api/documents/9999/sent", expected: HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task Credit_lines_may_not_drive_a_tax_rate_group_below_zero()
    {
        await using var t = await TestServer.StartAsync();
        var clientId = (await t.CreateClient()).Id;
        CreateDocumentCommand Command(params LineItemCommand[] lines) =>
            new(DocumentType.Invoice, clientId, TestServer.IssueDate, null, null, null, DiscountKind.None, 0m, [.. lines]);

        var netted = await t.Json<DocumentDetailDto>(Post, "/api/documents",
            Command(new("Work", 1m, 100m, 10m), new("Credit", -1m, 30m, 10m)), HttpStatusCode.Created);
        // 100 − 30 = 70 in the 10% group, taxed at 7.
        Assert.Equal((70m, 7m), (netted.Subtotal, netted.TaxAmount));

        // A credit of 150 against 100 leaves the 10% group at −50, which is refused with an error
        // naming that rate.
        Assert.Contains("10% tax group", await t.Error(Post, "/api/documents",
            Command(new("Work", 1m, 100m, 10m), new("Credit", -1m, 150m, 10m)), HttpStatusCode.BadRequest));
        // Groups at other rates do not offset a negative one.
        await t.Send(Post, "/api/documents", Command(new("Work", 1m, 100m, 0m), new("Credit", -1m, 50m, 10m)), HttpStatusCode.BadRequest);
    }

    [Fact]
    public async Task Numbers_run_per_type_and_year_of_issue()
    {
        await using var t = await TestServer.StartAsync();
        var clientId = (await t.CreateClient()).Id;
        // Only type and issue year vary, so the returned numbers show each type-and-year counter
        // starting at 0001 on its own.
        async Task<string> Create(DocumentType type, int year) =>
            (await t.Json<DocumentDetailDto>(Post, "/api/documents", new CreateDocumentCommand(
                type, clientId, new DateTime(year, 6, 1), null, null, null, DiscountKind.None, 0m, []), HttpStatusCode.Created)).Number;

        Assert.Equal(
            ["INV-2024-0001", "INV-2025-0001", "INV-2024-0002", "EST-2024-0001"],
            [await Create(DocumentType.Invoice, 2024), await Create(DocumentType.Invoice, 2025),
             await Create(DocumentType.Invoice, 2024), await Create(DocumentType.Estimate, 2024)]);
        // Sequences past four digits are not cut: 12345 prints whole after the prefix.
        Assert.Equal("INV-X-12345", NumberingService.FormatNumber("INV-X", 12345));
    }

    [Fact]
    public async Task Aging_buckets_are_bounded_inclusively()
    {
        // Bounds are inclusive at the top. Null and negative days are not yet due, 0 to 30 fall in
        // the first overdue bucket, 31 in the next and 90 in the third. Only 91 and more reach the
        // last bucket.
        Assert.Equal(
            [AgingBuckets.NotYetDue, AgingBuckets.NotYetDue, AgingBuckets.D0_30, AgingBuckets.D0_30, AgingBuckets.D31_60, AgingBuckets.D61_90, AgingBuckets.D90Plus],
            new int?[] { null, -1, 0, 30, 31, 90, 91 }.Select(AgingBuckets.For));

        await using var t = await TestServer.StartAsync();
        var clientId = (await t.CreateClient()).Id;
        var today = DateTime.UtcNow.Date;
        // Each invoice is issued 120 days back and falls due the given number of days back. It is
        // then marked sent, so the report counts it as outstanding.
        foreach (var daysLate in new[] { 0, 30, 31, 90, 91 })
        {
            var draft = await t.Json<DocumentDetailDto>(Post, "/api/documents", new CreateDocumentCommand(
                DocumentType.Invoice, clientId, today.AddDays(-120), today.AddDays(-daysLate), null, null, DiscountKind.None, 0m,
                [new("Work", 1m, 10m, 0m)]), HttpStatusCode.Created);
            await t.Send(Post, $"/api/documents/{draft.Id}/sent");
        }

        var aging = await t.Get<List<AgingBucketDto>>("/api/reports/aging");
        // The report lists all five buckets in this order with these labels, and each holds
        // exactly one of the five invoices.
        Assert.Equal(["Current", "1–30 days", "31–60 days", "61–90 days", "90+ days"], aging.Select(b => b.Bucket));
        Assert.Equal([1, 1, 1, 1, 1], aging.Select(b => b.Count));
    }

    [Fact]
    public async Task Queries_clients_catalog_profile_and_income_ranges_are_validated()
    {
        await using var t = await TestServer.StartAsync();
        // BadRequest asserts only a 400 with non-empty error text, not its wording.
        async Task BadRequest(HttpMethod method, string url, object? body = null) =>
            Assert.NotEmpty(await t.Error(method, url, body, HttpStatusCode.BadRequest));
        ClientCommand Client(string name = "Ann", int terms = 30, decimal? tax = null) => new(name, null, null, null, null, null, null, terms, tax);
        BusinessProfileCommand Profile(string code = "USD", string symbol = "$") => new("Acme", null, null, null, null, null, null, code, symbol);

        // Each of these is refused: unknown type or status values and an unknown filter. So are a
        // blank client name, terms of 3651 and a tax rate of 100.01, and catalog items with a zero
        // number or 501 characters of text. The same goes for a four-letter currency code, a blank
        // symbol, an unpadded date, a from after to, and a client id that does not exist.
        await BadRequest(Get, "/api/documents?type=Receipt");
        await BadRequest(Get, "/api/documents?status=42");
        await BadRequest(Get, "/api/documents?filter=overdue");
        await BadRequest(Get, "/api/export/documents.csv?type=Receipt");
        await BadRequest(Post, "/api/clients", Client(name: " "));
        await BadRequest(Post, "/api/clients", Client(terms: 3651));
        await BadRequest(Post, "/api/clients", Client(tax: 100.01m));
        await BadRequest(Post, "/api/catalog", new CatalogItemCommand("Item", 0m, 1m));
        await BadRequest(Post, "/api/catalog", new CatalogItemCommand(new string('x', 501), 1m, 1m));
        await BadRequest(Put, "/api/profile", Profile(code: "USDX"));
        await BadRequest(Put, "/api/profile", Profile(symbol: " "));
        await BadRequest(Get, "/api/reports/income?from=2025-3-1");
        await BadRequest(Get, "/api/reports/income?from=2025-03-02&to=2025-03-01");
        await BadRequest(Post, "/api/documents", new CreateDocumentCommand(DocumentType.Invoice, 42, null, null, null, null, DiscountKind.None, 0m, []));

        // The limits themselves are allowed: terms of 3650 and a tax rate of 100 still create the
        // client.
        await t.Send(Post, "/api/clients", Client(terms: 3650, tax: 100m), HttpStatusCode.Created);
    }

    [Fact]
    public void Csv_quotes_commas_quotes_and_line_breaks()
    {
        // Fields holding a comma, quote or line break are quoted, with inner quotes doubled. A
        // line break inside a field is kept as a bare newline, and every row, the header included,
        // ends with CRLF.
        var csv = Encoding.UTF8.GetString(CsvExporter.Build(["Name", "Note"], [["Lee, Ann", "say \"hi\""], ["plain", "two\nlines"]]));

        Assert.Equal("Name,Note\r\n\"Lee, Ann\",\"say \"\"hi\"\"\"\r\nplain,\"two\nlines\"\r\n", csv);
        // Dates print as yyyy-MM-dd and a null date as an empty field. Money has two decimals, a
        // dot and no grouping, and keeps the sign and leading zero for −0.10.
        Assert.Equal(("2025-03-04", "", "1234.50", "-0.10"),
            (CsvExporter.FmtDate(new DateOnly(2025, 3, 4)), CsvExporter.FmtDate((DateTime?)null), CsvExporter.FmtMoney(1234.5m), CsvExporter.FmtMoney(-0.1m)));
    }
}
