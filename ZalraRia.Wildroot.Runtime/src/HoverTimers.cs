/*
 * Harmony postfix on the hover text of Plant and Pickable that adds a timer line for catalog
 * prefabs while gameplay is available and settings are active. A plant becomes a PlantState from
 * its planting time, its grow time and whether its status is other than healthy. A picked pickable
 * uses the picked time kept on its ZDO, with no grow time. GrowthRules.Evaluate turns that state
 * into remaining time and a fraction, and HoverTimer.Format renders it, as a percentage when that
 * setting is on.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Wildroot.Runtime;

/// Appends a plant's remaining growth time, or a picked pickable's remaining
/// respawn time, to its hover text (Hover.* settings).
[HarmonyPatch]
internal static class HoverTimers {
    private static IEnumerable<MethodBase> TargetMethods() {
        yield return AccessTools.Method(typeof(Plant), "GetHoverText");
        yield return AccessTools.Method(typeof(Pickable), "GetHoverText");
    }
    private static void Postfix(Component __instance, ref string __result) {
        var plugin = Plugin.Instance;
        var settings = plugin?.Settings;
        var catalog = plugin?.Catalog;
        var view = __instance.GetComponent<ZNetView>();
        if (plugin?.GameplayAvailable != true || settings is null || catalog is null || !settings.Active || !ZNet.instance || !view || !view.IsValid()
            || !catalog.Definitions.TryGetValue(PlacementBackend.PrefabName(__instance.gameObject), out var definition)) return;
        double now = ZNet.instance.GetTimeSeconds();
        PlantState state;
        if (__instance is Plant plant) {
            if (!settings.Get("Hover.EnablePlantTimers", true)) return;
            state = new PlantState(now - Convert.ToDouble(NativeFields.TimeSincePlanted.Invoke(plant, Array.Empty<object>())),
              Convert.ToDouble(NativeFields.GetGrowTime.Invoke(plant, Array.Empty<object>())), false,
              (Plant.Status)NativeFields.PlantStatus.GetValue(plant) != Plant.Status.Healthy);
        } else {
            if (!settings.Get("Hover.EnablePickableTimers", true) || !(bool)NativeFields.GetPicked.Invoke(__instance, Array.Empty<object>())) return;
            // The ZDO keeps the picked time as ticks, so it is turned into seconds here; an unset
            // value reads as 0.
            state = new PlantState(TimeSpan.FromTicks(view.GetZDO().GetLong(ZDOVars.s_pickedTime, 0L)).TotalSeconds, 0d, true, false);
        }
        var growth = GrowthRules.Evaluate(state, now, definition);
        string timer = HoverTimer.Format(growth.Remaining, growth.Fraction, settings.Get("Hover.GrowthAsPercentage", false));
        // An empty timer leaves the text untouched; otherwise it goes on a line of its own below
        // any existing text.
        if (timer.Length > 0) __result = string.IsNullOrEmpty(__result) ? timer : $"{__result}\n{timer}";
    }
}
