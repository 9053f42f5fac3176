/*
 * Drives the server over HTTP and reads generated PDFs back as plain text, so each check is a
 * substring of the page words joined by single spaces. The tests cover invoice and estimate PDFs
 * in both templates, and the rows a PDF omits. They also cover the email flow, which saves a PDF
 * and hands a mailto link to the desktop opener. The outstanding and aging reports are checked
 * over the demo data, and the last test calls the HTML renderer directly.
 */
using System.Globalization;
using System.Net;
using Deskfolio.Server.Api;
using Deskfolio.Server.Api.Pdf;
using Deskfolio.Server.Models;
using Deskfolio.Server.Services;

namespace Deskfolio.Tests;

/// <summary>Document PDFs, the email draft and the outstanding-invoices report, read back as text.</summary>
public class PdfTests
{
    private static readonly HttpMethod Post = HttpMethod.Post, Put = HttpMethod.Put;

    [Fact]
    public async Task Document_pdfs_print_in_both_layouts()
    {
        await using var t = await TestServer.StartAsync();
        // The profile's text fields reappear on the PDF, and its currency symbol prefixes the
        // Total and Balance Due amounts.
        await t.Send(Put, "/api/profile", new BusinessProfileCommand("Acme Studio", null, "hi@acme.example", null, "1 Main St", "IBAN 42", null, "USD", "$"));
        var client = await t.Json<ClientDto>(Post, "/api/clients", new ClientCommand(
            "Devin Okafor", "Harbor Dental Group", "Front Office", "HDG-77", null, "402 Harbor View Drive", null, 15, null), HttpStatusCode.Created);
        var invoice = await t.Json<DocumentDetailDto>(Post, "/api/documents", new CreateDocumentCommand(
            DocumentType.Invoice, client.Id, TestServer.IssueDate, null, "Thank you", "Net 15", DiscountKind.Percent, 10m,
            [new("Mobile app prototype", 1m, 2400m, 8.5m), new("Discovery workshop", 2m, 450m, 8.5m)]), HttpStatusCode.Created);

        var response = await t.Send(HttpMethod.Get, $"/api/documents/{invoice.Id}/pdf");
        Assert.Equal("application/pdf", response.Content.Headers.ContentType!.MediaType);
        Assert.Equal("INV-2025-0001.pdf", response.Content.Headers.ContentDisposition!.FileName);

        // The lines give 2,400 + 2 × 450 = 3,300. The 10% discount of −330 leaves 2,970, tax at
        // 8.5% is 252.45 and the total is 3,222.45. With no payments the balance due equals the
        // total. The padded, capitalised template name must be accepted like the plain one.
        foreach (var template in new[] { "classic", " Minimal " })
        {
            var text = await t.PdfText($"/api/documents/{invoice.Id}/pdf?template={template}");
            foreach (var expected in new[]
                     {
                         "Acme Studio", "1 Main St", "INV-2025-0001", "Harbor Dental Group", "402 Harbor View Drive",
                         "c/o Devin Okafor", "Attention: Front Office", "Account #", "HDG-77", "Net 15",
                         "Mobile app prototype", "2,400.00", "Discovery workshop", "900.00",
                         "Subtotal 3,300.00", "Discount -330.00", "Tax 252.45", "Total $3,222.45", "Balance Due $3,222.45",
                         "Thank you", "IBAN 42",
                     })
            {
                Assert.Contains(expected, text);
            }
        }

        // An unknown template name is a bad request, while an unknown document id is not found.
        await t.Send(HttpMethod.Get, $"/api/documents/{invoice.Id}/pdf?template=fancy", expected: HttpStatusCode.BadRequest);
        await t.Send(HttpMethod.Get, "/api/documents/9999/pdf", expected: HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task Pdf_leaves_out_zero_totals_rows_and_a_repeated_contact()
    {
        await using var t = await TestServer.StartAsync();
        // The company differs from the client name only by case and a trailing space, and the PDF
        // must treat them as one contact, so no c/o line appears.
        var client = await t.CreateClient("Priya Raman", company: "PRIYA RAMAN ");
        var estimate = await t.CreateDraft(client.Id, DocumentType.Estimate, new LineItemCommand("Retainer", 1m, 1500m, 0m));

        var text = await t.PdfText($"/api/documents/{estimate.Id}/pdf");

        Assert.Contains("Estimate", text);
        Assert.Contains("Total $1,500.00", text);
        Assert.Contains("Your Business", text);
        // With no discount, a zero tax rate, no attention line, no notes and no profile, the
        // Subtotal, Discount and Tax rows are dropped and the placeholder business name shows.
        // These are substring checks, so no word on the page may contain these texts.
        foreach (var absent in new[] { "Subtotal", "Discount", "Tax", "c/o", "Attention", "Notes" })
        {
            Assert.DoesNotContain(absent, text);
        }
    }

    [Fact]
    public async Task Email_saves_the_pdf_and_drafts_the_message()
    {
        // A recording xdg-open first on PATH stands for the desktop's handler.
        var bin = Directory.CreateTempSubdirectory("deskfolio-bin-").FullName;
        var record = Path.Combine(bin, "calls.txt");
        var opener = Path.Combine(bin, "xdg-open");
        // The stub appends its first argument to calls.txt, so the test can read back the link the
        // server handed to xdg-open.
        File.WriteAllText(opener, $"#!/bin/sh\necho \"$1\" >> '{record}'\n");
        File.SetUnixFileMode(opener, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        // PATH is process-wide, so the change reaches the in-process server. It is restored in the
        // finally block even when an assertion fails.
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
        try
        {
            await using var t = await TestServer.StartAsync();
            // The padded address checks that the server trims it before using it as the recipient.
            var invoice = await t.CreateSentInvoice((await t.CreateClient(email: " devin@example.com ")).Id, 250m);

            var prepared = await t.Json<EmailPrepareResult>(Post, $"/api/documents/{invoice.Id}/email");
            Assert.Equal(Path.Combine(t.Server.DataDirectory, "pdfs", "INV-2025-0001.pdf"), prepared.FilePath);
            Assert.StartsWith("%PDF", await File.ReadAllTextAsync(prepared.FilePath));
            Assert.Equal(("devin@example.com", "Invoice INV-2025-0001"), (prepared.To, prepared.Subject));
            Assert.Contains("(total $250.00)", prepared.Body);
            Assert.Contains(prepared.FilePath, prepared.Message);

            var mail = await t.Json<MailClientResult>(Post, $"/api/documents/{invoice.Id}/email/open-mail-client");
            Assert.True(mail.Opened, mail.Message);
            Assert.Contains("Mail client opened for devin@example.com", mail.Message);
            string? mailto = null;
            // The open call may return before the script has written its line. The test therefore
            // polls up to 100 times at 50 ms, about five seconds, for the mailto line.
            for (var i = 0; i < 100 && mailto is null; i++)
            {
                await Task.Delay(50);
                mailto = File.Exists(record) ? File.ReadAllLines(record).FirstOrDefault(l => l.StartsWith("mailto:")) : null;
            }
            Assert.StartsWith("mailto:devin@example.com?subject=Invoice%20INV-2025-0001&body=", mailto);

            // A client with no email address turns preparing the email into a bad request, and the
            // error text says why.
            var noEmail = await t.CreateSentInvoice((await t.CreateClient("Ann", email: null)).Id, 10m);
            Assert.Contains("no email address", await t.Error(Post, $"/api/documents/{noEmail.Id}/email", null, HttpStatusCode.BadRequest));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
            Directory.Delete(bin, recursive: true);
        }
    }

    [Fact]
    public async Task Outstanding_invoices_export_as_pdf()
    {
        await using var t = await TestServer.StartAsync();
        await t.Send(Post, "/api/demo/load");
        var outstanding = await t.Get<OutstandingReportDto>("/api/reports/outstanding");

        var response = await t.Send(HttpMethod.Get, "/api/reports/outstanding/export.pdf");
        // The download name carries the UTC date of the export.
        Assert.Equal($"outstanding-{DateTime.UtcNow:yyyyMMdd}.pdf", response.Content.Headers.ContentDisposition!.FileName);
        var text = await t.PdfText("/api/reports/outstanding/export.pdf");

        Assert.Contains("Your Business", text);
        Assert.Contains("OUTSTANDING INVOICES", text);
        Assert.All(outstanding.Rows, r => Assert.Contains($"{r.Number} {r.ClientName}", text));
        // The expected total has two decimals in the current culture and no currency symbol,
        // matching how the report prints it.
        Assert.Contains($"Total Outstanding {outstanding.TotalOutstanding.ToString("0.00", CultureInfo.CurrentCulture)}", text);
    }

    [Fact]
    public async Task Aging_counts_open_sent_invoices_by_bucket()
    {
        await using var t = await TestServer.StartAsync();
        await t.Send(Post, "/api/demo/load");

        var aging = await t.Get<List<AgingBucketDto>>("/api/reports/aging");

        // Over the demo data, three open sent invoices fall in the first bucket and one, worth
        // 880, in the third. The bucket totals must add up to the outstanding report's total.
        Assert.Equal([3, 0, 1, 0, 0], aging.Select(b => b.Count));
        Assert.Equal(880m, aging[2].Total);
        Assert.Equal((await t.Get<OutstandingReportDto>("/api/reports/outstanding")).TotalOutstanding, aging.Sum(b => b.Total));
    }

    [Fact]
    public void Report_html_escapes_free_text()
    {
        Assert.Equal("&lt;b&gt; &amp; &quot;q&quot; &#39;s", DocumentRenderer.Esc("<b> & \"q\" 's"));

        // The title and business name are escaped, but the body is inserted as given, so it is
        // expected to be HTML already. The date prints as day, short month and year.
        var html = DocumentRenderer.BuildReportHtml("A&B", "<p>x</p>", new BusinessProfile { BusinessName = "Lee <Ann> & \"Co\"" }, new DateTime(2025, 3, 4));

        Assert.Contains("Lee &lt;Ann&gt; &amp; &quot;Co&quot;", html);
        Assert.Contains("A&amp;B", html);
        Assert.Contains("<p>x</p>", html);
        Assert.Contains("04 Mar 2025", html);
    }
}
