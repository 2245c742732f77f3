using System;
using System.Collections.Generic;

namespace ZalraRia.Wildroot
{
    /// <summary>
    /// The pure ports of the reference's crop-perk math. Level is the character’s
    /// progress in the relevant field skill, not the decorative tier count.
    /// </summary>
    public sealed class FarmingRules
    {
        public const string EnabledId = "Farming.Enabled";
        public const string RowPlantingId = "Farming.RowPlanting";
        public const string AutoReplantId = "Farming.AutoReplant";

        public bool Enabled { get; set; } = true;

        public float GrowthSpeedAt100 { get; set; } = 40f;

        public float GrowSpaceReductionAt100 { get; set; } = 40f;

        public float BonusYieldChanceAt100 { get; set; } = 50f;

        public float SeedReturnChanceAt100 { get; set; } = 30f;

        public float RainGrowthBonus { get; set; } = 50f;

        public int RowOfThreeLevel { get; set; } = 25;

        public int RowOfFiveLevel { get; set; } = 50;

        public int AutoReplantLevel { get; set; } = 50;

        public int HeatToleranceLevel { get; set; } = 75;

        public int ColdToleranceLevel { get; set; } = 100;

        public float ExperienceMultiplier { get; set; } = 1f;

        public bool TierScaling { get; set; } = true;

        public float TierReferenceValue { get; set; } = 30f;

        public float TierMaximumMultiplier { get; set; } = 3f;

        public float DiscoveryMultiplier { get; set; } = 3f;

        public bool RowPlanting { get; set; } = true;

        public bool AutoReplant { get; set; } = true;
    }

    public static class FarmingPerks
    {
        public const float MaxLevel = 100f;

        public const float MaxSpaceReduction = .8f;

        public const double RainInterval = 60d;

        public const double RainMaxCredit = 90d;

        /// <summary>A fresh crop builds no rain credit (the shell rejects, the port too).</summary>
        public const double RainMinAge = 10d;

        /// <summary>The native meadow and mountain bits of <c>Planter.m_growPlantBiomes</c>.</summary>
        public const int Meadows = 1 << 0;

        public const int Mountain = 1 << 2;
        public const int AshLands = 1 << 5;
        public const int DeepNorth = 1 << 6;
        /// <summary>The native cold-bonus chance (0.25) grounds the yield scale.</summary>
        public const float NativeBonusChance = .25f;

        /// <summary>The 0..1 share of a perk’s 100-level effect a character currently has.</summary>
        public static float Factor(float level)
        {
            // Level 50 gives 0.5. Negative levels give 0 and levels above 100 give 1.
            return Clamp01(level / MaxLevel);
        }

        public static float Share(float percentAt100, float level)
        {
            // A negative setting counts as 0. For example, 40 at level 50 gives 0.2.
            return Math.Max(0f, percentAt100) / MaxLevel * Factor(level);
        }

        /// <summary>
        /// Whether a perk with its own inclusive unlock threshold is fully active, so the display
        /// calls it unlocked rather than showing zero % progress. The share and the effect stay
        /// linear in level. A requirement above the level cap can never be earned, so never reads
        /// as unlocked.
        /// </summary>
        public static bool Reached(int perkLevel, float level)
        {
            // A threshold above 100 is never reached, whatever the level.
            return perkLevel <= MaxLevel && level >= perkLevel;
        }

        public static float GrowthSpeed(FarmingRules rules, bool planted, float level)
        {
            // With the defaults, level 100 makes a planted crop grow 1.4 times faster.
            return rules.Enabled && planted ? 1f + Share(rules.GrowthSpeedAt100, level) : 1f;
        }

        public static float GrowTime(FarmingRules rules, float nativeSeconds, bool planted, float level)
        {
            // For example, 3000 s at speed 1.4 becomes about 2143 s.
            return nativeSeconds / GrowthSpeed(rules, planted, level);
        }

        /// <summary>Skill shrinks the space a planted crop needs, up to the maximum reduction.</summary>
        public static float GrowRadius(FarmingRules rules, float nativeRadius, bool planted, float level)
        {
            if (rules.Enabled == false || planted == false)
                return nativeRadius;
            // Default 40 at level 100 shrinks a 0.5 radius to 0.3. Settings above 80 stop at the
            // 0.8 cap.
            return nativeRadius * (1f - Math.Min(MaxSpaceReduction, Share(rules.GrowSpaceReductionAt100, level)));
        }

