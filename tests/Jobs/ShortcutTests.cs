/*
 * Checks that grid-resize keys and bound toggle shortcuts change settings, reading results from
 * the "key = value" lines the host prints.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Wildroot.Tests.Jobs;

public class ShortcutTests
{
    /// <summary>
    /// Collects the value side of every "key = value" line in output order, so each echoed set and
    /// each get adds one entry.
    /// </summary>
    static string[] Values(string output) => Regex.Matches(output, @"^\S+ = (.*)$", RegexOptions.Multiline).Select(m => m.Groups[1].Value).ToArray();

    [Fact]
    public void TheModifierAndArrowsResizeTheGridWithinOneToTen()
    {
        string output = Host.Play("equip Cultivator", "select sapling_carrot", "press RightArrow", "hold RightControl", "press RightArrow", "press UpArrow",
            "get Grid.Columns", "get Grid.Rows", "press LeftArrow", "press LeftArrow", "press LeftArrow", "press DownArrow", "press DownArrow", "press DownArrow",
            "get Grid.Columns", "get Grid.Rows", "set Grid.Columns 9", "press RightArrow", "press RightArrow", "get Grid.Columns");
        // Starting from 2 × 2, the first RightArrow without the modifier changes nothing. With
        // RightControl held, RightArrow and UpArrow give 3 and 3, three Left and three Down
        // presses stop at 1, and from 9 two Right presses stop at 10.
        Assert.Equal(new[] { "3", "3", "1", "1", "9", "10" }, Values(output));
    }

    [Fact]
    public void BoundShortcutsToggleTheirSettingsAndWildrootItself()
    {
        string output = Host.Play("set Grid.SnapKey F6", "set Grid.ToggleKey F7", "set Harvest.ReplantToggleKey F8", "set General.ToggleKey F9",
            "equip Cultivator", "select sapling_carrot", "press F6", "press F7", "press F8", "get Grid.SnappingEnabled", "get Grid.Enabled", "get Harvest.Replant",
            "press F9", "get General.Enabled", "press F6", "get Grid.SnappingEnabled", "press F9", "get General.Enabled");
        // The four sets echo F6 to F9 first. F6, F7 and F8 then turn snapping off, the grid off
        // and replant on, and F9 turns Wildroot off. F6 pressed while it is off leaves snapping
        // false, and a second F9 turns Wildroot back on.
        Assert.Equal(new[] { "F6", "F7", "F8", "F9", "false", "false", "true", "false", "false", "true" }, Values(output));
    }
}
