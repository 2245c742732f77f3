/*
 * Hooks the game's piece placement and runs the plugin's lifecycle. Awake builds settings,
 * localization, registration and the controllers in dependency order, and sets Instance and Ready
 * only when all of them succeed. Start either steps aside or applies the Harmony patches. Update
 * then handles presets and import requests and drives every controller once per frame. The
 * placement patch hands pieces the PlacementController accepts to that controller, using a layout
 * from the grid preview. Shutdown tears the parts down and releases pending-placement safety only
 * once the placement controller has finished retiring. PresetConfigStore writes preset values
 * through a staged copy of the config file.
 */
using BepInEx;
using HarmonyLib;
using ZalraRia.Cyribex.Crucible;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using BepInEx.Configuration;

namespace ZalraRia.Wildroot.Runtime
{
    [HarmonyPatch(typeof(Player), "TryPlacePiece")]
    internal static class PlacementInputPatch
    {
        /// <summary>
        /// Returning true lets the game's own method run; every path that handles the piece sets
        /// the result to false and returns false, which skips it.
        /// </summary>
        private static bool Prefix(Player __instance, Piece piece, ref bool __result)
        {
            var plugin = Plugin.Instance; var controller = plugin?.Planting; var preview = plugin?.Preview;
            if (!plugin || !plugin.GameplayAvailable || __instance != Player.m_localPlayer || controller == null || preview == null || !controller.CanHandle(piece)) return true;
            __result = false;
            if (InputController.Blocked() || controller.IsPlanting) return false;
            var ghost = (GameObject)NativeFields.PlacementGhost.GetValue(__instance);
            if (!ghost || !ghost.activeSelf) return false;
            var status = (Player.PlacementStatus)NativeFields.PlacementStatus.GetValue(__instance);
            // These statuses come from the surroundings, and only they can be overridden by
            // UnrestrictedPlacement; any other non-Valid status always blocks.
            bool world = status is Player.PlacementStatus.WrongBiome or Player.PlacementStatus.NeedCultivated or Player.PlacementStatus.NeedDirt or Player.PlacementStatus.MoreSpace or Player.PlacementStatus.WrongBiomeArea or Player.PlacementStatus.NoShip;
            if (status != Player.PlacementStatus.Valid && !(plugin.Settings.UnrestrictedPlacement && world)) { if (world) plugin.Settings.NotifyUnrestrictedBlocked(); return false; }
            var displayed = preview.Current;
            // The displayed layout is reused only for the same piece, the expected cell count, a
            // first cell within 0.01 units of the ghost (squared distance under 0.0001) and a
            // rotation within 0.01 degrees; otherwise it is recomputed at the ghost's pose.
            PlantingLayout layout = displayed != null && displayed.Piece == piece && displayed.Cells.Length == preview.CellCount(piece) && (displayed.Cells[0] - ghost.transform.position).sqrMagnitude < .0001f && Quaternion.Angle(displayed.Rotation, ghost.transform.rotation) < .01f ? displayed : preview.Compute(__instance, piece, ghost.transform.position, ghost.transform.rotation, false);
            preview.EvaluateAll(__instance, layout, ghost);
            var plan = controller.Plan(__instance, layout);
            // A refused plan shows its message and still goes to SubmitFromGame.
            if (plan.Refused) __instance.Message(MessageHud.MessageType.Center, GridPreview.Message(plan.Reason));
            controller.SubmitFromGame(piece, layout, plan);
            return false;
        }
    }

