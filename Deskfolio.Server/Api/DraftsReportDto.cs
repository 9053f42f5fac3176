/*
 * Report payload holding a UTC as-of time, a count, a total amount and draft rows.
 */
namespace Deskfolio.Server.Api;

public record DraftsReportDto(
    DateTime AsOfUtc,
    int TotalCount,
    decimal TotalAmount,
    IReadOnlyList<DraftRowDto> Rows
);
