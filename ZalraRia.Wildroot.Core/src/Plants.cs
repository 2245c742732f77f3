// Pure, Unity-free Wildroot planting core: a validated plant catalog with an
// atomic replacement store and plain state values.
using System;
using System.Collections.Generic;
using System.IO;
using ZalraRia.Meadworks.Contracts;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZalraRia.Wildroot;

/// <summary>Immutable description of one plant's timing and its pick and
/// block flags.</summary>
public readonly struct PlantState
{
    public double Started { get; }
    public double Duration { get; }
    public bool Picked { get; }
    public bool Blocked { get; }
    /// <summary>
    /// The constructor stores all four values as given, with no range checks, so a negative
    /// duration or a start after the current time is kept unchanged.
    /// </summary>
    public PlantState(double started, double duration, bool picked, bool blocked)
    { Started = started; Duration = duration; Picked = picked; Blocked = blocked; }
}

/// <summary>Growth, spacing and scale values that override a catalog
/// entry's own.</summary>
public readonly struct GrowthOverride
{
    public double GrowMin { get; }
    public double GrowMax { get; }
    public double Radius { get; }
    public double ScaleMin { get; }
    public double ScaleMax { get; }
    /// <summary>
    /// Unlike CatalogLoader.Load, which rejects growMax below growMin or a non-positive scaleMin,
    /// this constructor accepts any values, so a caller building an override must keep the ranges
    /// itself.
    /// </summary>
    public GrowthOverride(double growMin, double growMax, double radius, double scaleMin, double scaleMax)
    { GrowMin = growMin; GrowMax = growMax; Radius = radius; ScaleMin = scaleMin; ScaleMax = scaleMax; }
}

/// <summary>One catalog entry, immutable. Free plants are an explicit
/// per-entry opt-in, never the implicit result of empty costs.</summary>
public sealed class PlantDefinition
{
    public string Id { get; }
    public string Prefab { get; }
    public string GrownPrefab { get; }
    public PlantKind Kind { get; }
    public IReadOnlyList<ResourceCost> Costs { get; }
    public string HarvestItem { get; }
    public int Yield { get; }
    public double GrowMin { get; }
    public double GrowMax { get; }
    public double RespawnSeconds { get; }
    public double Radius { get; }
    public double ScaleMin { get; }
    public double ScaleMax { get; }
    public bool Enabled { get; }
    public bool Free { get; }

    /// <summary>
    /// Every property set here feeds CatalogDistribution.Line, so a new field also needs a place in
    /// that line, or two installs that differ only in it would share one fingerprint.
    /// </summary>
    public PlantDefinition(string id, string prefab, string grownPrefab, PlantKind kind,
        IReadOnlyList<ResourceCost> costs, string harvestItem, int yield,
        double growMin, double growMax, double respawnSeconds, double radius,
        double scaleMin, double scaleMax, bool enabled, bool free)
    {
        Id = id;
        Prefab = prefab;
        GrownPrefab = grownPrefab;
        Kind = kind;
        // Costs is copied into a fresh read-only list, so later changes to the caller's list do
        // not reach this entry; a null costs argument throws ArgumentNullException from the List
        // constructor.
        Costs = new List<ResourceCost>(costs).AsReadOnly();
        HarvestItem = harvestItem;
        Yield = yield;
        GrowMin = growMin;
        GrowMax = growMax;
        RespawnSeconds = respawnSeconds;
        Radius = radius;
        ScaleMin = scaleMin;
        ScaleMax = scaleMax;
        Enabled = enabled;
        Free = free;
    }
}

/// <summary>An immutable whole catalog.</summary>
public sealed class CatalogSnapshot
{
    public IReadOnlyList<PlantDefinition> Entries { get; }
    /// <summary>
    /// The entry list is copied, so later edits to the caller's list do not alter the snapshot; the
    /// entries themselves are shared, which is harmless because PlantDefinition has only getters.
    /// </summary>
    public CatalogSnapshot(IReadOnlyList<PlantDefinition> entries) =>
        Entries = new List<PlantDefinition>(entries).AsReadOnly();
}

/// <summary>Validation outcome; errors carry only safe context, never full
/// local paths a player might share.</summary>
public sealed class CatalogLoadResult
{
    public CatalogSnapshot Snapshot { get; }
    public IReadOnlyList<string> Errors { get; }
    /// <summary>
    /// Both conditions are needed. Load only attaches a snapshot when it has no errors, but a
    /// result built directly with a snapshot and errors still counts as invalid.
    /// </summary>
    public bool Valid => Snapshot != null && Errors.Count == 0;
    public CatalogLoadResult(CatalogSnapshot snapshot, IReadOnlyList<string> errors)
    {
        Snapshot = snapshot;
        Errors = new List<string>(errors).AsReadOnly();
    }
}

