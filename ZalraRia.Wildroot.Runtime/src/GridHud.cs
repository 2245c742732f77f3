/*
 * Adds a grid-size panel to the game's build key-hint row while the local player is placing a
 * piece that the placement controller handles, or holds the cultivator, and adds a harvest hint to
 * the hover text of ripe pickables and beehives. GridHud.Update clones labels and key boxes from
 * the keyboard "Place" hint into a new panel inside the active hint row. It then measures the
 * texts, positions them with GridHintLayout and scales the row to fit the space available. Between
 * calls it caches the inputs that affect layout and skips work when none of them has changed. Hide
 * and Dispose put back the row's original scale and size. HarvestHints is a Harmony postfix that
 * appends the modifier key, and optionally a replant target, to the hover text.
 */
namespace ZalraRia.Wildroot.Runtime;

using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public sealed class GridHud : IDisposable {
    private readonly WildrootConfig settings;
    private readonly PlacementController planting;
    private readonly LocalizationLoader text;
    private Hud owner;
    private RectTransform panel;
    private RectTransform row;
    private TMP_Text title;
    private TMP_Text body;
    private TMP_Text[] keyText = [];
    private RectTransform[] keyBoxes = [];
    private LayoutElement reservation;
    /// <summary>
    /// Original scale and size of the borrowed row, captured in Build. Update multiplies onto these
    /// rather than onto the current values, so repeated layouts never compound, and RestoreRow
    /// writes them back.
    /// </summary>
    private Vector3 rowScale;
    private Vector2 rowSize;
    private string language = "";
    private bool gamepad;
    /// <summary>
    /// Cache keys for the last layout; -1 never matches a real value, so the first visible Update
    /// always lays out.
    /// </summary>
    private int revision = -1;
    private int lastRows = -1;
    private int lastColumns = -1;
    private float lastAvailable = -1f;
    private int screenWidth;
    private int screenHeight;
    private bool shown;

    internal GridHud(WildrootConfig settings, PlacementController planting, LocalizationLoader text) {
        this.settings = settings;
        this.planting = planting;
        this.text = text;
    }

    /// <summary>
    /// A null value becomes "None". Known key names are shortened in order, e.g. "LeftArrow"
    /// becomes "←" and "RightControl" becomes "Right Ctrl"; any other name passes through
    /// unchanged.
    /// </summary>
    internal static string KeyLabel(object value) {
        return (value?.ToString() ?? "None")
            .Replace("RightControl", "Right Ctrl")
            .Replace("LeftControl", "Left Ctrl")
            .Replace("RightArrow", "→")
            .Replace("LeftArrow", "←")
            .Replace("UpArrow", "↑")
            .Replace("DownArrow", "↓")
            .Replace("JoystickButton4", "LB");
    }

    private string Key(string id) => KeyLabel(settings.Find(id)?.BoxedValue);

    internal void Update() {
        var active = Hud.instance;
        var player = Player.m_localPlayer;
        // A local function, so the right-hand item is only looked up when CanHandle rejects the
        // piece.
        bool Cultivator() => PlacementController.RightItem(player)?.m_shared?.m_name == "$item_cultivator";
        var piece = player ? player.GetSelectedPiece() : null;
        var visible = ZalraRia.Cyribex.Crucible.UI.CrucibleUiPlugin.Active && settings.Active && active && player && !player.IsDead() && !player.IsTeleporting()
          && piece && (planting.CanHandle(piece) || Cultivator()) && !Menu.IsVisible() && !InventoryGui.IsVisible();
        if (!visible) {
            Hide();
            return;
        }
        // Any change of HUD instance, language or input device, or a destroyed panel, tears
        // everything down and rebuilds, because the cloned labels and the chosen row depend on all
        // of them.
        if (owner != active || language != text.Language || gamepad != ZInput.IsGamepadActive() || !panel) {
            Dispose();
            owner = active;
            Build();
        }
        // Build returns early when the hint prototypes are missing, which leaves these null;
        // nothing is shown and shown stays false.
        if (!panel || !title || !body || !row || !reservation) return;

        var preview = Plugin.Instance?.Preview;
        (int rows, int columns) = preview is null
          ? GridLayout.Size(settings.Get("Grid.Enabled", true), settings.Get("Grid.Rows", 2), settings.Get("Grid.Columns", 2))
          : Shape(preview.SizeFor(piece));
        var available = ((RectTransform)row.parent).rect.width + rowSize.x;
        if (shown && revision == settings.Revision && lastRows == rows && lastColumns == columns && lastAvailable.Equals(available)
            && screenWidth == Screen.width && screenHeight == Screen.height) return;
        panel.gameObject.SetActive(true);
        shown = true;
        title.text = text.Text("grid_title");
        // The product is computed as long so that large row and column counts cannot overflow int.
        body.text = text.Format("grid_shape", columns, rows, (long)rows * columns);
        var hints = gamepad
          ? new[] { Key("Input.GamepadModifierKey"), "←", "↑", "→", "↓" }
          : new[] { Key("Input.KeyboardModifierKey"), Key("Input.DecreaseXKey"), Key("Input.IncreaseYKey"), Key("Input.IncreaseXKey"), Key("Input.DecreaseYKey") };
        bool keyHints = settings.Get("Preview.ShowHUDKeyHints", true);
        // Slot 0 is the title/body column and slots 1–5 are the five key boxes. When hints are off
        // only slot 0 exists, which is why the width write below is guarded by keyHints.
        double[] widths = new double[keyHints ? 6 : 1];
        widths[0] = Math.Max(title.GetPreferredValues(title.text).x, body.GetPreferredValues(body.text).x);
        for (int i = 0; i < keyText.Length; i++) {
            keyBoxes[i].gameObject.SetActive(keyHints);
            keyText[i].text = hints[i];
            // 16 units of padding around the key text inside its background box.
            if (keyHints) widths[i + 1] = keyText[i].GetPreferredValues(hints[i]).x + 16f;
        }
        var positions = GridHintLayout.Positions(widths, 5d);
        const float rowSpace = 32f;
        // Title and body are stacked, each taking half of the 32-unit row height.
        float columnWidth = rowSpace / 2f;
        Place(title.rectTransform, 0f, 0f, (float)widths[0], columnWidth);
        Place(body.rectTransform, 0f, columnWidth, (float)widths[0], columnWidth);
        for (int i = 0; i < keyBoxes.Length && keyHints; i++) Place(keyBoxes[i], (float)positions[i + 1], 0f, (float)widths[i + 1], rowSpace);
        // The LayoutElement reserves the full extent, from the last item's start to its end,
        // inside the row's layout. With hints off that is simply widths[0].
        reservation.minWidth = reservation.preferredWidth = (float)(positions[^1] + widths[^1]);
        reservation.minHeight = reservation.preferredHeight = rowSpace;
        // The panel is rebuilt before the row so that the row's preferred width already includes
        // the new reservation.
        LayoutRebuilder.ForceRebuildLayoutImmediate(panel);
        LayoutRebuilder.ForceRebuildLayoutImmediate(row);
        float preferred = LayoutUtility.GetPreferredWidth(row);
        float scale = (float)GridHintLayout.Scale(available, preferred);
        row.localScale = Vector3.Scale(rowScale, new Vector3(scale, scale, 1f));
        // The row is widened so that after scaling it still spans the available width. E.g.
        // available 800 and scale 0.8 give 800/0.8 − 800 = 200 extra, and 1000 × 0.8 = 800. A
        // scale of 0 adds nothing.
        row.sizeDelta = new(rowSize.x + (scale > 0f ? available / scale - available : 0f), rowSize.y);
        LayoutRebuilder.ForceRebuildLayoutImmediate(row);
        // Cache keys are stored only after a full layout, so an early return above forces a retry
        // on the next call.
        revision = settings.Revision;
        lastRows = rows;
        lastColumns = columns;
        lastAvailable = available;
        screenWidth = Screen.width;
        screenHeight = Screen.height;
    }

    private static (int Rows, int Columns) Shape((int Rows, int Columns, int Max) size) => (size.Rows, size.Columns);

    private void Build() {
        // The keyboard "Place" hint is always the template for text and key backgrounds, even when
        // the gamepad row is the target.
        var keyHints = KeyHints.instance ? KeyHints.instance.m_buildHints : null;
        if (!keyHints) return;
        var build = keyHints.transform.Find("Keyboard");
        var place = build ? build.Find("Place") : null;
        var prototype = place ? place.Find("Text")?.GetComponent<TMP_Text>() : null;
        var box = place ? place.Find("key_bkg") as RectTransform : null;
        if (!place || !prototype || !box) return;
        gamepad = ZInput.IsGamepadActive();
        row = keyHints.transform.Find(gamepad ? "Gamepad" : "Keyboard") as RectTransform;
        if (!row) return;
        // Captured before anything changes the row, so RestoreRow returns it to the game's own
        // layout.
        rowScale = row.localScale;
        rowSize = row.sizeDelta;
        language = text.Language;
        var gameObject = new GameObject("WildrootGridHUD", typeof(RectTransform), typeof(LayoutElement));
        panel = gameObject.GetComponent<RectTransform>();
        panel.SetParent(row, false);
        // On gamepad the panel goes to index 1; on keyboard it goes right after the Place hint.
        panel.SetSiblingIndex(gamepad ? 1 : place.GetSiblingIndex() + 1);
        panel.pivot = new Vector2(0f, 1f);
        reservation = panel.GetComponent<LayoutElement>();
        title = CloneLabel(prototype, "GridTitle");
        body = CloneLabel(prototype, "GridBody");
        keyBoxes = new RectTransform[5];
        keyText = new TMP_Text[5];
        for (int i = 0; i < keyBoxes.Length; i++) {
            // Five boxes, matching the five entries in both hint arrays in Update. Each box's
            // child text is reused for its label.
            keyBoxes[i] = UnityEngine.Object.Instantiate(box, panel, false);
            keyBoxes[i].name = "GridKey" + i;
            keyText[i] = keyBoxes[i].GetComponentInChildren<TMP_Text>();
            keyText[i].text = "";
        }
    }

    private TMP_Text CloneLabel(TMP_Text template, string name) {
        var label = UnityEngine.Object.Instantiate(template, panel, false);
        label.name = name;
        label.text = "";
        label.raycastTarget = false;
        return label;
    }

    private static void Place(RectTransform rect, float x, float y, float width, float height) {
        // Top-left anchor and pivot, so y counts downward from the panel top and is negated.
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
        rect.anchoredPosition = new(x, -y);
        rect.sizeDelta = new(width, height);
    }

    private void Hide() {
        // Only acts on a shown-to-hidden change, so the row is not restored and re-marked on every
        // hidden call.
        if (!shown) return;
        shown = false;
        if (panel) panel.gameObject.SetActive(false);
        RestoreRow();
    }

    private void RestoreRow() {
        if (!row) return;
        row.localScale = rowScale;
        row.sizeDelta = rowSize;
        LayoutRebuilder.MarkLayoutForRebuild(row);
    }

    /// <summary>
    /// Restores the row before dropping the reference. Resetting revision and shown makes the next
    /// visible Update lay out from scratch.
    /// </summary>
    public void Dispose() {
        RestoreRow();
        if (panel) {
            panel.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(panel.gameObject);
        }
        panel = null;
        row = null;
        title = null;
        body = null;
        reservation = null;
        keyText = [];
        keyBoxes = [];
        owner = null;
        language = "";
        shown = false;
        revision = -1;
    }
}

