/*
 * Exposes an entitlement tier, a per-feature check and a feature list; Free is the only tier
 * defined.
 */
namespace Deskfolio.Server.Services;

public interface IEntitlementService
{
    EntitlementTier GetTier();

    bool HasFeature(string feature);

    IReadOnlyList<string> Features { get; }
}

public enum EntitlementTier
{
    Free = 0
}
