using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using ZalraRia.Meadworks.Contracts;

namespace ZalraRia.Wildroot;

/// <summary>One placement to make: whose and which request, what it costs, and whether
/// it is still wanted.</summary>
public sealed class PlacementOperation
{
    private readonly Func<bool> active;
    public ResourceContext Context { get; }
    public IReadOnlyList<ResourceCost> Costs { get; }
    public PlacementOperation(ResourceContext context, IReadOnlyList<ResourceCost> costs, Func<bool> isActive)
    { Context = context; Costs = costs; active = isActive; }
    /// <summary>
    /// Evaluated on every call, so each check sees the current state rather than a captured one.
    /// </summary>
    public bool IsActive() => active();
}

public sealed class PlacementResult
{
    public PlacementResultKind Kind { get; }
    public string RequestId { get; }
    public PlacementResult(PlacementResultKind kind, string requestId) { Kind = kind; RequestId = requestId; }
}

/// <summary>A placed object that can still be taken back.</summary>
public interface IPlacementHandle
{
    void Compensate();
}

/// <summary>A placed object that is told when its payment went through.</summary>
public interface IConfirmedPlacementHandle : IPlacementHandle
{
    void Confirm();
}

/// <summary>A placed object the world can find again by its native id.</summary>
public interface IDurablePlacementHandle : IConfirmedPlacementHandle
{
    string NativeId { get; }
}

public interface IPlacementBackend
{
    IPlacementHandle Create(PlacementOperation operation);
}

/// <summary>A backend whose placements survive a restart: it can be rebuilt from its
/// recovery data and can look for what a journaled cell left in the world.</summary>
public interface IDurablePlacementBackend : IPlacementBackend
{
    string RecoveryData { get; }
    PlacementProbe Probe(PlacementCellRecord cell);
}

/// <summary>What a look into the world found for one cell.</summary>
public sealed class PlacementProbe
{
    public PlacementPresence Presence { get; }
    public IPlacementHandle Handle { get; }
    public PlacementProbe(PlacementPresence presence, IPlacementHandle handle) { Presence = presence; Handle = handle; }
}

public interface IPlacementJournal
{
    void Save(PlacementJournalRecord record);
}

/// <summary>One cell of a journaled placement request.</summary>
public sealed class PlacementCellRecord
{
    /// <summary>
    /// Empty-string defaults let a freshly created cell pass the null checks in Validate.
    /// </summary>
    public string RequestId { get; set; } = "";
    public string RecoveryData { get; set; } = "";
    public List<ResourceCost> Costs { get; set; } = new();
    public bool Created { get; set; }
    public string NativeId { get; set; } = "";
    public bool Settled { get; set; }
    public bool Retired { get; set; }
}

/// <summary>The journaled intent and progress of one shared placement request.</summary>
public sealed class PlacementJournalRecord
{
    public string ProviderId { get; set; } = "";
    public string ActorId { get; set; } = "";
    public long WorldId { get; set; }
    public string SessionId { get; set; } = "";
    public string RequestId { get; set; } = "";
    public List<ResourceCost> Costs { get; set; } = new();
    public List<PlacementCellRecord> Cells { get; set; } = new();
    public PlacementDecisionState Decision { get; set; }
    public PlacementResultKind AbortKind { get; set; }
    public AsyncReservationState Payment { get; set; }
    public bool Cancelled { get; set; }
    public bool Completed { get; set; }

    /// <summary>The request's identity: actor, world, session and request id.</summary>
    [JsonIgnore]
    public string Key => ActorId + "|" + WorldId.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + SessionId + "|" + RequestId;

    /// <summary>
    /// Built anew on each access and kept out of JSON because it derives from the stored fields.
    /// </summary>
    [JsonIgnore]
    public AsyncResourceContext Context => new(ActorId, WorldId, SessionId, RequestId);

    /// <summary>
    /// Zero amounts pass here, unlike catalog costs, which must be positive.
    /// </summary>
    static bool Valid(IEnumerable<ResourceCost> costs) => costs != null && costs.All(c => c != null && !string.IsNullOrEmpty(c.ItemId) && c.Amount >= 0);

    /// <summary>Throws when the record cannot describe a replayable request.</summary>
    public void Validate()
    {
        // SessionId may be empty but not null, and so may a cell's RecoveryData and NativeId. A
        // record needs at least one cell, and costs may be zero but not negative.
        if (string.IsNullOrEmpty(ProviderId) || string.IsNullOrEmpty(ActorId) || string.IsNullOrEmpty(RequestId) || SessionId == null
            || !Valid(Costs) || Cells == null || Cells.Count == 0
            || Cells.Any(c => c == null || string.IsNullOrEmpty(c.RequestId) || c.RecoveryData == null || c.NativeId == null || !Valid(c.Costs)))
            throw new InvalidDataException("Invalid placement record.");
    }
}
