/*
 * Holds the state of one placement job. Cancellation is stored on the journal record, not on the
 * job itself, so Cancel, Cancelled and Active all read or write Record. Anything else holding the
 * same record sees the same flag.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ZalraRia.Meadworks.Contracts;

namespace ZalraRia.Wildroot;

/// <summary>
///     State of one asynchronous placement job: its operations, backends,
///     resource reservation tasks and the handles placed so far.
/// </summary>
public sealed class AsyncPlacementJob
{
    internal readonly AsyncResourceContext Context;
    internal readonly PlacementOperation[] Operations;
    internal readonly IPlacementBackend[] Backends;
    internal IAsyncResourceProvider? Provider;
    internal Task<ResourceReservationResult>? Reserve;
    internal Task<AsyncReservationState>? Action;
    internal IAsyncResourceReservation? Reservation;
    internal readonly IPlacementHandle?[] Placed;
    internal readonly PlacementJournalRecord Record;
    internal int Phase;
    internal bool Restored;
    internal bool IntentSaved;
    internal bool CancellationSaved;

    internal AsyncPlacementJob(PlacementJournalRecord record, PlacementOperation[] operations,
        IPlacementBackend[] backends, IAsyncResourceProvider? provider)
    {
        Record = record;
        Context = record.Context;
        Operations = operations;
        Backends = backends;
        Provider = provider;
        // Sized to match Operations, so there is one slot per operation, and every slot starts out
        // null.
        Placed = new IPlacementHandle?[operations.Length];
    }

    public PlacementResult? Result { get; internal set; }

    public bool NeedsRecovery { get; internal set; }

    public bool Cancelled => Record.Cancelled;

    /// <summary>
    /// False once the job is cancelled or when any operation reports inactive. All() returns true
    /// on an empty array, so a job with no operations is active unless cancelled.
    /// </summary>
    internal bool Active => !Cancelled && Operations.All(o => o.IsActive());

    public void Cancel()
    {
        Record.Cancelled = true;
    }
}
