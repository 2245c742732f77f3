// Stand-in: working replacement for Crucible's menu entries (the maker's framework, not available here).
using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Cyribex.Crucible.UI;

namespace ZalraRia.Cyribex.Crucible;

/// <summary>One entry of Crucible's menu: a label and a toggle, shown while its condition holds.</summary>
public sealed class CyribexMenuEntry
{
    internal CyribexMenuEntry(string id, Func<string> label, Action toggle, Func<bool> visible, int order)
    { Id = id; this.label = label; this.toggle = toggle; this.visible = visible; Order = order; }
    private readonly Func<string> label;
    private readonly Action toggle;
    private readonly Func<bool> visible;
    public string Id { get; }
    public int Order { get; }
    public string Label => label();
    public bool Visible => visible();
    internal void Toggle() => toggle();
}

/// <summary>Crucible's menu: add-ons register entries; the host lists the visible ones and toggles them.</summary>
public static class CyribexMenu
{
    private static readonly Dictionary<string, CyribexMenuEntry> entries = new(StringComparer.Ordinal);

    public static IDisposable Register(string id, Func<string> label, Action toggle, Func<bool> visible, int order)
    {
        var entry = new CyribexMenuEntry(id, label, toggle, visible, order);
        entries[id] = entry;
        return new HostRelease(() => { if (entries.TryGetValue(id, out var current) && current == entry) entries.Remove(id); });
    }

    /// <summary>The entries shown now, in their order.</summary>
    public static IReadOnlyList<CyribexMenuEntry> Entries
        => entries.Values.Where(e => e.Visible).OrderBy(e => e.Order).ThenBy(e => e.Id, StringComparer.Ordinal).ToList();

    /// <summary>Activates a shown entry; false when no such entry is shown.</summary>
    public static bool Toggle(string id)
    {
        if (!entries.TryGetValue(id, out var entry) || !entry.Visible) return false;
        entry.Toggle();
        return true;
    }
}

/// <summary>Crucible UI's settings menu, which lists an add-on's setting rows.</summary>
public static class CyribexMenuSettings
{
    /// <summary>True when the settings menu is up and holds rows of the add-on's own visible settings.</summary>
    public static bool Available(string addOnId) => CrucibleUiPlugin.Active && CyribexConfig.HasVisibleEntries(addOnId);
}

internal sealed class HostRelease(Action release) : IDisposable
{
    private Action release = release;
    public void Dispose() { release?.Invoke(); release = null; }
}
