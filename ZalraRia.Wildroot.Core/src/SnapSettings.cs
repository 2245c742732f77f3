namespace ZalraRia.Wildroot;

/// <summary>
///     Options that control how a carried plant snaps to nearby plants.
/// </summary>
public sealed class SnapSettings
{
    /// <summary>
    /// Rows and Columns are stored without checks, so zero or negative counts pass through
    /// unchanged. Instances are immutable once built.
    /// </summary>
    public SnapSettings(SnapStyle style, bool preferCardinal, bool altPlacement, int rows, int columns,
        bool ghostIsPlant)
    {
        Style = style;
        PreferCardinal = preferCardinal;
        AltPlacement = altPlacement;
        Rows = rows;
        Columns = columns;
        GhostIsPlant = ghostIsPlant;
    }

    public SnapStyle Style { get; }

    public bool PreferCardinal { get; }

    public bool AltPlacement { get; }

    public int Rows { get; }

    public int Columns { get; }

    public bool GhostIsPlant { get; }
}
