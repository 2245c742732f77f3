/*
 * Connects the planting planner to the live game world. NativePlanting answers physics, terrain,
 * spacing and legality questions and converts between Unity vectors and the planner's Vec3 and
 * Point3 types. SnapWorld passes those answers to the snap planner and caches spacing per object.
 * PlacementBackend places one piece at a fixed position and rotation for the local player in one
 * world. Probe reads tags on networked objects to classify what already exists, Create places the
 * piece through the player's own placement routine inside a correlation scope, and the returned
 * Handle later commits or undoes the placement. Durable placements also keep a receipt object
 * whose lifecycle tag records the outcome, and a JSON snapshot lets Restore rebuild the backend.
 */
namespace ZalraRia.Wildroot.Runtime;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using ZalraRia.Meadworks.Contracts;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Newtonsoft.Json;

/// <summary>Valheim physics, terrain and legality helpers for planting.</summary>
internal static class NativePlanting
{
    /// <summary>
    /// A value of -1 means the mask has not been built yet; CollisionMask builds it on first read
    /// and reuses it after that.
    /// </summary>
    private static int collisionMask = -1;
    private static readonly int floorMask = LayerMask.GetMask("terrain", "static_solid", "piece", "Default");
    /// <summary>
    /// Uses the same layer list that GrowSpaceCheck defines, so the overlap counts passed to
    /// GrowSpaceCheck.Clear come from the layers it expects.
    /// </summary>
    private static readonly int SpaceMask = LayerMask.GetMask(GrowSpaceCheck.Layers);
    internal static int CollisionMask
    {
        get
        {
            if (collisionMask != -1)
            {
                return collisionMask;
            }

            return collisionMask = LayerMask.GetMask(
                "Default",
                "static_solid",
                "Default_small",
                "piece",
                "piece_nonsolid",
                "item");
        }
    }

    internal static Vec3 V(Vector3 v) => new(v.x, v.y, v.z);

    /// <summary>
    /// Each component is narrowed with a float cast, so a Vec3 read back from the planner loses any
    /// precision beyond single floats.
    /// </summary>
    internal static Vector3 U(Vec3 v) =>
        new((float)v.X, (float)v.Y, (float)v.Z);

    /// <summary>
    /// Uses Unity's object truth test, so a destroyed or null object counts as neither a plant nor
    /// a pickable.
    /// </summary>
    internal static bool IsPlantOrPickable(GameObject obj) =>
        obj && (obj.GetComponent<Plant>() || obj.GetComponent<Pickable>());

    internal static SpacingOptions SpacingOptions(WildrootConfig settings) => new(
        settings.Get("Grid.MinimizeGridSpacing", false),
        settings.Get("Grid.ExtraCropSpacing", 0f),
        settings.Get("Grid.ExtraSaplingSpacing", 0f));

    /// <summary>
    /// Picks the first available source. It tries a per-prefab config value, then the piece's
    /// harvest radius when positive, then the configured default, which is 1.0 if unset. For
    /// example, "Bush(Clone)" looks up "Spacing.Pickables.Bush GridSpacing". The authored value
    /// counts only when its boxed type is float.
    /// </summary>
    internal static double PickableSpacing(WildrootConfig settings, GameObject obj)
    {
        var prefab = BasePrefabName(obj);
        var key = "Spacing.Pickables." + prefab + " GridSpacing";

        if (settings.Find(key)?.BoxedValue is float authored)
        {
            return authored;
        }

        var piece = obj.GetComponent<Piece>();

        return piece && piece.m_harvestRadius > 0.0f
            ? piece.m_harvestRadius
            : settings.Get(
                "Spacing.Pickables.DefaultGridSpacing",
                1.0f);
    }

