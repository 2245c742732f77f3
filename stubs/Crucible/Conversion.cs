// Stand-in: working replacement for Crucible's settings conversion (the maker's framework, not available here).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZalraRia.Cyribex.Crucible;

/// <summary>A mod whose settings can be converted, by plug-in id.</summary>
public sealed class SourceMod
{
    public string Guid { get; }
    public string Name { get; }
    public SourceMod(string guid, string name) { Guid = guid; Name = name; }
}

public enum ImportStatus { Imported, NothingFound, Blocked, Refused }

/// <summary>Where converted settings are written.</summary>
public interface IConversionTarget
{
    int SchemaVersion { get; }
    void Backup();
    void WriteAtomic(IReadOnlyDictionary<string, object> values);
}

/// <summary>A target that checks values before anything is written.</summary>
public interface IValidatedConversionTarget : IConversionTarget
{
    void Validate(IReadOnlyDictionary<string, object> values);
}

/// <summary>One source setting ("Mod.Section.Key") and the target setting it becomes.
/// Type is Boolean, Int32, Single, KeyboardShortcut, KeyCode, Color, String or an enum
/// name whose choices are listed in Constraints ("A, B").</summary>
public sealed class ConversionRule
{
    public string Source { get; }
    public string Target { get; }
    public string Type { get; }
    public string Default { get; }
    public string Constraints { get; }
    public bool MetadataOnly { get; }
    public ConversionRule(string source, string target, string type, string @default, string constraints, bool metadataOnly)
    { Source = source; Target = target; Type = type; Default = @default; Constraints = constraints; MetadataOnly = metadataOnly; }
}

public sealed class ConversionMapping
{
    public int Schema { get; }
    public string SourceMod { get; }
    /// <summary>The target's configuration schema the rules are written for; 0 for any.</summary>
    public int TargetSchema { get; }
    public IReadOnlyList<ConversionRule> Rules { get; }

    public ConversionMapping(int schema, string sourceMod, int targetSchema, IReadOnlyList<ConversionRule> rules)
    { Schema = schema; SourceMod = sourceMod ?? ""; TargetSchema = targetSchema; Rules = rules; }

    /// <summary>Reads <c>{"schema":1,"sourceMod":..,"targetSchema":..,"rules":[{source,target,type,default,constraints,metadataOnly}]}</c>.</summary>
    public static ConversionMapping Parse(string json)
    {
        JObject root;
        try { root = JObject.Parse(json ?? ""); }
        catch (JsonException error) { throw new FormatException("Invalid conversion mapping: " + error.Message); }
        if (root.Value<int?>("schema") != 1) throw new NotSupportedException("Unsupported conversion mapping schema.");
        if (root["rules"] is not JArray array) throw new FormatException("Conversion mapping has no rules.");
        var rules = new List<ConversionRule>();
        foreach (var token in array)
        {
            if (token is not JObject rule) throw new FormatException("Conversion rule must be an object.");
            string source = rule.Value<string>("source"), target = rule.Value<string>("target"), type = rule.Value<string>("type");
            if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(target) || string.IsNullOrEmpty(type))
                throw new FormatException("Conversion rule needs source, target and type.");
            if (rules.Any(r => r.Source == source)) throw new FormatException("Duplicate conversion source: " + source);
            rules.Add(new ConversionRule(source, target, type, rule.Value<string>("default") ?? "", rule.Value<string>("constraints") ?? "",
                rule.Value<bool?>("metadataOnly") ?? false));
        }
        return new ConversionMapping(1, root.Value<string>("sourceMod"), root.Value<int?>("targetSchema") ?? 0, rules);
    }
}

public sealed class ConversionValue
{
    public string SourceId { get; }
    public string TargetId { get; }
    public object Value { get; }
    public ConversionValue(string sourceId, string targetId, object value) { SourceId = sourceId; TargetId = targetId; Value = value; }
}

