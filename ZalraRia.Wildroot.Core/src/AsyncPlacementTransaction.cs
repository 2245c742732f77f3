/*
 * Runs batches of placements that are paid through an asynchronous resource provider, as a state
 * machine that callers advance by polling. BeginBatch and Restore build a journal record and a job
 * under record.Key. The record is saved to the optional journal before each step with side
 * effects. Poll moves jobs through reserve, create, commit and settle within a budget, and parks
 * them in Verifying or RecoveryRequired when the payment state is unclear. Finished jobs move from
 * jobs to settled, so a repeated request with the same plan replays its result instead of running
 * again. RetireAsync cancels all jobs and drives the rest toward an outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZalraRia.Meadworks.Contracts;

namespace ZalraRia.Wildroot;

public sealed class AsyncPlacementTransaction
{
    /// <summary>
    /// Values of job.Phase. Reserving waits on Reserve and CommitPending or RollingBack wait on
    /// Action. Settling compensates objects (unpaid) and SettlingCommitted confirms them (paid).
    /// Verifying asks the reservation for its status again. RecoveryRequired waits until Bind or
    /// Restore starts the reservation again.
    /// </summary>
    const int Reserving = 0, Creating = 1, Committing = 2, CommitPending = 3, Settling = 4, Verifying = 5, RecoveryRequired = 6, SettlingCommitted = 7, RollingBack = 8;

    /// <summary>
    /// May be null; Save then only sets IntentSaved.
    /// </summary>
    readonly IPlacementJournal? journal;
    /// <summary>
    /// Jobs still running, keyed by record.Key. Rejected jobs are never added here.
    /// </summary>
    readonly Dictionary<string, AsyncPlacementJob> jobs = new(StringComparer.Ordinal);
    /// <summary>
    /// Receipts of finished jobs. BeginBatch and Restore check them so that a repeated key with the
    /// same plan gets its old result back.
    /// </summary>
    readonly Dictionary<string, SettledReceipt> settled = new(StringComparer.Ordinal);
    /// <summary>
    /// Set once by RetireAsync. After that BeginBatch rejects, Restore throws, and Bind and Poll do
    /// nothing. retirement keeps the task so repeated calls share it.
    /// </summary>
    bool retiring;
    Task? retirement;
    sealed class SettledReceipt
    {
        internal readonly PlacementJournalRecord Record;
        internal readonly PlacementResult Result;
        /// <summary>
        /// Both callers of Archive set Result first, so the null-forgiving read holds. Record is
        /// the job's own object, which RecordRemoval can still change later.
        /// </summary>
        internal SettledReceipt(AsyncPlacementJob job) { Record = job.Record; Result = job.Result!; }
    }

    public AsyncPlacementTransaction(IPlacementJournal? journal = null) => this.journal = journal;

    /// <summary>
    /// Builds a canonical text that ignores order and split entries. For example, wood 2, stone 1,
    /// wood 3 gives "stone=1\nwood=5". An overflowing sum throws OverflowException.
    /// </summary>
    static string Fingerprint(IEnumerable<ResourceCost> costs) => string.Join(
        "\n",
        costs.GroupBy(c => c.ItemId, StringComparer.Ordinal).OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => g.Key + "=" + g.Aggregate(0, (sum, c) => checked(sum + c.Amount))));

    /// <summary>
    /// Default provider id, built from the assembly simple name and the full type name, for example
    /// "Asm:Ns.Provider".
    /// </summary>
    public static string ProviderIdentity(IAsyncResourceProvider provider)
        => provider.GetType().Assembly.GetName().Name + ":" + provider.GetType().FullName;

    public AsyncPlacementJob Begin(
        AsyncResourceContext context,
        PlacementOperation operation,
        IPlacementBackend backend,
        IAsyncResourceProvider provider,
        string? providerId = null)
        => BeginBatch(context, new[] { operation }, new[] { backend }, provider, providerId);

    public AsyncPlacementJob BeginBatch(
        AsyncResourceContext context,
        IReadOnlyList<PlacementOperation> operations,
        IReadOnlyList<IPlacementBackend> backends,
        IAsyncResourceProvider provider,
        string? providerId = null)
    {
        // The batch needs one backend per operation, at least one operation, and no null entries.
        if (context == null || operations == null || backends == null || provider == null
            || operations.Count == 0 || operations.Count != backends.Count
            || operations.Any(o => o == null) || backends.Any(b => b == null))
            throw new ArgumentException("Invalid placement batch.");
        // The operation context holds WorldId as a string, so it is compared with the
        // invariant-culture text of the numeric id.
        if (operations.Any(o => o.Context.ActorId != context.ActorId || o.Context.WorldId != context.WorldId.ToString(System.Globalization.CultureInfo.InvariantCulture)))
            throw new ArgumentException("Placement actor/world mismatch.");
        // Merges costs across all operations into one total per item id, which is reserved in a
        // single provider call.
        var costs = operations.SelectMany(o => o.Costs).GroupBy(c => c.ItemId, StringComparer.Ordinal)
            .Select(g => new ResourceCost(g.Key, g.Aggregate(0, (sum, c) => checked(sum + c.Amount)))).ToList();
        // Each cell keeps its own request id, its costs, and the recovery data of a durable
        // backend. The recovery data is "" for other backends.
        var record = new PlacementJournalRecord
        {
            ProviderId = providerId ?? ProviderIdentity(provider),
            ActorId = context.ActorId, WorldId = context.WorldId, SessionId = context.SessionId, RequestId = context.RequestId,
            Costs = costs,
            Cells = operations.Select((o, i) => new PlacementCellRecord
            {
                RequestId = o.Context.RequestId,
                RecoveryData = (backends[i] as IDurablePlacementBackend)?.RecoveryData ?? "",
                Costs = o.Costs.ToList()
            }).ToList()
        };
        record.Validate();
        // A rejected job is detached: it is not registered, it is never polled, and it carries a
        // Cancelled result from the start.
        if (retiring) return Rejected(record, operations, backends, provider);
        // Same key with the same plan returns the running job unchanged. Same key with a different
        // plan is rejected, so one key never stands for two plans.
        if (jobs.TryGetValue(record.Key, out var existing))
            return SamePlan(existing.Record, record) ? existing : Rejected(record, operations, backends, provider);
        // A finished key replays its receipt in a new job with no provider, which Poll never
        // reaches.
        if (settled.TryGetValue(record.Key, out var receipt))
            return SamePlan(receipt.Record, record) ? new AsyncPlacementJob(receipt.Record, operations.ToArray(), backends.ToArray(), null) { Result = receipt.Result } : Rejected(record, operations, backends, provider);
        // At most 4096 running jobs; further requests are rejected.
        if (jobs.Count >= 4096)
            return Rejected(record, operations, backends, provider);
        var job = new AsyncPlacementJob(record, operations.ToArray(), backends.ToArray(), provider);
        jobs.Add(record.Key, job);
        // A job that is already inactive completes as Cancelled without contacting the provider or
        // the journal.
        if (!job.Active)
        {
            job.Record.Completed = true;
            job.Result = new PlacementResult(PlacementResultKind.Cancelled, context.RequestId);
            Archive(job);
            return job;
        }
        StartReserve(job);
        return job;
    }

    /// <summary>
    /// Compares costs, cell count, and each cell's request id, recovery data and costs, with cells
    /// taken in order. Provider id and context are not compared.
    /// </summary>
    static bool SamePlan(PlacementJournalRecord a, PlacementJournalRecord b)
        => Fingerprint(a.Costs) == Fingerprint(b.Costs) && a.Cells.Count == b.Cells.Count
           && a.Cells.Zip(b.Cells, (x, y) => x.RequestId == y.RequestId && x.RecoveryData == y.RecoveryData && Fingerprint(x.Costs) == Fingerprint(y.Costs)).All(v => v);

    static AsyncPlacementJob Rejected(PlacementJournalRecord record, IReadOnlyList<PlacementOperation> operations, IReadOnlyList<IPlacementBackend> backends, IAsyncResourceProvider provider)
        => new(record, operations.ToArray(), backends.ToArray(), provider) { Result = new PlacementResult(PlacementResultKind.Cancelled, record.RequestId) };
    static bool Same(AsyncResourceContext a, AsyncResourceContext b) => a.ActorId == b.ActorId && a.WorldId == b.WorldId && a.SessionId == b.SessionId && a.RequestId == b.RequestId;

    public AsyncPlacementJob Restore(
        PlacementJournalRecord record,
        IReadOnlyList<PlacementOperation> operations,
        IReadOnlyList<IPlacementBackend> backends,
        IAsyncResourceProvider provider,
        string providerId)
    {
        if (retiring) throw new InvalidOperationException("Placement transaction is retiring.");
        if (record != null && record.Completed) throw new ArgumentException("Completed placement record cannot be restored.");
        record.Validate();
        // The restored record must match the present call in provider id, cell count, each cell's
        // request id and recovery data, and total costs.
        if (record.ProviderId != providerId || record.Cells.Count != operations.Count || operations.Count != backends.Count
            || record.Cells.Where((c, i) => c.RequestId != operations[i].Context.RequestId || c.RecoveryData != ((backends[i] as IDurablePlacementBackend)?.RecoveryData ?? "")).Any()
            || Fingerprint(record.Costs) != Fingerprint(operations.SelectMany(o => o.Costs)))
            throw new ArgumentException("Recovery plan does not match original intent.");
        if (jobs.TryGetValue(record.Key, out var job))
        {
            if (!SamePlan(job.Record, record)) throw new ArgumentException("Recovery identity collision.");
            // Swaps in the new operations, backends and provider, clears the in-memory handles,
            // and resets Settled so that every cell is probed again.
            for (var i = 0; i < operations.Count; i++) { job.Operations[i] = operations[i]; job.Backends[i] = backends[i]; job.Placed[i] = null; job.Record.Cells[i].Settled = false; }
            job.Restored = true; job.Result = null; job.NeedsRecovery = true; job.Action = null; job.Reservation = null; job.Provider = provider;
            // A record with no decision yet is aborted as cancelled. A restored batch therefore
            // never creates more; it rolls back or compensates unless a commit was already
            // recorded.
            if (job.Record.Decision == PlacementDecisionState.Unknown)
            {
                job.Record.Cancelled = true;
                job.Record.Decision = PlacementDecisionState.Abort;
                job.Record.AbortKind = PlacementResultKind.Cancelled;
            }
            StartReserve(job);
            return job;
        }
        if (settled.TryGetValue(record.Key, out var receipt))
        {
            if (!SamePlan(receipt.Record, record)) throw new ArgumentException("Recovery identity collision.");
            // Already finished: returns a replay job just as BeginBatch does.
            return new AsyncPlacementJob(receipt.Record, operations.ToArray(), backends.ToArray(), null) { Result = receipt.Result };
        }
        foreach (var cell in record.Cells) cell.Settled = false;
        // IntentSaved is true because the record came from the journal.
        job = new AsyncPlacementJob(record, operations.ToArray(), backends.ToArray(), provider) { Restored = true, IntentSaved = true, NeedsRecovery = true };
        jobs.Add(record.Key, job);
        if (record.Decision == PlacementDecisionState.Unknown)
        {
            record.Cancelled = true;
            record.Decision = PlacementDecisionState.Abort;
            record.AbortKind = PlacementResultKind.Cancelled;
        }
        StartReserve(job);
        return job;
    }

    /// <summary>
    /// Attaches a provider, or replaces it, for unfinished jobs under providerId. A job restarts if
    /// the provider reference changed, or if it is parked and still needs recovery. With a null
    /// provider, StartReserve is not called, so such a job stays in RecoveryRequired.
    /// </summary>
    public void Bind(string providerId, IAsyncResourceProvider? provider)
    {
        if (retiring) return;
        foreach (var job in jobs.Values.Where(j => j.Result == null && j.Record.ProviderId == providerId))
        {
            if (!ReferenceEquals(job.Provider, provider) || job.Phase == RecoveryRequired && job.NeedsRecovery)
            {
                job.Provider = provider;
                job.Reservation = null;
                job.Action = null;
                job.Reserve = null;
                job.NeedsRecovery = true;
                job.Phase = RecoveryRequired;
                if (provider != null) StartReserve(job);
            }
        }
    }

    void Save(AsyncPlacementJob job)
    {
        // When journal.Save throws, IntentSaved stays as it was and the exception goes to the
        // caller's catch.
        journal?.Save(job.Record);
        job.IntentSaved = true;
    }

    void StartReserve(AsyncPlacementJob job)
    {
        try
        {
            // Saves the intent before asking for the reservation, so a restart can always find
            // what was requested.
            Save(job);
            // Without a provider, a restored job that has not committed is abandoned and its cells
            // are compensated. Any other job is parked.
            if (job.Provider == null) { job.NeedsRecovery = true; if (job.Restored && job.Record.Decision != PlacementDecisionState.Commit) AbandonUnpaid(job); else job.Phase = RecoveryRequired; return; }
            job.Phase = Reserving;
            job.Reserve = job.Provider.TryReserveAsync(job.Context, job.Record.Costs);
        }
        catch { job.NeedsRecovery = true; job.Phase = RecoveryRequired; }
    }

    public void Poll(int budget = 100)
    {
        if (retiring) return;
        // The budget is at least 1. The snapshot is needed because Step can call Archive, which
        // removes jobs from the dictionary while it is enumerated.
        var remaining = Math.Max(1, budget);
        foreach (var job in jobs.Values.Where(j => j.Result == null).ToArray()) { Step(job, ref remaining); if (remaining <= 0) break; }
    }

    /// <summary>
    /// Advances one phase per call at most and never blocks. Budget counts creates and settled
    /// cells only. With terminal set (retirement), no new cells are created.
    /// </summary>
    void Step(AsyncPlacementJob job, ref int budget, bool terminal = false)
    {
        try
        {
            if (job.Phase == Reserving)
            {
                if (job.Reserve == null || !job.Reserve.IsCompleted) return;
                // GetResult rethrows a faulted provider task into the outer catch, which parks the
                // job.
                var rr = job.Reserve.GetAwaiter().GetResult(); job.Reserve = null;
                job.Reservation = rr.Reservation;
                // A reservation made for another actor, world, session or request is dropped, and
                // the job is parked.
                if (job.Reservation != null && !Same(job.Reservation.Identity, job.Context)) { job.Reservation = null; job.NeedsRecovery = true; job.Phase = RecoveryRequired; return; }
                // A refusal is an independent payment fact. Placements may already exist,
                // so move directly to compensation instead of waiting on a null handle.
                if (rr.State == AsyncReservationState.Refused)
                {
                    job.Reservation = null;
                    // A refusal after a commit was recorded contradicts the journal, so the job
                    // waits for recovery.
                    if (job.Record.Decision == PlacementDecisionState.Commit) { job.NeedsRecovery = true; job.Phase = RecoveryRequired; return; }
                    // If cells may exist, they are compensated through Settling. Otherwise nothing
                    // was placed, and the job finishes at once.
                    if (job.Restored || job.Record.Cells.Any(c => c.Created)) AbandonUnpaid(job);
                    else Finish(job, job.Cancelled ? PlacementResultKind.Cancelled : PlacementResultKind.CreateFailed);
                    return;
                }
                // Settled is handled as unpaid: Settling compensates the cells. Committed records
                // the commit and confirms them.
                if (rr.State == AsyncReservationState.Settled)
                {
                    job.NeedsRecovery = false; job.Record.Payment = AsyncReservationState.Settled;
                    Save(job); job.Phase = Settling; return;
                }
                if (rr.State == AsyncReservationState.Committed)
                {
                    job.NeedsRecovery = false; job.Record.Payment = AsyncReservationState.Committed; job.Record.Decision = PlacementDecisionState.Commit;
                    Save(job); job.Phase = SettlingCommitted; return;
                }
                // Any other state, or Reserved without a handle, gets a status check when a handle
                // exists and is parked otherwise.
                if (rr.State != AsyncReservationState.Reserved || job.Reservation == null)
                {
                    job.NeedsRecovery = true;
                    job.Phase = job.Reservation == null ? RecoveryRequired : Verifying;
                    return;
                }
                job.NeedsRecovery = false;
                job.Record.Payment = rr.State;
                Save(job);
                // A fresh reservation follows the recorded decision. Abort rolls back, Commit
                // commits again (a restored job), and Unknown starts creating.
                job.Phase = job.Record.Decision == PlacementDecisionState.Abort
                    ? RollingBack
                    : job.Record.Decision == PlacementDecisionState.Commit ? Committing : Creating;
                if (job.Phase == RollingBack) Rollback(job, job.Record.AbortKind);
            }
            else if (job.Phase == Creating)
            {
                job.NeedsRecovery = false;
                if (terminal || !job.Active) { Rollback(job, PlacementResultKind.Cancelled); return; }
                // Budget limits how many cells are created per call. The next Poll goes on from
                // the first cell not yet created.
                for (var i = 0; i < job.Operations.Length && budget > 0; i++)
                {
                    if (!job.Record.Cells[i].Created)
                    {
                        // A restored job probes first so it does not create a duplicate. Present
                        // adopts the handle. Unknown or Ambiguous parks the job and leaves it in
                        // Creating.
                        if (job.Restored)
                        {
                            var probe = Probe(job, i);
                            if (probe.Presence == PlacementPresence.Present) job.Placed[i] = probe.Handle;
                            else if (probe.Presence is PlacementPresence.Unknown or PlacementPresence.Ambiguous)
                            { job.NeedsRecovery = true; return; }
                        }
                        Save(job);
                        // ??= keeps a handle adopted from the probe. A throw or a null handle
                        // rolls back with CreateFailed.
                        try { job.Placed[i] ??= job.Backends[i].Create(job.Operations[i]) ?? throw new InvalidOperationException("No placement handle."); }
                        catch { Rollback(job, PlacementResultKind.CreateFailed); return; }
                        --budget;
                        job.Record.Cells[i].Created = true;
                        job.Record.Cells[i].NativeId =
                            (job.Placed[i] as IDurablePlacementHandle)?.NativeId ?? "";
                        Save(job);
                        // A cancel that arrives after a create rolls back what has been made so
                        // far.
                        if (!job.Active) { Rollback(job, PlacementResultKind.Cancelled); return; }
                    }
                }
                // The job stays in Creating until every cell is created.
                if (job.Record.Cells.All(c => c.Created)) job.Phase = Committing;
            }
            else if (job.Phase == Committing)
            {
                if (job.Record.Decision == PlacementDecisionState.Abort) { Rollback(job, job.Record.AbortKind); return; }
                // The Commit decision is taken only while the job is active, and it is saved
                // before CommitAsync. A restart after this point therefore never aborts.
                if (job.Record.Decision == PlacementDecisionState.Unknown)
                {
                    if (!job.Active) { Rollback(job, PlacementResultKind.Cancelled); return; }
                    job.Record.Decision = PlacementDecisionState.Commit;
                }
                Save(job);
                job.Phase = CommitPending;
                job.Action = job.Reservation!.CommitAsync();
            }
            else if (job.Phase == CommitPending || job.Phase == RollingBack)
            {
                // CommitPending and RollingBack both hand the final reservation state to
                // AcceptStatus.
                if (job.Action == null || !job.Action.IsCompleted) return;
                var state = job.Action.GetAwaiter().GetResult(); job.Action = null;
                AcceptStatus(job, state);
            }
            else if (job.Phase == Settling) Settle(job, false, ref budget, terminal);
            else if (job.Phase == SettlingCommitted) Settle(job, true, ref budget, terminal);
            else if (job.Phase == Verifying)
            {
                if (job.Reservation == null) { job.Phase = RecoveryRequired; return; }
                // The status query starts on one call and is read on a later call.
                if (job.Action == null) { job.Action = job.Reservation.GetStatusAsync(); return; }
                if (!job.Action.IsCompleted) return;
                var state = job.Action.GetAwaiter().GetResult(); job.Action = null;
                if (state == AsyncReservationState.Reserved)
                {
                    job.NeedsRecovery = false;
                    // A reservation that still holds continues by decision. With no decision it
                    // creates while active and rolls back otherwise.
                    job.Phase = job.Record.Decision == PlacementDecisionState.Commit ? Committing : job.Record.Decision == PlacementDecisionState.Abort ? RollingBack : job.Active ? Creating : RollingBack;
                    if (job.Phase == RollingBack) Rollback(job, job.Record.AbortKind);
                }
                else AcceptStatus(job, state);
            }
        }
        catch
        {
            // Any exception clears the pending action. The job then asks for status when it has a
            // handle and is parked when it has none.
            job.NeedsRecovery = true;
            job.Action = null;
            job.Phase = job.Reservation == null ? RecoveryRequired : Verifying;
        }
    }

    void AcceptStatus(AsyncPlacementJob job, AsyncReservationState state)
    {
        // Committed or Settled ends in settlement, confirming for Committed and compensating for
        // Settled.
        if (state is AsyncReservationState.Committed or AsyncReservationState.Settled)
        {
            job.NeedsRecovery = false;
            job.Record.Payment = state;
            if (state == AsyncReservationState.Committed) job.Record.Decision = PlacementDecisionState.Commit;
            Save(job);
            job.Phase = state == AsyncReservationState.Committed ? SettlingCommitted : Settling;
            return;
        }
        // Refused without a commit decision compensates. Anything else, such as Reserved after a
        // commit or Refused after a commit, keeps asking for status.
        if (state == AsyncReservationState.Refused && job.Record.Decision != PlacementDecisionState.Commit) { AbandonUnpaid(job); return; }
        job.NeedsRecovery = true;
        job.Phase = Verifying;
    }

    /// <summary>
    /// Drops all provider handles, records an abort unless one is already set, marks the payment
    /// refused, and compensates the cells through Settling.
    /// </summary>
    void AbandonUnpaid(AsyncPlacementJob job)
    {
        job.Reservation = null; job.Action = null; job.Reserve = null;
        if (job.Record.Decision != PlacementDecisionState.Abort)
        {
            job.Record.Decision = PlacementDecisionState.Abort;
            job.Record.AbortKind = job.Cancelled ? PlacementResultKind.Cancelled : PlacementResultKind.CreateFailed;
        }
        job.Record.Payment = AsyncReservationState.Refused;
        Save(job);
        job.Phase = Settling;
    }

    void Rollback(AsyncPlacementJob job, PlacementResultKind kind)
    {
        // A commit decision cannot be undone, so the job asks for the reservation status instead.
        if (job.Record.Decision == PlacementDecisionState.Commit)
        {
            job.Phase = Verifying;
            job.NeedsRecovery = true;
            return;
        }
        job.Record.Decision = PlacementDecisionState.Abort;
        job.Record.AbortKind = kind;
        Save(job);
        job.Phase = RollingBack;
        // RollbackAsync's result goes through AcceptStatus. Refused leads to AbandonUnpaid, which
        // compensates the cells.
        job.Action = job.Reservation!.RollbackAsync();
    }

    /// <summary>
    /// Durable backends are asked about the world. For other backends, presence comes only from the
    /// in-memory handle.
    /// </summary>
    PlacementProbe Probe(AsyncPlacementJob job, int index)
        => job.Backends[index] is IDurablePlacementBackend durable
           ? durable.Probe(job.Record.Cells[index])
           : new PlacementProbe(job.Placed[index] == null ? PlacementPresence.Absent : PlacementPresence.Present, job.Placed[index]);

    void Settle(AsyncPlacementJob job, bool paid, ref int budget, bool terminal)
    {
        job.NeedsRecovery = false;
        for (var i = 0; i < job.Record.Cells.Count && budget > 0; i++)
        {
            var cell = job.Record.Cells[i];
            if (cell.Settled) continue;
            // Completed records and cells the player already removed count as settled without
            // touching the world.
            if (job.Record.Completed) { cell.Settled = true; Save(job); continue; }
            if (cell.Retired) { cell.Settled = true; Save(job); continue; }
            // A live handle from a non-durable backend is trusted as present, unless the job was
            // restored.
            var probe = job.Backends[i] is IDurablePlacementBackend || job.Restored || job.Placed[i] == null
                ? Probe(job, i) : new(PlacementPresence.Present, job.Placed[i]);
            // Unknown always parks. Ambiguous parks when paid or when the cell was created.
            // Ambiguous on an uncreated, unpaid cell goes on and compensates the probe's handle,
            // if there is one.
            if (probe.Presence == PlacementPresence.Unknown || probe.Presence == PlacementPresence.Ambiguous && (paid || cell.Created))
            { job.NeedsRecovery = true; return; }
            if (probe.Presence == PlacementPresence.Removed) { cell.Settled = true; Save(job); continue; }
            // A paid cell proven missing is created again, but not during retirement. That costs
            // two budget units: one for the create and one for the settle.
            if (paid && probe.Presence == PlacementPresence.ProvenMissing)
            {
                if (terminal) { job.NeedsRecovery = true; return; }
                Save(job);
                job.Placed[i] = job.Backends[i].Create(job.Operations[i]);
                cell.Created = true;
                cell.NativeId = (job.Placed[i] as IDurablePlacementHandle)?.NativeId ?? "";
                Save(job);
                --budget;
            }
            else job.Placed[i] = probe.Handle;
            if (paid)
            {
                // A paid cell must end with a handle to confirm; unpaid cells compensate any
                // handle they have.
                if (job.Placed[i] == null) { job.NeedsRecovery = true; return; }
                (job.Placed[i] as IConfirmedPlacementHandle)?.Confirm();
            }
            else job.Placed[i]?.Compensate();
            --budget;
            cell.Settled = true;
            Save(job);
        }
        // Paid gives Placed. A Cancelled abort kind with a Commit decision gives PartialCommit.
        // Otherwise the recorded AbortKind is the result.
        if (job.Record.Cells.All(c => c.Settled))
            Finish(job, paid ? PlacementResultKind.Placed : job.Record.AbortKind == PlacementResultKind.Cancelled && job.Record.Decision == PlacementDecisionState.Commit ? PlacementResultKind.PartialCommit : job.Record.AbortKind);
    }

    void Archive(AsyncPlacementJob job)
    {
        // The receipt shares the job's record object, so later RecordRemoval changes reach it.
        settled[job.Record.Key] = new SettledReceipt(job);
        jobs.Remove(job.Record.Key);
    }

    void Finish(AsyncPlacementJob job, PlacementResultKind kind)
    {
        // Completed is saved before the result is set, so a restart after this save replays
        // nothing. Errors from disposing the reservation are ignored.
        job.Record.Completed = true;
        Save(job);
        job.NeedsRecovery = false;
        job.Result = new PlacementResult(kind, job.Context.RequestId);
        try { (job.Reservation as IDisposable)?.Dispose(); } catch { }
        job.Reservation = null;
        Archive(job);
    }

    public void CancelAll()
    {
        foreach (var job in jobs.Values.Where(j => j.Result == null))
        {
            // Undecided jobs become cancelled aborts. Jobs that already committed keep their
            // decision and only see the cancel.
            job.Cancel(); job.CancellationSaved = false; if (job.Record.Decision == PlacementDecisionState.Unknown) { job.Record.Decision = PlacementDecisionState.Abort; job.Record.AbortKind = PlacementResultKind.Cancelled; }
            // CancellationSaved shows whether the journal write succeeded; RetireJob stops at once
            // without it.
            try { Save(job); job.CancellationSaved = true; }
            catch { job.NeedsRecovery = true; }
        }
    }

    /// <summary>
    /// True while any unfinished job is parked or waiting on a status it cannot trust.
    /// </summary>
    public bool HasRecoveryRequired => jobs.Values.Any(job => job.Result == null && job.NeedsRecovery);

    public Task RetireAsync(Func<bool> onOwnerContext)
    {
        if (onOwnerContext == null) throw new ArgumentNullException(nameof(onOwnerContext));
        if (retirement != null) return retirement;
        retiring = true; CancelAll();
        var pending = jobs.Values.Where(job => job.Result == null).ToArray();
        // Only the first 4096 unfinished jobs are driven. The rest are marked as needing recovery.
        foreach (var job in pending.Skip(4096)) job.NeedsRecovery = true;
        return retirement = Task.WhenAll(pending.Take(4096).Select(job => RetireJob(job, onOwnerContext)));
    }

    async Task RetireJob(AsyncPlacementJob job, Func<bool> onOwnerContext)
    {
        // Makes at most 128 attempts per job. The job stops at the first step that leaves the
        // owner context, has an unsaved cancellation, or needs recovery.
        for (var stage = 0; stage < 128 && job.Result == null; stage++)
        {
            if (!onOwnerContext() || !job.CancellationSaved || job.NeedsRecovery) { job.NeedsRecovery = true; return; }
            var budget = 100; Step(job, ref budget, true);
            if (job.Result != null || job.NeedsRecovery) return;
            var pending = job.Phase == Reserving ? (Task)job.Reserve : job.Action;
            // Awaits the provider task the step is waiting on. A fault is ignored here because the
            // next Step reads it and parks the job.
            if (pending != null && !pending.IsCompleted) { try { await pending; } catch { } }
            else await Task.Yield();
        }
        // A job still unfinished after 128 attempts is left marked as needing recovery.
        if (job.Result == null) job.NeedsRecovery = true;
    }
    /// <summary>
    /// Marks cells whose object the player removed, matched by session, request id and native id,
    /// in both running and settled records. Settle later counts such cells as settled. Settled
    /// records are written straight to the journal.
    /// </summary>
    public void RecordRemoval(string actorId, long worldId, string sessionId, string requestId, string nativeId)
    {
        foreach (var job in jobs.Values.Where(j => j.Context.ActorId == actorId && j.Context.WorldId == worldId && j.Context.SessionId == sessionId))
            foreach (var cell in job.Record.Cells.Where(c => c.RequestId == requestId && c.NativeId == nativeId)) { cell.Retired = true; Save(job); }
        foreach (var record in settled.Values.Select(receipt => receipt.Record).Where(r => r.ActorId == actorId && r.WorldId == worldId && r.SessionId == sessionId))
            foreach (var cell in record.Cells.Where(c => c.RequestId == requestId && c.NativeId == nativeId)) { cell.Retired = true; journal?.Save(record); }
    }
}
