/*
 * Schedules the planting of a computed crop grid, one job per cell, and drives that work frame by
 * frame. SubmitLayout turns a layout and plan into jobs with scattered positions and completes
 * unplanned cells at once. It sends a fully valid grid to the grids queue when partial planting is
 * prevented and an async provider exists, and sends every other grid to the per-cell queue. Update
 * restores journaled work, polls the async transaction, and settles in-flight and detached jobs by
 * charging, retrying or completing them. It then starts at most one grid and starts queued cells
 * up to the batch-size budget. The capacity check in SubmitLayout counts all four job collections
 * against Performance.MaxConcurrentPlacements.
 */
using BepInEx.Logging;
using ZalraRia.Meadworks.Contracts;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace ZalraRia.Wildroot.Runtime
{
    /// <summary>
    /// Owns all in-flight grid placements for the session. Grids that must stay
    /// complete (Prevent Partial Planting, with an async provider that can
    /// reserve as a group, every cell planned and preflight-valid) reserve and
    /// place together, starting on one Unity frame; the next ready grid starts
    /// on a later frame. Everything else places cell by cell under the
    /// Performance.BulkPlantingBatchSize budget, and a cancelled batch never
    /// starts new work.
    /// </summary>
    public sealed class PlacementController
    {
        /// <summary>
        /// Version requested when resolving the "meadworks.resources.async" capability, both for
        /// new submissions and for journal recovery.
        /// </summary>
        static readonly Version AsyncProviderVersion = new Version(2, 0);

        /// <summary>
        /// One cell's placement state. It moves between queue, inFlight, detached and a grids
        /// group, and it carries the stamina and durability captured at start so they can be
        /// charged when an async result arrives.
        /// </summary>
        private sealed class Job
        {
            public Player Actor;
            public ItemDrop.ItemData Tool;
            public Piece Piece;
            public PlantDefinition Definition;
            public Vector3 Position;
            public Quaternion Rotation;
            public long World;
            public PlacementBatchHandle Batch;
            /// <summary>
            /// Built as "batchId:row:column" in SubmitLayout, and used as the cell key in every
            /// result reported to the batch.
            /// </summary>
            public string Cell = "";
            // Shared request id for this attempt; see SharedPlacementRetry.RequestId.
            public string Request => Retry.RequestId(Cell);
            /// <summary>
            /// Result of Allowed at submission time; a job where this is false completes as
            /// Cancelled when it is dequeued.
            /// </summary>
            public bool PreflightValid;
            public bool UseStamina;
            public bool UseDurability;
            /// <summary>
            /// True while the job shares one grid-wide reservation started by StartGrid; cleared
            /// when the cell falls back to its own retry.
            /// </summary>
            public bool Aggregate;
            /// <summary>
            /// Guards the batch's BackgroundPending count, so the count is raised once and lowered
            /// once in Complete.
            /// </summary>
            public bool Background;
            /// <summary>
            /// Set when the retry window expires; a detached job is never retried and waits in the
            /// detached list for its result.
            /// </summary>
            public bool Detached;
            public SharedPlacementRetry Retry;
            /// <summary>
            /// Realtime start of the current async attempt, compared with Retry.WindowSeconds in
            /// Update.
            /// </summary>
            public double AsyncSince;
            /// <summary>
            /// Stamina and durability are captured when the attempt starts and charged only if the
            /// async result is Placed while the same local player is still in the same world.
            /// </summary>
            public float Stamina;
            public float Durability;
            /// <summary>
            /// Kind of the last result that was re-queued; it is reported when readiness becomes
            /// Exhausted, and it is Cancelled if there was no earlier attempt.
            /// </summary>
            public PlacementResultKind LastUnpaid = PlacementResultKind.Cancelled;
            public IResourceProvider Resources;
            public IAsyncResourceProvider SharedResources;
            /// <summary>
            /// For grid cells, every job in the group holds the same object; it is set to null when
            /// the cell is re-queued.
            /// </summary>
            public AsyncPlacementJob Async;
        }

        private readonly WildrootConfig settings;
        private readonly PrefabRegistrar catalog;
        private readonly ManualLogSource log;
        /// <summary>
        /// Inventory fallback provider cached for one actor; CancelAll clears it.
        /// </summary>
        private Player inventoryActor;
        private InventoryResourceProvider inventoryProvider;
        private readonly AsyncPlacementTransaction asynchronous;
        private readonly FilePlacementJournal journal;
        private readonly Queue<Job> queue = new Queue<Job>();
        private readonly List<Job> inFlight = new List<Job>();
        /// <summary>
        /// Whole grids waiting to start; Update starts at most one per call.
        /// </summary>
        private readonly Queue<List<Job>> grids = new Queue<List<Job>>();
        /// <summary>
        /// Restored journal jobs, held until their Result is set.
        /// </summary>
        private readonly List<AsyncPlacementJob> recovering = new List<AsyncPlacementJob>();
        /// <summary>
        /// Session, actor and world of the last journal reload; a change in any of them triggers a
        /// new reload.
        /// </summary>
        private string recoverySession = "";
        private string recoveryActor = "";
        private long recoveryWorld;
        /// <summary>
        /// Unscaled time of the next provider rebind; UpdateRecovery rebinds about once a second.
        /// </summary>
        private float nextBind;
        /// <summary>
        /// Thread that constructed the controller; ShutdownAsync compares against it to decide
        /// whether it runs on the Unity owner.
        /// </summary>
        private readonly int unityThread = System.Threading.Thread.CurrentThread.ManagedThreadId;
        /// <summary>
        /// Batch ids that have already logged the background-finishing notice, so the notice
        /// appears once per grid.
        /// </summary>
        private readonly HashSet<string> backgroundNoticeBatches = new HashSet<string>(StringComparer.Ordinal);
        private readonly List<Job> detached = new List<Job>();
        /// <summary>
        /// Caches the invariant string of the player id so it is formatted only when the id
        /// changes.
        /// </summary>
        private long recoveryPid;
        private string recoveryPidText;
        /// <summary>
        /// Latest batch accepted from game input; IsPlanting reads it.
        /// </summary>
        private PlacementBatchHandle gameBatch;
        /// <summary>
        /// Key of the last game submission (frame, actor, world, piece), used to collapse repeated
        /// calls made in the same frame.
        /// </summary>
        private int inputFrame = -1;
        private Player inputActor;
        private long inputWorld;
        private string inputPiece = "";
        private PlacementBatchHandle inputBatch;
        internal PlacementController(WildrootConfig settings, PrefabRegistrar catalog, ManualLogSource log)
        { this.settings = settings; this.catalog = catalog; this.log = log; journal = new FilePlacementJournal(Path.Combine(BepInEx.Paths.ConfigPath, "Wildroot", "placements")); asynchronous = new AsyncPlacementTransaction(journal); }
        internal IResourceProvider Resources(Player actor)
        {
            // A registered resources capability takes precedence. Otherwise one
            // InventoryResourceProvider is reused until the actor changes or CancelAll clears it.
            if (Cyribex.Crucible.Plugin.Services.Capabilities.TryResolve<IResourceProvider>("meadworks.resources", new Version(1, 0), out var provider)) return provider;
            if (!ReferenceEquals(inventoryActor, actor) || inventoryProvider == null) { inventoryActor = actor; inventoryProvider = new InventoryResourceProvider(actor); }
            return inventoryProvider;
        }
        /// <summary>
        /// Ids are formatted with the invariant culture, so a player id such as 12345 becomes
        /// "12345" with no group separators.
        /// </summary>
        internal static ResourceContext Context(Player actor, string id) => new ResourceContext(actor.GetPlayerID().ToString(CultureInfo.InvariantCulture), NativeWorld.CurrentUid().ToString(CultureInfo.InvariantCulture), id);
        internal AsyncPlacementJob BeginReplant(Player actor, Piece piece, Vector3 position, Quaternion rotation, PlacementOperation operation, IAsyncResourceProvider provider, string source)
        {
            // The provider identity is recorded so that UpdateRecovery rebinds it once a second.
            string session = Cyribex.Crucible.Plugin.Session.SessionId; string providerId = AsyncPlacementTransaction.ProviderIdentity(provider); providerIds.Add(providerId);
            return asynchronous.Begin(new AsyncResourceContext(operation.Context.ActorId, NativeWorld.CurrentUid(), session, operation.Context.RequestId), operation, new PlacementBackend(actor, piece, position, rotation, true, session, false, null, source), provider, providerId);
        }
        // PrivateArea/Location permission first: outside it there is nothing of
        // ours to evaluate or place.
        private static bool Allowed(Vector3 pos) => PrivateArea.CheckAccess(pos, 0f, false, true) && !Location.IsInsideNoBuildLocation(pos);
        // A cell is placeable once its area is loaded and it passes the
        // Private Area/no-build check.
        private static bool Permission(Vector3 pos) => ZNetScene.instance && ZNetScene.instance.IsAreaReady(pos) && Allowed(pos);
        /// <summary>
        /// Returns 0 when the game hosts the server or has no network; otherwise it converts the
        /// ping to seconds. For example, a 120 ms ping gives 0.12 and a negative ping gives 0. The
        /// value seeds each job's SharedPlacementRetry.
        /// </summary>
        private static double ServerLatency()
        {
            if (!ZNet.instance || ZNet.instance.IsServer()) return 0;
            ZNet.instance.GetNetStats(out _, out _, out int ping, out _, out _);
            return Math.Max(0, ping) / 1000.0;
        }
        // Marks a job as finishing in the background; the owning batch counts
        // such cells so they stay out of the local planting lockout.
        private static void Background(Job job)
        { if (job.Background) return; job.Background = true; job.Batch.BackgroundPending++; }
        // Reports a cell's final result to its batch and releases its
        // background count.
        private static void Complete(Job job, PlacementResult result)
        { if (job.Background) job.Batch.BackgroundPending--; job.Batch.Complete(new PlacementResult(result.Kind, job.Cell)); }
        /// <summary>
        /// Reads the right-hand item through a reflected method; a missing or destroyed actor
        /// yields null.
        /// </summary>
        internal static ItemDrop.ItemData RightItem(Player actor) => actor ? (ItemDrop.ItemData)NativeFields.GetRightItem.Invoke(actor, Array.Empty<object>()) : null;
        /// <summary>
        /// A job keeps planting only while its batch is not cancelled, the plugin is active, the
        /// actor is the living local player and is not teleporting, the world is unchanged and the
        /// tool is still held.
        /// </summary>
        private bool PlayerPlanting(Job job) => !job.Batch.Cancelled && settings.Active && job.Actor && ReferenceEquals(job.Actor, Player.m_localPlayer) && !job.Actor.IsDead() && !job.Actor.IsTeleporting() && NativeWorld.IsCurrent(job.World) && HoldsTool(job);
        /// <summary>
        /// Accepts the same tool instance if it is still in the inventory, or any cultivator held
        /// in the right hand.
        /// </summary>
        private bool HoldsTool(Job job) { var right = RightItem(job.Actor); return right != null && (ReferenceEquals(right, job.Tool) && job.Actor.GetInventory().ContainsItem(right) || SharedPlacementFlow.IsCultivator(ToolName(right))); }
        private static bool CellPlaceable(Job job) => Permission(job.Position);
        /// <summary>
        /// True when the cell would be allowed but its area is not loaded yet; the readiness check
        /// uses this to wait instead of refuse.
        /// </summary>
        private static bool AreaSettling(Job job) => ZNetScene.instance && !ZNetScene.instance.IsAreaReady(job.Position) && PrivateArea.CheckAccess(job.Position, 0f, false, true) && !Location.IsInsideNoBuildLocation(job.Position);
        private bool Active(Job job) => PlayerPlanting(job) && CellPlaceable(job);
        private static string ToolName(ItemDrop.ItemData tool) => tool != null && tool.m_dropPrefab ? tool.m_dropPrefab.name : null;
        /// <summary>
        /// Charges the item currently in the right hand, which may differ from job.Tool, and clamps
        /// durability at zero.
        /// </summary>
        private static void ChargeTool(Player actor, float durability) { var right = RightItem(actor); if (right != null && SharedPlacementFlow.IsCultivator(ToolName(right))) right.m_durability = Math.Max(0f, right.m_durability - durability); }
        public PlacementBatchHandle LastSubmission { get; private set; }
        internal GridPlacementPlan LastGamePlan { get; private set; }
        /// <summary>
        /// Background cells are subtracted from the pending count, so cells finishing in the
        /// background do not lock out new planting.
        /// </summary>
        internal bool IsPlanting => gameBatch != null && SharedPlacementFlow.BlocksPlanting(gameBatch.Pending - gameBatch.BackgroundPending, gameBatch.Cancelled);
        internal PlacementBatchHandle SubmitFromGame(Piece piece, PlantingLayout layout, GridPlacementPlan plan)
        {
            var actor = Player.m_localPlayer;
            long world = NativeWorld.CurrentUid();
            // A repeated submission of the same piece in the same frame answers with the first batch.
            if (inputFrame == Time.frameCount && inputActor == actor && inputWorld == world && inputPiece == piece.name) { LastSubmission = inputBatch; return inputBatch; }
            // The frame key is stored before submitting, so a rejected submission is also returned
            // (as null) for the rest of that frame.
            inputFrame = Time.frameCount; inputActor = actor; inputWorld = world; inputPiece = piece.name;
            inputBatch = SubmitLayout(piece, layout, plan);
            // Only an accepted batch replaces gameBatch and LastGamePlan.
            if (inputBatch != null) { gameBatch = inputBatch; LastGamePlan = plan; }
            return inputBatch;
        }
        /// <summary>
        /// Requires the right-hand item's drop prefab to be named exactly "Cultivator", and a
        /// registered definition for the piece name with "(Clone)" removed.
        /// </summary>
        internal bool CanHandle(Piece piece)
        {
            var actor = Player.m_localPlayer;
            var tool = actor ? RightItem(actor) : null;
            if (!actor || !piece || !catalog.Registered || !settings.Active) return false;
            return tool != null && tool.m_dropPrefab && tool.m_dropPrefab.name == "Cultivator" && catalog.Definitions.ContainsKey(piece.name.Replace("(Clone)", ""));
        }
        /// <summary>
        /// Restoring a journaled cell requires a registered, enabled definition for its source
        /// prefab.
        /// </summary>
        internal bool RecoveryPrefabAllowed(string source) => catalog.Registered && settings.Active && catalog.Definitions.TryGetValue(source, out var definition) && definition.Enabled;
        /// <summary>
        /// The plan is driven by the two Prevent settings and by whether the actor currently pays
        /// no placement cost.
        /// </summary>
        internal GridPlacementPlan Plan(Player actor, PlantingLayout layout) => GridPlacementRules.Decide(layout.Statuses, settings.Get("Planting.PreventInvalidPlanting", true), settings.Get("Planting.PreventPartialPlanting", false), GridPreview.NoPlacementCost(actor));
        public PlacementBatchHandle Submit(Piece piece, Vector3 anchor, Quaternion rotation)
        {
            LastSubmission = null;
            var actor = Player.m_localPlayer;
            var preview = Plugin.Instance?.Preview;
            if (!actor || !piece || preview == null || !CanHandleSubmit(actor, piece)) return null;
            PlantingLayout layout;
            // The anchor is grounded before the layout is computed; an ArgumentException from
            // Compute rejects the submission with a warning.
            try { layout = preview.Compute(actor, piece, NativePlanting.Ground(anchor), rotation, false); }
            catch (ArgumentException ex) { log.LogWarning("Placement rejected: " + ex.Message); return null; }
            // Ghost statuses are evaluated before planning, because Plan reads layout.Statuses.
            preview.EvaluateAll(actor, layout, null);
            return SubmitLayout(piece, layout, Plan(actor, layout));
        }
        private bool CanHandleSubmit(Player actor, Piece piece) => RightItem(actor) != null && catalog.Registered && settings.Active && catalog.Definitions.TryGetValue(piece.name.Replace("(Clone)", ""), out var definition) && definition.Enabled;
        internal PlacementBatchHandle SubmitLayout(Piece piece, PlantingLayout layout, GridPlacementPlan plan)
        {
            LastSubmission = null;
            var actor = Player.m_localPlayer;
            var tool = actor ? RightItem(actor) : null;
            // Returns null without creating a batch when the actor, piece, tool, registration,
            // active flag or enabled definition is missing.
            if (!actor || !piece || tool == null || !catalog.Registered || !settings.Active || !catalog.Definitions.TryGetValue(piece.name.Replace("(Clone)", ""), out var definition) || !definition.Enabled) return null;
            int count = layout.Cells.Length;
            int limit = Math.Max(1, settings.Get("Performance.MaxConcurrentPlacements", 500));
            // Capacity counts every cell not yet completed across all collections. For example,
            // with a limit of 500, 450 pending and 60 new cells, 510 exceeds the limit and the
            // submission is rejected.
            if (count + queue.Count + inFlight.Count + detached.Count + grids.Sum(g => g.Count) > limit) return null;
            string batchId = Guid.NewGuid().ToString("N");
            var batch = new PlacementBatchHandle(batchId, count);
            LastSubmission = batch;
            var resources = Resources(actor);
            Cyribex.Crucible.Plugin.Services.Capabilities.TryResolve<IAsyncResourceProvider>("meadworks.resources.async", AsyncProviderVersion, out var shared);
            var scatter = new ScatterOptions(settings.Get("Planting.RandomizeRotation", true), settings.Get("Planting.EnableScatter", true), settings.Get("Planting.PositionScatterRadius", 0f), settings.Get("Planting.RotationScatterAngle", 0f));
            // The scatter generator is seeded from the batch id's hash.
            var random = new SeededScatterRandom(batchId.GetHashCode());
            var placed = new HashSet<int>(plan.Placed);
            var jobs = new List<Job>();
            double latency = ServerLatency();
            for (int index = 0; index < count; index++)
            {
                // Row-major id: with 4 columns, index 6 becomes row 1, column 2, giving
                // "batchId:1:2".
                string cell = batchId + ":" + (index / layout.Columns).ToString(CultureInfo.InvariantCulture) + ":" + (index % layout.Columns).ToString(CultureInfo.InvariantCulture);
                // An unplanned cell completes immediately. It reports Invalid if the plan was not
                // refused and its ghost was invalid; otherwise it reports Cancelled.
                if (!placed.Contains(index)) { batch.Complete(new PlacementResult(!plan.Refused && layout.Statuses[index] == GhostStatus.Invalid ? PlacementResultKind.Invalid : PlacementResultKind.Cancelled, cell)); continue; }
                // Scatter offsets the cell position and adjusts the layout yaw. The final rotation
                // applies yaw first, then pitch and roll.
                var scattered = PlacementScatter.Apply(NativePlanting.V(layout.Cells[index]), layout.Rotation.eulerAngles.y, scatter, random);
                var position = NativePlanting.U(scattered.Position);
                // Position, world and PreflightValid are fixed at submission. All jobs share one
                // resources provider, one async provider and one latency value.
                jobs.Add(new Job { Actor = actor, Tool = tool, Piece = piece, Definition = definition, Position = position, Rotation = Quaternion.Euler(0f, (float)scattered.Yaw, 0f) * Quaternion.Euler((float)scattered.Pitch, 0f, (float)scattered.Roll), World = NativeWorld.CurrentUid(), Batch = batch, Cell = cell, PreflightValid = Allowed(position), Resources = resources, SharedResources = shared, Retry = new SharedPlacementRetry(latency) });
            }
            // No cell was planned, so the batch was already completed by the loop above.
            if (jobs.Count == 0) return batch;
            // A fully planned, preflight-valid grid under Prevent Partial Planting
            // reserves and places as one group through the shared provider.
            if (settings.Get("Planting.PreventPartialPlanting", false) && shared != null && jobs.Count == count && jobs.All(j => j.PreflightValid)) { grids.Enqueue(jobs); return batch; }
            foreach (var job in jobs) queue.Enqueue(job);
            return batch;
        }
        /// <summary>Cancels all work and retires the asynchronous transaction; unfinished plantings stay journaled and resume when this world loads again.</summary>
        internal async Task ShutdownAsync()
        {
            // IsRetiring is set before cancelling, so callers can see the shutdown while it is in
            // progress.
            IsRetiring = true;
            CancelAll();
            var context = System.Threading.SynchronizationContext.Current;
            // Captures the synchronization context before any await. Later checks confirm that
            // they are still on the constructing thread with that same context.
            bool OnUnityOwner() => context != null && System.Threading.Thread.CurrentThread.ManagedThreadId == unityThread && ReferenceEquals(System.Threading.SynchronizationContext.Current, context);
            try
            {
                if (!OnUnityOwner())
                    log.LogWarning("Wildroot shutdown has no Unity owner context; unfinished plantings are saved and resume when this world loads again.");
                await asynchronous.RetireAsync(OnUnityOwner);
                if (asynchronous.HasRecoveryRequired)
                    log.LogWarning("Wildroot saved unfinished plantings; they resume when this world loads again.");
            }
            catch (Exception ex)
            {
                // Only the exception type name is logged here.
                log.LogError("Wildroot shutdown cleanup retained for recovery: " + ex.GetType().Name);
            }
        }
        internal bool IsRetiring { get; private set; }
        internal bool HasRecoveryRequired => asynchronous.HasRecoveryRequired;
        internal void RecordRemoval(string actor, long world, string session, string request, string native)
        {
            // Journal failures are logged, not thrown.
            try { asynchronous.RecordRemoval(actor, world, session, request, native); }
            catch (Exception ex) { log.LogError("Placement lifecycle journal unavailable: " + ex.Message); }
        }
        /// <summary>
        /// Every provider identity seen from submissions, replants and journal records;
        /// UpdateRecovery rebinds all of them.
        /// </summary>
        private readonly HashSet<string> providerIds = new HashSet<string>(StringComparer.Ordinal);
        internal void CancelAll()
        {
            // Queued and waiting-grid cells were never charged and complete as
            // cancelled; in-flight cells only have their batch cancelled and
            // report when their transaction finishes.
            while (queue.Count > 0) { var job = queue.Dequeue(); job.Batch.Cancel(); Complete(job, new PlacementResult(PlacementResultKind.Cancelled, job.Cell)); }
            while (grids.Count > 0) foreach (var job in grids.Dequeue()) { job.Batch.Cancel(); Complete(job, new PlacementResult(PlacementResultKind.Cancelled, job.Cell)); }
            // In-flight and detached jobs only have their batch cancelled; Update completes them
            // once their results arrive.
            foreach (var job in inFlight.Concat(detached)) job.Batch.Cancel();
            asynchronous.CancelAll();
            // Dropping the cached inventory provider makes the next Resources call rebuild it.
            inventoryProvider = null; inventoryActor = null;
        }
        /// <summary>
        /// On a new session, player or world, reload the placement journal and
        /// restore this player's unfinished records in this world; about once a
        /// second, rebind every known provider identity.
        /// </summary>
        private void UpdateRecovery()
        {
            var actor = Player.m_localPlayer;
            if (!actor || !ZNet.instance || !catalog.Registered)
            { recoverySession = ""; return; }
            long world = NativeWorld.CurrentUid();
            long actorIdValue = actor.GetPlayerID();
            if (recoveryPidText == null || actorIdValue != recoveryPid) { recoveryPid = actorIdValue; recoveryPidText = actorIdValue.ToString(CultureInfo.InvariantCulture); }
            string actorId = recoveryPidText;
            string session = Cyribex.Crucible.Plugin.Session.SessionId;
            // Without a session id or a world uid, recovery waits, and the stored identity stays
            // unchanged.
            if (string.IsNullOrEmpty(session) || world == 0) return;
            // Skips the call entirely when nothing changed and the rebind is not yet due.
            if (recoverySession == session && recoveryActor == actorId && recoveryWorld == world && Time.unscaledTime < nextBind) return;
            Cyribex.Crucible.Plugin.Services.Capabilities.TryResolve<IAsyncResourceProvider>("meadworks.resources.async", AsyncProviderVersion, out var provider);
            string providerIdentity = provider == null ? null : AsyncPlacementTransaction.ProviderIdentity(provider);
            if (recoverySession != session || recoveryActor != actorId || recoveryWorld != world)
            {
                // Setting nextBind to 0 forces a rebind immediately after the reload.
                recoverySession = session; recoveryActor = actorId; recoveryWorld = world; nextBind = 0;
                try
                {
                    var active = journal.LoadActive(out var faulted, out var retired, out var backup);
                    if (backup != null) log.LogInfo("Wildroot backed up its planting records to " + backup + " before archiving finished ones.");
                    if (faulted.Count > 0) log.LogWarning("Wildroot moved " + faulted.Count + " unreadable planting record(s) to " + journal.RetiredDirectory + "; they are kept there and no longer replayed.");
                    if (retired.Count > 0) log.LogInfo("Wildroot archived " + retired.Count + " finished planting record(s) to " + journal.ArchiveDirectory + "; they are kept there and no longer replayed.");
                    // Only incomplete records for this player and this world are replayed.
                    foreach (var record in active.Where(r => r.ActorId == actorId && r.WorldId == world && !r.Completed))
                    {
                        // Restored operations use a predicate that is never active. A record
                        // receives the live provider only when its stored identity matches;
                        // otherwise it gets null until a later rebind.
                        try { var backends = record.Cells.Select(c => PlacementBackend.Restore(actor, c.RecoveryData, record.SessionId)).ToArray(); var operations = record.Cells.Select(c => new PlacementOperation(new ResourceContext(record.ActorId, record.WorldId.ToString(CultureInfo.InvariantCulture), c.RequestId), c.Costs, () => false)).ToArray(); providerIds.Add(record.ProviderId); var restored = asynchronous.Restore(record, operations, backends, provider != null && providerIdentity == record.ProviderId ? provider : null, record.ProviderId); if (!recovering.Contains(restored)) recovering.Add(restored); }
                        catch (IOException ex) { log.LogWarning("Wildroot kept planting record " + record.RequestId + " for the next load: " + ex.Message); }
                        catch (Exception ex) { log.LogWarning("Wildroot retired planting record " + record.RequestId + " that can no longer be replayed (" + ex.Message + ")" + (journal.Retire(record) ? "; it is kept in " + journal.RetiredDirectory + "." : "; it stays in place.")); }
                    }
                }
                catch (Exception ex) { log.LogWarning("Shared placement journal unavailable: " + ex.Message); }
            }
            // Each known identity is rebound; identities other than the current provider's are
            // bound to null.
            if (Time.unscaledTime >= nextBind) { nextBind = Time.unscaledTime + 1f; foreach (var id in providerIds) asynchronous.Bind(id, id == providerIdentity ? provider : null); }
        }
        internal void Update()
        {
            // Clamped to 1..10000: a setting of 0 becomes 1, and 50000 becomes 10000.
            int itemBudget = Math.Max(1, Math.Min(10000, settings.Get("Performance.BulkPlantingBatchSize", 2)));
            UpdateRecovery();
            // Poll runs before settling, so results produced this frame are handled below.
            asynchronous.Poll(itemBudget);
            if (recovering.Count > 0) foreach (var job in recovering.Where(j => j.Result != null).ToArray()) recovering.Remove(job);
            // Settle in-flight shared placements; one that outlives its retry
            // window detaches and finishes in the background.
            double now = Time.realtimeSinceStartupAsDouble;
            // Iterates over a snapshot, because jobs move between inFlight, detached and queue
            // inside the loop.
            foreach (var job in (inFlight.Count + detached.Count > 0) ? inFlight.Concat(detached).ToArray() : Array.Empty<Job>())
            {
                if (job.Async.Result == null) {
                    if (job.Async.NeedsRecovery) Background(job);
                    // After the retry window, the attempt is cancelled and detached, and a notice
                    // is logged once per grid; the job still waits for its result.
                    if (!job.Detached && (now - job.AsyncSince) >= job.Retry.WindowSeconds) { job.Async.Cancel(); Background(job); job.Detached = true; inFlight.Remove(job); detached.Add(job); if (backgroundNoticeBatches.Add(job.Batch.Id)) log.LogWarning("Wildroot is finishing some shared-material plantings in the background (grid " + job.Batch.Id + "); each one is placed or its materials are returned."); }
                    continue;
                }
                var result = job.Async.Result;
                // Charges are applied only for Placed, using the values captured when the attempt
                // started.
                if (result.Kind == PlacementResultKind.Placed && job.Actor && ReferenceEquals(job.Actor, Player.m_localPlayer) && NativeWorld.IsCurrent(job.World)) { if (job.UseStamina) job.Actor.UseStamina(job.Stamina); if (job.UseDurability) ChargeTool(job.Actor, job.Durability); }
                // Detached jobs never retry; TryRetry weighs the kind, whether the player is still
                // planting and the current preflight.
                bool retry = !job.Detached && job.Retry.TryRetry(result.Kind, PlayerPlanting(job), job.PreflightValid && Allowed(job.Position), now);
                // A grid cell whose result calls for individual retries, or a retried cell,
                // returns to the queue as a single-cell job and counts as background meanwhile.
                if (!job.Detached && (job.Aggregate && SharedPlacementFlow.RetryCellsIndividually(result.Kind, job.Batch.Cancelled) || retry)) { Background(job); job.LastUnpaid = result.Kind; job.Aggregate = false; job.Async = null; inFlight.Remove(job); queue.Enqueue(job); continue; }
                // The job is removed from both lists, because it may be in either one.
                Complete(job, result); inFlight.Remove(job); detached.Remove(job);
            }
            // Start one ready whole grid per frame, then spend a frame on it:
            // the group never straddles two frames, so reservation and visual
            // commit stay atomic from the player's point of view.
            if (grids.Count > 0) { var group = grids.Dequeue(); StartGrid(group); }
            // Waiting rotations use budget too, so the loop ends even when every queued cell is
            // waiting.
            int startBudget = itemBudget;
            while (startBudget-- > 0 && queue.Count > 0)
            {
                var next = queue.Peek();
                // When CanStart refuses the current in-flight count, starting stops for this frame
                // and the head job stays queued.
                if (next.SharedResources != null && next.PreflightValid && !SharedPlacementFlow.CanStart(inFlight.Count)) break;
                bool live = PlayerPlanting(next), preflight = next.PreflightValid && Allowed(next.Position);
                // Readiness is checked only for shared-provider cells that are live and
                // preflight-valid; every other cell counts as Ready.
                var readiness = next.SharedResources != null && live && preflight ? next.Retry.CheckReadiness(!AreaSettling(next), now) : SharedPlacementReadiness.Ready;
                // A waiting cell moves to the back of the queue and counts as background.
                if (readiness == SharedPlacementReadiness.Waiting) { Background(next); queue.Enqueue(queue.Dequeue()); continue; }
                var job = queue.Dequeue();
                PlacementResult outcome;
                // Exhausted reports the last re-queued result without a new attempt.
                if (readiness == SharedPlacementReadiness.Exhausted) outcome = new PlacementResult(job.LastUnpaid, job.Cell);
                else if (!job.PreflightValid || !Active(job))
                    outcome = new PlacementResult(PlacementResultKind.Cancelled, job.Cell);
                else
                {
                    // Reads the game's own build stamina and placement durability costs through
                    // reflection.
                    float stamina = (float)AccessTools.Method(typeof(Player), "GetBuildStamina")!.Invoke(job.Actor, Array.Empty<object>());
                    bool needStamina = settings.Get("Planting.UseStamina", true);
                    bool needDurability = settings.Get("Planting.UseDurability", true);
                    float durability = (float)AccessTools.Method(typeof(Player), "GetPlaceDurability")!.Invoke(job.Actor, new object[] { job.Tool });
                    // Durability is charged only when the tool itself uses durability.
                    needDurability &= job.Tool.m_shared.m_useDurability;
                    // The operation rechecks Active through its predicate, so losing the tool or
                    // permission stops it.
                    var operation = new PlacementOperation(Context(job.Actor, job.Request), job.Definition.Costs, () => Active(job));
                    if (job.SharedResources != null)
                    {
                        // The shared path stores the charge values and charges later, when the
                        // result settles in Update.
                        job.UseStamina = needStamina; job.UseDurability = needDurability; job.Stamina = stamina; job.Durability = durability;
                        string providerId = AsyncPlacementTransaction.ProviderIdentity(job.SharedResources); providerIds.Add(providerId);
                        job.AsyncSince = now;
                        job.Async = asynchronous.Begin(new AsyncResourceContext(job.Actor.GetPlayerID().ToString(CultureInfo.InvariantCulture), job.World, Cyribex.Crucible.Plugin.Session.SessionId, job.Request), operation, new PlacementBackend(job.Actor, job.Piece, job.Position, job.Rotation, true, Cyribex.Crucible.Plugin.Session.SessionId), job.SharedResources, providerId);
                        inFlight.Add(job); continue;
                    }
                    // The synchronous path runs through the batch's transactions with the per-job
                    // provider and charges immediately when the result is Placed.
                    outcome = job.Batch.Transactions.Execute(operation, new PlacementBackend(job.Actor, job.Piece, job.Position, job.Rotation), job.Resources);
                    if (outcome.Kind == PlacementResultKind.Placed)
                    {
                        if (needStamina) job.Actor.UseStamina(stamina);
                        if (needDurability) ChargeTool(job.Actor, durability);
                    }
                }
                Complete(job, outcome);
                // RecoveryRequired still completes the cell, and it is also logged.
                if (outcome.Kind == PlacementResultKind.RecoveryRequired) log.LogWarning("Placement needs recovery: " + job.Cell);
            }
        }
        // Starts one whole grid as a single shared reservation. A grid whose
        // player stopped planting completes as cancelled; one whose cells are
        // not all placeable yet falls back to per-cell processing, since no
        // shared resource was charged.
        private void StartGrid(List<Job> group)
        {
            if (!group.All(PlayerPlanting)) { foreach (var job in group) Complete(job, new PlacementResult(PlacementResultKind.Cancelled, job.Cell)); return; }
            if (!group.All(CellPlaceable)) { foreach (var job in group) queue.Enqueue(job); return; }
            var lead = group[0];
            // Stamina and durability are read once from the lead cell and charged for each cell
            // that is placed.
            float stamina = (float)AccessTools.Method(typeof(Player), "GetBuildStamina")!.Invoke(lead.Actor, Array.Empty<object>());
            float durability = (float)AccessTools.Method(typeof(Player), "GetPlaceDurability")!.Invoke(lead.Actor, new object[] { lead.Tool });
            bool needStamina = settings.Get("Planting.UseStamina", true), needDurability = settings.Get("Planting.UseDurability", true) & lead.Tool.m_shared.m_useDurability;
            string session = Cyribex.Crucible.Plugin.Session.SessionId;
            string providerId = AsyncPlacementTransaction.ProviderIdentity(lead.SharedResources);
            providerIds.Add(providerId);
            // Each cell's operation stays active only while every cell in the group is still
            // planting; the cell id serves as its request id.
            var operations = group.Select(cell => new PlacementOperation(Context(cell.Actor, cell.Cell), cell.Definition.Costs, () => group.All(PlayerPlanting))).ToArray();
            var backends = group.Select(cell => (IPlacementBackend)new PlacementBackend(cell.Actor, cell.Piece, cell.Position, cell.Rotation, true, session)).ToArray();
            // The batch id serves as the request id for the whole group's reservation.
            var shared = asynchronous.BeginBatch(new AsyncResourceContext(lead.Actor.GetPlayerID().ToString(CultureInfo.InvariantCulture), lead.World, session, lead.Batch.Id), operations, backends, lead.SharedResources, providerId);
            // Every cell shares the one async job and is settled separately in Update, where
            // Aggregate lets a failed cell fall back to its own retry.
            foreach (var cell in group) { cell.Async = shared; cell.AsyncSince = Time.realtimeSinceStartupAsDouble; cell.Aggregate = true; cell.UseStamina = needStamina; cell.UseDurability = needDurability; cell.Stamina = stamina; cell.Durability = durability; inFlight.Add(cell); }
        }
    }
}