/// <summary>Several values for one target. For a shortcut collision, TargetId is the
/// shared shortcut and the choices are the targets bound to it.</summary>
public sealed class ConversionConflict
{
    public string TargetId { get; }
    public IReadOnlyList<ConversionValue> Choices { get; }
    public ConversionConflict(string targetId, IReadOnlyList<ConversionValue> choices) { TargetId = targetId; Choices = choices; }
}

/// <summary>What an import would do, before anything is written.</summary>
public sealed class ConversionPreview
{
    public IReadOnlyList<ConversionValue> Values { get; }
    public IReadOnlyList<ConversionConflict> Conflicts { get; }
    public IReadOnlyList<ConversionConflict> BindingConflicts { get; }
    public IReadOnlyList<string> Errors { get; }
    public IReadOnlyList<string> Unknown { get; }
    public IReadOnlyList<string> Metadata { get; }
    public ConversionPreview(IReadOnlyList<ConversionValue> values, IReadOnlyList<ConversionConflict> conflicts,
        IReadOnlyList<ConversionConflict> bindingConflicts, IReadOnlyList<string> errors, IReadOnlyList<string> unknown, IReadOnlyList<string> metadata)
    { Values = values; Conflicts = conflicts; BindingConflicts = bindingConflicts; Errors = errors; Unknown = unknown; Metadata = metadata; }
}

public sealed class ConversionResult
{
    public int Written { get; }
    public ConversionResult(int written) => Written = written;
}

/// <summary>
///     Converts another mod's settings by a mapping: each source value is parsed as its
///     rule's type, sources that disagree on one target and targets that would share a
///     shortcut are reported, and the resolved values are validated, backed up and written
///     to the target in one step.
/// </summary>
public sealed class ConfigConverter
{
    public const string ShortcutType = "KeyboardShortcut";
    private readonly Dictionary<string, ConversionRule> bySource;
    private readonly Dictionary<string, ConversionRule> byTarget = new(StringComparer.Ordinal);

    public ConversionMapping Mapping { get; }

    public ConfigConverter(ConversionMapping mapping)
    {
        Mapping = mapping ?? throw new ArgumentNullException(nameof(mapping));
        bySource = mapping.Rules.ToDictionary(r => r.Source, StringComparer.Ordinal);
        foreach (var rule in mapping.Rules) byTarget.TryAdd(rule.Target, rule);
    }

    public ConversionPreview Preview(IEnumerable<KeyValuePair<string, string>> settings)
    {
        var converted = new List<ConversionValue>();
        var errors = new List<string>();
        var unknown = new List<string>();
        var metadata = new List<string>();
        foreach (var setting in settings)
        {
            if (setting.Key == null || !bySource.TryGetValue(setting.Key, out var rule)) { unknown.Add(setting.Key); continue; }
            if (rule.MetadataOnly) { metadata.Add(setting.Key + " -> " + rule.Target + " (recorded, not written)"); continue; }
            if (Convert(rule, setting.Value, out var value, out var error)) converted.Add(new ConversionValue(setting.Key, rule.Target, value));
            else errors.Add(setting.Key + ": " + error);
        }
        var values = new List<ConversionValue>();
        var conflicts = new List<ConversionConflict>();
        foreach (var target in converted.GroupBy(v => v.TargetId, StringComparer.Ordinal))
        {
            var choices = target.GroupBy(v => v.Value).Select(g => g.First()).ToList();
            if (choices.Count == 1) values.Add(choices[0]);
            else conflicts.Add(new ConversionConflict(target.Key, target.ToList()));
        }
        return new ConversionPreview(values, conflicts, Collisions(values.ToDictionary(v => v.TargetId, v => v.Value)), errors, unknown, metadata);
    }

