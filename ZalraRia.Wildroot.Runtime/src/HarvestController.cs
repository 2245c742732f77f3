/*
 * Drives area harvesting of pickables and beehives for the local player, and single-object harvest
 * requests. Each target becomes a Job keyed by its network object id. Submit snapshots every
 * harvestable, asks HarvestPlanner which ids to take, then reserves and queues them, while
 * SubmitSingle sends its request at once. Update runs per frame: it sends queued requests, polls
 * replies, collects drops, optionally replants, and finally calls Complete, which releases drops
 * and adjusts the shared batch counters. A Harmony prefix on Pickable.Interact and
 * Beehive.Interact routes interactions into Submit, and any change of player or world cancels all
 * jobs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using BepInEx.Logging;
using HarmonyLib;
using ZalraRia.Cyribex.Crucible;
using Newtonsoft.Json;
using UnityEngine;

namespace ZalraRia.Wildroot.Runtime
{
    public sealed class HarvestController : IDisposable
    {
        /// <summary>
        /// State for harvesting one object. RequesterRadius and PrimaryOrigin are fixed at
        /// construction and passed to native.Prepare. Single jobs use radius 0 and the source's own
        /// position.
        /// </summary>
        private sealed class Job
        {
            public readonly float RequesterRadius;
            public readonly Vector3 PrimaryOrigin;
            public string Id = "";
            public Component? Target;
            public HarvestBatchHandle Batch = null!;
            /// <summary>
            /// Time.unscaledTime stamps that drive the 15 s and 0.5 s waits in Update and
            /// TryReplant.
            /// </summary>
            public float Started, QueuedAt, ConfirmedAt;
            /// <summary>
            /// Confirmed is set once a matching receipt reports the object harvested.
            /// ReplantAttempted stops TryReplant from trying a second time.
            /// </summary>
            public bool Confirmed, ReplantAttempted;
            /// <summary>
            /// Original is the id of the catalog crop whose grown prefab matches the source, and an
            /// empty value skips replanting. Resource is the item prefab name from Resource().
            /// </summary>
            public string Original = "", Selected = "", Resource = "";
            /// <summary>
            /// Captured from the farming perk at submit time. It keeps the job alive in Update even
            /// when Harvest.Enabled is off.
            /// </summary>
            public bool AutoReplant;
            /// <summary>
            /// Marks jobs from SubmitSingle. These skip the queue, seed tracking and drop
            /// collection.
            /// </summary>
            public bool Single;
            public CropInfo? Crop;
            public Vector3 Position;
            public Quaternion Rotation;
            /// <summary>
            /// Set only when an async resource provider resolves. TryReplant polls it on later
            /// frames.
            /// </summary>
            public AsyncPlacementJob? ReplantAsync;
            public NativeHarvestRequest? Request;
            public Task<OperationResult<NativeHarvestReceipt>>? Harvest;
            /// <summary>
            /// Passed to InvokeAsync so a timeout or cancel can abort the request. Complete
            /// disposes it.
            /// </summary>
            public readonly CancellationTokenSource Cancellation = new CancellationTokenSource();
            /// <summary>
            /// Drops still expected from the receipt, plus a rolled seed for bulk crop jobs.
            /// Entries are removed once collected, or once released for single jobs.
            /// </summary>
            public readonly List<NativeHarvestDrop> Drops = new List<NativeHarvestDrop>();

            public Job(float requesterRadius, Vector3 primaryOrigin)
            {
                RequesterRadius = requesterRadius;
                PrimaryOrigin = primaryOrigin;
            }
        }

        private readonly WildrootConfig settings;
        private readonly ManualLogSource log;
        private readonly PrefabRegistrar catalog;
        private readonly PlacementController planting;
        /// <summary>
        /// Player and world uid that the current jobs belong to. A mismatch in Submit or
        /// SubmitSingle triggers CancelAll before rebinding.
        /// </summary>
        private Player? actor;
        private long world;
        private readonly NativeHarvestService native;
        /// <summary>
        /// queue holds jobs not yet sent. awaiting holds jobs with a request in flight, or
        /// confirmed and waiting for collection or replanting.
        /// </summary>
        private readonly Queue<Job> queue = new Queue<Job>();
        private readonly List<Job> awaiting = new List<Job>();
        /// <summary>
        /// reserved keeps already-claimed ids out of later Submit snapshots, so two batches cannot
        /// take the same object. jobs maps ids to jobs for HasSource and duplicate checks. Complete
        /// removes an id from both.
        /// </summary>
        private readonly HashSet<string> reserved = new HashSet<string>(StringComparer.Ordinal);
        private readonly Dictionary<string, Job> jobs = new Dictionary<string, Job>(StringComparer.Ordinal);

        internal HarvestController(WildrootConfig settings, ManualLogSource log, PrefabRegistrar catalog, PlacementController planting,
            ProductRegistration registration)
        {
            this.settings = settings;
            this.log = log;
            this.catalog = catalog;
            this.planting = planting;
            native = new NativeHarvestService(settings, registration);
        }
        /// <summary>
        /// True only when the area is loaded and the ward check allows access at the position.
        /// </summary>
        private static bool Permission(Vector3 position) => ZNetScene.instance && ZNetScene.instance.IsAreaReady(position) && PrivateArea.CheckAccess(position, 0f, false, true);
        /// <summary>
        /// Pickables ask CanBePicked through reflection, and beehives need a honey level above 0. A
        /// destroyed or null target is never ready.
        /// </summary>
        private static bool Ready(Component target) => target && (target is Pickable pickable ? (bool)NativeFields.CanBePicked.Invoke(pickable, Array.Empty<object>())
            : target is Beehive hive && Honey(hive) > 0);
        private static int Honey(Beehive hive) => (int)NativeFields.GetHoneyLevel.Invoke(hive, Array.Empty<object>());
        /// <summary>
        /// Returns the pickable's item prefab name or the beehive's honey item name, or an empty
        /// string if neither is set.
        /// </summary>
        private static string Resource(Component target) => target is Pickable pickable ? (AccessTools.Field(typeof(Pickable), "m_itemPrefab").GetValue(pickable) is GameObject item && item ? item.name : "")
            : target is Beehive hive && AccessTools.Field(typeof(Beehive), "m_honeyItem").GetValue(hive) is ItemDrop honey && honey ? honey.name : "";
        /// <summary>
        /// Requires the stored actor to still be the live, non-teleporting local player in the same
        /// world it was bound to.
        /// </summary>
        private bool ActorReady() => settings.Active && actor && actor == Player.m_localPlayer && !actor!.IsDead() && !actor.IsTeleporting() && NativeWorld.IsCurrent(world);
        private bool Active() => ActorReady() && settings.Get("Harvest.Enabled", true);
        /// <summary>
        /// Auto-replant and single jobs only need ActorReady, so they keep running after
        /// Harvest.Enabled is turned off.
        /// </summary>
        private bool Allowed(Job job) => (job.AutoReplant || job.Single) ? ActorReady() : Active();
        /// <summary>
        /// Single jobs re-check the perk at the player's current level. Bulk jobs replant when the
        /// Harvest.Replant setting is on or the perk was granted at submit.
        /// </summary>
        private bool ReplantEnabled(Job job) => job.Single
            ? FarmingPerks.AutoReplants(FarmingState.Rules, FarmingState.Level(actor!))
            : settings.Get("Harvest.Replant", false) || job.AutoReplant;
        /// <summary>
        /// True when nothing is queued and every awaiting job is auto-replant or single, including
        /// when awaiting is empty.
        /// </summary>
        private bool OnlyAutoReplants()
        {
            if (queue.Count > 0) return false;
            foreach (Job job in awaiting) if (!job.AutoReplant && !job.Single) return false;
            return true;
        }
        public HarvestBatchHandle? LastAutoReplant { get; private set; }

        /// <summary>
        /// Returns true when the controller now owns this pick, including an id that is already
        /// tracked. Returns false when the caller should handle the pick itself.
        /// </summary>
        internal bool SubmitSingle(Pickable source, Player player, ZDOID uid, int bonus)
        {
            if (!player || player != Player.m_localPlayer || !source || uid == ZDOID.None || !settings.Active || !ZNet.instance) return false;
            long currentWorld = NativeWorld.CurrentUid();
            if (currentWorld == 0L) return false;
            if (this.actor != player || world != currentWorld) CancelAll();
            this.actor = player; world = currentWorld;
            string id = uid.ToString();
            // Repeated requests for an object already in progress report success without creating
            // a second job.
            if (reserved.Contains(id) || jobs.ContainsKey(id)) return true;
            CropInfo? crop = CropIndex.OfPickable(PlacementBackend.PrefabName(source.gameObject));
            if (crop is null) return false;
            NativeHarvestRequest request;
            // A prepare failure returns false before anything is reserved.
            try { request = native.PrepareSingle(source, player, uid, bonus); }
            catch { return false; }
            string sourceName = source.name.Replace("(Clone)", "");
            PlantDefinition? original = catalog.Definitions.Values.FirstOrDefault(p => p.Kind == PlantKind.Crop && p.GrownPrefab == sourceName);
            var batch = new HarvestBatchHandle { Pending = 1 };
            var job = new Job(0f, source.transform.position)
            {
                Id = id, Target = source, Batch = batch, QueuedAt = Time.unscaledTime, Started = Time.unscaledTime,
                Position = source.transform.position, Rotation = source.transform.rotation,
                Original = original?.Id ?? "", Selected = Plugin.Instance?.Controls?.LastSelectedPlant ?? "",
                Resource = Resource(source), Single = true, AutoReplant = FarmingPerks.AutoReplants(FarmingState.Rules, FarmingState.Level(player)),
                Crop = crop, Request = request
            };
            // The job goes straight to awaiting, skipping the queue and Update's ripeness, area
            // and ward checks.
            reserved.Add(id); jobs.Add(id, job); awaiting.Add(job);
            if (job.AutoReplant) LastAutoReplant = batch;
            // A synchronous throw completes the job as HarvestOutcomeUnknown. The method still
            // returns true because the id was consumed.
            try { job.Harvest = ZalraRia.Cyribex.Crucible.Plugin.RequestClient.InvokeAsync<NativeHarvestRequest, NativeHarvestReceipt>(
                NativeHarvestWire.Operation, request, job.Cancellation.Token); }
            catch (Exception ex) { awaiting.Remove(job); Complete(job, false, "HarvestOutcomeUnknown"); log.LogWarning($"Ordinary harvest request failed: {ex.GetBaseException().GetType().Name}"); }
            return true;
        }

        /// <summary>
        /// Returns null when a precondition fails. Otherwise returns a batch whose Pending equals
        /// the planned object count, which may be 0.
        /// </summary>
        public HarvestBatchHandle? Submit(Component target)
        {
            // Cleared first so a rejected call leaves LastSubmission null.
            LastSubmission = null;
            Player? player = Player.m_localPlayer;
            if (!player || !target || !settings.Active || !settings.Get("Harvest.Enabled", true) || !ZNet.instance || !Ready(target) || !Permission(target.transform.position)) return null;
            long currentWorld = NativeWorld.CurrentUid();
            if (currentWorld == 0L) return null;
            if (this.actor != player || world != currentWorld) CancelAll();
            this.actor = player; world = currentWorld;
            float radius = settings.Get("Harvest.Radius", 3f);
            // A NaN, infinite or negative radius rejects the whole submission.
            if (float.IsNaN(radius) || float.IsInfinity(radius) || radius < 0f) return null;
            var live = new Dictionary<string, Component>(StringComparer.Ordinal);
            var snapshots = new List<HarvestableSnapshot>();
            // Snapshots every loaded Pickable and Beehive with a valid net view. Ids that are
            // already reserved are left out, and only the first component per id is kept.
            foreach (Component maybe in UnityEngine.Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None).Cast<Component>().Concat(UnityEngine.Object.FindObjectsByType<Beehive>(FindObjectsSortMode.None)))
            {
                ZNetView? view = maybe.GetComponent<ZNetView>();
                if (!view || !view.IsValid()) continue;
                string id = view.GetZDO().m_uid.ToString();
                if (reserved.Contains(id) || live.ContainsKey(id)) continue;
                live.Add(id, maybe); var p = maybe.transform.position;
                snapshots.Add(new HarvestableSnapshot(id, Resource(maybe), new Point3(p.x, p.y, p.z), Ready(maybe), Permission(p), maybe is Beehive));
            }
            Vector3 ownerOrigin = target.transform.position;
            // Only the exact value "LikeResources" restricts the batch to the target's resource.
            // Any other value takes all resources.
            var selection = settings.Get("Harvest.HarvestStyle", "AllResources") == "LikeResources" ? HarvestSelection.SameResource : HarvestSelection.AnyResource;
            FarmingRules farming = FarmingState.Rules;
            float level = FarmingState.Level(player);
            // The perk is evaluated once and shared by every job in the batch.
            bool autoReplant = FarmingPerks.AutoReplants(farming, level);
            var request = new HarvestRequest(new Point3(ownerOrigin.x, ownerOrigin.y, ownerOrigin.z), radius, Resource(target), selection, true);
            HarvestPlan plan = HarvestPlanner.Plan(request, snapshots);
            var batch = new HarvestBatchHandle { Pending = plan.ObjectIds.Count };
            foreach (string id in plan.ObjectIds)
            {
                reserved.Add(id); var local = live[id];
                string sourceName = local.name.Replace("(Clone)", "");
                PlantDefinition? original = catalog.Definitions.Values.FirstOrDefault(p => p.Kind == PlantKind.Crop && p.GrownPrefab == sourceName);
                var job = new Job(radius, ownerOrigin) { Id = id, Target = local, Batch = batch, QueuedAt = Time.unscaledTime,
                    Position = local.transform.position, Rotation = local.transform.rotation,
                    Original = original?.Id ?? "", Selected = Plugin.Instance?.Controls?.LastSelectedPlant ?? "",
                    Resource = Resource(local), AutoReplant = original is not null && autoReplant,
                    Crop = local is Pickable ? CropIndex.OfPickable(sourceName) : null };
                jobs.Add(id, job); queue.Enqueue(job);
            }
            LastSubmission = batch;
            return batch;
        }
        /// <summary>
        /// Call once per frame. It sends at most two queued requests, then advances every awaiting
        /// job.
        /// </summary>
        internal void Update()
        {
            // Cancels everything unless harvesting is active, or only auto-replant and single jobs
            // remain for a ready actor. For example, turning Harvest.Enabled off while a plain
            // bulk job is awaiting cancels all jobs, including single ones.
            if (!Active() && !(ActorReady() && OnlyAutoReplants()))
            {
                CancelAll();
                return;
            }
            // At most two jobs leave the queue per frame, which limits the request rate.
            for (int attempts = 2; attempts-- > 0 && queue.Count > 0;)
            {
                Job job = queue.Dequeue();
                try
                {
                    if (!job.Target) { Complete(job, false, "TargetLost"); continue; }
                    if (!Ready(job.Target)) { Complete(job, false, "NotRipe"); continue; }
                    if (!ZNetScene.instance || !ZNetScene.instance.IsAreaReady(job.Target.transform.position))
                    {
                        // Requeues and stops for this frame while the job is under 15 s old. For
                        // example, a job queued at 10.0 is retried at 24.9 and fails at 25.1.
                        if (Time.unscaledTime - job.QueuedAt < 15f) { queue.Enqueue(job); break; }
                        Complete(job, false, "AreaNotReady"); continue;
                    }
                    if (!PrivateArea.CheckAccess(job.Target.transform.position, 0f, false, true)) { Complete(job, false, "WardDenied"); continue; }
                    // While set, the Interact prefix lets the game's own Interact run, so
                    // re-entrant calls do not submit again.
                    Executing = true;
                    job.Request = native.Prepare(job.Target, actor!, job.RequesterRadius, job.PrimaryOrigin);
                    job.Harvest = ZalraRia.Cyribex.Crucible.Plugin.RequestClient.InvokeAsync<NativeHarvestRequest, NativeHarvestReceipt>(
                        NativeHarvestWire.Operation, job.Request, job.Cancellation.Token);
                    job.Started = Time.unscaledTime; awaiting.Add(job);
                }
                catch (Exception ex) { log.LogWarning($"Harvest request rejected: {ex.GetBaseException().GetType().Name}"); Complete(job, false, ex.GetBaseException().GetType().Name); }
                finally { Executing = false; }
            }
            // Walks backwards so RemoveAt keeps the remaining indices valid.
            for (int index = awaiting.Count - 1; index >= 0; index--)
            {
                Job job = awaiting[index];
                if (!job.Confirmed && job.Harvest?.IsCompleted == true)
                {
                    if (!job.Harvest.IsFaulted && !job.Harvest.IsCanceled)
                    {
                        OperationResult<NativeHarvestReceipt> outcome = job.Harvest.Result;
                        NativeHarvestReceipt? receipt = outcome.Reply;
                        // The reply must be Completed, non-null and match the sent request field
                        // by field. Otherwise the job fails with HarvestOutcomeUnknown or the
                        // outcome code.
                        if (outcome.State != OperationState.Completed || receipt is null || job.Request is null || !receipt.Matches(job.Request))
                        { awaiting.RemoveAt(index); Complete(job, false, outcome.State == OperationState.Unknown ? "HarvestOutcomeUnknown" : outcome.Code); continue; }
                        if (!receipt.Harvested) { awaiting.RemoveAt(index); Complete(job, false, receipt.Reason); continue; }
                        job.Confirmed = true; job.ConfirmedAt = Time.unscaledTime;
                        job.Drops.AddRange(receipt.Drops);
                        // The seed is rolled for any crop job, but only bulk jobs add it to the
                        // drops they collect.
                        if (job.Crop is not null)
                        {
                            ItemDrop? seed = FarmingSeeds.Roll(FarmingState.Rules, FarmingState.Level(actor!), job.Crop, job.Position);
                            ZNetView? seedView = seed ? seed.GetComponent<ZNetView>() : null;
                            if (!job.Single && seedView && seedView!.IsValid()) job.Drops.Add(new NativeHarvestDrop { Id = seedView.GetZDO().m_uid, Amount = seed!.m_itemData.m_stack });
                        }
                    }
                    else { awaiting.RemoveAt(index); Complete(job, false, "HarvestOutcomeUnknown"); continue; }
                }
                if (job.Confirmed)
                {
                    // Collection starts 0.5 s after confirmation.
                    if (Time.unscaledTime - job.ConfirmedAt < 0.5f) continue;
                    for (int d = job.Drops.Count - 1; d >= 0; d--)
                    {
                        NativeHarvestDrop expected = job.Drops[d];
                        GameObject? obj = ZNetScene.instance ? ZNetScene.instance.FindInstance(expected.Id) : null;
                        // A drop that is not spawned yet, or has no ItemDrop, is retried next
                        // frame.
                        if (!obj || !obj.TryGetComponent(out ItemDrop drop)) continue;
                        ZNetView? view = drop.GetComponent<ZNetView>();
                        if (job.Single)
                        {
                            // Single jobs never collect. Once the local peer owns a drop, it is
                            // released and forgotten.
                            if (view && view!.IsValid() && view.IsOwner()) { NativeHarvestService.Release(expected.Id); job.Drops.RemoveAt(d); }
                            continue;
                        }
                        drop.Load();
                        // Skips drops that are invalid, warded, or whose stack differs from the
                        // expected amount.
                        if (!view || !view!.IsValid() || drop.m_itemData.m_stack != expected.Amount || !PrivateArea.CheckAccess(drop.transform.position, 0f, false, true)) continue;
                        // Ownership is requested and collection is retried on a later frame.
                        if (!view.IsOwner()) { drop.RequestOwn(); continue; }
                        int collected = NativeHarvestService.Collect(actor!, drop, out int left);
                        // A partial pickup lowers the expected amount. For example, expecting 5
                        // and collecting 3 leaves Amount 2, and the next pass needs a stack of
                        // exactly 2.
                        job.Batch.Collected += collected; expected.Amount = left;
                        if (left == 0) job.Drops.RemoveAt(d);
                    }
                    // Waits for uncollected drops up to 15 s after confirmation, then moves on
                    // with leftovers.
                    if (job.Drops.Count > 0 && Time.unscaledTime - job.ConfirmedAt < 15f) continue;
                    bool replant = ReplantEnabled(job);
                    // If replanting was disabled meanwhile, an async replant is cancelled, and
                    // TryReplant still records how it settled.
                    if (!replant) job.ReplantAsync?.Cancel();
                    if (replant || job.ReplantAsync is not null)
                    {
                        // False means the replant is not settled yet, so the job stays awaiting.
                        if (!TryReplant(job)) continue;
                    }
                    awaiting.RemoveAt(index);
                    Complete(job, true, job.Drops.Count == 0 ? "HarvestedAndCollected" : "HarvestedWithDropsRemaining");
                }
                else if (Time.unscaledTime - job.Started > 15f) { job.Cancellation.Cancel(); awaiting.RemoveAt(index); Complete(job, false, "AcknowledgementTimeout"); }
            }
        }
        /// <summary>
        /// True when another awaiting job has an async replant that is unsettled and does not need
        /// recovery.
        /// </summary>
        private bool ReplantInFlight(Job job)
        {
            foreach (Job other in awaiting)
                if (!ReferenceEquals(other, job) && other.ReplantAsync is not null
                    && other.ReplantAsync.Result is null && !other.ReplantAsync.NeedsRecovery)
                    return true;
            return false;
        }

        /// <summary>
        /// True when the component's object id already has a job, whether queued, awaiting or
        /// single.
        /// </summary>
        internal bool HasSource(Component? source) =>
            source && source!.TryGetComponent(out ZNetView view) && view && view.IsValid() && jobs.ContainsKey(view.GetZDO().m_uid.ToString());

        /// <summary>
        /// Returns true when this job's replanting is finished, whether placed, skipped or failed.
        /// Returns false to retry on a later frame.
        /// </summary>
        private bool TryReplant(Job job)
        {
            if (job.ReplantAsync is not null)
            {
                PlacementResult? settled = job.ReplantAsync.Result;
                if (settled is null)
                {
                    // Keeps waiting on an unsettled replant unless it needs recovery. In that case
                    // it is cancelled, recorded and treated as finished.
                    if (!job.ReplantAsync.NeedsRecovery) return false;
                    job.ReplantAsync.Cancel();
                    job.Batch.Record($"{job.Id}:ReplantRecoveryRequired");
                    log.LogWarning($"Shared replant settling in the background: {job.Id}");
                    return true;
                }
                job.Batch.Record($"{job.Id}:Replant{settled.Kind}");
                if (settled.Kind == PlacementResultKind.Placed) job.Batch.Replanted++;
                return true;
            }
            // Jobs already attempted, or with no matching crop definition, are finished.
            if (job.ReplantAttempted || string.IsNullOrEmpty(job.Original)) return true;
            if (!ZNetScene.instance || !ZNetScene.instance.IsAreaReady(job.Position))
            {
                // Waits up to 15 s after confirmation for the area to load, then records
                // ReplantAreaNotReady.
                if (Time.unscaledTime - job.ConfirmedAt < 15f) return false;
                job.ReplantAttempted = true;
                job.Batch.Record($"{job.Id}:ReplantAreaNotReady");
                return true;
            }
            // With the async provider available, only one unsettled async replant runs at a time
            // across jobs.
            if (ReplantInFlight(job)
                && ZalraRia.Cyribex.Crucible.Plugin.Services.Capabilities.TryResolve<ZalraRia.Meadworks.Contracts.IAsyncResourceProvider>(
                    "meadworks.resources.async",
                    new Version(2, 0), out _))
                return false;
            // Marked before the permission checks, so a denied replant is not retried.
            job.ReplantAttempted = true;
            if (!Allowed(job) || !Permission(job.Position) || Location.IsInsideNoBuildLocation(job.Position)) return true;
            if (job.Single) LastAutoReplant = job.Batch;
            if (!NativePlanting.ReplantClear(job.Position, job.Id)) { job.Batch.Record($"{job.Id}:ReplantOccupied"); return true; }
            var context = PlacementController.Context(actor!, $"{job.Batch.Id}:{job.Id}:replant");
            var resources = planting.Resources(actor!);
            ZalraRia.Cyribex.Crucible.Plugin.Services.Capabilities.TryResolve<ZalraRia.Meadworks.Contracts.IAsyncResourceProvider>(
                "meadworks.resources.async",
                new Version(2, 0), out var replantResources);
            // "Selected" lets the last selected plant be chosen over the original. When the async
            // provider exists, every item counts as available.
            var decision = ReplantPlanner.Choose(new ReplantContext(job.Original,
                job.Selected, settings.Get("Harvest.ReplantTarget", "Original") == "Selected",
                item => replantResources is not null ? int.MaxValue : resources.GetAvailable(context, item)),
                new CatalogSnapshot(catalog.Definitions.Values.ToArray()));
            if (decision.Plant is null) { job.Batch.Record($"{job.Id}:ReplantInsufficientResources"); return true; }
            GameObject? prefab = ZNetScene.instance.GetPrefab(decision.Plant.Prefab);
            var piece = prefab ? prefab.GetComponent<Piece>() : null;
            if (!piece) { job.Batch.Record($"{job.Id}:ReplantPrefabUnavailable"); return true; }
            // The condition re-checks that replanting is still allowed and enabled, warded access
            // holds, and the spot is outside no-build locations.
            var operation = new PlacementOperation(context, decision.Plant.Costs,
                () => Allowed(job) && ReplantEnabled(job) && PrivateArea.CheckAccess(job.Position, 0f, false, true) && !Location.IsInsideNoBuildLocation(job.Position));
            if (replantResources is not null)
            {
                job.ReplantAsync = planting.BeginReplant(actor!, piece, job.Position, job.Rotation,
                    operation, replantResources, job.Id);
                // The async replant settles on later frames through the branch at the top.
                return false;
            }
            // Without the async provider, the replant runs synchronously through the batch's
            // transaction set.
            PlacementResult result = job.Batch.ReplantTransactions.Execute(operation,
                new PlacementBackend(actor!, piece, job.Position, job.Rotation, false, "", false, null, job.Id), resources);
            job.Batch.Record($"{job.Id}:Replant{result.Kind}");
            if (result.Kind == PlacementResultKind.Placed) job.Batch.Replanted++;
            if (result.Kind == PlacementResultKind.RecoveryRequired) log.LogError($"Replant needs recovery: {job.Id}");
            return true;
        }
        /// <summary>
        /// Every job passes through here once, since Pending counts down by one per call. Callers
        /// remove the job from queue or awaiting themselves. Drops are released only if the
        /// request's world is still current.
        /// </summary>
        private void Complete(Job job, bool harvested, string reason = "Canceled")
        {
            if (job.Request is not null && NativeWorld.IsCurrent(job.Request.World))
            {
                foreach (NativeHarvestDrop drop in job.Drops) NativeHarvestService.Release(drop.Id);
                // Drops listed in a valid receipt are released too, including ones already removed
                // from job.Drops.
                if (job.Harvest?.Status == TaskStatus.RanToCompletion)
                {
                    OperationResult<NativeHarvestReceipt> outcome = job.Harvest.Result;
                    NativeHarvestReceipt? receipt = outcome.Reply;
                    if (outcome.State == OperationState.Completed && receipt is not null && receipt.Matches(job.Request))
                        foreach (NativeHarvestDrop drop in receipt.Drops) NativeHarvestService.Release(drop.Id);
                }
            }
            job.Cancellation.Dispose();
            reserved.Remove(job.Id); jobs.Remove(job.Id); job.Batch.Record($"{job.Id}:{reason}");
            job.Batch.Pending--;
            if (harvested) job.Batch.Harvested++; else job.Batch.Cancelled++;
        }
        /// <summary>
        /// Stops replanting for plain bulk jobs by marking them attempted and cancelling any async
        /// replant. Single and auto-replant jobs keep replanting.
        /// </summary>
        public void CancelPendingReplants()
        {
            foreach (Job job in awaiting)
            {
                if (job.Single || job.AutoReplant) continue;
                job.ReplantAttempted = true;
                job.ReplantAsync?.Cancel();
            }
        }
        /// <summary>
        /// Completes every queued job and every awaiting bulk job as cancelled. Single jobs
        /// continue.
        /// </summary>
        internal void CancelBulk()
        {
            while (queue.Count > 0) Complete(queue.Dequeue(), false);
            // Reverse index loop because entries are removed while iterating.
            for (int index = awaiting.Count - 1; index >= 0; index--)
            {
                Job job = awaiting[index];
                if (job.Single) continue;
                job.Cancellation.Cancel(); job.ReplantAsync?.Cancel();
                awaiting.RemoveAt(index); Complete(job, false);
            }
        }
        /// <summary>
        /// Complete does not touch awaiting, so the list is cleared after the loop. Forgetting
        /// actor and world makes the next submit rebind.
        /// </summary>
        internal void CancelAll()
        {
            while (queue.Count > 0) Complete(queue.Dequeue(), false);
            foreach (Job job in awaiting) { job.Cancellation.Cancel(); job.ReplantAsync?.Cancel(); Complete(job, false); }
            awaiting.Clear(); reserved.Clear(); jobs.Clear(); actor = null; world = 0L;
        }
        public void Dispose() { CancelAll(); native.Dispose(); }
        public bool Executing { get; private set; }
        public HarvestBatchHandle? LastSubmission { get; private set; }
    }

    /// <summary>
    /// Patches both interact methods returned by TargetMethods.
    /// </summary>
    [HarmonyPatch]
    internal static class HarvestInteractionPatch
    {
        private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Pickable), nameof(Pickable.Interact));
            yield return AccessTools.Method(typeof(Beehive), nameof(Beehive.Interact));
        }
        /// <summary>
        /// Returning true runs the game's Interact. Returning false skips it with __result set to
        /// false.
        /// </summary>
        private static bool Prefix(Component __instance, Humanoid __0, bool __1, bool __2, ref bool __result)
        {
            Plugin? plugin = Plugin.Instance;
            HarvestController? harvesting = plugin?.Harvesting;
            if (!plugin || !plugin!.GameplayAvailable || harvesting is null || harvesting.Executing
                || __0 != Player.m_localPlayer || !InputRouter.InterceptsInteract(plugin.Controls?.WantsBulkHarvest() == true, __1, __2)) return true;
            // Re-entry after submission must not submit a second batch.
            if (harvesting.HasSource(__instance)) { __result = false; return false; }
            HarvestBatchHandle? handle = harvesting.Submit(__instance);
            // If nothing was planned, the normal interaction proceeds.
            if (handle is null || handle.Pending == 0) return true;
            __result = false;
            return false;
        }
    }
    /// <summary>
    /// Every field is compared by NativeHarvestReceipt.Matches, so a receipt must echo all of them.
    /// </summary>
    internal sealed class NativeHarvestRequest
    {
        internal long World;
        internal ZDOID Target;
        internal int Bonus;
        internal readonly float RequesterRadius;
        internal readonly Vector3 PrimaryOrigin;
        internal string Root = "", Actor = "", Session = "";
        internal NativeHarvestRequest(float requesterRadius, Vector3 primaryOrigin) { RequesterRadius = requesterRadius; PrimaryOrigin = primaryOrigin; }
    }
    internal sealed class NativeHarvestCommand
    {
        internal NativeHarvestRequest Request = null!;
        internal string SenderPeer = "";
    }
    /// <summary>
    /// Amount is the stack size still expected. Update lowers it after partial pickups.
    /// </summary>
    internal sealed class NativeHarvestDrop
    {
        internal ZDOID Id;
        internal int Amount;
    }
    internal sealed class NativeHarvestReceipt
    {
        internal NativeHarvestRequest Request = null!;
        internal bool Harvested;
        /// <summary>
        /// Radius and origin use exact Equals, so the receipt must carry identical float values.
        /// </summary>
        internal bool Matches(NativeHarvestRequest value) =>
            Request.Root == value.Root
            && Request.Actor == value.Actor
            && Request.Session == value.Session
            && Request.World == value.World
            && Request.Target == value.Target
            && Request.Bonus == value.Bonus
            && Request.RequesterRadius.Equals(value.RequesterRadius)
            && Request.PrimaryOrigin.Equals(value.PrimaryOrigin);
        /// <summary>
        /// Used as the completion reason when Harvested is false.
        /// </summary>
        internal string Reason = "";
        internal NativeHarvestDrop[] Drops = Array.Empty<NativeHarvestDrop>();
    }
}
