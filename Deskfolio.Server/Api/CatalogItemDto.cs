/*
 * Carries the same fields as the catalog item command, plus an integer Id.
 */
namespace Deskfolio.Server.Api;

public record CatalogItemDto(int Id, string Description, decimal DefaultQuantity, decimal DefaultUnitRate);
