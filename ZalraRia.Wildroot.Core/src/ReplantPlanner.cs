/*
 * Decides what gets placed and how for a planting tool that lays plants out on a grid. Replant
 * choice checks the catalog entry against item stock. Input resolution turns pressed and held key
 * names into sorted actions. Grid helpers build the cell layout and its spacing, scatter and cost
 * labels. Status rules give a status for each cell, and the placement rules then decide, in cell
 * order, which cells to place; cell 0 is the one the others depend on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Meadworks.Contracts;
namespace ZalraRia.Wildroot {
public static class ReplantPlanner {
    /// <summary>
    /// Costs are grouped by item id, so entries for the same item add up: 3 and 2 of one item need
    /// 5 in stock. An enabled plant with an empty cost list is affordable only when it is marked
    /// Free.
    /// </summary>
    private static bool CanAfford(PlantDefinition plant, ReplantContext context) => plant.Enabled && !(plant.Costs.Count == 0 && !plant.Free) && plant.Costs.GroupBy(c => c.ItemId, StringComparer.Ordinal).All(g => context.Available(g.Key) >= g.Sum(c => c.Amount));
    /// <summary>
    /// Distances are compared squared, so no square root is taken, and the test is inclusive. A
    /// plant offset (3,4,0) with tolerance 5 gives 25 &lt;= 25, so the spot is not clear. A null
    /// list is checked before the tolerance, so it wins over a NaN tolerance.
    /// </summary>
    public static bool PositionClear(Point3 target, IEnumerable<Point3> plants, double tolerance) => plants != null ? double.IsNaN(tolerance) || tolerance < 0 ? throw new ArgumentException("Invalid replant tolerance") : !plants.Any(p => { double dx=p.X-target.X,dy=p.Y-target.Y,dz=p.Z-target.Z; return dx*dx+dy*dy+dz*dz <= tolerance*tolerance; }) : throw new ArgumentNullException(nameof(plants));
    /// <summary>
    /// Any null argument, including a null catalog or Available, throws with the context's
    /// parameter name. The selected entry is used only when PreferSelected is set and that entry is
    /// a crop. Otherwise the original entry is used. If the chosen entry can't be afforded, the
    /// decision is null; there is no fallback to the other entry.
    /// </summary>
    public static ReplantDecision Choose(ReplantContext context, CatalogSnapshot catalog) { if (context == null || catalog == null || context.Available == null) throw new ArgumentNullException(nameof(context)); PlantDefinition? plant=context.PreferSelected ? catalog.Entries.FirstOrDefault(p=>p.Id==context.SelectedDefinition && p.Kind==PlantKind.Crop) : null; plant ??= catalog.Entries.FirstOrDefault(p=>p.Id==context.OriginalDefinition); return plant != null && CanAfford(plant, context) ? new ReplantDecision(plant) : new ReplantDecision(null); }
}
/// <summary>
/// Modifiers are copied into a new read-only list, so later changes to the caller's list don't
/// reach the chord. A null list becomes empty.
/// </summary>
public sealed class KeyChord { public string Main { get; } public IReadOnlyList<string> Modifiers { get; } public KeyChord(string main, IReadOnlyList<string>? modifiers=null) { Main=main; Modifiers=new List<string>(modifiers ?? Array.Empty<string>()).AsReadOnly(); } }
/// <summary>
/// The five-argument constructor sets HoldingCultivator to true.
/// </summary>
public sealed class InputSnapshot { public IReadOnlyCollection<string> Down { get; } public IReadOnlyCollection<string> Held { get; } public int Wheel { get; } public bool Blocked { get; } public bool ToolActive { get; } public bool HoldingCultivator { get; } public InputSnapshot(IReadOnlyCollection<string> down,IReadOnlyCollection<string> held,int wheel,bool blocked,bool toolActive):this(down,held,wheel,blocked,toolActive,true){} public InputSnapshot(IReadOnlyCollection<string> down,IReadOnlyCollection<string> held,int wheel,bool blocked,bool toolActive,bool holdingCultivator){Down=down;Held=held;Wheel=wheel;Blocked=blocked;ToolActive=toolActive;HoldingCultivator=holdingCultivator;} }
public sealed class InputBindings { public IReadOnlyDictionary<InputAction,KeyChord> Actions { get; } public KeyChord KeyboardModifier { get; } public string GamepadModifier { get; } public bool Enabled { get; } public InputBindings(IReadOnlyDictionary<InputAction,KeyChord> actions,KeyChord keyboardModifier,string gamepadModifier,bool enabled){Actions=actions;KeyboardModifier=keyboardModifier;GamepadModifier=gamepadModifier;Enabled=enabled;} }
public static class InputRouter {
    /// <summary>
    /// These two arrays are matched by index, so PadRight maps to GridColumns, PadUp to GridRows,
    /// and so on. Array order is also the priority when several keys are pressed at once.
    /// </summary>
    private static readonly InputAction[] ResizeOrder={InputAction.GridColumns,InputAction.GridRows,InputAction.GridColumnsDecrease,InputAction.GridRowsDecrease}; private static readonly string[] PadOrder={"PadRight","PadUp","PadLeft","PadDown"};
    public static bool AllowBulkHarvest(bool enabled,bool blocked,bool keyboardModifier,bool gamepadModifier) => enabled && !blocked && (keyboardModifier || gamepadModifier);
    /// <summary>
    /// True only on the first press, not on a repeat, while bulk harvest is wanted.
    /// </summary>
    public static bool InterceptsInteract(bool wantsBulkHarvest,bool repeat,bool alt) => wantsBulkHarvest && !repeat;
    /// <summary>
    /// A main key of "None" never counts as held. The main key and every modifier must be in the
    /// held set.
    /// </summary>
    private static bool Held(KeyChord chord,HashSet<string> held) => chord.Main!="None" && held.Contains(chord.Main) && chord.Modifiers.All(held.Contains);
    /// <summary>
    /// Both sets ignore case, and the local Held and Pressed helpers inherit that through the sets.
    /// Pressed needs the main key to be down this frame, with its modifiers only held. A blocked
    /// snapshot returns empty before any binding is read.
    /// </summary>
    public static IReadOnlyList<InputAction> Resolve(InputSnapshot snapshot,InputBindings bindings) { if (snapshot==null || bindings==null || snapshot.Down==null || snapshot.Held==null) throw new ArgumentNullException(nameof(snapshot)); var down=new HashSet<string>(snapshot.Down,StringComparer.OrdinalIgnoreCase); var held=new HashSet<string>(snapshot.Held,StringComparer.OrdinalIgnoreCase); bool Pressed(KeyChord chord)=>chord.Main!="None" && down.Contains(chord.Main) && chord.Modifiers.All(held.Contains); var result=new HashSet<InputAction>(); if(snapshot.Blocked)return Array.Empty<InputAction>();
        // Only actions whose numeric value is below 4 are read here, and only while the cultivator
        // is held. With bindings disabled, GlobalEnabled is the only action that can still fire.
        foreach (var pair in bindings.Actions) if ((int)pair.Key < 4 && Pressed(pair.Value) && (bindings.Enabled || pair.Key==InputAction.GlobalEnabled) && snapshot.HoldingCultivator) result.Add(pair.Key);
        // At most one resize action is added per call. A keyboard chord, tried in ResizeOrder,
        // beats the pad. The first pad direction that is down maps to the resize action at the
        // same index. Snapping is added separately when the gamepad modifier is held and the right
        // stick is down.
        if (bindings.Enabled && snapshot.ToolActive) { InputAction? resize=null; if (Held(bindings.KeyboardModifier,held)) foreach (var action in ResizeOrder) if (bindings.Actions.TryGetValue(action,out var chord)&&Pressed(chord)) {resize=action;break;} if(!resize.HasValue&&held.Contains(bindings.GamepadModifier))for(int i=0;i<PadOrder.Length;i++)if(down.Contains(PadOrder[i])){resize=ResizeOrder[i];break;} if(resize.HasValue)result.Add(resize.Value); if(held.Contains(bindings.GamepadModifier)&&down.Contains("PadRightStick"))result.Add(InputAction.Snapping); }
        // The set already removes duplicates. Sorting by enum value gives callers a fixed order.
        return result.OrderBy(a=>a).ToArray(); }
}
/// <summary>
/// The done flag keeps the resolver from running twice even when it returns null, so a null result
/// is cached too.
/// </summary>
public sealed class ResolveOnce<T> where T:class { private readonly Func<T?> resolver; private T? value; private bool done; public ResolveOnce(Func<T?> resolver){this.resolver=resolver;} public T? Get(){ if(!done){value=resolver();done=true;} return value;} }
/// <summary>
/// A null value forces a rebuild. The first call therefore builds even if current equals the
/// int.MinValue start revision. A build that returns null is run again on the next call.
/// </summary>
public sealed class RevisionCache<T> where T:class { private int revision=int.MinValue; private T? value; public T Get(int current,Func<T> build){ if(value==null||revision!=current){value=build();revision=current;} return value; } }
public static class GridHintLayout {
    /// <summary>
    /// Returns the left edge of each item, laid end to end with gap between them. Widths [10,20,5]
    /// and gap 2 give [0,12,34]. Widths are checked as the loop reaches them, so a bad width throws
    /// partway through.
    /// </summary>
    public static double[] Positions(IReadOnlyList<double> widths,double gap){ if(gap<0||double.IsNaN(gap)||double.IsInfinity(gap))throw new ArgumentOutOfRangeException(nameof(gap)); var r=new double[widths.Count]; double x=0; for(int i=0;i<widths.Count;i++){ if(widths[i]<0||double.IsNaN(widths[i])||double.IsInfinity(widths[i]))throw new ArgumentOutOfRangeException(nameof(widths)); r[i]=x;x+=widths[i]+gap;} return r; }
    /// <summary>
    /// Only shrinks, never enlarges, and negative space counts as 0. Available 150 and required 200
    /// give 0.75. A required size of 0 or less gives 1.
    /// </summary>
    public static double Scale(double available,double required)=>required<=0?1:Math.Min(1,Math.Max(0,available)/required);
}
public readonly struct GridAxes { public Vec3 Row { get; } public Vec3 Column { get; } public GridAxes(Vec3 row,Vec3 column){Row=row;Column=column;}
 /// <summary>
 /// Rows run along world forward when globally aligned. Otherwise they follow the direction from
 /// player to ghost, through DirectionXZ. Columns come from Vec3.CrossUp of that direction. Both
 /// axes are turned by the ghost yaw and scaled by spacing, so each step along an axis is one
 /// spacing long.
 /// </summary>
 public static GridAxes Default(double ghostYaw,bool globallyAligned,Vec3 ghost,Vec3 player,double spacing){ if(!Finite(ghostYaw)||!Finite(spacing)||spacing<=0)throw new ArgumentException("Invalid grid axes"); var rowSource=globallyAligned?Vec3.Forward:(ghost-player).DirectionXZ; var columnSource=Vec3.CrossUp(rowSource); return new GridAxes(rowSource.RotateYaw(ghostYaw)*spacing,columnSource.RotateYaw(ghostYaw)*spacing); }
 private static bool Finite(double v)=>!double.IsNaN(v)&&!double.IsInfinity(v);
}
public readonly struct GridCell { public int Index { get; } public int Row { get; } public int Column { get; } public Vec3 Position { get; } public GridCell(int index,int row,int column,Vec3 position){Index=index;Row=row;Column=column;Position=position;} }
public static class GridLayout {
    public const int MaxDimension=10;
    /// <summary>
    /// Keeps each grid dimension between 1 and MaxDimension. 0 becomes 1 and 15 becomes 10.
    /// </summary>
    public static int Clamp(int dimension)=>Math.Min(MaxDimension,Math.Max(1,dimension));
    /// <summary>
    /// A disabled grid is always a single cell.
    /// </summary>
    public static (int Rows,int Columns) Size(bool enabled,int rows,int columns)=>enabled?(Clamp(rows),Clamp(columns)):(1,1);
    /// <summary>
    /// Both sides are clamped before multiplying, then capped by maxConcurrent. Rows 12, columns 4
    /// and a cap of 30 give 10*4=40, and then 30.
    /// </summary>
    public static int CellCount(int rows,int columns,int maxConcurrent)=> maxConcurrent<1?throw new ArgumentException("Invalid grid size"):(int)Math.Min((long)Clamp(rows)*Clamp(columns),maxConcurrent);
    /// <summary>
    /// Cells are laid out row by row. Columns are clamped the same way CellCount clamps them, so
    /// row and column stay consistent. With 4 columns, cell 6 is row 1, column 2, at root + Row*1 +
    /// Column*2. When the cap cuts the count, the last row is partial.
    /// </summary>
    public static IReadOnlyList<GridCell> Cells(Vec3 root,GridAxes axes,int rows,int columns,int maxConcurrent){ int count=CellCount(rows,columns,maxConcurrent); columns=Clamp(columns); var cells=new List<GridCell>(count); for(int i=0;i<count;i++){int row=i/columns,col=i%columns;cells.Add(new GridCell(i,row,col,root+axes.Row*row+axes.Column*col));} return cells.AsReadOnly(); }
    /// <summary>
    /// A positive delta that would overflow saturates at int.MaxValue before clamping. Value 10
    /// with delta 1 gives 11, which clamps to 10.
    /// </summary>
    public static int Resize(int value,int delta)=>Clamp(value>int.MaxValue-Math.Max(0,delta)?int.MaxValue:value+delta);
}
public readonly struct SpacingFacts { public bool IsPlant { get; } public bool IsSapling { get; } public double GrowRadius { get; } public double ColliderRadius { get; } public double PickableSpacing { get; } public SpacingFacts(bool isPlant,bool isSapling,double growRadius,double colliderRadius,double pickableSpacing){IsPlant=isPlant;IsSapling=isSapling;GrowRadius=growRadius;ColliderRadius=colliderRadius;PickableSpacing=pickableSpacing;} }
public sealed class SpacingOptions { public bool Minimize { get; } public double ExtraCrop { get; } public double ExtraSapling { get; } public SpacingOptions(bool minimize,double extraCrop,double extraSapling){Minimize=minimize;ExtraCrop=extraCrop;ExtraSapling=extraSapling;} }
/// <summary>
/// Non-plants use the pickable spacing. Saplings use 2.2 times the grow radius plus their extra.
/// Crops use 2 times the grow radius plus the extra, or, when minimized, 1.1 times the radius plus
/// the collider radius plus the extra. Radius 0.5, collider 0.2 and extra 0.1 give 1.1 normally and
/// 0.85 minimized.
/// </summary>
public static class PlantSpacing { public static double Compute(SpacingFacts facts,SpacingOptions options){ if(options==null)throw new ArgumentNullException(nameof(options)); if(!facts.IsPlant)return facts.PickableSpacing; if(facts.IsSapling)return facts.GrowRadius*2.2+options.ExtraSapling; double core=(options.Minimize?facts.ColliderRadius:0)+options.ExtraCrop; return facts.GrowRadius*(options.Minimize?1.1:2)+core; } }
/// <summary>
/// Any occupant at all blocks the grow space.
/// </summary>
public static class GrowSpaceCheck { public static readonly string[] Layers={"Default","static_solid","Default_small","piece","piece_nonsolid"}; public static bool Clear(int occupants)=>occupants==0; }
/// <summary>
/// Seeding System.Random makes the draw sequence repeat for the same seed. The double range
/// includes min but not max.
/// </summary>
public sealed class SeededScatterRandom : IScatterRandom { private readonly Random random; public SeededScatterRandom(int seed){random=new Random(seed);} public double Range(double min,double max)=>min+random.NextDouble()*(max-min); public int Range(int min,int maxExclusive)=>random.Next(min,maxExclusive); }
public sealed class ScatterOptions { public bool RandomizeRotation { get; } public bool Enabled { get; } public double PositionRadius { get; } public double TiltAngle { get; } public ScatterOptions(bool randomizeRotation,bool enabled,double positionRadius,double tiltAngle){RandomizeRotation=randomizeRotation;Enabled=enabled;PositionRadius=positionRadius;TiltAngle=tiltAngle;} }
public readonly struct ScatteredPlacement { public Vec3 Position { get; } public double Yaw { get; } public double Pitch { get; } public double Roll { get; } public ScatteredPlacement(Vec3 position,double yaw,double pitch,double roll){Position=position;Yaw=yaw;Pitch=pitch;Roll=roll;} }
public static class PlacementScatter {
    /// <summary>
    /// Draws happen in a fixed order: X offset, Z offset, yaw, then pitch and roll. A seeded source
    /// therefore repeats the same scatter. Height is never changed. Random yaw is 22.5 times a
    /// whole number from 0 to 15, so 0 to 337.5 degrees. It applies even when scatter is disabled.
    /// </summary>
    public static ScatteredPlacement Apply(Vec3 position,double ghostYaw,ScatterOptions options,IScatterRandom random){ if(options==null||random==null)throw new ArgumentNullException(nameof(options)); double radius=options.PositionRadius,tilt=options.TiltAngle; if(options.Enabled&&radius!=0)position=new Vec3(position.X+random.Range(-radius,radius),position.Y,position.Z+random.Range(-radius,radius)); double yaw=options.RandomizeRotation?22.5*random.Range(0,16):ghostYaw; double pitch=0,roll=0; if(options.Enabled&&tilt!=0){pitch=random.Range(-tilt,tilt);roll=random.Range(-tilt,tilt);} return new ScatteredPlacement(position,yaw,pitch,roll); }
}
public readonly struct GhostFacts { public bool HasTerrain { get; } public bool Permitted { get; } public bool NeedsCultivation { get; } public bool Cultivated { get; } public bool BiomeAllowed { get; } public bool IsPlant { get; } public bool HasGrowSpace { get; } public bool HasRoof { get; } public bool NeedsAttachment { get; } public bool HasAttachment { get; } public TemperatureRisk Temperature { get; } public bool ToleratesTemperature { get; } public bool Shielded { get; } public bool Overlaps { get; } public GhostFacts(bool hasTerrain,bool permitted,bool needsCultivation,bool cultivated,bool biomeAllowed,bool isPlant,bool hasGrowSpace,bool hasRoof,bool needsAttachment,bool hasAttachment,TemperatureRisk temperature,bool toleratesTemperature,bool shielded,bool overlaps){HasTerrain=hasTerrain;Permitted=permitted;NeedsCultivation=needsCultivation;Cultivated=cultivated;BiomeAllowed=biomeAllowed;IsPlant=isPlant;HasGrowSpace=hasGrowSpace;HasRoof=hasRoof;NeedsAttachment=needsAttachment;HasAttachment=hasAttachment;Temperature=temperature;ToleratesTemperature=toleratesTemperature;Shielded=shielded;Overlaps=overlaps;} }
public sealed class GhostRules { public bool Unrestricted { get; } public bool PreventOverlap { get; } public GhostRules(bool unrestricted,bool preventOverlap){Unrestricted=unrestricted;PreventOverlap=preventOverlap;} }
public static class GhostStatusRules {
    /// <summary>
    /// Checks run in order and the first failure wins. Terrain, permission and attachment are
    /// checked even when rules are unrestricted. Heat gives TooHot and any other risk gives
    /// TooCold. Non-plants are tested only for overlap. If nothing fails, the incoming status is
    /// returned.
    /// </summary>
    public static GhostStatus Evaluate(GhostFacts facts,GhostRules rules,GhostStatus status){
        if(rules==null)throw new ArgumentNullException(nameof(rules));
        bool restricted=!rules.Unrestricted;
        if(!facts.HasTerrain)return GhostStatus.Invalid;
        if(!facts.Permitted)return GhostStatus.NoPermission;
        if(restricted&&facts.NeedsCultivation&&!facts.Cultivated)return GhostStatus.NotCultivated;
        if(restricted&&!facts.BiomeAllowed)return GhostStatus.WrongBiome;
        if(facts.IsPlant){
            if(restricted&&!facts.HasGrowSpace)return GhostStatus.NoSpace;
            if(restricted&&facts.HasRoof)return GhostStatus.NoSun;
            if(facts.NeedsAttachment&&!facts.HasAttachment)return GhostStatus.NoAttachPiece;
            if(restricted&&facts.Temperature!=TemperatureRisk.None&&!facts.ToleratesTemperature&&!facts.Shielded)return facts.Temperature==TemperatureRisk.Heat?GhostStatus.TooHot:GhostStatus.TooCold;
        }
        else if(rules.PreventOverlap&&facts.Overlaps)return GhostStatus.NoSpace;
        return status;
    }
}
/// <summary>
/// Placed is copied, so the plan doesn't change if the caller's list does.
/// </summary>
public sealed class GridPlacementPlan { public bool Refused { get; } public GhostStatus Reason { get; } public IReadOnlyList<int> Placed { get; } public GridPlacementPlan(bool refused,GhostStatus reason,IReadOnlyList<int> placed){Refused=refused;Reason=reason;Placed=new List<int>(placed).AsReadOnly();} }
public static class GridPlacementRules {
    private static bool Placeable(GhostStatus status,bool noPlacementCost)=>status==GhostStatus.Healthy||(status==GhostStatus.LackResources&&noPlacementCost);
    /// <summary>
    /// Cell 0 must be placeable, or the plan is refused with its status. With preventPartial, the
    /// first unplaceable cell refuses the whole plan. Otherwise NoPermission cells are always
    /// skipped. When invalid cells are allowed, statuses numerically above LackResources are kept.
    /// Take [Healthy, LackResources, NoPermission, Healthy] with costs charged and invalid cells
    /// prevented: the result is [0,3].
    /// </summary>
    public static GridPlacementPlan Decide(IReadOnlyList<GhostStatus> statuses,bool preventInvalid,bool preventPartial,bool noPlacementCost){ if(statuses==null||statuses.Count==0)throw new ArgumentException("No grid cells"); if(!Placeable(statuses[0],noPlacementCost))return new GridPlacementPlan(true,statuses[0],Array.Empty<int>()); if(preventPartial)foreach(var s in statuses)if(!Placeable(s,noPlacementCost))return new GridPlacementPlan(true,s,Array.Empty<int>()); var placed=new List<int>{0}; for(int i=1;i<statuses.Count;i++){var s=statuses[i]; if(s==GhostStatus.NoPermission)continue; if(Placeable(s,noPlacementCost)||(!preventInvalid&&(int)s>(int)GhostStatus.LackResources))placed.Add(i);} return new GridPlacementPlan(false,GhostStatus.Healthy,placed); }
}
/// <summary>
/// Cost is cumulative: cell i needs (i+1) times each item's total. Needing 2 of an item with 5 in
/// stock gives Healthy, Healthy, then LackResources, since 6 is more than 5. Stock is looked up
/// once per distinct item.
/// </summary>
public static class CostPreview { public static IReadOnlyList<GhostStatus> Statuses(IReadOnlyList<ResourceCost> costs,Func<string,long> available,int cells,bool noPlacementCost){ if(costs==null||available==null||cells<0)throw new ArgumentException("Invalid cost preview"); var need=costs.GroupBy(c=>c.ItemId,StringComparer.Ordinal).Select(g=>(g.Key,Need:g.Sum(c=>c.Amount),Have:available(g.Key))).ToArray(); var result=new GhostStatus[cells]; for(int i=0;i<cells;i++)result[i]=noPlacementCost||need.All(t=>t.Have>=t.Need*(i+1))?GhostStatus.Healthy:GhostStatus.LackResources; return result; } }
/// <summary>
/// The label is unchanged when hidden or for one cell. FullCost shows the total, computed in long.
/// The other style shows the count with an x on the side facing the text. "Wood" costing 3 over 4
/// cells gives "Wood(12)" at the right, or "4xWood" on the left.
/// </summary>
public static class CostLabel { public static string Format(string text,int amount,int cells,CostDisplayStyle style,CostDisplayLocation location,bool show){ if(!show||cells<=1)return text; string count=cells.ToString(System.Globalization.CultureInfo.InvariantCulture); string marker=style==CostDisplayStyle.FullCost?"("+((long)amount*cells).ToString(System.Globalization.CultureInfo.InvariantCulture)+")":location==CostDisplayLocation.RightSide?"x"+count:count+"x"; return location==CostDisplayLocation.RightSide?text+marker:marker+text; } }
public sealed class SnapTarget { public string Id { get; } public Vec3 Position { get; } public double Spacing { get; } public SnapTarget(string id,Vec3 position,double spacing){Id=id;Position=position;Spacing=spacing;} }
}
