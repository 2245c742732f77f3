/*
 * End-to-end tests that drive Host.Play with scripted console commands and check the printed
 * transcript for how the cultivator's piece catalog follows settings: turning the mod off and on,
 * zero costs and disable lists, extra resources appended to a config file, and a client using the
 * shared definitions. Most facts split the transcript at a repeated command, so each part holds
 * only what followed one run of it.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace Wildroot.Tests.Jobs;

public class CatalogTests
{
    /// <summary>
    /// This is the prefix of a command that adds one JSON resource definition to the
    /// extra-resources file.
    /// </summary>
    const string Extras = "append Wildroot/extra-resources.cfg ";
    const string Oak = Extras + "{\"prefabName\":\"Oak1\",\"resourceName\":\"Wood\",\"resourceCost\":2,\"groundOnly\":true,\"pieceName\":\"Young oak\",\"pieceDescription\":\"An oak.\"}";

    /// <summary>
    /// Builds a ground-only definition whose piece name equals its prefab name, with the given
    /// material and cost.
    /// </summary>
    static string Extra(string prefab, string material, int cost) =>
        Extras + $"{{\"prefabName\":\"{prefab}\",\"resourceName\":\"{material}\",\"resourceCost\":{cost},\"groundOnly\":true,\"pieceName\":\"{prefab}\",\"pieceDescription\":\"x\"}}";

    [Fact]
    public void WildrootOffRestoresTheGameOwnValuesAndOnReappliesThem()
    {
        string[] parts = Host.Play("give CarrotSeeds 1", "equip Cultivator", "set Grid.Enabled false", "cultivate 3 3 3", "select sapling_carrot", "aim 3 3", "place",
            "set Growth.Crops.EnableCropOverrides true", "set Growth.Crops.CropGrowTimeMin 100", "set Growth.Crops.CropGrowTimeMax 100",
            "set General.Enabled false", "pieces", "prefab sapling_carrot", "time 150",
            "set General.Enabled true", "pieces", "prefab sapling_carrot").Split("> set General.Enabled");
        // With the mod off, the game's values are expected back: 21 pieces, a 4000–5000 s grow
        // time, and the carrot still a sapling after 150 s.
        Assert.Matches(@"restored \d+ native values", parts[1]);
        Assert.Contains("_CultivatorPieceTable (21):", parts[1]);
        Assert.DoesNotContain("RaspberryBush", parts[1]);
        Assert.Contains("plant grows in 4000-5000 s", parts[1]);
        Assert.DoesNotContain("+ Pickable_Carrot", parts[1]);
        // Turning it on again restores 50 pieces and the 100 s override, and the carrot is
        // expected to show up as grown.
        Assert.Contains("_CultivatorPieceTable (50):", parts[2]);
        Assert.Contains("plant grows in 100-100 s", parts[2]);
        Assert.Contains("+ Pickable_Carrot", parts[2]);
    }

    [Fact]
    public void ACostOfZeroAndTheDisablingSettingsTakePiecesOff()
    {
        string[] parts = Host.Play("give Raspberry 10", "equip Cultivator", "set Grid.Enabled false", "select RaspberryBush", "aim 3 3", "place",
            "set Catalog.Vanilla.Berries.RaspberryCost 0", "select RaspberryBush", "aim 3.1 3.2", "press Mouse2",
            "set Catalog.DisabledResourceNames Pickable_Stone, BlueberryBush", "set Catalog.EnableDebris false", "pieces",
            "set Catalog.Vanilla.Berries.RaspberryCost 3", "select RaspberryBush", "aim 3.1 3.2", "press Mouse2").Split("> set Catalog.Vanilla.Berries.RaspberryCost");
        // At cost 0 the bush is no longer a piece, and Mouse2 on the placed bush removes nothing.
        Assert.Contains("no piece RaspberryBush on this tool", parts[1]);
        Assert.DoesNotContain("- RaspberryBush", parts[1]);
        Assert.Contains("_CultivatorPieceTable (45):", parts[1]);
        // The disable list removes its named pieces, and turning debris off removes branch and
        // flint too, leaving 45 pieces.
        foreach (string gone in new[] { "BlueberryBush", "Pickable_Stone", "Pickable_Branch", "Pickable_Flint" }) Assert.DoesNotContain("  " + gone, parts[1]);
        Assert.Contains("selected RaspberryBush \"Raspberry\": Raspberry 3", parts[2]);
        Assert.Contains("- RaspberryBush", parts[2]);
    }

    [Fact]
    public void ExtraResourcesComeFromTheFileAndBadDefinitionsAreSkipped()
    {
        string output = Host.Play("equip Cultivator", "set Catalog.EnableExtraResources true", Oak, "select Oak1",
            Extra("Birch1", "Gold", 2), Extra("Beech1", "Wood", 0), Extra("RaspberryBush", "Wood", 1), Extras + "{\"prefabName\":\"Birch1\",",
            "select Oak1", "select Birch1", "select Beech1");
        // Oak1 stays selectable after the truncated last definition because a rejected file keeps
        // the earlier definitions. The gold birch, the zero-cost beech and the duplicate raspberry
        // are each skipped on their own.
        Assert.Equal(2, Regex.Count(output, "selected Oak1 \"Young oak\": Wood 2"));
        Assert.Contains("Skipped extra resource: Unresolved prefab/material or nonpositive cost", output);
        Assert.Contains("Extra resource RaspberryBush is already a catalog entry; skipped", output);
        Assert.Contains("Extra resources rejected; previous definitions kept", output);
        Assert.Contains("no piece Birch1 on this tool", output);
        Assert.Contains("no piece Beech1 on this tool", output);
    }

    [Fact]
    public void AClientUsesTheSharedDefinitionsAndWarnsOnceOfAnotherCatalog()
    {
        // The parts come before the first time command and after the 5 s, 6 s and 20 s steps. The
        // Oak1 added before switching to Client is usable, but Birch1, added after, is not.
        string[] parts = Host.Play("equip Cultivator", "set Catalog.EnableExtraResources true", Oak, "set Catalog.ServerFingerprint 0123456789abcdef",
            "role Client", "select Oak1", Extra("Birch1", "Wood", 1), "select Birch1", "time 5", "time 6", "time 20").Split("> time ");
        Assert.Contains("selected Oak1 \"Young oak\": Wood 2", parts[0]);
        Assert.Contains("no piece Birch1 on this tool", parts[0]);
        const string warning = "catalog differs from the server's (server 0123456789abcdef";
        // The fingerprint warning appears only after the 6 s step and is not repeated by 20 s.
        Assert.DoesNotContain(warning, parts[0] + parts[1]);
        Assert.Contains(warning, parts[2]);
        Assert.DoesNotContain(warning, parts[3]);
    }
}
