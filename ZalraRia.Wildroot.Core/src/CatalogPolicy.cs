/*
 * Builds the effective plant catalog from a baseline snapshot and a key-value settings source, and
 * answers related questions about biome enforcement, vine snapping and spawner visibility. Each
 * definition is classified into a section by its Id through a fixed table, falling back to its
 * Kind; the table also supplies the stem used to build per-plant setting keys. Apply reads the
 * global toggles once and maps every entry through Effective, which overrides costs, yields,
 * respawn and growth values per section, clamps them and may disable the entry. WithExtras then
 * appends extra resources to an effective snapshot, skipping prefabs already present. Numeric
 * reads go through Number, which reports rejected values to an optional warning list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZalraRia.Meadworks.Contracts;

namespace ZalraRia.Wildroot;

public static class CatalogPolicy
{
    /// <summary>
    /// Floor for every sapling growth time, both per-stem and for modded saplings: a configured 4
    /// becomes 10.
    /// </summary>
    public const double MinimumSaplingGrowth = 10;

    /// <summary>
    /// Settings key for the Ashlands crop flag; an absent key counts as true.
    /// </summary>
    public const string AshlandsCropsId = "Restrictions.AshlandsCrops";

    /// <summary>
    /// Maps a definition Id to its fixed section and the stem inserted into its setting keys, e.g.
    /// "RaspberryBush" reads "Catalog.Vanilla.Berries.RaspberryCost". Lookup is ordinal, so Ids
    /// must match case exactly ("sapling_Kale", not "sapling_kale"). Berries, Mushrooms, Flowers
    /// and Debris arise only from this table, so entries in those sections always have a non-empty
    /// stem.
    /// </summary>
    private static readonly Dictionary<string, (CatalogSection Section, string Stem)> Stems=
        new Dictionary<string, (CatalogSection, string)>(StringComparer.Ordinal)
    {
        ["RaspberryBush"]=(CatalogSection.Berries,"Raspberry"),
        ["BlueberryBush"]=(CatalogSection.Berries,"Blueberry"),
        ["CloudberryBush"]=(CatalogSection.Berries,"Cloudberry"),
        ["LingonberryBush"]=(CatalogSection.Berries,"Lingonberry"),
        ["Pickable_Mushroom"]=(CatalogSection.Mushrooms,"Mushroom"),
        ["Pickable_Mushroom_yellow"]=(CatalogSection.Mushrooms,"YellowMushroom"),
        ["Pickable_Mushroom_blue"]=(CatalogSection.Mushrooms,"BlueMushroom"),
        ["Pickable_SmokePuff"]=(CatalogSection.Mushrooms,"Smokepuff"),
        ["Pickable_Thistle"]=(CatalogSection.Flowers,"Thistle"),
        ["Pickable_Dandelion"]=(CatalogSection.Flowers,"Dandelion"),
        ["Pickable_Fiddlehead"]=(CatalogSection.Flowers,"Fiddlehead"),
        ["Pickable_Branch"]=(CatalogSection.Debris,"PickableBranch"),
        ["Pickable_Stone"]=(CatalogSection.Debris,"PickableStone"),
        ["Pickable_Flint"]=(CatalogSection.Debris,"PickableFlint"),
        ["sapling_barley"]=(CatalogSection.Crops,"Barley"),
        ["sapling_carrot"]=(CatalogSection.Crops,"Carrot"),
        ["sapling_flax"]=(CatalogSection.Crops,"Flax"),
        ["sapling_onion"]=(CatalogSection.Crops,"Onion"),
        ["sapling_seedcarrot"]=(CatalogSection.Crops,"SeedCarrot"),
        ["sapling_seedonion"]=(CatalogSection.Crops,"SeedOnion"),
        ["sapling_seedturnip"]=(CatalogSection.Crops,"SeedTurnip"),
        ["sapling_turnip"]=(CatalogSection.Crops,"Turnip"),
        ["sapling_magecap"]=(CatalogSection.Crops,"Magecap"),
        ["sapling_jotunpuffs"]=(CatalogSection.Crops,"JotunPuffs"),
        ["sapling_oat"]=(CatalogSection.Crops,"Oat"),
        ["sapling_poteitr"]=(CatalogSection.Crops,"Poteitr"),
        ["sapling_Kale"]=(CatalogSection.Crops,"Kale"),
        ["sapling_seedkale"]=(CatalogSection.Crops,"SeedKale"),
        ["Beech_Sapling"]=(CatalogSection.Saplings,"Beech"),
        ["Birch_Sapling"]=(CatalogSection.Saplings,"Birch"),
        ["Autumn_Birch_Sapling"]=(CatalogSection.Saplings,"AutumnBirch"),
        ["Ancient_Sapling"]=(CatalogSection.Saplings,"Ancient"),
        ["Ygga_Sapling"]=(CatalogSection.Saplings,"Ygga"),
        ["Ashwood_Sapling"]=(CatalogSection.Saplings,"Ashwood"),
        ["Oak_Sapling"]=(CatalogSection.Saplings,"Oak"),
        ["FirTree_Sapling"]=(CatalogSection.Saplings,"Fir"),
        ["FirTree_big_Sapling"]=(CatalogSection.Saplings,"Timberwood"),
        ["PineTree_Sapling"]=(CatalogSection.Saplings,"Pine")
    };

    /// <summary>
    /// Four offsets handed out by VineSnapPoints: one unit to each side at two heights below the
    /// origin.
    /// </summary>
    private static readonly Point3[] VineSnaps=
    [
        new(1,-0.5,0),
        new(-1,-0.5,0),
        new(1,-2,0),
        new(-1,-2,0)
    ];

    /// <summary>
    /// Prefabs whose spawners ShowsPickedSpawner may show; they are the same seven mushroom and
    /// flower Ids as in the table, matched case-sensitively.
    /// </summary>
    public static readonly IReadOnlyCollection<string> PickedSpawners=new HashSet<string>(StringComparer.Ordinal)
    {
        "Pickable_Mushroom",
        "Pickable_Mushroom_yellow",
        "Pickable_Mushroom_blue",
        "Pickable_SmokePuff",
        "Pickable_Thistle",
        "Pickable_Dandelion",
        "Pickable_Fiddlehead"
    };

    /// <summary>
    /// The table is checked first, so a known Id wins over its Kind; any other Kind, such as
    /// Pickable, gives None.
    /// </summary>
    public static CatalogSection Section(PlantDefinition definition)
    {
        if(definition==null)
        {
            throw new ArgumentNullException(nameof(definition));
        }

        if(Stems.TryGetValue(definition.Id,out var known))
        {
            return known.Section;
        }

        return definition.Kind switch
        {
            PlantKind.Vine=>CatalogSection.Vines,
            PlantKind.Decorative=>CatalogSection.MiscFlora,
            PlantKind.Sapling=>CatalogSection.Saplings,
            PlantKind.Crop=>CatalogSection.Crops,
            _=>CatalogSection.None
        };
    }

    /// <summary>
    /// Returns "" for a null definition or an Id not in the table; callers test Length to skip
    /// stem-based keys.
    /// </summary>
    public static string Stem(PlantDefinition definition)
    {
        return definition!=null&&Stems.TryGetValue(definition.Id,out var known)?known.Stem:"";
    }

    /// <summary>
    /// Returns the stored value when the key reads as a bool, else the fallback.
    /// </summary>
    private static bool Flag(ICatalogSettings s,string id,bool fallback)
    {
        return s.TryGet(id,out bool value)?value:fallback;
    }

    /// <summary>
    /// Tries the key as float, then int, then double, taking the first that succeeds. An absent key
    /// returns the fallback unchecked; a present value that is NaN, infinite or below min is
    /// replaced by the fallback and, if warnings is non-null, noted there. Scale reads pass min
    /// 1e-6, so a scale of 0 is rejected while other reads accept 0.
    /// </summary>
    private static double Number(ICatalogSettings s,string id,double fallback,IList<string> warnings,double min=0)
    {
        double value;
        if(s.TryGet(id,out float f))
        {
            value=f;
        }
        else if(s.TryGet(id,out int i))
        {
            value=i;
        }
        else if(s.TryGet(id,out double d))
        {
            value=d;
        }
        else
        {
            return fallback;
        }

        if(double.IsNaN(value)||double.IsInfinity(value)||value<min)
        {
            warnings?.Add(id+" out of range; kept "+fallback.ToString(CultureInfo.InvariantCulture));
            return fallback;
        }

        return value;
    }

    /// <summary>
    /// Splits on commas, trims and drops blanks, so "A, ,B" gives {"A","B"}; names are later
    /// compared case-sensitively against Prefab. A missing or whitespace value gives an empty set.
    /// </summary>
    public static ISet<string> DisabledNames(ICatalogSettings s)
    {
        var names=new HashSet<string>(StringComparer.Ordinal);
        if(!s.TryGet("Catalog.DisabledResourceNames",out string raw)||string.IsNullOrWhiteSpace(raw))
        {
            return names;
        }

        foreach(var name in raw.Split(','))
        {
            if(name.Trim().Length>0)
            {
                names.Add(name.Trim());
            }
        }

        return names;
    }

    public static bool CropOverrides(ICatalogSettings s)
    {
        return Flag(s,"Growth.Crops.EnableCropOverrides",false);
    }

    public static bool VineOverrides(ICatalogSettings s)
    {
        return Flag(s,"Growth.Vines.EnableVineOverrides",false);
    }

    /// <summary>
    /// Null while vine overrides are off; otherwise the configured distance or 1.8, with rejected
    /// values not reported.
    /// </summary>
    public static double? VineAttachDistance(ICatalogSettings s)
    {
        return VineOverrides(s)?Number(s,"Growth.Vines.VineAttachDistance",1.8,null):null;
    }

    /// <summary>
    /// Null unless crop overrides and OverrideModdedCrops (default true) are both on; then the
    /// global crop keys apply over defaults of 4000–5000 grow time, radius 0.5 and scale 0.9–1.1.
    /// </summary>
    public static GrowthOverride? ModdedCrop(ICatalogSettings s)
    {
        return CropOverrides(s)&&Flag(s,"Growth.Crops.OverrideModdedCrops",true)?CropGrowth(s,new GrowthOverride(4000,5000,.5,.9,1.1),null):null;
    }

    /// <summary>
    /// Gated only by its own flag, not by crop overrides. One grow time fills both bounds, floored
    /// at MinimumSaplingGrowth; scale max is raised to min, so min 3 and max 2 give 3 and 3.
    /// </summary>
    public static GrowthOverride? ModdedSapling(ICatalogSettings s)
    {
        if(!Flag(s,"Growth.Saplings.OverrideModdedSaplings",false))
        {
            return null;
        }

        double min=Math.Max(MinimumSaplingGrowth,Number(s,"Growth.Saplings.ModdedSaplingGrowthTime",3000,null));
        double scaleMin=Number(s,"Growth.Saplings.ModdedSaplingMinScale",.5,null,1e-6);
        double scaleMax=Math.Max(scaleMin,Number(s,"Growth.Saplings.ModdedSaplingMaxScale",2,null,1e-6));
        return new GrowthOverride(min,min,Number(s,"Growth.Saplings.ModdedSaplingGrowRadius",2,null),scaleMin,scaleMax);
    }

    /// <summary>
    /// Reads the five global crop keys over the values in current, so one set of keys serves every
    /// crop. Max is raised to min: min 6000 with max 5000 gives 6000 for both.
    /// </summary>
    private static GrowthOverride CropGrowth(ICatalogSettings s,GrowthOverride current,IList<string> warnings)
    {
        double min=Number(s,"Growth.Crops.CropGrowTimeMin",current.GrowMin,warnings);
        double max=Math.Max(min,Number(s,"Growth.Crops.CropGrowTimeMax",current.GrowMax,warnings));
        double scaleMin=Number(s,"Growth.Crops.CropMinScale",current.ScaleMin,warnings,1e-6);
        double scaleMax=Math.Max(scaleMin,Number(s,"Growth.Crops.CropMaxScale",current.ScaleMax,warnings,1e-6));
        double radius=Number(s,"Growth.Crops.CropGrowRadius",current.Radius,warnings);
        return new GrowthOverride(min,max,radius,scaleMin,scaleMax);
    }

    public static CatalogSnapshot Apply(
        CatalogSnapshot baseline,
        ICatalogSettings settings,
        IList<string> warnings=null)
    {
        if(baseline==null||settings==null)
        {
            throw new ArgumentNullException(nameof(baseline));
        }

        // Global toggles and the disabled set are read once here, not per entry. The result keeps
        // baseline order and count; disabled entries are rebuilt with enabled false, never
        // dropped.
        var disabled=DisabledNames(settings);
        var misc=Flag(settings,"Catalog.EnableMiscFlora",true);
        var debris=Flag(settings,"Catalog.EnableDebris",true);
        var crops=CropOverrides(settings);
        var vines=VineOverrides(settings);

        return new CatalogSnapshot(
            baseline.Entries
                .Select(d=>Effective(
                    d,
                    settings,
                    disabled,
                    misc,
                    debris,
                    crops,
                    vines,
                    warnings))
                .ToList());
    }

    private static PlantDefinition Effective(
        PlantDefinition d,
        ICatalogSettings s,
        ISet<string> disabled,
        bool misc,
        bool debris,
        bool crops,
        bool vines,
        IList<string> warnings)
    {
        // Starts from the definition's own values, so any field a section does not touch passes
        // through unchanged.
        var section=Section(d);
        var stem=Stem(d);
        var costs=d.Costs;
        var yield=d.Yield;
        var respawn=d.RespawnSeconds;
        var growMin=d.GrowMin;
        var growMax=d.GrowMax;
        var radius=d.Radius;
        var min=d.ScaleMin;
        var max=d.ScaleMax;
        var enabled=d.Enabled;

        switch(section)
        {
            case CatalogSection.Berries:
            case CatalogSection.Mushrooms:
            case CatalogSection.Flowers:
            case CatalogSection.Debris:
                // Prefix is built from the section name, so a Smokepuff cost key reads
                // "Catalog.Vanilla.Mushrooms.SmokepuffCost".
                string vanilla=section==CatalogSection.Debris?
                    "Catalog.Vanilla.Debris.":
                    "Catalog.Vanilla."+section+".";
                // The fallback is the current first cost amount, so an absent key keeps the price;
                // a value that rounds to 0 or below disables the entry instead.
                costs=Cost(
                    costs,
                    Number(s,vanilla+stem+"Cost",FirstAmount(costs),warnings),
                    ref enabled);
                // The cast truncates toward zero: 2.9 becomes 2.
                yield=(int)Number(s,vanilla+stem+"Return",yield,warnings);
                // Respawn is held in seconds but configured in minutes: 1800 s gives a fallback of
                // 30, and a setting of 45 yields 2700 s.
                respawn=Number(
                    s,
                    vanilla+stem+"RespawnTime",
                    respawn/60,
                    warnings)*60;
                // The debris toggle can only disable, never re-enable an entry Cost already
                // disabled.
                if(section==CatalogSection.Debris&&!debris)
                {
                    enabled=false;
                }
                break;
            case CatalogSection.Crops:
                // Only known stems are touched; crops without a table entry keep their baseline
                // values in this path.
                if(crops&&stem.Length>0)
                {
                    costs=Cost(
                        costs,
                        Number(
                            s,
                            "Catalog.Vanilla.Crops."+stem+"Cost",
                            FirstAmount(costs),
                            warnings),
                        ref enabled);
                    yield=(int)Number(
                        s,
                        "Catalog.Vanilla.Crops."+stem+"Return",
                        yield,
                        warnings);
                    // The entry's own values serve only as fallbacks; any global crop key that is
                    // set applies to all known crops alike.
                    var growth=CropGrowth(
                        s,
                        new GrowthOverride(growMin,growMax,radius,min,max),
                        warnings);
                    growMin=growth.GrowMin;
                    growMax=growth.GrowMax;
                    radius=growth.Radius;
                    min=growth.ScaleMin;
                    max=growth.ScaleMax;
                }
                break;
            case CatalogSection.Saplings:
                // Sapling keys apply without any enabling toggle.
                if(stem.Length>0)
                {
                    // One growth time sets both bounds, floored at MinimumSaplingGrowth.
                    growMin=growMax=Math.Max(
                        MinimumSaplingGrowth,
                        Number(s,"Growth.Saplings."+stem+"GrowthTime",growMin,warnings));
                    radius=Number(
                        s,
                        "Growth.Saplings."+stem+"GrowRadius",
                        radius,
                        warnings);
                    min=Number(
                        s,
                        "Growth.Saplings."+stem+"MinScale",
                        min,
                        warnings,
                        1e-6);
                    max=Math.Max(
                        min,
                        Number(
                            s,
                            "Growth.Saplings."+stem+"MaxScale",
                            max,
                            warnings,
                            1e-6));
                }
                break;
            case CatalogSection.Vines:
                // All vines share one set of global keys, with no per-stem variants; respawn uses
                // the same minutes-to-seconds conversion as above.
                if(vines)
                {
                    growMin=growMax=Number(s,"Growth.Vines.VineGrowthTime",growMin,warnings);
                    radius=Number(s,"Growth.Vines.VineGrowRadius",radius,warnings);
                    respawn=Number(
                        s,
                        "Growth.Vines.VineBerryRespawnTime",
                        respawn/60,
                        warnings)*60;
                    yield=(int)Number(
                        s,
                        "Growth.Vines.VineBerryReturn",
                        yield,
                        warnings);
                }
                break;
            case CatalogSection.MiscFlora:
                // MiscFlora covers Decorative kinds not in the table.
                if(!misc)
                {
                    enabled=false;
                }
                break;
        }

        // Checked by Prefab, not Id, and after the section logic, so a listed prefab ends disabled
        // whatever its section set; nothing here re-enables an entry that starts disabled.
        if(disabled.Contains(d.Prefab))
        {
            enabled=false;
        }

        // Id, prefabs, kind, harvest item and Free are copied unchanged.
        return new PlantDefinition(
            d.Id,
            d.Prefab,
            d.GrownPrefab,
            d.Kind,
            costs,
            d.HarvestItem,
            yield,
            growMin,
            growMax,
            respawn,
            radius,
            min,
            max,
            enabled,
            d.Free);
    }

    /// <summary>
    /// Only crops, saplings and vines can be biome-restricted; native prefabs default to enforced,
    /// others to not enforced.
    /// </summary>
    public static bool EnforcesBiome(PlantDefinition definition,bool nativePrefab,ICatalogSettings s)
    {
        if(definition==null||s==null)
        {
            throw new ArgumentNullException(nameof(definition));
        }

        if(definition.Kind!=PlantKind.Crop&&definition.Kind!=PlantKind.Sapling&&definition.Kind!=PlantKind.Vine)
        {
            return false;
        }

        return nativePrefab?Flag(s,"Restrictions.EnforceBiomesVanilla",true):Flag(s,"Restrictions.EnforceBiomes",false);
    }

    public static bool AshlandsCrops(ICatalogSettings s)
    {
        return Flag(s??throw new ArgumentNullException(nameof(s)),AshlandsCropsId,true);
    }

    public static int? ReferenceBiome(string prefab,ICatalogSettings s)
    {
        // Forwards the prefab with the Ashlands flag; a null settings source throws in
        // AshlandsCrops.
        return ReferenceTraits.Biome(prefab,AshlandsCrops(s));
    }

    /// <summary>
    /// Copies the entries and appends each non-null extra as a Decorative definition whose Id and
    /// Prefab are both the extra's prefab. Prefabs already seen, among existing entries or earlier
    /// extras, are skipped with a warning, so the first occurrence wins.
    /// </summary>
    public static CatalogSnapshot WithExtras(
        CatalogSnapshot effective,
        IReadOnlyList<ExtraResourceDefinition> extras,
        ICatalogSettings s,
        IList<string> warnings=null)
    {
        if(effective==null||extras==null||s==null)
        {
            throw new ArgumentNullException(nameof(effective));
        }

        var disabled=DisabledNames(s);
        var output=effective.Entries.ToList();
        var prefabs=new HashSet<string>(output.Select(e=>e.Prefab),StringComparer.Ordinal);
        foreach(var extra in extras)
        {
            if(extra==null)
            {
                continue;
            }

            if(!prefabs.Add(extra.Prefab))
            {
                warnings?.Add("Extra resource "+extra.Prefab+" is already a catalog entry; skipped");
                continue;
            }

            // One cost of the extra's material and amount, zero yield, growth and respawn, and
            // radius and scale of 1. Only the disabled-names list sets enabled here; the
            // misc-flora toggle Apply uses is not consulted.
            output.Add(new PlantDefinition(
                extra.Prefab,
                extra.Prefab,
                "",
                PlantKind.Decorative,
                new[]{new ResourceCost(extra.Material,extra.Cost)},
                "",
                0,
                0,
                0,
                0,
                1,
                1,
                1,
                !disabled.Contains(extra.Prefab),
                false));
        }

        return new CatalogSnapshot(output);
    }

    public static IReadOnlyList<Point3> VineSnapPoints(PlantDefinition definition,ICatalogSettings s)
    {
        if(definition==null||s==null)
        {
            throw new ArgumentNullException(nameof(definition));
        }

        // Requires the exact Id "vines"; snapping defaults on. Every call returns the same shared
        // array instance.
        return definition.Id=="vines"&&Flag(s,"Catalog.SnappableVines",true)
            ?VineSnaps
            :Array.Empty<Point3>();
    }

    public static bool ShowsPickedSpawner(string prefab,ICatalogSettings s)
    {
        // Returns false rather than throwing on null input; the flag defaults to true.
        return s!=null&&prefab!=null&&PickedSpawners.Contains(prefab)&&Flag(s,"Catalog.ShowPickableSpawners",true);
    }

    private static double FirstAmount(IReadOnlyList<ResourceCost> costs)
    {
        // Gives 0 for an empty list, which Cost then returns untouched anyway.
        return costs.Count>0?costs[0].Amount:0;
    }

    /// <summary>
    /// Replaces only the first cost. Rounds with Math.Round's default to-even mode (2.5 gives 2,
    /// 3.5 gives 4) and caps at int.MaxValue before the cast. A result of zero or less disables the
    /// entry through the ref and keeps the old costs; an empty list is returned with enabled
    /// unchanged.
    /// </summary>
    private static IReadOnlyList<ResourceCost> Cost(IReadOnlyList<ResourceCost> costs,double amount,ref bool enabled)
    {
        if(costs.Count==0)
        {
            return costs;
        }

        var wholeAmount=(int)Math.Min(int.MaxValue,Math.Round(amount));
        if(wholeAmount<=0)
        {
            enabled=false;
            return costs;
        }

        var output=costs.ToList();
        output[0]=new ResourceCost(costs[0].ItemId,wholeAmount);
        return output;
    }
}
