/*
 * Maps the local /api HTTP routes onto minimal-API handlers and shapes what they return. Document,
 * report, numbering, PDF, email and demo handlers pass their inputs to injected services and wrap
 * the returned DTOs as JSON, Created or file results. Client, catalog, business-profile and two of
 * the export handlers query the EF Core context directly. Request bodies for totals, clients,
 * catalog items and the profile are checked here and rejected with DomainException.BadRequest
 * before any data is touched. CSV exports pair a fixed header array with per-row string arrays
 * built through CsvExporter, so each header's column order must match its record builder.
 */
using System.Globalization;
using Deskfolio.Server.Data;
using Deskfolio.Server.Models;
using Deskfolio.Server.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Deskfolio.Server.Api;

/// <summary>
/// Local HTTP API surface. Thin handlers — every rule lives in the services
/// (ADR-0009: one calculation path shared by preview and save).
/// </summary>
public static class ApiEndpoints
{
    /// <summary>
    /// Column titles for the documents register. ExportDocumentsCsv builds each row in exactly this
    /// order, so adding, removing or moving a title needs the same change in its record array, or
    /// cells shift under the wrong heading.
    /// </summary>
    private static readonly string[] DocumentExportHeader =
    [
        "Type", "Number", "Status", "Client", "IssueDate", "DueDate", "SentDate", "Currency",
        "Subtotal", "DiscountAmount", "TaxAmount", "Total", "PaidTotal", "BalanceDue",
        "Overdue", "PartiallyPaid"
    ];

    /// <summary>
    /// Nine titles, paired position by position with the record array in ExportPaymentsCsv.
    /// </summary>
    private static readonly string[] PaymentExportHeader =
    [
        "Id", "Date", "DocumentNumber", "DocumentType", "Client", "Amount", "Method", "Notes", "CreatedUtc"
    ];

    /// <summary>
    /// Twelve titles matched by position to ExportClientsCsv. The DefaultTaxRate column is filled
    /// from the client's TaxRatePercent.
    /// </summary>
    private static readonly string[] ClientExportHeader =
    [
        "Id", "Name", "Company", "Attention", "AccountNumber", "Email", "BillingAddress", "Notes",
        "PaymentTermsDays", "DefaultTaxRate", "CreatedUtc", "UpdatedUtc"
    ];

    /// <summary>
    /// Matches ExportOutstandingReportCsv column for column. DaysPastDue holds an empty cell when a
    /// report row has no value.
    /// </summary>
    private static readonly string[] OutstandingExportHeader =
    [
        "Number", "Client", "IssueDate", "DueDate", "DaysPastDue", "Bucket", "Total", "PaidTotal", "BalanceDue"
    ];

    /// <summary>
    /// Month cells are written as zero-padded year-month labels by ExportIncomeByMonthReportCsv;
    /// the by-client header below pairs with ExportIncomeByClientReportCsv.
    /// </summary>
    private static readonly string[] IncomeByMonthExportHeader = ["Month", "Payments", "Total"];
    private static readonly string[] IncomeByClientExportHeader = ["ClientId", "Client", "Payments", "Total"];

    /// <summary>
    /// Paired by position with the seven cells that ExportDraftsReportCsv builds for each draft
    /// row.
    /// </summary>
    private static readonly string[] DraftExportHeader =
    [
        "Type", "Number", "Client", "IssueDate", "DueDate", "DaysOpen", "Total"
    ];

