/*
 * Tracks one placement batch. Pending starts at the requested count, and each Complete call
 * appends a result and lowers it by one. Cancel only sets a flag.
 */
using System.Collections.Generic;

namespace ZalraRia.Wildroot.Runtime;

public sealed class PlacementBatchHandle
{
    public string Id { get; }
    public int Pending { get; internal set; }
    public IReadOnlyList<PlacementResult> Results => results.AsReadOnly();
    private readonly List<PlacementResult> results = new List<PlacementResult>();
    internal bool Cancelled;
    internal int BackgroundPending;
    internal readonly PlacementTransaction Transactions = new PlacementTransaction();

    internal PlacementBatchHandle(string id, int count) { Id = id; Pending = count; }
    internal void Complete(PlacementResult result) { results.Add(result); Pending--; }
    public void Cancel() => Cancelled = true;
}