/// <summary>Loads and validates a catalog. Any error yields no snapshot, so
/// a bad file cannot replace the previous one.</summary>
public static class CatalogLoader
{
    /// <summary>
    /// A missing key yields the fallback, but a present non-string token throws, including an
    /// explicit JSON null, so "id": null is an entry error rather than an empty id.
    /// </summary>
    private static string Text(JObject value, string key, string fallback = "")
    {
        JToken token = value[key];
        if (token == null) return fallback;
        if (token.Type != JTokenType.String) throw new ArgumentException("Expected text for " + key);
        return token.Value<string>() ?? fallback;
    }
    /// <summary>
    /// Integer tokens are accepted and widened, so 5 reads as 5.0, while the string "5" is
    /// rejected. NaN and infinities are refused because every comparison with NaN is false, so the
    /// range checks in Load would let it through.
    /// </summary>
    private static double Number(JObject value, string key, double fallback)
    {
        JToken token = value[key];
        if (token == null) return fallback;
        if (token.Type != JTokenType.Float && token.Type != JTokenType.Integer)
            throw new ArgumentException("Expected number for " + key);
        double number = token.Value<double>();
        if (double.IsNaN(number) || double.IsInfinity(number)) throw new ArgumentException("Nonfinite " + key);
        return number;
    }
    /// <summary>
    /// Only Integer tokens pass, so 2.0 is rejected; a value outside the int range can raise
    /// OverflowException, which both catch clauses in Load handle.
    /// </summary>
    private static int Integer(JObject value, string key, int fallback)
    {
        JToken token = value[key];
        if (token == null) return fallback;
        if (token.Type != JTokenType.Integer) throw new ArgumentException("Expected integer for " + key);
        return token.Value<int>();
    }
    /// <summary>
    /// Only real JSON booleans pass; "true" as text or 1 as a number is an error.
    /// </summary>
    private static bool Flag(JObject value, string key, bool fallback)
    {
        JToken token = value[key];
        if (token == null) return fallback;
        if (token.Type != JTokenType.Boolean) throw new ArgumentException("Expected boolean for " + key);
        return token.Value<bool>();
    }

    /// <summary>
    /// Each bad entry adds its own message and the loop continues, so one load reports every faulty
    /// entry. Document-level failures stop the whole parse with a single message.
    /// </summary>
    public static CatalogLoadResult Load(string json, IPrefabCatalog prefabs)
    {
        if (prefabs == null) throw new ArgumentNullException(nameof(prefabs));
        var errors = new List<string>();
        var parsed = new List<PlantDefinition>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        try
        {
            // The limit counts UTF-16 characters, not bytes. A null json becomes an error message
            // instead of an exception.
            if (json == null || json.Length > 1048576) throw new ArgumentException("Catalog size exceeded");
            using var strings = new StringReader(json);
            using var reader = new JsonTextReader(strings)
            {
                MaxDepth = 32,
                FloatParseHandling = FloatParseHandling.Double
            };
            var root = JObject.Load(reader, new JsonLoadSettings
            {
                DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error
            });
            // A second value after the root object, as in {...} {...}, is refused here instead of
            // being silently ignored.
            if (reader.Read()) throw new ArgumentException("Trailing catalog content");
            // A missing schema falls back to -1 and fails; a schema written as 1.0 is a Float
            // token and fails in Integer.
            if (Integer(root, "schema", -1) != 1) throw new ArgumentException("Unsupported catalog schema");
            // A missing or non-array entries value, or more than 4096 entries, fails the whole
            // document before any entry is read.
            if (root["entries"] is not JArray entries || entries.Count > 4096)
                throw new ArgumentException("Invalid catalog entry count");
            foreach (var childToken in entries)
            {
                try
                {
                    if (childToken is not JObject child) throw new ArgumentException("Entry must be an object");
                    var id = Text(child, "id");
                    var prefab = Text(child, "prefab");
                    var grownPrefab = Text(child, "grownPrefab");
                    var harvest = Text(child, "harvestItem");
                    // Non-blank, not merely nonempty, so all-whitespace ids cannot repeat past the uniqueness proof.
                    if (string.IsNullOrWhiteSpace(id) || id.Length > 128 || !seen.Add(id))
                        throw new ArgumentException("Missing, oversized or duplicate id");
                    // A grown prefab is optional: an empty value skips its check, while the main
                    // prefab is always checked.
                    if (!prefabs.HasPrefab(prefab) || (grownPrefab != "" && !prefabs.HasPrefab(grownPrefab)))
                        throw new ArgumentException("Unknown prefab");
                    // TryParse is case-sensitive and also accepts numeric text such as "7";
                    // IsDefined rejects numbers that match no declared kind. A missing kind reads
                    // as "" and fails TryParse.
                    if (!Enum.TryParse(Text(child, "kind"), false, out PlantKind kind) || !Enum.IsDefined(typeof(PlantKind), kind))
                        throw new ArgumentException("Unknown plant kind");
                    var enabled = Flag(child, "enabled", true);
                    var free = Flag(child, "free", false);
                    var costs = new List<ResourceCost>();
                    if (child["costs"] is not JArray recipe) throw new ArgumentException("Costs must be explicit");
                    foreach (var costToken in recipe)
                    {
                        if (costToken is not JObject c) throw new ArgumentException("Invalid cost");
                        var item = Text(c, "item");
                        // A material is validated like the prefabs.
                        if (!prefabs.HasItem(item)) throw new ArgumentException("Unknown material");
                        // A missing amount falls back to 0 and is rejected, so every cost needs an
                        // explicit positive integer.
                        if (Integer(c, "amount", 0) <= 0) throw new ArgumentException("Invalid cost amount");
                        costs.Add(new ResourceCost(item, Integer(c, "amount", 0)));
                    }
                    // With enabled true, costs [] and free false, the entry fails here; the same
                    // entry with enabled false is accepted.
                    if (enabled && costs.Count == 0 && !free) throw new ArgumentException("No implicit free planting");
                    var yield = Integer(child, "yield", 0);
                    // A harvest item with yield 0 is allowed, a positive yield needs a known
                    // harvest item, and a negative yield always fails.
                    if (yield < 0 || (harvest != "" && !prefabs.HasItem(harvest)) || (yield > 0 && harvest == ""))
                        throw new ArgumentException("Invalid harvest");
                    var growMin = Number(child, "growMin", 0);
                    // growMax defaults to growMin, so giving only growMin 30 yields a fixed 30..30
                    // range; scaleMax behaves the same way.
                    var growMax = Number(child, "growMax", growMin);
                    var respawn = Number(child, "respawnSeconds", 0);
                    var radius = Number(child, "radius", 1);
                    var scaleMin = Number(child, "scaleMin", 1);
                    var scaleMax = Number(child, "scaleMax", scaleMin);
                    // scaleMin must be strictly positive while radius may be zero, and each
                    // maximum may equal its minimum.
                    if (growMin < 0 || growMax < growMin || respawn < 0 || radius < 0 || scaleMin <= 0 || scaleMax < scaleMin)
                        throw new ArgumentException("Invalid growth, scale or spacing range");
                    parsed.Add(new PlantDefinition(id, prefab, grownPrefab, kind, costs, harvest, yield,
                        growMin, growMax, respawn, radius, scaleMin, scaleMax, enabled, free));
                }
                catch (Exception ex) when (ex is ArgumentException or OverflowException or FormatException)
                {
                    // The zero-based position identifies the entry without echoing file paths or
                    // content.
                    errors.Add("Entry " + entries.IndexOf(childToken) + ": " + ex.Message);
                }
            }
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException or OverflowException or FormatException)
        { errors.Add(ex.Message); }

        // One bad entry among thousands discards every parsed entry, so a caller's CatalogStore
        // keeps its previous snapshot.
        return new CatalogLoadResult(errors.Count == 0 ? new CatalogSnapshot(parsed) : null, errors);
    }
}