    /// <summary>
    /// Call once during startup. Every path is relative to the /api group, so "/documents" is
    /// served at "/api/documents". Handler parameters bind by minimal-API rules: route values by
    /// name, [FromBody] from the JSON body, [AsParameters] and [FromQuery] from the query string,
    /// services from dependency injection, and CancellationToken from the request's abort token.
    /// </summary>
    public static void RegisterApi(this WebApplication app)
    {
        var api = app.MapGroup("/api");

        // Pure calculation — no document id until Create/Update.
        api.MapPost("/documents/calculate", CalculateTotals);

        // Workspace + Dashboard feed: list & detail reads.
        api.MapGet("/documents", ListDocuments);
        // The :int constraint means a non-numeric id never reaches a handler; routing treats such
        // a path as no match.
        api.MapGet("/documents/{id:int}", GetDocument);

        // Editor & Payment command path.
        api.MapPost("/documents", CreateDocument);
        api.MapPut("/documents/{id:int}", UpdateDocument);
        api.MapDelete("/documents/{id:int}", DeleteDocument);
        // Demo load and clear both delegate to DemoDataService and return its result object as
        // JSON.
        api.MapPost("/demo/load", LoadDemo);
        api.MapDelete("/demo", ClearDemo);
        // Takes no request input and reports only the current tier and feature list.
        api.MapGet("/entitlements", Entitlements);

        // Lifecycle commands.
        api.MapPost("/documents/{id:int}/sent", MarkSent);
        api.MapPost("/documents/{id:int}/paid", MarkPaid);
        api.MapPost("/documents/{id:int}/void", VoidDocument);
        // Duplicate answers 201 with a Location header built from the new copy's id, not from the
        // source id in the route.
        api.MapPost("/documents/{id:int}/duplicate", DuplicateDocument);

        // Estimate conversion: approve ⇒ new invoice; decline ⇒ closed.
        api.MapPost("/documents/{id:int}/accept", AcceptEstimate);
        // Accept answers 201 pointing at the id of the document the service returns; decline
        // answers 200 with the updated estimate.
        api.MapPost("/documents/{id:int}/decline", DeclineEstimate);

        // Payment Recorder.
        api.MapPost("/documents/{id:int}/payments", AddPayment);
        // Both payment routes answer with the parent document's detail, so the caller gets
        // refreshed totals after each change.
        api.MapDelete("/documents/{id:int}/payments/{paymentId:int}", DeletePayment);

        // PDF export: local file, no network; opening it is the user's call.
        api.MapGet("/documents/{id:int}/pdf", GetDocumentPdf);

        // Email Composer seam: local file/opener/copy path only.
        api.MapPost("/documents/{id:int}/email", PrepareEmail);
        // The literal extra segment keeps this route distinct from the plain /email route on the
        // same document.
        api.MapPost("/documents/{id:int}/email/open-mail-client", OpenMailClientDraft);

        // Data ownership export: local CSV downloads only, no network.
        api.MapGet("/export/documents.csv", ExportDocumentsCsv);
        api.MapGet("/export/payments.csv", ExportPaymentsCsv);
        api.MapGet("/export/clients.csv", ExportClientsCsv);

        // Reports catalog. Definitions live in ReportService; outputs stay local/offline.
        api.MapGet("/reports/outstanding", GetOutstandingReport);
        api.MapGet("/reports/income", GetIncomeReport);
        api.MapGet("/reports/drafts", GetDraftsReport);
        // The .csv routes are separate literal paths from their JSON siblings and call the same
        // ReportService methods again to build their rows.
        api.MapGet("/reports/outstanding.csv", ExportOutstandingReportCsv);
        api.MapGet("/reports/income-by-month.csv", ExportIncomeByMonthReportCsv);
        api.MapGet("/reports/income-by-client.csv", ExportIncomeByClientReportCsv);
        api.MapGet("/reports/drafts.csv", ExportDraftsReportCsv);

        // Numbering admin: audited void-gap reports only.
        api.MapGet("/numbering/gaps", DetectNumberingGaps);

        // Client directory: CRUD; PDF frozen bill-to survives mutation.
        api.MapGet("/clients", ListClients);
        api.MapGet("/clients/{id:int}", GetClient);
        api.MapPost("/clients", CreateClient);
        api.MapPut("/clients/{id:int}", UpdateClient);
        api.MapDelete("/clients/{id:int}", DeleteClient);

        // Catalog / product: reusable line descriptions, quick-add prefills only.
        api.MapGet("/catalog", ListCatalog);
        api.MapPost("/catalog", CreateCatalogItem);
        api.MapPut("/catalog/{id:int}", UpdateCatalogItem);
        api.MapDelete("/catalog/{id:int}", DeleteCatalogItem);

        // Business profile: singleton PDF letterhead; document freeze is the compliance anchor.
        api.MapGet("/profile", GetProfile);
        api.MapPut("/profile", UpsertProfile);
    }

    // ---- validation ------------------------------------------------------

    private static List<LineItemCommand> ValidateLineCommands(List<LineItemCommand>? commands)
    {
        // Checks items in the order given and stops at the first failure. A null or empty list is
        // valid and comes back as an empty list, so callers never need a null check.
        if (commands is null || commands.Count == 0)
        {
            return [];
        }

        foreach (var cmd in commands)
        {
            // Length is measured before trimming, so surrounding spaces count toward the
            // 500-character ceiling. Whitespace-only text counts as missing.
            if (string.IsNullOrWhiteSpace(cmd.Description) || cmd.Description.Length > 500)
            {
                throw DomainException.BadRequest("Every line item needs a description of 1–500 characters.");
            }

            // Only exactly zero is refused. Negative quantities pass these checks as long as their
            // magnitude stays within bounds.
            if (cmd.Quantity == 0m)
            {
                throw DomainException.BadRequest(
                    $"Zero-quantity lines are rejected (ADR-0001): '{cmd.Description.Trim()}'.");
            }

            // Compares absolute values, so -5 and 5 are bounded alike. The limit itself is
            // DocumentService.MaxMagnitude.
            if (Math.Abs(cmd.Quantity) > DocumentService.MaxMagnitude || Math.Abs(cmd.UnitRate) > DocumentService.MaxMagnitude)
            {
                throw DomainException.BadRequest("Quantity and unit rate must be within ±999999999.99.");
            }

            // Only the lower bound is enforced for a line's tax rate here, so 150 passes, unlike
            // the 0 to 100 range required for client defaults.
            if (cmd.TaxRatePercent < 0m)
            {
                throw DomainException.BadRequest(
                    $"Tax rate cannot be negative (line '{cmd.Description.Trim()}').");
            }
        }

        // Returns the same list instance it was given, not a copy.
        return commands;
    }

    /// <summary>
    /// Negativity is checked first for every kind, so None with -1 still fails. None with any other
    /// value collapses to (None, 0), and any leftover value is discarded before calculation.
    /// Percent is capped at 100 inclusive: 100 passes, 100.01 fails. Flat has no ceiling here. A
    /// kind outside the three named members, such as one cast from an unexpected integer, falls to
    /// the default arm and is rejected.
    /// </summary>
    private static (DiscountKind Kind, decimal Value) NormalizeDiscountCommand(DiscountKind kind, decimal value)
    {
        if (value < 0m)
        {
            throw DomainException.BadRequest("Discount value cannot be negative.");
        }

        return kind switch
        {
            DiscountKind.None => (DiscountKind.None, 0m),
            DiscountKind.Percent when value > 100m => throw DomainException.BadRequest(
                "Percent discount cannot exceed 100."),
            DiscountKind.Percent => (kind, value),
            DiscountKind.Flat => (kind, value),
            _ => throw DomainException.BadRequest($"Unknown discount kind '{kind}'."),
        };
    }

