using System.Text.Json.Serialization;
using Deskfolio.Server.Models;

namespace Deskfolio.Server.Api;

/// <summary>
/// DaysMax is nullable, so a bucket may have no upper bound; check for null before comparing a day
/// count against it.
/// </summary>
public record AgingBucketDto(string Label, int DaysMin, int? DaysMax, int Count, decimal Total);

/// <summary>
/// DueDate can be null while DaysOverdue is a plain int, so every row carries an overdue count.
/// </summary>
public record OutstandingRowDto(
    int InvoiceId,
    string Number,
    string ClientName,
    DateTime IssueDate,
    DateTime? DueDate,
    int DaysOverdue,
    string Bucket,
    decimal Total,
    decimal Paid,
    decimal Remaining);

public record OutstandingReportDto(
    DateTime AsOfUtc,
    IReadOnlyList<AgingBucketDto> Buckets,
    decimal TotalOutstanding,
    int TotalCount,
    IReadOnlyList<OutstandingRowDto> Rows);

public record IncomeByMonthDto(int Year, int Month, int PaymentCount, decimal Total);
public record IncomeByClientDto(int ClientId, string ClientName, int PaymentCount, decimal Total);

/// <summary>
/// From and To are DateOnly, unlike the DateTime fields elsewhere, so the range carries no time of
/// day.
/// </summary>
public record IncomeReportDto(
    DateOnly From,
    DateOnly To,
    decimal Total,
    int PaymentCount,
    IReadOnlyList<IncomeByMonthDto> ByMonth,
    IReadOnlyList<IncomeByClientDto> ByClient);

public record DraftRowDto(
    DocumentType Type,
    string Number,
    string ClientName,
    DateTime IssueDate,
    DateTime? DueDate,
    int DaysOpen,
    DateTime CreatedAtUtc,
    decimal Total);
