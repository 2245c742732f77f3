// Stand-in: working replacement for Crucible's configuration binding, amendment and schema upgrades (the maker's framework, not available here).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;

namespace ZalraRia.Cyribex.Crucible;

/// <summary>
/// Binds an add-on's settings with their scope (Local, Server, Cheat), and changes them only as far as this
/// machine's role allows: Local always; Server on the authority (offline, host), never on a client; Cheat as the
/// cheat gate allows. The add-on is the config file's owner (its file is named after its id).
/// </summary>
public static class CyribexConfig
{
    private const string SchemaSection = "Crucible", SchemaKey = "ConfigSchema";
    internal sealed record Tracked(string ProductId, ConfigScope Scope, bool Hidden, MischiefCategory? Category);
    private static readonly Dictionary<ConfigEntryBase, Tracked> tracked = new();

    public static ConfigEntry<T> Bind<T>(ConfigFile file, string section, string key, T value, ConfigDescription description, ConfigScope scope)
        => Track(file.Bind(section, key, value, description), new Tracked(Owner(file), scope, false, null));

    /// <summary>A setting kept out of the settings menu.</summary>
    public static ConfigEntry<T> BindHidden<T>(ConfigFile file, string section, string key, T value, string description, ConfigScope scope, AcceptableValueBase acceptable = null)
        => Track(file.Bind(section, key, value, new ConfigDescription(description, acceptable)), new Tracked(Owner(file), scope, true, null));

    /// <summary>A cheat switch of the given category; whether it may be set and used follows the cheat gate.</summary>
    public static ConfigEntry<bool> BindCheat(ConfigFile file, string section, string key, bool value, string description, MischiefCategory category)
        => Track(file.Bind(section, key, value, new ConfigDescription(description)), new Tracked(Owner(file), ConfigScope.Cheat, false, category));

    /// <summary>Reads the schema number stored in the file (a new file is current), runs the upgrade steps up to
    /// <paramref name="version"/> and stores the new number.</summary>
    public static void EnsureSchema(ConfigFile file, int version, IEnumerable<SchemaStep> steps)
    {
        bool fresh = !File.Exists(file.ConfigFilePath);
        var stored = file.Bind(SchemaSection, SchemaKey, fresh ? version : 0,
            new ConfigDescription("Managed by Crucible: the layout version of this file. Do not edit."));
        int upgraded = SchemaStep.Upgrade(stored.Value, version, steps);
        if (stored.Value == upgraded) return;
        stored.Value = upgraded;
        file.Save();
    }

    internal static int StoredSchema(ConfigFile file)
        => file.Keys.FirstOrDefault(k => k.Section == SchemaSection && k.Key == SchemaKey) is { } key && file[key].BoxedValue is int stored ? stored : 0;

    /// <summary>Sets one value when this machine may change it; <paramref name="persist"/> saves it to the file.</summary>
    public static AmendResult Amend<T>(ConfigEntry<T> entry, string productId, ConfigScope scope, T value, string source, bool persist)
    {
        var decision = Decide(entry, productId, scope);
        if (!decision.Allowed || decision.RequiresServerAmendment)
            return new AmendResult(false, decision.RequiresServerAmendment && decision.Allowed ? "RequiresServerAmendment" : decision.Reason);
        var file = entry.ConfigFile;
        bool saves = file.SaveOnConfigSet;
        file.SaveOnConfigSet = false;
        try { entry.Value = value; }
        finally { file.SaveOnConfigSet = saves; }
        if (persist) file.Save();
        return new AmendResult(true);
    }

    /// <summary>Runs <paramref name="write"/> when this machine may change every one of the entries; else refuses without writing.</summary>
    public static AmendResult AmendBatch(string productId, IEnumerable<ConfigEntryBase> entries, Action write, string source)
    {
        foreach (var entry in entries)
        {
            var decision = Decide(entry, productId, ConfigScope.Local);
            if (!decision.Allowed || decision.RequiresServerAmendment)
                return new AmendResult(false, entry.Definition.Section + "." + entry.Definition.Key + ": " + (decision.Allowed ? "RequiresServerAmendment" : decision.Reason));
        }
        write();
        return new AmendResult(true);
    }

    /// <summary>Saves this machine's own value of the entry to its file.</summary>
    public static void PersistOwnValue(ConfigEntryBase entry) => entry.ConfigFile.Save();

    public static bool TryGetMetadata(ConfigEntryBase entry, out ConfigEntryMetadata metadata)
    {
        metadata = tracked.TryGetValue(entry, out var t) ? new ConfigEntryMetadata(t.ProductId, t.Scope, EditDecision(t), t.Category) : null;
        return metadata != null;
    }

    internal static bool TryGetTracked(ConfigEntryBase entry, out Tracked t) => tracked.TryGetValue(entry, out t);

    internal static bool HasVisibleEntries(string productId) => tracked.Values.Any(t => t.ProductId == productId && !t.Hidden);

    /// <summary>May this machine change a setting now: by its scope and role, and for a cheat by the cheat gate.</summary>
    internal static AuthorityDecision EditDecision(Tracked t)
    {
        var facts = CyribexAuthority.Facts(t.ProductId);
        if (t.Scope != ConfigScope.Cheat || facts.Role != SessionRole.Client) return AuthorityGate.Decide(t.Scope, facts, false);
        var cheat = MischiefGate.Decide(t.Category ?? default, facts, CyribexMischief.Policy, CyribexMischief.LocalPlatformId());
        return new AuthorityDecision(cheat.Allowed, false, cheat.Reason);
    }

    private static AuthorityDecision Decide(ConfigEntryBase entry, string productId, ConfigScope scope)
    {
        if (!tracked.TryGetValue(entry, out var t)) t = new Tracked(productId, scope, false, null);
        return t.ProductId != productId ? new AuthorityDecision(false, false, "NotOwnSetting") : EditDecision(t);
    }

    private static ConfigEntry<T> Track<T>(ConfigEntry<T> entry, Tracked t) { tracked[entry] = t; return entry; }

    private static string Owner(ConfigFile file) => Path.GetFileNameWithoutExtension(file.ConfigFilePath);
}

/// <summary>Keeps settings this machine may not change at their last allowed value: an edit from the file or a
/// settings menu that the role or the cheat gate refuses is undone.</summary>
public static class CyribexBlockedOptions
{
    private static readonly Dictionary<ConfigEntryBase, (CyribexConfig.Tracked Rule, object Last)> options = new();
    private static readonly HashSet<ConfigFile> files = new();
    private static bool reverting;

    public static void Track(string productId, ConfigEntryBase entry, ConfigScope scope, bool revert)
    {
        if (!revert) return;
        var rule = CyribexConfig.TryGetTracked(entry, out var t) ? t with { ProductId = productId, Scope = scope } : new CyribexConfig.Tracked(productId, scope, false, null);
        options[entry] = (rule, entry.BoxedValue);
        if (files.Add(entry.ConfigFile)) entry.ConfigFile.SettingChanged += OnSettingChanged;
    }

    private static void OnSettingChanged(object sender, SettingChangedEventArgs e)
    {
        var entry = e.ChangedSetting;
        if (reverting || !options.TryGetValue(entry, out var option)) return;
        var decision = CyribexConfig.EditDecision(option.Rule);
        if (decision.Allowed && !decision.RequiresServerAmendment) { options[entry] = (option.Rule, entry.BoxedValue); return; }
        reverting = true;
        try { entry.BoxedValue = option.Last; }
        finally { reverting = false; }
    }
}