    // ---- calculate (stateless preview) -----------------------------------

    private static IResult CalculateTotals([FromBody] CalculateTotalsCommand command)
    {
        // Validation, normalization and calculation all run inside this try, so a failure from any
        // of them becomes a JSON error body here. The other handlers in this class have no
        // try/catch.
        try
        {
            var lines = ValidateLineCommands(command.LineItems);
            var (kind, value) = NormalizeDiscountCommand(command.DiscountKind, command.DiscountValue);

            // Only quantity, unit rate and tax rate reach the calculator. Descriptions matter only
            // for the validation messages above.
            var totals = TotalsCalculator.Calculate(
                lines.Select(l => new LineInput(l.Quantity, l.UnitRate, l.TaxRatePercent)).ToList(),
                kind,
                value);

            // Copies the calculator output into the wire DTO, with one TaxGroupDto per breakdown
            // group carrying rate, taxable amount and tax.
            var dto = new TotalsDto(
                totals.Subtotal,
                totals.DiscountAmount,
                totals.DiscountedTotal,
                totals.TaxAmount,
                totals.Total,
                totals.TaxBreakdown
                    .Select(g => new TaxGroupDto(g.TaxRatePercent, g.TaxableAmount, g.Tax))
                    .ToList());

            return Results.Json(dto);
        }
        catch (ArgumentException ex)
        {
            // An ArgumentException becomes a 400 with its message in the "error" field.
            return Results.Json(new { error = ex.Message }, statusCode: StatusCodes.Status400BadRequest);
        }
        catch (DomainException ex)
        {
            // DomainException carries its own status code, so the validation failures above
            // surface with whatever code BadRequest assigned.
            return Results.Json(new { error = ex.Message }, statusCode: ex.StatusCode);
        }
    }

    // ---- documents (list / detail) ---------------------------------------

    private static async Task<IResult> ListDocuments(
        [AsParameters] DocumentListQuery query,
        DocumentService service,
        CancellationToken ct)
    {
        // DocumentQueryParser turns the raw query-string values into the filter that QueryAsync
        // takes; ExportDocumentsCsv uses the same pair.
        var parsed = DocumentQueryParser.Parse(query);
        IReadOnlyList<DocumentSummaryDto> rows = await service.QueryAsync(parsed, ct);
        return Results.Json(rows);
    }

    private static async Task<IResult> GetDocument(int id, DocumentService service, CancellationToken ct)
    {
        DocumentDetailDto dto = await service.GetDetailAsync(id, ct);
        return Results.Json(dto);
    }

    private static async Task<IResult> CreateDocument(
        [FromBody] CreateDocumentCommand command,
        DocumentService service,
        CancellationToken ct)
    {
        DocumentDetailDto dto = await service.CreateAsync(command, ct);
        // The Location header uses the id from the returned DTO, which exists only after the
        // service has stored the document.
        return Results.Created($"/api/documents/{dto.Id}", dto);
    }

    private static async Task<IResult> UpdateDocument(
        int id,
        [FromBody] UpdateDocumentCommand command,
        DocumentService service,
        CancellationToken ct)
    {
        DocumentDetailDto dto = await service.UpdateAsync(id, command, ct);
        return Results.Json(dto);
    }

    private static async Task<IResult> DeleteDocument(int id, DocumentService service, CancellationToken ct)
    {
        await service.DeleteAsync(id, ct);
        // Success answers 204 with no body.
        return Results.NoContent();
    }

    private static async Task<IResult> LoadDemo(DemoDataService demo, CancellationToken ct)
    {
        DemoDataResult result = await demo.LoadAsync(ct);
        return Results.Json(result);
    }

    private static async Task<IResult> ClearDemo(DemoDataService demo, CancellationToken ct)
    {
        DemoDataResult result = await demo.ClearAsync(ct);
        return Results.Json(result);
    }

    private static IResult Entitlements(IEntitlementService entitlements)
    {
        // The tier is sent as the enum member's name string, not its numeric value.
        return Results.Json(new EntitlementsDto(
            entitlements.GetTier().ToString(),
            entitlements.Features));
    }

    // ---- lifecycle commands ----------------------------------------------

    private static async Task<IResult> MarkSent(int id, DocumentService service, CancellationToken ct)
    {
        DocumentDetailDto dto = await service.MarkSentAsync(id, ct);
        return Results.Json(dto);
    }

    private static async Task<IResult> MarkPaid(int id, DocumentService service, CancellationToken ct)
    {
        DocumentDetailDto dto = await service.MarkPaidAsync(id, ct);
        return Results.Json(dto);
    }

    private static async Task<IResult> VoidDocument(int id, DocumentService service, CancellationToken ct)
    {
        DocumentDetailDto dto = await service.VoidAsync(id, ct);
        return Results.Json(dto);
    }

    private static async Task<IResult> DuplicateDocument(int id, DocumentService service, CancellationToken ct)
    {
        DocumentDetailDto dto = await service.DuplicateAsync(id, ct);
        return Results.Created($"/api/documents/{dto.Id}", dto);
    }

    private static async Task<IResult> AcceptEstimate(int id, DocumentService service, CancellationToken ct)
    {
        DocumentDetailDto dto = await service.AcceptEstimateAsync(id, ct);
        return Results.Created($"/api/documents/{dto.Id}", dto);
    }

    private static async Task<IResult> DeclineEstimate(int id, DocumentService service, CancellationToken ct)
    {
        DocumentDetailDto dto = await service.DeclineEstimateAsync(id, ct);
        return Results.Json(dto);
    }

