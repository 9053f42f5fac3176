using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Deskfolio.Server.Services;

/// <summary>
/// v1 entitlement source. Reads an optional plain-JSON file from the data
/// directory that carries a tier plus a feature-flag list. There is no licence
/// server, no online validation and nothing to sign — the file is deliberately
/// trivial to fake/bypass. This plugs a placeholder behind a stable interface
/// so the real signed offline licence can replace it later without changing any
/// call sites.
///
/// File shape (all fields optional):
///   { "tier": "Pro", "features": ["*"] }
/// </summary>
public sealed class LocalFileEntitlementService : IEntitlementService
{
    /// <summary>
    /// Used when the file is absent or unreadable: Free tier with every feature enabled.
    /// </summary>
    private static readonly (EntitlementTier Tier, IReadOnlyList<string> Features) Default
        = (EntitlementTier.Free, new[] { "*" });

    private readonly AppPaths paths;
    private readonly ILogger<LocalFileEntitlementService> logger;

    public const string FileName = "license.json";

    public LocalFileEntitlementService(AppPaths paths, ILogger<LocalFileEntitlementService> logger)
    {
        this.paths = paths;
        this.logger = logger;
    }

    /// <summary>
    /// Each call re-reads the file, so edits apply without a restart, but GetTier and Features
    /// called back to back may see two different file states.
    /// </summary>
    public EntitlementTier GetTier() => Load().Tier;

    public IReadOnlyList<string> Features => Load().Features;

    public bool HasFeature(string feature)
    {
        var features = Load().Features;
        // A "*" anywhere in the list grants every feature. Both checks ignore case.
        return features.Contains("*", StringComparer.OrdinalIgnoreCase)
            || features.Contains(feature, StringComparer.OrdinalIgnoreCase);
    }

    private (EntitlementTier Tier, IReadOnlyList<string> Features) Load()
    {
        var path = Path.Combine(paths.DataDirectory, FileName);
        try
        {
            if (!File.Exists(path))
            {
                return Default;
            }

            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var root = doc.RootElement;

            // A missing or non-string tier stays Free silently. Only a string that names no tier
            // logs a warning.
            var tier = EntitlementTier.Free;
            if (root.TryGetProperty("tier", out var tierEl) && tierEl.ValueKind == JsonValueKind.String)
            {
                if (Enum.TryParse<EntitlementTier>(tierEl.GetString(), ignoreCase: true, out var parsed))
                {
                    tier = parsed;
                }
                else
                {
                    logger.LogWarning("license.json declares unknown tier '{Tier}'; falling back to {Fallback}.", tierEl.GetString(), EntitlementTier.Free);
                }
            }

            var features = new List<string>();
            if (root.TryGetProperty("features", out var featuresEl) && featuresEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var f in featuresEl.EnumerateArray())
                {
                    // Non-string and blank entries are dropped, so a list holding only blanks
                    // counts as empty and becomes "*".
                    if (f.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(f.GetString()))
                    {
                        features.Add(f.GetString()!);
                    }
                }
            }

            // An empty/absent features list means "everything" — the direction
            // chosen for v1. A future paid-only gate is an SKU-config change, not
            // a new code path, so we keep that door open by defaulting to "*".
            if (features.Count == 0)
            {
                features.Add("*");
            }

            return (tier, features);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            logger.LogWarning(ex, "license.json could not be read; falling back to Free + all features.");
            return Default;
        }
    }
}
