/*
 * Drives the server's HTTP API end to end. Each test starts its own TestServer under await using,
 * so no data carries over between tests. Each then sends requests through the helpers on that
 * server and asserts on the returned DTOs, status codes or CSV text. Several tests first load the
 * demo workspace and rely on its fixed counts: eleven documents (seven of them invoices), five
 * clients and two payments. The last test builds the design-time DbContext directly, without a
 * server.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Deskfolio.Server;
using Deskfolio.Server.Api;
using Deskfolio.Server.Data;
using Deskfolio.Server.Models;
using Deskfolio.Server.Services;
using Microsoft.EntityFrameworkCore;

namespace Deskfolio.Tests;

/// <summary>One test per API job, each against its own freshly started server.</summary>
public class ApiJobTests
{
    /// <summary>
    /// These are short aliases, so calls read as t.Json&lt;T&gt;(Post, url, …).
    /// </summary>
    private static readonly HttpMethod Get = HttpMethod.Get, Post = HttpMethod.Post, Put = HttpMethod.Put, Delete = HttpMethod.Delete;

    [Fact]
    public async Task Api_calls_without_the_start_token_are_refused()
    {
        await using var t = await TestServer.StartAsync();
        using var stranger = new HttpClient { BaseAddress = t.Server.BaseAddress };

        // With no token header at all, the server answers 401 with a JSON body whose error
        // property is not empty.
        var missing = await stranger.GetAsync("/api/documents");
        Assert.Equal(HttpStatusCode.Unauthorized, missing.StatusCode);
        Assert.NotEmpty((await missing.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString()!);

        // A wrong token is refused as well. The empty client list afterwards shows that the
        // refused demo load wrote nothing, since a load would have added clients.
        stranger.DefaultRequestHeaders.Add(ServerHost.TokenHeader, "not-the-token");
        Assert.Equal(HttpStatusCode.Unauthorized, (await stranger.PostAsync("/api/demo/load", null)).StatusCode);
        Assert.Empty(await t.Get<List<ClientDto>>("/api/clients"));
    }

    [Fact]
    public async Task Calculate_previews_totals()
    {
        await using var t = await TestServer.StartAsync();

        // 2 × 50 gives a subtotal of 100, and 10 percent off leaves 90. The 10 percent tax on that
        // is 9, so the total is 99. The single tax line is taxed on the discounted 90, not on 100.
        var totals = await t.Json<TotalsDto>(Post, "/api/documents/calculate",
            new CalculateTotalsCommand(DiscountKind.Percent, 10m, [new("Design", 2m, 50m, 10m)]));

        Assert.Equal((100m, 10m, 90m, 9m, 99m),
            (totals.Subtotal, totals.DiscountAmount, totals.DiscountedTotal, totals.TaxAmount, totals.Total));
        Assert.Equal(90m, Assert.Single(totals.TaxBreakdown).TaxableAmount);
    }

    [Fact]
    public async Task Documents_are_listed_filtered_sorted_and_read()
    {
        await using var t = await TestServer.StartAsync();
        await t.Send(Post, "/api/demo/load");

        Assert.Equal(11, (await t.Get<List<DocumentSummaryDto>>("/api/documents")).Count);
        Assert.All(await t.Get<List<DocumentSummaryDto>>("/api/documents?type=estimate"), d => Assert.Equal(DocumentType.Estimate, d.Type));
        Assert.Single(await t.Get<List<DocumentSummaryDto>>("/api/documents?status=Paid"));
        // An upper-case search still matches the client name, so the search ignores case.
        Assert.All(await t.Get<List<DocumentSummaryDto>>("/api/documents?search=PRIYA"), d => Assert.Equal("Priya Raman", d.ClientName));
        var byTotal = await t.Get<List<DocumentSummaryDto>>("/api/documents?sort=total&order=asc");
        // Comparing the totals with the same totals put in order proves the sort is ascending.
        Assert.Equal(byTotal.Select(d => d.Total).Order(), byTotal.Select(d => d.Total));

        // Exactly one demo document is partially paid. Adding clientId and status to the filter
        // still finds it, so the query parameters narrow the list together.
        var partial = Assert.Single(await t.Get<List<DocumentSummaryDto>>("/api/documents?filter=partially_paid"));
        Assert.Single(await t.Get<List<DocumentSummaryDto>>($"/api/documents?clientId={partial.ClientId}&status=Sent&filter=partially_paid"));
        var detail = await t.Get<DocumentDetailDto>($"/api/documents/{partial.Id}");
        Assert.Equal((2, 1, partial.BalanceDue), (detail.LineItems.Count, detail.Payments.Count, detail.BalanceDue));
    }

    [Fact]
    public async Task Drafts_are_created_edited_and_deleted()
    {
        await using var t = await TestServer.StartAsync();
        var client = await t.CreateClient();

        var draft = await t.CreateDraft(client.Id, DocumentType.Invoice, new LineItemCommand("Design", 2m, 50m, 0m));
        var estimate = await t.CreateDraft(client.Id, DocumentType.Estimate, new LineItemCommand("Design", 1m, 50m, 0m));
        // Invoices and estimates keep separate counters, so the first number of each type ends in
        // 0001.
        Assert.Equal(("INV-2025-0001", "EST-2025-0001"), (draft.Number, estimate.Number));
        // 2 × 50 at zero tax gives a total of 100.
        Assert.Equal((DocumentStatus.Draft, 100m), (draft.Status, draft.Total));
        Assert.Equal(TestServer.IssueDate.AddDays(30), draft.DueDate);

        // 3 × 50 gives 150, and the flat 20 discount leaves 130. The subtotal shows the edit
        // replaced the old line rather than adding to it.
        var edited = await t.Json<DocumentDetailDto>(Put, $"/api/documents/{draft.Id}", new UpdateDocumentCommand(
            client.Id, null, null, "Thanks", null, DiscountKind.Flat, 20m, [new("Design", 3m, 50m, 0m)]));
        Assert.Equal((150m, 20m, 130m, "Thanks"), (edited.Subtotal, edited.DiscountAmount, edited.Total, edited.Notes));

        await t.Send(Delete, $"/api/documents/{draft.Id}", expected: HttpStatusCode.NoContent);
        // After delete answers 204, reading the draft gives 404.
        await t.Send(Get, $"/api/documents/{draft.Id}", expected: HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task Lifecycle_marks_sent_paid_void_and_duplicates()
    {
        await using var t = await TestServer.StartAsync();
        var client = await t.CreateClient();

        var sent = await t.CreateSentInvoice(client.Id, 120m);
        Assert.Equal(DocumentStatus.Sent, sent.Status);
        Assert.NotNull(sent.SentDateUtc);

        // Marking the invoice paid records one payment for the whole 120, not just a status
        // change.
        var paid = await t.Json<DocumentDetailDto>(Post, $"/api/documents/{sent.Id}/paid");
        Assert.Equal(DocumentStatus.Paid, paid.Status);
        Assert.Equal(120m, Assert.Single(paid.Payments).Amount);

        var other = await t.CreateDraft(client.Id, DocumentType.Invoice, new LineItemCommand("Extra", 1m, 10m, 0m));
        Assert.Equal(DocumentStatus.Void, (await t.Json<DocumentDetailDto>(Post, $"/api/documents/{other.Id}/void")).Status);

        // The copy of a paid invoice starts as a draft with the same 120 total, no payments, and a
        // number unlike both earlier invoices.
        var copy = await t.Json<DocumentDetailDto>(Post, $"/api/documents/{paid.Id}/duplicate", expected: HttpStatusCode.Created);
        Assert.Equal((DocumentStatus.Draft, 120m, 0m), (copy.Status, copy.Total, copy.PaidTotal));
        Assert.DoesNotContain(copy.Number, new[] { paid.Number, other.Number });
    }

    [Fact]
    public async Task Estimates_are_accepted_into_draft_invoices_or_declined()
    {
        await using var t = await TestServer.StartAsync();
        var client = await t.CreateClient();
        // 800 with 5 percent tax totals 840. The two estimates are identical, so one can be
        // accepted and the other declined.
        var accepted = await t.CreateDraft(client.Id, DocumentType.Estimate, new LineItemCommand("Audit", 1m, 800m, 5m));
        var declined = await t.CreateDraft(client.Id, DocumentType.Estimate, new LineItemCommand("Audit", 1m, 800m, 5m));

        // Accepting answers 201 with a new draft invoice that points back to the estimate through
        // SourceDocumentId, and the estimate itself becomes Accepted.
        var invoice = await t.Json<DocumentDetailDto>(Post, $"/api/documents/{accepted.Id}/accept", expected: HttpStatusCode.Created);
        Assert.Equal((DocumentType.Invoice, DocumentStatus.Draft, accepted.Id, 840m),
            (invoice.Type, invoice.Status, invoice.SourceDocumentId, invoice.Total));
        Assert.Equal(DocumentStatus.Accepted, (await t.Get<DocumentDetailDto>($"/api/documents/{accepted.Id}")).Status);

        Assert.Equal(DocumentStatus.Declined, (await t.Json<DocumentDetailDto>(Post, $"/api/documents/{declined.Id}/decline")).Status);
    }

    [Fact]
    public async Task Payments_are_recorded_and_deleted_moving_sent_and_paid()
    {
        await using var t = await TestServer.StartAsync();
        var invoice = await t.CreateSentInvoice((await t.CreateClient()).Id, 100m);
        var url = $"/api/documents/{invoice.Id}/payments";

        // More than half the balance, so a payment counted twice would mark it Paid.
        var part = await t.Json<DocumentDetailDto>(Post, url, new AddPaymentCommand(60m, new DateOnly(2025, 4, 1), " Card ", null), HttpStatusCode.Created);
        // 60 of 100 leaves 40 due while the status stays Sent, and the spaces around the method
        // are trimmed.
        Assert.Equal((DocumentStatus.Sent, 40m, true, "Card"), (part.Status, part.BalanceDue, part.IsPartiallyPaid, part.Payments[0].Method));

        var full = await t.Json<DocumentDetailDto>(Post, url, new AddPaymentCommand(40m, null, null, null), HttpStatusCode.Created);
        // The remaining 40 brings the balance to 0 and the status to Paid.
        Assert.Equal((DocumentStatus.Paid, 0m, true), (full.Status, full.BalanceDue, full.IsFullyPaid));

        // Deleting the 40 payment reverses that step: the status returns to Sent with 40 due. An
        // unknown payment id gives 404.
        var undone = await t.Json<DocumentDetailDto>(Delete, $"{url}/{full.Payments.Single(p => p.Amount == 40m).Id}");
        Assert.Equal((DocumentStatus.Sent, 40m), (undone.Status, undone.BalanceDue));
        await t.Send(Delete, $"{url}/9999", expected: HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task Documents_payments_and_clients_export_as_csv()
    {
        await using var t = await TestServer.StartAsync();
        await t.Send(Post, "/api/demo/load");

        var invoices = await t.Send(Get, "/api/export/documents.csv?type=invoice");
        Assert.Equal("text/csv", invoices.Content.Headers.ContentType!.MediaType);
        // The file name carries the plural type and the current UTC day in yyyyMMdd form.
        Assert.Equal($"invoices-{DateTime.UtcNow:yyyyMMdd}.csv", invoices.Content.Headers.ContentDisposition!.FileName);
        var rows = Lines(await invoices.Content.ReadAsStringAsync());
        Assert.StartsWith("Type,Number,Status,Client,", rows[0]);
        // Every count from Lines includes the header row, so seven invoice rows follow it.
        Assert.Equal(7, rows.Length - 1);
        Assert.All(rows.Skip(1), r => Assert.StartsWith("Invoice,INV-", r));

        // The header plus two payments makes three lines, and the header plus five clients makes
        // six.
        Assert.Equal(3, Lines(await t.Text("/api/export/payments.csv")).Length);
        var clients = await t.Text("/api/export/clients.csv");
        Assert.Equal(6, Lines(clients).Length);
        // An address containing commas is wrapped in double quotes, so it stays a single CSV
        // field.
        Assert.Contains("\"18 Roastery Lane, Asheville, NC 28801\"", clients);
    }

    [Fact]
    public async Task Reports_outstanding_income_and_drafts()
    {
        await using var t = await TestServer.StartAsync();
        await t.Send(Post, "/api/demo/load");

        var outstanding = await t.Get<OutstandingReportDto>("/api/reports/outstanding");
        // Four documents are outstanding, and the first row falls in the 31–60 day bucket.
        Assert.Equal(4, outstanding.TotalCount);
        Assert.Equal(outstanding.Rows.Sum(r => r.BalanceDue), outstanding.TotalOutstanding);
        Assert.Equal(AgingBuckets.D31_60, outstanding.Rows[0].Bucket);

        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        var income = await t.Get<IncomeReportDto>($"/api/reports/income?from={today.AddDays(-30):yyyy-MM-dd}&to={today:yyyy-MM-dd}");
        // The last 30 days hold two payments from two clients, and the monthly totals add up to
        // the overall total.
        Assert.Equal((2, 2), (income.PaymentCount, income.ByClient.Count));
        Assert.Equal(income.Total, income.ByMonth.Sum(m => m.Total));

        var drafts = await t.Get<DraftsReportDto>("/api/reports/drafts");
        Assert.Equal(2, drafts.TotalCount);
        Assert.Equal(drafts.Rows.Sum(r => r.Total), drafts.TotalAmount);
    }

    [Fact]
    public async Task Report_csvs_hold_the_report_rows()
    {
        await using var t = await TestServer.StartAsync();
        await t.Send(Post, "/api/demo/load");
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        var range = $"from={today.AddDays(-30):yyyy-MM-dd}&to={today:yyyy-MM-dd}";

        var outstanding = Lines(await t.Text("/api/reports/outstanding.csv"));
        Assert.Equal("Number,Client,IssueDate,DueDate,DaysPastDue,Bucket,Total,PaidTotal,BalanceDue", outstanding[0]);
        // The header plus four rows matches the four outstanding documents counted above. The
        // first row again sits in the 31–60 bucket, with 880 due and nothing paid.
        Assert.Equal(5, outstanding.Length);
        Assert.EndsWith(",31-60,880.00,0.00,880.00", outstanding[1]);
        // A 30-day window can span one or two calendar months, so this file has a header plus one
        // or two rows.
        Assert.InRange(Lines(await t.Text($"/api/reports/income-by-month.csv?{range}")).Length, 2, 3);
        // The client file has a header plus two clients, and the drafts file has a header plus two
        // drafts.
        Assert.Equal(3, Lines(await t.Text($"/api/reports/income-by-client.csv?{range}")).Length);
        Assert.Equal(3, Lines(await t.Text("/api/reports/drafts.csv")).Length);
    }

    [Fact]
    public async Task Numbering_gaps_list_missing_numbers()
    {
        await using var t = await TestServer.StartAsync();
        var client = await t.CreateClient();
        var drafts = new List<DocumentDetailDto>();
        for (var i = 0; i < 3; i++)
        {
            drafts.Add(await t.CreateDraft(client.Id, DocumentType.Invoice, new LineItemCommand("Work", 1m, 10m, 0m)));
        }

        // The three drafts take consecutive numbers, so no gap is reported yet.
        Assert.Empty(await t.Get<List<string>>("/api/numbering/gaps"));
        // Deleting the middle draft leaves the second invoice number as the only gap.
        await t.Send(Delete, $"/api/documents/{drafts[1].Id}", expected: HttpStatusCode.NoContent);
        Assert.Equal(["INV-2025-0002"], await t.Get<List<string>>("/api/numbering/gaps"));
    }

    [Fact]
    public async Task Clients_are_listed_read_created_updated_and_deleted()
    {
        await using var t = await TestServer.StartAsync();
        var created = await t.CreateClient("  Devin Okafor  ", company: " ");
        // The name is trimmed, and a company given as whitespace only is stored as null.
        Assert.Equal(("Devin Okafor", null), (created.Name, created.CompanyName));

        var updated = await t.Json<ClientDto>(Put, $"/api/clients/{created.Id}",
            new ClientCommand("Devin O.", "Harbor Dental", null, null, null, null, null, 15, 8.5m));
        Assert.Equal(("Devin O.", 15), (updated.Name, updated.PaymentTermsDays));
        Assert.Equal("Harbor Dental", (await t.Get<ClientDto>($"/api/clients/{created.Id}")).CompanyName);
        // The update changed the existing client instead of adding a second one.
        Assert.Single(await t.Get<List<ClientDto>>("/api/clients"));

        var invoice = await t.CreateDraft(created.Id, DocumentType.Invoice, new LineItemCommand("Work", 1m, 10m, 0m));
        // A client that still has a document cannot be deleted: the server answers 409 with an
        // error giving the document count. Once that document is removed, the delete succeeds.
        Assert.Contains("1 document(s)", await t.Error(Delete, $"/api/clients/{created.Id}", null, HttpStatusCode.Conflict));
        await t.Send(Delete, $"/api/documents/{invoice.Id}", expected: HttpStatusCode.NoContent);
        await t.Send(Delete, $"/api/clients/{created.Id}", expected: HttpStatusCode.NoContent);
        await t.Send(Get, $"/api/clients/{created.Id}", expected: HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task Catalog_items_are_listed_created_updated_and_deleted()
    {
        await using var t = await TestServer.StartAsync();
        var item = await t.Json<CatalogItemDto>(Post, "/api/catalog", new CatalogItemCommand(" Hourly consulting ", 1m, 150m), HttpStatusCode.Created);
        Assert.Equal("Hourly consulting", item.Description);

        await t.Json<CatalogItemDto>(Put, $"/api/catalog/{item.Id}", new CatalogItemCommand("Consulting", 2m, 160m));
        // The single listed entry carries the updated values, so Put changed the item instead of
        // adding one.
        Assert.Equal(new CatalogItemDto(item.Id, "Consulting", 2m, 160m), Assert.Single(await t.Get<List<CatalogItemDto>>("/api/catalog")));

        await t.Send(Delete, $"/api/catalog/{item.Id}", expected: HttpStatusCode.NoContent);
        // Once the item is deleted, updating the same id gives 404.
        await t.Send(Put, $"/api/catalog/{item.Id}", new CatalogItemCommand("Consulting", 2m, 160m), HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task Profile_is_validated_and_upserted()
    {
        await using var t = await TestServer.StartAsync();
        // Before any profile is saved, the currency defaults to USD.
        Assert.Equal("USD", (await t.Get<BusinessProfileDto>("/api/profile")).CurrencyCode);

        var saved = await t.Json<BusinessProfileDto>(Put, "/api/profile",
            new BusinessProfileCommand(" Acme Studio ", null, null, null, null, null, null, " eur ", "€"));
        // Spaces around the name are trimmed, and the currency code is upper-cased.
        Assert.Equal(("Acme Studio", "EUR"), (saved.BusinessName, saved.CurrencyCode));
        Assert.Equal(saved, await t.Get<BusinessProfileDto>("/api/profile"));

        // New documents take the profile's currency.
        var draft = await t.CreateDraft((await t.CreateClient()).Id, DocumentType.Invoice, new LineItemCommand("Work", 1m, 10m, 0m));
        Assert.Equal(("EUR", "€"), (draft.CurrencyCode, draft.CurrencySymbol));
    }

    [Fact]
    public async Task Business_profile_is_replaced_whole()
    {
        await using var t = await TestServer.StartAsync();
        Assert.Equal("", await t.Text("/api/business-profile"));

        await t.Send(Put, "/api/business-profile", new BusinessProfileCommand("Acme", null, "a@acme.example", null, "1 Main St", null, "TX-1", "USD", "$"));
        // The second Put omits email, address and tax id. The read-back shows those fields as
        // null, so the profile is replaced whole rather than merged.
        var replaced = await t.Json<BusinessProfileDto>(Put, "/api/business-profile",
            new BusinessProfileCommand("Acme Ltd", null, null, null, null, null, null, "GBP", "£"));

        Assert.Equal(replaced, await t.Get<BusinessProfileDto>("/api/business-profile"));
        Assert.Equal(("Acme Ltd", null, null, "GBP"), (replaced.BusinessName, replaced.ContactEmail, replaced.TaxId, replaced.CurrencyCode));
    }

    [Fact]
    public async Task Demo_data_loads_into_an_empty_workspace_and_clears()
    {
        await using var t = await TestServer.StartAsync();

        Assert.Equal(new DemoDataResult(5, 11, 2), await t.Json<DemoDataResult>(Post, "/api/demo/load"));
        // A second load into the now non-empty workspace is refused with 409.
        await t.Send(Post, "/api/demo/load", expected: HttpStatusCode.Conflict);

        // Clearing returns the same counts as loading and removes every document, while four
        // catalog items remain. The workspace can then be loaded again.
        Assert.Equal(new DemoDataResult(5, 11, 2), await t.Json<DemoDataResult>(Delete, "/api/demo"));
        Assert.Empty(await t.Get<List<DocumentSummaryDto>>("/api/documents"));
        Assert.Equal(4, (await t.Get<List<CatalogItemDto>>("/api/catalog")).Count);
        Assert.Equal(new DemoDataResult(5, 11, 2), await t.Json<DemoDataResult>(Post, "/api/demo/load"));
    }

    [Fact]
    public async Task Entitlements_come_from_license_json()
    {
        await using var t = await TestServer.StartAsync();
        var initial = await t.Get<EntitlementsDto>("/api/entitlements");
        // With no license file, the tier is Free and the feature list holds only the wildcard.
        Assert.Equal("Free", initial.Tier);
        Assert.Equal(["*"], initial.Features);

        var license = Path.Combine(t.Server.DataDirectory, LocalFileEntitlementService.FileName);
        // The blank and non-string feature entries are dropped, and the tier read back stays Free
        // even though the file says Pro.
        await File.WriteAllTextAsync(license, """{ "tier": "Pro", "features": ["pdf", " ", 3] }""");
        var read = await t.Get<EntitlementsDto>("/api/entitlements");
        Assert.Equal("Free", read.Tier);
        Assert.Equal(["pdf"], read.Features);

        // A file that is not valid JSON falls back to the wildcard feature list.
        await File.WriteAllTextAsync(license, "{ not json");
        Assert.Equal(["*"], (await t.Get<EntitlementsDto>("/api/entitlements")).Features);
    }

    [Fact]
    public void Design_time_factory_builds_the_sqlite_model()
    {
        using var db = new DeskfolioDbContextFactory().CreateDbContext([]);

        Assert.Equal("Microsoft.EntityFrameworkCore.Sqlite", db.Database.ProviderName);
        var script = db.Database.GenerateCreateScript();
        // The generated script holds a unique index on the sequence counter prefix and a foreign
        // key that references Documents.
        Assert.Contains("CREATE UNIQUE INDEX \"IX_SequenceCounters_Prefix\"", script);
        Assert.Contains("REFERENCES \"Documents\" (\"Id\")", script);
    }

    /// <summary>
    /// The helper splits on CRLF and drops empty entries, so a trailing line break adds no line and
    /// every count includes the header.
    /// </summary>
    private static string[] Lines(string csv) => csv.Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
}
