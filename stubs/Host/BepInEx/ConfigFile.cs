// Stand-in for BepInEx's ConfigFile (BepInEx cannot be had here): binds settings, loads them from the .cfg on creation and Reload,
// writes the file on Save in BepInEx's layout, keeps unbound (orphaned) lines, raises SettingChanged and ConfigReloaded.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;

public partial class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
{
    readonly BepInPlugin owner;
    bool loading;
    protected internal object _ioLock = new();

    public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }
    public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
    {
        ConfigFilePath = Path.GetFullPath(configPath);
        owner = ownerMetadata;
        if (File.Exists(ConfigFilePath)) Reload();
        else if (saveOnInit) Save();
    }

    public string ConfigFilePath { get; }
    public bool SaveOnConfigSet { get; set; } = true;
    protected Dictionary<ConfigDefinition, ConfigEntryBase> Entries { get; } = [];
    protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = [];

    public event EventHandler<SettingChangedEventArgs> SettingChanged;
    public event EventHandler ConfigReloaded;

    public ConfigEntryBase this[ConfigDefinition key] => Entries[key];
    public ConfigEntryBase this[string section, string key] => Entries[new ConfigDefinition(section, key)];
    public ICollection<ConfigDefinition> Keys => Entries.Keys;
    public ICollection<ConfigEntryBase> Values => Entries.Values;
    public int Count => Entries.Count;
    public bool ContainsKey(ConfigDefinition key) => Entries.ContainsKey(key);
    public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => Entries.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public bool TryGetEntry<T>(ConfigDefinition configDefinition, out ConfigEntry<T> entry)
    {
        entry = Entries.TryGetValue(configDefinition, out var e) ? (ConfigEntry<T>)e : null;
        return entry != null;
    }
    public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry) => TryGetEntry(new ConfigDefinition(section, key), out entry);

    public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
    {
        if (!TomlTypeConverter.CanConvert(typeof(T))) throw new ArgumentException($"Type {typeof(T)} is not supported by the config system.");
        lock (_ioLock)
        {
            if (Entries.TryGetValue(configDefinition, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            Entries[configDefinition] = entry;
            if (OrphanedEntries.TryGetValue(configDefinition, out var text))
            {
                entry.SetSerializedValue(text);
                OrphanedEntries.Remove(configDefinition);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }
    }
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

    /// <summary>Reads the file again: bound entries take its values, unknown lines are kept as orphans.</summary>
    public void Reload()
    {
        lock (_ioLock)
        {
            OrphanedEntries.Clear();
            string section = "";
            loading = true;
            try
            {
                foreach (var raw in File.ReadAllLines(ConfigFilePath))
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    var definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    var value = line.Substring(eq + 1).Trim();
                    if (Entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(value);
                    else OrphanedEntries[definition] = value;
                }
            }
            finally { loading = false; }
        }
        // A handler that throws stops the remaining handlers and reaches the caller of Reload.
        // BepInEx calls each handler in turn and logs its exception instead.
        ConfigReloaded?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Writes every bound and orphaned setting, grouped by section.</summary>
    public void Save()
    {
        lock (_ioLock)
        {
            var dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var text = new StringBuilder();
            if (owner != null)
            {
                text.Append("## Settings file was created by plugin ").Append(owner.Name).Append(" v").Append(owner.Version).AppendLine();
                text.Append("## Plugin GUID: ").AppendLine(owner.GUID).AppendLine();
            }
            var all = Entries.Select(e => (e.Key, Entry: e.Value, Text: e.Value.GetSerializedValue()))
                .Concat(OrphanedEntries.Select(o => (o.Key, Entry: (ConfigEntryBase)null, Text: o.Value)));
            foreach (var section in all.GroupBy(e => e.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(section.Key).AppendLine("]").AppendLine();
                foreach (var (key, entry, value) in section.OrderBy(e => e.Key.Key, StringComparer.Ordinal))
                {
                    entry?.WriteDescription(text);
                    text.Append(key.Key).Append(" = ").AppendLine(value).AppendLine();
                }
            }
            File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(true));
        }
    }

    internal void OnSettingChanged(object sender, ConfigEntryBase changedEntryBase)
    {
        // A throwing handler propagates into the Value setter and skips the Save below. BepInEx
        // calls each SettingChanged handler separately and logs its exception.
        SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntryBase));
        if (SaveOnConfigSet && !loading) Save();
    }
}

public sealed partial class SettingChangedEventArgs : EventArgs
{
    public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;
    public ConfigEntryBase ChangedSetting { get; }
}
