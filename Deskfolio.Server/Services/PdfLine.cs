namespace Deskfolio.Server.Services;

/// <summary>
/// One printable row of the PDF's service-rows block. Dates, codes and
/// figures arrive already formatted for display.
/// </summary>
internal sealed record PdfLine(
    string ServiceDate,
    string WorkOrder,
    string Description,
    string Quantity,
    string Rate,
    string Amount);