    /// <summary>Removes Valheim's instance suffix for data-only rule lookup.</summary>
    internal static string BasePrefabName(GameObject obj)
    {
        var name = obj.name;
        // Cuts at the first "(Clone)" anywhere in the name and trims trailing spaces, so "Bush
        // (Clone)" becomes "Bush". PlacementBackend.PrefabName strips only a trailing suffix and
        // does not trim.
        var clone = name.IndexOf("(Clone)", System.StringComparison.Ordinal);

        return clone < 0 ? name : name[..clone].TrimEnd();
    }

    /// <summary>Rejects a replant target already occupied by real content.</summary>
    internal static bool ReplantClear(
        Vector3 position,
        string source) => ReplantPlanner.PositionClear(
        new Point3(position.x, position.y, position.z),
        UnityEngine.Object.FindObjectsByType<Plant>(FindObjectsSortMode.None)
            .Cast<Component>()
            .Concat(UnityEngine.Object.FindObjectsByType<Pickable>(
                FindObjectsSortMode.None))
            .Where(c =>
            {
                if (!c ||
                    (c.transform.position - position).sqrMagnitude >= 1f ||
                    c.gameObject.layer == LayerMask.NameToLayer("ghost"))
                {
                    return false;
                }

                // An object without a valid network view cannot be matched to the source, so it
                // always stays in the set as an obstacle.
                var z = c.GetComponent<ZNetView>();

                return !z || !z.IsValid() ||
                       z.GetZDO().m_uid.ToString() != source;
            })
            .Select(c => new Point3(
                c.transform.position.x,
                c.transform.position.y,
                c.transform.position.z)),
        0.25);

    /// <summary>Physics-backed world view consumed by the snap planner.</summary>
    internal sealed class SnapWorld(
        WildrootConfig settings,
        Plant ghostPlant) : ISnapWorld
    {
        private readonly Dictionary<int, double> spacing = new();
        public IReadOnlyList<SnapTarget> PlantsWithin(Vec3 center, double radius)
        {
            var targets = new List<SnapTarget>();
            // A root often has several colliders in the sphere. The set makes each root count once
            // per query, and it is filled before the plant test so that repeated non-plant roots
            // are skipped cheaply.
            var owners = new HashSet<int>();
            foreach (var c in Physics.OverlapSphere(
                U(center),
                (float)radius,
                CollisionMask))
            {
                var root = c.transform.root;

                if (!owners.Add(root.GetInstanceID()) ||
                    !IsPlantOrPickable(root.gameObject))
                {
                    continue;
                }

                if (!spacing.TryGetValue(
                        root.GetInstanceID(),
                        out var spacingMetres))
                {
                    spacing[root.GetInstanceID()] = spacingMetres =
                        Spacing(settings, root.gameObject);
                }

                // The target id is the root's instance id in invariant culture, so it identifies
                // the object only within the current session.
                targets.Add(new SnapTarget(
                    root.GetInstanceID().ToString(CultureInfo.InvariantCulture),
                    V(root.position),
                    spacingMetres));
            }

            return targets;
        }

        public bool Collides(Vec3 position) => NativePlanting.Collides(U(position));

        /// <summary>
        /// With no ghost plant there is no space radius to test, so every position counts as having
        /// room.
        /// </summary>
        public bool HasGrowSpace(Vec3 position) => !ghostPlant ||
            GrowSpaceCheck.Clear(Physics.OverlapSphere(
                U(position),
                FarmingTraits.Placement(ghostPlant).SpaceRadius,
                SpaceMask).Length);
    }

