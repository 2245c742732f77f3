/*
 * Checks how Wildroot's displayed text follows Presentation.Language and how the English reference
 * file is exported, each test in a fresh config folder.
 */
using System.IO;
using Xunit;

namespace Wildroot.Tests.Jobs;

public class LanguageTests
{
    [Fact]
    public void ANamedLanguageOverridesWildrootsTextWithEnglishBehindIt()
    {
        string config = Host.NewConfig();
        Directory.CreateDirectory(Path.Combine(config, "Wildroot", "localization"));
        // The German file supplies only two keys: the HUD must show its grid_title, and the menu
        // its menu_on. The ui plugin is switched off before the menu is read, and switching back
        // to English restores "Wildroot: on".
        File.WriteAllText(Path.Combine(config, "Wildroot", "localization", "German.json"), """{"grid_title": "Pflanzraster", "menu_on": "Wildroot: an"}""");
        string output = Host.PlayIn(config, "equip Cultivator", "select sapling_carrot", "hud", "set Presentation.Language German", "hud",
            "plugin com.cyribex.crucible.ui off", "menu", "set Presentation.Language English", "menu");
        Assert.Contains("grid panel: Planting grid | 2 × 2 = 4", output);
        Assert.Contains("grid panel: Pflanzraster | 2 × 2 = 4", output);
        Assert.Contains("menu wildroot: Wildroot: an", output);
        Assert.Contains("menu wildroot: Wildroot: on", output);
    }

    [Fact]
    public void TheEnglishReferenceIsExportedOnceAndTheSwitchResets()
    {
        string config = Host.NewConfig();
        string output = Host.PlayIn(config, "set Presentation.ExportEnglishReference true", "get Presentation.ExportEnglishReference");
        // The switch must not read back as true after being set, compared ignoring case. The
        // exported file under Wildroot/localization must hold the English grid_title text.
        Assert.DoesNotContain("Presentation.ExportEnglishReference = True", output, System.StringComparison.OrdinalIgnoreCase);
        string reference = File.ReadAllText(Path.Combine(config, "Wildroot", "localization", "English.reference.json"));
        Assert.Contains("\"grid_title\": \"Planting grid\"", reference);
    }
}