    private static async Task<IResult> AddPayment(
        int id,
        [FromBody] AddPaymentCommand command,
        DocumentService service,
        CancellationToken ct)
    {
        DocumentDetailDto dto = await service.AddPaymentAsync(id, command, ct);
        // Answers 201 with the updated document detail as the body. The body is the document
        // rather than the new payment, and no Location header is set.
        return Results.Json(dto, statusCode: StatusCodes.Status201Created);
    }

    private static async Task<IResult> DeletePayment(int id, int paymentId, DocumentService service, CancellationToken ct)
    {
        DocumentDetailDto dto = await service.DeletePaymentAsync(id, paymentId, ct);
        return Results.Json(dto);
    }

    // ---- PDF export ------------------------------------------------------

    /// <summary>
    /// Renders the frozen-snapshot invoice/estimate PDF (ADR-0008) and streams
    /// it as a file. No file is written to the workspace — the offline UI
    /// saves it via a native dialog. No network calls.
    /// </summary>
    private static async Task<IResult> GetDocumentPdf(
        int id,
        string? template,
        DocumentPdfService pdf,
        CancellationToken ct)
    {
        (byte[] bytes, string fileName) =
            await pdf.RenderAsync(id, template, ct);
        // The whole PDF is held in memory as a byte array and sent with the service-chosen name as
        // the download file name.
        return Results.File(bytes, "application/pdf", fileName);
    }

    // ---- Email Composer --------------------------------------------------

    private static async Task<IResult> PrepareEmail(
        int id,
        string? template,
        DocumentEmailService emailService,
        CancellationToken ct)
    {
        // template is an optional query value passed unchanged to the email service.
        EmailPrepareResult result = await emailService.PrepareAsync(id, template, ct);
        return Results.Json(result);
    }

    private static async Task<IResult> OpenMailClientDraft(
        int id,
        DocumentEmailService emailService,
        CancellationToken ct)
    {
        MailClientResult result = await emailService.OpenMailClientAsync(id, ct);
        return Results.Json(result);
    }

    // ---- Data ownership export -------------------------------------------

    /// <summary>Invoices/estimates register as CSV: one row per document, money rounded at source (ADR-0001).</summary>
    private static async Task<IResult> ExportDocumentsCsv(
        [FromQuery(Name = "type")] string? type,
        DocumentService service,
        CancellationToken ct)
    {
        // Same filter semantics as the workspace list, but every row (exports are not paginated).
        var query = DocumentQueryParser.Parse(new DocumentListQuery { Type = type });
        // Only the type filter is set, so every other list filter keeps its DocumentListQuery
        // default.
        IReadOnlyList<DocumentSummaryDto> rows = await service.QueryAsync(query, ct);

        // Each summary becomes 16 cells in DocumentExportHeader order. Money goes through
        // FmtMoney, dates through FmtDate, the sent timestamp through FmtUtcDateTime and flags
        // through FmtBool.
        IEnumerable<string[]> records = rows.Select(d => new[]
        {
            d.Type.ToString(),
            d.Number,
            d.Status.ToString(),
            d.ClientName,
            CsvExporter.FmtDate(d.IssueDate),
            CsvExporter.FmtDate(d.DueDate),
            CsvExporter.FmtUtcDateTime(d.SentDateUtc),
            d.CurrencyCode,
            CsvExporter.FmtMoney(d.Subtotal),
            CsvExporter.FmtMoney(d.DiscountAmount),
            CsvExporter.FmtMoney(d.TaxAmount),
            CsvExporter.FmtMoney(d.Total),
            CsvExporter.FmtMoney(d.PaidTotal),
            CsvExporter.FmtMoney(d.BalanceDue),
            CsvExporter.FmtBool(d.IsOverdue),
            CsvExporter.FmtBool(d.IsPartiallyPaid),
        });

        // The parsed type, not the raw string, picks the file-name subject: Invoice gives
        // "invoices", Estimate gives "estimates", and a missing or other type gives "documents".
        string subject = query.Type switch
        {
            DocumentType.Invoice => "invoices",
            DocumentType.Estimate => "estimates",
            _ => "documents",
        };

        // The content built from the header and rows is sent as text/csv under a name derived from
        // the subject.
        return Results.File(
            CsvExporter.Build(DocumentExportHeader, records),
            "text/csv",
            CsvExporter.FileName(subject));
    }

    /// <summary>Payment history as CSV: one row per recorded payment/refund, oldest first in a stable order.</summary>
    private static async Task<IResult> ExportPaymentsCsv(DeskfolioDbContext db, CancellationToken ct)
    {
        // The full ordered register (exports are not paginated) — oldest payment first,
        // ties broken by id so repeated exports are stable.
        var payments = await db.Payments
            .AsNoTracking()
            .Include(p => p.Document).ThenInclude(d => d!.Client)
            .OrderBy(p => p.Date)
            .ThenBy(p => p.Id)
            .ToListAsync(ct);

        // Navigation values come from the Include/ThenInclude above. A payment whose Document or
        // Client is null gets empty cells instead of an exception, and ids are formatted with the
        // invariant culture.
        IEnumerable<string[]> records = payments.Select(p => new[]
        {
            p.Id.ToString(CultureInfo.InvariantCulture),
            CsvExporter.FmtDate(p.Date),
            p.Document?.Number ?? string.Empty,
            p.Document?.Type.ToString() ?? string.Empty,
            p.Document?.Client?.Name ?? string.Empty,
            CsvExporter.FmtMoney(p.Amount),
            p.Method ?? string.Empty,
            p.Notes ?? string.Empty,
            CsvExporter.FmtUtcDateTime(p.CreatedAtUtc),
        });

        return Results.File(
            CsvExporter.Build(PaymentExportHeader, records),
            "text/csv",
            CsvExporter.FileName("payments"));
    }

