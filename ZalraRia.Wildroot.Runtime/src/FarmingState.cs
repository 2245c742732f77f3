namespace ZalraRia.Wildroot.Runtime;

/// The farming rules in force (off while Wildroot is inactive) and the
/// farming level of a player.
internal static class FarmingState {
    /// <summary>
    /// Shared disabled rules, returned when the plugin is missing, gameplay is unavailable or
    /// settings are inactive, so Rules is never null.
    /// </summary>
    private static readonly FarmingRules Off = new() { Enabled = false };

    internal static FarmingRules Rules {
        get {
            Plugin plugin = Plugin.Instance;
            return plugin && plugin.GameplayAvailable && plugin.Settings.Active ? plugin.Settings.Farming : Off;
        }
    }

    internal static bool Active => Rules.Enabled;

    /// <summary>
    /// A missing player counts as level 0.
    /// </summary>
    internal static float Level(global::Player player) =>
        player ? player.GetSkillLevel(global::Skills.SkillType.Farming) : 0f;

    /// <summary>
    /// Returns null for a missing plant.
    /// </summary>
    internal static global::ZNetView PlantView(global::Plant plant) =>
        plant ? plant.GetComponent<global::ZNetView>() : null;
}

/// The planter and its farming level, kept on a planted plant's ZDO.
internal static class PlantKeys {
    private const string Planter = "wildroot.farm.planter";
    private const string PlanterLevel = "wildroot.farm.level";

    internal static global::ZDO Of(global::Plant plant) {
        global::ZNetView view = FarmingState.PlantView(plant);
        // Null when the view is missing or not valid. The readers below treat null as "not
        // planted" and "level 0".
        return view && view.IsValid() ? view.GetZDO() : null;
    }

    internal static void Write(global::ZDO zdo, long planter, float level) {
        zdo.Set(Planter, planter);
        zdo.Set(PlanterLevel, level);
    }

    /// <summary>
    /// A planter id of 0, which is also the value when the key is absent, means not planted.
    /// </summary>
    internal static bool IsPlanted(global::ZDO zdo) => zdo is not null && zdo.GetLong(Planter, 0L) != 0L;

    internal static float Level(global::ZDO zdo) => zdo is null ? 0f : zdo.GetFloat(PlanterLevel, 0f);
}

/// Marks a pickable the local player placed, so it is told apart from the
/// world's own.
internal static class PlantedPickable {
    internal const string Key = "wildroot.farm.planted";

    internal static void Mark(global::Piece piece) {
        // Only pieces carrying a Pickable are marked. For any other piece the view is null and
        // nothing is written.
        global::ZNetView view = piece.GetComponent<global::Pickable>() ? piece.GetComponent<global::ZNetView>() : null;
        // Written only when this client owns the ZDO.
        if (view && view.IsValid() && view.IsOwner())
            view.GetZDO().Set(Key, true);
    }
}
