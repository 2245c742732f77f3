namespace ZalraRia.Wildroot;

/// <summary>A preview ghost's state. Order matters: anything after LackResources is a
/// growth or target failure.</summary>
public enum GhostStatus { Healthy, Invalid, NoPermission, LackResources, NotCultivated, WrongBiome, NoSpace, NoSun, NoAttachPiece, TooHot, TooCold }

/// <summary>Player actions; the first four are the toggles.</summary>
public enum InputAction { GlobalEnabled, Snapping, Grid, Replanting, GridColumns, GridRows, GridColumnsDecrease, GridRowsDecrease }

/// <summary>Intelligent orients the grid axes; Legacy keeps the snap axes.</summary>
public enum SnapStyle { Intelligent, Legacy }

public enum TemperatureRisk { None, Heat, Cold }

public enum HarvestSelection { SameResource, AnyResource }

public enum CatalogSection { None, Berries, Mushrooms, Flowers, Debris, Crops, Saplings, Vines, MiscFlora }

public enum PlantKind { Crop, Sapling, Vine, Pickable, Decorative, CloneVegetepatch }

public enum ExtraResourceOrigin { None, LocalFile, Server }

public enum CatalogMatch { Unknown, Same, Different }

public enum GrowthPhase { Planted, Regrowing, Ready, Blocked, Exhausted }

public enum WildrootPreset { Vanilla, CyriBexDefault, Relaxed, Custom }

public enum CostDisplayStyle { TotalCount, FullCost }

public enum CostDisplayLocation { LeftSide, RightSide }

public enum SharedPlacementReadiness { Ready, Waiting, Exhausted }

/// <summary>
/// Outcomes published on a finished placement job.
/// </summary>
public enum PlacementResultKind { Placed, Cancelled, CreateFailed, PartialCommit, Invalid, RecoveryRequired }

/// <summary>
/// Unknown and Ambiguous can halt settlement. Removed settles a cell without touching it.
/// ProvenMissing lets a paid cell be recreated.
/// </summary>
public enum PlacementPresence { Unknown, Absent, Present, Ambiguous, Removed, ProvenMissing }

/// <summary>
/// Unknown until a job commits or aborts. Once Commit is recorded, rollback is never attempted.
/// </summary>
public enum PlacementDecisionState { Unknown, Commit, Abort }
