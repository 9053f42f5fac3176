namespace Deskfolio.Server.Api;

using Deskfolio.Server.Models;

/// <summary>Full document (invoice or quote) with line items and payment summary. Money fields use <see cref="Document.CurrencyCode"/> / <see cref="Document.CurrencySymbol"/>.</summary>
public record DocumentDetailDto(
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
        string CurrencyCode,
        string CurrencySymbol,
        decimal Subtotal,
        decimal DiscountAmount,
        decimal TaxAmount,
        decimal Total,
        decimal PaidTotal,
        decimal BalanceDue,
        bool IsOverdue,
        bool IsPartiallyPaid,
        bool IsFullyPaid,
        DateTime UpdatedAtUtc,
        string? Notes,
        string? Terms,
        string? PurchaseOrderNumber,
        string? Project,
        DiscountKind DiscountKind,
        decimal DiscountValue,
        IReadOnlyList<LineItemDto> LineItems,
        IReadOnlyList<PaymentDto> Payments
);
