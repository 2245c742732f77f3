using System.Collections.Generic;

namespace ZalraRia.Wildroot;

public static class ReferenceTraits
{
    /// <summary>
    /// Mask bits. Farmland is 1|16|8 = 25.
    /// </summary>
    const int Meadows = 1, Swamp = 2, BlackForest = 8, Plains = 16, AshLands = 32;
    const int Mistlands = 512, Farmland = Meadows | Plains | BlackForest;

    static readonly Dictionary<string, int> biomes = new()
    {
        ["sapling_turnip"] = Mistlands | Farmland | Swamp, ["sapling_seedturnip"] = Mistlands | Farmland | Swamp,
        ["sapling_carrot"] = Farmland, ["sapling_seedcarrot"] = Farmland, ["sapling_onion"] = Farmland,
        ["sapling_seedonion"] = Farmland, ["sapling_oat"] = Farmland, ["sapling_poteitr"] = Farmland,
        ["sapling_Kale"] = Farmland, ["sapling_seedkale"] = Farmland, ["sapling_barley"] = Plains,
        ["sapling_flax"] = Plains, ["sapling_magecap"] = Mistlands, ["sapling_jotunpuffs"] = Mistlands,
    };
    /// <summary>
    /// These crops get the AshLands bit when ashlandsCrops is true. For example, carrot becomes
    /// 25|32 = 57.
    /// </summary>
    static readonly HashSet<string> ashlandsSet = new()
    {
        "sapling_turnip", "sapling_seedturnip", "sapling_carrot", "sapling_seedcarrot", "sapling_onion",
        "sapling_seedonion", "sapling_oat", "sapling_poteitr", "sapling_Kale", "sapling_seedkale",
    };
    // PlantEverything's authored trees: their fire/cold TraitModule booleans have no
    // PlantEasily equivalent, but a confident prefab-matched map lets Crucible compare
    // what this host will actually apply with the reference's traits.
    static readonly Dictionary<string, bool> heat = new() { ["Ashwood_Sapling"] = true };
    /// <summary>
    /// Empty, so Cold returns null for every prefab.
    /// </summary>
    static readonly Dictionary<string, bool> cold = new();

    public static IReadOnlyCollection<string> AshlandsCrops => ashlandsSet;

    /// Biome mask for a crop, including PlantEasily's Ashlands field-only rule when requested.
    public static int? Biome(string prefab, bool ashlandsCrops = true) =>
        prefab != null && biomes.TryGetValue(prefab, out int b) ? b | (ashlandsCrops && ashlandsSet.Contains(prefab) ? AshLands : 0) : null;
    /// <summary>
    /// Null means no reference value, which is distinct from an explicit false.
    /// </summary>
    public static bool? Heat(string prefab) => prefab != null && heat.TryGetValue(prefab, out bool b) ? b : null;
    public static bool? Cold(string prefab) => prefab != null && cold.TryGetValue(prefab, out bool b) ? b : null;
}
