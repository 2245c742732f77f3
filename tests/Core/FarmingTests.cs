/*
 * Tests growth phases and hover-timer text, level-driven farming perks read from FarmingRules,
 * experience tiers with comma-separated discovery lists, and crop worth from a food and conversion
 * graph. Preset groups are also covered: matching a whole bundle on load, and batching observed
 * changes into one write per group, collecting failures instead of stopping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace ZalraRia.Wildroot.Tests;

public class FarmingTests
{
    [Fact]
    public void GrowthPhaseAndHoverTimer()
    {
        var respawning = Def.Plant("berry", PlantKind.Pickable);
        // Unlike Def's plant, this pickable is free and its numbers are zero, so once picked it
        // ends Exhausted instead of Regrowing.
        var once = new PlantDefinition("stone", "stone", "", PlantKind.Pickable, [], "", 1, 0, 0, 0, 1, 1, 1, true, true);
        (GrowthPhase, double, double) At(double started, double duration, bool picked, bool blocked, double now, PlantDefinition d = null) =>
            GrowthRules.Evaluate(new PlantState(started, duration, picked, blocked), now, d ?? respawning) is var r ? (r.Phase, r.Fraction, r.Remaining) : default;
        // Started 100, duration 50, now 125: 25 elapsed gives fraction .5 with 25 remaining.
        Assert.Equal((GrowthPhase.Planted, .5, 25), At(100, 50, false, false, 125));
        // A time before the start clamps to fraction 0 with the full 50 remaining.
        Assert.Equal((GrowthPhase.Planted, 0, 50), At(100, 50, false, false, 90));
        Assert.Equal((GrowthPhase.Ready, 1, 0), At(100, 50, false, false, 500));
        // Once picked, regrowth uses Def's 300: at 150 the fraction is .5 with 150 left.
        Assert.Equal((GrowthPhase.Regrowing, .5, 150), At(0, 50, true, false, 150));
        // A blocked plant reports Blocked even when its time is up.
        Assert.Equal((GrowthPhase.Blocked, 1, 0), At(0, 50, false, true, 500));
        // A zero duration is Ready at once instead of dividing by zero.
        Assert.Equal((GrowthPhase.Ready, 1, 0), At(0, 0, false, false, 0));
        Assert.Equal((GrowthPhase.Exhausted, 1, 0), At(0, 50, true, false, 1e6, once));
        Assert.Throws<ArgumentException>(() => At(double.NaN, 50, false, false, 0));

        // Nothing remaining with the percent flag off gives an empty text.
        Assert.Equal("", HoverTimer.Format(0, .5, false));
        // .459 shows as 45%, so the percent is truncated, not rounded.
        Assert.Equal("45%", HoverTimer.Format(10, .459, true));
        // A fraction above 1 is capped at 100%.
        Assert.Equal("100%", HoverTimer.Format(10, 3, true));
        // Seconds round up: 4.2 shows 5s, and 59.5 becomes 60, which carries into "1m 0s".
        Assert.Equal("5s", HoverTimer.Format(4.2, 0, false));
        Assert.Equal("1m 0s", HoverTimer.Format(59.5, 0, false));
        // 3725 s is 1 h (3600) + 2 m (120) + 5 s.
        Assert.Equal("1h 2m 5s", HoverTimer.Format(3725, 0, false));
        Assert.Throws<ArgumentException>(() => HoverTimer.Format(10, double.NaN, true));
    }

    [Fact]
    public void PerksFollowLevelSettingsAndPlanting()
    {
        var rules = new FarmingRules();
        var off = new FarmingRules { Enabled = false };
        // At level 50 with the flag on, growth runs 1.2 times faster: 1000 / 1.2 ≈ 833.33. It is
        // unchanged with the flag off or at a negative level.
        Assert.Equal(1000 / 1.2, FarmingPerks.GrowTime(rules, 1000, true, 50), 2);
        Assert.Equal(1000f, FarmingPerks.GrowTime(rules, 1000, false, 50));
        Assert.Equal(1000f, FarmingPerks.GrowTime(rules, 1000, true, -20));
        // At level 100 the radius 1 shrinks to .6. A reduction setting of 200 stops at .2.
        Assert.Equal(.6, FarmingPerks.GrowRadius(rules, 1, true, 100), 5);
        Assert.Equal(.2, FarmingPerks.GrowRadius(new FarmingRules { GrowSpaceReductionAt100 = 200 }, 1, true, 100), 5);
        Assert.Equal(1f, FarmingPerks.GrowRadius(rules, 1, false, 100));
        // Heat tolerance starts at level 75, or comes at once when the first flag is set.
        Assert.True(FarmingPerks.HeatTolerant(rules, false, true, 75));
        Assert.False(FarmingPerks.HeatTolerant(rules, false, true, 74));
        Assert.True(FarmingPerks.HeatTolerant(rules, true, false, 0));
        const int meadows = FarmingPerks.Meadows;
        Assert.True(FarmingPerks.ColdTolerant(rules, false, meadows, true, 100));
        Assert.False(FarmingPerks.ColdTolerant(rules, false, 2, true, 100));
        // Level 100 adds the Mountain and DeepNorth bits to the biome mask. Level 99 adds none.
        Assert.Equal(meadows | FarmingPerks.Mountain | FarmingPerks.DeepNorth, FarmingPerks.Biomes(rules, meadows, true, 100));
        Assert.Equal(meadows, FarmingPerks.Biomes(rules, meadows, true, 99));
        // Row width steps from 1 to 3 at level 25 and to 5 at level 50. Raising the five-row level
        // to 101 caps it at 3 even at level 1000.
        Assert.Equal(new[] { 1, 3, 5 }, new[] { 24f, 25f, 50f }.Select(l => FarmingPerks.RowWidth(rules, l)));
        Assert.Equal(3, FarmingPerks.RowWidth(new FarmingRules { RowOfFiveLevel = 101 }, 1000));
        // Only a single-cell grid is widened into a 1×5 row. A larger grid, either flag against
        // it, or RowPlanting off all keep the size given.
        Assert.Equal((1, 5), FarmingPerks.PlantingGrid(rules, (1, 1), true, false, 50));
        Assert.Equal((2, 2), FarmingPerks.PlantingGrid(rules, (2, 2), true, false, 50));
        Assert.Equal((1, 1), FarmingPerks.PlantingGrid(rules, (1, 1), true, true, 50));
        Assert.Equal((1, 1), FarmingPerks.PlantingGrid(rules, (1, 1), false, false, 50));
        Assert.Equal((1, 1), FarmingPerks.PlantingGrid(new FarmingRules { RowPlanting = false }, (1, 1), true, false, 50));
        // Auto-replant starts at level 50 and never happens with perks disabled.
        Assert.True(FarmingPerks.AutoReplants(rules, 50));
        Assert.False(FarmingPerks.AutoReplants(rules, 49));
        Assert.False(FarmingPerks.AutoReplants(off, 100));
        // Default rules double a .25 chance to .5. A 100 setting turns .5 into 1, and disabled
        // rules leave the chance unchanged.
        Assert.Equal(.5f, FarmingPerks.BonusChance(rules, .25f));
        Assert.Equal(1f, FarmingPerks.BonusChance(new FarmingRules { BonusYieldChanceAt100 = 100 }, .5f));
        Assert.Equal(.25f, FarmingPerks.BonusChance(off, .25f));
        Assert.Equal(.15, FarmingPerks.SeedReturnChance(rules, 50), 5);
        Assert.Equal(0f, FarmingPerks.SeedReturnChance(off, 100));
        // Rain credit is 0 below 60, 30 at 60, at most 45, and 0 with the flag off.
        Assert.Equal(0d, FarmingPerks.RainCredit(rules, 59, true));
        Assert.Equal(30d, FarmingPerks.RainCredit(rules, 60, true));
        Assert.Equal(45d, FarmingPerks.RainCredit(rules, 500, true));
        Assert.Equal(0d, FarmingPerks.RainCredit(rules, 500, false));
    }

    [Fact]
    public void ExperienceTiersDiscoveryAndCropWorth()
    {
        var rules = new FarmingRules();
        // Values 10, 60 and 500 fall into tiers 1, 2 and 3. With tier scaling off, every value is
        // tier 1.
        Assert.Equal(new[] { 1f, 2f, 3f }, new[] { 10f, 60f, 500f }.Select(v => FarmingXp.Tier(rules, v)));
        Assert.Equal(1f, FarmingXp.Tier(new FarmingRules { TierScaling = false }, 500));
        Assert.Equal(6f, FarmingXp.Scale(rules, 60, true));
        Assert.Equal(3f, FarmingXp.Scale(new FarmingRules { ExperienceMultiplier = 1.5f }, 60, false));
        Assert.Equal(1f, FarmingXp.Scale(new FarmingRules { Enabled = false }, 60, true));
        // Names match whole list items, so "Bee" is not found in "Oak,Beech".
        Assert.True(FarmingXp.Picked("Oak,Beech", "Beech"));
        Assert.False(FarmingXp.Picked("Oak,Beech", "Bee"));
        // Discovery appends with a comma and starts a list from null. A known name, or one
        // containing a comma, returns false and leaves the list unchanged.
        Assert.Equal((true, "Oak,Beech"), FarmingXp.Discover("Oak", "Beech"));
        Assert.Equal((true, "Oak"), FarmingXp.Discover(null, "Oak"));
        Assert.Equal((false, "Oak,Beech"), FarmingXp.Discover("Oak,Beech", "Oak"));
        Assert.Equal((false, "Oak"), FarmingXp.Discover("Oak", "a,b"));

        // A crop is worth its best food or dish value, following conversions to a valued product.
        // Carrot takes 60 over 42, Turnip the larger of its two dishes, and Barley reaches Bread's
        // 70 through flour.
        var graph = new CropValueGraph();
        graph.Food("Carrot", 42);
        graph.Dish("Carrot", 60);
        graph.Food("Raspberry", 33);
        graph.Dish("Raspberry", 20);
        graph.Dish("Turnip", 50);
        graph.Dish("Turnip", 30);
        graph.Convert("Barley", "BarleyFlour");
        graph.Convert("BarleyFlour", "Bread");
        graph.Food("Bread", 70);
        graph.Convert("Flax", "LinenThread");
        graph.Convert("Loop", "Pool");
        graph.Convert("Pool", "Loop");
        // Flax only converts into something without a value, so it is worth 0.
        Assert.Equal(new[] { 60f, 33f, 50f, 70f, 0f }, new[] { "Carrot", "Raspberry", "Turnip", "Barley", "Flax" }.Select(i => graph.Value([i])));
        // The Loop and Pool cycle ends with 0 instead of recursing forever.
        Assert.Equal(0f, graph.Value(["Loop", "Unknown"]));
        // A list of items is worth its best member, here Barley's 70.
        Assert.Equal(70f, graph.Value(["Flax", "Barley", "Turnip"]));
    }

    [Fact]
    public void PresetGroupsMatchWholeBundlesAndChangesWriteOnce()
    {
        var size = Array.Find(WildrootPresets.Groups, g => g.Selector == "Grid.SizePreset");
        var values = new Dictionary<string, object> { ["Grid.Rows"] = 4, ["Grid.Columns"] = 4 };
        // A stored preset survives loading only while every value in its bundle still matches.
        // Changing columns to 3 turns it into Custom, which carries no values.
        Assert.Equal(WildrootPreset.Relaxed, size.OnLoad(WildrootPreset.Relaxed, id => values[id]));
        values["Grid.Columns"] = 3;
        Assert.Equal(WildrootPreset.Custom, size.OnLoad(WildrootPreset.Relaxed, id => values[id]));
        Assert.Empty(size.Values(WildrootPreset.Custom));
        Assert.True(WildrootPresets.CanWrite(size, true));
        // The size group may be written, but the progression group may not, with the same flag.
        Assert.False(WildrootPresets.CanWrite(Array.Find(WildrootPresets.Groups, g => g.Selector == "Farming.ProgressionPreset"), true));

        var changes = new WildrootPresetChanges();
        var writes = new Dictionary<string, IReadOnlyDictionary<string, object>>();
        changes.Observe("Grid.SizePreset", false);
        changes.Observe("Planting.UseStamina", false);
        changes.Observe("Planting.EffortPreset", false);
        // Observing a preset selector writes its whole bundle plus the selector: rows, columns and
        // the preset itself. The effort group also had a member edit, so it is written as just
        // Custom.
        changes.Flush(false, _ => WildrootPreset.Relaxed, (g, w) => writes[g.Selector] = w);
        Assert.Equal(3, writes["Grid.SizePreset"].Count);
        Assert.Equal((4, WildrootPreset.Relaxed), ((int)writes["Grid.SizePreset"]["Grid.Rows"], (WildrootPreset)writes["Grid.SizePreset"]["Grid.SizePreset"]));
        Assert.Equal(WildrootPreset.Custom, Assert.Single(writes["Planting.EffortPreset"]).Value);
        writes.Clear();
        // A flush clears what it wrote, so a second flush without new observations writes nothing.
        changes.Flush(false, _ => WildrootPreset.Relaxed, (g, w) => writes[g.Selector] = w);
        Assert.Empty(writes);

        changes.Observe("Planting.UseStamina", true);
        changes.Observe("Grid.Columns", true);
        changes.Observe("Grid.SpacingPreset", true);
        // The size group's writer throws, and its exception is collected while the flush
        // continues. Only the spacing group's write lands.
        var fault = Assert.Throws<AggregateException>(() => changes.Flush(true, _ => WildrootPreset.Vanilla, (g, w) =>
        {
            if (g.Selector == "Grid.SizePreset") throw new InvalidOperationException();
            writes[g.Selector] = w;
        }));
        Assert.Single(fault.InnerExceptions);
        Assert.Equal(new[] { "Grid.SpacingPreset" }, writes.Keys);
    }
}
