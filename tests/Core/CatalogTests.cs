/*
 * Covers the plant catalog from several sides. It loads JSON entries checked against a fixed set
 * of known names, applies settings to a baseline catalog, derives per-piece placement rules, and
 * tracks live values that the catalog may own and later restore. The `Def` helper declared here is
 * also used by the farming and harvest tests in the same namespace.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;
using ZalraRia.Meadworks.Contracts;

namespace ZalraRia.Wildroot.Tests;

/// <summary>
/// Builds a PlantDefinition whose display id repeats its id and whose numbers are fixed, so tests
/// differ only in id, kind, costs and the enabled and free flags.
/// </summary>
static class Def
{
    /// <summary>
    /// The short form is an enabled, non-free plant.
    /// </summary>
    public static PlantDefinition Plant(string id, PlantKind kind, params ResourceCost[] costs) =>
        Plant(id, kind, true, false, costs);

    public static PlantDefinition Plant(string id, PlantKind kind, bool enabled, bool free, params ResourceCost[] costs) =>
        new(id, id, "", kind, costs, "", 1, 4000, 5000, 300, 2, .9, 1.1, enabled, free);
}

public class CatalogTests
{
    /// <summary>
    /// The only names the loader may resolve. Both checks read one set, so an item name such as
    /// "Carrot" also passes as a prefab, and the bad entries below that use it fail on a later
    /// check.
    /// </summary>
    sealed class Prefabs : IPrefabCatalog
    {
        static readonly HashSet<string> Known = ["sapling_carrot", "Carrot", "CarrotSeeds", "Pickable_Branch", "Pickable_Stone", "Wood"];
        public bool HasPrefab(string name) => Known.Contains(name);
        public bool HasItem(string name) => Known.Contains(name);
    }

    /// <summary>
    /// A complete valid crop that always sits first in every loaded document, which is why errors
    /// for the entry under test read "Entry 1".
    /// </summary>
    const string Carrot = """{"id":"sapling_carrot","prefab":"sapling_carrot","grownPrefab":"Carrot","kind":"Crop","costs":[{"item":"CarrotSeeds","amount":1}],"harvestItem":"Carrot","yield":1,"growMin":4000,"growMax":5000}""";

    /// <summary>
    /// Wraps the entry into a schema 1 document after Carrot.
    /// </summary>
    static CatalogLoadResult Load(string entry) =>
        CatalogLoader.Load("{\"schema\":1,\"entries\":[" + Carrot + "," + entry + "]}", new Prefabs());

    [Fact]
    public void LoaderAcceptsExplicitFreeOrDisabledAndRefusesAnyBadEntry()
    {
        // Both extra entries have empty costs, yet they load: one is marked free and the other is
        // disabled, unlike the implicit free case refused below.
        var good = Load("""{"id":"branch","prefab":"Pickable_Branch","kind":"Pickable","costs":[],"free":true},{"id":"stone","prefab":"Pickable_Stone","kind":"Pickable","costs":[],"enabled":false}""");
        Assert.True(good.Valid);
        var carrot = good.Snapshot.Entries[0];
        // Radius and ScaleMax are absent from the Carrot JSON, and the loader fills each with 1.
        Assert.Equal(("Carrot", 1, 4000d, 5000d, 1d, 1d), (carrot.HarvestItem, carrot.Costs[0].Amount, carrot.GrowMin, carrot.GrowMax, carrot.Radius, carrot.ScaleMax));
        Assert.True(good.Snapshot.Entries[1].Free);
        Assert.False(good.Snapshot.Entries[2].Enabled);

        // Each bad entry maps to the one error it must produce. Repeating Carrot duplicates entry
        // 0's id, and a blank id counts as missing. "9" is refused as a kind rather than read as a
        // number. An absent costs list and an empty one without free fail differently. A yield of
        // 2 on an entry with no harvestItem fails, a string yield is a type error, and growMin
        // above growMax is a range error.
        var bad = new Dictionary<string, string>
        {
            ["""{"id":"x","prefab":"Nope","kind":"Crop","costs":[]}"""] = "Unknown prefab",
            [Carrot] = "Missing, oversized or duplicate id",
            ["""{"id":" ","prefab":"Carrot","kind":"Crop","costs":[]}"""] = "Missing, oversized or duplicate id",
            ["""{"id":"x","prefab":"Carrot","kind":"Tree","costs":[]}"""] = "Unknown plant kind",
            ["""{"id":"x","prefab":"Carrot","kind":"9","costs":[]}"""] = "Unknown plant kind",
            ["""{"id":"x","prefab":"Carrot","kind":"Crop"}"""] = "Costs must be explicit",
            ["""{"id":"x","prefab":"Carrot","kind":"Crop","costs":[]}"""] = "No implicit free planting",
            ["""{"id":"x","prefab":"Carrot","kind":"Crop","costs":[{"item":"Gold","amount":1}]}"""] = "Unknown material",
            ["""{"id":"x","prefab":"Carrot","kind":"Crop","costs":[{"item":"Wood","amount":0}]}"""] = "Invalid cost amount",
            ["""{"id":"x","prefab":"Carrot","kind":"Crop","costs":[{"item":"Wood","amount":1}],"yield":2}"""] = "Invalid harvest",
            ["""{"id":"x","prefab":"Carrot","kind":"Crop","costs":[{"item":"Wood","amount":1}],"yield":"2"}"""] = "Expected integer for yield",
            ["""{"id":"x","prefab":"Carrot","kind":"Crop","costs":[{"item":"Wood","amount":1}],"growMin":5,"growMax":4}"""] = "Invalid growth, scale or spacing range",
        };
        foreach (var (entry, error) in bad)
        {
            var result = Load(entry);
            // Any entry error discards the whole snapshot.
            Assert.Null(result.Snapshot);
            // Exactly one error per bad entry, so one fault does not cascade into others.
            Assert.Equal("Entry 1: " + error, Assert.Single(result.Errors));
        }

        // File-level refusals: an unknown schema, a repeated key, missing entries, and content
        // after the root object.
        foreach (var file in new[] { """{"schema":2,"entries":[]}""", """{"schema":1,"schema":1,"entries":[]}""", """{"schema":1}""", """{"schema":1,"entries":[]} []""" })
            Assert.False(CatalogLoader.Load(file, new Prefabs()).Valid);

        var store = new CatalogStore(good.Snapshot);
        // Loading Carrot twice fails on the duplicate id, so the store refuses it and keeps the
        // very same snapshot instance.
        Assert.False(store.TryReplace(Load(Carrot)));
        Assert.Same(good.Snapshot, store.Current);
        Assert.True(store.TryReplace(Load("""{"id":"b","prefab":"Pickable_Branch","kind":"Pickable","costs":[],"free":true}""")));
        // Carrot plus the branch entry.
        Assert.Equal(2, store.Current.Entries.Count);
    }

    [Fact]
    public void PolicyAppliesSettingsAndZeroCostDisables()
    {
        // Settings are applied per entry in this order, and the e[0] to e[4] checks index it.
        var baseline = new CatalogSnapshot(new[]
        {
            Def.Plant("RaspberryBush", PlantKind.Pickable, new ResourceCost("Raspberry", 5), new ResourceCost("Wood", 1)),
            Def.Plant("Pickable_Stone", PlantKind.Pickable, new ResourceCost("Stone", 1)),
            Def.Plant("sapling_carrot", PlantKind.Crop, new ResourceCost("CarrotSeeds", 1)),
            Def.Plant("Beech_Sapling", PlantKind.Sapling, new ResourceCost("BeechSeeds", 1)),
            Def.Plant("FernAshlands", PlantKind.Decorative, new ResourceCost("Wood", 1)),
        });
        var warnings = new List<string>();
        var s = new CatalogSettings()
            .With("Catalog.Vanilla.Berries.RaspberryCost", 3f)
            .With("Catalog.Vanilla.Berries.RaspberryReturn", 4)
            .With("Catalog.Vanilla.Berries.RaspberryRespawnTime", 10f)
            .With("Catalog.EnableDebris", false)
            .With("Catalog.EnableMiscFlora", false)
            .With("Growth.Crops.CropGrowTimeMin", 100f)
            .With("Growth.Saplings.BeechGrowthTime", 1f)
            .With("Growth.Saplings.BeechGrowRadius", -1f);
        var e = CatalogPolicy.Apply(baseline, s, warnings).Entries;
        // Raspberry's first cost becomes 3, its Wood cost is untouched, yield becomes 4, and a
        // respawn setting of 10 becomes 600 seconds.
        Assert.Equal((3, "Wood", 4, 600d, true), (e[0].Costs[0].Amount, e[0].Costs[1].ItemId, e[0].Yield, e[0].RespawnSeconds, e[0].Enabled));
        // Disabling debris turns off the stone pickable.
        Assert.False(e[1].Enabled);
        // The crop grow time is ignored here because crop overrides are not enabled, so 4000
        // stays.
        Assert.Equal(4000, e[2].GrowMin);
        // A growth time of 1 is raised to the minimum for both bounds. The negative radius is
        // rejected with a single warning named after its key, and the baseline radius 2 stays.
        Assert.Equal((CatalogPolicy.MinimumSaplingGrowth, CatalogPolicy.MinimumSaplingGrowth, 2d), (e[3].GrowMin, e[3].GrowMax, e[3].Radius));
        Assert.Single(warnings, w => w.StartsWith("Growth.Saplings.BeechGrowRadius"));
        Assert.False(e[4].Enabled);

        // Second pass over the same baseline with more settings.
        e = CatalogPolicy.Apply(baseline, s
            .With("Catalog.Vanilla.Berries.RaspberryCost", 0)
            .With("Growth.Crops.EnableCropOverrides", true)
            .With("Catalog.Vanilla.Crops.CarrotCost", 0.4f)
            .With("Catalog.DisabledResourceNames", " Beech_Sapling ,x")).Entries;
        // A zero cost disables the bush and leaves the baseline amount 5 rather than writing 0.
        Assert.Equal((false, 5), (e[0].Enabled, e[0].Costs[0].Amount));
        // With overrides on, the minimum 100 applies while the maximum stays 5000. A carrot cost
        // of 0.4 disables the carrot just as zero does.
        Assert.Equal((false, 100d, 5000d), (e[2].Enabled, e[2].GrowMin, e[2].GrowMax));
        // The disabled-names list is split on commas and trimmed, so " Beech_Sapling " matches and
        // the unknown "x" does not fail.
        Assert.False(e[3].Enabled);
    }

    [Fact]
    public void PiecePoliciesFollowSectionAndSettings()
    {
        var crop = Def.Plant("sapling_carrot", PlantKind.Crop);
        var sapling = Def.Plant("Beech_Sapling", PlantKind.Sapling);
        var branch = Def.Plant("Pickable_Branch", PlantKind.Pickable);
        var berry = Def.Plant("RaspberryBush", PlantKind.Pickable);
        var flora = Def.Plant("FernX", PlantKind.Decorative);
        var none = new CatalogSettings();
        // Crop settings are ignored without EnableCropOverrides, so cultivation and targeting stay
        // on.
        var p = PiecePolicies.For(crop, none.With("Growth.Crops.CropsRequireCultivation", false).With("Growth.Crops.EnemiesTargetCrops", false));
        Assert.True(p.RequiresCultivation && p.Targetable && p.RequiresSunlight && p.GroundOnly);

        var s = none.With("Growth.Crops.EnableCropOverrides", true).With("Growth.Crops.CropsRequireCultivation", false)
            .With("Growth.Crops.EnemiesTargetCrops", false).With("Restrictions.PlaceAnywhere", true);
        // With overrides, both crop flags turn off. PlaceAnywhere leaves crops ground-only,
        // needing sunlight and space.
        p = PiecePolicies.For(crop, s);
        Assert.False(p.RequiresCultivation || p.Targetable);
        Assert.True(p.GroundOnly && p.RequiresSunlight && p.RequiresGrowthSpace);
        p = PiecePolicies.For(sapling, s);
        // The same PlaceAnywhere frees saplings from ground, sunlight and space rules.
        Assert.False(p.GroundOnly || p.RequiresSunlight || p.RequiresGrowthSpace);
        // Pickables such as the branch stay ground-only even with PlaceAnywhere.
        Assert.True(PiecePolicies.For(branch, s).GroundOnly);
        Assert.False(PiecePolicies.For(berry, none).RecoverResources);
        Assert.True(PiecePolicies.For(berry, none.With("Restrictions.RecoverResources", true)).RecoverResources);
        // Decorative flora is removable only when CanRemoveFlora is set.
        Assert.False(PiecePolicies.For(flora, none).Removable);
        Assert.True(PiecePolicies.For(flora, none.With("Restrictions.CanRemoveFlora", true)).Removable);
        // RequireCultivation extends cultivation to pickables.
        Assert.True(PiecePolicies.For(branch, none.With("Restrictions.RequireCultivation", true)).RequiresCultivation);
    }

    [Fact]
    public void LiveValuesAreOwnedOnlyWhileUntouchedAndRestoreTheOriginal()
    {
        // Each Apply passes the world's current value, the original 5 and the wanted value. true
        // means the catalog holds that target.
        var live = new LiveCatalogValues();
        object vanilla = new(), foreign = new(), ours = new(), changed = new();
        var world = new Dictionary<object, object> { [vanilla] = 5, [foreign] = 7, [ours] = 8, [changed] = 5 };
        Assert.True(live.Apply(vanilla, "m", 5, 5, 8));
        world[vanilla] = 8;
        // The current 8 is the value last applied, so the catalog keeps ownership and may move it
        // on to 9.
        Assert.True(live.Apply(vanilla, "m", 8, 5, 9));
        world[vanilla] = 9;
        // 7 is neither the original nor a value applied here, so the foreign target is left alone.
        Assert.False(live.Apply(foreign, "m", 7, 5, 8));
        // A target already at the wanted value is taken over.
        Assert.True(live.Apply(ours, "m", 8, 5, 8));
        Assert.True(live.Apply(changed, "m", 5, 5, 8));
        world[changed] = 3;
        // The value changed to 3 outside the catalog, so ownership is dropped.
        Assert.False(live.Apply(changed, "m", 3, 5, 8));
        // The predicate accepts every target. Owned targets go back to 5, and the foreign 7 and
        // the externally changed 3 stay as they are.
        live.Restore(_ => true, (t, _) => world[t], (t, _, v) => world[t] = v);
        Assert.Equal(new object[] { 5, 7, 5, 3 }, new[] { vanilla, foreign, ours, changed }.Select(t => world[t]));
    }
}
