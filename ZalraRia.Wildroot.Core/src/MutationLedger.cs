using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace ZalraRia.Wildroot;

/// <summary>Names one member overwritten on a handle, with its original
/// value, for later restoration.</summary>
public sealed class RecordedValue
{
    public object Handle { get; }
    public string Member { get; }
    public object Original { get; }
    internal RecordedValue(object handle, string member, object original)
    { Handle = handle; Member = member; Original = original; }
}

/// <summary>Records how to undo each forced mutation of an object the mod does
/// not own. Capture the original first; only the first capture per handle
/// and member wins, so replanting cannot lose what was taken.</summary>
public sealed class MutationLedger
{
    private sealed class Key : IEquatable<Key>
    {
        private readonly object handle;
        private readonly string member;
        public Key(object handle, string member) { this.handle = handle; this.member = member; }
        public bool Equals(Key other) =>
            other != null && ReferenceEquals(handle, other.handle) &&
            string.Equals(member, other.member, StringComparison.Ordinal);
        public override bool Equals(object obj) => Equals(obj as Key);
        /// <summary>
        /// Hashes by reference identity, so a handle type that overrides Equals or GetHashCode
        /// cannot merge two distinct objects into one record.
        /// </summary>
        public override int GetHashCode() =>
            RuntimeHelpers.GetHashCode(handle) * 31 + StringComparer.Ordinal.GetHashCode(member);
    }

    private readonly Dictionary<Key, RecordedValue> index = new();
    private readonly List<RecordedValue> order = new();

    public int Count => order.Count;

    /// <summary>True when this call recorded the original, false when the
    /// same handle and member were already captured.</summary>
    public bool Capture(object handle, string member, object original)
    {
        if (handle == null) throw new ArgumentNullException(nameof(handle));
        if (string.IsNullOrEmpty(member)) throw new ArgumentException("Expected a member name.", nameof(member));
        var key = new Key(handle, member);
        // A later capture would see the already-forced value, so the first original is kept and
        // the call reports false.
        if (index.ContainsKey(key)) return false;
        var record = new RecordedValue(handle, member, original);
        index.Add(key, record);
        order.Add(record);
        return true;
    }

    /// <summary>
    /// Null arguments yield null here instead of throwing as Capture does.
    /// </summary>
    public RecordedValue Original(object handle, string member) =>
        handle != null && member != null && index.TryGetValue(new Key(handle, member), out var record)
            ? record
            : null;

    /// <summary>Yields recorded values newest first for reverse restoration,
    /// emptying the ledger so a second restore is a no-op.</summary>
    public IReadOnlyList<RecordedValue> Restore()
    {
        // Copied before clearing so the returned list survives the reset. Newest first undoes
        // later mutations before earlier ones.
        var reversed = order.AsEnumerable().Reverse().ToList();
        order.Clear();
        index.Clear();
        return reversed.AsReadOnly();
    }
}

/// <summary>Restores a cultivator's plant list once the catalog's managed
/// entries are withdrawn: every current entry stays in its original order
/// unless only the catalog added it, duplicates are dropped, and stock
/// entries missing from the list are appended.</summary>
public static class CultivatorMembership
{
    public static IReadOnlyList<string> Restore(
        IEnumerable<string> current, IEnumerable<string> native, IEnumerable<string> @managed)
    {
        var stock = new HashSet<string>(native ?? throw new ArgumentNullException(nameof(native)), StringComparer.Ordinal);
        var ours = new HashSet<string>(@managed ?? throw new ArgumentNullException(nameof(@managed)), StringComparer.Ordinal);
        var result = new List<string>();
        foreach (var value in current ?? throw new ArgumentNullException(nameof(current)))
            if ((!ours.Contains(value) || stock.Contains(value)) && !result.Contains(value)) result.Add(value);
        // Stock entries missing from current follow the surviving current entries, in native
        // order.
        foreach (var value in native)
            if (!result.Contains(value)) result.Add(value);
        return result.AsReadOnly();
    }
}
