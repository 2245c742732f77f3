/*
 * Extends the game's own placement ghost into a multi-cell planting grid preview. After each
 * Player.UpdatePlacementGhost, a Harmony postfix calls AfterGhostUpdate. That method computes a
 * PlantingLayout of grid cells, snapped or not, and keeps a pool of cloned ghosts for every cell
 * after the root. It re-evaluates a rolling batch of those ghosts each frame, tints the root ghost
 * and draws row, column and snap lines. While a planting run is in progress the preview freezes,
 * and it resumes afterwards. A second patch rewrites requirement amount labels to reflect the cell
 * count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ZalraRia.Meadworks.Contracts;
using static ZalraRia.Cyribex.Crucible.Plugin.Services;
using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Wildroot.Runtime;

public sealed class GridPreview : IDisposable
{
    private readonly WildrootConfig settings;
    private readonly PrefabRegistrar catalog;
    private readonly PlacementController planting;
    /// <summary>
    /// Pooled clones for the secondary cells: ghosts[i] shows cell i + 1, because cell 0 is the
    /// game's own ghost.
    /// </summary>
    private readonly List<GameObject> ghosts = new();
    /// <summary>
    /// Snap state carried between frames through SnapEngine.Find; cleared only by Hide(true).
    /// </summary>
    private readonly SnapState snap = new();
    private GameObject? lines;
    private LineRenderer[] renderers = Array.Empty<LineRenderer>();
    /// <summary>
    /// Base prefab name the pool was cloned from, or empty after DestroyPool; EvaluateAll reuses
    /// pooled ghosts only while this matches the piece.
    /// </summary>
    private string poolSource = "";
    /// <summary>
    /// Running counter across frames; taken modulo the secondary count, it picks which ghosts the
    /// next batch refreshes.
    /// </summary>
    private int updateIndex;
    private bool frozen;
    /// <summary>
    /// Last evaluated status per pooled ghost, indexed like ghosts; EnsurePool keeps its length
    /// equal to ghosts.Count.
    /// </summary>
    private GhostStatus[] ghostStatus = Array.Empty<GhostStatus>();
    /// <summary>
    /// Ghost currently tinted as the root, so the tint can be reset when the root changes or stops
    /// qualifying.
    /// </summary>
    private GameObject? highlighted;

    /// <summary>
    /// Layout from the latest AfterGhostUpdate; set to null by Hide(true) and Dispose.
    /// </summary>
    public PlantingLayout? Current { get; private set; }

    public IReadOnlyList<GameObject> Ghosts => ghosts;

    internal GridPreview(WildrootConfig settings, PrefabRegistrar catalog, PlacementController planting)
    {
        this.settings = settings;
        this.catalog = catalog;
        this.planting = planting;
    }

    /// <summary>
    /// True only for the local player, while gameplay is available and the planting controller
    /// accepts the piece; player and piece go through Unity's implicit bool check, so destroyed
    /// objects count as false.
    /// </summary>
    internal static bool Handles(Player player, Piece piece)
    {
        return player && piece && player == Player.m_localPlayer && (Plugin.Instance?.GameplayAvailable ?? false) &&
               (Plugin.Instance?.Planting?.CanHandle(piece) ?? false);
    }

    internal (int rows, int columns, int max) Size()
    {
        return SizeFor(null);
    }

    /// <summary>
    /// Takes rows and columns from the Grid settings. Only when that gives 1x1 and a piece is
    /// passed, enabled farming rules with row planting may replace the size, based on crop, alt
    /// placement and player level. The third value is MaxConcurrentPlacements, floored at 1, so a
    /// configured 0 becomes 1.
    /// </summary>
    internal (int rows, int columns, int max) SizeFor(Piece? piece)
    {
        (int rows, int columns) = GridLayout.Size(settings.Get("Grid.Enabled", true), settings.Get("Grid.Rows", 2), settings.Get("Grid.Columns", 2));
        if (piece && columns == 1 && rows == 1)
        {
            FarmingRules rules = FarmingState.Rules;
            if (rules.Enabled && rules.RowPlanting)
            {
                (rows, columns) = FarmingPerks.PlantingGrid(rules, (rows, columns), CropIndex.IsCrop(piece), AltPlacement(settings),
                    FarmingState.Level(Player.m_localPlayer));
            }
        }
        return (rows, columns, Math.Max(1, settings.Get("Performance.MaxConcurrentPlacements", 500)));
    }

    internal int CellCount(Piece piece)
    {
        (int rows, int columns, int max) = SizeFor(piece);
        // GridLayout.CellCount combines rows, columns and the cap, so this is what drives pool
        // size and the cost label.
        return GridLayout.CellCount(rows, columns, max);
    }

    private static bool AltPlacement(WildrootConfig settings)
    {
        // && binds tighter than ||, so the joystick alt button counts only while JoyRotate is not
        // held; the forced setting and the AltPlace button count on their own.
        return settings.Get("Grid.ForceAltPlacement", false) || ZInput.GetButton("AltPlace") || ZInput.GetButton("JoyAltPlace") && !ZInput.GetButton("JoyRotate");
    }

    /// <summary>
    /// Builds the layout around root. It tries snapping first and otherwise uses default axes from
    /// yaw, the global alignment setting and the player position. It then lays out rows x columns
    /// cells, capped at max.
    /// </summary>
    internal PlantingLayout Compute(Player player, Piece piece, Vector3 root, Quaternion rotation, bool allowSnap)
    {
        (int rows, int columns, int max) = SizeFor(piece);
        // Floors spacing at 0.01 so the grid axes never collapse to a zero step.
        double spacing = Math.Max(0.01, NativePlanting.Spacing(settings, piece.gameObject));
        double yaw = rotation.eulerAngles.y;
        GridAxes axes = default;
        bool snapped = false;
        Vector3 direction = Vector3.zero;
        if (allowSnap && settings.Get("Grid.SnappingEnabled", true))
        {
            SnapStyle style = string.Equals(settings.Get("Grid.GridSnappingStyle", "Intelligent"), "Legacy", StringComparison.Ordinal)
                ? SnapStyle.Legacy
                : SnapStyle.Intelligent;
            SnapOutcome hit = SnapEngine.Find(NativePlanting.V(root), yaw, spacing,
                new SnapSettings(style, settings.Get("Grid.PreferCardinalSnapping", false), AltPlacement(settings), rows, columns,
                    piece.GetComponent<Plant>() != null), new NativePlanting.SnapWorld(settings, piece.GetComponent<Plant>()), snap);
            // On a snap hit, the root moves to the grounded snap position and the snap axes and
            // direction replace the defaults; without a hit, direction stays zero.
            if (hit.Snapped)
            {
                snapped = true;
                root = NativePlanting.Ground(NativePlanting.U(hit.Position));
                axes = hit.Axes;
                direction = NativePlanting.U(hit.Direction);
            }
        }

        if (!snapped)
        {
            axes = GridAxes.Default(yaw, settings.Get("Grid.GloballyAlignGridDirections", true), NativePlanting.V(root), NativePlanting.V(player.transform.position), spacing);
        }
        // Cell 0 keeps root exactly, which is either the ghost position or the already grounded
        // snap point; every other cell is projected onto the ground.
        Vector3[] cells = GridLayout.Cells(NativePlanting.V(root), axes, rows, columns, max).Select(c => c.Index == 0 ? root : NativePlanting.Ground(NativePlanting.U(c.Position))).ToArray();
        return new PlantingLayout(piece, cells, rotation, axes, rows, columns, snapped, direction);
    }

    internal GhostRules Rules()
    {
        return new GhostRules(settings.UnrestrictedPlacement, settings.Get("Spacing.Pickables.PreventOverlappingPlacements", true));
    }

    internal static bool NoPlacementCost(Player player)
    {
        // Reads the player's no-placement-cost flag through a reflected field.
        return (bool)NativeFields.NoPlacementCost.GetValue(player);
    }

    /// <summary>
    /// Returns one cost status per cell. If the piece has no plant definition, costs are off, or an
    /// async resource provider (2.0) resolves, every entry is the default GhostStatus. Otherwise
    /// CostPreview spreads the player's available items over the cells.
    /// </summary>
    internal IReadOnlyList<GhostStatus> CostStatuses(Player player, Piece piece, int cells)
    {
        if (!catalog.Definitions.TryGetValue(NativePlanting.BasePrefabName(piece.gameObject), out PlantDefinition preview) || NoPlacementCost(player) ||
            Capabilities.TryResolve("meadworks.resources.async", new Version(2, 0), out IAsyncResourceProvider _))
        {
            return new GhostStatus[cells];
        }
        IResourceProvider provider = planting.Resources(player);
        ResourceContext context = PlacementController.Context(player, "preview");
        return CostPreview.Statuses(preview.Costs, item => provider.GetAvailable(context, item), cells, false);
    }

    /// <summary>
    /// Evaluates every cell in one pass, unlike the batched per-frame update. It writes results
    /// into layout.Statuses in cell order.
    /// </summary>
    internal void EvaluateAll(Player player, PlantingLayout layout, GameObject rootGhost)
    {
        IReadOnlyList<GhostStatus> costs = CostStatuses(player, layout.Piece, layout.Cells.Length);
        GhostRules rules = Rules();
        for (int index = 0; index < layout.Cells.Length; index++)
        {
            // Cell 0 uses the supplied root ghost. Later cells use ghosts[index - 1] only if that
            // slot exists and the pool was built from this piece's prefab; otherwise they are
            // evaluated with a null ghost.
            GameObject? candidate = index == 0
                ? rootGhost
                : index - 1 < ghosts.Count && poolSource == NativePlanting.BasePrefabName(layout.Piece.gameObject)
                    ? ghosts[index - 1]
                    : null;
            // Moves the pooled ghost onto its cell before evaluation, so the facts gathered use
            // the cell's position and rotation.
            if (candidate && index > 0)
            {
                candidate.transform.position = layout.Cells[index];
                candidate.transform.rotation = layout.Rotation;
            }
            layout.Statuses[index] = GhostStatusRules.Evaluate(NativePlanting.Facts(layout.Piece, layout.Cells[index], candidate), rules, costs[index]);
        }
    }

    internal static string Message(GhostStatus status)
    {
        // Maps a status to a localization key; any status not listed falls back to the generic
        // invalid-placement key.
        return status switch
        {
            GhostStatus.LackResources => "$msg_missingrequirement",
            GhostStatus.NotCultivated => "$piece_plant_notcultivated",
            GhostStatus.WrongBiome => "$piece_plant_wrongbiome",
            GhostStatus.NoSpace => "$piece_plant_nospace",
            GhostStatus.NoSun => "$piece_plant_nosun",
            GhostStatus.NoAttachPiece => "$piece_plant_nowall",
            GhostStatus.TooHot => "$piece_plant_toohot",
            GhostStatus.TooCold => "$piece_plant_toocold",
            GhostStatus.NoPermission => "$msg_privatezone",
            _ => "$msg_invalidplacement"
        };
    }

    /// <summary>
    /// Runs after every game ghost update. The steps are: hide and reset when not handled, freeze
    /// during an active planting run, unfreeze once that run ends, hide without reset while the
    /// game ghost is inactive, and otherwise rebuild the preview.
    /// </summary>
    internal void AfterGhostUpdate(Player player)
    {
        GameObject? ghost = (GameObject?)NativeFields.PlacementGhost.GetValue(player);
        Piece? piece = player.GetSelectedPiece();
        if (!Handles(player, piece!) || !ghost)
        {
            Hide(true);
            return;
        }
        if (planting.IsPlanting)
        {
            Freeze();
            return;
        }
        if (frozen)
        {
            Unfreeze();
        }
        // Hide(false) keeps Current and snap state, so they survive while the game ghost is only
        // temporarily hidden.
        if (!ghost.activeSelf)
        {
            Hide(false);
            return;
        }

        PlantingLayout layout = Current = Compute(player, piece!, ghost.transform.position, ghost.transform.rotation, true);
        // A snapped layout pulls the game's ghost onto the snapped root cell.
        if (layout.Snapped)
        {
            ghost.transform.position = layout.Cells[0];
        }
        // Pool needs one ghost per cell after the root; extra pooled ghosts are deactivated.
        EnsurePool(ghost, layout.Cells.Length - 1);
        IReadOnlyList<GhostStatus> costs = CostStatuses(player, piece!, layout.Cells.Length);
        GhostRules rules = Rules();
        GhostStatus root = layout.Statuses[0] = GhostStatusRules.Evaluate(NativePlanting.Facts(piece!, layout.Cells[0], ghost), rules, costs[0]);
        Highlight(ghost, root, true, layout.Cells.Length);
        Player.PlacementStatus placement = (Player.PlacementStatus)NativeFields.PlacementStatus.GetValue(player);
        // If the root is healthy but the game reports WrongBiome, or placement is unrestricted and
        // the game reports a growth failure, the player's placement status is overwritten with
        // Valid.
        if (root == GhostStatus.Healthy && (placement == Player.PlacementStatus.WrongBiome || settings.UnrestrictedPlacement && GrowthFailure(placement)))
        {
            NativeFields.PlacementStatus.SetValue(player, Player.PlacementStatus.Valid);
        }
        int secondaries = layout.Cells.Length - 1;
        // Clamps the batch between 1 and the secondary count. For example, a setting of 20 with 5
        // secondaries refreshes 5 per frame, while 100 secondaries take 20 per frame, so a full
        // pass takes 5 frames.
        int batch = Math.Min(Math.Max(1, settings.Get("Performance.GhostUpdateBatchSize", 20)), Math.Max(1, secondaries));
        for (int count = 0; count < batch && secondaries > 0; count++)
        {
            // Continues where the last frame stopped. With 50 secondaries and a batch of 20, frame
            // one covers 0–19, frame two 20–39, and frame three 40–49 and then 0–9.
            int secondary = updateIndex++ % secondaries;
            GameObject child = ghosts[secondary];
            child.SetActive(true);
            child.transform.position = layout.Cells[secondary + 1];
            child.transform.rotation = ghost.transform.rotation;
            GhostStatus status = GhostStatusRules.Evaluate(NativePlanting.Facts(piece!, layout.Cells[secondary + 1], child), rules, costs[secondary + 1]);
            ghostStatus[secondary] = status;
            Highlight(child, status, false, layout.Cells.Length);
        }
        // Copies every cached status, so ghosts outside this frame's batch report their last
        // evaluated status.
        for (int index = 0; index < secondaries; index++)
        {
            layout.Statuses[index + 1] = ghostStatus[index];
        }
        UpdateLines(layout, ghost.activeSelf);
    }

    private static bool GrowthFailure(Player.PlacementStatus status)
    {
        // Placement statuses that the unrestricted setting lets the root override.
        return status == Player.PlacementStatus.WrongBiome || status == Player.PlacementStatus.NeedCultivated
            || status == Player.PlacementStatus.NeedDirt || status == Player.PlacementStatus.MoreSpace
            || status == Player.PlacementStatus.WrongBiomeArea || status == Player.PlacementStatus.NoShip;
    }

    /// <summary>
    /// Applies the game's invalid highlight to any ghost by status. Only a root call can add or
    /// clear the green tint, and only when the root is healthy, the grid has more than one cell and
    /// the setting is on. Non-root calls never change highlighted.
    /// </summary>
    private void Highlight(GameObject ghost, GhostStatus status, bool root, int cells)
    {
        bool current = root && status == GhostStatus.Healthy && cells > 1 && settings.Get("Preview.HighlightRootGhost", true);
        // Removes the old tint when the root no longer qualifies or a different ghost is now the
        // root, before any new tint is applied.
        if (root && highlighted && (!current || highlighted != ghost))
        {
            if (highlighted)
            {
                MaterialMan.instance.ResetValue(highlighted, ShaderProps._Color);
                MaterialMan.instance.ResetValue(highlighted, ShaderProps._EmissionColor);
            }
            highlighted = null;
        }
        Piece piece = ghost.GetComponent<Piece>();
        if (piece)
        {
            piece.SetInvalidPlacementHeightlight(status != GhostStatus.Healthy);
        }
        if (!current)
        {
            return;
        }
        Color color = settings.Get("Preview.RootGhostHighlightColor", Color.green);
        MaterialMan.instance.SetValue(ghost, ShaderProps._Color, color);
        // Emission uses the same color at 70% strength.
        MaterialMan.instance.SetValue(ghost, ShaderProps._EmissionColor, color * 0.7f);
        highlighted = ghost;
    }

    /// <summary>
    /// Clones the ghost while the source is inactive, so the clone is created inactive; the finally
    /// block restores the source's visibility even if Instantiate throws.
    /// </summary>
    private static GameObject CloneGhost(GameObject source)
    {
        bool visible = source.activeSelf;
        source.SetActive(false);
        GameObject clone;
        try
        {
            clone = UnityEngine.Object.Instantiate(source);
        }
        finally
        {
            source.SetActive(visible);
        }
        // The clone gets a ZNetView if it lacks one and is activated while
        // ZNetView.m_forceDisableInit is set; the flag is cleared in finally even if activation
        // throws.
        ZNetView.m_forceDisableInit = true;
        try
        {
            if (!clone.GetComponent<ZNetView>())
            {
                clone.AddComponent<ZNetView>();
            }
            clone.SetActive(true);
        }
        finally
        {
            ZNetView.m_forceDisableInit = false;
        }
        return clone;
    }

    /// <summary>
    /// Any destroyed pooled ghost or a change of source prefab discards the whole pool. The pool
    /// then grows to count and never shrinks; ghosts beyond count are only deactivated.
    /// </summary>
    private void EnsurePool(GameObject source, int count)
    {
        for (int index = 0; index < ghosts.Count; index++)
        {
            if (!ghosts[index])
            {
                DestroyPool();
                break;
            }
        }
        string sourceName = NativePlanting.BasePrefabName(source);
        if (poolSource != sourceName)
        {
            DestroyPool();
            poolSource = sourceName;
        }
        while (ghosts.Count < count)
        {
            GameObject ghost = CloneGhost(source);
            ghost.name = source.name;
            int layer = LayerMask.NameToLayer("ghost");
            // Sets the layer on every descendant, inactive ones included, because
            // GetComponentsInChildren is called with true.
            foreach (Transform child in ghost.GetComponentsInChildren<Transform>(true))
            {
                child.gameObject.layer = layer;
            }
            ghosts.Add(ghost);
        }
        if (ghostStatus.Length != ghosts.Count)
        {
            Array.Resize(ref ghostStatus, ghosts.Count);
        }
        for (int index = 0; index < ghosts.Count; index++)
        {
            bool visible = index < count;
            if (ghosts[index].activeSelf != visible)
            {
                ghosts[index].SetActive(visible);
            }
        }
    }

    /// <summary>
    /// Draws three lines from half a unit above the root cell: along rows, along columns and toward
    /// the snap. Rows is the ceiling of cells over columns; for example, 7 cells in 3 columns gives
    /// 3 rows, so the row line spans 2 steps of the row axis.
    /// </summary>
    private void UpdateLines(PlantingLayout layout, bool visible)
    {
        if (!visible || !settings.Get("Preview.ShowGridDirections", true))
        {
            if (lines)
            {
                lines.SetActive(false);
            }
            return;
        }
        // The line object is created once, kept across scene loads, and reused until Dispose
        // destroys it.
        if (!lines)
        {
            lines = new GameObject("WildrootGridDirections");
            UnityEngine.Object.DontDestroyOnLoad(lines);
            // If no Default-Line material is found, the renderers keep whatever material they were
            // created with.
            Material material = Resources.FindObjectsOfTypeAll<Material>().FirstOrDefault(m => m.name == "Default-Line")!;
            renderers = new LineRenderer[3];
            for (int index = 0; index < renderers.Length; index++)
            {
                GameObject line = new("Line" + index);
                line.transform.SetParent(lines.transform);
                renderers[index] = line.AddComponent<LineRenderer>();
                if (material)
                {
                    renderers[index].material = material;
                }
                renderers[index].widthMultiplier = 0.025f;
            }
        }
        lines.SetActive(true);
        renderers[0].startColor = settings.Get("Preview.RowStartColor", Color.blue);
        renderers[0].endColor = settings.Get("Preview.RowEndColor", Color.cyan);
        renderers[1].startColor = settings.Get("Preview.ColumnStartColor", Color.green);
        renderers[1].endColor = settings.Get("Preview.ColumnEndColor", Color.yellow);
        renderers[2].startColor = settings.Get("Preview.SnapStartColor", Color.red);
        renderers[2].endColor = settings.Get("Preview.SnapEndColor", Color.magenta);
        Vector3 start = layout.Cells[0] + Vector3.up * 0.5f;
        int count = layout.Cells.Length;
        int rows = (count + layout.Columns - 1) / layout.Columns;
        int columns = Math.Min(layout.Columns, count);
        Vector3 row = NativePlanting.U(layout.Axes.Row);
        Vector3 column = NativePlanting.U(layout.Axes.Column);
        renderers[0].SetPositions([start, start + row * (rows - 1)]);
        renderers[1].SetPositions([start, start + column * (columns - 1)]);
        renderers[2].gameObject.SetActive(settings.Get("Preview.ShowSnapDirection", true));
        // The snap line is as long as one row step; when unsnapped, SnapDirection is zero and the
        // line collapses to its start point.
        renderers[2].SetPositions([start, start + layout.SnapDirection * row.magnitude]);
    }

    /// <summary>
    /// Runs once per planting run. Active ghosts whose cell (pool index + 1) is in the last plan's
    /// placed set turn gray when the setting allows; all other active ghosts are hidden, and so are
    /// the lines.
    /// </summary>
    private void Freeze()
    {
        if (frozen)
        {
            return;
        }
        frozen = true;
        bool show = settings.Get("Preview.ShowGhostsDuringPlacement", true);
        HashSet<int> placed = new(planting.LastGamePlan?.Placed ?? Array.Empty<int>());
        for (int index = 0; index < ghosts.Count; index++)
        {
            if (ghosts[index].activeSelf)
            {
                if (show && placed.Contains(index + 1))
                {
                    MaterialMan.instance.SetValue(ghosts[index], ShaderProps._Color, Color.gray);
                }
                else
                {
                    ghosts[index].SetActive(false);
                }
            }
        }
        if (lines)
        {
            lines.SetActive(false);
        }
    }

    /// <summary>
    /// Clears the gray tint and hides every ghost; the next AfterGhostUpdate re-activates the ones
    /// the new layout needs.
    /// </summary>
    private void Unfreeze()
    {
        frozen = false;
        foreach (GameObject child in ghosts)
        {
            if (child)
            {
                MaterialMan.instance.ResetValue(child, ShaderProps._Color);
                child.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Hides ghosts and lines but keeps the pool. Passing true also drops Current and the snap
    /// state.
    /// </summary>
    internal void Hide(bool reset)
    {
        foreach (GameObject child in ghosts)
        {
            if (child && child.activeSelf)
            {
                child.SetActive(false);
            }
        }
        if (lines)
        {
            lines.SetActive(false);
        }
        if (reset)
        {
            Current = null;
            snap.Reset();
        }
    }

    /// <summary>
    /// Destroys the pooled ghosts that still exist and returns the pool and its status cache to the
    /// empty state that EnsurePool rebuilds from.
    /// </summary>
    private void DestroyPool()
    {
        foreach (GameObject ghost in ghosts)
        {
            if (ghost)
            {
                UnityEngine.Object.Destroy(ghost);
            }
        }
        ghosts.Clear();
        ghostStatus = Array.Empty<GhostStatus>();
        poolSource = "";
    }

    /// <summary>
    /// Releases the pool and the direction lines and clears Current.
    /// </summary>
    public void Dispose()
    {
        DestroyPool();
        if (lines)
        {
            UnityEngine.Object.Destroy(lines);
        }
        lines = null;
        Current = null;
    }

    [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
    private static class UpdateGhostPatch
    {
        private static void Postfix(Player __instance)
        {
            // Catches and logs any preview exception so it does not propagate into the game's
            // ghost update.
            try { Plugin.Instance?.Preview?.AfterGhostUpdate(__instance); } catch (Exception error) { Plugin.Instance?.LogPreviewError(error); }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "SetupRequirement")]
    private static class CostLabelPatch
    {
        /// <summary>
        /// Applies only when the selected piece is handled, the grid has more than one cell and the
        /// cost setting is on. It then reformats the res_amount text using the requirement amount
        /// and the cell count.
        /// </summary>
        private static void Postfix(Transform? elementRoot, Piece.Requirement? req, Player player)
        {
            Plugin? plugin = Plugin.Instance;
            GridPreview? preview = plugin?.Preview;
            if (preview == null || req == null || !elementRoot || !Handles(player, player ? player.GetSelectedPiece()! : null!))
            {
                return;
            }
            int cells = preview.CellCount(player.GetSelectedPiece());
            if (cells <= 1 || !plugin!.Settings.Get("UI.ShowCost", true))
            {
                return;
            }
            Transform? amount = elementRoot.Find("res_amount");
            if (!amount)
            {
                return;
            }
            // The text component is found by walking each component's base types for TMP_Text, and
            // its text property is read and written through reflection.
            Component? text = amount.GetComponents<Component>().FirstOrDefault(c => c && IsText(c.GetType()));
            PropertyInfo? property = text?.GetType().GetProperty("text");
            if (property == null)
            {
                return;
            }
            // Any value other than "FullCost" selects the total count style, and any value other
            // than "LeftSide" places the label on the right.
            CostDisplayStyle style = plugin.Settings.Get("Preview.CostDisplayStyle", "TotalCount") == "FullCost" ? CostDisplayStyle.FullCost : CostDisplayStyle.TotalCount;
            CostDisplayLocation location = plugin.Settings.Get("Preview.CostDisplayLocation", "RightSide") == "LeftSide" ? CostDisplayLocation.LeftSide : CostDisplayLocation.RightSide;
            property.SetValue(text, CostLabel.Format(property.GetValue(text)?.ToString() ?? "", req.m_amount, cells, style, location, true));
        }

        private static bool IsText(Type type)
        {
            for (; type != null; type = type.BaseType!)
            {
                if (type.FullName == "TMPro.TMP_Text")
                {
                    return true;
                }
            }
            return false;
        }
    }
}