    /// <summary>
    /// Spacing of a plant from its placement radius, whether it or one of its
    /// grown prefabs is a tree, and the widest capsule collider among them.
    /// Non-plants use their pickable spacing.
    /// </summary>
    internal static double Spacing(WildrootConfig settings, GameObject obj)
    {
        // Plants and non-plants feed different fields of SpacingFacts. Non-plants pass only their
        // pickable spacing, while plants pass the tree flag, space radius and collider width.
        var plant = obj.GetComponent<Plant>();

        if (!plant)
        {
            return PlantSpacing.Compute(
                new SpacingFacts(false, false, 0, 0, PickableSpacing(
                    settings,
                    obj)),
                SpacingOptions(settings));
        }

        // Grown prefabs are included because the mature form can be wider than the sapling. Null
        // entries are dropped before any component lookup.
        var objects = new List<GameObject> { obj };

        if (plant.m_grownPrefabs != null)
        {
            objects.AddRange(plant.m_grownPrefabs.Where(g => g));
        }

        var tree = objects.Any(g => g.GetComponent<TreeBase>());
        double width = 0;

        // Width is the largest capsule radius found on the plant and all its grown forms. For
        // example, a sapling capsule of 0.3 and a grown tree capsule of 0.6 give 0.6.
        foreach (var o in objects)
        {
            foreach (var c in o.GetComponentsInChildren<CapsuleCollider>())
            {
                width = Math.Max(width, c.radius);
            }
        }

        return PlantSpacing.Compute(
            new SpacingFacts(
                true,
                tree,
                FarmingTraits.Placement(plant).SpaceRadius,
                width,
                0),
            SpacingOptions(settings));
    }

    /// <summary>Valheim's ghost terrain-height projection.</summary>
    internal static Vector3 Ground(Vector3 requested)
    {
        // The ray starts 4 m above the request and runs 14 m, so it covers ground from 4 m above
        // to 10 m below. Hits on surfaces steeper than 60 degrees (normal.y under 0.5) or on ghost
        // objects are dropped, and the hit closest in height to the request wins.
        var hits = Physics.RaycastAll(
                requested + Vector3.up * 4,
                Vector3.down,
                14f,
                floorMask,
                QueryTriggerInteraction.Ignore)
            .Where(h => h.normal.y >= 0.5 &&
                        h.collider.gameObject.layer !=
                            LayerMask.NameToLayer(
                                "ghost"))
            .OrderBy(h => Mathf.Abs(h.point.y - requested.y))
            .ToArray();

        if (hits.Length > 0)
        {
            return hits[0].point;
        }

        // If no hit qualifies, the heightmap height is used. If there is no heightmap either, the
        // request is returned with its height unchanged.
        if (Heightmap.GetHeight(requested, out var height))
        {
            requested.y = height;
        }

        return requested;
    }

    /// <summary>
    /// Fails whenever the scene is missing or the area around the position is not loaded yet, so
    /// checks fail closed during loading.
    /// </summary>
    internal static bool Permitted(Vector3 position) => ZNetScene.instance &&
        ZNetScene.instance.IsAreaReady(position) &&
        PrivateArea.CheckAccess(position, 0, false, true) &&
        !Location.IsInsideNoBuildLocation(position);

    /// <summary>
    /// A capsule with near-zero radius, 0.1 m tall, only finds colliders that the vertical line at
    /// the position passes through.
    /// </summary>
    internal static bool Collides(Vector3 position) => Physics.CheckCapsule(
        position,
        position + Vector3.up * 0.1f,
        Mathf.Epsilon,
        CollisionMask);

