/*
 * Drives the reference-settings import. PlantEasily and PlantEverything config files are written
 * into a fresh config folder, then Import.ImportReferenceSettings is switched on through the
 * example host. The tests check the printed result line, the values read back afterwards, the
 * single backup of the Wildroot config file and the lines in Wildroot/import-report.txt. The
 * second test starts several imports in one run, so each later attempt sees the settings left by
 * the earlier ones.
 */
using System.IO;
using Xunit;

namespace Wildroot.Tests.Jobs;

public class ImportTests
{
    /// <summary>
    /// Each time this is played, one import attempt starts. The first test reads the switch back as
    /// false afterwards, so a completed import turns it off again.
    /// </summary>
    const string Import = "set Import.ImportReferenceSettings true";

    // A reference mod's config file as BepInEx writes it.
    static void Reference(string config, string mod, string version, string body) =>
        File.WriteAllText(Path.Combine(config, $"advize.{mod}.cfg"), $"## Settings file was created by plugin {mod} v{version}\n## Plugin GUID: advize.{mod}\n\n{body}");

    /// <summary>
    /// Reads the report an import leaves under the Wildroot folder of the given config directory.
    /// File.ReadAllText throws if no import wrote one.
    /// </summary>
    static string Report(string config) => File.ReadAllText(Path.Combine(config, "Wildroot", "import-report.txt"));

    [Fact]
    public void BothReferenceFilesAreImportedAfterABackupAndReported()
    {
        // Both reference files go into this directory because PlayIn is handed the same path.
        string config = Host.NewConfig();
        // This file holds five values: UseStamina, Rows, Columns, HarvestRadius and HarvestStyle.
        // With RaspberryCost below they make the six that "applied 6 values" expects.
        Reference(config, "PlantEasily", "2.0.3", """
            [Difficulty]

            ## Consume stamina for every piece placed.
            # Setting type: Boolean
            # Default value: true
            UseStamina = false

            [General]

            ## Number of rows for planting grid aka height.
            # Setting type: Int32
            # Default value: 2
            Rows = 5

            ## Number of columns for planting grid aka width.
            # Setting type: Int32
            # Default value: 2
            Columns = 4

            [Harvesting]

            # Setting type: Single
            # Default value: 3
            HarvestRadius = 4.5

            # Setting type: HarvestStyle
            # Default value: AllResources
            # Acceptable values: LikeResources, AllResources
            HarvestStyle = LikeResources
            """);
        Reference(config, "PlantEverything", "1.19.2", """
            [Berries]

            ## Number of raspberries required to place a raspberry bush.
            # Setting type: Int32
            # Default value: 5
            RaspberryCost = 3
            """);
        // The import is played first, so each get afterwards reads the imported value. The
        // raspberry key is read in full, but its assertion matches only the trailing
        // "RaspberryCost = 3".
        string output = Host.PlayIn(config, Import, "get Import.ImportReferenceSettings", "get Grid.Rows", "get Grid.Columns", "get Planting.UseStamina",
            "get Harvest.Radius", "get Harvest.HarvestStyle", "get Catalog.Vanilla.Berries.RaspberryCost");

        Assert.Contains("Wildroot import Imported: applied 6 values", output);
        foreach (string value in new[] { "ImportReferenceSettings = false", "Grid.Rows = 5", "Grid.Columns = 4", "Planting.UseStamina = false", "Harvest.Radius = 4.5", "Harvest.HarvestStyle = LikeResources", "RaspberryCost = 3" })
            Assert.Contains(value, output);
        // Exactly one .bak file named after the Wildroot config must exist. It must still hold the
        // default Rows = 2, while the live file holds the imported 5.
        string backup = Assert.Single(Directory.GetFiles(config, "com.cyribex.wildroot.cfg.*.bak"));
        Assert.Contains("Rows = 2", File.ReadAllText(backup));
        Assert.Contains("Rows = 5", File.ReadAllText(Path.Combine(config, "com.cyribex.wildroot.cfg")));
        string report = Report(config);
        Assert.Contains("value PlantEasily.General.Rows -> Grid.Rows = 5", report);
        // The report writes Booleans as False/True, while the get output above reads false.
        // Assert.Contains is case-sensitive here, so each form is checked where it appears.
        Assert.Contains("value PlantEasily.Difficulty.UseStamina -> Planting.UseStamina = False", report);
        Assert.Contains("value PlantEverything.Berries.RaspberryCost -> Catalog.Vanilla.Berries.RaspberryCost = 3", report);
    }

