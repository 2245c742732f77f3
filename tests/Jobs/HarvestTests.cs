/*
 * End-to-end harvest tests through Host.Play on two ripe carrot fields, each with turnips beside
 * it. Holding the modifier harvests a field in bulk by style, and an optional replant pays for
 * each spot or records why it was skipped. A second session checks that preview ghosts do not
 * block replanting. Bonus yield and seed return are set to 0 in Fields, so every seed count
 * follows from planting and replanting alone.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Wildroot.Tests.Jobs;

public class HarvestTests
{
    // Two ripe 3 × 3 carrot fields 5 m apart, each with a row of three turnips beside it; the cultivator put away.
    static readonly string[] Fields =
    [
        "set Planting.UseStamina false", "set Farming.SeedReturnChanceAt100 0", "set Farming.BonusYieldChanceAt100 0", "give CarrotSeeds 30", "give TurnipSeeds 6", "equip Cultivator",
        "cultivate -2 4 7", "select sapling_carrot", "set Grid.Columns 3", "set Grid.Rows 3", "aim 0 3", "place", "aim -8 3", "place",
        "select sapling_turnip", "set Grid.Columns 1", "aim 3.5 3", "place", "aim -4.5 3", "place", "unequip", "time 6000",
    ];

    /// <summary>What the n-th run of a command printed, in a session of the fields and the lines.</summary>
    static System.Func<string, int, string> Play(params string[] lines)
    {
        string[] parts = Host.Play([.. Fields, .. lines]).Split("\n> ");
        // Each part starts with its command line, since the transcript is split at the prompt.
        return (command, n) => parts.Where(p => (p + "\n").StartsWith(command + "\n")).ElementAt(n - 1);
    }

    static int Count(string text, string pattern) => Regex.Matches(text, pattern).Count;

    [Fact]
    public void TheModifierHarvestsTheRipeFieldIntoTheInventoryByStyleAndEmptiesTheBeehive()
    {
        var run = Play("set Harvest.HarvestStyle LikeResources", "hold LeftShift", "use 2 4", "time 20", "harvest", "objects",
            "use 6 6", "harvest", "set Harvest.HarvestStyle AllResources", "use -6 4", "time 20", "harvest", "objects", "inventory");
        // LikeResources harvests only the kind that was used, 9 carrots, and leaves the 3 turnips
        // at x 3.5 standing.
        Assert.Equal(9, Count(run("use 2 4", 1), @"- Pickable_Carrot \(\d"));
        Assert.DoesNotContain("Turnip", run("use 2 4", 1));
        Assert.Contains("last bulk harvest: pending 0, harvested 9, cancelled 0", run("harvest", 1));
        Assert.Equal(3, Count(run("objects", 1), @"Pickable_Turnip \(3\.5"));
        Assert.Equal(0, Count(run("objects", 1), @"Pickable_Carrot \(\d|  Carrot \("));
        // Using the beehive collects its 4 honey and leaves it empty.
        Assert.Contains("harvested 1, cancelled 0, collected 4", run("harvest", 2));
        // AllResources takes both kinds, 9 carrots plus 3 turnips, for 12 in all.
        Assert.Equal(12, Count(run("use -6 4", 1), @"- Pickable_(Carrot|Turnip) \(-"));
        Assert.Contains("last bulk harvest: pending 0, harvested 12, cancelled 0", run("harvest", 3));
        Assert.Equal(3, Count(run("objects", 2), "Pickable_"));
        Assert.Equal(0, Count(run("objects", 2), @"  (Carrot|Turnip|Honey) \("));
        Assert.Contains("Beehive (6, 0, 6) yaw 0 honey 0", run("objects", 2));
        Assert.Matches(@"Carrot x18\r?\n[\s\S]*Honey x4\r?\n[\s\S]*Turnip x3\r?\n", run("inventory", 1));
    }

    [Fact]
    public void ReplantingPutsTheOriginalOrTheSelectedCropBackAndPaysOrSkips()
    {
        var run = Play("set Harvest.Replant true", "set Harvest.HarvestStyle LikeResources", "hold LeftShift", "use 1 4", "time 20", "harvest", "inventory",
            "give TurnipSeeds 5", "set Harvest.ReplantTarget Selected", "use -7 4", "time 20", "harvest", "inventory");
        Assert.Equal(9, Count(run("use 1 4", 1), @"\+ sapling_carrot \(\d"));
        Assert.Contains("harvested 9, cancelled 0, collected 9, replanted 9", run("harvest", 1));
        Assert.Equal(9, Count(run("harvest", 1), ":ReplantPlaced"));
        // 30 seeds − 18 planted = 12, and replanting 9 leaves 3.
        Assert.Contains("CarrotSeeds x3", run("inventory", 1));
        // The Selected target replants with the turnip last chosen, not the carrot harvested. With
        // 5 seeds given, 5 spots are replanted and the other 4 are skipped for lack of seed.
        Assert.Equal(5, Count(run("use -7 4", 1), @"\+ sapling_turnip \(-"));
        Assert.DoesNotContain("+ sapling_carrot", run("use -7 4", 1));
        Assert.Contains("replanted 5", run("harvest", 2));
        Assert.Equal(4, Count(run("harvest", 2), ":ReplantInsufficientResources"));
        Assert.DoesNotContain("TurnipSeeds", run("inventory", 2));
        // With the cultivator in hand its preview ghosts stand on the harvested spots; only a real plant left on one blocks it.
        string held = Host.Play("role Host", "set Gardening.Unrestricted true", "set Farming.SeedReturnChanceAt100 0", "set Farming.BonusYieldChanceAt100 0",
            "equip Cultivator", "give CarrotSeeds 8", "give TurnipSeeds 1", "cultivate 0 0 6",
            "select sapling_carrot", "aim 0 0", "place", "time 6000", "set Grid.SnappingEnabled false", "set Grid.Columns 1", "set Grid.Rows 1",
            "select sapling_turnip", "place", "set Grid.Columns 2", "set Grid.Rows 2", "select sapling_carrot", "aim 0 0", "set Harvest.Replant true",
            "hold LeftShift", "use 0 0", "frames 60", "harvest", "inventory");
        // The turnip sapling placed at the aim point holds one of the four harvested spots, so
        // only three carrots are replanted.
        Assert.Contains("harvested 4, cancelled 0, collected 4, replanted 3", held);
        Assert.Equal(1, Count(held, ":ReplantOccupied"));
        Assert.Contains("CarrotSeeds x1\n", held.ReplaceLineEndings("\n"));
    }
}
