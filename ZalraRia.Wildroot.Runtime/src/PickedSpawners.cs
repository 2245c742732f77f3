/*
 * Builds a flattened copy of a pickable's hidden-when-picked object as an inactive child of its
 * prefab, then shows that copy only while the pickable is picked. AddTo copies the meshes,
 * materials and solid colliders and squashes them to 40% height. Instances made from the prefab
 * afterwards carry the child, which Sync finds by name. Sync toggles it from the plugin state, the
 * catalog policy and the private picked flag. Harmony postfixes on SetPicked and Awake call Sync,
 * and SyncAll re-applies it to every loaded pickable.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Wildroot.Runtime {
    internal static class PickedSpawners {
        /// <summary>
        /// The name serves two purposes: AddTo checks for it so the copy is never added twice, and
        /// Sync uses it to find the copy.
        /// </summary>
        internal const string ChildName = "wildroot_picked";
        /// <summary>
        /// Y scale factor for the copy, e.g. a source local scale of (1, 2, 1) becomes (1, 0.8, 1).
        /// </summary>
        private const float CutHeight = 0.4f;
        /// <summary>
        /// Open-instance delegate bound once to the private GetPicked, so each Sync reads the
        /// picked flag without a reflective Invoke.
        /// </summary>
        private static readonly Func<Pickable, bool> Picked = AccessTools.MethodDelegate<Func<Pickable, bool>>(NativeFields.GetPicked);

        internal static void AddTo(GameObject prefab) {
            if (!prefab || prefab.transform.Find(ChildName)) return;
            Pickable pickable = prefab.GetComponent<Pickable>();
            GameObject picked = pickable ? pickable.m_hideWhenPicked : null;
            if (!picked) return;
            GameObject root = new GameObject(ChildName);
            // Created inactive so the copy stays hidden until Sync decides it should show.
            root.SetActive(false);
            root.layer = picked.layer;
            root.transform.SetParent(prefab.transform, false);
            Transform source = picked.transform;
            // The hidden object may be nested deeper, so its world pose is converted into
            // prefab-local space to put the copy exactly where the original sits.
            root.transform.localPosition = prefab.transform.InverseTransformPoint(source.position);
            root.transform.localRotation = Quaternion.Inverse(prefab.transform.rotation) * source.rotation;
            // Only the source's own local scale is used, with just its Y component multiplied by
            // CutHeight.
            root.transform.localScale = Vector3.Scale(source.localScale, new Vector3(1f, CutHeight, 1f));
            CopyColliders(picked, root);
            // Includes inactive children. A mesh on the hidden object itself goes onto root, and
            // each deeper mesh gets a new child of root.
            foreach (MeshFilter filter in picked.GetComponentsInChildren<MeshFilter>(true)) {
                MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                // Skips filters with no MeshRenderer or no mesh, since there would be nothing to
                // draw.
                if (!renderer || !filter.sharedMesh) continue;
                GameObject target = filter.gameObject == picked ? root : new GameObject(filter.name);
                if (target != root) {
                    target.layer = filter.gameObject.layer;
                    target.transform.SetParent(root.transform, false);
                    // Offsets are taken relative to the hidden object, which root stands in for,
                    // so the squashed root scale flattens every part together.
                    target.transform.localPosition = source.InverseTransformPoint(filter.transform.position);
                    target.transform.localRotation = Quaternion.Inverse(source.rotation) * filter.transform.rotation;
                    Vector3 parent = source.lossyScale;
                    Vector3 child = filter.transform.lossyScale;
                    // Local scale is the ratio of world scales, e.g. a child world scale of (2, 2,
                    // 2) under a parent of (1, 2, 1) gives (2, 1, 2).
                    target.transform.localScale = new Vector3(child.x / parent.x, child.y / parent.y, child.z / parent.z);
                    CopyColliders(filter.gameObject, target);
                }
                MeshFilter copy = target.AddComponent<MeshFilter>();
                // Assigning sharedMesh and sharedMaterials references the same assets rather than
                // copying them.
                copy.sharedMesh = filter.sharedMesh;
                MeshRenderer renderCopy = target.AddComponent<MeshRenderer>();
                renderCopy.sharedMaterials = renderer.sharedMaterials;
            }
        }

        /// <summary>
        /// Copies only the shape of non-trigger sphere, capsule and box colliders; any other
        /// collider type is dropped.
        /// </summary>
        private static void CopyColliders(GameObject source, GameObject target) {
            foreach (Collider value in source.GetComponents<Collider>()) {
                if (!value || value.isTrigger) continue;
                if (value is SphereCollider sphere) {
                    SphereCollider copy = target.AddComponent<SphereCollider>();
                    copy.center = sphere.center;
                    copy.radius = sphere.radius;
                } else if (value is CapsuleCollider capsule) {
                    CapsuleCollider copy = target.AddComponent<CapsuleCollider>();
                    copy.center = capsule.center;
                    copy.radius = capsule.radius;
                    copy.height = capsule.height;
                    copy.direction = capsule.direction;
                } else if (value is BoxCollider box) {
                    BoxCollider copy = target.AddComponent<BoxCollider>();
                    copy.center = box.center;
                    copy.size = box.size;
                }
            }
        }

        internal static void Sync(Pickable pickable) {
            if (!pickable) return;
            Transform child = pickable.transform.Find(ChildName);
            if (!child) return;
            Plugin plugin = Plugin.Instance;
            ICatalogSettings catalog = plugin ? plugin.Catalog?.View : null;
            // The conditions are checked in order and the check stops at the first false one, so
            // the picked delegate runs only once the plugin, its settings, the catalog and the
            // policy all allow the copy to show.
            bool visible = plugin && plugin.GameplayAvailable && (plugin.Settings?.Active ?? false) && catalog != null
                && CatalogPolicy.ShowsPickedSpawner(PlacementBackend.PrefabName(pickable.gameObject), catalog) && Picked(pickable);
            // Calls SetActive only when the state actually changes.
            if (child.gameObject.activeSelf != visible) child.gameObject.SetActive(visible);
        }

        internal static void SyncAll() {
            // This overload finds active objects only, in no guaranteed order.
            foreach (Pickable value in UnityEngine.Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None)) Sync(value);
        }

        /// <summary>
        /// Exceptions are swallowed so a failed Sync never interrupts the game's own SetPicked or
        /// Awake. SetPicked covers changes to the picked state, and Awake covers newly created
        /// instances.
        /// </summary>
        [HarmonyPatch(typeof(Pickable), "SetPicked")]
        private static class SetPickedPatch { private static void Postfix(Pickable __instance) { try {Sync(__instance);} catch (Exception) {} } }

        [HarmonyPatch(typeof(Pickable), "Awake")]
        private static class AwakePatch { private static void Postfix(Pickable __instance) { try {Sync(__instance);} catch (Exception) {} } }
    }
}