    [BepInPlugin(Guid, "Wildroot", Version), BepInDependency("com.cyribex.crucible", "0.3.33"), BepInDependency("com.cyribex.crucible.ui", "0.3.22"), BepInDependency("com.jotunn.jotunn", "2.30.2"), Jotunn.Utils.NetworkCompatibility(Jotunn.Utils.CompatibilityLevel.EveryoneMustHaveMod, Jotunn.Utils.VersionStrictness.Minor)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// unityThread is captured when the component is constructed; Shutdown and the later safety
        /// release compare against it.
        /// </summary>
        public const string Guid = "com.cyribex.wildroot"; public const string Version = "0.1.22"; private ProductRegistration registration; private Harmony harmony; private readonly int unityThread = Thread.CurrentThread.ManagedThreadId;
        private PrefabRegistrar catalog; private LocalizationLoader localization; private float previewErrorTime = -60; private bool importRequested, wasActive;
        internal static Plugin Instance { get; private set; }
        internal PrefabRegistrar Catalog => catalog;
        internal LocalizationLoader Text => localization;
        public GridHud GridInformation { get; private set; }
        public WildrootConfig Settings { get; private set; }
        public PlacementController Planting { get; private set; }
        public InputController Controls { get; private set; }
        public HarvestController Harvesting { get; private set; }
        public GridPreview Preview { get; private set; }
        internal FarmingFeatures Farming { get; private set; }
        internal void LogPreviewError(Exception error)
        { if (Time.unscaledTime - previewErrorTime < 30) return; previewErrorTime = Time.unscaledTime; Logger.LogError("Wildroot grid preview failed: " + error.GetType().Name + ": " + error.Message); }
        public bool Ready { get; private set; }
        public bool GameplayAvailable => Ready && catalog?.Registered == true && Settings?.SteppedAside == false;
        public ImportOutcome LastImport { get; private set; }
        internal string AssetDirectory => Path.Combine(Path.GetDirectoryName(Info.Location), "assets");
        internal static string ImportReportPath => Path.Combine(Paths.ConfigPath, "Wildroot", "import-report.txt");

        private void Awake()
        {
            try
            {
                // Any exception here reaches the catch, which calls Shutdown to dispose the parts
                // already built and leaves Ready false.
                if (!Cyribex.Crucible.Plugin.IsReady) throw new InvalidOperationException("Required Crucible is not ready");
                Settings = new WildrootConfig(Config, AssetDirectory);
                if (Settings.ShortcutUpgradeNote != null) Logger.LogInfo(Settings.ShortcutUpgradeNote);
                Logger.LogInfo("Wildroot retains but ignores obsolete configuration keys: " + string.Join(", ", WildrootPresets.Retired) + ".");
                localization = new LocalizationLoader(Settings, AssetDirectory, Info.Metadata, Logger);
                registration = Cyribex.Crucible.Plugin.Services.Register(new ProductMetadata(Guid, "Wildroot", new Version(Version), new Version(0, 1), new Version(0, 1), MultiplayerPolicy.RequiredMatching, "Hearth"));
                // Step-aside is declared only when nothing is declared yet for this Guid, and it
                // names the mods listed as import sources.
                if (!Cyribex.Crucible.Plugin.Services.StepAside.Declared(Guid).Any()) Cyribex.Crucible.CyribexStepAside.Declare(Guid, "Wildroot", ReferenceImport.Sources.Select(s => s.Mod));
                catalog = new PrefabRegistrar(Settings, AssetDirectory, Logger);
                Planting = new PlacementController(Settings, catalog, Logger);
                Preview = new GridPreview(Settings, catalog, Planting);
                Controls = new InputController(Settings, Planting);
                Harvesting = new HarvestController(Settings, Logger, catalog, Planting, registration);
                GridInformation = new GridHud(Settings, Planting, localization);
                Settings.Changed += OnSettingChanged;
                // Instance and Ready are set last, so the patch and Update see nothing until every
                // controller exists.
                Instance = this; Ready = true;
                Logger.LogInfo("Wildroot development configuration and Hearth registration ready; gameplay parity not established.");
            }
            catch (Exception error) { Shutdown(); Logger.LogError("Wildroot initialization rejected: " + error.GetType().Name + ": " + error.Message); }
        }

        private void Start()
        {
            if (!Ready || Settings == null) return;
            try
            {
                // When stepping aside, no patches are applied and Farming stays null, but the
                // import flag is still read so settings can be imported.
                Settings.SteppedAside = Cyribex.Crucible.CyribexStepAside.ShouldYield(Guid);
                if (!Settings.SteppedAside)
                {
                    harmony = new Harmony(Guid); harmony.PatchAll(typeof(Plugin).Assembly); NativePlacementReceipts.ReleasePendingSafety(); Farming = new FarmingFeatures(Settings, localization);
                }
                else Logger.LogInfo("Wildroot stays off while a reference mod is installed; its settings can still be imported.");
                importRequested = Settings.ImportReferenceSettings.Value;
            }
            catch (Exception error)
            {
                // On failure, patches are removed and the plugin is marked as stepped aside, which
                // turns GameplayAvailable false.
                harmony?.UnpatchSelf();
                harmony = null;
                Settings.SteppedAside = true;
                Logger.LogError("Wildroot start rejected: " + error.GetType().Name + ": " + error.Message);
            }
        }

        private void OnSettingChanged(string id)
        {
            // Only raises a flag; the import itself runs on the next Update, not inside the change
            // callback.
            if (id == "Import.ImportReferenceSettings") { if (Settings?.ImportReferenceSettings.Value == true) importRequested = true; }
            // Each toggle cancels its work only when switched off; turning it on does nothing
            // here.
            if (id == "Harvest.Replant" && Settings?.Get<bool>(id, false) == false) Harvesting?.CancelPendingReplants();
            if (id == "General.Enabled" && Settings?.Get<bool>(id, true) == false) Harvesting?.CancelAll();
            if (id == "Harvest.Enabled" && Settings?.Get<bool>(id, true) == false) { Harvesting?.CancelBulk(); }
        }

        private void Update()
        {
            if (!Ready) return;
            // A failed preset save is only warned about, and the rest of the frame still runs.
            try { Settings.ApplyPendingPresets(); } catch (Exception e) { Logger.LogWarning("Wildroot preset could not be saved: " + e.GetType().Name + ": " + e.Message); }
            if (importRequested) { importRequested = false; RunImport(); }
            bool active = Settings.Active;
            // Work is cancelled once, on the frame Active turns from true to false.
            if (wasActive && !active) { Planting?.CancelAll(); Harvesting?.CancelAll(); }
            wasActive = active;
            localization?.Update(); catalog?.Update(); Farming?.Update();
            Controls?.Update(); Planting?.Update(); Harvesting?.Update();
            GridInformation?.Update();
        }

        private void RunImport()
        {
            var settings = Settings; if (settings == null) return;
            ReferenceImportTarget approved = null; LastImport = null;
            try
            {
                // The approved target covers every source config file and the mapping file.
                approved = new ReferenceImportTarget(Config, ReferenceImport.Sources.Select(s => Path.Combine(Paths.ConfigPath, s.ConfigFile)).Concat(new[] { Path.Combine(AssetDirectory, "config", "import-mapping.json") }));
                var converter = ReferenceImport.Converter(File.ReadAllText(Path.Combine(AssetDirectory, "config", "import-mapping.json")));
                var source = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>();
                foreach (var reference in ReferenceImport.Sources) source.AddRange(CyribexConversion.ReadSourceConfig(Path.Combine(Paths.ConfigPath, reference.ConfigFile), reference.Prefix));
                LastImport = ReferenceImport.Run(WildrootConfig.Role, converter, source, approved, settings.ImportConflictChoices.Value, settings.ImportBindingOverrides.Value);
                Directory.CreateDirectory(Path.GetDirectoryName(ImportReportPath)); File.WriteAllLines(ImportReportPath, LastImport.Report);
                // The log line quotes the last line of the report.
                string outcome = "Wildroot import " + LastImport.Status + ": " + LastImport.Report[LastImport.Report.Count - 1] + " Report: " + ImportReportPath;
                if (LastImport.Status == ImportStatus.Imported) Logger.LogInfo(outcome); else Logger.LogWarning(outcome);
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || error is FormatException || error is NotSupportedException || error is InvalidDataException || error is ArgumentException)
            {
                // The wording depends on whether the import already saved settings locally before
                // failing.
                Logger.LogWarning((approved?.SavedLocally == true ? "Wildroot import saved locally; completion failed: " : "Wildroot import failed; nothing was written: ") + error.GetType().Name + ": " + error.Message);
            }
            finally { if (settings.ImportReferenceSettings.Value) settings.ImportReferenceSettings.Value = false; }
        }

        private void OnDestroy() { Shutdown(); }

        private void Shutdown()
        {
            var context = SynchronizationContext.Current;
            // World and session are read only on the constructing thread with a synchronization
            // context; otherwise they stay 0 and "", which makes both the preserve flag and the
            // later release fail.
            bool sameThread = context != null && Thread.CurrentThread.ManagedThreadId == unityThread && SynchronizationContext.Current == context;
            long world = sameThread ? NativeWorld.CurrentUid() : 0;
            string session = sameThread && Cyribex.Crucible.Plugin.IsReady ? Cyribex.Crucible.Plugin.Session.SessionId : "";
            // The controller is kept in a local so its retirement task and recovery flag can be
            // checked after the property is cleared.
            var planting = Planting;
            // Ready is cleared first, so Update and the placement patch stop using parts that are
            // being disposed.
            Ready = false;
            Farming?.Dispose(); Farming = null;
            Preview?.Dispose(); Preview = null;
            GridInformation?.Dispose(); GridInformation = null;
            localization?.Dispose(); localization = null;
            Controls?.CancelQueuedWork(); Controls?.ReleaseMenu(); Controls = null;
            var retirement = planting?.ShutdownAsync();
            Planting = null;
            Harvesting?.Dispose(); Harvesting = null;
            // Pending safety is preserved before unpatching, with a flag that is true only when
            // world and session are known; the returned token is handed to the later release.
            object safetyOwnership = NativePlacementReceipts.PreservePendingSafety(sameThread && world != 0 && session.Length > 0);
            harmony?.UnpatchSelf(); harmony = null;
            Instance = null;
            catalog?.Dispose(); catalog = null;
            registration?.Dispose(); registration = null;
            if (Settings != null) { Settings.Changed -= OnSettingChanged; Settings.Dispose(); }
            Settings = null;
            // The task is discarded; ReleaseSafetyAfterRetirement logs its own errors.
            _ = ReleaseSafetyAfterRetirement(retirement ?? Task.CompletedTask, planting, context, world, session, safetyOwnership);
        }

        private async Task ReleaseSafetyAfterRetirement(Task retirement, PlacementController planting, SynchronizationContext context, long world, string session, object safetyOwnership)
        {
            try
            {
                await retirement;
                // Releases safety only if, after retirement, execution is on the same thread and
                // context, the controller needs no recovery, and the same world and session are
                // still current; in any other case the safety stays in place.
                if (context != null && Thread.CurrentThread.ManagedThreadId == unityThread && SynchronizationContext.Current == context && planting?.HasRecoveryRequired != true &&
                    world != 0 && session.Length > 0 && NativeWorld.IsCurrent(world) && Cyribex.Crucible.Plugin.IsReady && Cyribex.Crucible.Plugin.Session.SessionId == session)
                    NativePlacementReceipts.ReleasePendingSafetyIfClear(safetyOwnership);
            }
            catch (Exception error) { Logger.LogError("Wildroot pending-object safety retained after shutdown: " + error.GetType().Name); }
        }
    }

