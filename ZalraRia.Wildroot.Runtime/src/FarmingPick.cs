/*
 * Harmony prefix and finalizer around Pickable.Interact for a crop the local player picks while
 * farming rules are enabled. The prefix opens a farming-experience scope for the crop and swaps
 * the pickable's max-level bonus chance for the one the farming rules derive from it. Unless a
 * native harvest dispatch is already running, it also remembers the pickable so that
 * CaptureDispatch can hand its matching "RPC_Pick" call to the harvest controller's SubmitSingle.
 * The finalizer runs even when Interact throws, restoring the native chance, clearing the static
 * state and closing the scope.
 */
using System;
using HarmonyLib;

namespace ZalraRia.Wildroot.Runtime;

/// The local player's pick of a crop: its farming experience is weighed by the
/// crop, its bonus yield chance follows the farming rules, and the ordinary
/// pick goes through HarvestController.SubmitSingle.
[HarmonyPatch(typeof(global::Pickable), nameof(global::Pickable.Interact))]
internal static class FarmingPick {
    private static global::Pickable picking;
    private static global::Pickable tuned;
    private static float nativeChance;
    private static bool opened;

    private static void Prefix(global::Pickable __instance, global::Humanoid __0) {
        CropInfo crop = __0 == global::Player.m_localPlayer && FarmingState.Active
            ? CropIndex.OfPickable(PlacementBackend.PrefabName(__instance.gameObject)) : null;
        if (crop is null)
            return;
        opened = FarmingExperience.Begin(crop, crop.Item);
        tuned = __instance;
        nativeChance = __instance.m_maxLevelBonusChance;
        __instance.m_maxLevelBonusChance = FarmingPerks.BonusChance(FarmingState.Rules, nativeChance);
        if (!NativeHarvestService.Dispatching)
            picking = __instance;
    }

    /// <summary>
    /// The incoming exception is returned unchanged, so a failure inside Interact still reaches the
    /// caller after cleanup.
    /// </summary>
    private static Exception Finalizer(Exception __exception) {
        if (tuned is not null)
            tuned.m_maxLevelBonusChance = nativeChance;
        tuned = picking = null;
        FarmingExperience.End(opened);
        opened = false;
        return __exception;
    }

    internal static bool CaptureDispatch(global::ZNetView view, string method, object[] arguments) {
        global::Pickable source = picking;
        if (!source || method != "RPC_Pick" || source.GetComponent<global::ZNetView>() != view || !view.IsValid())
            return false;
        picking = null;
        HarvestController harvesting = Plugin.Instance ? Plugin.Instance.Harvesting : null;
        return harvesting is not null && harvesting.SubmitSingle(source, global::Player.m_localPlayer,
            view.GetZDO().m_uid, (int)arguments[0]);
    }
}
