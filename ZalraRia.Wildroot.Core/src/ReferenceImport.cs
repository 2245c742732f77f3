/*
 * Imports settings from reference plant mods into Wildroot's settings, with the plugin supplying
 * the inputs and the target. Run refuses on clients and splits the settings into superseded,
 * kept-unbound and convertible groups using the converter's mapping rules. It previews the
 * conversion and writes a report line for each value, conflict, collision, error, unknown and
 * metadata entry. It then parses the conflict choices and binding overrides and applies the
 * preview to the target. ImportOutcome carries the status, the count written and the report lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Wildroot;

/// <summary>A known Crucible source mod for a reference plant mod.</summary>
public sealed class ReferenceMod
{
    public SourceMod Mod { get; }
    /// <summary>BepInEx config file name, expanded from BepInEx/config.</summary>
    public string ConfigFile { get; }
    public string Prefix { get; }

    public ReferenceMod(string guid, string name, string configFile, string prefix)
    {
        // The GUID and name make up the Crucible source identity; the config file and prefix are
        // stored as given.
        Mod = new SourceMod(guid, name);
        ConfigFile = configFile;
        Prefix = prefix;
    }
}

public sealed class ImportOutcome
{
    public ImportStatus Status { get; }
    public int Written { get; }
    public IReadOnlyList<string> Report { get; }
    internal ImportOutcome(ImportStatus status, int written, List<string> report)
    {
        Status = status;
        Written = written;
        // AsReadOnly wraps the given list and does not copy it.
        Report = report.AsReadOnly();
    }
}

/// <summary>Shared, plugin-host-free import logic. The plugin supplies settings, role,
/// target and console interaction; this type owns conversion, skipping superseded settings,
/// report formatting, payload application and the importer's wording of each target state.</summary>
public static class ReferenceImport
{
    /// <summary>The reference plant mods whose settings can be imported, with their
    /// dependency GUIDs and config file names.</summary>
    public static IReadOnlyList<ReferenceMod> Sources { get; } = new[]
    {
        new ReferenceMod("advize.PlantEasily", "PlantEasily", "advize.PlantEasily.cfg", "PlantEasily"),
        new ReferenceMod("advize.PlantEverything", "PlantEverything", "advize.PlantEverything.cfg", "PlantEverything"),
    };

    /// <summary>
    /// Keeps the parsed schema and rules, falls back to a combined source name when none is given,
    /// and always targets the current Wildroot schema version.
    /// </summary>
    public static ConfigConverter Converter(string mappingJson)
    {
        var incoming = ConversionMapping.Parse(mappingJson);
        return new ConfigConverter(new ConversionMapping(incoming.Schema,
            string.IsNullOrEmpty(incoming.SourceMod) ? "PlantEasily+PlantEverything" : incoming.SourceMod,
            WildrootSettings.SchemaVersion, incoming.Rules));
    }

    /// <summary>
    /// Every role except Client may import.
    /// </summary>
    public static bool Allowed(SessionRole role) => role != SessionRole.Client;

    /// <summary>
    /// For example, "a=1; b = 2;;" gives {a:1, b:2}, while "a=", "=1", "a" or a repeated key gives
    /// null; null or empty text gives an empty dictionary, and keys are case-sensitive.
    /// </summary>
    public static IReadOnlyDictionary<string, string>? ParsePairs(string text)
    {
        var pairs = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var part in (text ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var pair = part.Trim();
            if (pair.Length == 0) continue;
            int i = pair.IndexOf('=');
            if (i <= 0 || i == pair.Length - 1) return null;
            string key = pair.Substring(0, i).Trim(), value = pair.Substring(i + 1).Trim();
            if (key.Length == 0 || value.Length == 0 || pairs.ContainsKey(key)) return null;
            pairs.Add(key, value);
        }
        return pairs;
    }

    public static ImportOutcome Run(SessionRole role, ConfigConverter converter,
        IEnumerable<KeyValuePair<string, string>> settings, IConversionTarget target,
        string? choices, string? bindingOverrides)
    {
        // Missing inputs throw, but role refusal and parse problems come back as outcomes.
        if (converter is null) throw new ArgumentNullException(nameof(converter));
        if (settings is null) throw new ArgumentNullException(nameof(settings));
        if (target is null) throw new ArgumentNullException(nameof(target));

        var report = new List<string>();

        // The server owns every world value here, so an import on a client would not hold.
        if (!Allowed(role))
        {
            report.Add("refused: connected to a server; the server owns Wildroot's world settings. Import in single player or on the server.");
            return new ImportOutcome(ImportStatus.Refused, 0, report);
        }

        // Split off settings this mod supersedes outright; converting them would report a
        // misleading conversion.
        var found = settings.ToList();
        // Rules are matched by exact source key; a duplicate rule source makes ToDictionary throw
        // before anything is reported.
        var rules = converter.Mapping.Rules.ToDictionary(r => r.Source, StringComparer.Ordinal);
        var toConvert = new List<KeyValuePair<string, string>>();
        var superseded = new List<string>();
        var unboundDefaults = new List<string>();
        foreach (var setting in found)
        {
            // The superseded test comes before the unbound test, so a target listed in both is
            // reported as superseded; unmapped keys and metadata-only rules go on to the preview.
            if (setting.Key is not null && rules.TryGetValue(setting.Key, out var rule)
                && !rule.MetadataOnly && WildrootSettings.Superseded.TryGetValue(rule.Target, out var absorbedBy))
                superseded.Add("superseded " + setting.Key + " -> " + rule.Target + ": " + absorbedBy);
            else if (setting.Key is not null && rules.TryGetValue(setting.Key, out var unboundRule)
                && !unboundRule.MetadataOnly && WildrootSettings.UnboundByDefault.Contains(unboundRule.Target))
                unboundDefaults.Add("kept unbound " + setting.Key + " -> " + unboundRule.Target
                    + ": opens from the MeadWorks menu; bind it in Wildroot's settings if wanted.");
            else toConvert.Add(setting);
        }

        // found includes superseded and unbound settings, so input made only of those still
        // reaches the preview and is listed in the report before the later nothing-to-import exit.
        if (found.Count == 0)
        {
            report.Add("nothing found: no PlantEasily or PlantEverything settings to import.");
            return new ImportOutcome(ImportStatus.NothingFound, 0, report);
        }

        var preview = converter.Preview(toConvert);
        // The summary line comes first, and the detail lines follow in the same order as its
        // counts.
        report.Add("Wildroot import: " + preview.Values.Count + " values, " + preview.Conflicts.Count
            + " conflicts, " + preview.BindingConflicts.Count + " shortcut collisions, " + preview.Errors.Count
            + " errors, " + preview.Unknown.Count + " unknown, " + preview.Metadata.Count
            + " metadata, " + superseded.Count + " superseded, " + unboundDefaults.Count + " kept unbound.");
        foreach (var value in preview.Values)
            report.Add("value " + value.SourceId + " -> " + value.TargetId + " = "
                + Convert.ToString(value.Value, System.Globalization.CultureInfo.InvariantCulture));
        foreach (var conflict in preview.Conflicts)
            report.Add("conflict " + conflict.TargetId + ": " + string.Join(" | ",
                    conflict.Choices.Select(c => c.SourceId + "=" + Convert.ToString(c.Value, System.Globalization.CultureInfo.InvariantCulture)))
                + " (choose with Import.ConflictChoices: " + conflict.TargetId + "=<source>)");
        foreach (var conflict in preview.BindingConflicts)
            report.Add("collision " + conflict.TargetId + ": " + string.Join(", ",
                    conflict.Choices.Select(c => c.TargetId))
                + " (set another key with Import.BindingOverrides: <target>=<key>)");
        foreach (var e in preview.Errors) report.Add("error " + e);
        foreach (var u in preview.Unknown) report.Add("unknown " + u + ": skipped (newer reference version?)");
        foreach (var m in preview.Metadata) report.Add("metadata " + m);
        report.AddRange(superseded);
        report.AddRange(unboundDefaults);

        // Both texts are parsed after the report is built, so a blocked outcome still carries the
        // full preview.
        var choiceSplit = ParsePairs(choices);
        var bindingSplit = ParsePairs(bindingOverrides);
        if (choiceSplit is null || bindingSplit is null)
        {
            report.Add("blocked: Import.ConflictChoices and Import.BindingOverrides take Target=Value pairs separated by semicolons.");
            return new ImportOutcome(ImportStatus.Blocked, 0, report);
        }
        // Conflicts or errors alone still go on to Apply, which may throw and turn the run into a
        // Blocked outcome.
        if (preview.Values.Count == 0 && preview.Conflicts.Count == 0 && preview.Errors.Count == 0)
        {
            report.Add("nothing to import: no reference value maps to a Wildroot setting.");
            return new ImportOutcome(ImportStatus.NothingFound, 0, report);
        }
        try
        {
            var result = converter.Apply(preview, target, choiceSplit,
                bindingSplit.Count == 0 ? null : bindingSplit);
            report.Add("applied " + result.Written + " values; the previous Wildroot config was backed up first.");
            // Zero written values count as NothingFound even though the applied line is still
            // reported.
            return new ImportOutcome(result.Written == 0 ? ImportStatus.NothingFound : ImportStatus.Imported,
                result.Written, report);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or InvalidOperationException or FormatException)
        {
            report.Add("blocked: " + ex.Message + " Nothing was written.");
            return new ImportOutcome(ImportStatus.Blocked, 0, report);
        }
    }
}