/// <summary>Owns the current immutable snapshot. Replacement is atomic: a malformed
/// file is rejected before publication, so readers never observe partial state.</summary>
public sealed class CatalogStore
{
    public CatalogSnapshot Current { get; private set; }
    public CatalogStore(CatalogSnapshot initial) =>
        Current = initial ?? throw new ArgumentNullException(nameof(initial));
    /// <summary>
    /// A null or invalid candidate leaves Current unchanged and returns false; a valid one is
    /// published with a single reference assignment.
    /// </summary>
    public bool TryReplace(CatalogLoadResult candidate)
    {
        if (candidate == null || !candidate.Valid) return false;
        Current = candidate.Snapshot;
        return true;
    }
}

/// <summary>A growth phase with its progress fraction and remaining time.</summary>
public readonly struct GrowthResult
{
    public GrowthPhase Phase { get; }
    public double Fraction { get; }
    public double Remaining { get; }
    public GrowthResult(GrowthPhase phase, double fraction, double remaining)
    { Phase = phase; Fraction = fraction; Remaining = remaining; }
}

/// <summary>Catalog setting values keyed by ordinal id; With returns an
/// updated copy and leaves this instance unchanged.</summary>
public sealed class CatalogSettings : ICatalogSettings
{
    private readonly Dictionary<string, object> values;

    /// <summary>
    /// A null dictionary starts empty, and keys are always compared ordinally, whatever comparer
    /// the source used.
    /// </summary>
    public CatalogSettings(IDictionary<string, object> values = null) =>
        this.values = new Dictionary<string, object>(values ?? new Dictionary<string, object>(), StringComparer.Ordinal);

    public CatalogSettings With(string id, object value)
    {
        // The copy shares the stored value objects; With replaces an existing id, and a null id
        // throws from the dictionary indexer.
        var copy = new CatalogSettings(values);
        copy.values[id] = value;
        return copy;
    }

    public bool TryGet<T>(string id, out T value)
    {
        // The type test is exact on the boxed value, so a stored int 5 read as double returns
        // false, and a key stored with null also returns false.
        if (values.TryGetValue(id, out var raw) && raw is T typed) { value = typed; return true; }
        value = default;
        return false;
    }
}