    /// <summary>Customer directory as CSV.</summary>
    private static async Task<IResult> ExportClientsCsv(DeskfolioDbContext db, CancellationToken ct)
    {
        // A read-only query ordered by name. Nothing is saved, so change tracking is not needed.
        var clients = await db.Clients
            .AsNoTracking()
            .OrderBy(c => c.Name)
            .ToListAsync(ct);

        // Optional fields print as empty cells. Numbers use the invariant culture, so separators
        // do not follow the host locale, and the default tax rate reuses the money formatter.
        IEnumerable<string[]> records = clients.Select(c => new[]
        {
            c.Id.ToString(CultureInfo.InvariantCulture),
            c.Name,
            c.CompanyName ?? string.Empty,
            c.Attention ?? string.Empty,
            c.AccountNumber ?? string.Empty,
            c.Email ?? string.Empty,
            c.BillingAddress ?? string.Empty,
            c.Notes ?? string.Empty,
            c.PaymentTermsDays.ToString(CultureInfo.InvariantCulture),
            CsvExporter.FmtMoney(c.TaxRatePercent),
            CsvExporter.FmtUtcDateTime(c.CreatedAtUtc),
            CsvExporter.FmtUtcDateTime(c.UpdatedAtUtc),
        });

        return Results.File(
            CsvExporter.Build(ClientExportHeader, records),
            "text/csv",
            CsvExporter.FileName("clients"));
    }

    // ---- Reports catalog -------------------------------------------------

    private static async Task<IResult> GetOutstandingReport(ReportService reports, CancellationToken ct)
    {
        // The JSON form of the outstanding report, built by the same service call as
        // ExportOutstandingReportCsv.
        OutstandingReportDto report = await reports.GetOutstandingAsync(ct);
        return Results.Json(report);
    }

    private static async Task<IResult> GetIncomeReport(
        [FromQuery(Name = "from")] string? from,
        [FromQuery(Name = "to")] string? to,
        ReportService reports,
        CancellationToken ct)
    {
        // A malformed from or to throws DomainException before the service is called. Missing
        // values default to the current UTC calendar year.
        var window = ParseIncomeRange(from, to);
        IncomeReportDto report = await reports.GetIncomeAsync(window.From, window.To, ct);
        return Results.Json(report);
    }

    private static async Task<IResult> GetDraftsReport(ReportService reports, CancellationToken ct)
    {
        DraftsReportDto report = await reports.GetDraftsAsync(ct);
        return Results.Json(report);
    }

    private static async Task<IResult> ExportOutstandingReportCsv(ReportService reports, CancellationToken ct)
    {
        OutstandingReportDto report = await reports.GetOutstandingAsync(ct);

        // DaysPastDue is nullable, and null prints as an empty cell rather than 0.
        IEnumerable<string[]> records = report.Rows.Select(r => new[]
        {
            r.Number,
            r.ClientName,
            CsvExporter.FmtDate(r.IssueDate),
            CsvExporter.FmtDate(r.DueDate),
            r.DaysPastDue?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            r.Bucket,
            CsvExporter.FmtMoney(r.Total),
            CsvExporter.FmtMoney(r.PaidTotal),
            CsvExporter.FmtMoney(r.BalanceDue),
        });

        return Results.File(
            CsvExporter.Build(OutstandingExportHeader, records),
            "text/csv",
            CsvExporter.FileName("outstanding"));
    }

    private static async Task<IResult> ExportIncomeByMonthReportCsv(
        [FromQuery(Name = "from")] string? from,
        [FromQuery(Name = "to")] string? to,
        ReportService reports,
        CancellationToken ct)
    {
        var window = ParseIncomeRange(from, to);
        IncomeReportDto report = await reports.GetIncomeAsync(window.From, window.To, ct);

        // The year is padded to four digits and the month to two, so month 3 prints as 03 and the
        // labels sort as text in calendar order.
        IEnumerable<string[]> records = report.ByMonth.Select(m => new[]
        {
            $"{m.Year:D4}-{m.Month:D2}",
            m.PaymentCount.ToString(CultureInfo.InvariantCulture),
            CsvExporter.FmtMoney(m.Total),
        });

        return Results.File(
            CsvExporter.Build(IncomeByMonthExportHeader, records),
            "text/csv",
            CsvExporter.FileName("income-by-month"));
    }

    private static async Task<IResult> ExportIncomeByClientReportCsv(
        [FromQuery(Name = "from")] string? from,
        [FromQuery(Name = "to")] string? to,
        ReportService reports,
        CancellationToken ct)
    {
        // Uses the same window parsing as the JSON income report, so the CSV and the JSON for the
        // same from and to cover the same period.
        var window = ParseIncomeRange(from, to);
        IncomeReportDto report = await reports.GetIncomeAsync(window.From, window.To, ct);

        IEnumerable<string[]> records = report.ByClient.Select(c => new[]
        {
            c.ClientId.ToString(CultureInfo.InvariantCulture),
            c.ClientName,
            c.PaymentCount.ToString(CultureInfo.InvariantCulture),
            CsvExporter.FmtMoney(c.Total),
        });

        return Results.File(
            CsvExporter.Build(IncomeByClientExportHeader, records),
            "text/csv",
            CsvExporter.FileName("income-by-client"));
    }

