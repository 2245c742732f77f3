namespace ZalraRia.Wildroot;

/// <summary>
///     Result of one snap search: whether it snapped, whether a grid was used,
///     the snapped position, the grid axes and the direction back to the origin.
/// </summary>
public sealed class SnapOutcome
{
    /// <summary>
    /// All five values are stored as given, and nothing ties Position, Axes or Direction to Snapped
    /// or Grid.
    /// </summary>
    public SnapOutcome(bool snapped, bool grid, Vec3 position, GridAxes axes, Vec3 direction)
    {
        Snapped = snapped;
        Grid = grid;
        Position = position;
        Axes = axes;
        Direction = direction;
    }

    public bool Snapped { get; }

    public bool Grid { get; }

    public Vec3 Position { get; }

    public GridAxes Axes { get; }

    public Vec3 Direction { get; }
}
