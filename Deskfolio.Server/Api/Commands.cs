/*
 * Records carrying the input for creating or editing a document and for recording a payment, with
 * line items nested as their own command records.
 */
using Deskfolio.Server.Models;

namespace Deskfolio.Server.Api;

public record CreateDocumentCommand(
    DocumentType Type,
    int ClientId,
    DateTime? IssueDate,
    DateTime? DueDate,
    string? Notes,
    string? Terms,
    DiscountKind DiscountKind,
    decimal DiscountValue,
    List<LineItemCommand> LineItems,
    string? PurchaseOrderNumber = null,
    string? Project = null);

/// <summary>
/// Matches the create record except that it has no Type, so an update carries no document type.
/// </summary>
public record UpdateDocumentCommand(
    int ClientId,
    DateTime? IssueDate,
    DateTime? DueDate,
    string? Notes,
    string? Terms,
    DiscountKind DiscountKind,
    decimal DiscountValue,
    List<LineItemCommand> LineItems,
    string? PurchaseOrderNumber = null,
    string? Project = null);

/// <summary>
/// Only Amount is non-nullable; date, method and notes may be null.
/// </summary>
public record AddPaymentCommand(decimal Amount, DateOnly? Date, string? Method, string? Notes);
