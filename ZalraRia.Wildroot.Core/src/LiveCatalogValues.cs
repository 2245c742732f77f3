/*
 * Tracks values written into live objects so that they can be put back later, but only where
 * nothing else has changed them since. Apply records, for each target and member, the value to
 * restore and the snapshot last applied, and returns whether the caller may write the effective
 * value. Restore writes the originals back through the caller's callbacks and then forgets all
 * records. Targets are held weakly.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace ZalraRia.Wildroot;

public sealed class LiveCatalogValues
{
    private static object? Identity(object? value) => value;
    private ConditionalWeakTable<object, Dictionary<string, Value>> values = new();
    private readonly List<WeakReference<object>> targets = new();

    public bool Apply(object target, string member, object? current, object? original,
        object? effective, Func<object?, object?>? snapshot = null)
    {
        snapshot ??= Identity;
        var appliedCurrent = snapshot(current);
        if (!values.TryGetValue(target, out var members))
        {
            members = new Dictionary<string, Value>(StringComparer.Ordinal);
            values.Add(target, members);
            targets.Add(new WeakReference<object>(target));
        }
        if (!members.TryGetValue(member, out var v))
        {
            // If the member already holds the effective value, for example from an earlier apply,
            // the supplied original becomes the restore value; otherwise the current value does.
            bool initialIsOurs = Equals(appliedCurrent, snapshot(effective));
            // Ownership is taken only when the member holds the original or the effective value;
            // any other value means something else set it.
            bool canonicalEffective = Equals(appliedCurrent, snapshot(original)) || initialIsOurs;
            members[member] = v = new Value
            {
                Original = initialIsOurs ? original : current,
                Applied = appliedCurrent,
                Owned = canonicalEffective,
                Snapshot = snapshot,
            };
        }
        if (!v.Owned) return false;
        // A member changed since the last Apply is given up for good, so later calls return false
        // for it.
        if (!Equals(appliedCurrent, v.Applied)) { v.Owned = false; return false; }
        // The next Apply or Restore compares against this effective snapshot.
        v.Applied = snapshot(effective);
        return true;
    }

    public void Restore(Func<object, bool> alive, Func<object, string, object?> read,
        Action<object, string, object?> write)
    {
        foreach (var wr in targets)
        {
            if (!wr.TryGetTarget(out var target) || !alive(target)) continue;
            if (!values.TryGetValue(target, out var members)) continue;
            foreach (var kv in members)
            {
                var v = kv.Value;
                // A value is written back only if the member still equals what was last applied; a
                // member changed by anything else is left alone.
                if (v.Owned && Equals(v.Snapshot(read(target, kv.Key)), v.Applied)) write(target, kv.Key, v.Original);
            }
        }
        targets.Clear();
        // Replacing the table drops every record, so the next Apply starts fresh for each target.
        values = new ConditionalWeakTable<object, Dictionary<string, Value>>();
    }

    private sealed class Value
    {
        public object? Original;
        public object? Applied;
        public bool Owned;
        public Func<object?, object?> Snapshot = Identity;
    }
}