[HarmonyPatch]
internal static class HarvestHints {
    /// <summary>
    /// Both game types expose GetHoverText; the single postfix below tells them apart by runtime
    /// type.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods() {
        yield return AccessTools.Method(typeof(Pickable), "GetHoverText");
        yield return AccessTools.Method(typeof(Beehive), "GetHoverText");
    }
    private static void Postfix(Component __instance, ref string __result) {
        var plugin = Plugin.Instance;
        var player = Player.m_localPlayer;
        var settings = plugin?.Settings;
        var text = plugin?.Text;
        // Leaves the text untouched unless the plugin, settings and text are ready, harvest is
        // enabled and the local player is alive and not teleporting.
        if (plugin?.GameplayAvailable != true || settings is null || text is null || !settings.Active || !settings.Get("Harvest.Enabled", true) || !player || player.IsDead() || player.IsTeleporting()) return;
        // A pickable is ready when its CanBePicked, called by reflection, returns true. A beehive
        // is ready when its honey level is above 0.
        bool ready = __instance is Pickable pickable
          ? (bool)NativeFields.CanBePicked.Invoke(pickable, Array.Empty<object>())
          : __instance is Beehive hive && (int)NativeFields.GetHoneyLevel.Invoke(hive, Array.Empty<object>()) > 0;
        if (!ready || !settings.Get("Preview.ShowHoverKeyHints", true)) return;
        string use = Localization.instance.Localize("$KEY_Use");
        // Gamepad shows the shared modifier; keyboard shows the harvest-specific modifier.
        string key = GridHud.KeyLabel(settings.Find(ZInput.IsGamepadActive() ? "Input.GamepadModifierKey" : "Input.KeyboardHarvestModifierKey")?.BoxedValue);
        string hint = text.Format("harvest_modifier_hint", key, use);
        string replant = settings.Get("Preview.ShowHoverReplantHint", true) && settings.Get("Harvest.Replant", false) && __instance is Pickable
          ? ReplantName(plugin, settings, __instance) : null;
        if (replant is not null) hint += $" · {text.Format("replant_hint", replant)}";
        // An empty original text is replaced; otherwise the hint goes on a new line below it.
        __result = string.IsNullOrEmpty(__result) ? hint : $"{__result}\n{hint}";
    }
    /// <summary>
    /// Matches the pickable's base prefab to a crop definition by grown prefab and asks
    /// ReplantPlanner which plant to show. It returns null when there is no catalog, no match or no
    /// choice.
    /// </summary>
    private static string ReplantName(Plugin plugin, WildrootConfig settings, Component pickable) {
        if (plugin.Catalog is null) return null;
        string source = NativePlanting.BasePrefabName(pickable.gameObject);
        var definition = System.Linq.Enumerable.FirstOrDefault(plugin.Catalog.Definitions.Values, d => d.Kind == PlantKind.Crop && d.GrownPrefab == source);
        if (definition is null) return null;
        var chosen = ReplantPlanner.Choose(new ReplantContext(
          definition.Id,
          plugin.Controls?.LastSelectedPlant ?? "",
          settings.Get("Harvest.ReplantTarget", "Original") == "Selected",
          _ => int.MaxValue), new CatalogSnapshot([.. plugin.Catalog.Definitions.Values])).Plant;
        if (chosen is null) return null;
        var replacement = ZNetScene.instance ? ZNetScene.instance.GetPrefab(chosen.Prefab) : null;
        var piece = replacement ? replacement.GetComponent<Piece>() : null;
        // Uses the piece's localized display name when the prefab has a Piece, otherwise the raw
        // prefab name.
        return Localization.instance.Localize(piece ? piece.m_name : chosen.Prefab);
    }
}
