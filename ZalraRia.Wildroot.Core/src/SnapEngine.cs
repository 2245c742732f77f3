/*
 * Finds where a carried ghost should snap relative to plants already in the world. Find gathers up
 * to eight nearby plants and first tries to build a grid from one plant and an evenly spaced
 * neighbour. Only when no grid candidate survives does it place freely around each nearby plant in
 * turn. Each accepted point is committed into the caller's SnapState, which keeps the last point,
 * the yaw it was chosen at and saved axes between calls. Grid results can therefore stick to the
 * previous point and reuse the previous orientation.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Wildroot;

/// <summary>
///     Memory captured while a plant is carried: the last committed snap point
///     and the saved grid orientation.
/// </summary>
public sealed class SnapState
{
    /// <summary>
    /// Yaw at the most recent commit. In ApplyGrid, a later yaw more than one degree away discards
    /// the remembered point and the saved axes.
    /// </summary>
    internal double LastGhostYaw;
    internal bool HasLast;
    internal SnapPoint? Last;
    /// <summary>
    /// Yaw at the first commit after a reset. Commit only fills it while it is null, so it stays
    /// fixed until ResetSaved clears it.
    /// </summary>
    internal double? SavedYaw;
    /// <summary>
    /// Unit row direction reused by Orient. Vec3.Zero marks it as unset, which is why Reset and
    /// ResetSaved zero it.
    /// </summary>
    internal Vec3 SavedRow;
    internal Vec3 SavedColumn;

    public void Reset()
    {
        Last = null;
        HasLast = false;
        LastGhostYaw = 0;
        SavedYaw = null;
        SavedRow = Vec3.Zero;
        SavedColumn = Vec3.Zero;
    }
}

/// <summary>
///     Internal description of one candidate snap point. It stores the axes
///     used by this candidate alongside its position and origin.
/// </summary>
internal sealed class SnapPoint
{
    public Vec3 Position;
    public Vec3 Row;
    public Vec3 Column;
    public Vec3 Origin;
    /// <summary>
    /// Set by Generate when the point lies along the row or column axis rather than diagonally from
    /// the origin.
    /// </summary>
    public bool Cardinal;

    public SnapPoint(Vec3 position, Vec3 row, Vec3 column, Vec3 origin, bool cardinal)
    {
        Position = position;
        Row = row;
        Column = column;
        Origin = origin;
        Cardinal = cardinal;
    }
}

/// <summary>
///     Grid-snap algorithm. Grids derived from neighbouring plants win over
///     free placement around a single nearby plant.
/// </summary>
public static class SnapEngine
{
    /// <summary>
    /// Caps both the number of nearby plants Find considers and the number of neighbours TryGrid
    /// tries per plant.
    /// </summary>
    private const int MaxCollisions = 8;

    public static SnapOutcome Find(Vec3 ghost, double ghostYaw, double spacing, SnapSettings settings,
        ISnapWorld world, SnapState state)
    {
        if (settings is null || world is null || state is null)
            throw new ArgumentNullException(nameof(settings));
        if (double.IsNaN(spacing) || double.IsInfinity(spacing) || spacing <= 0 || double.IsNaN(ghostYaw) ||
            double.IsInfinity(ghostYaw))
            throw new ArgumentException("Invalid snapping geometry");

        // Rounds the yaw to the nearest quarter turn, e.g. 130 gives 90. Math.Round rounds halves
        // to even, so 135 gives 180 and 45 gives 0.
        var fixedYaw = Math.Round(ghostYaw / 90.0) * 90.0;
        // The search radius is the spacing plus a tolerance, e.g. spacing 2 gives 2.02.
        var searchRadius = spacing + Tolerance(spacing);
        // The cap of eight is applied in the order the world returns plants, before TryGrid sorts
        // them by distance.
        var primaries = Around(world, ghost, searchRadius).Take(MaxCollisions).ToArray();

        // A grid built from a plant and a neighbour takes priority; free placement below runs only
        // when TryGrid yields nothing.
        var gridPoints = TryGrid(ghost, fixedYaw, spacing, primaries, settings, world);
        if (gridPoints is not null)
            return ApplyGrid(ghost, ghostYaw, fixedYaw, gridPoints, settings, world, state);

        foreach (var primary in primaries)
        {
            Vec3 targetRow;
            if (!settings.AltPlacement)
            {
                // Snaps the ghost's bearing from the plant to 22.5 degree steps, e.g. 50 degrees
                // becomes 45, then adds the quarter-turn yaw.
                var local = (ghost - primary.Position).DirectionXZ;
                var mouseYaw = Math.Round(local.Yaw / 22.5) * 22.5;
                targetRow = Vec3.Forward.RotateYaw(fixedYaw + mouseYaw) * spacing;
            }
            else
            {
                // Alternate placement keeps the exact bearing toward the ghost, rotated only by
                // the quarter-turn yaw.
                var local = ghost - primary.Position;
                targetRow = (local.DirectionXZ).RotateYaw(fixedYaw) * spacing;
            }

            var collisionPoints = Generate(primary.Position, targetRow, Vec3.CrossUp(targetRow), false, settings,
                world);
            // A plant whose candidates all collide is skipped, and the next plant is tried.
            if (collisionPoints.Count is 0)
                continue;

            // Picks the candidate with the smallest squared distance to the ghost. On ties the
            // earlier candidate wins.
            var nearest = collisionPoints[0];
            var bestDistance = (nearest.Position - ghost).SqrMagnitude;
            foreach (var point in collisionPoints.Skip(1))
            {
                var distance = (point.Position - ghost).SqrMagnitude;
                if (distance < bestDistance)
                {
                    nearest = point;
                    bestDistance = distance;
                }
            }

            // Free placement commits without the hysteresis used in ApplyGrid, but it still
            // updates the state seen by the next grid search.
            Commit(nearest, ghostYaw, state);
            return new SnapOutcome(true, false, nearest.Position, new GridAxes(Choose(nearest.Position, nearest.Row, world),
                Choose(nearest.Position, nearest.Column, world)), (nearest.Origin - nearest.Position).Normalized);
        }

        // No candidate survived, so the ghost position is returned unchanged with zero axes and
        // direction.
        return new SnapOutcome(false, false, ghost, default, Vec3.Zero);
    }

    private static double Tolerance(double spacing)
    {
        // The tolerance is one percent of the spacing with a floor of 0.005, e.g. 2 gives 0.02 and
        // 0.3 gives 0.005.
        return Math.Max(0.005, spacing * 0.01);
    }

    /// <summary>
    ///     Distance in the XZ plane.
    /// </summary>
    private static double Flat(Vec3 a, Vec3 b)
    {
        var dx = a.X - b.X;
        var dz = a.Z - b.Z;
        return Math.Sqrt(dx * dx + dz * dz);
    }

    private static IEnumerable<SnapTarget> Around(ISnapWorld world, Vec3 center, double radius)
    {
        // Queries a wider radius, then keeps only plants within radius in the XZ plane and within
        // radius vertically.
        return world.PlantsWithin(center, radius * Math.Sqrt(2))
            .Where(p => Flat(p.Position, center) <= radius &&
                        Math.Abs(p.Position.Y - center.Y) <= radius);
    }

    private static List<SnapPoint>? TryGrid(Vec3 ghost, double fixedYaw, double spacing,
        IReadOnlyList<SnapTarget> primaries, SnapSettings settings, ISnapWorld world)
    {
        // Sorts by squared distance to the ghost, and on ties by fewer neighbours, so the closest
        // plant is tried first.
        var ordered = primaries
            .Select(p => (Plant: p, Distance: (p.Position - ghost).SqrMagnitude,
                Neighbours: Neighbours(p, world)))
            .ToList();
        ordered.Sort((a, b) =>
        {
            var result = a.Distance.CompareTo(b.Distance);
            return result is 0 ? a.Neighbours.Count.CompareTo(b.Neighbours.Count) : result;
        });

        foreach (var primary in ordered)
        {
            var attempted = 0;
            foreach (var neighbour in primary.Neighbours)
            {
                // At most eight neighbours are tried per plant.
                if (++attempted > MaxCollisions)
                    break;

                var direction = (neighbour.Position - primary.Plant.Position).DirectionXZ;
                // Skips neighbours whose XZ direction from the plant is degenerate, since they
                // give no usable row.
                if (direction.SqrMagnitude < 1e-6) continue;
                direction = direction.RotateYaw(fixedYaw);
                // The row points at the neighbour and the column is perpendicular to it, both
                // scaled to the spacing. The first plant–neighbour pair with any surviving
                // candidate decides the grid.
                var points = Generate(primary.Plant.Position, direction * spacing,
                    Vec3.CrossUp(direction).Normalized * spacing, true, settings, world);
                if (points.Count > 0)
                    return points;
            }
        }

        return null;
    }

    private static List<SnapTarget> Neighbours(SnapTarget primary, ISnapWorld world)
    {
        // Keeps plants between about a fifth of the spacing and the spacing plus tolerance, e.g.
        // spacing 1 gives 0.2 to 1.01.
        var max = primary.Spacing + Tolerance(primary.Spacing);
        var floor = primary.Spacing * 0.19999998807907104;
        var candidates = Around(world, primary.Position, max)
            .Where(n => n.Id != primary.Id)
            .Select(n => (Plant: n, Distance: Flat(n.Position, primary.Position)))
            .Where(x => x.Distance >= floor && x.Distance <= max)
            .ToList();
        if (candidates.Count is 0)
            return [];
        // Keeps only the nearest ring, e.g. distances 0.5, 0.502 and 0.9 give a tolerance of
        // 0.005, so 0.5 and 0.502 remain.
        var nearest = candidates.Min(x => x.Distance);
        var tolerance = Tolerance(nearest);
        return candidates.Where(x => x.Distance <= nearest + tolerance).Select(x => x.Plant).ToList();
    }

    /// <summary>
    ///     Builds candidate points around the origin: the eight grid neighbours in
    ///     grid mode, the four axis neighbours in alternate placement, otherwise
    ///     sixteen directions in 22.5 degree steps. Colliding candidates and, for
    ///     plants, candidates without grow space are dropped; preferring cardinal
    ///     directions keeps only cardinal candidates when there are any.
    /// </summary>
    private static List<SnapPoint> Generate(Vec3 origin, Vec3 row, Vec3 column, bool gridMode,
        SnapSettings settings, ISnapWorld world)
    {
        // Grid mode yields eight raw points, alternate placement four, and free placement sixteen.
        var raw = new List<Vec3>();
        if (gridMode)
        {
            raw.AddRange(
                [
                    origin + row, origin - row, origin + column, origin - column,
                    origin + row - column, origin + row + column, origin - row - column, origin - row + column
                ]
            );
        }
        else if (settings.AltPlacement)
        {
            raw.AddRange([origin + row, origin - row, origin + column, origin - column]);
        }
        else
        {
            // The loop runs 360 / 22.5 = 16 times, rotating the row around the origin.
            for (var i = 0; i < 360.0 / 22.5; i++) raw.Add(origin + row.RotateYaw(22.5 * i));
        }

        var result = new List<SnapPoint>();
        var anyCardinal = false;
        var rowAxis = row.Normalized;
        var columnAxis = column.Normalized;
        foreach (var candidate in raw)
        {
            // Candidates are dropped before the cardinal test, so the anyCardinal flag only
            // reflects candidates that survive.
            if (world.Collides(candidate)) continue;
            if (settings.GhostIsPlant && !world.HasGrowSpace(candidate)) continue;

            var offset = candidate - origin;
            // A point counts as cardinal when it lies mostly along one axis. With equal
            // perpendicular row and column of length s, origin+row has distances s and 0 against a
            // quarter of s, so it is cardinal. origin+row+column has distances s and s against
            // about 0.35s, so it is not.
            var quarter = offset.Magnitude * 0.25;
            var rowDistance = Math.Abs(Vec3.Dot(offset, rowAxis));
            var columnDistance = Math.Abs(Vec3.Dot(offset, columnAxis));
            var cardinal = (rowDistance < quarter && columnDistance >= quarter) ||
                           (columnDistance < quarter && rowDistance >= quarter);
            anyCardinal |= cardinal;
            result.Add(new SnapPoint(candidate, row, column, origin, cardinal));
        }

        // Non-cardinal points are removed only when at least one cardinal point exists, so
        // diagonals remain available when no cardinal point survives.
        if (settings.PreferCardinal && anyCardinal)
            result.RemoveAll(p => !p.Cardinal);
        return result;
    }

    /// <summary>
    /// Row and column are not normalized, so the sum is scaled by their lengths.
    /// </summary>
    private static double Manhattan(Vec3 position, Vec3 ghost, Vec3 row, Vec3 column)
    {
        var delta = position - ghost;
        return Math.Abs(Vec3.Dot(delta, row)) + Math.Abs(Vec3.Dot(delta, column));
    }

    private static SnapOutcome ApplyGrid(Vec3 ghost, double ghostYaw, double fixedYaw, List<SnapPoint> points,
        SnapSettings settings, ISnapWorld world, SnapState state)
    {
        // IEEERemainder wraps the yaw difference into ±180, e.g. 359 against 1 gives -2. Any turn
        // of more than one degree forgets the last point.
        if (state.HasLast && Math.Abs(Math.IEEERemainder(ghostYaw - state.LastGhostYaw, 360)) > 1)
            state.HasLast = false;
        // This compares against LastGhostYaw before Commit overwrites it, so the saved axes drop
        // once yaw drifts more than a degree from the last commit.
        if (state.SavedYaw is { } savedYaw && Math.Abs(Math.IEEERemainder(savedYaw - state.LastGhostYaw, 360)) > 1)
            ResetSaved(state);

        // Picks the point with the smallest axis-aligned distance to the ghost. On ties the
        // earlier point wins.
        var chosen = points[0];
        var bestManhattan = Manhattan(chosen.Position, ghost, chosen.Row, chosen.Column);
        foreach (var point in points.Skip(1))
        {
            var distance = Manhattan(point.Position, ghost, point.Row, point.Column);
            if (distance < bestManhattan)
            {
                chosen = point;
                bestManhattan = distance;
            }
        }

        // This hysteresis applies only when the grid has the same origin. The previous point is
        // kept unless the new one is closer by at least 0.0025, e.g. with the last at 1.000, a new
        // 0.999 still keeps the last.
        if (state.HasLast && state.Last is not null &&
            (state.Last.Origin - chosen.Origin).SqrMagnitude < 1e-10)
        {
            var lastManhattan = Manhattan(state.Last.Position, ghost, state.Last.Row, state.Last.Column);
            if (!(bestManhattan <= lastManhattan - 0.0025))
                chosen = state.Last;
        }

        Commit(chosen, ghostYaw, state);

        // Only the Intelligent style runs Orient and may rewrite the saved axes; any other style
        // returns the raw grid axes.
        var axes = settings.Style is SnapStyle.Intelligent
            ? Orient(chosen, settings, world, state)
            : new GridAxes(chosen.Row, chosen.Column);
        return new SnapOutcome(true, true, chosen.Position, axes,
            (chosen.Origin - chosen.Position).Normalized);
    }

    private static void Commit(SnapPoint point, double ghostYaw, SnapState state)
    {
        state.Last = point;
        state.HasLast = true;
        state.LastGhostYaw = ghostYaw;
        state.SavedYaw ??= ghostYaw;
    }

    private static void ResetSaved(SnapState state)
    {
        state.SavedYaw = null;
        state.SavedRow = Vec3.Zero;
        state.SavedColumn = Vec3.Zero;
    }

    /// <summary>
    ///     Reuses the saved row and column directions while the new row is nearly
    ///     parallel or perpendicular to the saved one, keeping the length of the
    ///     newly snapped row; otherwise the new directions are saved instead.
    /// </summary>
    private static GridAxes Orient(SnapPoint point, SnapSettings settings, ISnapWorld world,
        SnapState state)
    {
        // Direction flipping happens only when more than one row or column is placed.
        var row = settings.Rows > 1 ? Choose(point.Position, point.Row, world) : point.Row;
        var column = settings.Columns > 1 ? Choose(point.Position, point.Column, world) : point.Column;
        // An unset saved row means this is the first orientation since a reset, so the current
        // directions become the saved ones.
        if (state.SavedRow.Equals(Vec3.Zero))
        {
            state.SavedRow = row.Normalized;
            state.SavedColumn = column.Normalized;
        }
        else
        {
            // This is the absolute cosine between the saved and new rows. For example, 0.98 means
            // nearly parallel and 0.02 nearly perpendicular, and both reuse the saved axes.
            var similarity = Math.Abs(Vec3.Dot(state.SavedRow, row.Normalized));
            if (similarity is > 0.95 or < 0.05)
            {
                // The saved directions are unit vectors, so they are scaled by the new row's
                // length before use.
                var spacing = row.Magnitude;
                row = Choose(point.Position, state.SavedRow * spacing, world);
                column = Choose(point.Position, state.SavedColumn * spacing, world);
            }
            else
            {
                ResetSaved(state);
                state.SavedRow = row.Normalized;
                state.SavedColumn = column.Normalized;
            }
        }

        // For a diagonal point, flips the column when the far corner of the row and column
        // collides.
        if (!point.Cardinal && world.Collides(point.Position + row + column))
            column = -column;
        return new GridAxes(row, column);
    }

    private static Vec3 Choose(Vec3 position, Vec3 direction, ISnapWorld world)
    {
        // Uses the direction if its end is free, otherwise the reverse if that is free. When both
        // collide, the original direction is returned.
        if (!world.Collides(position + direction)) return direction;
        if (!world.Collides(position - direction)) return -direction;
        return direction;
    }
}
