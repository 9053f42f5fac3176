/*
 * Carries a tier name alongside a read-only list of feature names.
 */
namespace Deskfolio.Server.Api;

public record EntitlementsDto(string Tier, IReadOnlyList<string> Features);
