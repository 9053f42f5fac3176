/*
 * Turns raw document-list query values into a typed DocumentQuery. Type and status names are
 * matched case-insensitively, and an unrecognised name raises a bad-request DomainException. The
 * remaining fields are passed through unchanged.
 */
using Deskfolio.Server.Models;
using Deskfolio.Server.Services;

namespace Deskfolio.Server.Api;

public sealed class DocumentListQuery
{
    public string? Type { get; set; }
    public string? Status { get; set; }
    public int? ClientId { get; set; }
    public string? Filter { get; set; }
    public string? Search { get; set; }
    public string? Sort { get; set; }
    public string? Order { get; set; }
}

public static class DocumentQueryParser
{
    public static DocumentQuery Parse(DocumentListQuery raw)
    {
        // A missing or whitespace-only type leaves this null rather than raising an error.
        DocumentType? type = null;
        if (!string.IsNullOrWhiteSpace(raw.Type))
        {
            // TryParse also accepts numeric strings such as "7", so IsDefined rejects numbers that
            // match no declared member.
            if (!Enum.TryParse<DocumentType>(raw.Type, ignoreCase: true, out var parsed) || !Enum.IsDefined(parsed))
                throw DomainException.BadRequest($"Unknown document type '{raw.Type}'. Valid: Invoice, Estimate.");
            type = parsed;
        }

        DocumentStatus? status = null;
        if (!string.IsNullOrWhiteSpace(raw.Status))
        {
            // Runs the same numeric-string guard as for type.
            if (!Enum.TryParse<DocumentStatus>(raw.Status, ignoreCase: true, out var parsed) || !Enum.IsDefined(parsed))
                throw DomainException.BadRequest($"Unknown status '{raw.Status}'. Valid: Draft, Sent, Paid, Void, Accepted, Declined.");
            status = parsed;
        }

        // ClientId, Filter, Search, Sort and Order are not validated here.
        return new DocumentQuery(type, status, raw.ClientId, raw.Filter, raw.Search, raw.Sort, raw.Order);
    }
}
