namespace Deskfolio.Server.Api;

/// <summary>Line item for create/update request bodies.</summary>
public record LineItemCommand(
        string Description,
        decimal Quantity,
        decimal UnitRate,
        decimal TaxRatePercent,
        DateOnly? ServiceDate = null,
        string? WorkOrder = null
);