    /// <summary>Native data-only legality flags for an authoritative ghost.</summary>
    internal static GhostFacts Facts(
        Piece piece,
        Vector3 position,
        GameObject probe)
    {
        var plant = piece.GetComponent<Plant>();
        var heightmap = Heightmap.FindHeightmap(position);
        // A non-plant gets a default placement, so its space radius and heat and cold flags are
        // default values. Each fact that reads them also checks that a plant is present.
        var placement = plant
            ? FarmingTraits.Placement(plant)
            : default;
        var biome = heightmap
            ? heightmap.GetBiome(position)
            : Heightmap.Biome.None;
        var allowed = plant ?
            placement.OnlyInBiome :
            piece.m_onlyInBiome;
        var probePlant = probe ? probe.GetComponent<Plant>() : null;
        var roof = false;
        var attach = true;

        // Roof and attach checks need the probe's live Plant, so without a probe the roof flag
        // stays false and the attach flag stays true.
        if (plant && probePlant)
        {
            // HaveRoof is called through reflection on the probe, not the prefab, because the
            // probe stands at the candidate position.
            roof = (bool)AccessTools.Method(typeof(Plant), "HaveRoof")
                .Invoke(probePlant, Array.Empty<object>());

            if (plant.m_attachDistance > 0.0f)
            {
                attach = probePlant.GetClosestAttachPosRot(
                    out _,
                    out _,
                    out _);
            }
        }

        // Only Ash Lands counts as hot, and Mountain and Deep North count as cold. For every other
        // biome, canPlace still reads the cold flag.
        var temperature = biome switch
        {
            Heightmap.Biome.AshLands => TemperatureRisk.Heat,
            Heightmap.Biome.Mountain or Heightmap.Biome.DeepNorth =>
                TemperatureRisk.Cold,
            _ => TemperatureRisk.None
        };
        var canPlace = plant && (temperature == TemperatureRisk.Heat
            ? placement.CanBePlacedInHeatBiome
            : placement.CanBePlacedInColdBiome);

        return new GhostFacts(
            heightmap != null,
            Permitted(position),
            plant ? plant.m_needCultivatedGround : piece.m_cultivatedGroundOnly,
            heightmap && heightmap.IsCultivated(position),
            allowed == Heightmap.Biome.None ||
                (biome & allowed) != 0,
            plant,
            !plant || GrowSpaceCheck.Clear(Physics.OverlapSphere(
                position,
                placement.SpaceRadius,
                SpaceMask).Length),
            roof,
            plant && plant.m_attachDistance > 0.0f,
            attach,
            temperature,
            canPlace,
            temperature != TemperatureRisk.None &&
                ShieldGenerator.IsInsideShield(position),
            !plant && Collides(position));
    }
}

