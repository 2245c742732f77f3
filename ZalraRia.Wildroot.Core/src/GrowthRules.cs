/*
 * Works out a plant's growth phase, its progress fraction and the seconds remaining from its
 * stored clock, the world time and its definition, and changes no state.
 */
using System;

namespace ZalraRia.Wildroot;

public static class GrowthRules
{
    private static bool Finite(double n) => !double.IsNaN(n) && !double.IsInfinity(n);

    public static GrowthResult Evaluate(PlantState state, double worldTime, PlantDefinition definition)
    {
        if (definition is null) throw new ArgumentNullException(nameof(definition));
        if (!Finite(worldTime) || !Finite(state.Started) || !Finite(state.Duration) || state.Duration < 0)
            throw new ArgumentException("Invalid growth clock");
        // A picked plant whose definition has no respawn time never regrows.
        if (state.Picked && definition.RespawnSeconds == 0)
            return new GrowthResult(GrowthPhase.Exhausted, 1, 0);

        double target = state.Picked ? definition.RespawnSeconds : state.Duration;
        double elapsed = Math.Max(0, worldTime - state.Started);
        // For example, start 100, duration 50 and world time 125 give progress 0.5 and 25 seconds
        // remaining; a start later than worldTime counts as zero elapsed.
        double progress = target == 0 ? 1 : Math.Min(1, elapsed / target);
        double remaining = Math.Max(0, target - elapsed);
        // Blocked takes priority over Ready.
        GrowthPhase phase = state.Blocked ? GrowthPhase.Blocked
            : remaining == 0 ? GrowthPhase.Ready
            : state.Picked ? GrowthPhase.Regrowing
            : GrowthPhase.Planted;
        return new GrowthResult(phase, progress, remaining);
    }
}