    private static async Task<IResult> ExportDraftsReportCsv(ReportService reports, CancellationToken ct)
    {
        DraftsReportDto report = await reports.GetDraftsAsync(ct);

        IEnumerable<string[]> records = report.Rows.Select(r => new[]
        {
            r.Type.ToString(),
            r.Number,
            r.ClientName,
            CsvExporter.FmtDate(r.IssueDate),
            CsvExporter.FmtDate(r.DueDate),
            r.DaysOpen.ToString(CultureInfo.InvariantCulture),
            CsvExporter.FmtMoney(r.Total),
        });

        return Results.File(
            CsvExporter.Build(DraftExportHeader, records),
            "text/csv",
            CsvExporter.FileName("drafts"));
    }

    /// <summary>
    /// Void-induced gaps on the periodic YY-#### invoice sequence. Saved drafts and deleted recent drafts
    /// intentionally leave no trace (ADR-0007), so only void-induced gaps are reportable.
    /// </summary>
    private static async Task<IResult> DetectNumberingGaps(NumberingService numbering, CancellationToken ct)
    {
        // Returns the service's gap labels as a JSON array of strings.
        IReadOnlyList<string> gaps = await numbering.DetectGapsAsync(ct);
        return Results.Json(gaps);
    }

    // ---- clients ---------------------------------------------------------

    private static async Task<IResult> ListClients(DeskfolioDbContext db, CancellationToken ct)
    {
        // Ordered by name, with each row mapped through ClientProjection, so list entries have the
        // same shape as the single-client reply.
        List<ClientDto> clients = await db.Clients
            .AsNoTracking()
            .OrderBy(c => c.Name)
            .Select(c => ClientProjection(c))
            .ToListAsync(ct);

        return Results.Json(clients);
    }

    private static async Task<IResult> GetClient(int id, DeskfolioDbContext db, CancellationToken ct)
    {
        // An untracked read. A missing id gives 404 with an "error" field, the same body shape
        // used by the other not-found replies here.
        Client? client = await db.Clients.AsNoTracking().FirstOrDefaultAsync(c => c.Id == id, ct);
        return client is null
            ? Results.Json(new { error = $"Client {id} not found." }, statusCode: StatusCodes.Status404NotFound)
            : Results.Json(ClientProjection(client));
    }

    private static async Task<IResult> CreateClient(
        [FromBody] ClientCommand command,
        DeskfolioDbContext db,
        CancellationToken ct)
    {
        // Validation runs before the entity is built, so an invalid body never reaches the
        // database.
        ValidateClientCommand(command);

        // The name is trimmed and each optional text field goes through TrimOrNull, so blank input
        // is stored as null rather than as empty or whitespace text.
        var client = new Client
        {
            Name = command.Name.Trim(),
            CompanyName = TrimOrNull(command.CompanyName),
            Attention = TrimOrNull(command.Attention),
            AccountNumber = TrimOrNull(command.AccountNumber),
            Email = TrimOrNull(command.Email),
            BillingAddress = TrimOrNull(command.BillingAddress),
            Notes = TrimOrNull(command.Notes),
            PaymentTermsDays = command.PaymentTermsDays,
            TaxRatePercent = command.TaxRatePercent,
            CreatedAtUtc = DateTime.UtcNow,
            UpdatedAtUtc = DateTime.UtcNow,
        };

        db.Clients.Add(client);
        await db.SaveChangesAsync(ct);

        // client.Id is read after SaveChangesAsync, once the database has assigned it.
        return Results.Created($"/api/clients/{client.Id}", ClientProjection(client));
    }

    private static async Task<IResult> UpdateClient(
        int id,
        [FromBody] ClientCommand command,
        DeskfolioDbContext db,
        CancellationToken ct)
    {
        // Validation runs before the lookup, so a bad body sent for an unknown id answers 400, not
        // 404.
        ValidateClientCommand(command);
        // A tracked query without AsNoTracking, so the assignments below are written by
        // SaveChangesAsync.
        Client? client = await db.Clients.FirstOrDefaultAsync(c => c.Id == id, ct);
        if (client is null)
        {
            return Results.Json(new { error = $"Client {id} not found." }, statusCode: StatusCodes.Status404NotFound);
        }

        // A whole-record replacement: every editable field is overwritten, so an omitted optional
        // field clears the stored value. CreatedAtUtc is left as it was.
        client.Name = command.Name.Trim();
        client.CompanyName = TrimOrNull(command.CompanyName);
        client.Attention = TrimOrNull(command.Attention);
        client.AccountNumber = TrimOrNull(command.AccountNumber);
        client.Email = TrimOrNull(command.Email);
        client.BillingAddress = TrimOrNull(command.BillingAddress);
        client.Notes = TrimOrNull(command.Notes);
        client.PaymentTermsDays = command.PaymentTermsDays;
        client.TaxRatePercent = command.TaxRatePercent;
        client.UpdatedAtUtc = DateTime.UtcNow;

        await db.SaveChangesAsync(ct);
        return Results.Json(ClientProjection(client));
    }

    private static async Task<IResult> DeleteClient(int id, DeskfolioDbContext db, CancellationToken ct)
    {
        Client? client = await db.Clients.FirstOrDefaultAsync(c => c.Id == id, ct);
        if (client is null)
        {
            return Results.Json(new { error = $"Client {id} not found." }, statusCode: StatusCodes.Status404NotFound);
        }

        // Counts every document with this ClientId, whatever its status. Any count above zero
        // answers 409 and leaves the client in place.
        int docCount = await db.Documents.CountAsync(d => d.ClientId == id, ct);
        if (docCount > 0)
        {
            return Results.Json(
                new
                {
                    error = $"Cannot delete this client — {docCount} document(s) reference it. " +
                            "Void those documents first; customer records must not orphan financial history.",
                },
                statusCode: StatusCodes.Status409Conflict);
        }

        db.Clients.Remove(client);
        await db.SaveChangesAsync(ct);
        return Results.NoContent();
    }

