using System;
using ZalraRia.Meadworks.Contracts;

namespace ZalraRia.Wildroot;

/// <summary>
///     One placement paid from a synchronous provider: reserve, create, commit, confirm.
///     A failure before the commit takes the object back and returns the materials.
/// </summary>
public sealed class PlacementTransaction
{
    public PlacementResult Execute(PlacementOperation operation, IPlacementBackend backend, IResourceProvider resources)
    {
        var id = operation.Context.RequestId;
        // Checked before reserving so a cancelled operation costs nothing.
        if (!operation.IsActive()) return new PlacementResult(PlacementResultKind.Cancelled, id);
        // A refused or null reservation ends here with nothing created and nothing to roll back.
        if (!resources.TryReserve(operation.Context, operation.Costs, out var reservation) || reservation == null)
            return new PlacementResult(PlacementResultKind.CreateFailed, id);
        IPlacementHandle placed = null;
        // The reservation is disposed on every path below, when it supports disposal.
        try
        {
            try
            {
                // A null handle is turned into an exception so it takes the same undo path as a
                // failed create. Undo then skips Compensate and only rolls back.
                placed = backend.Create(operation) ?? throw new InvalidOperationException("No placement handle.");
                // Cancellation during creation is honoured before the commit: the object is taken
                // back and the materials returned.
                if (!operation.IsActive())
                    return new PlacementResult(Undo(placed, reservation) ? PlacementResultKind.Cancelled : PlacementResultKind.RecoveryRequired, id);
                reservation.Commit();
            }
            catch
            {
                // Also reached when Commit throws. RecoveryRequired means the materials were
                // returned but the object may still stand.
                return new PlacementResult(Undo(placed, reservation) ? PlacementResultKind.CreateFailed : PlacementResultKind.RecoveryRequired, id);
            }
            // Paid: the object stays even if it cannot be confirmed.
            try { (placed as IConfirmedPlacementHandle)?.Confirm(); }
            catch { return new PlacementResult(PlacementResultKind.RecoveryRequired, id); }
            return new PlacementResult(PlacementResultKind.Placed, id);
        }
        finally { (reservation as IDisposable)?.Dispose(); }
    }

    /// <summary>Takes the object back and returns the materials; false when the object
    /// could not be taken back.</summary>
    private static bool Undo(IPlacementHandle placed, IResourceReservation reservation)
    {
        bool removed = true;
        try { placed?.Compensate(); } catch { removed = false; }
        // Rollback runs even when Compensate throws, so this path always returns the materials.
        reservation.Rollback();
        return removed;
    }
}

/// <summary>Reads what a placement's world receipt says about a journaled cell, and
/// whether a placed object may grow and yield yet.</summary>
public static class PlacementReceiptPolicy
{
    /// <summary>
    ///     Presence of a cell's object: unknown until its area is loaded and it can be
    ///     acted on; removed once the player took it away; ambiguous when more than one
    ///     object or a different object answers; proven missing when the loaded,
    ///     permitted area lacks an object its receipt says was created.
    /// </summary>
    public static PlacementPresence Evaluate(bool loaded, bool permitted, int objects, bool owned, bool hasReceipt,
        string lifecycle, string receiptNative, string cellNative, bool retired)
    {
        // Order matters: an unloaded area answers nothing, and a retired or removed cell wins over
        // any ambiguity checked later.
        if (!loaded) return PlacementPresence.Unknown;
        if (retired || lifecycle == "removed") return PlacementPresence.Removed;
        // A receipt and cell id mismatch counts only when both ids are non-empty.
        if (objects > 1 || hasReceipt && receiptNative.Length > 0 && cellNative.Length > 0 && receiptNative != cellNative)
            return PlacementPresence.Ambiguous;
        // A single object that is not owned proves nothing either way.
        if (objects == 1) return owned ? PlacementPresence.Present : PlacementPresence.Unknown;
        if (!permitted) return PlacementPresence.Unknown;
        // Parsed as hasReceipt && (lifecycle is "created" or "committed"). Any other lifecycle
        // with no object is plain Absent.
        return hasReceipt && lifecycle is "created" or "committed" ? PlacementPresence.ProvenMissing : PlacementPresence.Absent;
    }

