/*
 * Groups optional document type, status, client, filter, search and sort inputs as one value.
 */
using Deskfolio.Server.Models;

namespace Deskfolio.Server.Services;

/// <summary>
/// Every member is nullable, so each one may be left unset, and two queries are equal when all
/// seven values match.
/// </summary>
public sealed record DocumentQuery(
    DocumentType? Type,
    DocumentStatus? Status,
    int? ClientId,
    string? Filter,
    string? Search,
    string? Sort,
    string? Order
);
