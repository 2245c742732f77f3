/*
 * Builds and owns the plugin's BepInEx settings. The constructor reads an import mapping from the
 * asset directory and binds one typed entry per mapped target. It then binds the fixed, farming
 * and preset entries, recording each under a "Section.Key" id with its scope, plus aliases from
 * source names that Find, Get and ScopeOf resolve first. Each change in the file resets the
 * per-frame decision caches, bumps Revision, feeds preset change tracking and raises Changed.
 * Active and the unrestricted flags are decided once per Unity frame from session authority facts.
 * ApplyPendingPresets, called repeatedly, writes pending preset edits as one batch and falls back
 * to correcting the preset label when that write fails.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using ZalraRia.Cyribex.Crucible;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace ZalraRia.Wildroot.Runtime;

/// <summary>
/// Wildroot's central configuration file.
///
/// Every setting is declared here once: its section and key, its default, its accepted
/// range or choices, its description, and the scope it lives at. Behavior reads the
/// typed entries rather than re-specifying any of that at use sites.
/// </summary>
public sealed class WildrootConfig : IDisposable
{
    /// <summary>
    /// The file every entry is bound into; Dispose unhooks the two handlers subscribed on it but
    /// does not save it.
    /// </summary>
    private readonly ConfigFile file;
    public ConfigFile File => file;
    public ConfigEntry<bool> Enabled { get; }

    /// <summary>
    /// The cheat switch that lifts every planting and growth limit. Off by default.
    /// </summary>
    public ConfigEntry<bool> Unrestricted { get; }

    /// <summary>The Wildroot UI's language: Auto (follow the game), or English/Korean/Spanish/Chinese/Russian/French/German to override.</summary>
    public ConfigEntry<string> Language { get; }

    /// <summary>
    /// The server's extra-resource definitions sent to clients, and the server's catalog
    /// fingerprint that clients compare their own catalog against. Managed by Wildroot.
    /// </summary>
    internal ConfigEntry<string> ExtraResourcesShared { get; }
    internal ConfigEntry<string> ServerFingerprint { get; }

    /// <summary>
    /// The import action's trigger switch: set true and Wildroot imports PlantEasily and
    /// PlantEverything settings once, backing up this file first and resetting the switch.
    /// </summary>
    internal ConfigEntry<bool> ImportReferenceSettings { get; }

    /// <summary>Import conflict resolutions: Target=SourceSetting pairs separated by ';'.</summary>
    internal ConfigEntry<string> ImportConflictChoices { get; }

    /// <summary>Shortcut overrides for import collisions: Target=Key pairs separated by ';'.</summary>
    internal ConfigEntry<string> ImportBindingOverrides { get; }

    /// <summary>True while Wildroot steps aside; read by the activity decision.</summary>
    internal bool SteppedAside { get; set; }

    /// <summary>Raised whenever a setting entry changes, with its "section.key" name.</summary>
    public event Action<string>? Changed;

    /// <summary>
    /// Incremented on every setting change. Consumers that cache something derived from
    /// the configuration (the farming rules block) refresh against this revision.
    /// </summary>
    internal int Revision { get; private set; }
    /// <summary>
    /// Every bound setting keyed by its "Section.Key" id; Add throws on a repeated id, which is why
    /// the mapping loop skips targets already present.
    /// </summary>
    private readonly Dictionary<string, ConfigEntryBase> entries = new(StringComparer.Ordinal);
    /// <summary>
    /// Scope per id, filled alongside entries by Add so both dictionaries hold the same keys; the
    /// constructor's tracking loop indexes scopes with every key of entries.
    /// </summary>
    private readonly Dictionary<string, ConfigScope> scopes = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps a mapping rule's source name to its target id; Dictionary.Add throws if two rules share
    /// a source name.
    /// </summary>
    private readonly Dictionary<string, string> aliases = new(StringComparer.Ordinal);
    /// <summary>
    /// Cached farming rules, paired with the Revision they were built at.
    /// </summary>
    private FarmingRules? farming;
    /// <summary>
    /// -1 differs from the starting Revision of 0, so the first Farming read builds the rules.
    /// </summary>
    private int farmingRevision = -1;
    private bool active;
    /// <summary>
    /// Unity frame at which facts, active and growth were last decided; -1 makes Refresh recompute,
    /// and each setting change resets it to that.
    /// </summary>
    private int decidedFrame = -1;
    private bool placement;
    private bool growth;
    private AuthorityFacts facts;
    /// <summary>
    /// Frame at which placement was last decided; -2 matches no frame number Refresh can store, so
    /// the next UnrestrictedPlacement read recomputes.
    /// </summary>
    private int placementFrame = -2;
    /// <summary>
    /// Set once BindPresets finishes and cleared by Dispose; while false, ObservePreset ignores
    /// changes, so adjustments made during loading are not tracked as edits.
    /// </summary>
    private bool presetsReady;
    /// <summary>
    /// True while this class writes preset values itself, so the SettingChanged events from those
    /// writes are not observed as user edits.
    /// </summary>
    private bool writingPreset;
    private readonly WildrootPresetChanges presetChanges = new();

    /// <summary>
    /// Order matters: schema check and change handler first, mapping entries next, then fixed,
    /// farming and preset entries, the shortcut upgrade once every shortcut exists, and scope
    /// tracking last over the complete set.
    /// </summary>
    public WildrootConfig(ConfigFile file, string assetDirectory)
    {
        this.file = file;
        bool upgradeShortcuts = false;
        // The 1 to 2 step only sets a flag, because the shortcut upgrade needs entries that are
        // bound further down.
        CyribexConfig.EnsureSchema(file, WildrootSettings.SchemaVersion,
            [new(0, 1, () => { }), new(1, 2, () => upgradeShortcuts = true)]);
        // Subscribed before any Bind, so values changed during construction, such as by the
        // shortcut upgrade, already bump Revision.
        file.SettingChanged += OnFileSettingChanged;
        // A missing file or malformed JSON throws out of the constructor.
        var baseline = JObject.Parse(System.IO.File.ReadAllText(Path.Combine(assetDirectory, "config", "import-mapping.json")));
        // A file without a "schema" value reads as 0 and is rejected as well.
        if (baseline.Value<int>("schema") != 1)
        {
            throw new NotSupportedException("Unsupported import mapping schema");
        }

        // Each rule gives a source, a "Section.Key" target, a type, a default and optional
        // constraints; "rules" must be an array or the cast throws.
        foreach (JObject rule in (JArray)baseline["rules"]!)
        {
            // Metadata-only rules bind nothing and add no alias.
            if (rule.Value<bool>("metadataOnly"))
            {
                continue;
            }

            string id = rule.Value<string>("target")!;
            // Superseded targets are skipped before the alias is recorded, so their source names
            // resolve to nothing through Find.
            if (WildrootSettings.Superseded.ContainsKey(id))
            {
                continue;
            }

            // The alias is stored before the duplicate check, so several source names can point at
            // one target that is bound only once.
            aliases.Add(rule.Value<string>("source")!, id);
            if (entries.ContainsKey(id))
            {
                continue;
            }

            string type = rule.Value<string>("type")!;
            // A missing default becomes an empty string; bool.Parse and int.Parse then throw,
            // while a String setting keeps it as it is.
            string value = rule.Value<string>("default") ?? "";
            string constraints = rule.Value<string>("constraints") ?? "";
            // The id splits at its last dot: "Growth.Crops.OverridePreset" gives section
            // "Growth.Crops" and key "OverridePreset"; an id without a dot makes the slice throw.
            int point = id.LastIndexOf('.');
            string section = id[..point];
            string key = id[(point + 1)..];
            switch (type)
            {
                case "Boolean":
                    Add(id, Bind(section, key, bool.Parse(value), null, null));
                    break;
                case "Int32":
                {
                    // Only Grid.Rows and Grid.Columns get a range, 1 to GridLayout.MaxDimension;
                    // other integers are unbounded.
                    AcceptableValueRange<int>? range = id is "Grid.Rows" or "Grid.Columns"
                        ? new AcceptableValueRange<int>(1, GridLayout.MaxDimension)
                        : null;
                    // Invariant culture keeps the parse independent of the player's locale.
                    Add(id, Bind(section, key, int.Parse(value, CultureInfo.InvariantCulture), range, null));
                    break;
                }
                case "Single":
                    Add(id, Bind(section, key, float.Parse(value, CultureInfo.InvariantCulture), null, null));
                    break;
                case "KeyboardShortcut":
                    // Shortcuts listed as unbound by default, or as having earlier shipped
                    // defaults, start empty instead of taking the mapped default.
                    Add(id, Bind(section, key, WildrootSettings.UnboundByDefault.Contains(id) || WildrootSettings.EarlierShortcutDefaults.ContainsKey(id) ? KeyboardShortcut.Empty : KeyboardShortcut.Deserialize(value), null, null));
                    break;
                case "KeyCode":
                    // Enum.Parse is case-sensitive here and throws on a name KeyCode lacks.
                    Add(id, Bind(section, key, (KeyCode)Enum.Parse(typeof(KeyCode), value), null, null));
                    break;
                case "Color":
                    // Defaults are stored without the leading "#", which is added for Unity's HTML
                    // colour parser.
                    if (!ColorUtility.TryParseHtmlString("#" + value, out Color color))
                    {
                        throw new ArgumentException("Invalid color default");
                    }

                    Add(id, Bind(section, key, color, null, null));
                    break;
                default:
                    // Any type name other than those above is treated as a choice list:
                    // constraints "A, B" give the accepted values A and B. Only "String" stays
                    // free text.
                    AcceptableValueList<string>? choices = type == "String"
                        ? null
                        : new AcceptableValueList<string>(constraints.Split([", "], StringSplitOptions.None));
                    Add(id, Bind(section, key, value, choices, null));
                    break;
            }
        }

        // The indexer throws KeyNotFoundException unless a mapping rule declared General.Enabled.
        Enabled = (ConfigEntry<bool>)entries["General.Enabled"];
        Language = Bind("Presentation", "Language", "Auto",
            new AcceptableValueList<string>("Auto", "English", "Korean", "Spanish", "Chinese", "Russian", "French", "German"),
            "Language of Wildroot's own text. Auto follows the game's language; a named language overrides it for Wildroot only. Your own display choice.");
        Add("Presentation.Language", Language);
        // Bound through BindCheat instead of Bind, so this entry gets no dependency tags; its
        // scope is still recorded by Add.
        Unrestricted = CyribexConfig.BindCheat(file, "Gardening", "Unrestricted", false,
            "Cheat: plant anywhere and let plants grow without space, sunlight, biome or temperature limits. Off by default; in multiplayer the server's value applies and its cheat policy decides who may place this way.",
            WildrootSettings.UnrestrictedCategory);
        Add("Gardening.Unrestricted", Unrestricted);
        Add("Presentation.ExportEnglishReference", Bind("Presentation", "ExportEnglishReference", false, null,
            "Set to true to write Wildroot's English text to a reference file for translators. Wildroot writes it once and sets this back to false."));

        Add("Grid.Enabled", Bind("Grid", "Enabled", true, null,
            "Plant in a grid of Rows by Columns cells with each cultivator use. Off: plant one at a time. Grid: ToggleKey switches this in game."));
        Add("Grid.ToggleKey", Bind("Grid", "ToggleKey", new KeyboardShortcut(KeyCode.None), null,
            "Key that turns grid planting (Grid: Enabled) on or off while you play. Unbound by default."));
        Add("Farm.ToggleKey", Bind("Farm", "ToggleKey", KeyboardShortcut.Empty, null,
            "No longer used: farming mode was removed and this key does nothing. Grid planting and bulk harvesting still in progress stop when you open the pause menu or another window."));
        Add("Harvest.ReplantTarget", Bind("Harvest", "ReplantTarget", "Original", new AcceptableValueList<string>("Original", "Selected"),
            "What replanting after a bulk harvest plants. Original: the same crop that was picked. Selected: the crop currently selected on your cultivator; any other selection keeps the original crop."));
        ExtraResourcesShared = Bind("Catalog", "ExtraResourcesShared", "", null,
            "Managed by Wildroot: the server's extra-resource definitions sent to clients. Edit extra-resources.cfg instead.");
        Add("Catalog.ExtraResourcesShared", ExtraResourcesShared);
        ServerFingerprint = Bind("Catalog", "ServerFingerprint", "", null,
            "Managed by Wildroot: the server's catalog fingerprint; clients compare their own catalog against it.");
        Add("Catalog.ServerFingerprint", ServerFingerprint);
        Add("Restrictions.AshlandsCrops", Bind("Restrictions", "AshlandsCrops", true, null,
            "On: carrots, onions, turnips, oats, poteitr and kale, and their seed crops, grow in the Ashlands as they do in the game and PlantEverything 1.21.4. There they still need a shield unless the planter's Farming level reaches HeatToleranceLevel. Off: these crops do not grow in the Ashlands. Barley, flax, magecap, Jotun puffs and the Ashlands' own plants are not affected. Applies while EnforceBiomesVanilla is on."));
        ImportReferenceSettings = Bind("Import", "ImportReferenceSettings", false, null,
            "Set to true to import PlantEasily and PlantEverything settings once; Wildroot backs up this file first, writes a report to Wildroot/import-report.txt and sets this back to false.");
        Add("Import.ImportReferenceSettings", ImportReferenceSettings);
        ImportConflictChoices = Bind("Import", "ConflictChoices", "", null,
            "Conflict choices for the import, as Target=SourceSetting pairs separated by semicolons.");
        Add("Import.ConflictChoices", ImportConflictChoices);
        ImportBindingOverrides = Bind("Import", "BindingOverrides", "", null,
            "Replacement shortcuts for import collisions, as Target=Key pairs separated by semicolons.");
        Add("Import.BindingOverrides", ImportBindingOverrides);
        // Farming and other preset members must be in entries before BindPresets, whose OnLoad
        // reader looks them up with entries[id] and would throw otherwise.
        BindFarming();
        BindPresets();

        if (upgradeShortcuts)
        {
            // Runs after every entry exists so each shortcut id can be found.
            UpgradeShortcuts();
        }

        // Entries that are not Local go to the blocked-options tracker under this plugin's id;
        // Local ones are left out.
        foreach (var declared in entries)
        {
            var scope = scopes[declared.Key];
            if (scope != ConfigScope.Local)
            {
                CyribexBlockedOptions.Track("com.cyribex.wildroot", declared.Value, scope, true);
            }
        }
    }

    private void OnFileSettingChanged(object sender, SettingChangedEventArgs e)
    {
        // Both frame caches are invalidated, so the next read recomputes even within the same
        // frame.
        decidedFrame = -1;
        placementFrame = -2;
        // A new revision makes the next Farming read rebuild its rules.
        Revision++;
        // Built in the same "Section.Key" form that entries uses, so handlers and ObservePreset
        // get ids they can look up.
        string changed = e.ChangedSetting.Definition.Section + "." + e.ChangedSetting.Definition.Key;
        // Preset tracking sees the change before Changed subscribers do.
        ObservePreset(changed);
        Changed?.Invoke(changed);
    }

    public void Dispose()
    {
        File.SettingChanged -= OnFileSettingChanged;
        File.ConfigReloaded -= OnPresetReloaded;
        // Pending preset edits are dropped, and presetsReady is cleared so ObservePreset ignores
        // later events.
        presetChanges.Clear();
        presetsReady = false;
    }

    private void BindFarming()
    {
        // Shared ranges: percentages 0 to 100 and perk levels 0 to 101, where 101 is the value the
        // descriptions use to turn a perk off.
        var percent = new AcceptableValueRange<float>(0f, 100f);
        var level = new AcceptableValueRange<int>(0, 101);
        Add("Farming.Enabled", Bind("Farming", "Enabled", true, null,
            "Farming skill perks and experience scaling. Off leaves the game's own Farming skill unchanged."));
        Add("Farming.GrowthSpeedAt100", Bind("Farming", "GrowthSpeedAt100", 40f, new AcceptableValueRange<float>(0f, 500f),
            "Percent faster growth at level 100 for everything a player plants, from the planter's level."));
        Add("Farming.GrowSpaceReductionAt100", Bind("Farming", "GrowSpaceReductionAt100", 40f, new AcceptableValueRange<float>(0f, 80f),
            "Percent less room a planted crop needs around it at level 100, from the planter's level."));
        Add("Farming.BonusYieldChanceAt100", Bind("Farming", "BonusYieldChanceAt100", 50f, percent,
            "Bonus crop chance in percent at level 100 when picking, in place of the game's 25%."));
        Add("Farming.SeedReturnChanceAt100", Bind("Farming", "SeedReturnChanceAt100", 30f, percent,
            "Chance in percent at level 100 that picking a crop also gives back its seed."));
        Add("Farming.RainGrowthBonus", Bind("Farming", "RainGrowthBonus", 50f, new AcceptableValueRange<float>(0f, 500f),
            "Percent faster growth while it rains, for everything a player planted."));
        Add("Farming.RowOfThreeLevel", Bind("Farming", "RowOfThreeLevel", 25, level,
            "From this level, planting one crop at a time (a 1 x 1 grid) plants a row of three. 101 turns it off."));
        Add("Farming.RowOfFiveLevel", Bind("Farming", "RowOfFiveLevel", 50, level,
            "From this level, a row of five. 101 turns it off."));
        Add("Farming.AutoReplantLevel", Bind("Farming", "AutoReplantLevel", 50, level,
            "From this level, picking a crop plants it again in the same spot, paid from your inventory. 101 turns it off."));
        Add("Farming.HeatToleranceLevel", Bind("Farming", "HeatToleranceLevel", 75, level,
            "From this planter level, crops grow in the Ashlands without a shield. 101 turns it off."));
        Add("Farming.ColdToleranceLevel", Bind("Farming", "ColdToleranceLevel", 100, level,
            "From this planter level, crops that grow in the Meadows also grow in the Mountain and Deep North. 101 turns it off."));
        Add("Farming.ExperienceMultiplier", Bind("Farming", "ExperienceMultiplier", 1f, new AcceptableValueRange<float>(0f, 10f),
            "Multiplies Farming experience from planting and picking."));
        Add("Farming.TierScaling", Bind("Farming", "TierScaling", true, null,
            "Richer crops teach more: experience is multiplied by the crop's value over TierReferenceValue, never below 1."));
        Add("Farming.TierReferenceValue", Bind("Farming", "TierReferenceValue", 30f, new AcceptableValueRange<float>(1f, 500f),
            "The crop value (health + stamina + eitr, or what it is milled or cooked into) that earns the game's own experience."));
        Add("Farming.TierMaximumMultiplier", Bind("Farming", "TierMaximumMultiplier", 3f, new AcceptableValueRange<float>(1f, 10f),
            "The most TierScaling multiplies experience by."));
        Add("Farming.DiscoveryMultiplier", Bind("Farming", "DiscoveryMultiplier", 3f, new AcceptableValueRange<float>(1f, 10f),
            "Experience multiplier the first time a character picks each kind of crop."));
        Add("Farming.RowPlanting", Bind("Farming", "RowPlanting", true, null,
            "Your own switch for the row-of-three and row-of-five perks."));
        Add("Farming.AutoReplant", Bind("Farming", "AutoReplant", true, null,
            "Your own switch for the auto-replant perk."));
        Add("SeedCrafting.Enabled", Bind("SeedCrafting", "Enabled", true, null,
            "Workbench recipes that turn one carrot, turnip, onion, kale or poteitr into two of its seeds."));
    }

    /// <summary>
    /// Rebuilt only when Revision has moved since the last build; reads within one revision share a
    /// single object.
    /// </summary>
    internal FarmingRules Farming
    {
        get
        {
            if (farming != null && farmingRevision == Revision)
            {
                return farming;
            }

            farmingRevision = Revision;
            // Each fallback repeats the default bound in BindFarming and applies only if the entry
            // is missing or holds another type, so a changed default must be changed in both
            // places.
            return farming = new FarmingRules
            {
                Enabled = Get("Farming.Enabled", true),
                GrowthSpeedAt100 = Get("Farming.GrowthSpeedAt100", 40f),
                GrowSpaceReductionAt100 = Get("Farming.GrowSpaceReductionAt100", 40f),
                BonusYieldChanceAt100 = Get("Farming.BonusYieldChanceAt100", 50f),
                SeedReturnChanceAt100 = Get("Farming.SeedReturnChanceAt100", 30f),
                RainGrowthBonus = Get("Farming.RainGrowthBonus", 50f),
                RowOfThreeLevel = Get("Farming.RowOfThreeLevel", 25),
                RowOfFiveLevel = Get("Farming.RowOfFiveLevel", 50),
                AutoReplantLevel = Get("Farming.AutoReplantLevel", 50),
                HeatToleranceLevel = Get("Farming.HeatToleranceLevel", 75),
                ColdToleranceLevel = Get("Farming.ColdToleranceLevel", 100),
                ExperienceMultiplier = Get("Farming.ExperienceMultiplier", 1f),
                TierScaling = Get("Farming.TierScaling", true),
                TierReferenceValue = Get("Farming.TierReferenceValue", 30f),
                TierMaximumMultiplier = Get("Farming.TierMaximumMultiplier", 3f),
                DiscoveryMultiplier = Get("Farming.DiscoveryMultiplier", 3f),
                RowPlanting = Get("Farming.RowPlanting", true),
                AutoReplant = Get("Farming.AutoReplant", true),
            };
        }
    }

    /// <summary>
    /// Unbinds shortcuts still at their earlier shipped defaults, saves the file and
    /// records a note for the player.
    /// </summary>
    private void UpgradeShortcuts()
    {
        var moved = new List<string>();
        foreach (string id in WildrootSettings.EarlierShortcutDefaults.Keys)
        {
            // Ids that are not bound, or are bound as another type, are skipped.
            if (!entries.TryGetValue(id, out var entry)) continue;
            if (entry is not ConfigEntry<KeyboardShortcut> shortcut) continue;
            // The current value is serialized and passed with the id; only a true answer clears
            // the shortcut.
            if (WildrootSettings.UpgradeShortcut(id, shortcut.Value.Serialize()))
            {
                // This assignment raises SettingChanged like any edit; the explicit save follows
                // once, after the loop.
                shortcut.Value = KeyboardShortcut.Empty;
                moved.Add(id);
            }
        }

        // When nothing was cleared there is no save, and ShortcutUpgradeNote stays null.
        if (moved.Count == 0)
        {
            return;
        }

        File.Save();
        // Lists the cleared ids, comma-separated, for the player.
        ShortcutUpgradeNote = "Wildroot shortcuts left at their earlier defaults are now unbound (their switches are settings rows): " + string.Join(", ", moved) + ". Shortcuts you changed are kept.";
    }

    internal string? ShortcutUpgradeNote { get; private set; }
    /// <summary>
    /// entries.Add runs first, so a repeated id throws before scopes changes, which keeps both
    /// dictionaries on the same keys.
    /// </summary>
    private void Add(string id, ConfigEntryBase entry)
    {
        entries.Add(id, entry);
        scopes.Add(id, WildrootSettings.ScopeOf(id));
    }
    /// <summary>
    /// The description falls back from the given text, to imported help for the id, to a generic
    /// "Wildroot {key} setting." line.
    /// </summary>
    private ConfigEntry<T> Bind<T>(string section, string key, T value, AcceptableValueBase? acceptable = null, string? description = null)
    {
        string id = section + "." + key;
        string text = description ?? WildrootImportedHelp.Description(id) ?? $"Wildroot {key} setting.";
        var scope = WildrootSettings.ScopeOf(id);
        // Internal ids are bound hidden and carry no dependencies.
        if (WildrootImportedHelp.IsInternal(id))
        {
            return CyribexConfig.BindHidden(file, section, key, value, text, scope, acceptable);
        }

        // Visible entries carry the dependency tags built for their id.
        return CyribexConfig.Bind(file, section, key, value,
            new ConfigDescription(text, acceptable, Dependencies(id)), scope);
    }

    /// <summary>
    /// Builds the tags for a ConfigDescription; ids not listed get an empty array.
    /// </summary>
    private object[] Dependencies(string id)
    {
        string? extra = null;
        switch (id)
        {
            // Grid size needs both the plugin and grid planting switched on.
            case "Grid.Rows" or "Grid.Columns": return [new ConfigDependency(() => Get("General.Enabled", true) && Get("Grid.Enabled", true), () => "Requires General: Enabled and Grid: Enabled.")];
            // These also need their own perk switch, for example RowOfFiveLevel needs
            // Farming.RowPlanting.
            case "Farming.RowOfThreeLevel" or "Farming.RowOfFiveLevel": extra = "Farming.RowPlanting"; break;
            case "Farming.AutoReplantLevel": extra = "Farming.AutoReplant"; break;
            case "Farming.TierReferenceValue" or "Farming.TierMaximumMultiplier": extra = "Farming.TierScaling"; break;
            // These need only the plugin and farming switches, so extra stays null.
            case "Farming.RainGrowthBonus" or "Farming.GrowthSpeedAt100" or "Farming.HeatToleranceLevel" or "Farming.ColdToleranceLevel" or "Farming.BonusYieldChanceAt100" or "Farming.SeedReturnChanceAt100" or "Farming.GrowSpaceReductionAt100" or "Farming.ExperienceMultiplier" or "Farming.TierScaling" or "Farming.RowPlanting" or "Farming.AutoReplant" or "Farming.DiscoveryMultiplier":
                break;
            default: return [];
        }

        // Both lambdas are evaluated when called, so the condition follows later edits; for
        // AutoReplantLevel the text reads "Requires General: Enabled and Farming: Enabled and
        // Farming.AutoReplant.".
        return [new ConfigDependency(() => Get("General.Enabled", true) && Get("Farming.Enabled", true) && (extra == null || Get(extra, true)),
            () => "Requires General: Enabled and Farming: Enabled" + (extra == null ? "" : $" and {extra}") + ".")];
    }
    /// <summary>
    /// An alias is followed once only; unknown ids give null.
    /// </summary>
    public ConfigEntryBase? Find(string id)
    {
        if (aliases.TryGetValue(id, out string? alias))
        {
            id = alias;
        }

        return entries.TryGetValue(id, out var entry) ? entry : null;
    }
    /// <summary>
    /// Returns fallback when the id is unknown or its value is not a T: Get("Grid.Rows", 0f) on the
    /// int entry gives 0f.
    /// </summary>
    public T Get<T>(string id, T fallback) => Find(id)?.BoxedValue is T value ? value : fallback;
    /// <summary>
    /// Aliases are resolved the same way as in Find; unknown ids count as Local.
    /// </summary>
    public ConfigScope ScopeOf(string id)
    {
        if (aliases.TryGetValue(id, out string? alias))
        {
            id = alias;
        }

        return scopes.TryGetValue(id, out var scope) ? scope : ConfigScope.Local;
    }
    public IReadOnlyDictionary<string, ConfigEntryBase> Entries => entries;

    /// <summary>
    /// The session's authority facts; offline defaults until Crucible is ready.
    /// </summary>
    internal static AuthorityFacts Facts
        => Cyribex.Crucible.Plugin.IsReady
            ? CyribexAuthority.Facts("com.cyribex.wildroot")
            : new AuthorityFacts(SessionRole.Offline, false, false, default, PeerClass.None, ServerProduct.None);

    /// <summary>
    /// Offline until Crucible is ready, in line with Facts.
    /// </summary>
    internal static SessionRole Role => Cyribex.Crucible.Plugin.IsReady ? Cyribex.Crucible.Plugin.Session.Role : SessionRole.Offline;

    public bool Active
    {
        get
        {
            Refresh();
            return active;
        }
    }

    /// <summary>
    /// Computed at most once per decided frame and only while active. A client whose cheat policy
    /// lets players use Unrestricted takes its own value directly; every other case asks
    /// WildrootCheats.Placement with the policy, the local platform id for clients only, and the
    /// local value.
    /// </summary>
    public bool UnrestrictedPlacement
    {
        get
        {
            Refresh();
            // Equal only after a computation in this frame with no setting change since.
            if (placementFrame == decidedFrame)
            {
                return placement;
            }

            placementFrame = decidedFrame;
            placement = active && (facts.Role == SessionRole.Client
                && CyribexMischief.PlayersMay(Unrestricted)
                    ? Unrestricted.Value
                    : WildrootCheats.Placement(
                        facts, CyribexMischief.Policy,
                        facts.Role == SessionRole.Client ? CyribexMischief.LocalPlatformId() : null,
                        Unrestricted.Value));
            return placement;
        }
    }

    public bool UnrestrictedGrowth
    {
        get
        {
            Refresh();
            return growth;
        }
    }

    /// <summary>
    /// Decides facts, active and growth once per Unity frame.
    /// </summary>
    private void Refresh()
    {
        int frame = UnityEngine.Time.frameCount;
        if (frame == decidedFrame)
        {
            return;
        }

        decidedFrame = frame;
        facts = Facts;
        // Changing SteppedAside does not reset this cache, so it takes effect from the next frame.
        active = WildrootCheats.Active(facts, Enabled.Value, SteppedAside);
        // Growth can only be unrestricted while active.
        growth = active && WildrootCheats.Growth(facts, Unrestricted.Value);
    }

    internal void NotifyUnrestrictedBlocked()
    {
        // Only when the player switched Unrestricted on, placement was still refused and Wildroot
        // is active; reading UnrestrictedPlacement first also refreshes the frame decision.
        if (Unrestricted.Value && !UnrestrictedPlacement && Active)
        {
            CyribexMischief.TryUse("com.cyribex.wildroot", "Gardening.Unrestricted", WildrootSettings.UnrestrictedCategory, "Wildroot unrestricted planting");
        }
    }

    private void BindPresets()
    {
        // Every selector defaults to CyriBexDefault; the description is passed by name, so the
        // acceptable-values argument stays null.
        Add("Grid.SizePreset", Bind("Grid", "SizePreset", WildrootPreset.CyriBexDefault,
            description: "Your grid size. Vanilla: 1 by 1; CyriBexDefault: 2 by 2; Relaxed: 4 by 4. Custom keeps your numbers. Choosing a preset writes Rows and Columns immediately; editing either number selects Custom. Saved numbers are never replaced on load."));
        Add("Grid.SpacingPreset", Bind("Grid", "SpacingPreset", WildrootPreset.CyriBexDefault,
            description: "Your extra spacing between plants. Vanilla and CyriBexDefault: no extra spacing; Relaxed: 0.5 meters for crops and 1 meter for saplings. Custom keeps your numbers. Choosing a preset applies immediately; editing either extra spacing selects Custom. Saved numbers are never replaced on load."));
        Add("Planting.EffortPreset", Bind("Planting", "EffortPreset", WildrootPreset.CyriBexDefault,
            description: "Host-owned cultivator effort. Vanilla and CyriBexDefault: native stamina and durability costs, partial planting allowed, invalid extra cells skipped. Relaxed: no stamina or durability cost, with the same placement checks. Custom keeps your choices. Changes apply immediately; editing a member selects Custom. Saved choices are never replaced on load."));
        Add("Farming.ProgressionPreset", Bind("Farming", "ProgressionPreset", WildrootPreset.CyriBexDefault,
            description: "Host-owned Farming progression. Vanilla turns off Wildroot Farming perks and extra experience scaling. CyriBexDefault restores Wildroot growth, yield, seed, rain, perk-level and experience defaults. Relaxed gives faster growth, more yields and seeds, earlier perks and 1.5 times experience. Custom keeps your values. Changes apply immediately; editing a member selects Custom. Saved values are never replaced on load. Your RowPlanting and AutoReplant switches are kept."));
        Add("Growth.Crops.OverridePreset", Bind("Growth.Crops", "OverridePreset", WildrootPreset.CyriBexDefault,
            description: "Host-owned crop overrides. Vanilla and CyriBexDefault disable overrides and set scale to 0.9-1.1, growth to 4000-5000 seconds and clearance to 0.5 meters. Relaxed enables overrides with 2000-2500 seconds, the same scale and clearance. Custom keeps your values. Changes apply immediately; editing a member selects Custom. Saved values are never replaced on load. Growing-condition switches are kept."));

        // OnLoad gets the stored label and a reader for member values and returns the label that
        // fits them; only the selector is written here.
        foreach (WildrootPresetGroup group in WildrootPresets.Groups)
        {
            var selector = (ConfigEntry<WildrootPreset>)entries[group.Selector];
            WildrootPreset confirmed = selector.Value;
            WildrootPreset adjusted = group.OnLoad(confirmed, id => entries[id].BoxedValue);
            if (confirmed != adjusted)
            {
                // Automatic saving is turned off while the label is set and restored in finally,
                // so the label is persisted through PersistOwnValue even if that call throws.
                bool savesOnSet = File.SaveOnConfigSet;
                File.SaveOnConfigSet = false;
                try
                {
                    selector.Value = adjusted;
                    CyribexConfig.PersistOwnValue(selector);
                }
                finally
                {
                    File.SaveOnConfigSet = savesOnSet;
                }
            }
        }

        // The session generation and role are recorded so ApplyPendingPresets can tell a later
        // session from this one.
        presetGeneration = Cyribex.Crucible.Plugin.IsReady ? Cyribex.Crucible.Plugin.Session.Generation : 0;
        presetRole = Role;
        presetsReady = true;
        // Hooked only after the labels are settled.
        File.ConfigReloaded += OnPresetReloaded;
    }

    private long presetGeneration;
    private SessionRole presetRole;
    private bool presetReloaded;
    /// <summary>
    /// A reload drops pending edits and makes the next ApplyPendingPresets re-check every group's
    /// label against its members.
    /// </summary>
    private void OnPresetReloaded(object? sender, EventArgs e)
    {
        presetChanges.Clear();
        presetReloaded = true;
    }

    private void ObservePreset(string id)
    {
        // Ignored before presets are ready, after Dispose, and during this class's own preset
        // writes.
        if (!presetsReady || writingPreset)
        {
            return;
        }

        // The tracker is also told whether this peer is a client.
        presetChanges.Observe(id, Role == SessionRole.Client);
    }

    /// <summary>
    /// Each call handles session changes and reloads first, then writes any pending preset edits.
    /// </summary>
    internal void ApplyPendingPresets()
    {
        long generation = Cyribex.Crucible.Plugin.IsReady ? Cyribex.Crucible.Plugin.Session.Generation : 0;
        // A new session generation or a different role counts as a session change; for example, a
        // move from Offline to Client changes the role.
        bool sessionChanged = generation != presetGeneration || Role != presetRole;
        if (sessionChanged)
        {
            // Edits pending from the previous session are dropped.
            presetChanges.Clear();
            presetReloaded = false;
            presetGeneration = generation;
            presetRole = Role;
        }

        if (presetReloaded || sessionChanged)
        {
            presetReloaded = false;
            foreach (WildrootPresetGroup group in WildrootPresets.Groups)
            {
                // After a reload every group is checked; after a session change only groups whose
                // selector is Local.
                if (!sessionChanged || ScopeOf(group.Selector) == ConfigScope.Local)
                {
                    // Groups this peer may not write are skipped.
                    if (WildrootPresets.CanWrite(group, Role == SessionRole.Client))
                    {
                        var current = (WildrootPreset)entries[group.Selector].BoxedValue;
                        // When the label no longer fits its members, an edit of the group's first
                        // member is recorded, so the flush below handles the group like a user
                        // edit.
                        if (group.OnLoad(current, id => entries[id].BoxedValue) != current)
                        {
                            presetChanges.Observe(group.Members[0], Role == SessionRole.Client);
                        }
                    }
                }
            }
        }

        // Flush gets client status, a value reader, and a callback that receives a group and the
        // member values to write.
        presetChanges.Flush(
            Role == SessionRole.Client,
            id => entries[id].BoxedValue,
            (group, values) =>
        {
            // Nothing is written when every target already holds its value.
            if (values.All(pair => Equals(entries[pair.Key].BoxedValue, pair.Value)))
            {
                return;
            }

            var targets = values.Keys.Select(id => entries[id]).ToArray();
            try
            {
                // The write runs inside the batch with writingPreset set, so its own
                // SettingChanged events are not observed as new edits.
                var grouped = CyribexConfig.AmendBatch(
                    "com.cyribex.wildroot",
                    targets,
                    () =>
                    {
                        writingPreset = true;
                        try { PresetConfigStore.Write(File, values, Find); }
                        finally { writingPreset = false; }
                    },
                    "Wildroot");
                // A refused batch becomes an exception so it takes the same recovery path as a
                // thrown one.
                if (!grouped.Applied)
                {
                    throw new InvalidOperationException($"Preset authority or synchronization refused {group.Selector}.");
                }
            }
            catch (Exception exception)
            {
                // Recovery: the label is recomputed from the current members and, if it differs,
                // amended at the selector's own scope.
                var selector = (ConfigEntry<WildrootPreset>)entries[group.Selector];
                WildrootPreset desired = group.OnLoad(selector.Value, id => entries[id].BoxedValue);
                if (desired != selector.Value)
                {
                    writingPreset = true;
                    try
                    {
                        var correction = CyribexConfig.Amend(
                            selector,
                            "com.cyribex.wildroot",
                            ScopeOf(group.Selector),
                            desired,
                            "Wildroot",
                            true);
                        // A refused correction also becomes an exception, handled below.
                        if (!correction.Applied)
                        {
                            throw new InvalidOperationException("Preset label correction was refused.");
                        }
                    }
                    catch (Exception correctionException)
                    {
                        // If the correction fails too, the label is set directly only when the
                        // metadata allows it without a server amendment, with automatic saving
                        // off; both failures are then thrown together.
                        if (CyribexConfig.TryGetMetadata(selector, out ConfigEntryMetadata metadata)
                            && metadata.Decision.Allowed && !metadata.Decision.RequiresServerAmendment)
                        {
                            bool previousWrite = File.SaveOnConfigSet;
                            File.SaveOnConfigSet = false;
                            try { selector.Value = desired; }
                            finally { File.SaveOnConfigSet = previousWrite; }
                        }

                        throw new AggregateException(
                            "Preset application and saved label correction failed; the own-value live label was reconciled where authorized.", exception, correctionException);
                    }
                    finally
                    {
                        // Cleared on every path out of the correction.
                        writingPreset = false;
                    }
                }

                // Reached only when no correction was needed or it succeeded; the original
                // exception is rethrown with its stack.
                throw;
            }
        });
    }
}
