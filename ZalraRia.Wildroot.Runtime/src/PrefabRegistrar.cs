/*
 * Builds and maintains a planting catalog for the game's Cultivator build menu and can put the
 * game's own values back afterwards. When vanilla prefabs become available, Register clones any
 * missing saplings, loads the reference catalog and adds each entry as a Cultivator piece. Apply
 * rebuilds the catalog from the settings plus extra resources read from a local file or from a
 * string shared by the server. It then changes prefab component fields by reflection through
 * Write, which records every prior value in the ledger that RestoreNative replays. Update turns
 * setting changes, file-watcher events and changes in activity or origin into a single deferred
 * Apply, then compares the catalog fingerprint with the server's. Awake postfixes and
 * RefreshLoadedInstances copy changed template fields onto plants and pickables that already exist
 * in the scene.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using BepInEx;
using ZalraRia.Meadworks.Contracts;
using ZalraRia.Cyribex.Crucible;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Logger = BepInEx.Logging.ManualLogSource;
using Object = UnityEngine.Object;

namespace ZalraRia.Wildroot.Runtime;

internal sealed class PrefabRegistrar : IDisposable, IPrefabCatalog
{
    private readonly WildrootConfig settings;
    private readonly string assets;
    private readonly Logger log;
    private readonly ICatalogSettings view;
    /// <summary>
    /// Rendered icons keyed by prefab name, kept across Apply runs so each prefab is rendered at
    /// most once.
    /// </summary>
    private readonly Dictionary<string, Sprite> plantIcons = new Dictionary<string, Sprite>(StringComparer.Ordinal);
    /// <summary>
    /// The catalog that was last applied, keyed by prefab name. Apply fills it again from scratch
    /// only after every entry has passed Configure.
    /// </summary>
    private readonly Dictionary<string, PlantDefinition> definitions = new Dictionary<string, PlantDefinition>(StringComparer.Ordinal);
    /// <summary>
    /// Prefab names the reference catalog needed but the game lacked, so Register cloned them from
    /// Beech_Sapling. These entries get a name made from the prefab name and a biome taken from
    /// world vegetation.
    /// </summary>
    private readonly HashSet<string> cloned = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// The PiecePolicy of each prefab from the last Apply, read by Policy and
    /// PlaceAnywhereEligible.
    /// </summary>
    private readonly Dictionary<string, PiecePolicy> policies = new Dictionary<string, PiecePolicy>(StringComparer.Ordinal);
    /// <summary>
    /// Per-prefab values captured the first time Configure sees a prefab. Later Applies fall back
    /// to these values, not to values written by an earlier run.
    /// </summary>
    private readonly Dictionary<string, PrefabOriginal> originals = new Dictionary<string, PrefabOriginal>(StringComparer.Ordinal);
    /// <summary>
    /// Each tree's drop table as it was first seen. TreeDropPolicy always starts from this copy, so
    /// repeated Applies do not build on each other's results.
    /// </summary>
    private readonly Dictionary<string, DropTableValues> treeOriginals = new Dictionary<string, DropTableValues>(StringComparer.Ordinal);
    /// <summary>
    /// Growth values of Cultivator plants outside the catalog, captured once. They are written back
    /// whenever no modded override is set.
    /// </summary>
    private readonly Dictionary<string, GrowthOverride> moddedOriginals = new Dictionary<string, GrowthOverride>(StringComparer.Ordinal);
    /// <summary>
    /// The last accepted extra-resource list. ParseExtras returns it when new input fails to
    /// import.
    /// </summary>
    private IReadOnlyList<ExtraResourceDefinition> extras = Array.Empty<ExtraResourceDefinition>();
    /// <summary>
    /// Holds a recorded original for each member changed through Write. RestoreNative replays it,
    /// and ApplySaplingSurvival and RefreshInstance read the originals back.
    /// </summary>
    private readonly MutationLedger ledger = new MutationLedger();
    private readonly LiveCatalogValues liveValues = new LiveCatalogValues();
    /// <summary>
    /// For each prefab template component, the fields written through Write that Awake may already
    /// have copied into an instance. RefreshInstance copies only these fields.
    /// </summary>
    private readonly Dictionary<Component, HashSet<string>> liveFields = new Dictionary<Component, HashSet<string>>();
    /// <summary>
    /// Names of the pieces that were in the Cultivator table before this catalog added any. They
    /// decide icon rendering and the membership RestoreCultivator rebuilds.
    /// </summary>
    private readonly HashSet<string> nativeCultivator = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Holds back the server-mismatch warning. Update compares again once the gate has been pending
    /// for CatalogMismatchGate.SettleSeconds.
    /// </summary>
    private readonly CatalogMismatchGate mismatch = new CatalogMismatchGate();
    /// <summary>
    /// The bitwise OR of every Biome value. It is written as m_biome when biome enforcement is off,
    /// so the plant accepts any biome.
    /// </summary>
    private static readonly Heightmap.Biome AllBiomes = Enum.GetValues(typeof(Heightmap.Biome)).Cast<Heightmap.Biome>().Aggregate(Heightmap.Biome.None, (all, b) => all | b);
    /// <summary>
    /// registered makes Register run its work only once. dirty asks the next Update to run Apply.
    /// </summary>
    private bool registered, dirty;
    /// <summary>
    /// Snapshot of the reference catalog. Every Apply derives from it, and it stays null until
    /// Register succeeds, so Apply does nothing before then.
    /// </summary>
    private CatalogSnapshot baseline;
    private FileSystemWatcher watcher;
    /// <summary>
    /// Activity and origin as Update last saw them. Changes to these do not arrive through
    /// settings.Changed, so Update polls for them.
    /// </summary>
    private bool lastActive;
    private ExtraResourceOrigin lastOrigin;
    /// <summary>
    /// Set when the server fingerprint setting changes. Update clears it and runs one comparison.
    /// </summary>
    private bool compareNeeded;
    private const int IconPixels = 256;
    /// <summary>
    /// Name of the child marker objects that carry vine snap points.
    /// </summary>
    private const string SnapName = "wildroot_snappoint";
    /// <summary>
    /// A pseudo member name recorded in the ledger for vine prefabs. When RestoreNative meets it,
    /// it deletes the marker children instead of setting a field.
    /// </summary>
    private const string SnapMember = "@snappoints";

    public CatalogMatch ServerMatch { get; private set; }
    /// <summary>
    /// Starts true because nothing has been written yet. CompareWithServer and RefreshInstance do
    /// nothing while it is true.
    /// </summary>
    public bool Restored { get; private set; } = true;
    public string Fingerprint { get; private set; } = "";
    public int RecordedValues { get { return ledger.Count; } }
    public IReadOnlyDictionary<string, PlantDefinition> Definitions { get { return definitions; } }
    public IReadOnlyList<string> LastWarnings { get; private set; } = Array.Empty<string>();
    public bool Registered { get { return registered; } }
    /// <summary>
    /// Goes up by one after each successful Apply and each restore.
    /// </summary>
    public int Revision { get; private set; }

    /// <summary>
    /// Subscribes to the Jotunn and settings events that drive this class. Dispose removes the same
    /// three handlers.
    /// </summary>
    public PrefabRegistrar(WildrootConfig settings, string assets, Logger log)
    {
        this.settings = settings;
        this.assets = assets;
        this.log = log;
        view = new ConfigView(settings);
        PrefabManager.OnVanillaPrefabsAvailable += Register;
        PieceManager.OnPiecesRegistered += MarkDirty;
        settings.Changed += OnSettingChanged;
    }

    /// <summary>
    /// Returns false for a null or empty name without asking PrefabManager.
    /// </summary>
    public bool HasPrefab(string name) { return !string.IsNullOrEmpty(name) && PrefabManager.Instance.GetPrefab(name) != null; }
    public bool HasItem(string name) { return HasPrefab(name) && PrefabManager.Instance.GetPrefab(name).GetComponent<ItemDrop>() != null; }
    /// <summary>
    /// Returns null for prefabs that are not in the last applied catalog.
    /// </summary>
    internal PiecePolicy? Policy(string prefab) { PiecePolicy p; return policies.TryGetValue(prefab, out p) ? p : null; }
    /// <summary>
    /// Worked out again on every read from the session role and the EnableExtraResources setting.
    /// Update compares it with lastOrigin.
    /// </summary>
    private ExtraResourceOrigin Origin { get { return CatalogDistribution.Origin(WildrootConfig.Role, settings.Get<bool>("Catalog.EnableExtraResources", false)); } }
    internal static string ExtraResourcePath { get { return Path.Combine(Paths.ConfigPath, "Wildroot", "extra-resources.cfg"); } }
    internal ICatalogSettings View { get { return view; } }

    /// <summary>
    /// Only sets flags; the actual work waits for Update. The shared extra-resources string is an
    /// input only when extras come from the server. On the other origins this peer writes that
    /// string itself.
    /// </summary>
    private void OnSettingChanged(string id)
    {
        if (id == "Catalog.ServerFingerprint") { compareNeeded = true; return; }
        if (id == "Catalog.ExtraResourcesShared") { if (Origin == ExtraResourceOrigin.Server) dirty = true; return; }
        if (id == "General.Enabled") dirty = true;
        if (id.StartsWith("Catalog.", StringComparison.Ordinal) || id.StartsWith("Growth.", StringComparison.Ordinal) ||
            id.StartsWith("Drops.", StringComparison.Ordinal) || id.StartsWith("Restrictions.", StringComparison.Ordinal)) dirty = true;
    }
    private void MarkDirty() { dirty = true; }

    private void Register()
    {
        // Jotunn may raise the event more than once; only the first successful run registers.
        if (registered) return;
        if (settings.SteppedAside) { log.LogInfo("Wildroot catalog not registered: a reference mod is installed."); return; }
        try
        {
            // Native catalog key: vanilla's own Cultivator list.
            PieceTable cultivator = PrefabManager.Instance.GetPrefab("Cultivator")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
            if (cultivator != null) foreach (GameObject piece in cultivator.m_pieces) if (piece) nativeCultivator.Add(piece.name);
            NativePlacementReceipts.Register();
            // The reference catalog ships with the mod assets. Its "entries" array drives both the
            // cloning below and the loader.
            JArray entries = (JArray)JObject.Parse(File.ReadAllText(Path.Combine(assets, "catalog", "vanilla-reference.json")))["entries"];
            foreach (JObject entry in entries)
            {
                string prefab = entry.Value<string>("prefab");
                // A reference entry whose sapling the game lacks gets a clone of Beech_Sapling
                // that grows into the entry's grownPrefab.
                if (!HasPrefab(prefab))
                {
                    cloned.Add(prefab);
                    GameObject clone = PrefabManager.Instance.CreateClonedPrefab(prefab, "Beech_Sapling");
                    if (!clone) throw new InvalidOperationException("Cannot clone missing sapling: " + prefab);
                    Plant plant = clone.GetComponent<Plant>();
                    string grown = entry.Value<string>("grownPrefab");
                    Set(plant, "m_grownPrefabs", new[] { PrefabManager.Instance.GetPrefab(grown) });
                    PrefabManager.Instance.AddPrefab(new CustomPrefab(clone, false));
                }
            }

            // The loader takes a whole document, so the entries are wrapped again under schema 1.
            // An invalid result throws, the catch logs it, and registered stays false.
            JObject document = new JObject();
            document.Add("schema", 1);
            document.Add("entries", entries);
            CatalogLoadResult result = CatalogLoader.Load(document.ToString(), this);
            if (!result.Valid) throw new InvalidOperationException(string.Join("; ", result.Errors));
            baseline = result.Snapshot;
            foreach (PlantDefinition d in baseline.Entries)
            {
                // applied is false here, so the removable and targetable flags are left alone
                // until the first Apply.
                Configure(d, PiecePolicies.For(d, view), false);
                // Only prefabs cloned above are removed; the game's own prefabs stay where they
                // are.
                if (cloned.Contains(d.Prefab)) PrefabManager.Instance.RemovePrefab(d.Prefab);
                bool added = PieceManager.Instance.AddPiece(new CustomPiece(PrefabManager.Instance.GetPrefab(d.Prefab), false, new PieceConfig { PieceTable = "Cultivator", Enabled = true }));
                // A piece that is turned down aborts the whole registration, so no partial catalog
                // is marked registered.
                if (!added) throw new InvalidOperationException("Cultivator piece rejected: " + d.Prefab);
            }
            foreach (string picked in CatalogPolicy.PickedSpawners) PickedSpawners.AddTo(PrefabManager.Instance.GetPrefab(picked));
            registered = true;
            // Set before Apply so that the next Update does not see these values as changes and
            // apply a second time.
            lastActive = settings.Active; lastOrigin = Origin;
            Apply();
            log.LogInfo("Wildroot registered PlantEverything catalog; two-reference development baseline.");
        }
        catch (Exception ex) { log.LogError("Wildroot catalog registration failed: " + ex); }
    }

    /// <summary>
    /// Runs only after registration. Change detection comes first, then at most one Apply, then any
    /// pending server comparison.
    /// </summary>
    internal void Update()
    {
        if (!registered) return;
        bool active = settings.Active; var origin = Origin;
        if (active != lastActive || origin != lastOrigin) { lastActive = active; lastOrigin = origin; dirty = true; }
        if (dirty) { dirty = false; Apply(); }
        // A mismatch is checked again once it has stayed pending for the settle time, not just
        // when a setting changes.
        if (compareNeeded || (mismatch.Pending && Time.realtimeSinceStartup - mismatch.Since >= CatalogMismatchGate.SettleSeconds)) { compareNeeded = false; CompareWithServer(); }
    }

    /// <summary>
    /// Builds the next catalog in locals, configures every prefab, and only then swaps definitions,
    /// policies and extras. An exception before the swap leaves these maps as they were.
    /// </summary>
    internal void Apply()
    {
        if (baseline == null) return;
        // When the mod is inactive, applying means putting the native values back.
        if (!settings.Active) { RestoreNative(); return; }
        try
        {
            var warnings = new List<string>();
            var applied = CatalogPolicy.Apply(baseline, view, warnings);
            var loadedExtras = LoadExtras(warnings);
            // Prefabs already in the reference catalog are left out of extraByPrefab. Extras
            // naming them are therefore configured as ordinary entries, with full plant tuning.
            var basePrefabs = new HashSet<string>(applied.Entries.Select(d => d.Prefab), StringComparer.Ordinal);
            var next = new Dictionary<string, PlantDefinition>(StringComparer.Ordinal);
            foreach (PlantDefinition d in CatalogPolicy.WithExtras(applied, loadedExtras, view, warnings).Entries) next[d.Prefab] = d;
            // When several extras name the same prefab, the first supplies the name, description
            // and ground flags.
            var extraByPrefab = loadedExtras.Where(e => !basePrefabs.Contains(e.Prefab)).GroupBy(e => e.Prefab, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
            var policiesNext = next.Values.ToDictionary(d => d.Prefab, d => PiecePolicies.For(d, view), StringComparer.Ordinal);
            foreach (PlantDefinition d in next.Values) { ExtraResourceDefinition ex; Configure(d, policiesNext[d.Prefab], true, extraByPrefab.TryGetValue(d.Prefab, out ex) ? ex : null); }
            // Taken before definitions is cleared. These are prefabs that were in the previous
            // catalog but not in this one, and SyncCultivator takes them out of the table.
            var removed = definitions.Keys.Where(k => !next.ContainsKey(k)).ToArray();
            definitions.Clear();
            foreach (var pair in next) definitions[pair.Key] = pair.Value;
            policies.Clear();
            foreach (var pair in policiesNext) policies[pair.Key] = pair.Value;
            extras = loadedExtras;
            ApplyTrees();
            SyncCultivator(removed);
            // Must be cleared before RefreshLoadedInstances, because RefreshInstance returns early
            // while Restored is true.
            Restored = false;
            RefreshLoadedInstances();
            PickedSpawners.SyncAll();
            Revision++;
            LastWarnings = warnings;
            foreach (string warning in warnings) log.LogWarning("Wildroot catalog: " + warning);
            // Computed from the new definitions, then written to the shared setting on publishing
            // roles and compared on clients.
            Fingerprint = CatalogDistribution.Fingerprint(definitions.Values);
            PublishFingerprint();
            CompareWithServer();
        }
        catch (Exception ex) { log.LogError("Wildroot catalog apply rejected; previous catalog kept: " + ex.Message); }
    }

    /// <summary>
    /// Returns the extras for the current origin. None publishes an empty string so clients drop
    /// their shared extras. Server parses the string the server shared. LocalFile reads the config
    /// file, creating the file with two sample entries when it is missing.
    /// </summary>
    private IReadOnlyList<ExtraResourceDefinition> LoadExtras(List<string> warnings)
    {
        ExtraResourceOrigin origin = Origin;
        // The watcher is needed only while extras come from the local file.
        if (origin != ExtraResourceOrigin.LocalFile) { watcher?.Dispose(); watcher = null; }
        if (origin == ExtraResourceOrigin.None) { Publish(settings.ExtraResourcesShared, ""); return Array.Empty<ExtraResourceDefinition>(); }
        if (origin == ExtraResourceOrigin.Server) return ParseExtras(settings.ExtraResourcesShared.Value, warnings);
        string path = ExtraResourcePath; Directory.CreateDirectory(Path.GetDirectoryName(path));
        if (!File.Exists(path)) File.WriteAllText(path,
            "{\"prefabName\":\"PE_FakePrefab1\",\"resourceName\":\"Wood\",\"resourceCost\":1,\"groundOnly\":true,\"pieceName\":\"Example\",\"pieceDescription\":\"Entries starting with PE_Fake are ignored.\"};\n" +
            "{\n \"prefabName\": \"PE_FakePrefab2\",\n \"resourceName\": \"Stone\",\n \"resourceCost\": 2,\n \"groundOnly\": false,\n \"pieceName\": \"Example two\",\n \"pieceDescription\": \"Any formatting of valid objects is accepted.\"\n}\n");
        if (watcher == null)
        {
            // FileSystemWatcher raises its events on worker threads, so the handlers only set
            // dirty and Update does the work.
            watcher = new FileSystemWatcher(Path.GetDirectoryName(path), Path.GetFileName(path)) { NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size };
            watcher.Changed += (_, __) => dirty = true; watcher.Created += (_, __) => dirty = true; watcher.Renamed += (_, __) => dirty = true;
            watcher.EnableRaisingEvents = true;
        }
        string text = File.ReadAllText(path);
        var selected = ParseExtras(text, warnings);
        // Publish even when this peer imported nothing, so clients always see the replacement file.
        if (CatalogDistribution.Publishes(WildrootConfig.Role))
        {
            // Shareable returns null when the text is too long. Nothing is then published, so
            // clients keep the last shared value.
            string shared = CatalogDistribution.Shareable(text);
            if (shared == null) warnings.Add("Extra resources exceed " + CatalogDistribution.MaxSharedLength + " characters and are not sent to clients");
            else Publish(settings.ExtraResourcesShared, shared);
        }
        return selected;
    }

    /// <summary>
    /// Import warnings are always passed on. An invalid import keeps the previously accepted
    /// extras, so a broken edit does not drop the extras already in use.
    /// </summary>
    private IReadOnlyList<ExtraResourceDefinition> ParseExtras(string text, List<string> warnings)
    {
        ExtraResourceImportResult imported = ExtraResourceImporter.Parse(text, this);
        warnings.AddRange(imported.Warnings);
        if (!imported.Valid) { warnings.Add("Extra resources rejected; previous definitions kept"); return extras; }
        return imported.Entries;
    }

    /// <summary>
    /// Writes only on publishing roles and only when the value differs, so an unchanged catalog
    /// causes no amend.
    /// </summary>
    private void Publish(BepInEx.Configuration.ConfigEntry<string> entry, string value)
    {
        if (!CatalogDistribution.Publishes(WildrootConfig.Role) || string.Equals(entry.Value, value, StringComparison.Ordinal)) return;
        CyribexConfig.Amend(entry, "com.cyribex.wildroot", ConfigScope.Server, value, null, true);
    }
    private void PublishFingerprint() { Publish(settings.ServerFingerprint, Fingerprint); }

    private void CompareWithServer()
    {
        // Only a client with an applied catalog has anything to compare. Otherwise the result is
        // Unknown and the gate is updated with empty fingerprints.
        if (WildrootConfig.Role != SessionRole.Client || Restored) { ServerMatch = CatalogMatch.Unknown; mismatch.Observe(ServerMatch, "", "", Time.realtimeSinceStartup); return; }
        ServerMatch = CatalogDistribution.Compare(settings.ServerFingerprint.Value, Fingerprint);
        // The gate returns null when no warning is due yet.
        if (mismatch.Observe(ServerMatch, settings.ServerFingerprint.Value, Fingerprint, Time.realtimeSinceStartup) == null) return;
        log.LogWarning("Wildroot catalog differs from the server's (server " + settings.ServerFingerprint.Value + ", here " + Fingerprint + "). " +
            "Every peer needs the same Wildroot version and the same prefab mods for extra resources.");
    }

    /// <summary>
    /// Writes one catalog entry onto its prefab. applied is false during Register and true from
    /// Apply; only then are the removal and targeting flags set. A non-null extra marks an extra
    /// resource, which skips the growth, yield and icon rendering steps.
    /// </summary>
    private void Configure(PlantDefinition d, PiecePolicy policy, bool applied, ExtraResourceDefinition extra = null)
    {
        GameObject prefab = PrefabManager.Instance.GetPrefab(d.Prefab);
        if (!prefab) throw new InvalidOperationException("Missing catalog prefab " + d.Prefab);
        PrefabOriginal original = Original(prefab, d);
        CatalogSection section = CatalogPolicy.Section(d);
        bool cropTuning = CatalogPolicy.CropOverrides(view), vineTuning = CatalogPolicy.VineOverrides(view);

        Plant plant = prefab.GetComponent<Plant>();
        Pickable pickable = prefab.GetComponent<Pickable>();
        // Extras can come as a bare pickable bush or a bare spawner with no growth data of their own.
        if (plant && extra == null)
        {
            Write(plant, "m_growTime", (float)d.GrowMin); Write(plant, "m_growTimeMax", (float)d.GrowMax);
            Write(plant, "m_growRadius", (float)d.Radius); Write(plant, "m_minScale", (float)d.ScaleMin);
            Write(plant, "m_maxScale", (float)d.ScaleMax);
            if (section == CatalogSection.Saplings) ApplySaplingSurvival(plant);
            // A reference trait is used when it is known, otherwise the prefab's original. Either
            // way ToleratesEnvironment can only widen tolerance, never remove it.
            Write(plant, "m_tolerateHeat", (ReferenceTraits.Heat(d.Prefab) ?? original.TolerateHeat) || policy.ToleratesEnvironment);
            Write(plant, "m_tolerateCold", (ReferenceTraits.Cold(d.Prefab) ?? original.TolerateCold) || policy.ToleratesEnvironment);
            // With crop tuning off, crops go back to their original cultivated-ground need.
            if (section == CatalogSection.Crops) Write(plant, "m_needCultivatedGround", cropTuning ? policy.RequiresCultivation : original.NeedCultivated);
            if (section == CatalogSection.Vines) Write(plant, "m_attachDistance", (float)(CatalogPolicy.VineAttachDistance(view) ?? original.AttachDistance));
            int? referenceBiome = CatalogPolicy.ReferenceBiome(d.Prefab, view);
            // With enforcement off, the value is AllBiomes. With it on, a configured reference
            // biome wins. Otherwise clones use the biomes where their grown prefab appears as
            // vegetation, and existing prefabs keep their original biome.
            Write(plant, "m_biome", CatalogPolicy.EnforcesBiome(d, !cloned.Contains(d.Prefab), view)
                ? referenceBiome.HasValue ? (Heightmap.Biome)referenceBiome.Value : cloned.Contains(d.Prefab) ? VegetationBiome(d.GrownPrefab, original.Biome) : original.Biome
                : AllBiomes);
            // Only the first grown prefab that is not null is tuned, including pickables on its
            // inactive children.
            if (plant.m_grownPrefabs?.FirstOrDefault(g => g) is GameObject grown)
            foreach (Pickable pick in grown.GetComponentsInChildren<Pickable>(true))
            {
                // Keyed by grown prefab and pickable name, so the native amount and respawn time
                // are captured once and reused when tuning is turned off.
                string key = grown.name + "/" + pick.name;
                (int Amount, float Minutes) baseline;
                if (!original.Grown.TryGetValue(key, out baseline)) original.Grown[key] = baseline = (pick.m_amount, pick.m_respawnTimeMinutes);
                // && binds before ||, so this means crops with crop tuning, or vines with vine
                // tuning.
                bool tuned = section == CatalogSection.Crops && cropTuning || section == CatalogSection.Vines && vineTuning;
                Write(pick, "m_amount", tuned ? d.Yield : baseline.Amount);
                // The definition holds seconds and the field holds minutes; for example, 3600
                // seconds is written as 60f.
                if (section == CatalogSection.Vines) Write(pick, "m_respawnTimeMinutes", tuned ? (float)(d.RespawnSeconds / 60d) : baseline.Minutes);
            }
        }
        // A root Pickable takes its yield and respawn from the definition, with no tuning switch.
        if (pickable && extra == null)
        {
            Write(pickable, "m_amount", d.Yield); Write(pickable, "m_respawnTimeMinutes", (float)(d.RespawnSeconds / 60d));
            GameObject own = pickable.m_itemPrefab;
            DropTable table = pickable.m_extraDrops;
            // Only the fruit's own extra drops go; a bush's separate loot table is its own business.
            if (own && table?.m_drops != null && table.m_drops.Any(e => e.m_item == own))
                Write(pickable, "m_extraDrops", new DropTable { m_dropMin = table.m_dropMin, m_dropMax = table.m_dropMax, m_dropChance = table.m_dropChance, m_oneOfEach = table.m_oneOfEach, m_drops = table.m_drops.Where(e => e.m_item != own).ToList() });
        }
        Piece piece = prefab.GetComponent<Piece>();
        // Prefabs without a Piece get a new one that is not removable and not a target; Apply
        // later sets these flags from the policy.
        if (!piece)
        {
            piece = prefab.AddComponent<Piece>();
            piece.m_canBeRemoved = false; piece.m_randomTarget = false; piece.m_primaryTarget = false;
        }
        // Crops may only be placed in the biome that was just written to the plant.
        if (plant && extra == null && d.Kind == PlantKind.Crop) Write(piece, "m_onlyInBiome", plant.m_biome);
        var costs = d.Costs.Select(c => new Piece.Requirement
        {
            m_resItem = PrefabManager.Instance.GetPrefab(c.ItemId).GetComponent<ItemDrop>(),
            m_amount = c.Amount,
            m_recover = policy.RecoverResources
        }).ToArray();
        Write(piece, "m_resources", costs);
        // Icons are rendered only for entries that are new to the Cultivator and not extras, and
        // only with the plugin loaded outside batch mode, where rendering is possible.
        if (!nativeCultivator.Contains(d.Prefab) && extra == null && Plugin.Instance != null && !Application.isBatchMode)
        {
            Sprite icon;
            if (!plantIcons.TryGetValue(d.Prefab, out icon))
            {
                icon = RenderManager.Instance.Render(new RenderManager.RenderRequest(prefab)
                {
                    Width = IconPixels, Height = IconPixels,
                    Rotation = RenderManager.IsometricRotation, ParticleSimulationTime = -1f,
                });
                if (icon) { icon = NormalizeIcon(icon); plantIcons[d.Prefab] = icon; }
            }
            if (icon) Write(piece, "m_icon", icon);
        }
        else if (!piece.m_icon && costs.Length > 0) Write(piece, "m_icon", costs[0].m_resItem.m_itemData.GetIcon());
        if (extra != null) { Write(piece, "m_name", extra.Name); Write(piece, "m_description", extra.Description); Write(piece, "m_groundOnly", extra.GroundOnly); Write(piece, "m_groundPiece", extra.GroundOnly); }
        else { ItemDrop spawnerItem = d.Kind == PlantKind.Pickable && pickable && pickable.m_itemPrefab ? pickable.m_itemPrefab.GetComponent<ItemDrop>() : null;
            if (spawnerItem && !string.IsNullOrEmpty(spawnerItem.m_itemData?.m_shared?.m_name)) Write(piece, "m_name", spawnerItem.m_itemData.m_shared.m_name);
            else
            {
                // Clones have no name of their own, so one is made from the prefab name, for
                // example "Foo_Bar" becomes "Foo Bar".
                if (cloned.Contains(d.Prefab)) Write(piece, "m_name", d.Prefab.Replace('_', ' '));
                else if (string.IsNullOrEmpty(piece.m_name)) Write(piece, "m_name", d.Prefab);
            }
            // Both the policy and the original must ask for ground-only. The policy can lift the
            // restriction but cannot add it to a prefab that never had it.
            Write(piece, "m_groundOnly", policy.GroundOnly && original.GroundOnly);
            Write(piece, "m_groundPiece", policy.GroundOnly && original.GroundPiece);
        }
        if (d.Kind == PlantKind.Pickable) Write(piece, "m_cultivatedGroundOnly", policy.RequiresCultivation);
        else if (section == CatalogSection.Crops && extra == null) Write(piece, "m_cultivatedGroundOnly", cropTuning ? policy.RequiresCultivation : original.PieceCultivated);
        // The null capture under SnapMember tells RestoreNative to remove the markers this step
        // adds.
        if (d.Id == "vines" && extra == null) { ledger.Capture(prefab, SnapMember, null); SnapPoints(prefab, CatalogPolicy.VineSnapPoints(d, view)); }
        if (applied) { Write(piece, "m_canBeRemoved", policy.Removable); Write(piece, "m_randomTarget", policy.Targetable); Write(piece, "m_primaryTarget", original.PrimaryTarget && policy.Targetable); }
    }

    /// <summary>
    /// Crops a rendered icon to a square around its visible pixels. Pixels are read from the
    /// sprite's rect in the texture, row by row from the bottom. A pixel counts as visible when its
    /// alpha is above 8.
    /// </summary>
    private static Sprite NormalizeIcon(Sprite icon)
    {
        Texture2D texture = icon.texture;
        Color32[] pixels = texture.GetPixels32();
        Rect rect = icon.rect;
        int rectLeft = (int)rect.x, rectBottom = (int)rect.y, width = (int)rect.width, height = (int)rect.height;
        // Opaque bounds.
        int left = width, right = -1, bottom = height, top = -1;
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
                if (pixels[(rectBottom + y) * texture.width + rectLeft + x].a > 8)
                {
                    left = Math.Min(left, x); right = Math.Max(right, x);
                    bottom = Math.Min(bottom, y); top = Math.Max(top, y);
                }
        }
        // No pixel passed the alpha test, so there is nothing to frame and the icon is kept.
        if (right < left) return icon;
        var framing = PlantIconBounds.Square(width, height, left, bottom, right, top);
        Sprite result = Sprite.Create(texture, new Rect(rectLeft + framing.Left, rectBottom + framing.Bottom, framing.Side, framing.Side),
            new Vector2(0.5f, 0.5f), icon.pixelsPerUnit);
        // Only the old Sprite object is destroyed; the new sprite still uses the same texture.
        UnityEngine.Object.Destroy(icon);
        return result;
    }

    /// <summary>
    /// Keeps the markers when their count matches and each existing marker lies within 0.0001 of
    /// some target point. Otherwise it replaces all of them.
    /// </summary>
    private static void SnapPoints(GameObject prefab, IReadOnlyList<Point3> points)
    {
        List<Transform> existing = prefab.transform.Cast<Transform>().Where(t => t.name == SnapName).ToList();
        if (existing.Count == points.Count && existing.Select(t => t.localPosition).All(p =>
            points.Any(q => Vector3.Distance(p, new Vector3((float)q.X, (float)q.Y, (float)q.Z)) < 0.0001f))) return;
        // Destroyed immediately, so the old markers are gone before the new ones are added and the
        // next comparison sees only the new set.
        foreach (Transform t in existing) UnityEngine.Object.DestroyImmediate(t.gameObject);
        foreach (Point3 p in points)
        {
            // Markers are inactive children tagged "snappoint" at each target local position.
            var marker = new GameObject(SnapName) { tag = "snappoint" };
            marker.SetActive(false);
            marker.transform.SetParent(prefab.transform, false);
            marker.transform.localPosition = new Vector3((float)p.X, (float)p.Y, (float)p.Z);
        }
    }

    /// <summary>
    /// Cached per prefab name on the first call. Because Configure calls it before its first write,
    /// the values are native. A prefab without a Piece counts as ground-only unless it is a
    /// CloneVegetepatch or the vines entry.
    /// </summary>
    private PrefabOriginal Original(GameObject prefab, PlantDefinition d)
    {
        PrefabOriginal value;
        if (originals.TryGetValue(prefab.name, out value)) return value;
        Plant plant = prefab.GetComponent<Plant>();
        Piece piece = prefab.GetComponent<Piece>();
        value = new PrefabOriginal
        {
            TolerateHeat = plant && plant.m_tolerateHeat,
            TolerateCold = plant && plant.m_tolerateCold,
            NeedCultivated = plant && plant.m_needCultivatedGround,
            AttachDistance = plant ? plant.m_attachDistance : 0,
            GroundOnly = piece ? piece.m_groundOnly : d.Kind != PlantKind.CloneVegetepatch && d.Id != "vines",
            GroundPiece = piece ? piece.m_groundPiece : d.Kind != PlantKind.CloneVegetepatch && d.Id != "vines",
            PrimaryTarget = piece && piece.m_primaryTarget,
            PieceCultivated = piece && piece.m_cultivatedGroundOnly,
            Biome = plant ? plant.m_biome : Heightmap.Biome.None,
        };
        originals[prefab.name] = value;
        return value;
    }

    /// <summary>
    /// Does nothing until ZNetScene exists. For each tree prefab with a drop table, it computes
    /// values from the first-seen table and writes the scalars and stack ranges.
    /// </summary>
    private void ApplyTrees()
    {
        if (!ZNetScene.instance) return;
        foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
        {
            if (!prefab) continue;
            TreeBase tree = prefab.GetComponent<TreeBase>();
            if (!tree || tree.m_dropWhenDestroyed == null) continue;
            DropTable drops = tree.m_dropWhenDestroyed;
            DropTableValues original;
            if (!treeOriginals.TryGetValue(prefab.name, out original))
            treeOriginals[prefab.name] = original = new DropTableValues(drops.m_dropMin, drops.m_dropMax, drops.m_dropChance,
                drops.m_oneOfEach, drops.m_drops.Select(e => new DropEntry(e.m_item ? e.m_item.name : "", e.m_stackMin, e.m_stackMax)).ToList());
            DropTableValues value = TreeDropPolicy.Apply(original, view);
            Write(drops, "m_dropMin", value.Min); Write(drops, "m_dropMax", value.Max); Write(drops, "m_dropChance", (float)value.Chance); Write(drops, "m_oneOfEach", value.OneOfEach);
            // A copy of the list is recorded, because the entries below are changed in place.
            // DropData is a struct, so each entry is read, changed and stored back.
            ledger.Capture(drops, "m_drops", new List<DropTable.DropData>(drops.m_drops));
            // Stops at the shorter of the two lists, so extra entries on either side are left
            // alone.
            for (int i = 0; i < drops.m_drops.Count && i < value.Entries.Count; i++)
            {
                DropTable.DropData data = drops.m_drops[i];
                data.m_stackMin = value.Entries[i].StackMin; data.m_stackMax = value.Entries[i].StackMax;
                drops.m_drops[i] = data;
            }
        }
    }

    /// <summary>
    /// Unions the biomes of every enabled vegetation entry that spawns the grown prefab; for
    /// example, entries in Meadows and BlackForest give Meadows|BlackForest. Without ZoneSystem, a
    /// name or a match, it returns the fallback.
    /// </summary>
    private static Heightmap.Biome VegetationBiome(string grown, Heightmap.Biome fallback)
    {
        if (!ZoneSystem.instance || string.IsNullOrEmpty(grown)) return fallback;
        var biome = Heightmap.Biome.None;
        foreach (ZoneSystem.ZoneVegetation v in ZoneSystem.instance.m_vegetation) if (v != null && v.m_enable && v.m_prefab && v.m_prefab.name == grown) biome |= v.m_biome;
        return biome != Heightmap.Biome.None ? biome : fallback;
    }

    /// <summary>
    /// Returns null before ObjectDB exists.
    /// </summary>
    internal static PieceTable CultivatorTable()
    {
        if (!ObjectDB.instance) return null;
        return ObjectDB.instance.GetItemPrefab("Cultivator")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
    }

    /// <summary>
    /// Brings the live Cultivator table in line with the catalog: it drops removed prefabs, adds
    /// enabled entries and takes out disabled ones. Plants in the table that this catalog does not
    /// own get the modded growth override, or their first-seen values when no override is set.
    /// </summary>
    private void SyncCultivator(IReadOnlyCollection<string> removed)
    {
        PieceTable table = CultivatorTable();
        // Native Cultivator key: mutate its membership so the game owns the relationship.
        if (!table) return;
        Write(table, "m_canRemovePieces", true);
        List<GameObject> pieces = table.m_pieces;
        foreach (string prefab in removed) { GameObject piece = PrefabManager.Instance.GetPrefab(prefab); if (piece) pieces.Remove(piece); }
        foreach (PlantDefinition d in definitions.Values)
        {
            GameObject piece = PrefabManager.Instance.GetPrefab(d.Prefab);
            if (!piece) continue;
            bool contains = pieces.Contains(piece);
            if (d.Enabled && !contains) pieces.Add(piece);
            else if (!d.Enabled && contains) pieces.Remove(piece);
        }
        GrowthOverride? moddedCrop = CatalogPolicy.ModdedCrop(view), moddedSapling = CatalogPolicy.ModdedSapling(view);
        // Iterates over a copy because the table may change while it is walked; a plant counts as
        // a sapling when any grown prefab has a TreeBase.
        foreach (GameObject piece in pieces.ToArray()) if (piece && !definitions.ContainsKey(piece.name)) {
            Plant plant = piece.GetComponent<Plant>();
            if (!plant) continue;
            GrowthOverride original;
            if (!moddedOriginals.TryGetValue(piece.name, out original)) moddedOriginals[piece.name] = original = new GrowthOverride(plant.m_growTime, plant.m_growTimeMax, plant.m_growRadius, plant.m_minScale, plant.m_maxScale);
            bool sapling = plant.m_grownPrefabs != null && plant.m_grownPrefabs.Any(g => g && g.GetComponent<TreeBase>());
            GrowthOverride value = (sapling ? moddedSapling : moddedCrop) ?? original;
            Write(plant, "m_growTime", (float)value.GrowMin); Write(plant, "m_growTimeMax", (float)value.GrowMax);
            Write(plant, "m_growRadius", (float)value.Radius); Write(plant, "m_minScale", (float)value.ScaleMin); Write(plant, "m_maxScale", (float)value.ScaleMax);
            if (sapling) ApplySaplingSurvival(plant);
        }
    }

    /// <summary>
    /// Uses the recorded original when there is one, so turning PlaceAnywhere off goes back to the
    /// native value, not to the false written earlier. For example, native true becomes false while
    /// PlaceAnywhere is on and true again once it is off.
    /// </summary>
    private void ApplySaplingSurvival(Plant plant)
    {
        bool original = ledger.Original(plant, "m_destroyIfCantGrow")?.Original is bool value ? value : plant.m_destroyIfCantGrow;
        Write(plant, "m_destroyIfCantGrow", settings.Get<bool>("Restrictions.PlaceAnywhere", false) ? false : original);
    }

    /// <summary>
    /// True only for an enabled catalog entry while PlaceAnywhere is on, with neither the policy
    /// nor the placed piece requiring ground.
    /// </summary>
    private bool PlaceAnywhereEligible(GameObject created)
    {
        PlantDefinition d;
        if (!created || !definitions.TryGetValue(PlacementBackend.PrefabName(created), out d)) return false;
        Piece piece = created.GetComponent<Piece>();
        PiecePolicy policy;
        return d.Enabled && settings.Get<bool>("Restrictions.PlaceAnywhere", false) && policies.TryGetValue(d.Prefab, out policy) && !policy.GroundOnly && piece && !piece.m_groundOnly;
    }

    internal void AfterCreated(GameObject created) { if (PlaceAnywhereEligible(created)) PlaceAnywhere.MarkPlaced(created); }

    /// <summary>
    /// For entries whose policy spawns them empty, the private Pickable.SetPicked is called with
    /// true, so the new object starts already picked.
    /// </summary>
    internal void AfterCommitted(GameObject created)
    {
        PlantDefinition d;
        if (!created) return;
        if (!definitions.TryGetValue(PlacementBackend.PrefabName(created), out d)) return;
        if (!PiecePolicies.SpawnsEmpty(d, view)) return;
        Pickable pickable = created.GetComponent<Pickable>();
        if (pickable) AccessTools.Method(typeof(Pickable), "SetPicked").Invoke(pickable, new object[] { true });
    }

    /// <summary>
    /// Rejects a null target and a destroyed Unity object. Unity's overloaded operators treat a
    /// destroyed object as false, while the object cast catches a real null. The old value is
    /// recorded before the new one is set.
    /// </summary>
    private void Write(object target, string field, object value)
    {
        UnityEngine.Object handle = target as UnityEngine.Object;
        if (target == null || (object)handle != null && !handle) throw new InvalidOperationException("Missing prefab component");
        FieldInfo info = AccessTools.Field(target.GetType(), field) ?? throw new MissingFieldException(field);
        ledger.Capture(target, field, info.GetValue(target));
        info.SetValue(target, value);
        // Member write is usually enough, but Awake may already have cached these values.
        if (IsLiveField(target, field))
        {
            Component component = (Component)target;
            HashSet<string> fields;
            if (!liveFields.TryGetValue(component, out fields)) liveFields[component] = fields = new HashSet<string>(StringComparer.Ordinal);
            fields.Add(field);
        }
    }
    /// <summary>
    /// Fields that Plant and Pickable may copy into their state in Awake, so prefab writes alone
    /// might not reach existing instances.
    /// </summary>
    private static bool IsLiveField(object target, string field)
    {
        return target is Plant && (field == "m_growTime" || field == "m_growTimeMax" || field == "m_minScale" ||
            field == "m_maxScale" || field == "m_growRadius" || field == "m_tolerateHeat" || field == "m_tolerateCold" ||
            field == "m_needCultivatedGround" || field == "m_attachDistance" || field == "m_biome" || field == "m_destroyIfCantGrow") ||
            target is Pickable && (field == "m_amount" || field == "m_respawnTimeMinutes" || field == "m_extraDrops");
    }
    /// <summary>
    /// After each Plant or Pickable Awake, the catalog's live fields are pushed onto the new
    /// instance. The null checks make this do nothing before the plugin and catalog exist.
    /// </summary>
    [HarmonyPatch(typeof(Plant), "Awake")] private static class LivePlant { private static void Postfix(Plant __instance) { Plugin.Instance?.Catalog?.RefreshInstance(__instance); } }
    [HarmonyPatch(typeof(Pickable), "Awake")] private static class LivePickable { private static void Postfix(Pickable __instance) { Plugin.Instance?.Catalog?.RefreshInstance(__instance); } }
    /// <summary>
    /// Inactive objects are included, so hidden children also receive current values.
    /// </summary>
    private void RefreshLoadedInstances()
    {
        foreach (Plant plant in UnityEngine.Object.FindObjectsByType<Plant>(FindObjectsInactive.Include, FindObjectsSortMode.None)) RefreshInstance(plant);
        foreach (Pickable pickable in UnityEngine.Object.FindObjectsByType<Pickable>(FindObjectsInactive.Include, FindObjectsSortMode.None)) RefreshInstance(pickable);
    }
    /// <summary>
    /// Finds the instance's network root and that root's prefab, and builds the child path between
    /// them; for example, root/Visual/Pick gives "Visual/Pick". It then finds the matching template
    /// component. Only fields recorded for that template are considered, and liveValues.Apply
    /// decides, from current, original and desired values, whether to write each one.
    /// </summary>
    internal void RefreshInstance(Component instance)
    {
        if (Restored || !settings.Active || !instance) return;
        ZNetView net = instance.GetComponentInParent<ZNetView>(); Transform root = net ? net.transform : instance.transform;
        GameObject prefab = PrefabManager.Instance.GetPrefab(PlacementBackend.PrefabName(root.gameObject)); if (!prefab) return;
        string path = "";
        for (Transform t = instance.transform; t != root && t; t = t.parent) path = path.Length == 0 ? t.name : t.name + "/" + path;
        Transform template = path.Length == 0 ? prefab.transform : prefab.transform.Find(path); if (!template) return;
        Component templateInstance = template.GetComponent(instance.GetType()); HashSet<string> fields;
        if (!templateInstance || templateInstance == instance || !liveFields.TryGetValue(templateInstance, out fields)) return;
        foreach (string field in fields)
        {
            FieldInfo info = AccessTools.Field(instance.GetType(), field); RecordedValue original = ledger.Original(templateInstance, field);
            if (original == null) continue;
            object current = info.GetValue(instance);
            object desired = info.GetValue(templateInstance);
            if (liveValues.Apply(instance, field, current, original.Original, desired, SnapshotLiveValue)) info.SetValue(instance, desired);
        }
    }
    /// <summary>
    /// DropTable is a reference type, so it is turned into a string of its public fields, sorted by
    /// name, with Unity objects given by instance id. Tables with the same contents then compare
    /// equal. Any other value is returned unchanged.
    /// </summary>
    private static object SnapshotLiveValue(object value)
    {
        DropTable table = value as DropTable;
        if (table == null) return value;
        StringBuilder signature = new StringBuilder();
        void Fields(object item, string excluded)
        {
            foreach (FieldInfo field in item.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public).OrderBy(f => f.Name, StringComparer.Ordinal)) if (field.Name != excluded)
            {
                object child = field.GetValue(item);
                UnityEngine.Object unityChild = child as UnityEngine.Object;
                signature.Append(field.Name).Append(':').Append((object)unityChild != null ? unityChild ? unityChild.GetInstanceID().ToString(CultureInfo.InvariantCulture) : "null" : Convert.ToString(child, CultureInfo.InvariantCulture)).Append(';');
            }
        }
        Fields(table, "m_drops");
        if (table.m_drops == null) signature.Append("null");
        else foreach (var entry in table.m_drops) { signature.Append('{'); Fields(entry, ""); signature.Append('}'); }
        return signature.ToString();
    }

    /// <summary>
    /// Puts the Cultivator membership and the live instance values back first. It then replays the
    /// ledger, skipping destroyed targets and removing snap markers, and logs each value that fails
    /// without stopping the rest.
    /// </summary>
    internal void RestoreNative()
    {
        PieceTable cultivator = CultivatorTable();
        if (cultivator) RestoreCultivator(cultivator);
        liveValues.Restore(target => { Component component = target as Component; return component != null && component; },
            (target, field) => AccessTools.Field(target.GetType(), field).GetValue(target),
            (target, field, value) => AccessTools.Field(target.GetType(), field).SetValue(target, value));
        // Nothing was applied or recorded, so the count, revision and log stay unchanged.
        if (Restored && ledger.Count == 0) return;
        int restored = 0;
        foreach (RecordedValue value in ledger.Restore())
        {
            try
            {
                UnityEngine.Object handle = value.Handle as UnityEngine.Object;
                if (handle != null && !handle) continue;
                if (value.Member == SnapMember)
                {
                    foreach (Transform marker in ((GameObject)value.Handle).transform.Cast<Transform>().Where(t => t.name == SnapName).ToList()) UnityEngine.Object.DestroyImmediate(marker.gameObject);
                }
                else AccessTools.Field(value.Handle.GetType(), value.Member).SetValue(value.Handle, value.Original);
                restored++;
            }
            catch (Exception ex) { log.LogWarning("Wildroot could not restore " + value.Member + ": " + ex.Message); }
        }
        Restored = true;
        Fingerprint = "";
        ServerMatch = CatalogMatch.Unknown;
        PickedSpawners.SyncAll();
        Revision++;
        log.LogInfo("Wildroot restored " + restored + " native values; the game's own planting rules apply.");
    }

    /// <summary>
    /// Every name this catalog could have added counts as owned: current entries, the reference
    /// baseline and extras. CultivatorMembership.Restore works out the desired names, and the list
    /// is rebuilt from existing objects where possible, skipping names with no prefab.
    /// </summary>
    private void RestoreCultivator(PieceTable table)
    {
        HashSet<string> owned = new HashSet<string>(definitions.Keys.Concat(baseline?.Entries.Select(d => d.Prefab) ?? Enumerable.Empty<string>())
            .Concat(extras.Select(e => e.Prefab)), StringComparer.Ordinal);
        var current = new Dictionary<string, GameObject>(StringComparer.Ordinal);
        foreach (GameObject piece in table.m_pieces) if (piece && !current.ContainsKey(piece.name)) current[piece.name] = piece;
        IReadOnlyList<string> desired = CultivatorMembership.Restore(table.m_pieces.Where(p => p).Select(p => p.name), nativeCultivator, owned);
        table.m_pieces.Clear();
        foreach (string item in desired) { GameObject piece = current.TryGetValue(item, out GameObject existing) ? existing : PrefabManager.Instance.GetPrefab(item); if (piece) table.m_pieces.Add(piece); }
    }

    /// <summary>
    /// Unlike Write, this is not recorded in the ledger and does not mark live fields. Register
    /// uses it only on freshly cloned saplings.
    /// </summary>
    private static void Set(Component target, string field, object value)
    {
        if (!target) throw new InvalidOperationException("Missing prefab component");
        FieldInfo info = AccessTools.Field(target.GetType(), field); if (info == null) throw new MissingFieldException(field);
        info.SetValue(target, value);
    }

    /// <summary>
    /// A failed restore is logged, and the handlers and watcher are still released.
    /// </summary>
    public void Dispose()
    {
        try { RestoreNative(); } catch (Exception ex) { log.LogWarning("Wildroot restore on shutdown failed: " + ex.Message); }
        PrefabManager.OnVanillaPrefabsAvailable -= Register;
        PieceManager.OnPiecesRegistered -= MarkDirty;
        settings.Changed -= OnSettingChanged;
        watcher?.Dispose(); watcher = null;
    }

    private sealed class PrefabOriginal
    {
        public bool TolerateHeat, TolerateCold, NeedCultivated, GroundOnly, GroundPiece, PrimaryTarget, PieceCultivated;
        /// <summary>
        /// Native yield and respawn minutes for pickables on grown prefabs, keyed
        /// "grownPrefab/pickableName".
        /// </summary>
        public readonly Dictionary<string, (int Amount, float Minutes)> Grown = new Dictionary<string, (int Amount, float Minutes)>(StringComparer.Ordinal);
        public float AttachDistance;
        public Heightmap.Biome Biome;
    }

    /// <summary>
    /// Reads settings for the catalog policies. TryGet returns false when the setting is missing or
    /// its value is not of type T.
    /// </summary>
    private sealed class ConfigView : ICatalogSettings
    {
        private readonly WildrootConfig settings;
        public ConfigView(WildrootConfig settings) { this.settings = settings; }
        public bool TryGet<T>(string id, out T value)
        {
            object boxed = settings.Find(id)?.BoxedValue;
            if (boxed is T typed) { value = typed; return true; }
            value = default(T);
            return false;
        }
    }
}
