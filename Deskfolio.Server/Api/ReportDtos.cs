/*
 * Immutable records carrying report results: outstanding totals with aging buckets and rows as of
 * a UTC instant, income for a date range grouped by month and by client, and rows describing
 * drafts.
 */
using Deskfolio.Server.Models;

namespace Deskfolio.Server.Api;

public record OutstandingReportDto(
    DateTime AsOfUtc,
    IReadOnlyList<AgingBucketDto> Buckets,
    decimal TotalOutstanding,
    int TotalCount,
    IReadOnlyList<OutstandingRowDto> Rows);

public record IncomeByMonthDto(int Year, int Month, int PaymentCount, decimal Total);
public record IncomeByClientDto(int ClientId, string ClientName, int PaymentCount, decimal Total);

public record IncomeReportDto(
    DateOnly From,
    DateOnly To,
    decimal Total,
    int PaymentCount,
    IReadOnlyList<IncomeByMonthDto> ByMonth,
    IReadOnlyList<IncomeByClientDto> ByClient);

/// <summary>
/// DueDate is nullable, so a draft row may carry no due date.
/// </summary>
public record DraftRowDto(
    DocumentType Type,
    string Number,
    string ClientName,
    DateTime IssueDate,
    DateTime? DueDate,
    int DaysOpen,
    DateTime CreatedAtUtc,
    decimal Total);
