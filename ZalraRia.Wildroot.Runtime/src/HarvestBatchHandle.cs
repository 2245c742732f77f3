/*
 * Tracks one harvest batch: a random 32-digit hex id, counters that internal code updates, a list
 * of outcome strings exposed read-only, and the PlacementTransaction used for its replants.
 */
using System;
using System.Collections.Generic;

namespace ZalraRia.Wildroot.Runtime;

public sealed class HarvestBatchHandle
{
    public string Id { get; } = Guid.NewGuid().ToString("N");
    public int Pending { get; internal set; }
    public int Harvested { get; internal set; }
    public int Cancelled { get; internal set; }
    public int Collected { get; internal set; }
    public int Replanted { get; internal set; }
    public IReadOnlyList<string> Records => records.AsReadOnly();
    private readonly List<string> records = new List<string>();
    internal readonly PlacementTransaction ReplantTransactions = new PlacementTransaction();

    internal void Record(string outcome) => records.Add(outcome);
}
