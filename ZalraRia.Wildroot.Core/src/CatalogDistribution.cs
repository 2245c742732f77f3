using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ZalraRia.Meadworks.Contracts;
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Wildroot;

/// <summary>
/// Host-driven catalog distribution as pure deterministic decisions over
/// the runtime's session role, with no session, file or game access:
/// this layer decides origins, which share travels, and how two installs
/// prove they sell the same plants.
/// </summary>
public static class CatalogDistribution
{
    /// <summary>
    /// Measured in UTF-16 chars, as string.Length counts them.
    /// </summary>
    public const int MaxSharedLength = 65536;

    /// <summary>
    /// A client sells the host's shared catalog whenever distribution is
    /// on; any other session keeps its own local file. Distribution off
    /// yields no extra origin.
    /// </summary>
    public static ExtraResourceOrigin Origin(SessionRole role, bool enabled)
    {
        if (!enabled) return ExtraResourceOrigin.None;
        return role == SessionRole.Client ? ExtraResourceOrigin.Server : ExtraResourceOrigin.LocalFile;
    }

    /// <summary>
    /// A host and a detached host both keep the shared value current.
    /// </summary>
    public static bool Publishes(SessionRole role) => role == SessionRole.Host || role == SessionRole.Detached;

    /// <summary>
    /// The exact text to publish, or null when it exceeds the transport
    /// limit; distribution is disabled for that value instead of
    /// truncated, yielding an explicit no-value state rather than
    /// silently wrong prices.
    /// </summary>
    public static string Shareable(string text)
    {
        // Null publishes as the empty text, never as the no-value state.
        if (text == null) text = "";
        return text.Length <= MaxSharedLength ? text : null;
    }

    /// <summary>
    /// Deterministic fingerprint of the catalog content: the effective
    /// values, not the serialized text, so two installs with differently
    /// formatted but equal catalogs still agree. Definitions are
    /// serialized culture-invariantly in a fixed field order and reduced
    /// to the first 16 lowercase hex digits of SHA-256 over the ordinally
    /// sorted lines; at 64 bits the collision risk is irrelevant for a
    /// comparison, not a signature.
    /// </summary>
    public static string Fingerprint(IEnumerable<PlantDefinition> definitions)
    {
        if (definitions == null) throw new ArgumentNullException(nameof(definitions));
        // Sorting makes definition order irrelevant. Duplicate definitions still count twice.
        var lines = definitions.Select(Line).OrderBy(l => l, StringComparer.Ordinal);
        using var sha = SHA256.Create();
        byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("\n", lines)));
        var value = new StringBuilder(16);
        // The first 8 hash bytes give the 16 hex digits.
        for (int i = 0; i < 8; i++) value.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
        return value.ToString();
    }

    /// <summary>
    /// Shared fingerprints compare on their transport form: Different is
    /// the only state worth surfacing, so an empty value in either
    /// position is never a mismatch.
    /// </summary>
    public static CatalogMatch Compare(string server, string local) =>
        string.IsNullOrEmpty(server) || string.IsNullOrEmpty(local) ? CatalogMatch.Unknown
        : string.Equals(server, local, StringComparison.Ordinal) ? CatalogMatch.Same : CatalogMatch.Different;

    /// <summary>
    /// Field order and separators are part of the fingerprint. Changing either, renaming a
    /// PlantKind, or reordering a definition's costs changes the result, and installs that differ
    /// will then disagree.
    /// </summary>
    private static string Line(PlantDefinition d)
    {
        // Round-trip formatting keeps equal doubles identical and distinct doubles distinct.
        static string N(double v) => v.ToString("R", CultureInfo.InvariantCulture);
        return string.Join("|", new[]
        {
            d.Id, d.Prefab, d.GrownPrefab, d.Kind.ToString(),
            string.Join(",", d.Costs.Select(c => c.ItemId + ":" + c.Amount.ToString(CultureInfo.InvariantCulture))),
            d.HarvestItem, d.Yield.ToString(CultureInfo.InvariantCulture),
            N(d.GrowMin), N(d.GrowMax), N(d.RespawnSeconds), N(d.Radius), N(d.ScaleMin), N(d.ScaleMax),
            d.Enabled ? "1" : "0", d.Free ? "1" : "0"
        });
    }
}