    // ---- catalog ---------------------------------------------------------

    private static async Task<IResult> ListCatalog(DeskfolioDbContext db, CancellationToken ct)
    {
        // Ordered by description and projected straight to CatalogItemDto inside the query.
        List<CatalogItemDto> items = await db.CatalogItems
            .AsNoTracking()
            .OrderBy(c => c.Description)
            .Select(c => new CatalogItemDto(c.Id, c.Description, c.DefaultQuantity, c.DefaultUnitRate))
            .ToListAsync(ct);

        return Results.Json(items);
    }

    private static async Task<IResult> CreateCatalogItem(
        [FromBody] CatalogItemCommand command,
        DeskfolioDbContext db,
        CancellationToken ct)
    {
        // Only the description and a nonzero default quantity are checked; the default unit rate
        // is accepted as sent.
        ValidateCatalogCommand(command);

        var item = new CatalogItem
        {
            Description = command.Description.Trim(),
            DefaultQuantity = command.DefaultQuantity,
            DefaultUnitRate = command.DefaultUnitRate,
            CreatedAtUtc = DateTime.UtcNow,
            UpdatedAtUtc = DateTime.UtcNow,
        };

        db.CatalogItems.Add(item);
        await db.SaveChangesAsync(ct);

        // Answers 201 with the created item but sets no Location header.
        return Results.Json(
            new CatalogItemDto(item.Id, item.Description, item.DefaultQuantity, item.DefaultUnitRate),
            statusCode: StatusCodes.Status201Created);
    }

    private static async Task<IResult> UpdateCatalogItem(
        int id,
        [FromBody] CatalogItemCommand command,
        DeskfolioDbContext db,
        CancellationToken ct)
    {
        // Same validate-then-lookup order as clients: an invalid body answers 400 even when the id
        // does not exist.
        ValidateCatalogCommand(command);
        CatalogItem? item = await db.CatalogItems.FirstOrDefaultAsync(c => c.Id == id, ct);
        if (item is null)
        {
            return Results.Json(new { error = $"Catalog item {id} not found." }, statusCode: StatusCodes.Status404NotFound);
        }

        item.Description = command.Description.Trim();
        item.DefaultQuantity = command.DefaultQuantity;
        item.DefaultUnitRate = command.DefaultUnitRate;
        item.UpdatedAtUtc = DateTime.UtcNow;

        await db.SaveChangesAsync(ct);
        return Results.Json(new CatalogItemDto(item.Id, item.Description, item.DefaultQuantity, item.DefaultUnitRate));
    }

    private static async Task<IResult> DeleteCatalogItem(int id, DeskfolioDbContext db, CancellationToken ct)
    {
        // Unlike DeleteClient, no reference count is checked before removal.
        CatalogItem? item = await db.CatalogItems.FirstOrDefaultAsync(c => c.Id == id, ct);
        if (item is null)
        {
            return Results.Json(new { error = $"Catalog item {id} not found." }, statusCode: StatusCodes.Status404NotFound);
        }

        db.CatalogItems.Remove(item);
        await db.SaveChangesAsync(ct);
        return Results.NoContent();
    }

    // ---- business profile ------------------------------------------------

    private static async Task<IResult> GetProfile(DeskfolioDbContext db, CancellationToken ct)
    {
        // Treats the row with the lowest Id as the single business profile; any other rows are not
        // read.
        BusinessProfile? profile = await db.BusinessProfiles.AsNoTracking().OrderBy(p => p.Id).FirstOrDefaultAsync(ct);
        // When no profile is saved, returns an unsaved placeholder with Id 0, an empty name, USD
        // and "$", and an UpdatedAtUtc of DateTime.MinValue.
        return profile is null
            ? Results.Json(new BusinessProfileDto(0, string.Empty, null, null, null, null, null, null, "USD", "$", DateTime.MinValue))
            : Results.Json(ProfileProjection(profile));
    }

    private static async Task<IResult> UpsertProfile(
        [FromBody] BusinessProfileCommand command,
        DeskfolioDbContext db,
        CancellationToken ct)
    {
        ValidateProfileCommand(command);
        // A tracked lookup of the same lowest-Id row that GetProfile reads, so an update edits
        // that row.
        BusinessProfile? profile = await db.BusinessProfiles.OrderBy(p => p.Id).FirstOrDefaultAsync(ct);
        if (profile is null)
        {
            // When no row exists yet, a new entity is added and filled by the assignments below,
            // so one call serves as insert or update.
            profile = new BusinessProfile { Id = 0 };
            db.BusinessProfiles.Add(profile);
        }

        profile.BusinessName = command.BusinessName.Trim();
        profile.LogoPath = TrimOrNull(command.LogoPath);
        profile.ContactEmail = TrimOrNull(command.ContactEmail);
        profile.ContactPhone = TrimOrNull(command.ContactPhone);
        profile.Address = TrimOrNull(command.Address);
        profile.BankDetails = TrimOrNull(command.BankDetails);
        profile.TaxId = TrimOrNull(command.TaxId);
        // The code is stored trimmed and upper-cased, so " usd " becomes "USD". The symbol is only
        // trimmed.
        profile.CurrencyCode = command.CurrencyCode.Trim().ToUpperInvariant();
        profile.CurrencySymbol = command.CurrencySymbol.Trim();
        profile.UpdatedAtUtc = DateTime.UtcNow;

        await db.SaveChangesAsync(ct);
        return Results.Json(ProfileProjection(profile));
    }

