/*
 * Derives per-piece behaviour flags from a plant definition and settings, rewrites tree drop
 * tables when seed overrides are on, and formats growth timers for hover text. PiecePolicies
 * reuses CatalogPolicy's section lookup and crop-override switch, so its classification matches
 * the catalog's. Every flag read falls back to a default when its key is absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Wildroot;

/// <summary>
/// Immutable flag set produced by PiecePolicies.For.
/// </summary>
public readonly struct PiecePolicy
{
    public bool Targetable { get; }
    public bool Removable { get; }
    public bool RecoverResources { get; }
    public bool ToleratesEnvironment { get; }
    public bool GroundOnly { get; }
    public bool RequiresCultivation { get; }
    public bool RequiresSunlight { get; }
    public bool RequiresGrowthSpace { get; }

    public PiecePolicy(
        bool targetable,
        bool removable,
        bool recover,
        bool tolerates,
        bool groundOnly,
        bool cultivation,
        bool sunlight,
        bool growthSpace)
    {
        Targetable=targetable;
        Removable=removable;
        RecoverResources=recover;
        ToleratesEnvironment=tolerates;
        GroundOnly=groundOnly;
        RequiresCultivation=cultivation;
        RequiresSunlight=sunlight;
        RequiresGrowthSpace=growthSpace;
    }
}

public static class PiecePolicies
{
    private static bool Flag(ICatalogSettings s,string id,bool fallback)
    {
        return s.TryGet(id,out bool value)?value:fallback;
    }

    public static PiecePolicy For(PlantDefinition definition,ICatalogSettings s)
    {
        if(definition==null||s==null)
        {
            throw new ArgumentNullException(nameof(definition));
        }

        var section=CatalogPolicy.Section(definition);
        var overrideCrop=CatalogPolicy.CropOverrides(s);
        var crop=section==CatalogSection.Crops;
        var pickable=definition.Kind==PlantKind.Pickable;

        // While crop overrides are off, crops are always targetable and require cultivation,
        // sunlight and space; the crop-specific keys take effect only once overrides are on.
        var targetable=crop
            ?!overrideCrop||Flag(s,"Growth.Crops.EnemiesTargetCrops",true)
            :Flag(s,"Restrictions.EnemiesTargetPieces",true);
        var removable=section!=CatalogSection.MiscFlora||Flag(s,"Restrictions.CanRemoveFlora",false);
        var recover=(
            section==CatalogSection.Berries||
            section==CatalogSection.Mushrooms||
            section==CatalogSection.Flowers)&&
            Flag(s,"Restrictions.RecoverResources",false);
        // False by default, since shielding is required unless the key says otherwise.
        var tolerate=!Flag(s,"Restrictions.PlantsRequireShielding",true);
        // PlaceAnywhere never applies to mushrooms, flowers or crops.
        var any=Flag(s,"Restrictions.PlaceAnywhere",false)&&
            section!=CatalogSection.Mushrooms&&
            section!=CatalogSection.Flowers&&
            !crop;
        var anyAllowed=definition.Prefab=="FernAshlands"||
            definition.Prefab=="Pickable_Branch"||
            definition.Prefab=="Pickable_Stone"||
            definition.Prefab=="Pickable_Flint";
        // With PlaceAnywhere on, a berry bush gets GroundOnly false, but the four prefabs listed
        // above keep GroundOnly true.
        var ground=!any||anyAllowed;
        // For non-crops, cultivation depends on Kind Pickable rather than section, and only when
        // RequireCultivation is set.
        var cultivation=crop
            ?!overrideCrop||Flag(s,"Growth.Crops.CropsRequireCultivation",true)
            :pickable&&Flag(s,"Restrictions.RequireCultivation",false);
        // Placing anywhere drops the sunlight and growth-space requirements for every piece it
        // affects.
        var sunlight=!any&&
            (!crop||!overrideCrop||Flag(s,"Growth.Crops.CropsRequireSunlight",true));
        var space=!any&&
            (!crop||!overrideCrop||Flag(s,"Growth.Crops.CropsRequireGrowthSpace",true));
        return new PiecePolicy(
            targetable,
            removable,
            recover,
            tolerate,
            ground,
            cultivation,
            sunlight,
            space);
    }

    /// <summary>
    /// True only for the four pickable sections when ResourcesSpawnEmpty is set; a null definition
    /// throws inside Section.
    /// </summary>
    public static bool SpawnsEmpty(PlantDefinition definition,ICatalogSettings s)
    {
        var section=CatalogPolicy.Section(definition);
        return (
                section==CatalogSection.Berries||
                section==CatalogSection.Mushrooms||
                section==CatalogSection.Flowers||
                section==CatalogSection.Debris)&&
            Flag(s,"Restrictions.ResourcesSpawnEmpty",false);
    }
}

public readonly struct DropEntry
{
    public string Item { get; }
    public int StackMin { get; }
    public int StackMax { get; }

    public DropEntry(string item,int stackMin,int stackMax)
    {
        Item=item;
        StackMin=stackMin;
        StackMax=stackMax;
    }
}

public sealed class DropTableValues
{
    public int Min { get; }
    public int Max { get; }
    public double Chance { get; }
    public bool OneOfEach { get; }
    public IReadOnlyList<DropEntry> Entries { get; }
    public DropTableValues(int min,int max,double chance,bool oneOfEach,IReadOnlyList<DropEntry> entries)
    {
        Min=min;
        Max=max;
        Chance=chance;
        OneOfEach=oneOfEach;
        // Entries are copied into a new read-only list, detaching them from the caller's list.
        Entries=new List<DropEntry>(entries).AsReadOnly();
    }
}

public static class TreeDropPolicy
{
    public static readonly IReadOnlyCollection<string> SeedItems=new HashSet<string>(StringComparer.Ordinal)
    {
        "BeechSeeds",
        "BirchSeeds",
        "Acorn",
        "PineCone",
        "FirCone",
        "FirConeFrost",
        "AncientSeed",
        "Sap"
    };

    /// <summary>
    /// Returns the original table unless Drops.EnableSeedOverrides is true; otherwise Min, Max,
    /// Chance and OneOfEach are all replaced from settings rather than merged.
    /// </summary>
    public static DropTableValues Apply(DropTableValues original,ICatalogSettings s)
    {
        if(original==null||s==null)
        {
            throw new ArgumentNullException(nameof(original));
        }

        if(!(s.TryGet("Drops.EnableSeedOverrides",out bool enabled)&&enabled))
        {
            return original;
        }

        // Reads int-typed values only; anything else falls back.
        int Number(string id,int fallback)
        {
            return s.TryGet(id,out int value)?value:fallback;
        }

        // Negatives clamp to 0 and each max is raised to its min: treeDropMin 4 with treeDropMax 2
        // gives 4–4.
        var min=Math.Max(0,Number("Drops.treeDropMin",1));
        var max=Math.Max(min,Number("Drops.treeDropMax",3));
        var seedMin=Math.Max(0,Number("Drops.seedDropMin",1));
        var seedMax=Math.Max(seedMin,Number("Drops.seedDropMax",2));
        double chance;
        // Chance is read only as a float; NaN resets to 0.5, then the value is clamped to 0–1, so
        // 1.7 becomes 1.
        if(s.TryGet("Drops.dropChance",out float rawChance))
        {
            chance=rawChance;
        }
        else
        {
            chance=.5;
        }
        if(double.IsNaN(chance))
        {
            chance=.5;
        }
        chance=Math.Min(1,Math.Max(0,chance));
        // Seed-item rows get the seed stack range; other rows pass through, order kept.
        var rows=original.Entries
            .Select(e=>SeedItems.Contains(e.Item)?new DropEntry(e.Item,seedMin,seedMax):e)
            .ToList();
        return new DropTableValues(
            min,
            max,
            chance,
            s.TryGet("Drops.oneOfEach",out bool one)&&one,
            rows);
    }
}

public static class HoverTimer
{
    /// <summary>
    /// NaN input throws; remaining time at or below 0 returns "" even in percentage mode.
    /// Percentages floor the clamped fraction, so 0.999 gives "99%". Time rounds up to whole
    /// seconds: 3725.2 becomes 3726, giving "1h 2m 6s", and 59.1 gives "1m 0s"; only zero hours or
    /// minutes are dropped from the front.
    /// </summary>
    public static string Format(double remainingSeconds,double fraction,bool asPercentage)
    {
        if(double.IsNaN(remainingSeconds))
        {
            throw new ArgumentException("Invalid growth timer");
        }

        if(double.IsNaN(fraction))
        {
            throw new ArgumentException("Invalid growth timer");
        }

        if(remainingSeconds<=0)
        {
            return "";
        }

        if(asPercentage)
        {
            var percent=Math.Floor(Math.Min(1,Math.Max(0,fraction))*100);
            return percent.ToString(System.Globalization.CultureInfo.InvariantCulture)+"%";
        }

        long total=(long)Math.Ceiling(remainingSeconds);
        long hours=total/3600;
        long minutes=(total%3600)/60;
        long seconds=total%60;
        if(hours<=0)
        {
            if(minutes<=0)
            {
                return seconds+"s";
            }

            return minutes+"m "+seconds+"s";
        }

        return hours+"h "+minutes+"m "+seconds+"s";
    }
}