    [Fact]
    public void CollisionsBadChoicesSupersededUnboundAndUnknownKeysAreReported()
    {
        string config = Host.NewConfig();
        // IncreaseXKey and IncreaseYKey both set to UpArrow create the shortcut collision.
        // EnableModKey keeps its default F8, and Rows = 3 is the one plain value.
        Reference(config, "PlantEasily", "2.0.3", """
            [Controls]

            # Setting type: KeyboardShortcut
            # Default value: F8
            EnableModKey = F8

            # Setting type: KeyboardShortcut
            # Default value: RightArrow
            IncreaseXKey = UpArrow

            # Setting type: KeyboardShortcut
            # Default value: UpArrow
            IncreaseYKey = UpArrow

            [General]

            # Setting type: Int32
            # Default value: 2
            Rows = 3
            """);
        // Neither key here is among the applied values: LockConfiguration is reported as
        // superseded and NexusID as unknown.
        Reference(config, "PlantEverything", "1.19.2", """
            [General]

            # Setting type: Boolean
            # Default value: false
            LockConfiguration = true

            # Setting type: Int32
            # Default value: 1042
            NexusID = 1042
            """);
        // Three imports run in order. The first has a ConflictChoices value without "=" and is
        // blocked, leaving Grid.Rows at 2. The second, with ConflictChoices cleared, is blocked by
        // the UpArrow collision. The third moves IncreaseXKey to RightArrow through a binding
        // override and applies three values, leaving IncreaseYKey on UpArrow and Rows at 3.
        string output = Host.PlayIn(config, "set Import.ConflictChoices Grid.Rows", Import, "get Grid.Rows", "set Import.ConflictChoices", Import,
            "set Import.BindingOverrides Input.IncreaseXKey=RightArrow", Import, "get Input.IncreaseXKey", "get Input.IncreaseYKey", "get Grid.Rows");

        Assert.Contains("Wildroot import Blocked: blocked: Import.ConflictChoices and Import.BindingOverrides take Target=Value pairs", output);
        Assert.Contains("Grid.Rows = 2", output);
        Assert.Contains("Wildroot import Blocked: blocked: Shortcut UpArrow is bound to Input.IncreaseXKey and Input.IncreaseYKey", output);
        Assert.Contains("Wildroot import Imported: applied 3 values", output);
        Assert.Contains("Input.IncreaseXKey = RightArrow", output);
        Assert.Contains("Input.IncreaseYKey = UpArrow", output);
        Assert.Contains("Grid.Rows = 3", output);
        // Three imports were started, yet exactly one .bak file exists in the folder.
        Assert.Single(Directory.GetFiles(config, "*.bak"));
        string report = Report(config);
        // The report names both colliding targets, the superseded and unknown PlantEverything
        // keys, and EnableModKey, which is kept unbound under General.ToggleKey.
        Assert.Contains("collision UpArrow: Input.IncreaseXKey, Input.IncreaseYKey", report);
        Assert.Contains("superseded PlantEverything.General.LockConfiguration -> Authority.LockConfiguration", report);
        Assert.Contains("kept unbound PlantEasily.Controls.EnableModKey -> General.ToggleKey", report);
        Assert.Contains("unknown PlantEverything.General.NexusID", report);
    }
}
