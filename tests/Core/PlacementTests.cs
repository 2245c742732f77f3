/*
 * Unit tests for the pure placement rules: grid sizing and cell layout, the order in which ghost
 * facts collapse to one status, how a grid plan turns per-cell statuses into placed indices or a
 * refusal, cost previews against carried stock, snapping against a fake world, and how a receipt's
 * recorded state reads as world presence. Most facts call static rule classes directly with
 * hand-built inputs, so they share no state. The snap fact is the exception: it grows one World
 * fixture step by step, so each Find call sees the plants added before it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using ZalraRia.Meadworks.Contracts;
using static ZalraRia.Wildroot.GhostStatus;

namespace ZalraRia.Wildroot.Tests;

public class PlacementTests
{
    /// <summary>
    /// The vectors are compared by distance within 1e-6 rather than by equality, because rotated
    /// axes carry floating-point error; the failure message prints only X and Z.
    /// </summary>
    static void Near(Vec3 expected, Vec3 actual) => Assert.True((expected - actual).Magnitude < 1e-6, $"got {actual.X},{actual.Z}");

    [Fact]
    public void GridLayoutClampsAndLaysCellsRowMajor()
    {
        // With the first flag off, the expected size is 1 × 1 whatever is asked; with it on, 0
        // rows rise to 1 and 15 columns fall to 10.
        Assert.Equal((1, 1), GridLayout.Size(false, 4, 4));
        Assert.Equal((1, 10), GridLayout.Size(true, 0, 15));
        // 3 × 4 = 12 cells are wanted, but the last argument caps the count at 6; the final assert
        // expects a cap of 0 to throw instead of yielding an empty grid.
        Assert.Equal(6, GridLayout.CellCount(3, 4, 6));
        Assert.Equal(10, GridLayout.Resize(int.MaxValue, 5));
        // With the flag on and yaw 90, the expected row axis is (2,0,0) and the column axis is
        // (0,0,−2): both have length 2, the spacing argument.
        var axes = GridAxes.Default(90, true, Vec3.Zero, Vec3.Zero, 2);
        Near(new Vec3(2, 0, 0), axes.Row);
        Near(new Vec3(0, 0, -2), axes.Column);
        // With the flag off, the row is expected along (0,0,5) − (3,0,1) = (−3,0,4); that vector
        // has length 5, so at spacing 1 it scales to (−0.6,0,0.8).
        axes = GridAxes.Default(0, false, new Vec3(0, 0, 5), new Vec3(3, 0, 1), 1);
        Near(new Vec3(-.6, 0, .8), axes.Row);
        // Cells are laid out row-major, 2 rows × 3 columns, so index 5 is row 1, column 2, at
        // (1,0,1) + 1·(0,0,2) + 2·(2,0,0) = (5,0,3).
        var cells = GridLayout.Cells(new Vec3(1, 0, 1), new GridAxes(new Vec3(0, 0, 2), new Vec3(2, 0, 0)), 2, 3, 100);
        Assert.Equal(6, cells.Count);
        Assert.Equal((1, 2), (cells[5].Row, cells[5].Column));
        Near(new Vec3(5, 0, 3), cells[5].Position);
        Assert.Throws<ArgumentException>(() => GridLayout.CellCount(2, 2, 0));
    }

    [Fact]
    public void GhostStatusChecksInOrderAndUnrestrictedSkipsGrowthRules()
    {
        // The defaults describe a ghost that passes every check, so each call breaks only the
        // facts under test; the constructor slots this helper does not name are fixed.
        GhostFacts Facts(bool terrain = true, bool permitted = true, bool cultivated = true, bool biome = true, bool space = true,
            bool roof = false, bool attached = true, TemperatureRisk risk = TemperatureRisk.None, bool shielded = false, bool overlaps = false, bool plant = true) =>
            new(terrain, permitted, true, cultivated, biome, plant, space, roof, true, attached, risk, false, shielded, overlaps);
        var strict = new GhostRules(false, true);
        var free = new GhostRules(true, false);
        // Each assert breaks two adjacent facts, and the status returned shows which check runs
        // first; the chain runs terrain, permission, cultivation, biome, space, sun, attachment,
        // then temperature.
        Assert.Equal(Invalid, GhostStatusRules.Evaluate(Facts(terrain: false, permitted: false), free, Healthy));
        Assert.Equal(NoPermission, GhostStatusRules.Evaluate(Facts(permitted: false, cultivated: false), free, Healthy));
        Assert.Equal(NotCultivated, GhostStatusRules.Evaluate(Facts(cultivated: false, biome: false), strict, Healthy));
        Assert.Equal(WrongBiome, GhostStatusRules.Evaluate(Facts(biome: false, space: false), strict, Healthy));
        Assert.Equal(NoSpace, GhostStatusRules.Evaluate(Facts(space: false, roof: true), strict, Healthy));
        Assert.Equal(NoSun, GhostStatusRules.Evaluate(Facts(roof: true, attached: false), strict, Healthy));
        // Under the free rules, the cultivation and sun failures are passed over, but a missing
        // attach piece still fails.
        Assert.Equal(NoAttachPiece, GhostStatusRules.Evaluate(Facts(cultivated: false, roof: true, attached: false), free, Healthy));
        Assert.Equal(TooHot, GhostStatusRules.Evaluate(Facts(risk: TemperatureRisk.Heat), strict, Healthy));
        Assert.Equal(TooCold, GhostStatusRules.Evaluate(Facts(risk: TemperatureRisk.Cold), strict, Healthy));
        // Shielding cancels the cold risk; once every check passes, the status passed in as the
        // third argument is returned unchanged.
        Assert.Equal(LackResources, GhostStatusRules.Evaluate(Facts(risk: TemperatureRisk.Cold, shielded: true), strict, LackResources));
        Assert.Equal(Healthy, GhostStatusRules.Evaluate(Facts(cultivated: false, biome: false, space: false, roof: true, risk: TemperatureRisk.Heat), free, Healthy));
        // For a non-plant, an overlap counts as NoSpace under the strict rules but is ignored
        // under the free ones.
        Assert.Equal(NoSpace, GhostStatusRules.Evaluate(Facts(plant: false, overlaps: true), strict, Healthy));
        Assert.Equal(Healthy, GhostStatusRules.Evaluate(Facts(plant: false, overlaps: true), free, Healthy));
    }

    [Fact]
    public void GridPlanRefusesOnFirstCellOrPartialAndSkipsUnpermittedCells()
    {
        GhostStatus[] cells = [Healthy, NoPermission, NoSpace, LackResources, Invalid, Healthy];
        // With every flag off, the plan keeps going past bad cells: index 1 (NoPermission), index
        // 3 (LackResources) and index 4 (Invalid) are skipped, while index 2 (NoSpace) is still
        // placed.
        var plan = GridPlacementRules.Decide(cells, false, false, false);
        Assert.False(plan.Refused);
        Assert.Equal(new[] { 0, 2, 5 }, plan.Placed);
        // The first flag also drops the NoSpace cell. Adding the third flag lets the LackResources
        // cell through, giving 0, 3, 5.
        Assert.Equal(new[] { 0, 5 }, GridPlacementRules.Decide(cells, true, false, false).Placed);
        Assert.Equal(new[] { 0, 3, 5 }, GridPlacementRules.Decide(cells, true, false, true).Placed);
        // The second flag turns the first failing cell into a refusal of the whole plan:
        // NoPermission becomes the reason and nothing is placed.
        plan = GridPlacementRules.Decide(cells, false, true, false);
        Assert.Equal((true, NoPermission, 0), (plan.Refused, plan.Reason, plan.Placed.Count));
        // Even with every flag off, a failure on the first cell refuses the plan, with that cell's
        // status as the reason.
        plan = GridPlacementRules.Decide([WrongBiome, Healthy], false, false, false);
        Assert.Equal((true, WrongBiome), (plan.Refused, plan.Reason));
        // With the third flag, a first cell that only lacks resources is not treated as a failure.
        Assert.False(GridPlacementRules.Decide([LackResources, Healthy], false, false, true).Refused);
    }

    [Fact]
    public void CostPreviewMarksCellsBeyondWhatIsCarried()
    {
        // The costs are one cell's bill, and a repeated item adds up to Wood 2 plus Stone 1 per
        // cell. Over 3 cells the running wood total is 2, 4, then 6, and 6 exceeds the 5 carried,
        // so only the third cell lacks resources.
        var costs = new[] { new ResourceCost("Wood", 1), new ResourceCost("Wood", 1), new ResourceCost("Stone", 1) };
        var have = new Dictionary<string, long> { ["Wood"] = 5, ["Stone"] = 9 };
        Assert.Equal(new[] { Healthy, Healthy, LackResources }, CostPreview.Statuses(costs, id => have[id], 3, false));
        // The last flag marks every cell Healthy even when nothing is carried.
        Assert.All(CostPreview.Statuses(costs, _ => 0, 3, true), s => Assert.Equal(Healthy, s));
    }

    /// <summary>
    /// A fake world for the snap engine. Plants within the radius count as neighbours, a spot
    /// within 0.1 of a plant collides, and grow space is always available.
    /// </summary>
    sealed class World : ISnapWorld
    {
        public readonly List<SnapTarget> Plants = new();
        public IReadOnlyList<SnapTarget> PlantsWithin(Vec3 center, double radius) => Plants.Where(p => (p.Position - center).Magnitude <= radius).ToList();
        public bool Collides(Vec3 position) => Plants.Any(p => (p.Position - position).Magnitude < .1);
        public bool HasGrowSpace(Vec3 position) => true;
    }

    [Fact]
    public void SnapUsesGridFromTwoNeighboursElseFreePlacementAroundOne()
    {
        var settings = new SnapSettings(SnapStyle.Intelligent, false, false, 1, 1, false);
        var world = new World();
        var ghost = new Vec3(1.6, 0, -.8);
        // With no plants in range, the ghost is expected back unsnapped and unmoved.
        var miss = SnapEngine.Find(ghost, 0, 2, settings, world, new SnapState());
        Assert.False(miss.Snapped);
        Assert.Equal(ghost, miss.Position);

        world.Plants.Add(new SnapTarget("a", Vec3.Zero, 2));
        var free = SnapEngine.Find(ghost, 0, 2, settings, world, new SnapState());
        Assert.True(free.Snapped);
        Assert.False(free.Grid);
        // A single neighbour gives free placement: the ghost is expected 2 from the plant, with
        // its direction pointing back toward the plant.
        Near(Vec3.Forward.RotateYaw(112.5) * 2, free.Position);
        Near(-Vec3.Forward.RotateYaw(112.5), free.Direction);

        // A neighbour at 30 degrees sets the grid's axes; the ghost takes the cell beside the plant.
        var row = Vec3.Forward.RotateYaw(30) * 2;
        // With a second neighbour, the engine switches to grid snapping: the row axis follows the
        // vector between the two plants, and the column axis is its CrossUp.
        world.Plants.Add(new SnapTarget("b", row, 2));
        var grid = SnapEngine.Find(ghost, 0, 2, settings, world, new SnapState());
        Assert.True(grid.Snapped && grid.Grid);
        Near(Vec3.CrossUp(row), grid.Position);
        Near(row, grid.Axes.Row);
        Near(Vec3.CrossUp(row), grid.Axes.Column);

        // The cell beside is taken: the next nearest free grid cell is used.
        world.Plants.Add(new SnapTarget("c", Vec3.CrossUp(row), 2));
        // World.Collides is what marks the first cell as taken. Nudging the ghost 0.3 of a row
        // toward the next cell makes CrossUp(row) + row the expected result.
        Near(Vec3.CrossUp(row) + row, SnapEngine.Find(ghost + row * .3, 0, 2, settings, world, new SnapState()).Position);
    }

    [Fact]
    public void ReceiptPolicyReadsPresenceAndHoldsUnpaidObjects()
    {
        // The defaults describe a loaded, permitted, owned receipt in the "created" state with no
        // objects found, so each assert changes only what it tests.
        PlacementPresence Eval(bool loaded = true, bool permitted = true, int objects = 0, bool owned = true, bool receipt = true,
            string lifecycle = "created", string receiptNative = "", string cellNative = "", bool retired = false) =>
            PlacementReceiptPolicy.Evaluate(loaded, permitted, objects, owned, receipt, lifecycle, receiptNative, cellNative, retired);
        // An unloaded area gives Unknown even for a retired receipt, so the loaded check comes
        // before the retired one.
        Assert.Equal(PlacementPresence.Unknown, Eval(loaded: false, retired: true));
        // Retirement or a "removed" lifecycle reads as Removed, whatever the object count.
        Assert.Equal(PlacementPresence.Removed, Eval(retired: true, objects: 2));
        Assert.Equal(PlacementPresence.Removed, Eval(lifecycle: "removed", objects: 1));
        // Two objects, or one object whose native id differs from the receipt's, cannot be
        // matched, so presence is Ambiguous.
        Assert.Equal(PlacementPresence.Ambiguous, Eval(objects: 2));
        Assert.Equal(PlacementPresence.Ambiguous, Eval(objects: 1, receiptNative: "a", cellNative: "b"));
        Assert.Equal(PlacementPresence.Present, Eval(objects: 1, receiptNative: "a", cellNative: "a"));
        // A non-owned object or a missing permission leaves presence Unknown rather than guessing.
        Assert.Equal(PlacementPresence.Unknown, Eval(objects: 1, owned: false));
        Assert.Equal(PlacementPresence.Unknown, Eval(permitted: false));
        // With no object found, the lifecycle decides: "committed" means the object is proven
        // missing, while "reserved" or no receipt at all means it was never there.
        Assert.Equal(PlacementPresence.ProvenMissing, Eval(lifecycle: "committed"));
        Assert.Equal(PlacementPresence.Absent, Eval(lifecycle: "reserved"));
        Assert.Equal(PlacementPresence.Absent, Eval(receipt: false));
        Assert.False(PlacementReceiptPolicy.CanUse("pending", "s1"));
        Assert.True(PlacementReceiptPolicy.CanUse("pending", ""));
        Assert.True(PlacementReceiptPolicy.CanUse("paid", "s1"));
    }
}
