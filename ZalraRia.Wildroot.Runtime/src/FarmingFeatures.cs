/*
 * Extends the game's farming skill. FarmingFeatures registers a farming experience scale and a
 * skill page through CyribexSkills, and adds seed recipes that start disabled; Update later
 * switches them on or off from the settings. The Harmony patches hold the crop being planted or
 * previewed in one shared static scope, so that FarmingExperience.Scale can weigh skill gains by
 * it. Other patches tag plants the local player places with the planter and level, shorten their
 * grow time, rebuild plant traits from the prefab before each health update, and credit rain
 * growth by moving the stored plant time back. FarmingExperience.Begin and End must be paired, and
 * only the caller whose Begin returned true closes the scope. PlanterMark's placing flag is set
 * around PlacePiece so that SetCreator can tell a local placement.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ZalraRia.Cyribex.Crucible;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;

namespace ZalraRia.Wildroot.Runtime;

/// Registers the farming skill's experience scale and skill page, and the
/// seed crafting recipes, which follow the SeedCrafting setting.
internal sealed class FarmingFeatures : IDisposable {
    private readonly WildrootConfig settings;
    private readonly LocalizationLoader? text;
    /// <summary>
    /// Handle returned by RegisterExperience; Dispose releases it and sets it to null, so a second
    /// Dispose does nothing.
    /// </summary>
    private IDisposable? experience;
    private IDisposable? page;
    /// <summary>
    /// Last value computed by Update; it stays false until Update first runs, so no seed recipe is
    /// craftable before then.
    /// </summary>
    private bool recipesOn;
    /// <summary>
    /// Holds only recipes that ItemManager accepted, so Update and Dispose touch exactly the
    /// registered ones.
    /// </summary>
    private readonly List<CustomRecipe> recipes = new();

    /// <summary>
    /// Registration happens at construction; every recipe is built with Enabled = false and needs
    /// seed.Cost of the crop item, with no per-level amount.
    /// </summary>
    internal FarmingFeatures(WildrootConfig settings, LocalizationLoader? text) {
        this.settings = settings;
        this.text = text;
        experience = CyribexSkills.RegisterExperience("com.cyribex.wildroot", global::Skills.SkillType.Farming,
            FarmingExperience.Scale);
        page = CyribexSkills.RegisterPage("com.cyribex.wildroot", global::Skills.SkillType.Farming, Page);
        foreach (SeedRecipe seed in SeedRecipes.All) {
            CustomRecipe recipe = new(new RecipeConfig {
                Name = seed.Name,
                Item = seed.Seed,
                Amount = seed.Amount,
                CraftingStation = seed.Station,
                MinStationLevel = seed.StationLevel,
                Enabled = false,
                Requirements = new[] { new RequirementConfig(seed.Crop, seed.Cost, 0, true) }
            });
            // A recipe the manager refuses is not kept, so it is never enabled or removed later.
            if (ItemManager.Instance.AddRecipe(recipe))
                recipes.Add(recipe);
        }
    }

    internal bool RecipesEnabled => recipesOn;
    internal IReadOnlyList<CustomRecipe> Recipes => recipes;

    /// <summary>
    /// Meant to be called repeatedly. Recipes are enabled only while a plugin instance exists,
    /// gameplay is available, the settings are active and SeedCrafting.Enabled (default true) is
    /// on.
    /// </summary>
    internal void Update() {
        Plugin? plugin = Plugin.Instance;
        recipesOn = plugin != null && plugin.GameplayAvailable && settings.Active &&
            settings.Get("SeedCrafting.Enabled", true);
        foreach (CustomRecipe custom in recipes) {
            // Recipe is null until the game builds it, and the Unity bool check skips destroyed
            // objects; the flag is written only when it differs.
            if (custom.Recipe is { } recipe && recipe && recipe.m_enabled != recipesOn)
                recipe.m_enabled = recipesOn;
        }
    }

    /// <summary>
    /// Builds the farming skill page. When the farming rules are off, it shows the base stamina and
    /// reach lines, a generic bonus note and an off notice. player! is passed on unchecked because
    /// HarvestAttack tests the player itself.
    /// </summary>
    private IReadOnlyList<SkillPageLine> Page(global::Player? player, float level) {
        List<SkillPageLine> lines = new();
        FarmingRules rules = FarmingState.Rules;
        if (!rules.Enabled) {
            Game(lines, player!, level);
            lines.Add(new SkillPageLine(T("farm_bonus_any"), false, T("farm_bonus_title"),
                T("farm_bonus_any_tip")));
            lines.Add(new SkillPageLine(T("farm_off"), false, "", ""));
            return lines;
        }
        lines.Add(new SkillPageLine(T("farm_about"), false, "", ""));
        Game(lines, player!, level);
        // The bonus chance is the rules' chance, taken from the native bonus chance, scaled by the
        // level factor.
        lines.Add(new SkillPageLine(F("farm_bonus",
                FarmingPage.Percent(FarmingPerks.Factor(level) *
                    FarmingPerks.BonusChance(rules, FarmingPerks.NativeBonusChance))), false,
            T("farm_bonus_title"), T("farm_bonus_tip")));
        // The seed, growth and spacing lines appear only when their value at level 100 is
        // positive.
        if (rules.SeedReturnChanceAt100 > 0f)
            lines.Add(new SkillPageLine(F("farm_seed",
                    FarmingPage.Percent(FarmingPerks.SeedReturnChance(rules, level))), false,
                T("farm_seed_title"), T("farm_seed_tip")));
        if (rules.GrowthSpeedAt100 > 0f)
            lines.Add(new SkillPageLine(F("farm_growth",
                    FarmingPage.Percent(FarmingPerks.Share(rules.GrowthSpeedAt100, level))), false,
                T("farm_growth_title"), rules.RainGrowthBonus > 0f
                    ? F("farm_growth_tip_rain", Number(rules.RainGrowthBonus))
                    : T("farm_growth_tip")));
        if (rules.GrowSpaceReductionAt100 > 0f)
            lines.Add(new SkillPageLine(F("farm_spacing",
                    FarmingPage.Percent(Math.Min(FarmingPerks.MaxSpaceReduction, FarmingPerks.Share(rules.GrowSpaceReductionAt100, level)))),
                false, T("farm_spacing_title"), T("farm_spacing_tip")));
        lines.Add(new SkillPageLine(T("farm_perks"), true, "", ""));
        // Shows the localized alternate-place key, or "Shift" while localization is not yet
        // available.
        string shiftKey = Key("$KEY_AltPlace", "Shift");
        // Own adds a note naming the setting when that feature's own toggle is off, so a perk can
        // show as unlocked but switched off.
        Perk(lines, level, T("farm_row3"), rules.RowOfThreeLevel,
            F("farm_row_tip", 3, shiftKey) + Own(rules.RowPlanting, "RowPlanting"));
        Perk(lines, level, T("farm_row5"), rules.RowOfFiveLevel,
            F("farm_row_tip", 5, shiftKey) + Own(rules.RowPlanting, "RowPlanting"));
        Perk(lines, level, T("farm_replant"), rules.AutoReplantLevel,
            T("farm_replant_tip") + Own(rules.AutoReplant, "AutoReplant"));
        Perk(lines, level, T("farm_heat"), rules.HeatToleranceLevel, T("farm_heat_tip"));
        Perk(lines, level, T("farm_cold"), rules.ColdToleranceLevel, T("farm_cold_tip"));
        return lines;
    }

    /// <summary>
    /// Lines that describe base-game farming. Stamina shows half the level factor, so a factor of 1
    /// reads as 50%.
    /// </summary>
    private void Game(List<SkillPageLine> lines, global::Player player, float level) {
        float factor = FarmingPerks.Factor(level);
        lines.Add(new SkillPageLine(F("farm_stamina", FarmingPage.Percent(.5f * factor)), false,
            T("farm_stamina_title"), T("farm_stamina_tip")));
        // With no harvesting item in the inventory, a generic scythe line replaces the reach line.
        global::Attack? attack = HarvestAttack(player, out string name);
        if (attack is null) {
            lines.Add(new SkillPageLine(T("farm_scythe_any"), false, T("farm_scythe_title"),
                T("farm_scythe_any_tip")));
            return;
        }
        // Mathf.Lerp clamps the factor to 0..1; for example, radii of 2 and 4 at factor 0.5 give a
        // reach of 3.
        float reach = UnityEngine.Mathf.Lerp(attack.m_harvestRadius,
            attack.m_harvestRadiusMaxLevel, factor);
        lines.Add(new SkillPageLine(F("farm_reach", name, Number(reach)), false, name,
            T("farm_reach_tip")));
    }

    /// <summary>
    /// Returns the first inventory item whose primary attack harvests, or else whose secondary
    /// attack does, with its localized name. A missing player or no such item gives null and an
    /// empty name.
    /// </summary>
    private static global::Attack? HarvestAttack(global::Player player, out string name) {
        name = "";
        if (!player)
            return null;
        foreach (global::ItemDrop.ItemData item in player.GetInventory().GetAllItems()) {
            global::Attack? attack = item.m_shared.m_attack is { m_harvest: true }
                ? item.m_shared.m_attack
                : item.m_shared.m_secondaryAttack is { m_harvest: true }
                    ? item.m_shared.m_secondaryAttack : null;
            if (attack is not null) {
                name = global::Localization.instance is null
                    ? item.m_shared.m_name : global::Localization.instance.Localize(item.m_shared.m_name);
                return attack;
            }
        }
        return null;
    }

    /// <summary>
    /// PerkLine returns null when there is nothing to show, and then no line is added.
    /// </summary>
    private void Perk(List<SkillPageLine> lines, float level, string name, int perkLevel, string tip) {
        string? label = FarmingPage.PerkLine(name, perkLevel, level, T("farm_unlocked"),
            T("farm_at_level"));
        if (label is not null)
            lines.Add(new SkillPageLine(label, false, name, tip));
    }

    private string Own(bool on, string setting) =>
        on ? "" : " " + F("farm_switch_off", setting);

    private static string Key(string token, string fallback) =>
        global::Localization.instance is { } localize ? localize.Localize(token) : fallback;
    /// <summary>
    /// Both helpers fall back to the raw key when there is no loader or it returns null.
    /// </summary>
    private string T(string key) => text?.Text(key) ?? key;
    private string F(string key, params object[] arguments) => text?.Format(key, arguments) ?? key;
    /// <summary>
    /// At most one decimal, with invariant digits: 1.5 gives "1.5" and 2 gives "2".
    /// </summary>
    private static string Number(float value) => value.ToString("0.#", CultureInfo.InvariantCulture);

    /// <summary>
    /// Each native recipe is disabled before removal, so the game's copy is not left craftable.
    /// Clearing the list and the flag makes RecipesEnabled read false afterwards.
    /// </summary>
    public void Dispose() {
        experience?.Dispose(); experience = null;
        page?.Dispose(); page = null;
        foreach (CustomRecipe recipe in recipes) {
            if (recipe.Recipe is { } native && native)
                native.m_enabled = false;
            ItemManager.Instance.RemoveRecipe(recipe);
        }
        recipes.Clear();
        recipesOn = false;
    }
}

/// Holds the crop being worked while farming experience is raised, so the
/// experience scale can weigh it by the crop's value and by first pickings.
internal static class FarmingExperience {
    /// <summary>
    /// One reused instance; the static scope field points to it while a scope is open and is null
    /// otherwise.
    /// </summary>
    private sealed class Scope {
        internal CropInfo? Crop;
        internal string? Discover;
    }
    private static readonly Scope current = new();
    private static Scope? scope;

    internal const string PickedKey = "wildroot.farm.picked";

    /// <summary>
    /// Returns false without changing anything while a scope is open, so nested callers keep the
    /// outer crop. The result must be passed to End.
    /// </summary>
    internal static bool Begin(CropInfo? crop, string? discover) {
        if (scope is not null)
            return false;
        current.Crop = crop;
        current.Discover = discover;
        scope = current;
        return true;
    }

    internal static void End(bool opened) {
        if (opened)
            scope = null;
    }

    /// <summary>
    /// Called with the skill system's factor, which is returned unchanged when farming is off or no
    /// scope is open. Discover is cleared before it is used, so only the first raise in a scope can
    /// count as a first picking.
    /// </summary>
    internal static float Scale(global::Player? player, float factor) {
        FarmingRules rules = FarmingState.Rules;
        Scope? current = scope;
        if (!rules.Enabled || current is null)
            return factor;
        bool discovered = false;
        string? discover = current.Discover;
        current.Discover = null;
        if (discover is not null) {
            // The picked record lives in the player's custom data under PickedKey. It is
            // rewritten, and the gain counted as a discovery, only when FarmingXp.Discover reports
            // a change.
            player!.m_customData.TryGetValue(PickedKey, out string? picked);
            (bool changed, string value) = FarmingXp.Discover(picked, discover);
            if (changed) {
                player.m_customData[PickedKey] = value;
                discovered = true;
            }
        }
        // Crop value comes from CropIndex; a null crop is passed on as is.
        return factor * FarmingXp.Scale(rules, CropIndex.Value(current.Crop), discovered);
    }

    /// Raises farming by one point when the local player plants a piece,
    /// scaled by the crop that piece grows.
    internal static void Planted(global::Player actor, global::Piece piece) {
        // Only the local player's planting raises the skill.
        if (!actor || actor != global::Player.m_localPlayer)
            return;
        // A null discover value means planting never counts as a first picking. The finally block
        // closes the scope even if RaiseSkill throws.
        bool opened = Begin(CropIndex.OfPlant(PlacementBackend.PrefabName(piece.gameObject)), null);
        try {
            actor.RaiseSkill(global::Skills.SkillType.Farming, 1f);
        } finally { End(opened); }
    }

    /// Keeps the selected plant's crop in scope while the local player's
    /// placement ghost is updated.
    [HarmonyLib.HarmonyPatch(typeof(global::Player), "UpdatePlacement")]
    private static class PlacementScope {
        /// <summary>
        /// Opens a scope only for the local player with a placement ghost, with farming active and
        /// a selected piece that has a Plant. __state records whether this call opened it.
        /// </summary>
        private static void Prefix(global::Player __instance, out bool __state) {
            __state = false;
            if (__instance != global::Player.m_localPlayer || !Ghost(__instance) || !FarmingState.Active)
                return;
            global::Piece piece = __instance.GetSelectedPiece();
            if (!piece || !piece.GetComponent<global::Plant>())
                return;
            __state = Begin(CropIndex.OfPlant(PlacementBackend.PrefabName(piece.gameObject)), null);
        }

        /// <summary>
        /// Harmony runs the finalizer even on exceptions; the scope is closed and the original
        /// exception is returned, so it is rethrown.
        /// </summary>
        private static Exception? Finalizer(Exception? __exception, bool __state) {
            End(__state);
            return __exception;
        }

        /// <summary>
        /// Reads the private placement ghost field without reflection on each call.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<global::Player, UnityEngine.GameObject> Ghost =
            HarmonyLib.AccessTools.FieldRefAccess<global::Player, UnityEngine.GameObject>("m_placementGhost");
    }
}

/// Marks pieces the local player places and records the planter and its
/// farming level on every plant that does not grow into a vine.
internal static class PlanterMark {
    /// <summary>
    /// True only for the duration of a PlacePiece call made by the local player.
    /// </summary>
    private static bool placing;

    [HarmonyLib.HarmonyPatch(typeof(global::Player), "PlacePiece")]
    private static class Placing {
        private static void Prefix(global::Player __instance) =>
            placing = __instance == global::Player.m_localPlayer;
        /// <summary>
        /// Resets the flag even if PlacePiece throws, so later SetCreator calls are not mistaken
        /// for placements.
        /// </summary>
        private static Exception? Finalizer(Exception? __exception) {
            placing = false;
            return __exception;
        }
    }

    /// <summary>
    /// A null prefab list counts as no vine; any grown prefab with a Vine component makes it true.
    /// </summary>
    private static bool GrowsVine(global::Plant plant) {
        if (plant.m_grownPrefabs is null)
            return false;
        foreach (UnityEngine.GameObject prefab in plant.m_grownPrefabs) {
            if (prefab && prefab.GetComponent<global::Vine>())
                return true;
        }
        return false;
    }

    [HarmonyLib.HarmonyPatch(typeof(global::Piece), nameof(global::Piece.SetCreator))]
    private static class Creator {
        /// <summary>
        /// A uid of 0 is skipped. Every local placement is marked for PlantedPickable, even when
        /// farming is inactive; the planter and level are written only for plants with a ZDO that
        /// do not grow vines.
        /// </summary>
        private static void Postfix(global::Piece __instance, long uid) {
            if (!placing || uid == 0)
                return;
            PlantedPickable.Mark(__instance);
            if (!FarmingState.Active)
                return;
            global::Plant? plant = __instance.GetComponent<global::Plant>();
            global::ZDO? zdo = plant ? PlantKeys.Of(plant) : null;
            if (zdo is null || GrowsVine(plant!))
                return;
            PlantKeys.Write(zdo, uid, FarmingState.Level(global::Player.m_localPlayer));
        }
    }
}

/// Shortens the grow time of plants a player planted, by the farming level
/// recorded for the planter.
[HarmonyLib.HarmonyPatch(typeof(global::Plant), "GetGrowTime")]
internal static class FarmingGrowTime {
    /// <summary>
    /// Changes the result only for plants recorded as planted, using the planter's stored level
    /// rather than the viewer's.
    /// </summary>
    private static void Postfix(global::Plant __instance, ref float __result) {
        FarmingRules rules = FarmingState.Rules;
        if (!rules.Enabled)
            return;
        global::ZDO zdo = PlantKeys.Of(__instance);
        if (!PlantKeys.IsPlanted(zdo))
            return;
        __result = FarmingPerks.GrowTime(rules, __result, true, PlantKeys.Level(zdo));
    }
}

/// Applies the crop traits to the plant from its prefab's values before each
/// health update, and credits growth in the rain after it.
[HarmonyLib.HarmonyPatch(typeof(global::Plant), "UpdateHealth")]
internal static class FarmingPlantHealth {
    /// <summary>
    /// Traits are rebuilt from the prefab every update, so repeated updates never compound. Planted
    /// counts only while the rules are enabled.
    /// </summary>
    private static void Prefix(global::Plant __instance) {
        CropInfo? crop = CropIndex.CropOf(__instance);
        if (crop is null || !crop.Prefab)
            return;
        FarmingRules rules = FarmingState.Rules;
        global::ZDO zdo = PlantKeys.Of(__instance);
        bool planted = rules.Enabled && PlantKeys.IsPlanted(zdo);
        float level = PlantKeys.Level(zdo);
        FarmingTraits.Apply(__instance, crop.Prefab, rules, planted, level);
    }

    // The owner of a healthy planted crop claims the rain credit at most once
    // a minute, for the time elapsed since the last claim, by moving the
    // stored planting time back.
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<
        global::Plant, Mark> marks = new();

    /// <summary>
    /// Network time of the last rain claim for one plant instance.
    /// </summary>
    private sealed class Mark {
        internal double Time;
    }

    private static readonly HarmonyLib.AccessTools.FieldRef<global::Plant, global::Plant.Status> Status =
        HarmonyLib.AccessTools.FieldRefAccess<global::Plant, global::Plant.Status>("m_status");

    /// <summary>
    /// With UnrestrictedGrowth set, the status is forced to Healthy before the rain check runs. The
    /// first call for a plant only records the time. A call inside the interval returns without
    /// moving the mark, so the next claim covers the whole elapsed time.
    /// </summary>
    private static void Postfix(global::Plant __instance, double timeSincePlanted) {
        Plugin plugin = Plugin.Instance;
        if (plugin && plugin.GameplayAvailable && plugin.Settings.UnrestrictedGrowth)
            Status(__instance) = global::Plant.Status.Healthy;
        FarmingRules rules = FarmingState.Rules;
        if (!rules.Enabled || timeSincePlanted < FarmingPerks.RainMinAge || !global::ZNet.instance)
            return;
        global::ZNetView view = FarmingState.PlantView(__instance);
        if (!view || !view.IsValid() || !view.IsOwner())
            return;
        double now = global::ZNet.instance.GetTimeSeconds();
        if (!marks.TryGetValue(__instance, out Mark? mark)) {
            marks.Add(__instance, new Mark { Time = now });
            return;
        }
        double elapsed = now - mark.Time;
        if (elapsed < FarmingPerks.RainInterval)
            return;
        // The mark moves even when the credit turns out zero, so a dry spell is not credited
        // later.
        mark.Time = now;
        global::ZDO zdo = view.GetZDO();
        double credit = FarmingPerks.RainCredit(rules, elapsed,
            global::EnvMan.IsWet() && __instance.GetStatus() ==
                global::Plant.Status.Healthy && PlantKeys.IsPlanted(zdo));
        if (credit <= 0d)
            return;
        // When no plant time is stored, the current time is used. A 30 second credit moves it back
        // 300,000,000 ticks, since a tick is 100 ns, which makes the plant look older.
        long planted = zdo.GetLong(global::ZDOVars.s_plantTime,
            global::ZNet.instance.GetTime().Ticks);
        zdo.Set(global::ZDOVars.s_plantTime,
            planted - TimeSpan.FromSeconds(credit).Ticks);
    }
}

/// Grow radius, biomes and heat and cold tolerance of a plant by farming
/// level, always computed from the prefab's own values.
internal static class FarmingTraits {
    /// <summary>
    /// Tolerances are computed from the prefab's biome before m_biome is overwritten, so the new
    /// biome mask never feeds back.
    /// </summary>
    internal static void Apply(global::Plant plant, global::Plant prefab, FarmingRules rules,
                               bool planted, float level) {
        plant.m_growRadius = FarmingPerks.GrowRadius(rules, prefab.m_growRadius, planted, level);
        plant.m_tolerateHeat = FarmingPerks.HeatTolerant(rules, prefab.m_tolerateHeat, planted, level);
        plant.m_tolerateCold = FarmingPerks.ColdTolerant(rules, prefab.m_tolerateCold,
            (int)prefab.m_biome, planted, level);
        plant.m_biome = (global::Heightmap.Biome)FarmingPerks.Biomes(rules, (int)prefab.m_biome,
            planted, level);
    }

    /// Placement values for a plant not yet placed, at the local player's
    /// level. A plant with a valid network view, a plant that is not a known
    /// crop, or farming switched off keeps its own values.
    internal static (float SpaceRadius, global::Heightmap.Biome OnlyInBiome, bool CanBePlacedInHeatBiome, bool CanBePlacedInColdBiome) Placement(
            global::Plant plant) {
        // A valid network view means the plant already exists in the world, so only an unplaced
        // ghost gets the boosted values, always treated as planted.
        global::ZNetView view = FarmingState.PlantView(plant);
        FarmingRules rules = FarmingState.Rules;
        if ((view && view.IsValid()) || !rules.Enabled ||
                CropIndex.OfPlant(PlacementBackend.PrefabName(plant.gameObject)) is null)
            return (plant.m_growRadius, plant.m_biome, plant.m_tolerateHeat, plant.m_tolerateCold);
        float level = FarmingState.Level(global::Player.m_localPlayer);
        return (FarmingPerks.GrowRadius(rules, plant.m_growRadius, true, level),
            (global::Heightmap.Biome)FarmingPerks.Biomes(rules, (int)plant.m_biome, true, level),
            FarmingPerks.HeatTolerant(rules, plant.m_tolerateHeat, true, level),
            FarmingPerks.ColdTolerant(rules, plant.m_tolerateCold, (int)plant.m_biome, true, level));
    }
}

/// Rolls the seed return chance and, on success, drops one seed of the crop
/// just above the given position.
internal static class FarmingSeeds {
    /// <summary>
    /// A chance of 1 or more always drops a seed and 0 or less never does; otherwise it drops when
    /// Random.value is below the chance. It returns null when the crop has no seed or the clone has
    /// no ItemDrop.
    /// </summary>
    internal static global::ItemDrop? Roll(FarmingRules rules, float level, CropInfo crop,
                                           UnityEngine.Vector3 position) {
        float chance = FarmingPerks.SeedReturnChance(rules, level);
        if (!crop.Seed || chance <= 0f || (chance < 1f && UnityEngine.Random.value >= chance))
            return null;
        UnityEngine.GameObject drop = UnityEngine.Object.Instantiate(crop.Seed.gameObject,
            position + UnityEngine.Vector3.up * .5f,
            UnityEngine.Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        global::ItemDrop? item = drop.GetComponent<global::ItemDrop>();
        if (!item)
            return null;
        // Forces a single seed and saves the item data to the ZDO when the drop is networked, then
        // gives it an upward pop of 4 units per second.
        item.SetStack(1);
        global::ItemDrop.OnCreateNew(item, false);
        global::ZNetView? view = item.GetComponent<global::ZNetView>();
        if (view && view.IsValid())
            global::ItemDrop.SaveToZDO(item.m_itemData, view.GetZDO(), -1);
        UnityEngine.Rigidbody? body = drop.GetComponent<UnityEngine.Rigidbody>();
        if (body)
            body.linearVelocity = UnityEngine.Vector3.up * 4f;
        return item;
    }
}