    /// <summary>Resolves conflicts with <paramref name="choices"/> (target → source) and
    /// shortcut collisions with <paramref name="bindingOverrides"/> (target → shortcut), then
    /// validates, backs up and writes. Throws, writing nothing, while a value failed to
    /// convert, a conflict or collision is unresolved, or the target's schema differs.</summary>
    public ConversionResult Apply(ConversionPreview preview, IConversionTarget target, IReadOnlyDictionary<string, string> choices,
        IReadOnlyDictionary<string, string> bindingOverrides)
    {
        if (preview.Errors.Count > 0) throw new FormatException(preview.Errors.Count + " setting(s) could not be converted.");
        if (Mapping.TargetSchema != 0 && target.SchemaVersion != Mapping.TargetSchema)
            throw new NotSupportedException("The target configuration schema " + target.SchemaVersion + " is not the mapping's " + Mapping.TargetSchema + ".");
        var values = preview.Values.ToDictionary(v => v.TargetId, v => v.Value, StringComparer.Ordinal);
        foreach (var conflict in preview.Conflicts)
        {
            if (choices == null || !choices.TryGetValue(conflict.TargetId, out var source))
                throw new InvalidOperationException("Choose the source of " + conflict.TargetId + " with Import.ConflictChoices.");
            values[conflict.TargetId] = (conflict.Choices.FirstOrDefault(c => c.SourceId == source)
                ?? throw new ArgumentException(source + " is not a source of " + conflict.TargetId + ".")).Value;
        }
        foreach (var binding in bindingOverrides ?? new Dictionary<string, string>())
        {
            if (!byTarget.TryGetValue(binding.Key, out var rule) || rule.Type != ShortcutType)
                throw new ArgumentException(binding.Key + " is not an imported shortcut.");
            values[binding.Key] = binding.Value.Trim();
        }
        var collisions = Collisions(values);
        if (collisions.Count > 0)
            throw new InvalidOperationException("Shortcut " + collisions[0].TargetId + " is bound to " + string.Join(" and ", collisions[0].Choices.Select(c => c.TargetId))
                + "; set another key with Import.BindingOverrides.");
        if (values.Count == 0) return new ConversionResult(0);
        (target as IValidatedConversionTarget)?.Validate(values);
        target.Backup();
        target.WriteAtomic(values);
        return new ConversionResult(values.Count);
    }

    private List<ConversionConflict> Collisions(IReadOnlyDictionary<string, object> values)
        => values.Where(v => byTarget.TryGetValue(v.Key, out var rule) && rule.Type == ShortcutType && v.Value is string key && key.Length > 0 && key != "None")
            .GroupBy(v => ((string)v.Value).Replace(" ", ""), StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1)
            .Select(g => new ConversionConflict((string)g.First().Value, g.Select(v => new ConversionValue("", v.Key, v.Value)).ToList())).ToList();

    private static bool Convert(ConversionRule rule, string raw, out object value, out string error)
    {
        raw = (raw ?? "").Trim();
        value = null;
        error = "";
        switch (rule.Type)
        {
            case "Boolean":
                if (bool.TryParse(raw, out var flag)) value = flag;
                break;
            case "Int32":
                if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)) value = number;
                break;
            case "Single":
                if (float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var real) && float.IsFinite(real)) value = real;
                break;
            case "String":
            case ShortcutType:
                value = raw;
                break;
            case "KeyCode":
                if (raw.Length > 0 && raw.All(char.IsLetterOrDigit)) value = raw;
                break;
            case "Color":
                var hex = raw.TrimStart('#');
                if (hex.Length is 6 or 8 && hex.All(Uri.IsHexDigit)) value = hex.ToUpperInvariant();
                break;
            default:
                value = rule.Constraints.Split(',').Select(c => c.Trim()).FirstOrDefault(c => c.Length > 0 && string.Equals(c, raw, StringComparison.OrdinalIgnoreCase));
                break;
        }
        if (value == null) error = "'" + raw + "' is not a valid " + rule.Type + ".";
        return value != null;
    }
}