        /// <summary>OR only: someone who started with heat tolerance keeps it below the threshold.</summary>
        public static bool HeatTolerant(FarmingRules rules, bool nativeTolerant, bool planted, float level)
        {
            return nativeTolerant || (rules.Enabled && planted && Reached(rules.HeatToleranceLevel, level));
        }

        /// <summary>
        /// Applies only to crops whose native biomes include Meadows.
        /// </summary>
        private static bool ColdHardy(FarmingRules rules, int nativeBiomes, bool planted, float level)
        {
            return rules.Enabled && planted && (nativeBiomes & Meadows) != 0
                && Reached(rules.ColdToleranceLevel, level);
        }

        public static bool ColdTolerant(FarmingRules rules, bool nativeTolerant, int nativeBiomes, bool planted, float level)
        {
            return nativeTolerant || ColdHardy(rules, nativeBiomes, planted, level);
        }

        /// <summary>Cold patch = meadows plus mountain plus deep north (<c>64</c>).</summary>
        public static int Biomes(FarmingRules rules, int nativeBiomes, bool planted, float level)
        {
            // Native biomes 1 become 1 | 4 | 64 = 69.
            return ColdHardy(rules, nativeBiomes, planted, level)
                ? nativeBiomes | Mountain | DeepNorth
                : nativeBiomes;
        }

        /// <summary>The widest row in perks: 5 over 3 over the native single.</summary>
        public static int RowWidth(FarmingRules rules, float level)
        {
            // Ignores Enabled; callers gate on it. With the defaults, level 25 gives 3 and level
            // 50 gives 5.
            if (Reached(rules.RowOfFiveLevel, level))
                return 5;
            return Reached(rules.RowOfThreeLevel, level) ? 3 : 1;
        }

        /// <summary>
        /// Turns a single-square crop placement into a row of the unlocked width. Any multi-square
        /// grid and the alternative action are left alone.
        /// </summary>
        public static (int rows, int columns) PlantingGrid(
            FarmingRules rules, (int rows, int columns) grid, bool crop, bool alt, float level)
        {
            // Only a single 1x1 crop placement without the alternative action is widened.
            return rules.Enabled && rules.RowPlanting && crop && alt == false
                && grid.rows == 1 && grid.columns == 1
                    ? (1, RowWidth(rules, level))
                    : grid;
        }

        public static bool AutoReplants(FarmingRules rules, float level)
        {
            return rules.Enabled && rules.AutoReplant && Reached(rules.AutoReplantLevel, level);
        }

        /// <summary>
        /// Walks the native 25% cold chance up to the configured 100%. A native 0 still rolls false:
        /// the global bonus-chance penalty never adds luck.
        /// </summary>
        public static float BonusChance(FarmingRules rules, float nativeChance)
        {
            // Independent of level. Native 0.25 with setting 50 gives 0.25 * 50 / 100 / 0.25 =
            // 0.5, and setting 25 keeps the native chance. The result is capped at 1.
            return rules.Enabled
                ? Clamp01(nativeChance * Math.Max(0f, rules.BonusYieldChanceAt100)
                    / MaxLevel / NativeBonusChance)
                : nativeChance;
        }

        public static float SeedReturnChance(FarmingRules rules, float level)
        {
            return rules.Enabled ? Share(rules.SeedReturnChanceAt100, level) : 0f;
        }

        /// <summary>
        /// Rain credit for the time elapsed since the last credit: <c>min(elapsed, 90) * growthBonus%</c>.
        /// No rain (<paramref name="raining"/>) or less than one full interval yields nothing.
        /// </summary>
        public static double RainCredit(FarmingRules rules, double elapsed, bool raining)
        {
            // Elapsed 120 s with bonus 50 gives min(120, 90) * 0.5 = 45. Elapsed 59 s gives 0.
            return rules.Enabled && raining && elapsed >= RainInterval
                ? Math.Min(elapsed, RainMaxCredit) * Math.Max(0f, rules.RainGrowthBonus) / 100d
                : 0d;
        }

        private static float Clamp01(float value)
        {
            return value < 0f ? 0f : value > 1f ? 1f : value;
        }
    }

    /// <summary>
    /// The pure ports of the reference's crop-harvest tier and discovery math.
    /// </summary>
    public static class FarmingXp
    {
        public const char Separator = ',';

        /// <summary>
        /// <c>min(tierMax, value / reference)</c> clamped below at 1. Scaling off is the flat 1.
        /// </summary>
        public static float Tier(FarmingRules rules, float value)
        {
            if (rules.TierScaling == false)
                return 1f;
            // The reference is floored at 1 to avoid dividing by zero. Value 90 with reference 30
            // gives 3, value 150 is capped at 3, and value 10 is raised to 1.
            float reference = Math.Max(1f, rules.TierReferenceValue);
            return Math.Min(Math.Max(1f, rules.TierMaximumMultiplier), Math.Max(1f, value / reference));
        }

