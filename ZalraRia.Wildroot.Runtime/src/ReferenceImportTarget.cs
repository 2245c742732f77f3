/*
 * Wraps Crucible's conversion target for the Wildroot config so that an import is checked against
 * a snapshot taken at construction. The snapshot holds SHA-256 hashes of the source files and of
 * the config file plus all current entry values, the session generation and the role. Admission
 * repeats these checks in Validate, Backup and WriteAtomic, and again inside the AmendBatch
 * callback. Backup must come before WriteAtomic. Once the inner target has written, written is set
 * and every later Admission fails, so the import is applied at most once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BepInEx.Configuration;
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Wildroot.Runtime;

/// Applies a Wildroot settings import through Crucible's validated conversion
/// target, inside an authority batch. The import is refused once the source
/// files, the configuration, the role or the session differ from the moment
/// it was requested, and it can be applied only once.
internal sealed class ReferenceImportTarget : IValidatedConversionTarget {
    private readonly ConfigFile config;
    private readonly IConversionTarget target;
    private readonly string[] sources;
    private readonly string sourceHash;
    private readonly string targetHash;
    private readonly long generation;
    private readonly SessionRole role;
    /// <summary>
    /// Records only that Backup passed; the inner target's backup runs inside the batch, just
    /// before the write.
    /// </summary>
    private bool backupRequested;
    private bool written;

    internal bool SavedLocally => written;

    /// <summary>
    /// Paths are made absolute and deduplicated case-insensitively, keeping the first occurrence's
    /// order, before the snapshot hashes are taken.
    /// </summary>
    internal ReferenceImportTarget(ConfigFile config, IEnumerable<string> sourcePaths) {
        this.config = config ?? throw new ArgumentNullException(nameof(config));
        target = CyribexConversion.Target(config);
        sources = sourcePaths.Select(Path.GetFullPath)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        generation = ZalraRia.Cyribex.Crucible.Plugin.Session.Generation;
        role = WildrootConfig.Role;
        sourceHash = SourceHash();
        targetHash = TargetHash();
    }

    public int SchemaVersion => target.SchemaVersion;

    /// <summary>
    /// An absent file hashes as "missing", so creating or deleting a source changes the snapshot.
    /// Files over 1048576 bytes throw. The result is 64 uppercase hex characters.
    /// </summary>
    private static string Read(string path) {
        if (!File.Exists(path))
            return "missing";
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > 1048576L)
            throw new IOException("Import configuration exceeds 1 MiB.");
        using SHA256 sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
    }

    private static string Hash(byte[] bytes) {
        using SHA256 sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
    }

    private static string Hash(string text) => Hash(Encoding.UTF8.GetBytes(text));

    private string SourceHash() =>
        Hash(string.Join("\n", sources.Select(path => path + "=" + Read(path))));

    /// <summary>
    /// Keys are sorted ordinally by section, then key, so enumeration order does not matter. Mixing
    /// the on-disk file hash with the in-memory values means unsaved edits also invalidate the
    /// import.
    /// </summary>
    private string TargetHash() {
        string editable = string.Join("\n", config.Keys
            .OrderBy(k => k.Section, StringComparer.Ordinal)
            .ThenBy(k => k.Key, StringComparer.Ordinal)
            .Select(k => k.Section + "." + k.Key + "=" +
                TomlTypeConverter.ConvertToString(config[k].BoxedValue, config[k].SettingType)));
        return Hash(Read(config.ConfigFilePath) + "\n" + editable);
    }

    /// <summary>
    /// Ids have the form Section.Key; taking two matches is enough to tell unknown (0) from
    /// ambiguous (2) without scanning further.
    /// </summary>
    private ConfigEntryBase Entry(string id) {
        ConfigDefinition[] matches = config.Keys
            .Where(k => k.Section + "." + k.Key == id).Take(2).ToArray();
        if (matches.Length != 1)
            throw new ArgumentException("Unknown or ambiguous Wildroot import target: " + id);
        return config[matches[0]];
    }

    private void Admission() {
        if (written)
            throw new InvalidOperationException(
                "This Wildroot import has already been applied.");
        if (!ZalraRia.Cyribex.Crucible.Plugin.IsReady || !ReferenceImport.Allowed(WildrootConfig.Role) || role !=
            WildrootConfig.Role || generation != ZalraRia.Cyribex.Crucible.Plugin.Session.Generation ||
            sourceHash != SourceHash() || targetHash != TargetHash())
            throw new InvalidOperationException(
                "Import source, target or session changed; request the import again.");
    }

    /// <summary>
    /// Every key must carry Wildroot metadata whose decision is allowed and needs no server
    /// amendment. The converted value is used only for the range check, and the values are passed
    /// on unchanged. Distinct drops entries listed more than once.
    /// </summary>
    private ConfigEntryBase[] Entries(IReadOnlyDictionary<string, object> values) {
        List<ConfigEntryBase> entries = new();
        foreach (KeyValuePair<string, object> value in values) {
            ConfigEntryBase entry = Entry(value.Key);
            if (!CyribexConfig.TryGetMetadata(entry, out ConfigEntryMetadata metadata) ||
                metadata.ProductId != "com.cyribex.wildroot" || !metadata.Decision.Allowed ||
                metadata.Decision.RequiresServerAmendment)
                throw new InvalidOperationException(
                    "Import on the authority machine while this setting is editable: " + value.Key);
            object converted = entry.SettingType.IsInstanceOfType(value.Value)
                ? value.Value
                : TomlTypeConverter.ConvertToValue(Convert.ToString(
                    value.Value, CultureInfo.InvariantCulture)!, entry.SettingType);
            if (entry.Description.AcceptableValues is { } limits &&
                !limits.IsValid(converted))
                throw new ArgumentException("Invalid Wildroot import target value: " + value.Key);
            entries.Add(entry);
        }
        return entries.Distinct().ToArray();
    }

    /// <summary>
    /// Checks admission first, then the inner target's validation, then the per-entry rules.
    /// </summary>
    public void Validate(IReadOnlyDictionary<string, object> values) {
        Admission();
        ((IValidatedConversionTarget)target).Validate(values);
        Entries(values);
    }

    public void Backup() {
        Admission();
        if (!File.Exists(config.ConfigFilePath))
            throw new IOException("Save Wildroot configuration before importing.");
        backupRequested = true;
    }

    public void WriteAtomic(IReadOnlyDictionary<string, object> values) {
        Validate(values);
        if (!backupRequested)
            throw new InvalidOperationException("Wildroot import requires a backup.");
        ConfigEntryBase[] entries = Entries(values);
        // With nothing to write it returns quietly, and written stays false.
        if (entries.Length == 0)
            return;
        try {
            // Admission and the entry checks run again inside the batch because state may have
            // changed since the outer checks. A batch that is not applied, or a callback that
            // never wrote, counts as refused.
            if (!CyribexConfig.AmendBatch("com.cyribex.wildroot", entries, () => {
                    Admission();
                    Entries(values);
                    target.Backup();
                    target.WriteAtomic(values);
                    written = true;
                }, "Wildroot").Applied ||
                !written)
                throw new InvalidOperationException(
                    "Current authority or synchronization refused the Wildroot import.");
        } catch (Exception error) when (written) {
            throw new IOException(
                "Wildroot settings were saved locally, but synchronization did not complete.",
                error);
        }
    }
}
