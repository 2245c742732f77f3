/*
 * Supplies the current world identity and Harmony patches that adjust cultivator behaviour for the
 * local player while the plugin is active. Piece removal with the cultivator is limited to
 * player-placed pieces whose base prefab has an enabled catalog definition. Build stamina and
 * placement durability costs drop to zero when the matching Planting settings are off.
 * PlantingLayout holds a computed grid of cells for one piece.
 */
using BepInEx.Configuration;
using ZalraRia.Cyribex.Crucible;
using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Wildroot.Runtime
{
    internal static class NativeWorld
    {
        internal static long CurrentUid()
        { var net = ZNet.instance; return net == null || !net ? WorldIdentity.Resolve(false, false, () => 0L) : WorldIdentity.Resolve(true, net.GetWorld() != null, () => net.GetWorldUID()); }
        internal static bool IsCurrent(long captured) => WorldIdentity.IsCurrent(CurrentUid(), captured);
    }
    [HarmonyPatch(typeof(Player), "CheckCanRemovePiece")]
    internal static class CultivatorRemovalPatch
    {
        /// <summary>
        /// Returning true lets the game's check run. The patch only intervenes for the active local
        /// player holding the Cultivator.
        /// </summary>
        internal static bool Prefix(Player __instance, Piece piece, ref bool __result)
        {
            var plugin = Plugin.Instance;
            if (!plugin || !plugin.GameplayAvailable || plugin.Settings?.Active != true || __instance != Player.m_localPlayer) return true;
            var tool = PlacementController.RightItem(__instance);
            if (tool?.m_dropPrefab == null || tool.m_dropPrefab.name != "Cultivator") return true;
            var registrar = plugin.Catalog;
            if (piece && piece.IsPlacedByPlayer() && registrar != null
                && registrar.Definitions.TryGetValue(NativePlanting.BasePrefabName(piece.gameObject), out var definition) && definition.Enabled) return true;
            __result = false;
            return false;
        }
    }
    internal static class CultivatorEffort
    {
        internal static bool Applies(Player player, ItemDrop.ItemData tool)
        {
            var plugin = Plugin.Instance;
            return plugin && plugin.GameplayAvailable && plugin.Settings?.Active == true
                && player == Player.m_localPlayer && tool?.m_dropPrefab && tool.m_dropPrefab.name == "Cultivator";
        }
    }
    [HarmonyPatch(typeof(Player), "GetBuildStamina")]
    internal static class BuildStaminaPatch
    {
        /// <summary>
        /// Zeroes the stamina cost only for the local cultivator case with Planting.UseStamina set
        /// to false.
        /// </summary>
        static void Postfix(Player __instance, ref float __result)
        { if (!CultivatorEffort.Applies(__instance, PlacementController.RightItem(__instance))) return; if (!Plugin.Instance.Settings.Get("Planting.UseStamina", true)) { __result = 0; } }
    }
    [HarmonyPatch(typeof(Player), "GetPlaceDurability")]
    internal static class PlaceDurabilityPatch
    {
        /// <summary>
        /// __0 is the item being placed with, checked for the Cultivator. The cost becomes 0 only
        /// when Planting.UseDurability is explicitly false.
        /// </summary>
        static void Postfix(Player __instance, ItemDrop.ItemData __0, ref float __result)
        { if (CultivatorEffort.Applies(__instance, __0) && Plugin.Instance.Settings?.Get("Planting.UseDurability", true) == false) { __result = 0; } }
    }
    public sealed class PlantingLayout
    {
        public Piece Piece { get; }
        public Vector3[] Cells { get; }
        public Quaternion Rotation { get; }
        public GridAxes Axes { get; }
        public int Rows { get; }
        public int Columns { get; }
        public bool Snapped { get; }
        public Vector3 SnapDirection { get; }
        public GhostStatus[] Statuses { get; }
        internal PlantingLayout(Piece piece, Vector3[] cells, Quaternion rotation, GridAxes axes, int rows, int columns, bool snapped, Vector3 snapDirection)
        { Piece = piece; Cells = cells; Rotation = rotation; Axes = axes; Rows = rows; Columns = columns; Snapped = snapped; SnapDirection = snapDirection; Statuses = new GhostStatus[cells.Length]; }
    }
}
