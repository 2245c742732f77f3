/*
 * Decides each frame which configured shortcuts and gamepad buttons were pressed, and turns them
 * into toggles, grid resizes or an on/off switch in the Wildroot settings. Update rebuilds the
 * down and held key sets from the cached Plan and adds pad aliases and KeyboardShortcut presses.
 * It then passes them to InputRouter.Resolve and applies each resulting action. The Plan is
 * derived from settings and rebuilt through RevisionCache against settings.Revision. The actor,
 * world and LastSelectedPlant fields carry state between frames, and any change of player or world
 * cancels queued planting and harvesting work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using ZalraRia.Cyribex.Crucible;
using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Wildroot.Runtime
{
    public sealed class InputController
    {
        private readonly WildrootConfig settings;
        private readonly PlacementController planting;
        private Player actor;
        private long world;
        private const string MenuId = "wildroot";
        private const string MenuAddOnId = "com.cyribex.wildroot";
        private IDisposable menuEntry;
        /// <summary>
        /// Cache for the Plan built in CurrentPlan, keyed on settings.Revision.
        /// </summary>
        private readonly RevisionCache<Plan> plan = new();
        /// <summary>
        /// down, held and pressedToggles are cleared and refilled on every Update, so they only
        /// describe the current frame.
        /// </summary>
        private readonly HashSet<string> down = new();
        private readonly HashSet<string> held = new();
        private readonly HashSet<InputAction> pressedToggles = new();
        public string LastSelectedPlant { get; private set; } = "";
        internal InputController(WildrootConfig settings, PlacementController planting) { this.settings = settings; this.planting = planting; }
        /// <summary>
        /// A KeyboardShortcut becomes its main key name plus modifier names. Any other value uses
        /// its ToString text with no modifiers, and a null value falls back to "None".
        /// </summary>
        private static KeyChord Chord(object value, string fallback = "None")
        {
            if (value is KeyboardShortcut shortcut)
                return new KeyChord(shortcut.MainKey.ToString(), shortcut.Modifiers.Select(k => k.ToString()).ToArray());
            var text = value?.ToString() ?? fallback;
            return new KeyChord(text, null);
        }
        /// <summary>
        /// Pairs each pad alias used in chords with the gamepad map key that Update resolves
        /// through GamepadMap.TryParse.
        /// </summary>
        private static readonly (string Alias, string GamepadMapKey)[] PadAliases =
        {
            ("PadRight","JoyDPadRight"),("PadLeft","JoyDPadLeft"),("PadUp","JoyDPadUp"),("PadDown","JoyDPadDown"),("PadRightStick","JoyRStick"),("JoystickButton4","JoyLBumper")
        };
        private sealed class Plan
        {
            public IReadOnlyDictionary<InputAction, KeyChord> Actions;
            public KeyChord KeyboardModifier;
            public string GamepadModifier = "None";
            public (string Alias, UnityEngine.KeyCode Code)[] Codes = Array.Empty<(string, UnityEngine.KeyCode)>();
        }
        /// <summary>
        /// Builds the action-to-chord table and the list of key codes to poll from config entries.
        /// plan.Get runs the builder with settings.Revision as the key.
        /// </summary>
        private Plan CurrentPlan() => plan.Get(settings.Revision, () =>
        {
            var actions = new Dictionary<InputAction, KeyChord>
            {
                [InputAction.GlobalEnabled] = Chord(settings.Find("General.ToggleKey")?.BoxedValue), [InputAction.Snapping] = Chord(settings.Find("Grid.SnapKey")?.BoxedValue),
                [InputAction.Grid] = Chord(settings.Find("Grid.ToggleKey")?.BoxedValue), [InputAction.Replanting] = Chord(settings.Find("Harvest.ReplantToggleKey")?.BoxedValue),
                [InputAction.GridColumns] = Chord(settings.Find("Input.IncreaseXKey")?.BoxedValue), [InputAction.GridColumnsDecrease] = Chord(settings.Find("Input.DecreaseXKey")?.BoxedValue),
                [InputAction.GridRows] = Chord(settings.Find("Input.IncreaseYKey")?.BoxedValue), [InputAction.GridRowsDecrease] = Chord(settings.Find("Input.DecreaseYKey")?.BoxedValue)
            };
            var keyboard = Chord(settings.Find("Input.KeyboardModifierKey")?.BoxedValue);
            var gamepad = Chord(settings.Find("Input.GamepadModifierKey")?.BoxedValue).Main;
            // Collects every main key and modifier of all action chords and the keyboard modifier,
            // plus the gamepad modifier's main key, without duplicates.
            var names = actions.Values.Concat(new[] { keyboard }).SelectMany(c => c.Modifiers.Concat(new[] { c.Main })).Concat(new[] { gamepad }).Distinct();
            var codes = new List<(string Alias, UnityEngine.KeyCode Code)>();
            foreach (var alias in names)
                if (Enum.TryParse<UnityEngine.KeyCode>(alias, out var code) && code != UnityEngine.KeyCode.None) codes.Add((alias, code));
            return new Plan { Actions = actions, KeyboardModifier = keyboard, GamepadModifier = gamepad, Codes = codes.ToArray() };
        });

        private InputBindings Bindings()
        {
            var plan = CurrentPlan();
            return new InputBindings(plan.Actions, plan.KeyboardModifier, plan.GamepadModifier, settings.Active);
        }

        private bool ToggleShortcutDown(InputAction action)
        {
            var key = action switch
            {
                InputAction.GlobalEnabled => "General.ToggleKey",
                InputAction.Snapping => "Grid.SnapKey",
                InputAction.Grid => "Grid.ToggleKey",
                InputAction.Replanting => "Harvest.ReplantToggleKey",
                _ => ""
            };
            // Only the four toggle actions have a config key. Any other action gets "" and returns
            // false, and so does an entry that isn't a KeyboardShortcut.
            return key.Length > 0 && settings.Find(key) is ConfigEntry<KeyboardShortcut> entry && entry.Value.IsDown();
        }

        internal bool OverrideGamepadInput
        {
            get
            {
                var actor = Player.m_localPlayer;
                // Gamepad input is only taken over for a living, non-teleporting local player,
                // with settings active and input not blocked.
                if (!actor || actor.IsDead() || actor.IsTeleporting() || !settings.Active || Blocked())
                    return false;
                var ghost = (GameObject)NativeFields.PlacementGhost.GetValue(actor);
                var piece = actor.GetSelectedPiece();
                // Needs a placement ghost and a selected piece that the planting controller
                // accepts, with the gamepad modifier chord held.
                return ghost && piece && planting.CanHandle(piece) && IsHeld(Chord(settings.Find("Input.GamepadModifierKey")?.BoxedValue));
            }
        }
        internal bool WantsBulkHarvest()
            => InputRouter.AllowBulkHarvest(settings.Active && settings.Get("Harvest.Enabled", true), Blocked(),
                IsHeld(Chord(settings.Find("Input.KeyboardHarvestModifierKey")?.BoxedValue)), IsHeld(Chord(settings.Find("Input.GamepadModifierKey")?.BoxedValue)));
        /// <summary>
        /// A chord counts as held only if its main key parses to a real KeyCode and every modifier
        /// also parses and is held. A main key of "None" is therefore never held, and an empty
        /// modifier list adds no condition.
        /// </summary>
        private static bool IsHeld(KeyChord chord)
            => Enum.TryParse<UnityEngine.KeyCode>(chord.Main, out var main) && main != UnityEngine.KeyCode.None && ZInput.GetKey(main)
            && chord.Modifiers.All(key => Enum.TryParse<UnityEngine.KeyCode>(key, out var code) && code != UnityEngine.KeyCode.None && ZInput.GetKey(code));
        /// <summary>
        /// Input is blocked when CyribexInput disallows the user-interface context, or when the
        /// resolved TextViewer check reports it visible.
        /// </summary>
        internal static bool Blocked()
        {
            if (!CyribexInput.Allows(InputContext.UserInterface))
                return true;
            var displayed = textViewerVisible.Get();
            return displayed != null && displayed();
        }
        /// <summary>
        /// Resolves TextViewer.IsVisible by reflection once and returns null when the type or
        /// method is absent, which Blocked treats as not visible.
        /// </summary>
        private static readonly ResolveOnce<Func<bool>> textViewerVisible = new(() =>
        {
            var type = AccessTools.TypeByName("TextViewer");
            if (type == null)
                return null;
            var method = AccessTools.Method(type, "IsVisible", Type.EmptyTypes);
            if (method == null)
                return null;
            // For an instance method, a static "instance" property is preferred, and the static
            // field of that name is only looked up when no property exists.
            var property = method.IsStatic ? null : type.GetProperty("instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            var field = method.IsStatic || property != null ? null : type.GetField("instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            return () =>
            {
                object instance = null;
                if (!method.IsStatic)
                {
                    instance = property != null ? property.GetValue(null) : field?.GetValue(null);
                    // With no live instance, the viewer is treated as not visible.
                    if (instance == null)
                        return false;
                }
                // Any return value other than a boxed true counts as not visible.
                return method.Invoke(instance, Array.Empty<object>()) is true;
            };
        });
        private void TickMenu()
        {
            // Registers the menu entry once. Its label reads localized on/off text and falls back
            // to "Wildroot", and it shows only in gameplay with a local player when the settings
            // add-on entry is not available.
            if (menuEntry == null)
                menuEntry = CyribexMenu.Register(MenuId,
                    () => Plugin.Instance?.Text?.Text(settings.Enabled.Value ? "menu_on" : "menu_off") ?? "Wildroot",
                    ToggleEnabled, () => Player.m_localPlayer != null && Plugin.Instance?.GameplayAvailable == true && !CyribexMenuSettings.Available(MenuAddOnId), 100);
        }
        /// <summary>
        /// Clearing the field lets TickMenu register the entry again on the next Update.
        /// </summary>
        internal void ReleaseMenu() { menuEntry?.Dispose(); menuEntry = null; }
        private void ToggleEnabled()
        {
            // Flips Enabled at server scope through CyribexConfig. If the plugin is inactive
            // afterwards, queued work is cancelled.
            CyribexConfig.Amend(settings.Enabled, MenuAddOnId, ConfigScope.Server, !settings.Enabled.Value, "Wildroot", true);
            if (!settings.Active) CancelQueuedWork();
        }

        internal void Update()
        {
            TickMenu();
            var player = Player.m_localPlayer;
            var uid = NativeWorld.CurrentUid();
            // Any invalid player state, inactive settings, or a change of player or world cancels
            // queued work. actor and world are then updated so a change is only seen once.
            if (!player || player.IsDead() || player.IsTeleporting() || !settings.Active || player != actor || uid != world)
            {
                CancelQueuedWork();
                // The remembered plant is cleared only on a player or world change, not when the
                // player dies or teleports.
                if (player != actor || uid != world) LastSelectedPlant = "";
                actor = player;
                world = uid;
            }
            if (!player || player.IsDead() || player.IsTeleporting()) return;
            if (Blocked()) { CancelQueuedWork(); return; }
            var activePlan = CurrentPlan();
            down.Clear(); held.Clear(); pressedToggles.Clear();
            // Keyboard codes are stored under their alias text, so chords can compare strings with
            // pad aliases.
            foreach (var (alias, code) in activePlan.Codes) { if (ZInput.GetKeyDown(code)) down.Add(alias); if (ZInput.GetKey(code)) held.Add(alias); }
            foreach (var (alias, mapped) in PadAliases) if (GamepadMap.TryParse(mapped, out var button))
                {
                    if (CyribexInput.PadDown(button)) down.Add(alias);
                    if (CyribexInput.PadHeld(button)) held.Add(alias);
                }
            // For actions with an enum value below 4, a press reported by the KeyboardShortcut
            // entry itself marks the action as allowed. It also injects that chord's main key and
            // modifiers into down and held for the router.
            foreach (var action in activePlan.Actions)
                if ((int)action.Key < 4 && ToggleShortcutDown(action.Key))
                {
                    pressedToggles.Add(action.Key);
                    down.Add(action.Value.Main);
                    foreach (var modifier in action.Value.Modifiers) held.Add(modifier);
                }
            // The gamepad modifier held together with a right-stick press also allows Snapping.
            if (held.Contains(activePlan.GamepadModifier) && down.Contains("PadRightStick")) pressedToggles.Add(InputAction.Snapping);
            var tool = PlacementController.RightItem(player);
            // The right-hand item counts as the cultivator only if it has build pieces and its
            // drop prefab is named "Cultivator".
            var cultivator = (tool?.m_shared?.m_buildPieces && tool.m_dropPrefab && tool.m_dropPrefab.name == "Cultivator");
            if (cultivator)
            {
                var currentPiece = player.GetSelectedPiece();
                if (currentPiece)
                    LastSelectedPlant = currentPiece.name;
            }
            // With nothing pressed this frame, routing is skipped.
            if (down.Count == 0)
                return;
            var bindings = Bindings();
            var actions = InputRouter.Resolve(new InputSnapshot(down, held,
                0, Blocked(), cultivator && player.GetSelectedPiece() && planting.CanHandle(player.GetSelectedPiece()), cultivator), bindings);
            foreach (var action in actions)
                if ((int)action >= 4 || pressedToggles.Contains(action))
                {
                    Apply(action); ConsumePad(action, bindings, down, held);
                }
        }
        private static void ConsumePad(InputAction action, InputBindings bindings, HashSet<string> down, HashSet<string> held)
        {
            // Pad buttons are only consumed while the gamepad modifier is held.
            if (!held.Contains(bindings.GamepadModifier)) return;
            var alias = action switch { InputAction.GridColumns => "PadRight", InputAction.GridColumnsDecrease => "PadLeft",
                InputAction.GridRows => "PadUp", InputAction.GridRowsDecrease => "PadDown", InputAction.Snapping => "PadRightStick", _ => "" };
            // Each action maps to at most one pad alias, which is consumed through CyribexInput
            // only if it was pressed this frame.
            if (down.Contains(alias) && GamepadMap.TryParse(alias, out var button)) CyribexInput.PadConsume(button);
        }
        /// <summary>
        /// Cancels both the planting queue and, when the plugin exposes one, the harvesting queue.
        /// </summary>
        public void CancelQueuedWork() { planting.CancelAll(); Plugin.Instance?.Harvesting?.CancelAll(); }
        public void Apply(InputAction action)
        {
            if (Blocked()) return;
            switch (action)
            {
                case InputAction.GlobalEnabled: ToggleEnabled(); break;
                case InputAction.Snapping: Toggle("Grid.SnappingEnabled"); break;
                case InputAction.Grid: Toggle("Grid.Enabled"); break;
                case InputAction.Replanting: Toggle("Harvest.Replant"); break;
                case InputAction.GridColumns: Resize("Grid.Columns", 1); break;
                case InputAction.GridColumnsDecrease: Resize("Grid.Columns", -1); break;
                case InputAction.GridRows: Resize("Grid.Rows", 1); break;
                case InputAction.GridRowsDecrease: Resize("Grid.Rows", -1); break;
            }
        }
        /// <summary>
        /// Only bool entries are flipped. A missing key or an entry of another type is ignored.
        /// </summary>
        private void Toggle(string key) { if (settings.Find(key) is ConfigEntry<bool> entry) entry.Value = !entry.Value; }
        private void Resize(string key, int delta)
        { if (settings.Find(key) is ConfigEntry<int> entry) entry.Value = GridLayout.Resize(entry.Value, delta); }
    }
}
