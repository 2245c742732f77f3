// Stand-in: working replacement for Crucible's resource contracts (the maker's framework, not available here).
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZalraRia.Meadworks.Contracts;

/// <summary>An amount of one item, by item prefab name.</summary>
public sealed class ResourceCost
{
    public string ItemId { get; }
    public int Amount { get; }
    public ResourceCost(string itemId, int amount) { ItemId = itemId; Amount = amount; }
}

/// <summary>Who pays, in which world, for which request.</summary>
public sealed class ResourceContext
{
    public string ActorId { get; }
    public string WorldId { get; }
    public string RequestId { get; }
    public ResourceContext(string actorId, string worldId, string requestId) { ActorId = actorId; WorldId = worldId; RequestId = requestId; }
}

public enum ReservationState { Pending, Committed, RolledBack }

public interface IResourceReservation
{
    ReservationState State { get; }
    void Commit();
    void Rollback();
}

/// <summary>A synchronous material source: count, then reserve and commit or roll back.</summary>
public interface IResourceProvider
{
    int GetAvailable(ResourceContext context, string itemId);
    bool TryReserve(ResourceContext context, IReadOnlyList<ResourceCost> costs, out IResourceReservation reservation);
}

/// <summary>Identity of a shared (asynchronous) reservation.</summary>
public sealed class AsyncResourceContext
{
    public string ActorId { get; }
    public long WorldId { get; }
    public string SessionId { get; }
    public string RequestId { get; }
    public AsyncResourceContext(string actorId, long worldId, string sessionId, string requestId)
    { ActorId = actorId; WorldId = worldId; SessionId = sessionId; RequestId = requestId; }
}

/// <summary>Pending: not decided yet; Reserved: held; Committed: paid; Settled: released
/// unpaid; Refused: never held.</summary>
public enum AsyncReservationState { Pending, Reserved, Committed, Settled, Refused }

public interface IAsyncResourceReservation
{
    AsyncResourceContext Identity { get; }
    Task<AsyncReservationState> CommitAsync();
    Task<AsyncReservationState> RollbackAsync();
    Task<AsyncReservationState> GetStatusAsync();
}

public sealed class ResourceReservationResult
{
    public AsyncReservationState State { get; }
    public IAsyncResourceReservation Reservation { get; }
    public ResourceReservationResult(AsyncReservationState state, IAsyncResourceReservation reservation) { State = state; Reservation = reservation; }
}

/// <summary>A shared material source whose answers arrive later.</summary>
public interface IAsyncResourceProvider
{
    Task<ResourceReservationResult> TryReserveAsync(AsyncResourceContext context, IReadOnlyList<ResourceCost> costs);
}
