/*
 * Tests harvest planning and replanting. Planning filters snapshots by radius, readiness,
 * permission, resource and hive flag, then orders them nearest first without repeated ids.
 * Replanting picks the preferred or original plant from a catalog when stock covers its costs, and
 * checks spacing against existing plants.
 */
using System;
using System.Collections.Generic;
using Xunit;
using ZalraRia.Meadworks.Contracts;

namespace ZalraRia.Wildroot.Tests;

public class HarvestTests
{
    [Fact]
    public void PlanTakesReadyAllowedObjectsInRadiusNearestFirst()
    {
        // Builds a ready, allowed, non-hive snapshot unless told otherwise.
        HarvestableSnapshot At(string id, string resource, double x, double y, double z, bool ready = true, bool allowed = true, bool hive = false) =>
            new(id, resource, new Point3(x, y, z), ready, allowed, hive);
        // Entries named far and high lie past radius 3, horizontally and vertically. Unripe and
        // warded fail readiness and permission, and the null entry is skipped. Id c appears twice,
        // and only one c is planned.
        var objects = new[]
        {
            At("b", "Carrot", 2, 0, 0), At("a", "Carrot", 0, 0, 2), At("c", "Carrot", 1, 0, 0),
            At("far", "Carrot", 3.1, 0, 0), At("high", "Carrot", 0, 3.1, 0),
            At("unripe", "Carrot", 1, 0, 1, ready: false), At("warded", "Carrot", 1, 0, 1, allowed: false),
            At("turnip", "Turnip", .5, 0, 0), At("hive", "Honey", 0, 0, 1, hive: true), At("c", "Carrot", 1.5, 0, 0), null,
        };
        var origin = new Point3(0, 0, 0);
        // c at distance 1 comes first. a precedes b at the same distance 2 even though b comes
        // first in the input.
        Assert.Equal(new[] { "c", "a", "b" }, HarvestPlanner.Plan(new HarvestRequest(origin, 3, "Carrot", HarvestSelection.SameResource), objects).ObjectIds);
        // Any resource adds the turnip at .5 and the honey hive, which follows c at the same
        // distance 1.
        Assert.Equal(new[] { "turnip", "c", "hive", "a", "b" }, HarvestPlanner.Plan(new HarvestRequest(origin, 3, "Carrot", HarvestSelection.AnyResource), objects).ObjectIds);
        // Radius 1 still includes c at exactly 1. With the last flag false the hive is left out.
        Assert.Equal(new[] { "turnip", "c" }, HarvestPlanner.Plan(new HarvestRequest(origin, 1, "Carrot", HarvestSelection.AnyResource, false), objects).ObjectIds);
        Assert.Throws<ArgumentException>(() => HarvestPlanner.Plan(new HarvestRequest(origin, -1, "Carrot", HarvestSelection.SameResource), objects));
        Assert.True(HarvestPlanner.ActorInReach(9, 5));
        Assert.False(HarvestPlanner.ActorInReach(5.1f, 6));
    }

    [Fact]
    public void ReplantKeepsThePreferredOrOriginalPlantOrSkips()
    {
        var catalog = new CatalogSnapshot(new[]
        {
            Def.Plant("carrot", PlantKind.Crop, new ResourceCost("CarrotSeeds", 1)),
            Def.Plant("turnip", PlantKind.Crop, new ResourceCost("TurnipSeeds", 1)),
            Def.Plant("beech", PlantKind.Sapling, new ResourceCost("BeechSeeds", 1)),
            Def.Plant("off", PlantKind.Crop, false, false, new ResourceCost("CarrotSeeds", 1)),
            Def.Plant("free", PlantKind.Crop, true, true),
            Def.Plant("costless", PlantKind.Crop),
            Def.Plant("pair", PlantKind.Crop, new ResourceCost("Wood", 1), new ResourceCost("Wood", 1)),
        });
        var stock = new Dictionary<string, int> { ["CarrotSeeds"] = 1, ["TurnipSeeds"] = 1, ["BeechSeeds"] = 1, ["Wood"] = 1 };
        string Pick(string original, string selected, bool prefer) =>
            ReplantPlanner.Choose(new ReplantContext(original, selected, prefer, id => stock.GetValueOrDefault(id)), catalog).Plant?.Id;
        // The preferred turnip is used while its seeds are in stock. Without preference, or when
        // the preferred plant is a sapling, the original carrot is kept.
        Assert.Equal("turnip", Pick("carrot", "turnip", true));
        Assert.Equal("carrot", Pick("carrot", "turnip", false));
        Assert.Equal("carrot", Pick("carrot", "beech", true));
        // A free plant needs no stock. A disabled plant, or a costless one not marked free, yields
        // nothing.
        Assert.Equal("free", Pick("free", null, false));
        Assert.Null(Pick("off", null, false));
        Assert.Null(Pick("costless", null, false));
        // Its two Wood costs add up to 2 while only 1 is in stock.
        Assert.Null(Pick("pair", null, false));
        stock["TurnipSeeds"] = 0;
        // With the preferred seeds gone there is no fallback to the original.
        Assert.Null(Pick("carrot", "turnip", true));

        var plants = new[] { new Point3(1, 0, 0) };
        // The candidate is .3 from the plant, so .5 of clearance blocks it and .2 allows it.
        Assert.False(ReplantPlanner.PositionClear(new Point3(1.3, 0, 0), plants, .5));
        Assert.True(ReplantPlanner.PositionClear(new Point3(1.3, 0, 0), plants, .2));
    }
}
