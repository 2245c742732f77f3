/*
 * Holds Wildroot's product constants and setting ids and decides which scope owns each setting.
 * ScopeOf checks in a fixed order: the Unrestricted id is Cheat, the LocalKeys are Local, the
 * ServerKeys are Server, then any server prefix makes an id Server, and everything else is Local.
 * UpgradeShortcut reports whether a saved key binding still equals an earlier default for that id.
 */
using System;
using System.Collections.Generic;
using ZalraRia.Cyribex.Crucible;
using System.Linq;

namespace ZalraRia.Wildroot
{
    /// <summary>The setting catalogue and its ownership scopes.</summary>
    public static class WildrootSettings
    {
        public const string ProductId = "com.cyribex.wildroot";

        public const string ProductName = "Wildroot";
        public const int SchemaVersion = 2;
        public const string Enabled = "General.Enabled";
        public const string Unrestricted = "Gardening.Unrestricted";
        public const bool UnrestrictedSafe = false;
        public const MischiefCategory UnrestrictedCategory = MischiefCategory.PlacementAndPreparation;
        public const string ExtraResourcesShared = "Catalog.ExtraResourcesShared";
        public const string ServerFingerprint = "Catalog.ServerFingerprint";

        public static IReadOnlyCollection<string> UnboundByDefault { get; } = new[] { "General.ToggleKey" };

        /// <summary>A saved reference default is the same preference in another install.</summary>
        public static IReadOnlyDictionary<string, string> EarlierShortcutDefaults { get; } =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["Grid.SnapKey"] = "F10",
                ["Harvest.ReplantToggleKey"] = "F6",
                ["Farm.ToggleKey"] = "F7",
            };

        public static IReadOnlyDictionary<string, string> Superseded { get; } =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["Authority.LockConfiguration"] =
                    "Wildroot is required on all peers, so Crucible always locks its server settings " +
                    "in multiplayer; the reference lock switch has no Wildroot equivalent.",
            };

        /// <summary>
        /// The saved text is trimmed, but the comparison is ordinal and case-sensitive. Example: "
        /// F10 " for Grid.SnapKey gives true, while "f10", a null value or an unlisted id gives
        /// false.
        /// </summary>
        public static bool UpgradeShortcut(string id, string saved)
        {
            return saved != null
               && EarlierShortcutDefaults.TryGetValue(id, out string previous)
               && string.Equals(saved.Trim(), previous, StringComparison.Ordinal);
        }

        /// <summary>
        /// Prefix matching is ordinal and case-sensitive. "Farming." covers every Farming id except
        /// the two in LocalKeys.
        /// </summary>
        private static readonly string[] ServerPrefixes =
        {
            "Catalog.Vanilla.",
            "Growth.",
            "Drops.",
            "Restrictions.",
            "Farming.",
            "SeedCrafting.",
        };

        /// <summary>Local browsing is the only client-owned exception in those groups.</summary>
        private static readonly HashSet<string> LocalKeys = new HashSet<string>(StringComparer.Ordinal)
        {
            "Farming.RowPlanting",
            "Farming.AutoReplant",
        };

        /// <summary>The reference policy split, one exact key per remaining setting.</summary>
        private static readonly HashSet<string> ServerKeys = new HashSet<string>(StringComparer.Ordinal)
        {
            "General.Enabled",
            "Planting.PreventPartialPlanting",
            "Planting.PreventInvalidPlanting",
            "Planting.UseStamina",
            "Planting.UseDurability",
            "Planting.EffortPreset",
            "Catalog.ShowPickableSpawners",
            "Catalog.EnableMiscFlora",
            "Catalog.EnableDebris",
            "Catalog.EnableExtraResources",
            "Catalog.SnappableVines",
            "Catalog.DisabledResourceNames",
            "Catalog.ExtraResourcesShared",
            "Catalog.ServerFingerprint",
        };

        public static ConfigScope ScopeOf(string id)
        {
            // Null, empty and whitespace-only ids throw instead of falling through to Local.
            if (string.IsNullOrWhiteSpace(id))
                throw new ArgumentException("Expected a setting id.", nameof(id));
            if (string.Equals(id, Unrestricted, StringComparison.Ordinal))
                return ConfigScope.Cheat;
            // LocalKeys are checked before the prefixes, so Farming.RowPlanting stays Local
            // despite its "Farming." prefix.
            if (LocalKeys.Contains(id))
                return ConfigScope.Local;
            if (ServerKeys.Contains(id))
                return ConfigScope.Server;

            foreach (string prefix in ServerPrefixes)
            {
                if (id.StartsWith(prefix, StringComparison.Ordinal))
                    return ConfigScope.Server;
            }
            // An id that matches nothing, such as Grid.Rows or General.ToggleKey, is Local.
            return ConfigScope.Local;
        }
    }
}
