/*
 * Tests AsyncPlacementTransaction. It reserves a batch's resources from an async provider, creates
 * each cell through a backend, then either commits the reservation and confirms the handles, or
 * rolls back and compensates. Fakes record every call: Backend counts creates and can throw or
 * report a chosen probe result; Provider logs what it was asked and hands out a Reservation whose
 * commit task the test controls; Journal round-trips each record through JSON. Run polls until a
 * result appears or a condition holds, which lets a test stop a job midway and hand the journal to
 * a fresh transaction's Restore, as after a restart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xunit;
using ZalraRia.Meadworks.Contracts;
using State = ZalraRia.Meadworks.Contracts.AsyncReservationState;

namespace ZalraRia.Wildroot.Tests;

public class PlacementTransactionTests
{
    /// <summary>
    /// The handle records whether it was confirmed or compensated; its fixed native id "n" is what
    /// the journal is later expected to hold.
    /// </summary>
    sealed class Handle : IDurablePlacementHandle
    {
        public bool Confirmed, Compensated;
        public string NativeId => "n";
        public void Confirm() => Confirmed = true;
        public void Compensate() => Compensated = true;
    }

    /// <summary>A cell's world: what it made, or what a probe after a restart finds.</summary>
    sealed class Backend : IDurablePlacementBackend
    {
        /// <summary>
        /// Made is the last handle created, or a preset one standing for an object found in the
        /// world after a restart. Found, when set, overrides the probe answer.
        /// </summary>
        public Handle Made;
        public PlacementPresence? Found;
        public int Creates;
        public bool Fail;
        public string RecoveryData => "cell";
        public IPlacementHandle Create(PlacementOperation operation)
        {
            // Throwing before the counter means a failed create leaves Creates and Made as they
            // were.
            if (Fail) throw new InvalidOperationException();
            Creates++;
            return Made = new Handle();
        }
        /// <summary>
        /// The probe answers Found if set, otherwise Present when something was made and Absent
        /// when not. It returns Made so that a restore can confirm or compensate it.
        /// </summary>
        public PlacementProbe Probe(PlacementCellRecord cell) => new(Found ?? (Made == null ? PlacementPresence.Absent : PlacementPresence.Present), Made);
    }

    /// <summary>
    /// Implements only IPlacementBackend, so it offers neither RecoveryData nor Probe.
    /// </summary>
    sealed class Plain : IPlacementBackend
    {
        public IPlacementHandle Create(PlacementOperation operation) => new Handle();
    }

    /// <summary>
    /// The reservation counts commits and rollbacks. Its commit task can be swapped for one that
    /// never completes, and it always reports Reserved.
    /// </summary>
    sealed class Reservation(AsyncResourceContext identity) : IAsyncResourceReservation
    {
        public Task<State> Commit = Task.FromResult(State.Committed);
        public int Commits, Rollbacks;
        public AsyncResourceContext Identity => identity;
        public Task<State> CommitAsync() { Commits++; return Commit; }
        public Task<State> RollbackAsync() { Rollbacks++; return Task.FromResult(State.Settled); }
        public Task<State> GetStatusAsync() => Task.FromResult(State.Reserved);
    }

    /// <summary>
    /// Only a Reserved answer yields a reservation, kept in Held; any other answer returns null
    /// with that state.
    /// </summary>
    sealed class Provider(State answer) : IAsyncResourceProvider
    {
        public readonly List<string> Asked = new();
        public Reservation Held;
        public Task<State> Commit = Task.FromResult(State.Committed);
        public Task<ResourceReservationResult> TryReserveAsync(AsyncResourceContext context, IReadOnlyList<ResourceCost> costs)
        {
            // Each request is logged as item id plus amount, so a batch of two cells costing Wood
            // 2 each shows up as "Wood4".
            Asked.Add(string.Join(",", costs.Select(c => c.ItemId + c.Amount)));
            Held = answer == State.Reserved ? new Reservation(context) { Commit = Commit } : null;
            return Task.FromResult(new ResourceReservationResult(answer, Held));
        }
    }

    /// <summary>
    /// Only the last saved record is kept. Reload deserializes a fresh copy each time, so a test
    /// reads what was persisted, not the live object.
    /// </summary>
    sealed class Journal : IPlacementJournal
    {
        public string Last;
        public void Save(PlacementJournalRecord record) => Last = JsonConvert.SerializeObject(record);
        public PlacementJournalRecord Reload() => JsonConvert.DeserializeObject<PlacementJournalRecord>(Last);
    }

    static readonly AsyncResourceContext Request = new("actor", 7, "s1", "req");
    /// <summary>
    /// Each cell costs Wood 2, has its own context id "req:i", and carries a check that always
    /// returns true.
    /// </summary>
    static PlacementOperation[] Ops(int n) =>
        Enumerable.Range(0, n).Select(i => new PlacementOperation(new ResourceContext("actor", "7", "req:" + i), [new("Wood", 2)], () => true)).ToArray();
    static Backend[] Backends(int n) => Enumerable.Range(0, n).Select(_ => new Backend()).ToArray();

    static void Run(AsyncPlacementTransaction t, AsyncPlacementJob job, Func<bool> until = null)
    {
        // The loop is capped at 30 polls, so a stuck job fails its assertion instead of hanging
        // the test; until lets a test stop at a chosen step.
        for (var i = 0; i < 30 && job.Result == null && until?.Invoke() != true; i++) t.Poll();
    }

    [Fact]
    public void ReservesCreatesCommitsAndConfirmsOnce()
    {
        var journal = new Journal();
        var t = new AsyncPlacementTransaction(journal);
        var provider = new Provider(State.Reserved);
        var backends = Backends(2);
        var job = t.BeginBatch(Request, Ops(2), backends, provider, "p");
        Run(t, job);
        Assert.Equal(PlacementResultKind.Placed, job.Result?.Kind);
        // Both cells' costs go to the provider as one combined reservation, committed exactly
        // once.
        Assert.Equal(new[] { "Wood4" }, provider.Asked);
        Assert.Equal((1, 0), (provider.Held.Commits, provider.Held.Rollbacks));
        Assert.All(backends, b => Assert.True(b.Creates == 1 && b.Made.Confirmed && !b.Made.Compensated));
        var saved = journal.Reload();
        // The finished record holds the Commit decision, and every cell is marked created with its
        // native id.
        Assert.True(saved.Completed && saved.Decision == PlacementDecisionState.Commit && saved.Cells.All(c => c.Created && c.NativeId == "n"));

        // The same request again is answered from its receipt; another plan under its id is turned away.
        Assert.Equal(PlacementResultKind.Placed, t.BeginBatch(Request, Ops(2), Backends(2), provider, "p").Result.Kind);
        // The provider is asked only once across all three BeginBatch calls, because the repeats
        // never reach it.
        Assert.Equal(PlacementResultKind.Cancelled, t.BeginBatch(Request, Ops(1), Backends(1), provider, "p").Result.Kind);
        Assert.Single(provider.Asked);
    }

    [Fact]
    public void RefusalOrFailedCreateTakesBackWhatWasPlaced()
    {
        var t = new AsyncPlacementTransaction();
        var refusedWorld = Backends(1);
        // A refused reservation ends as CreateFailed before any create is attempted, so reserving
        // comes first.
        var refused = t.Begin(Request, Ops(1)[0], refusedWorld[0], new Provider(State.Refused), "p");
        Run(t, refused);
        Assert.Equal(PlacementResultKind.CreateFailed, refused.Result?.Kind);
        Assert.Equal(0, refusedWorld[0].Creates);

        var provider = new Provider(State.Reserved);
        var backends = Backends(2);
        backends[1].Fail = true;
        // A fresh request id keeps this job from being answered by an earlier receipt. When the
        // second create throws, the first cell's handle is compensated and the reservation is
        // rolled back rather than committed.
        var failed = t.BeginBatch(new AsyncResourceContext("actor", 7, "s1", "req2"), Ops(2), backends, provider, "p");
        Run(t, failed);
        Assert.Equal(PlacementResultKind.CreateFailed, failed.Result?.Kind);
        Assert.True(backends[0].Made.Compensated);
        Assert.Equal((0, 1), (provider.Held.Commits, provider.Held.Rollbacks));

        // Cancelling after the objects exist rolls the payment back too.
        provider = new Provider(State.Reserved);
        backends = Backends(1);
        var live = true;
        // The operation's check reads the live flag. Running until the first create and then
        // clearing the flag cancels the job after its object exists.
        var ops = new[] { new PlacementOperation(new ResourceContext("actor", "7", "c"), [new("Wood", 1)], () => live) };
        var cancelled = t.BeginBatch(new AsyncResourceContext("actor", 7, "s1", "req3"), ops, backends, provider, "p");
        Run(t, cancelled, () => backends[0].Creates > 0);
        live = false;
        Run(t, cancelled);
        Assert.Equal(PlacementResultKind.Cancelled, cancelled.Result?.Kind);
        Assert.True(backends[0].Made.Compensated);
        Assert.Equal(0, provider.Held.Commits);
    }

    [Fact]
    public void RestoreAfterRestartFinishesByTheJournaledDecision()
    {
        // Run 1 stops with the objects placed but nothing decided: after the restart the
        // provider refuses, and the object found in the world is taken back.
        var journal = new Journal();
        var first = new AsyncPlacementTransaction(journal);
        var backends = Backends(1);
        var job = first.BeginBatch(Request, Ops(1), backends, new Provider(State.Reserved), "p");
        // The job stops right after the create, so the journal shows a created cell with the
        // decision still Unknown.
        Run(first, job, () => backends[0].Creates > 0);
        var record = journal.Reload();
        Assert.Equal((PlacementDecisionState.Unknown, true), (record.Decision, record.Cells[0].Created));
        // The preset handle stands for the object that the restarted world finds in place.
        var world = new Backend { Made = new Handle() };
        var second = new AsyncPlacementTransaction(journal);
        // Restoring with a different final argument than the begin call's "p" is rejected.
        Assert.Throws<ArgumentException>(() => second.Restore(record, Ops(1), Backends(1), new Provider(State.Refused), "other"));
        // The restored provider now refuses, so the job ends Cancelled and the object found in the
        // world is compensated.
        var restored = second.Restore(record, Ops(1), [world], new Provider(State.Refused), "p");
        Run(second, restored);
        Assert.Equal(PlacementResultKind.Cancelled, restored.Result?.Kind);
        Assert.True(world.Made.Compensated);
        // A transaction built without a journal is expected to reject the reloaded record.
        Assert.Throws<ArgumentException>(() => new AsyncPlacementTransaction().Restore(journal.Reload(), Ops(1), [world], new Provider(State.Refused), "p"));

        // Run 1 stops after deciding to commit: the payment is found committed, the surviving
        // object is confirmed and the one proven missing is placed again.
        journal = new Journal();
        first = new AsyncPlacementTransaction(journal);
        // The commit task never completes, so the first run halts inside commit, with the Commit
        // decision already journaled.
        var pending = new Provider(State.Reserved) { Commit = new TaskCompletionSource<State>().Task };
        job = first.BeginBatch(Request, Ops(2), Backends(2), pending, "p");
        Run(first, job, () => pending.Held?.Commits > 0);
        Assert.Equal(PlacementDecisionState.Commit, journal.Reload().Decision);
        var kept = new Backend { Made = new Handle() };
        var lost = new Backend { Found = PlacementPresence.ProvenMissing };
        var third = new AsyncPlacementTransaction(journal);
        // The provider reports the payment as committed. The kept cell's probe finds its handle,
        // so no new create is needed, while the cell probed ProvenMissing is created again.
        restored = third.Restore(journal.Reload(), Ops(2), [kept, lost], new Provider(State.Committed), "p");
        Run(third, restored);
        Assert.Equal(PlacementResultKind.Placed, restored.Result?.Kind);
        Assert.True(kept.Made.Confirmed && !kept.Made.Compensated && kept.Creates == 0);
        Assert.True(lost.Creates == 1 && lost.Made.Confirmed);

        // A batch on a backend with no recovery data restores from its journal too.
        journal = new Journal();
        first = new AsyncPlacementTransaction(journal);
        job = first.BeginBatch(Request, Ops(1), [new Plain()], new Provider(State.Reserved), "p");
        // Running stops once the journal marks the cell created; the restore must then work from
        // the journal alone, since Plain cannot be probed.
        Run(first, job, () => journal.Reload().Cells[0].Created);
        var fourth = new AsyncPlacementTransaction(journal);
        restored = fourth.Restore(journal.Reload(), Ops(1), [new Plain()], new Provider(State.Refused), "p");
        Run(fourth, restored);
        Assert.Equal(PlacementResultKind.Cancelled, restored.Result?.Kind);
    }
}
