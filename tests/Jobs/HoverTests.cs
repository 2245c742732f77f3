/*
 * Checks the hover text of a young carrot sapling under three hover settings. The output is split
 * at each hover command so that each piece holds one reading.
 */
using Xunit;

namespace Wildroot.Tests.Jobs;

public class HoverTests
{
    [Fact]
    public void AYoungCarrotShowsItsRemainingGrowthTimeOrPercentage()
    {
        // Splitting gives four parts. parts[0] precedes the first hover, and parts[1] to parts[3]
        // follow the three hovers in order.
        string[] parts = Host.Play("give CarrotSeeds 1", "equip Cultivator", "set Grid.Enabled false", "cultivate 3 3 3", "select sapling_carrot", "aim 3 3", "place",
            "time 600", "hover 3 3", "set Hover.GrowthAsPercentage true", "hover 3 3", "set Hover.EnablePlantTimers false", "hover 3 3").Split("> hover 3 3");
        Assert.Matches(@"sapling carrot \( Healthy \)\r?\n  1h \d+m \d+s\r?\n", parts[1]);
        Assert.Matches(@"sapling carrot \( Healthy \)\r?\n  1\d%\r?\n", parts[2]);
        // Text from the first "[Info" onward is dropped so the $ anchor applies to the hover lines
        // alone.
        Assert.Matches(@"sapling carrot \( Healthy \)\r?\n$", parts[3].Split("[Info")[0]);
    }
}