        /// <summary>
        /// The modifier of one harvest action; the first pick of a kind multiplies the tiered
        /// grant by the discovery multiplier.
        /// </summary>
        public static float Scale(FarmingRules rules, float value, bool firstPick)
        {
            if (rules.Enabled == false)
                return 1f;
            // With the defaults, a first pick of value 60 gives 1 * 2 * 3 = 6.
            float gain = Math.Max(0f, rules.ExperienceMultiplier) * Tier(rules, value);
            return firstPick ? gain * Math.Max(1f, rules.DiscoveryMultiplier) : gain;
        }

        /// <summary>
        /// The shell compares the whole delimited list, so Beech does not inherit Oak’s credit.
        /// </summary>
        public static bool Picked(string record, string kind)
        {
            return string.IsNullOrEmpty(record) == false && string.IsNullOrEmpty(kind) == false
                && Array.IndexOf(record.Split(Separator), kind) >= 0;
        }

        /// <summary>Whether a kind is new, and the record after remembering it.</summary>
        public static (bool first, string record) Discover(string record, string kind)
        {
            record = record ?? "";
            // A kind containing the separator would split into several entries, so it is never
            // recorded.
            if (string.IsNullOrEmpty(kind) || kind.IndexOf(Separator) >= 0 || Picked(record, kind))
                return (false, record);
            return (true, record.Length == 0 ? kind : record + Separator + kind);
        }
    }

    /// <summary>
    /// The pure crop-chain worth graph. The shell narrates food facts, dish facts and chain
    /// conversions; the value is the greatest food any chain already in the harvester is worth
    /// (<c>== 0</c> means it is worthless). A bounded depth stands in for a cycle guard: an
    /// acyclic chain never reaches it, a cycle can no longer hang.
    /// </summary>
    public sealed class CropValueGraph
    {
        /// <summary>
        /// Depth runs from 0 to MaxChain, so at most five levels of a chain are valued.
        /// </summary>
        public const int MaxChain = 4;

        public void Food(string item, float value)
        {
            // Negative food values are stored as 0.
            if (string.IsNullOrEmpty(item) == false)
                food[item] = Math.Max(0f, value);
        }

        /// <summary>A crop is worth its richest mature dish, whatever its own food value (carrot rule).</summary>
        public void Dish(string ingredient, float dishValue)
        {
            if (string.IsNullOrEmpty(ingredient))
                return;
            // A missing entry reads as 0, so negative dish values store 0.
            dishes.TryGetValue(ingredient, out float best);
            dishes[ingredient] = Math.Max(best, dishValue);
        }

        public void Convert(string from, string to)
        {
            if (string.IsNullOrEmpty(from) || string.IsNullOrEmpty(to))
                return;
            if (conversions.TryGetValue(from, out List<string> outputs) == false)
                conversions[from] = outputs = new List<string>();
            // Repeated conversions are ignored.
            if (outputs.Contains(to) == false)
                outputs.Add(to);
        }

        /// <summary>The worth of the best item in a harvest set, 0 when none is eatable or convertible.</summary>
        public float Value(IEnumerable<string> items)
        {
            float best = 0f;
            foreach (string item in items)
                best = Math.Max(best, ItemValue(item, 0));
            return best;
        }

        private float ItemValue(string item, int depth)
        {
            if (string.IsNullOrEmpty(item) || depth > MaxChain)
                return 0f;
            // An item's own food counts alone only when no dish is recorded for it. Otherwise the
            // best of dish, own value and conversions wins.
            if (food.TryGetValue(item, out float own) && own > 0f && dishes.ContainsKey(item) == false)
                return own;
            dishes.TryGetValue(item, out float best);
            best = Math.Max(best, own);
            if (conversions.TryGetValue(item, out List<string> outputs))
            {
                foreach (string output in outputs)
                    best = Math.Max(best, ItemValue(output, depth + 1));
            }
            return best;
        }

        private readonly Dictionary<string, float> food = new Dictionary<string, float>(StringComparer.Ordinal);
        private readonly Dictionary<string, float> dishes = new Dictionary<string, float>(StringComparer.Ordinal);
        private readonly Dictionary<string, List<string>> conversions
            = new Dictionary<string, List<string>>(StringComparer.Ordinal);
    }
}
