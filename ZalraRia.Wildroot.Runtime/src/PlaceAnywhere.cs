/*
 * Keeps placed pieces and the trees grown from them from falling, while the plugin is active.
 * MarkPlaced turns off StaticPhysics falling and stores a marker bool in the object's ZDO. A
 * transpiler on Plant.Grow injects Propagate right after TreeBase.Grow to copy that marker from a
 * marked plant to its grown tree. The fall flag is a component field, so Awake postfixes on Piece
 * and TreeBase re-apply it for any object whose ZDO holds the marker. A second class blocks hotbar
 * updates and the guardian power while gamepad input is overridden.
 */
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Wildroot.Runtime {
    internal static class PlaceAnywhere {
        /// <summary>
        /// ZDO key written by MarkPlaced and Propagate and read by Propagate and Restore.
        /// </summary>
        internal const string Marker = "wildroot.placeAnywhere";
        private static readonly System.Reflection.MethodInfo PropagateMethod = AccessTools.Method(typeof(PlaceAnywhere), nameof(Propagate));
        /// <summary>
        /// Reports inactive if the plugin instance or its settings are missing, or if gameplay is
        /// unavailable.
        /// </summary>
        private static bool Active => Plugin.Instance && Plugin.Instance.GameplayAvailable ? (Plugin.Instance.Settings?.Active ?? false) : false;

        [HarmonyPatch(typeof(Plant), "Grow")]
        private static class GrowPatch {
            /// <summary>
            /// The matcher finds the first callvirt to TreeBase.Grow and fails loudly at patch time
            /// if there is none. It then steps past that call and inserts code passing the plant
            /// and local slot 1 to Propagate as the grown tree.
            /// </summary>
            private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<CodeInstruction> instructions) =>
                new CodeMatcher(instructions)
                    .MatchForward(false, new CodeMatch(OpCodes.Callvirt, AccessTools.Method(typeof(TreeBase), "Grow")))
                    .ThrowIfInvalid("Could not patch Plant.Grow (Wildroot PlaceAnywhere)")
                    .Advance(1)
                    .InsertAndAdvance(
                        new CodeInstruction(OpCodes.Ldarg_0),
                        new CodeInstruction(OpCodes.Ldloc_1),
                        new CodeInstruction(OpCodes.Call, PropagateMethod))
                    .InstructionEnumeration();
        }

        internal static void MarkPlaced(GameObject created) {
            if (!Active || !created) return;
            ZNetView view = created.GetComponent<ZNetView>();
            StaticPhysics physics = created.GetComponent<StaticPhysics>();
            // Only the owner writes the ZDO. Objects without StaticPhysics or a valid view are
            // left untouched.
            if (!physics || !view || !view.IsValid() || !view.IsOwner()) return;
            physics.m_fall = false;
            view.GetZDO().Set(Marker, true);
        }

        private static void Propagate(Plant plant, GameObject grownTree) {
            if (!Active || !plant || !grownTree) return;
            ZNetView plantView = plant.GetComponent<ZNetView>();
            // Only plants that were themselves marked pass the marker on.
            if (!plantView || !plantView.IsValid() || !plantView.GetZDO().GetBool(Marker, false)) return;
            TreeBase tree = grownTree.GetComponent<TreeBase>();
            StaticPhysics physics = tree ? tree.GetComponent<StaticPhysics>() : null;
            ZNetView view = tree ? tree.GetComponent<ZNetView>() : null;
            if (!physics || !view || !view.IsValid() || !view.IsOwner()) return;
            physics.m_fall = false;
            view.GetZDO().Set(Marker, true);
        }

        [HarmonyPatch(typeof(Piece), "Awake")]
        private static class PieceReloadPatch { private static void Postfix(Piece __instance) => Restore(__instance); }

        [HarmonyPatch(typeof(TreeBase), "Awake")]
        private static class TreeReloadPatch { private static void Postfix(TreeBase __instance) => Restore(__instance); }

        private static void Restore(Component instance) {
            Plugin plugin = Plugin.Instance;
            // Uses a different gate than Active: it needs Ready, SteppedAside exactly false and
            // Enabled true, and returns early if Settings is null. It does not check
            // GameplayAvailable or Settings.Active.
            if (plugin?.Ready != true || plugin.Settings?.SteppedAside != false || !plugin.Settings.Enabled.Value || !instance) return;
            ZNetView view = instance.GetComponent<ZNetView>();
            StaticPhysics physics = instance.GetComponent<StaticPhysics>();
            // Only the local field is changed, so non-owners apply it too and nothing is written
            // to the ZDO.
            if (physics && view && view.IsValid() && view.GetZDO().GetBool(Marker, false)) physics.m_fall = false;
        }
    }

    [HarmonyPatch]
    internal static class PlantEasilyInputPatches {
        /// <summary>
        /// The coalescing runs before the conditional, so a missing plugin, unavailable gameplay or
        /// null Controls all give false.
        /// </summary>
        private static bool OverrideGamepadInput => Plugin.Instance?.GameplayAvailable ?? false ? Plugin.Instance.Controls?.OverrideGamepadInput ?? false : false;

        /// <summary>
        /// A Harmony prefix that returns false skips the original method, so while gamepad input is
        /// overridden, HotkeyBar.Update and StartGuardianPower don't run.
        /// </summary>
        [HarmonyPatch(typeof(HotkeyBar), "Update"), HarmonyPrefix]
        private static bool HoldHotbar() => !OverrideGamepadInput;
        [HarmonyPatch(typeof(Player), "StartGuardianPower")]
        private static bool Prefix() => !OverrideGamepadInput;
    }
}
