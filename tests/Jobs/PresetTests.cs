/*
 * Checks Grid.SizePreset against the Rows and Columns it sets, both in the running host and in the
 * saved Wildroot config file.
 */
using System.IO;
using Xunit;

namespace Wildroot.Tests.Jobs;

public class PresetTests
{
    /// <summary>
    /// Reads the live Wildroot config file so the tests can check what was saved, not only what the
    /// host printed.
    /// </summary>
    static string Saved(string config) => File.ReadAllText(Path.Combine(config, "com.cyribex.wildroot.cfg"));

    [Fact]
    public void ASizePresetWritesRowsAndColumnsInMemoryAndInTheFile()
    {
        string config = Host.NewConfig();
        string relaxed = Host.PlayIn(config, "set Grid.SizePreset Relaxed", "get Grid.Rows", "get Grid.Columns");
        Assert.Contains("Grid.Rows = 4", relaxed);
        Assert.Contains("Grid.Columns = 4", relaxed);
        Assert.Contains("Rows = 4", Saved(config));
        Assert.Contains("Columns = 4", Saved(config));

        // This run reuses the same config folder, so it starts from the saved Relaxed preset.
        // Vanilla then sets both sizes to 1.
        string vanilla = Host.PlayIn(config, "get Grid.SizePreset", "set Grid.SizePreset Vanilla", "get Grid.Rows", "get Grid.Columns");
        Assert.Contains("Grid.SizePreset = Relaxed", vanilla);
        Assert.Contains("Grid.Rows = 1", vanilla);
        Assert.Contains("Grid.Columns = 1", vanilla);
        Assert.Contains("Rows = 1", Saved(config));
        Assert.Contains("Columns = 1", Saved(config));
    }

    [Fact]
    public void EditingAMemberSelectsCustom()
    {
        string config = Host.NewConfig();
        // Setting Rows by hand switches the preset to Custom, while Columns keeps the 4 from
        // Relaxed. The preset and the new row count are both saved.
        string output = Host.PlayIn(config, "set Grid.SizePreset Relaxed", "set Grid.Rows 3", "get Grid.SizePreset", "get Grid.Columns");
        Assert.Contains("Grid.SizePreset = Custom", output);
        Assert.Contains("Grid.Columns = 4", output);
        Assert.Contains("SizePreset = Custom", Saved(config));
        Assert.Contains("Rows = 3", Saved(config));
    }
}
