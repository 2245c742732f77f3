/*
 * Tags networked objects spawned during a placement Scope with request, actor, world, session and
 * payment data on their ZDO. It also keeps Harmony prefixes that stop plant growth and picking
 * when the policy rejects an object's payment and session. While a Scope is the static current,
 * the ZNetView Awake postfix passes each new view to it. When an owned, tagged native object is
 * destroyed outside suppression, its matching receipts are marked removed and the removal is
 * reported to planting.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ZalraRia.Wildroot.Runtime;

internal static class NativePlacementReceipts
{
    internal const string Prefab = "Wildroot_PlacementReceipt";
    internal const string Instance = "wildroot.instance";
    private static Scope current;
    private static int suppressed;

    internal const string PendingSafetyOwner = "com.cyribex.wildroot.pending-safety";
    private static Harmony pendingSafety;

    /// <summary>
    /// Reads ZDOMan's private object table by reflection and returns true when a non-receipt ZDO
    /// has a request id but fails the policy check.
    /// </summary>
    private static bool PendingNativeObjects()
    {
        if (ZDOMan.instance == null) return false;
        Dictionary<ZDOID, ZDO> objects = (Dictionary<ZDOID, ZDO>)AccessTools.Field(typeof(ZDOMan), "m_objectsByID").GetValue(ZDOMan.instance);
        return objects.Values.Any(zdo =>
            zdo.GetPrefab() != Prefab.GetStableHashCode() &&
            !string.IsNullOrEmpty(zdo.GetString("wildroot.request")) &&
            !PlacementReceiptPolicy.CanUse(zdo.GetString("wildroot.payment"), zdo.GetString("wildroot.session")));
    }

    /// <summary>
    /// Returns null if patches already exist or inspection finds nothing pending; otherwise it
    /// patches Grow and RPC_Pick and returns the Harmony instance as an ownership token. When
    /// canInspectNative is false or ZDOMan is absent, it installs the patches without checking.
    /// </summary>
    internal static object PreservePendingSafety(bool canInspectNative)
    {
        if (pendingSafety != null || (canInspectNative && ZDOMan.instance != null && !PendingNativeObjects()))
            return null;
        Harmony patches = new Harmony(PendingSafetyOwner);
        patches.Patch(AccessTools.Method(typeof(Plant), "Grow"), prefix: new HarmonyMethod(AccessTools.Method(typeof(NativePlacementReceipts), nameof(PendingSafetyGrowth))));
        patches.Patch(AccessTools.Method(typeof(Pickable), "RPC_Pick"), prefix: new HarmonyMethod(AccessTools.Method(typeof(NativePlacementReceipts), nameof(PendingSafetyYield))));
        pendingSafety = patches;
        return patches;
    }

    /// <summary>
    /// Only the token that installed the patches can release them, and only once nothing is
    /// pending.
    /// </summary>
    internal static void ReleasePendingSafetyIfClear(object ownership)
    {
        if (ownership != null && ReferenceEquals(pendingSafety, ownership) && ZDOMan.instance != null && !PendingNativeObjects())
            ReleasePendingSafety();
    }
    internal static void ReleasePendingSafety() { pendingSafety?.UnpatchSelf(); pendingSafety = null; }

    internal static void Register()
    {
        if (PrefabManager.Instance.GetPrefab(Prefab)) return;
        GameObject prefab = new GameObject(Prefab);
        // Unity does not run Awake on an inactive object, so ZNetView.Awake stays off the template
        // until the prefab is registered.
        prefab.SetActive(false);
        prefab.AddComponent<ZNetView>().m_persistent = true;
        PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
        prefab.SetActive(true);
    }

    /// <summary>
    /// Each handle raises a counter until it is disposed, so handles nest; the removal prefix does
    /// nothing while the counter is above zero.
    /// </summary>
    internal static System.IDisposable SuppressRemoval()
    {
        return new Suppression();
    }

    internal sealed class Scope : System.IDisposable
    {
        internal readonly List<ZNetView> Created = new List<ZNetView>();
        /// <summary>
        /// The constructor saves the previous current and Dispose restores it, so scopes must be
        /// disposed in reverse order of creation.
        /// </summary>
        private readonly Scope previous;
        private readonly string expected;
        private readonly string source;
        private readonly string session;
        private readonly Vector3 position;
        private readonly Meadworks.Contracts.ResourceContext context;

        internal Scope(string expected, string source, Vector3 position, Meadworks.Contracts.ResourceContext context, string session)
        {
            previous = current;
            this.expected = expected; this.source = source; this.position = position; this.context = context; this.session = session;
            current = this;
        }

        internal void Tag(ZNetView view)
        {
            // Only valid, owned views of the expected prefab within 0.05 units of the position are
            // tagged; a view 0.06 away is skipped.
            if (!view || !view.IsValid() || !view.IsOwner() ||
                PlacementBackend.PrefabName(view.gameObject) != expected ||
                Vector3.Distance(view.transform.position, position) > 0.05f) return;
            ZDO zdo = view.GetZDO();
            if (!string.IsNullOrEmpty(zdo.GetString("wildroot.request"))) return;
            zdo.Set("wildroot.source", source);
            zdo.Set("wildroot.request", context.RequestId);
            zdo.Set("wildroot.actor", context.ActorId);
            zdo.Set("wildroot.world", context.WorldId);
            zdo.Set("wildroot.session", session);
            zdo.Set("wildroot.payment", "pending");
            // Receipts get an intent lifecycle. Native objects get a new 32-character hex instance
            // id, which receipts match through wildroot.native.
            if (expected == Prefab) zdo.Set("wildroot.lifecycle", "intent");
            else zdo.Set(Instance, System.Guid.NewGuid().ToString("N"));
            Created.Add(view);
        }
        public void Dispose() { current = previous; }
    }

    private sealed class Suppression : System.IDisposable
    {
        internal Suppression() { suppressed++; }
        public void Dispose() { suppressed--; }
    }

    [HarmonyPatch(typeof(Plant), "Grow")]
    private sealed class PendingGrowthPatch
    {
        private static bool Prefix(Plant __instance) => CanUse(__instance);
    }

    [HarmonyPatch(typeof(Pickable), "RPC_Pick")]
    private sealed class PendingYieldPatch
    {
        private static bool Prefix(Pickable __instance) => CanUse(__instance);
    }

    /// <summary>
    /// Views without a valid ZDO pass through; otherwise the policy result is the prefix's return
    /// value, and false skips the original method.
    /// </summary>
    private static bool CanUse(Component source)
    {
        ZNetView view = source.GetComponent<ZNetView>();
        if (!view || !view.IsValid()) return true;
        ZDO zdo = view.GetZDO();
        return PlacementReceiptPolicy.CanUse(zdo.GetString("wildroot.payment"), zdo.GetString("wildroot.session"));
    }

    private static bool PendingSafetyGrowth(Plant __instance) => CanUse(__instance);
    private static bool PendingSafetyYield(Pickable __instance) => CanUse(__instance);

    [HarmonyPatch(typeof(ZNetView), "Awake")]
    private sealed class CreationPatch
    {
        private static void Postfix(ZNetView __instance) => current?.Tag(__instance);
    }

    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Destroy))]
    private sealed class RemovalPatch
    {
        private static void Prefix(GameObject go)
        {
            // Skips receipts themselves, objects with no request tag, and objects not owned here.
            if (suppressed > 0 || !go || PlacementBackend.PrefabName(go) == Prefab) return;
            ZNetView view = go.GetComponent<ZNetView>();
            if (!view || !view.IsValid() || !view.IsOwner()) return;
            ZDO zdo = view.GetZDO();
            string request = zdo.GetString("wildroot.request");
            if (string.IsNullOrEmpty(request)) return;
            // A receipt matches only if request, actor, world and session agree and its native
            // field equals the destroyed instance id. ToArray collects the matches before any of
            // them is changed.
            foreach (ZNetView other in PlacementBackend.Instances.Values.Where(v => v && v.IsValid() && v.IsOwner() &&
                PlacementBackend.PrefabName(v.gameObject) == Prefab && v.GetZDO().GetString("wildroot.request") == request &&
                v.GetZDO().GetString("wildroot.actor") == zdo.GetString("wildroot.actor") &&
                v.GetZDO().GetString("wildroot.world") == zdo.GetString("wildroot.world") &&
                v.GetZDO().GetString("wildroot.session") == zdo.GetString("wildroot.session") &&
                v.GetZDO().GetString("wildroot.native") == zdo.GetString(Instance)).ToArray())
                other.GetZDO().Set("wildroot.lifecycle", "removed");
            // If the world tag is not an invariant-culture long, receipts are still marked removed
            // but no removal is reported.
            if (long.TryParse(zdo.GetString("wildroot.world"), NumberStyles.Integer, CultureInfo.InvariantCulture, out long worldId))
                Plugin.Instance?.Planting?.RecordRemoval(
                    zdo.GetString("wildroot.actor"), worldId,
                    zdo.GetString("wildroot.session"), request, zdo.GetString(Instance));
        }
    }
}
