/*
 * Checks the first start of the example host in a fresh config folder, and checks that Wildroot
 * stays off when a reference mod is installed.
 */
using System.IO;
using Xunit;

namespace Wildroot.Tests.Jobs;

public class StartTests
{
    [Fact]
    public void FirstStartPatchesWritesEverySettingAndRegistersTheCatalog()
    {
        string config = Host.NewConfig();
        string output = Host.PlayIn(config, "frames 1");
        Assert.DoesNotContain("rejected", output);
        Assert.DoesNotContain("[Warning", output);
        Assert.DoesNotContain("[Error", output);
        // A first start must log no rejections, warnings or errors, yet still note the obsolete
        // keys it keeps. It must write the Grid and Farming sections with the default Rows = 2.
        Assert.Contains("retains but ignores obsolete configuration keys", output);
        Assert.Contains("registered PlantEverything catalog", output);
        string file = File.ReadAllText(Path.Combine(config, "com.cyribex.wildroot.cfg"));
        Assert.Contains("[Grid]", file);
        Assert.Contains("Rows = 2", file);
        Assert.Contains("[Farming]", file);
    }

    [Fact]
    public void AReferenceModMakesWildrootStepAside()
    {
        string output = Host.Play("install advize.PlantEasily", "restart", "equip Cultivator", "pieces");
        Assert.Contains("stays off while a reference mod is installed", output);
        // Only output after the step-aside message is searched, so a catalog registration logged
        // before the restart does not count.
        Assert.DoesNotContain("registered PlantEverything catalog", output[output.IndexOf("stays off")..]);
    }
}
