/*
 * Records for client and line-item data at the API boundary.
 */
namespace Deskfolio.Server.Api;

/// <summary>
/// Output shape for a client, including its Id and creation and update timestamps.
/// </summary>
public record ClientDto(
    int Id,
    string Name,
    string? CompanyName,
    string? Attention,
    string? AccountNumber,
    string? Email,
    string? BillingAddress,
    string? Notes,
    int PaymentTermsDays,
    decimal? TaxRatePercent,
    DateTime CreatedAtUtc,
    DateTime UpdatedAtUtc);

/// <summary>
/// Input shape with the same client fields as ClientDto, minus Id and the timestamps.
/// </summary>
public record ClientCommand(
    string Name,
    string? CompanyName,
    string? Attention,
    string? AccountNumber,
    string? Email,
    string? BillingAddress,
    string? Notes,
    int PaymentTermsDays,
    decimal? TaxRatePercent);

/// <summary>
/// LineTotal is carried as a supplied value; nothing here derives it from quantity, rate or tax.
/// </summary>
public record LineItemDto(
    int Id,
    string Description,
    decimal Quantity,
    decimal UnitRate,
    decimal TaxRatePercent,
    DateOnly? ServiceDate,
    string? WorkOrder,
    int SortOrder,
    decimal LineTotal);