    private static void ValidateClientCommand(ClientCommand command)
    {
        // The name limit applies to the trimmed length. The optional length checks below use the
        // raw length, whitespace included.
        if (string.IsNullOrWhiteSpace(command.Name) || command.Name.Trim().Length > 200)
        {
            throw DomainException.BadRequest("Client name is required (1–200 characters).");
        }

        // Email, billing address and notes have no length limit in this method.
        if (command.CompanyName is { Length: > 200 })
        {
            throw DomainException.BadRequest("Company name must be 200 characters or fewer.");
        }

        if (command.Attention is { Length: > 200 })
        {
            throw DomainException.BadRequest("Attention line must be 200 characters or fewer.");
        }

        if (command.AccountNumber is { Length: > 100 })
        {
            throw DomainException.BadRequest("Account number must be 100 characters or fewer.");
        }

        // Inclusive range: 0 and 3650 both pass.
        if (command.PaymentTermsDays < 0 || command.PaymentTermsDays > 3650)
        {
            throw DomainException.BadRequest("Payment terms must be between 0 and 3650 days.");
        }

        // Inclusive on both ends: 0 and 100 pass, while -0.01 and 100.01 fail.
        if (command.TaxRatePercent is < 0m or > 100m)
        {
            throw DomainException.BadRequest("Default tax rate must be between 0 and 100 percent.");
        }
    }

    private static void ValidateCatalogCommand(CatalogItemCommand command)
    {
        // The limit applies to the trimmed length here, unlike line-item descriptions, which are
        // measured before trimming.
        if (string.IsNullOrWhiteSpace(command.Description) || command.Description.Trim().Length > 500)
        {
            throw DomainException.BadRequest("Catalog item description is required (1–500 characters).");
        }

        // Mirrors the line-item rule: negative defaults pass and only zero is refused.
        if (command.DefaultQuantity == 0m)
        {
            throw DomainException.BadRequest("Default quantity cannot be zero.");
        }
    }

    private static void ValidateProfileCommand(BusinessProfileCommand command)
    {
        // The business name must be 1 to 200 characters after trimming.
        if (string.IsNullOrWhiteSpace(command.BusinessName) || command.BusinessName.Trim().Length > 200)
        {
            throw DomainException.BadRequest("Business name is required (1–200 characters).");
        }

        // Any trimmed code of one to three characters passes. Letters and ISO membership are not
        // checked, so "US" is accepted.
        if (string.IsNullOrWhiteSpace(command.CurrencyCode) || command.CurrencyCode.Trim().Length is 0 or > 3)
        {
            throw DomainException.BadRequest("Currency code is required (ISO 4217, e.g. USD).");
        }

        // The symbol must be 1 to 8 characters after trimming.
        if (string.IsNullOrWhiteSpace(command.CurrencySymbol) || command.CurrencySymbol.Trim().Length > 8)
        {
            throw DomainException.BadRequest("Currency symbol is required (1–8 characters).");
        }
    }

    /// <summary>
    /// Maps the entity to the DTO field for field. The list, get, create and update replies all use
    /// it, so every client response has the same shape.
    /// </summary>
    private static ClientDto ClientProjection(Client c) => new(
        c.Id,
        c.Name,
        c.CompanyName,
        c.Attention,
        c.AccountNumber,
        c.Email,
        c.BillingAddress,
        c.Notes,
        c.PaymentTermsDays,
        c.TaxRatePercent,
        c.CreatedAtUtc,
        c.UpdatedAtUtc);

    /// <summary>
    /// Field-for-field mapping shared by GetProfile and UpsertProfile.
    /// </summary>
    private static BusinessProfileDto ProfileProjection(BusinessProfile p) => new(
        p.Id,
        p.BusinessName,
        p.LogoPath,
        p.ContactEmail,
        p.ContactPhone,
        p.Address,
        p.BankDetails,
        p.TaxId,
        p.CurrencyCode,
        p.CurrencySymbol,
        p.UpdatedAtUtc);

    private static string? TrimOrNull(string? value)
    {
        // Null, empty and whitespace-only input all become null, so "  " yields null while " Acme
        // " yields "Acme".
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        return value.Trim();
    }

    /// <summary>
    /// Defaults both dates to the current UTC calendar year; supplied dates must be ISO yyyy-MM-dd.
    /// </summary>
    private static (DateOnly From, DateOnly To) ParseIncomeRange(string? from, string? to)
    {
        // The default year comes from the UTC date, so near midnight it can differ from the host's
        // local year.
        DateTime now = DateTime.UtcNow.Date;
        var defaultStart = new DateOnly(now.Year, 1, 1);
        var defaultEnd = new DateOnly(now.Year, 12, 31);

        DateOnly? parsedFrom = ParseIsoDate(from, nameof(from));
        DateOnly? parsedTo = ParseIsoDate(to, nameof(to));

        // Each bound defaults on its own: supplying only from keeps the end at the last day of the
        // current UTC year.
        return (parsedFrom ?? defaultStart, parsedTo ?? defaultEnd);
    }

    private static DateOnly? ParseIsoDate(string? value, string parameterName)
    {
        // Blank means not supplied, and the caller's default then applies.
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Parses the trimmed value against the exact pattern with the invariant culture, so an
        // unpadded month or a trailing time fails. The error message echoes the raw value and the
        // parameter name.
        if (!DateOnly.TryParseExact(
                value.Trim(),
                "yyyy-MM-dd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out DateOnly date))
        {
            throw DomainException.BadRequest($"Invalid '{parameterName}' date '{value}'. Use ISO format yyyy-MM-dd.");
        }

        return date;
    }
}
