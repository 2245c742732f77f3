/*
 * Links one preset selector setting to its member settings and to the values each named preset
 * gives them. The constructor pairs member ids with the vanilla, default and relaxed arrays by
 * index. Values returns one preset's map, Matches checks each member through a read callback, and
 * OnLoad uses Matches to keep a saved preset or fall back to Custom.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Wildroot
{
    /// <summary>One choice among several whole-group bundles.</summary>
    /// <remarks>Exact complete groups it recognises, matching the reference.</remarks>
    public sealed class WildrootPresetGroup
    {
        /// <summary>
        /// Only Vanilla, CyriBexDefault and Relaxed have entries. Any other preset, such as Custom,
        /// gets an empty map.
        /// </summary>
        private readonly Dictionary<WildrootPreset, IReadOnlyDictionary<string, object>> choices;

        public string Selector { get; }

        public string[] Members { get; }

        public WildrootPresetGroup(
            string selector,
            string[] members,
            object[] vanilla,
            object[] defaults,
            object[] relaxed)
        {
            Selector = selector;
            Members = members;
            choices = new Dictionary<WildrootPreset, IReadOnlyDictionary<string, object>>
            {
                [WildrootPreset.Vanilla] = Values(vanilla),
                [WildrootPreset.CyriBexDefault] = Values(defaults),
                [WildrootPreset.Relaxed] = Values(relaxed),
            };
        }

        private IReadOnlyDictionary<string, object> Values(object[] values)
        {
            // Each value array must be at least as long as Members, because a shorter one throws
            // on index. Extra entries are ignored, and a repeated member id makes ToDictionary
            // throw.
            return Members.Select((id, index) => new KeyValuePair<string, object>(id, values[index]))
                .ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        }

        public IReadOnlyDictionary<string, object> Values(WildrootPreset preset)
        {
            return choices.TryGetValue(preset, out IReadOnlyDictionary<string, object> values)
                ? values
                : new Dictionary<string, object>();
        }

        public bool Matches(WildrootPreset preset, Func<string, object> read)
        {
            // Equals compares boxed values, so type matters: a boxed int 2 matches, but 2f does
            // not.
            return choices.TryGetValue(preset, out IReadOnlyDictionary<string, object> values)
               && values.All(pair => Equals(read(pair.Key), pair.Value));
        }

        /// <summary>A saved preset is ours only while its members still are.</summary>
        public WildrootPreset OnLoad(WildrootPreset saved, Func<string, object> read)
        {
            // Example: saved Relaxed with Grid.Rows read as 3 instead of 4 loads as Custom.
            return Matches(saved, read) ? saved : WildrootPreset.Custom;
        }
    }
}
