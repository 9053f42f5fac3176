/*
 * Positional records that carry a payment entry and a summary of a document to and from the API.
 */
using Deskfolio.Server.Models;

namespace Deskfolio.Server.Api;

/// <summary>
/// Payment date is a DateOnly with no time part, while creation time is a full DateTime.
/// </summary>
public record PaymentDto(
    int Id,
    decimal Amount,
    DateOnly Date,
    string Method,
    string Notes,
    DateTime CreatedAtUtc);

/// <summary>
/// Nothing here derives BalanceDue or the paid/overdue flags from the totals, so the code that
/// builds this record must keep them consistent.
/// </summary>
public record DocumentSummaryDto(
    int Id,
    DocumentType Type,
    string Number,
    DocumentStatus Status,
    int ClientId,
    string ClientName,
    DateTime IssueDate,
    DateTime? DueDate,
    DateTime? SentDateUtc,
    int? SourceDocumentId,
    string? CurrencyCode,
    string? CurrencySymbol,
    decimal Subtotal,
    decimal DiscountAmount,
    decimal TaxAmount,
    decimal Total,
    decimal PaidTotal,
    decimal BalanceDue,
    bool IsOverdue,
    bool IsPartiallyPaid,
    bool IsFullyPaid,
    DateTime UpdatedAtUtc);
