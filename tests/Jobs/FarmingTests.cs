/*
 * End-to-end farming tests through Host.Play: how far a row of plants reaches by skill level, cold
 * tolerance that lets a meadow crop go into the mountain, picks with bonus yield, seed return and
 * auto-replant, and experience by crop tier. Every session starts from the Field script, and Play
 * returns a lookup from a command and its occurrence to the text printed after it.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Wildroot.Tests.Jobs;

public class FarmingTests
{
    // A cultivated meadow, carrot seeds in the inventory and the cultivator's carrot selected on a 1 × 1 grid.
    static readonly string[] Field =
    [
        "set Planting.UseStamina false", "give CarrotSeeds 30", "equip Cultivator", "cultivate 0 5 8", "select sapling_carrot",
        "set Grid.Columns 1", "set Grid.Rows 1",
    ];

    /// <summary>What the n-th run of a command printed, in a session of the field and the lines.</summary>
    static System.Func<string, int, string> Play(params string[] lines)
    {
        string[] parts = Host.Play([.. Field, .. lines]).Split("\n> ");
        // Appending "\n" makes the match need the whole command line, so "use 2 3" cannot match a
        // longer command; n counts from 1.
        return (command, n) => parts.Where(p => (p + "\n").StartsWith(command + "\n")).ElementAt(n - 1);
    }

    /// <summary>
    /// Each line starting "+ sapling_carrot" is one planted carrot.
    /// </summary>
    static int Planted(string text) => Regex.Matches(text, @"\+ sapling_carrot").Count;

    [Fact]
    public void OnePlaceAtTheRowLevelsPlantsARowUnlessRowPlantingIsOffOrAltIsHeld()
    {
        var run = Play("level Farming 30", "aim 0 2", "place", "level Farming 60", "aim 0 4", "place",
            "set Farming.RowPlanting false", "aim 0 6", "place", "set Farming.RowPlanting true", "hold LeftShift", "aim -3 6", "place");
        // Farming level 30 plants 3 in a row and level 60 plants 5, while turning row planting off
        // or holding LeftShift plants just one.
        Assert.Equal(3, Planted(run("place", 1)));
        Assert.Equal(5, Planted(run("place", 2)));
        Assert.Equal(1, Planted(run("place", 3)));
        Assert.Equal(1, Planted(run("place", 4)));
    }

    [Fact]
    public void ColdToleranceLetsAMeadowCropBePlantedInTheMountainFromItsLevel()
    {
        var run = Play("biome 40 0 Mountain", "cultivate 40 0 6", "level Farming 100", "aim 40 0", "place", "level Farming 60", "aim 42 2", "place", "time 6000", "objects");
        // At Farming 100 the carrot goes into the mountain in a row of 5; at 60 nothing is planted
        // there.
        Assert.Equal(5, Planted(run("place", 1)));
        Assert.Equal(0, Planted(run("place", 2)));
        Assert.Contains("Pickable_Carrot (40", run("objects", 1));
    }

    [Fact]
    public void AnOrdinaryPickGoesThroughTheHarvestWithBonusSeedAndAutoReplant()
    {
        var run = Play("set Farming.BonusYieldChanceAt100 100", "set Farming.SeedReturnChanceAt100 100", "aim 0 3", "place", "aim 2 3", "place",
            "unequip", "time 6000", "level Farming 40", "use 2 3", "harvest", "level Farming 100", "use 0 3", "harvest", "inventory");
        // At level 40 the pick yields no replant and no harvest report, while at level 100 it
        // gives double carrots and a seed and replants the spot.
        Assert.Contains("- Pickable_Carrot (2,", run("use 2 3", 1));
        Assert.DoesNotContain("sapling_carrot", run("use 2 3", 1));
        Assert.DoesNotContain("last ", run("harvest", 1));
        Assert.Contains("- Pickable_Carrot (0,", run("use 0 3", 1));
        Assert.Contains("+ sapling_carrot (0,", run("use 0 3", 1));
        Assert.Contains("message: Added Carrot x2", run("use 0 3", 1));
        Assert.Contains("message: Added Carrot Seeds", run("use 0 3", 1));
        Assert.Contains("last auto-replant harvest: pending 0, harvested 1, cancelled 0, collected 0, replanted 1", run("harvest", 2));
        Assert.Contains(":ReplantPlaced", run("harvest", 2));
        Assert.Matches(@"CarrotSeeds x2[89]\r?\n", run("inventory", 1));
    }

    [Fact]
    public void ExperienceIsMultipliedByTheCropTierAndByDiscoveryOnTheFirstPick()
    {
        var run = Play("level Farming 20", "skills", "aim 0 3", "place", "skills", "aim 2 3", "place", "unequip", "time 6000",
            "level Farming 20", "use 0 3", "skills", "use 2 3", "skills");
        // Expected progress goes 0, then 2, then 10 and 12 after the second level command, so the
        // first pick earns 10 and the second only 2.
        Assert.Contains("Farming 20 (0/48.62 to the next level)", run("skills", 1));
        Assert.Contains("Farming 20 (2/48.62 to the next level)", run("skills", 2));
        Assert.Contains("Farming 20 (10/48.62 to the next level)", run("skills", 3));
        Assert.Contains("Farming 20 (12/48.62 to the next level)", run("skills", 4));
    }
}
