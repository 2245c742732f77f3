/*
 * Plays planting sessions with the cultivator and carrot seeds and reads the placed plants from
 * the printed "+ sapling_carrot" lines. The tests cover a full grid placement and its costs,
 * partial and invalid placements under the two Prevent settings, and plants placed outside their
 * biome while Gardening.Unrestricted is on.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Wildroot.Tests.Jobs;

public class PlantingTests
{
    /// <summary>
    /// Each match runs from the name through the yaw number. Callers can test a position by
    /// substring and read the yaw as the text after the last space.
    /// </summary>
    static string[] Placed(string output) => Regex.Matches(output, @"\+ sapling_carrot (\(.*?\)) yaw ([\d.]+)").Select(m => m.Value).ToArray();

    [Fact]
    public void OnePlacePlantsTheGridAndPaysEachCell()
    {
        // A 3 × 3 grid aimed at (0, 5) on cultivated ground. Spending 9 of the 20 seeds leaves the
        // x11 checked below.
        string output = Host.Play("set Grid.Rows 3", "set Grid.Columns 3", "give CarrotSeeds 20", "cultivate 0 5 6", "equip Cultivator",
            "select sapling_carrot", "aim 0 5", "place", "inventory",
            "set Planting.RandomizeRotation false", "set Planting.RotationScatterAngle 20", "aim -4 5", "place");
        // Covers only the first placement, from the first place command up to the inventory
        // command.
        string first = output[output.IndexOf("> place")..output.IndexOf("> inventory")];
        string[] grid = Placed(first);
        Assert.Equal(9, grid.Length);
        // Corner and edge positions of the 3 × 3 layout must each appear among the nine
        // placements.
        foreach (string cell in new[] { "(0, 0, 5.04)", "(1, 0, 5.04)", "(2, 0, 5.04)", "(0, 0, 6.04)", "(2, 0, 7.04)" }) Assert.Contains(grid, g => g.Contains(cell));
        // At least two plants must differ in the yaw text after the last space, since rotation is
        // random by default.
        Assert.True(grid.Select(g => g[g.LastIndexOf(' ')..]).Distinct().Count() > 1, "random yaw in 22.5° steps");
        Assert.Contains("CarrotSeeds x11", output);
        // Stamina must end between 0.0 and 19.9 out of 50, and durability anywhere from 190.0 to
        // 199.9 out of 200.
        Assert.Matches(@"stamina (\d|1\d)\.\d/50", output);
        Assert.Matches(@"Cultivator x1 \(in hand\) durability 19\d\.\d/200", output);
        string second = output[output.LastIndexOf("> place")..];
        // With RandomizeRotation off, all nine plants of the second placement at (-4, 5) must show
        // yaw 0 or 360, even with RotationScatterAngle at 20.
        Assert.Equal(9, Regex.Matches(second, @"\+ sapling_carrot .* yaw (0|360) tilt [\d.]+/[\d.]+ ").Count);
    }

    [Fact]
    public void PartialAndInvalidCellsFollowThePlantingRules()
    {
        // Four seeds for nine cells sets up the partial case. The area around x = 31 to 33 gets a
        // Mountain biome point at x = 40, several cultivated patches and a ward, so not every cell
        // there passes the planting rules.
        string output = Host.Play("set Grid.Rows 3", "set Grid.Columns 3", "give CarrotSeeds 4", "cultivate 0 10 8", "biome 40 0 Mountain",
            "cultivate 31 -1.5 1.9", "cultivate 33 0 3", "cultivate 31 8.5 1.9", "cultivate 33 10 3", "ward 32.8 9.5 0.8", "equip Cultivator", "select sapling_carrot",
            "set Planting.PreventPartialPlanting true", "aim 0 10", "place", "set Planting.PreventPartialPlanting false", "place", "inventory",
            "give CarrotSeeds 20", "aim 30.5 -1", "place", "set Planting.PreventInvalidPlanting false", "aim 30.5 9", "place");
        // Slices from the first occurrence of from to the first occurrence of to, or to the end
        // when to is null. Both markers are first occurrences, so each must occur first where
        // intended.
        string Part(string from, string to) => output[output.IndexOf(from)..(to == null ? output.Length : output.IndexOf(to))];
        string refused = Part("> place", "> set Planting.PreventPartialPlanting false");
        Assert.Empty(Placed(refused));
        Assert.Contains("message: Missing requirements", refused);
        // With partial planting allowed, the same aim plants 4 of 9 cells, exactly the seeds held.
        // The inventory then lists no carrot seeds at all.
        Assert.Equal(4, Placed(Part("> set Planting.PreventPartialPlanting false", "> inventory")).Length);
        Assert.DoesNotContain("CarrotSeeds x", Part("> inventory", "> give CarrotSeeds 20"));
        string valid = Part("> aim 30.5 -1", "> set Planting.PreventInvalidPlanting false");
        // With invalid planting prevented, only 4 cells are planted and none is flagged. With
        // prevention off at (30.5, 9), 7 are planted, including ones flagged NotCultivated and
        // WrongBiome.
        Assert.Equal(4, Placed(valid).Length);
        Assert.DoesNotMatch("plant (NotCultivated|WrongBiome)", valid);
        string any = Part("> aim 30.5 9", null);
        Assert.Equal(7, Placed(any).Length);
        Assert.Contains("plant NotCultivated", any);
        Assert.Contains("plant WrongBiome", any);
    }

    [Fact]
    public void UnrestrictedPlantsGrowOutsideTheirBiomeOnlyWhileTheCheatIsOn()
    {
        // The first grid is placed on the Mountain point at (40, 0) and grown for 6000 while
        // Unrestricted is on. The second, at (40, 4), is grown only after it is switched off.
        string output = Host.Play("role Host", "set Gardening.Unrestricted true", "equip Cultivator", "give CarrotSeeds 10", "select sapling_carrot",
            "biome 40 0 Mountain", "aim 40 0", "place", "time 6000", "aim 40 4", "place", "set Gardening.Unrestricted false", "time 6000", "objects");
        string objects = output[output.LastIndexOf("> objects")..];
        // The default 2 × 2 grid gives four plants per place. The four at z 0–1 must have become
        // Pickable_Carrot, and the four at z 4–5 must still be saplings flagged WrongBiome.
        Assert.Equal(4, Regex.Matches(objects, @"Pickable_Carrot \(4[01][.\d]*, 0, [01]\)").Count);
        Assert.Equal(4, Regex.Matches(objects, @"sapling_carrot \(4[01][.\d]*, 0, [45][.\d]*\) .* plant WrongBiome").Count);
    }
}
