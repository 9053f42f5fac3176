/*
 * Positional record holding a description with a default quantity and unit rate.
 */
namespace Deskfolio.Server.Api;

public record CatalogItemCommand(string Description, decimal DefaultQuantity, decimal DefaultUnitRate);
