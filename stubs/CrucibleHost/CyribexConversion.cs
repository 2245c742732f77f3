// Stand-in: working replacement for Crucible's conversion side over BepInEx config files (the maker's framework, not available here).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;

namespace ZalraRia.Cyribex.Crucible;

/// <summary>Reads other plug-ins' BepInEx config files and writes converted values into a config file.</summary>
public static class CyribexConversion
{
    /// <summary>A conversion target over the entries bound in <paramref name="config"/>.</summary>
    public static IConversionTarget Target(ConfigFile config) => new ConfigFileTarget(config);

    /// <summary>The <c>Key = Value</c> lines of a BepInEx config file as <c>Prefix.Section.Key</c> pairs; none when the file is absent.</summary>
    public static IReadOnlyList<KeyValuePair<string, string>> ReadSourceConfig(string path, string prefix)
    {
        var pairs = new List<KeyValuePair<string, string>>();
        if (!File.Exists(path)) return pairs;
        string section = null;
        foreach (string raw in File.ReadAllLines(path))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
            if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal)) { section = line[1..^1].Trim(); continue; }
            int split = line.IndexOf('=');
            if (split <= 0 || section == null) continue;
            pairs.Add(new(prefix + "." + section + "." + line[..split].Trim(), line[(split + 1)..].Trim()));
        }
        return pairs;
    }
}

/// <summary>Writes "Section.Key" values into the bound entries of one config file, all or none, after a backup.</summary>
internal sealed class ConfigFileTarget(ConfigFile config) : IValidatedConversionTarget
{
    public int SchemaVersion => CyribexConfig.StoredSchema(config);

    public void Validate(IReadOnlyDictionary<string, object> values) => Resolve(values);

    public void Backup()
    {
        if (!File.Exists(config.ConfigFilePath)) config.Save();
        File.Copy(config.ConfigFilePath, config.ConfigFilePath + "." + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".bak", true);
    }

    public void WriteAtomic(IReadOnlyDictionary<string, object> values)
    {
        var resolved = Resolve(values);
        var before = resolved.ToDictionary(p => p.Entry, p => p.Entry.BoxedValue);
        bool saves = config.SaveOnConfigSet;
        config.SaveOnConfigSet = false;
        try
        {
            foreach (var (entry, value) in resolved) entry.BoxedValue = value;
            config.Save();
        }
        catch
        {
            foreach (var pair in before) pair.Key.BoxedValue = pair.Value;
            throw;
        }
        finally { config.SaveOnConfigSet = saves; }
    }

    private List<(ConfigEntryBase Entry, object Value)> Resolve(IReadOnlyDictionary<string, object> values)
    {
        var byId = config.Keys.ToDictionary(k => k.Section + "." + k.Key, k => config[k], StringComparer.Ordinal);
        var resolved = new List<(ConfigEntryBase, object)>();
        foreach (var pair in values)
        {
            if (!byId.TryGetValue(pair.Key, out var entry)) throw new ArgumentException("Unknown conversion target: " + pair.Key);
            object value = entry.SettingType.IsInstanceOfType(pair.Value) ? pair.Value
                : TomlTypeConverter.ConvertToValue(Convert.ToString(pair.Value, CultureInfo.InvariantCulture), entry.SettingType);
            if (entry.Description?.AcceptableValues is { } limits && !limits.IsValid(value))
                throw new ArgumentException("Value out of range for " + pair.Key + ": " + pair.Value);
            resolved.Add((entry, value));
        }
        return resolved;
    }
}
