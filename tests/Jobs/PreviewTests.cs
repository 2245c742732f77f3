using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Wildroot.Tests.Jobs;

/// <summary>
/// Checks the placement preview: where the ghost carrot lands with grid snapping on or off and in
/// each snapping style, and how the seed cost appears in the requirement line.
/// </summary>
public class PreviewTests
{
    /// <summary>
    /// Takes the first ghost line at or after the first occurrence of after and returns its x and
    /// z. They are parsed with the invariant culture, so a dot decimal reads the same on any
    /// machine.
    /// </summary>
    static (double X, double Z) Ghost(string output, string after)
    {
        var m = Regex.Match(output[output.IndexOf(after)..], @"ghost sapling_carrot at \(([-\d.]+), [-\d.]+, ([-\d.]+)\)");
        return (double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture));
    }

    [Fact]
    public void TheGhostSnapsToThePlantsNearby()
    {
        // Snapping is off while the reference plants go down: a 1 × 2 row at (0, 5) and a single
        // plant at (0, 10). The "#" labels on the aim commands mark where Ghost starts searching.
        string output = Host.Play("give CarrotSeeds 10", "cultivate 0 7 8", "equip Cultivator", "select sapling_carrot", "set Grid.SnappingEnabled false",
            "set Grid.Rows 1", "set Grid.Columns 2", "aim 0 5", "place", "set Grid.Columns 1", "aim 0 10", "place",
            "set Grid.SnappingEnabled true", "set Grid.Rows 2", "set Grid.Columns 2", "aim 1.8 5.3 # intelligent", "ghosts",
            "set Grid.GridSnappingStyle Legacy", "aim 1.8 5.3 # legacy", "aim 0.7 10.4 # one plant", "set Grid.SnappingEnabled false", "aim 1.8 5.3 # off");
        foreach (string style in new[] { "# intelligent", "# legacy" })
        {
            var (x, z) = Ghost(output, style);
            // Aimed at (1.8, 5.3), the ghost must land next to the existing row, with x between
            // 1.96 and 2.0 and z exactly 5.04, in both styles.
            Assert.InRange(x, 1.96, 2.0);
            Assert.Equal(5.04, z);
        }
        Assert.Contains("4 cells, snapped to the plants nearby", output);
        Assert.Matches(@"line Line0 \(1\.9\d, 0\.5, 5\.04\) -> \(2\.9\d, 0\.5, 5\.04\)", output);
        var (ax, az) = Ghost(output, "# one plant");
        // Near the lone plant at (0, 10.04), the ghost must land about one unit from it, between
        // 0.96 and 1.01 in straight-line distance.
        Assert.InRange(Math.Sqrt(ax * ax + (az - 10.04) * (az - 10.04)), 0.96, 1.01);
        var (ox, oz) = Ghost(output, "# off");
        // With snapping off, the ghost must stay within 0.05 of the aimed point, measured as the
        // sum of the x and z differences.
        Assert.True(Math.Abs(ox - 1.8) + Math.Abs(oz - 5.3) < 0.05, "where aimed");
    }

    [Fact]
    public void TheRequirementShowsTheGridsCost()
    {
        string output = Host.Play("give CarrotSeeds 10", "equip Cultivator", "select sapling_carrot", "set Grid.Rows 2", "set Grid.Columns 3", "hud",
            "set Preview.CostDisplayLocation LeftSide", "hud", "set Preview.CostDisplayStyle FullCost", "hud", "set Preview.CostDisplayLocation RightSide", "hud",
            "set UI.ShowCost false", "hud", "set UI.ShowCost true", "set Grid.Columns 1", "set Grid.Rows 1", "hud");
        var labels = Regex.Matches(output, "requirements: (.*)");
        // Six hud reads give six labels. 2 × 3 = 6 seeds appear as 1x6 by default, 6x1 on the
        // left, (6)1 as full cost on the left, and 1(6) on the right. The label shows 1 with
        // ShowCost off, and 1 again for a 1 × 1 grid once it is back on.
        Assert.Equal(new[] { "Carrot Seeds 1x6", "Carrot Seeds 6x1", "Carrot Seeds (6)1", "Carrot Seeds 1(6)", "Carrot Seeds 1", "Carrot Seeds 1" },
            labels.Select(m => m.Groups[1].Value));
    }
}
