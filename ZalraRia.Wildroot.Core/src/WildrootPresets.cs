/*
 * Declares the preset groups and WildrootPresetChanges, which batches setting changes into preset
 * writes. Observe records each group whose selector or member changed. A member change marks the
 * group Custom, while a selector change alone means applying the chosen preset. Flush empties the
 * batch first, then writes each group's preset values plus its selector, and collects every
 * failure into one AggregateException. CanWrite filters both steps, so a remote client only
 * touches groups whose selector scope is Local.
 */
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Cyribex.Crucible;
using System;

namespace ZalraRia.Wildroot
{
    public static class WildrootPresets
    {
        /// <summary>
        /// Value arrays follow member order, and their types must match what the settings read
        /// back, because Matches uses Equals. Level thresholds are ints and the others floats.
        /// Vanilla progression sets each threshold to 101, above the level cap of 100, so Reached
        /// never unlocks those perks.
        /// </summary>
        public static readonly WildrootPresetGroup[] Groups =
        {
            new WildrootPresetGroup(
                "Grid.SizePreset",
                new[] { "Grid.Rows", "Grid.Columns" },
                vanilla: new object[] { 1, 1 },
                defaults: new object[] { 2, 2 },
                relaxed: new object[] { 4, 4 }),
            new WildrootPresetGroup(
                "Grid.SpacingPreset",
                new[] { "Grid.ExtraCropSpacing", "Grid.ExtraSaplingSpacing" },
                vanilla: new object[] { 0f, 0f },
                defaults: new object[] { 0f, 0f },
                relaxed: new object[] { .5f, 1f }),
            new WildrootPresetGroup(
                "Planting.EffortPreset",
                new[]
                {
                    "Planting.UseStamina",
                    "Planting.UseDurability",
                    "Planting.PreventPartialPlanting",
                    "Planting.PreventInvalidPlanting",
                },
                vanilla: new object[] { true, true, false, true },
                defaults: new object[] { true, true, false, true },
                relaxed: new object[] { false, false, false, true }),
            new WildrootPresetGroup(
                "Farming.ProgressionPreset",
                new[]
                {
                    "Farming.Enabled",
                    "Farming.GrowthSpeedAt100",
                    "Farming.GrowSpaceReductionAt100",
                    "Farming.BonusYieldChanceAt100",
                    "Farming.SeedReturnChanceAt100",
                    "Farming.RainGrowthBonus",
                    "Farming.RowOfThreeLevel",
                    "Farming.RowOfFiveLevel",
                    "Farming.AutoReplantLevel",
                    "Farming.HeatToleranceLevel",
                    "Farming.ColdToleranceLevel",
                    "Farming.ExperienceMultiplier",
                    "Farming.TierScaling",
                    "Farming.TierReferenceValue",
                    "Farming.TierMaximumMultiplier",
                    "Farming.DiscoveryMultiplier",
                },
                vanilla: new object[] { false, 0f, 0f, 25f, 0f, 0f, 101, 101, 101, 101, 101, 1f, false, 30f, 1f, 1f },
                defaults: new object[] { true, 40f, 40f, 50f, 30f, 50f, 25, 50, 50, 75, 100, 1f, true, 30f, 3f, 3f },
                relaxed: new object[] { true, 60f, 60f, 75f, 50f, 75f, 10, 25, 25, 50, 75, 1.5f, true, 30f, 3f, 3f }),
            new WildrootPresetGroup(
                "Growth.Crops.OverridePreset",
                new[]
                {
                    "Growth.Crops.EnableCropOverrides",
                    "Growth.Crops.CropMinScale",
                    "Growth.Crops.CropMaxScale",
                    "Growth.Crops.CropGrowTimeMin",
                    "Growth.Crops.CropGrowTimeMax",
                    "Growth.Crops.CropGrowRadius",
                },
                vanilla: new object[] { false, .9f, 1.1f, 4000f, 5000f, .5f },
                defaults: new object[] { false, .9f, 1.1f, 4000f, 5000f, .5f },
                relaxed: new object[] { true, .9f, 1.1f, 2000f, 2500f, .5f }),
        };

        public static readonly string[] Retired =
        {
            "Planting.EnableDebugMessages",
            "Catalog.EnableDebugMessages",
            "Catalog.EnableLocalization",
            "Catalog.Language",
            "Farm.ToggleKey",
        };

        public static bool CanWrite(WildrootPresetGroup group, bool remoteClient)
        {
            // Under WildrootSettings.ScopeOf, only the two Grid selectors are Local. The effort
            // selector and the Farming and Growth selectors resolve to Server, so a remote client
            // writes only the Grid groups.
            return remoteClient == false || WildrootSettings.ScopeOf(group.Selector) == ConfigScope.Local;
        }
    }

    /// <summary>Names observed settings so exactly one preset rewrite/action runs.</summary>
    public sealed class WildrootPresetChanges
    {
        /// <summary>
        /// True means a member changed and the group becomes Custom. False means only the selector
        /// changed and its chosen preset is applied.
        /// </summary>
        private readonly Dictionary<WildrootPresetGroup, bool> pending = new Dictionary<WildrootPresetGroup, bool>();

        public void Observe(string id, bool remoteClient)
        {
            foreach (WildrootPresetGroup group in WildrootPresets.Groups)
            {
                if (WildrootPresets.CanWrite(group, remoteClient) == false)
                    continue;
                bool member = Array.IndexOf(group.Members, id) >= 0;
                if (id == group.Selector || member)
                {
                    // Once true, the flag stays true until Flush. Example: a member change then a
                    // selector change gives true, a selector change alone gives false, and a
                    // selector change then a member change gives true.
                    pending[group] = member || (pending.TryGetValue(group, out bool custom) && custom);
                }
            }
        }

        public void Clear()
        {
            pending.Clear();
        }

        /// <summary>Writes every accepted pending preset even when a later one throws.</summary>
        public void Flush(
            bool remoteClient,
            Func<string, object> read,
            Action<WildrootPresetGroup, IReadOnlyDictionary<string, object>> write)
        {
            // The batch is copied and cleared before any write. Observe calls made while writing
            // therefore start a new batch and do not change the one being iterated.
            var ordered = pending.ToArray();
            pending.Clear();
            var faults = new List<Exception>();
            foreach (var item in ordered)
            {
                WildrootPresetGroup group = item.Key;
                // This is checked again because remoteClient is passed fresh here and may differ
                // from Observe time.
                if (WildrootPresets.CanWrite(group, remoteClient) == false)
                    continue;
                try
                {
                    // For Custom, Values returns an empty map, so only the selector is written. If
                    // the selector read is not a WildrootPreset, the cast throws and that group's
                    // failure is collected.
                    var preset = item.Value ? WildrootPreset.Custom : (WildrootPreset)read(group.Selector);
                    // The selector is written in the same batch as the member values it produced.
                    var writes = new Dictionary<string, object>(group.Values(preset), StringComparer.Ordinal)
                    {
                        [group.Selector] = preset,
                    };
                    write(group, writes);
                }
                catch (Exception fault)
                {
                    // Failures are collected so that one failing group does not stop the remaining
                    // groups from being written.
                    faults.Add(fault);
                }
            }
            if (faults.Count > 0)
                throw new AggregateException("Wildroot preset updates failed.", faults);
        }
    }
}