    /// <summary>
    /// Applies a set of preset values so that the config file is replaced only after a staged copy
    /// reads back every value exactly, and the live entries are restored if any step fails.
    /// </summary>
    internal static class PresetConfigStore
    {
        internal static void Write(BepInEx.Configuration.ConfigFile file, System.Collections.Generic.IReadOnlyDictionary<string, object> values, Func<string, ConfigEntryBase> find)
        {
            string target = Path.GetFullPath(file.ConfigFilePath);
            // The staged file sits next to the target and has a unique name, so it can be moved or
            // replaced onto the target.
            string staged = target + ".preset-" + Guid.NewGuid().ToString("N") + ".tmp";
            // An unknown id throws before any file or entry is touched.
            var targets = values.Keys.ToDictionary(id => id, id => find(id) ?? throw new ArgumentException("Unknown preset member: " + id));
            var before = targets.ToDictionary(pair => pair.Key, pair => pair.Value.BoxedValue);
            bool saveOnSet = file.SaveOnConfigSet; bool stagedCreated = false;
            // Automatic saving is turned off so that setting the live entries later does not write
            // the original file before the staged copy replaces it.
            file.SaveOnConfigSet = false;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                byte[] original = File.Exists(target) ? File.ReadAllBytes(target) : null;
                // CreateNew fails if the staged path already exists; the original bytes are copied
                // so entries not in the preset survive.
                using (var source = new FileStream(staged, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stagedCreated = true; if (original != null) source.Write(original, 0, original.Length); }
                var work = new BepInEx.Configuration.ConfigFile(staged, false) { SaveOnConfigSet = false };
                // Finds the generic Bind(ConfigDefinition, T, ConfigDescription) overload; Single
                // throws unless exactly one matches.
                var bind = typeof(BepInEx.Configuration.ConfigFile).GetMethods().Single(method => method.Name == "Bind" && method.IsGenericMethodDefinition && method.GetParameters().Length == 3 && method.GetParameters()[0].ParameterType == typeof(BepInEx.Configuration.ConfigDefinition));
                foreach (var assignment in values)
                {
                    var entry = targets[assignment.Key];
                    // Binding with the entry's own type, default and description makes the staged
                    // entry apply the same value rules as the live one.
                    var value = (ConfigEntryBase)bind.MakeGenericMethod(entry.SettingType).Invoke(work, new object[] { entry.Definition, entry.DefaultValue, entry.Description });
                    value.BoxedValue = assignment.Value;
                    // If assigning changes the value, for example because a range clamps it, the
                    // preset is rejected.
                    if (!Equals(value.BoxedValue, assignment.Value)) throw new ArgumentException("Preset value was clamped: " + assignment.Key);
                }
                work.Save(); work.Reload();
                // Saving and reloading verifies that each value survives a round trip through the
                // file text.
                foreach (var assignment in values) if (!Equals(work[targets[assignment.Key].Definition].BoxedValue, assignment.Value)) throw new IOException("Preset readback differs: " + assignment.Key);
                // Flush(true) pushes the staged bytes to disk before the swap.
                using (var flushed = new FileStream(staged, FileMode.Open, FileAccess.Write, FileShare.None)) flushed.Flush(true);
                // If the target appeared, disappeared or changed since it was read, the edit is
                // aborted rather than overwriting another writer's changes.
                if (original == null ? File.Exists(target) : !File.Exists(target) || !original.SequenceEqual(File.ReadAllBytes(target))) throw new IOException("Configuration changed during the preset edit.");
                // Live entries are set before the swap, so the catch can restore them if the move
                // or replace fails.
                foreach (var assignment in values) targets[assignment.Key].BoxedValue = assignment.Value;
                if (original == null) File.Move(staged, target); else File.Replace(staged, target, null);
                // Clearing the flag stops the finally block from deleting what is now the target
                // file.
                stagedCreated = false;
            }
            catch { foreach (var item in before) targets[item.Key].BoxedValue = item.Value; throw; }
            finally { file.SaveOnConfigSet = saveOnSet; if (stagedCreated && File.Exists(staged)) File.Delete(staged); }
        }
    }
}
