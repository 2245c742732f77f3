/*
 * Caches reflection handles to non-public fields and methods of the game's Player, Plant,
 * Humanoid, Pickable, Beehive and Hud types. Harmony's AccessTools resolves them by name once,
 * when the class is first touched, so callers skip repeated lookups. Of these handles, the shown
 * code uses only GetPicked, which PickedSpawners binds into a typed delegate.
 */
using HarmonyLib;

namespace ZalraRia.Wildroot.Runtime {
    internal static class NativeFields {
        internal static readonly System.Reflection.FieldInfo PlacementGhost = AccessTools.Field(typeof(Player), "m_placementGhost");
        internal static readonly System.Reflection.FieldInfo PlacementStatus = AccessTools.Field(typeof(Player), "m_placementStatus");
        internal static readonly System.Reflection.FieldInfo NoPlacementCost = AccessTools.Field(typeof(Player), "m_noPlacementCost");
        internal static readonly System.Reflection.FieldInfo PlantStatus = AccessTools.Field(typeof(Plant), "m_status");
        internal static readonly System.Reflection.FieldInfo PlantHealthy = AccessTools.Field(typeof(Plant), "m_healthy");
        internal static readonly System.Reflection.FieldInfo PlantUnhealthy = AccessTools.Field(typeof(Plant), "m_unhealthy");
        /// <summary>
        /// Method handles are plain MethodInfo objects, so callers either invoke them through
        /// reflection or wrap them in a delegate once, as PickedSpawners does, to avoid a
        /// reflective call each time.
        /// </summary>
        internal static readonly System.Reflection.MethodInfo GetRightItem = AccessTools.Method(typeof(Humanoid), "GetRightItem");
        internal static readonly System.Reflection.MethodInfo CanBePicked = AccessTools.Method(typeof(Pickable), "CanBePicked");
        internal static readonly System.Reflection.MethodInfo GetPicked = AccessTools.Method(typeof(Pickable), "GetPicked");
        internal static readonly System.Reflection.MethodInfo GetHoneyLevel = AccessTools.Method(typeof(Beehive), "GetHoneyLevel");
        internal static readonly System.Reflection.MethodInfo TimeSincePlanted = AccessTools.Method(typeof(Plant), "TimeSincePlanted");
        internal static readonly System.Reflection.MethodInfo GetGrowTime = AccessTools.Method(typeof(Plant), "GetGrowTime");
        internal static readonly System.Reflection.FieldInfo HudRoot = AccessTools.Field(typeof(Hud), "m_rootObject");
    }
}