internal sealed class PlacementBackend : IDurablePlacementBackend
{
    private readonly Player actor;
    private readonly Piece piece;
    private readonly Vector3 position;
    private readonly Quaternion rotation;
    private readonly long world;
    private readonly string session;
    private readonly bool durable;
    private readonly bool recovery;
    private readonly string recoveryData;
    public string RecoveryData => recoveryData;
    /// <summary>
    /// Captured at construction, so EnsureReceipt can refuse to create receipts once the plugin has
    /// replaced or is retiring this controller.
    /// </summary>
    private readonly PlacementController originatingController =
        Plugin.Instance?.Planting;
    private readonly string harvestedSource;
    public PlacementBackend(
        Player actor,
        Piece piece,
        Vector3 position,
        Quaternion rotation,
        bool durable = false,
        string session = "",
        bool recovery = false,
        string savedData = null,
        string harvestedSource = null)
    {
        this.harvestedSource = harvestedSource;
        this.actor = actor;
        this.piece = piece;
        this.position = position;
        this.rotation = rotation;
        this.durable = durable;
        this.session = session;
        this.recovery = recovery;
        // The world uid is fixed at construction, and Available rejects every later call once the
        // current world differs.
        world = NativeWorld.CurrentUid();
        // A restored backend keeps the exact saved text and a new one serializes a snapshot. The
        // snapshot removes every "(Clone)" from the prefab name, so Restore can look it up in the
        // scene's prefab list.
        recoveryData = savedData ?? JsonConvert.SerializeObject(new Snapshot
        {
            Prefab = piece.name.Replace("(Clone)", ""),
            X=position.x,Y=position.y,Z=position.z,QX=rotation.x,QY=rotation.y,
            QZ=rotation.z,QW=rotation.w,HarvestedSource=harvestedSource
        });
    }
    internal static PlacementBackend Restore(
        Player actor,
        string data,
        string session) {
        var s = JsonConvert.DeserializeObject<Snapshot>(data) ??
            throw new InvalidOperationException("Missing native placement data.");

        // Any NaN or infinite coordinate or rotation component rejects the whole snapshot before a
        // Vector3 or Quaternion is built from it.
        foreach (var value in new[] { s.X, s.Y, s.Z, s.QX, s.QY, s.QZ, s.QW })
        {
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                throw new InvalidOperationException("Invalid native placement data.");
            }
        }
        if (string.IsNullOrEmpty(s.Prefab)) {
            throw new InvalidOperationException("Invalid native placement data.");
        }
        var prefab = ZNetScene.instance.GetPrefab(s.Prefab);
        var piece = prefab ? prefab.GetComponent<Piece>() : null;
        if (!piece) {
            throw new InvalidOperationException(
                "Original placement prefab unavailable.");
        }
        // Restored backends are always durable and in recovery mode, so they need a receipt and
        // pass the recovery tool and prefab check in Probe and Create.
        return new PlacementBackend(
            actor,
            piece,
            new Vector3(s.X, s.Y, s.Z),
            new Quaternion(s.QX, s.QY, s.QZ, s.QW),
            true,
            session,
            true,
            data,
            s.HarvestedSource);
    }

            /// <summary>
            /// Reads the scene's private instance table through reflection on each access, so every
            /// probe and receipt lookup scans the live set of networked objects.
            /// </summary>
            internal static Dictionary<ZDO, ZNetView> Instances =>
                (Dictionary<ZDO, ZNetView>)AccessTools.Field(
                        typeof(ZNetScene),
                        "m_instances")
                    .GetValue(ZNetScene.instance);

    /// <summary>
    /// All work is tied to the local player while alive and not teleporting, in the world captured
    /// at construction, with the target area loaded.
    /// </summary>
    private bool Available => actor && actor == Player.m_localPlayer &&
        !actor.IsDead() && !actor.IsTeleporting() &&
        NativeWorld.IsCurrent(world) &&
        ZNetScene.instance &&
        ZNetScene.instance.IsAreaReady(position);

    private bool Permitted => Available &&
        PrivateArea.CheckAccess(position, 0, false, true) &&
        !Location.IsInsideNoBuildLocation(position);

    /// <summary>
    /// All five tags must match exactly. Missing tags read as an empty string, so an untagged
    /// object matches only when the expected value is also empty, such as an empty session.
    /// </summary>
    private bool Matches(ZNetView view, string request) => view && view.IsValid() &&
        view.GetZDO().GetString("wildroot.request", "") == request &&
        view.GetZDO().GetString("wildroot.actor", "") ==
            actor.GetPlayerID().ToString(CultureInfo.InvariantCulture) &&
        view.GetZDO().GetString("wildroot.world", "") ==
            world.ToString(CultureInfo.InvariantCulture) &&
        view.GetZDO().GetString("wildroot.session", "") == session &&
        view.GetZDO().GetString("wildroot.source", "") ==
            piece.name.Replace("(Clone)", "");

    private ZNetView Receipt(string request)
    {
        // A receipt must match all tags and lie within 0.05 m of the target. Two such receipts
        // make the state unclear, so the lookup throws rather than picking one.
        var views = Instances.Values
            .Where(v => v &&
                PrefabName(v.gameObject) == "Wildroot_PlacementReceipt" &&
                Matches(v, request) &&
                Vector3.Distance(v.transform.position, position) < 0.05f)
            .ToArray();

        if (views.Length > 1)
        {
            throw new InvalidOperationException(
                "Conflicting placement receipts.");
        }

        return views.SingleOrDefault();
    }
    public PlacementProbe Probe(PlacementCellRecord cell)
    {
        if (!Available) {
            return new PlacementProbe(
                PlacementPresence.Unknown,
                null);
        }
        // The first filter uses only request and actor, so objects from another world, session or
        // prefab that share the request id are still gathered and then make the result Ambiguous.
        var objects = Instances.Values
            .Where(v => v && v.IsValid() &&
                v.GetZDO().GetString("wildroot.request", "") == cell.RequestId &&
                v.GetZDO().GetString("wildroot.actor", "") ==
                    actor.GetPlayerID().ToString(CultureInfo.InvariantCulture) &&
                PrefabName(v.gameObject) != "Wildroot_PlacementReceipt")
            .ToArray();

        if (objects.Any(v => !Matches(v, cell.RequestId) ||
            PrefabName(v.gameObject) != piece.name.Replace("(Clone)", "") ||
            Vector3.Distance(v.transform.position, position) > 0.05f ||
            (!string.IsNullOrEmpty(cell.NativeId) &&
                v.GetZDO().GetString("wildroot.instance", "") != cell.NativeId))) {
            return new PlacementProbe(
                PlacementPresence.Ambiguous,
                null);
        }
        var receipt = Receipt(cell.RequestId);
        var presence = PlacementReceiptPolicy.Evaluate(
            true,
            Permitted,
            objects.Length,
            objects.All(v => v.IsOwner()),
            receipt != null,
            receipt?.GetZDO().GetString("wildroot.lifecycle", "") ?? "",
            receipt?.GetZDO().GetString("wildroot.native", "") ?? "",
            cell.NativeId,
            cell.Retired);
        // Recovery uses the same tool and prefab condition that Create refuses on. A replant with
        // a harvested source skips the Cultivator check but still needs the prefab allowed.
        // Reporting a missing placement as Unknown here keeps a caller from being told to recreate
        // what Create would reject.
        if (presence == PlacementPresence.ProvenMissing && recovery) {
            var right = PlacementController.RightItem(actor);
            if ((harvestedSource == null &&
                right?.m_dropPrefab?.name != "Cultivator") ||
                Plugin.Instance?.Planting
                    ?.RecoveryPrefabAllowed(
                        piece.name.Replace("(Clone)",""))
                    != true) {
                return new PlacementProbe(PlacementPresence.Unknown, null);
            }
        }
        // A handle is built only for Present and wraps the first matching object.
        return new PlacementProbe(
            presence,
            presence == PlacementPresence.Present
                ? new Handle(this, objects[0], cell.RequestId)
                : null);
    }
    private ZNetView EnsureReceipt(PlacementOperation operation)
    {
        var existing = Receipt(operation.Context.RequestId);

        // An existing receipt is reused only when this client owns it, because its lifecycle tags
        // are written next.
        if (existing)
        {
            if (!existing.IsOwner()) {
                throw new InvalidOperationException(
                    "Placement receipt ownership unavailable.");
            }

            return existing;
        }

        if (originatingController == null ||
            originatingController.IsRetiring ||
            Plugin.Instance?.Planting != originatingController)
        {
            throw new InvalidOperationException(
                "Placement receipt creation unavailable during shutdown.");
        }

        var source = PrefabManager.Instance.GetPrefab(
            "Wildroot_PlacementReceipt");

        if (!source)
        {
            throw new InvalidOperationException(
                "Placement receipt prefab unavailable.");
        }

        // The scope is opened with the receipt prefab and the source piece name. Exactly one
        // object must be recorded in it, or the new receipt is rejected.
        using var receiptScope = new NativePlacementReceipts.Scope(
            "Wildroot_PlacementReceipt",
            piece.name.Replace("(Clone)", ""),
            position,
            operation.Context,
            session);

        var created = UnityEngine.Object.Instantiate(
            source,
            position,
            Quaternion.identity);

        // The receipt's network view is checked only after the object is active, so activation
        // comes first.
        created.SetActive(true);

        var view = created.GetComponent<ZNetView>();

        if (!view || !view.IsValid() || !view.IsOwner() || receiptScope.Created.Count != 1)
        {
            throw new InvalidOperationException(
                "Placement receipt creation failed.");
        }

        return view;
    }

    public IPlacementHandle Create(PlacementOperation operation)
    {
        // The operation's actor and world ids must equal this backend's, in invariant culture, so
        // an operation can't be carried out for another player or world.
        if (!Permitted || operation.Context.ActorId !=
            actor.GetPlayerID().ToString(CultureInfo.InvariantCulture) ||
            operation.Context.WorldId !=
            world.ToString(CultureInfo.InvariantCulture))
        {
            throw new InvalidOperationException("Original placement context unavailable.");
        }

        if (harvestedSource != null &&
            !NativePlanting.ReplantClear(position, harvestedSource)) {
            throw new InvalidOperationException("Replant position occupied.");
        }

        if (recovery) {
            var right = PlacementController.RightItem(actor);
            if ((harvestedSource == null &&
                right?.m_dropPrefab?.name != "Cultivator") ||
                Plugin.Instance?.Planting
                    ?.RecoveryPrefabAllowed(
                        piece.name.Replace("(Clone)",""))
                    != true)
            {
                throw new InvalidOperationException(
                    "Original placement tool/prefab unavailable.");
            }
        }

        // The durable receipt is made before the try block. A failure here throws before any piece
        // exists, so the cleanup in catch has nothing to undo.
        var receipt = durable ? EnsureReceipt(operation) : null;

        using var scope = new NativePlacementReceipts.Scope(
            piece.name.Replace("(Clone)", ""),
            piece.name.Replace("(Clone)", ""),
            position,
            operation.Context,
            session);

        try
        {
            // Placement runs through the player's own private PlacePiece method via reflection. An
            // exception inside it reaches the catch below wrapped by the reflection call.
            AccessTools.Method(typeof(Player), "PlacePiece")
                .Invoke(actor, new object[]
                {
                    piece, position, rotation, false, false
                });

            // Scope.Created holds the objects correlated to this placement. Zero or several
            // objects mean the result cannot be tied to one cell, so the attempt is rolled back.
            if (scope.Created.Count != 1) {
                throw new InvalidOperationException(
                    "Placement did not create exactly one correlated network object.");
            }
            var instance = scope.Created[0];
            if (!instance || !instance.IsValid() || !instance.IsOwner()) {
                throw new InvalidOperationException(
                    "Created placement owner unavailable.");
            }

            Plugin.Instance?.Catalog?.AfterCreated(instance.gameObject);

            if (receipt)
            {
                // The receipt stores the instance tag first and then marks itself created, which
                // links it to the placed object before Confirm marks it committed.
                receipt.GetZDO().Set(
                    "wildroot.native",
                    instance.GetZDO().GetString("wildroot.instance", ""));

                receipt.GetZDO().Set(
                    "wildroot.lifecycle",
                    "created");
            }
            return new Handle(this, instance, operation.Context.RequestId);
        }
        catch
        {
            // The list is copied before destruction, and only owned, valid objects are destroyed.
            // Removal tracking is suppressed while they go.
            var created = scope.Created.ToArray();

            using (NativePlacementReceipts.SuppressRemoval())
            {
                foreach (var instance in created)
                {
                    if (instance && instance.IsValid() &&
                        instance.IsOwner())
                    {
                        ZNetScene.instance.Destroy(
                            instance.gameObject);
                    }
                }
            }

            // The receipt is marked aborted instead of destroyed, so later probes can see that
            // this request failed.
            if (receipt && receipt.IsOwner())
            {
                receipt.GetZDO().Set(
                    "wildroot.lifecycle",
                    "aborted");
            }

            throw;
        }
    }

    internal static string PrefabName(GameObject obj)
    {
        const string clone = "(Clone)";
var name = obj.name;
        // Only a trailing "(Clone)" is removed, so "Bush(Clone)" becomes "Bush", but any space
        // before the suffix is kept.
        return name.EndsWith(clone, StringComparison.Ordinal)
            ? name[..^clone.Length]
            : name;
    }

    /// <summary>
    /// JSON form of the recovery data. Prefab defaults to empty, which Restore rejects.
    /// </summary>
    private sealed class Snapshot
    {
        public string Prefab = "";
        public float X,Y,Z,QX,QY,QZ,QW;
        public string HarvestedSource;
    }

    private sealed class Handle : IDurablePlacementHandle
    {
        private readonly PlacementBackend backend;
        private readonly ZNetView instance;
        private readonly string request;
        private bool removed;

        /// <summary>
        /// Read once from the instance tag at construction, so later tag changes do not affect it.
        /// </summary>
        public string NativeId { get; }
        public Handle(
            PlacementBackend backend,
            ZNetView instance,
            string request)
        {
            this.backend = backend;
            this.instance = instance;
            this.request = request;
            NativeId = instance.GetZDO()
                .GetString("wildroot.instance", "");
        }

        public void Confirm()
        {
            ZNetView receipt = null;
            // A receipt already marked removed means the placement is gone, so confirming returns
            // quietly instead of throwing.
            if (backend.durable) {
                receipt = backend.Receipt(request);
                if (receipt && receipt.GetZDO()
                    .GetString("wildroot.lifecycle", "") == "removed") {
                    return;
                }
            }
            if (!backend.Permitted || !instance || !instance.IsValid() ||
                !instance.IsOwner() || !backend.Matches(instance, request))
            {
                throw new InvalidOperationException(
                    "Placement receipt owner/context unavailable.");
            }
            if (backend.durable)
            {
                // If the receipt is missing, a new one is made from a rebuilt context with no
                // costs, so the commit is still recorded.
                if (!receipt)
                {
                    receipt = backend.EnsureReceipt(
                        new PlacementOperation(
                            new ResourceContext(
                                backend.actor.GetPlayerID()
                                    .ToString(CultureInfo.InvariantCulture),
                                backend.world.ToString(
                                    CultureInfo.InvariantCulture),
                                request),
                            Array.Empty<ResourceCost>(),
                            () => false));
                }

                if (!receipt.IsOwner())
                {
                    throw new InvalidOperationException(
                        "Placement world receipt owner unavailable.");
                }

                // The receipt is committed before the instance's payment tag, so a failure here
                // leaves the instance unmarked.
                receipt.GetZDO().Set("wildroot.native", NativeId);
                receipt.GetZDO().Set(
                    "wildroot.lifecycle",
                    "committed");
            }

            instance.GetZDO().Set(
                "wildroot.payment",
                "committed");
            Plugin.Instance?.Catalog?.AfterCommitted(instance.gameObject);

            // Experience is awarded only for fresh placements. Its errors are logged and swallowed
            // so that a confirmed placement is not reported as failed.
            if (!backend.recovery) {
                try {
                    FarmingExperience.Planted(backend.actor, backend.piece);
                } catch (Exception e) {
                    UnityEngine.Debug.LogError(
                        "Wildroot planting experience failed: " +
                        e.GetType().Name + ": " + e.Message);
                }
            }
        }

        public void Compensate()
        {
            // The removed flag makes repeat calls harmless. It is set only at the end, so a call
            // that throws partway can be retried.
            if (removed)
            {
                return;
            }

            if (!backend.Permitted)
            {
                throw new InvalidOperationException(
                    "Placement compensation area/context unavailable.");
            }

            // An instance already destroyed elsewhere is skipped, but a live one must still be
            // owned and match every tag before it is destroyed.
            if (instance)
            {
                if (!instance.IsValid() || !instance.IsOwner() ||
                    !backend.Matches(instance, request))
                {
                    throw new InvalidOperationException(
                        "Placement ownership changed.");
                }

                using (NativePlacementReceipts.SuppressRemoval())
                {
                    ZNetScene.instance.Destroy(
                        instance.gameObject);
                }
            }

            // Even after the instance is gone, a durable receipt is marked aborted, so probes can
            // tell this request was undone.
            var receipt = backend.durable
                ? backend.Receipt(request)
                : null;

            if (receipt)
            {
                if (!receipt.IsOwner())
                {
                    throw new InvalidOperationException(
                        "Placement receipt ownership changed.");
                }

                receipt.GetZDO().Set(
                    "wildroot.lifecycle",
                    "aborted");
            }

            removed = true;
        }
    }
}