    /// <summary>An object still waiting for its shared payment may neither grow nor be
    /// picked. Objects without a payment mark, and session-less synchronous placements
    /// (paid before they are confirmed), are usable.</summary>
    public static bool CanUse(string payment, string session)
        => payment != "pending" || string.IsNullOrEmpty(session);
}

/// <summary>
///     Retry state of one shared-provider placement cell. Each attempt uses its own
///     request id; a refused attempt is retried after a latency-scaled pause while the
///     player keeps planting, and a cell whose area does not settle within the window
///     gives up.
/// </summary>
public sealed class SharedPlacementRetry
{
    /// <summary>
    /// Counts the first attempt, so at most two retries follow it.
    /// </summary>
    public const int MaxAttempts = 3;
    private readonly double latency;
    private int attempt;
    private double retryAt = double.NegativeInfinity;
    private double waitingSince = double.NaN;

    /// <summary>
    /// Negative latency is clamped to 0, so pauses and windows never fall below their base values.
    /// </summary>
    public SharedPlacementRetry(double latency) => this.latency = Math.Max(0, latency);

    /// <summary>Seconds an attempt may stay in flight before it finishes in the background.</summary>
    public double WindowSeconds => 5 + 4 * latency;

    /// <summary>
    /// The first attempt keeps the cell id, and retries get "cell:1" and "cell:2", so each attempt
    /// has its own request id.
    /// </summary>
    public string RequestId(string cell) => attempt == 0 ? cell : cell + ":" + attempt.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public bool TryRetry(PlacementResultKind kind, bool live, bool preflight, double now)
    {
        if (kind != PlacementResultKind.CreateFailed || !live || !preflight || attempt + 1 >= MaxAttempts) return false;
        attempt++;
        // Example: latency 1 gives a 2.5 s pause, while the window is 5 + 4 × 1 = 9 s.
        retryAt = now + 0.5 + 2 * latency;
        // Clearing the mark restarts window timing at the next readiness check.
        waitingSince = double.NaN;
        return true;
    }

    public SharedPlacementReadiness CheckReadiness(bool areaReady, double now)
    {
        // The window starts at the first check, so time spent in the retry pause counts against
        // it.
        if (double.IsNaN(waitingSince)) waitingSince = now;
        if (now < retryAt) return SharedPlacementReadiness.Waiting;
        if (areaReady) { waitingSince = double.NaN; return SharedPlacementReadiness.Ready; }
        return now - waitingSince < WindowSeconds ? SharedPlacementReadiness.Waiting : SharedPlacementReadiness.Exhausted;
    }
}

/// <summary>Shared-provider planting decisions of the placement controller.</summary>
public static class SharedPlacementFlow
{
    /// <summary>Most shared placements that may wait on the provider at once.</summary>
    public const int MaxInFlight = 16;

    /// <summary>
    /// Exact, case-sensitive match.
    /// </summary>
    public static bool IsCultivator(string tool) => tool == "Cultivator";

    /// <summary>Local planting waits while cells of the last batch are still placing in
    /// the foreground, unless the batch was cancelled.</summary>
    public static bool BlocksPlanting(int foregroundPending, bool cancelled) => foregroundPending > 0 && !cancelled;

    /// <summary>
    /// True for 0 through 15 in flight.
    /// </summary>
    public static bool CanStart(int inFlight) => inFlight < MaxInFlight;

    /// <summary>A whole grid turned away before anything was charged, without the player
    /// cancelling, is tried again cell by cell.</summary>
    public static bool RetryCellsIndividually(PlacementResultKind kind, bool cancelled)
        => kind == PlacementResultKind.Cancelled && !cancelled;
}
