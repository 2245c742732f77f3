/*
 * Tests importing another mod's settings through a JSON mapping of source keys to typed targets.
 * Clients are refused and an empty input finds nothing. Unresolved conflicts block the run without
 * any backup or write, and resolved runs back up once and write the mapped values. The choice
 * strings use a strict key=value list parser.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Wildroot.Tests;

public class ImportTests
{
    /// <summary>
    /// Records backups and the last written values, so the tests can check that a blocked run
    /// touches nothing.
    /// </summary>
    sealed class Target : IConversionTarget
    {
        public int SchemaVersion => WildrootSettings.SchemaVersion;
        public int Backups;
        public IReadOnlyDictionary<string, object> Written;
        public void Backup() => Backups++;
        public void WriteAtomic(IReadOnlyDictionary<string, object> values) => Written = values;
    }

    /// <summary>
    /// Two sources map to Grid.Rows, which creates the conflict tested below.
    /// </summary>
    const string Mapping = """
        {"schema":1,"rules":[
         {"source":"PlantEasily.Difficulty.UseStamina","target":"Planting.UseStamina","type":"Boolean"},
         {"source":"PlantEasily.Grid.Rows","target":"Grid.Rows","type":"Int32"},
         {"source":"PlantEverything.Grid.Rows","target":"Grid.Rows","type":"Int32"},
         {"source":"PlantEverything.General.LockConfiguration","target":"Authority.LockConfiguration","type":"Boolean"},
         {"source":"PlantEasily.General.ToggleKey","target":"General.ToggleKey","type":"KeyboardShortcut"}]}
        """;

    static KeyValuePair<string, string> Set(string key, string value) => new(key, value);

    [Fact]
    public void ImportRefusesClientsSkipsSupersededAndBlocksOnBadChoices()
    {
        var converter = ReferenceImport.Converter(Mapping);
        // Target schema 2, with both source mod names joined by "+".
        Assert.Equal((2, "PlantEasily+PlantEverything"), (converter.Mapping.TargetSchema, converter.Mapping.SourceMod));
        var target = new Target();
        var settings = new[]
        {
            Set("PlantEasily.Difficulty.UseStamina", "false"), Set("PlantEasily.Grid.Rows", "3"), Set("PlantEverything.Grid.Rows", "5"),
            Set("PlantEverything.General.LockConfiguration", "true"), Set("PlantEasily.General.ToggleKey", "F7"), Set("PlantEasily.Old.Key", "1"),
        };

        var refused = ReferenceImport.Run(SessionRole.Client, converter, settings, target, "", "");
        Assert.Equal((ImportStatus.Refused, 0), (refused.Status, refused.Written));
        Assert.Equal(ImportStatus.NothingFound, ReferenceImport.Run(SessionRole.Host, converter, [], target, "", "").Status);

        // "Grid.Rows" without "=source" does not resolve the conflict, and neither does an empty
        // choice.
        var blocked = ReferenceImport.Run(SessionRole.Offline, converter, settings, target, "Grid.Rows", "");
        Assert.Equal(ImportStatus.Blocked, blocked.Status);
        // The lock setting is reported as superseded and the shortcut as kept unbound. Neither
        // appears in the final write.
        Assert.Contains(blocked.Report, l => l.StartsWith("superseded PlantEverything.General.LockConfiguration -> Authority.LockConfiguration"));
        Assert.Contains(blocked.Report, l => l.StartsWith("kept unbound PlantEasily.General.ToggleKey"));
        Assert.Contains("conflict Grid.Rows: PlantEasily.Grid.Rows=3 | PlantEverything.Grid.Rows=5 (choose with Import.ConflictChoices: Grid.Rows=<source>)", blocked.Report);
        Assert.Contains("unknown PlantEasily.Old.Key: skipped (newer reference version?)", blocked.Report);
        Assert.Equal(ImportStatus.Blocked, ReferenceImport.Run(SessionRole.Offline, converter, settings, target, "", "").Status);
        Assert.Equal(0, target.Backups);
        Assert.Null(target.Written);

        // Choosing PlantEverything's 5 unblocks the run. One backup comes before writing the two
        // values, stamina and rows.
        var done = ReferenceImport.Run(SessionRole.Host, converter, settings, target, "Grid.Rows=PlantEverything.Grid.Rows", "");
        Assert.Equal((ImportStatus.Imported, 2, 1), (done.Status, done.Written, target.Backups));
        Assert.Equal(new Dictionary<string, object> { ["Planting.UseStamina"] = false, ["Grid.Rows"] = 5 }, target.Written.ToDictionary());
    }

    [Fact]
    public void PairsAreStrictTargetValueLists()
    {
        // Pairs are trimmed around keys and values, inner spaces are kept, and empty segments are
        // skipped.
        Assert.Equal(new Dictionary<string, string> { ["a"] = "1", ["b"] = "x y" }, ReferenceImport.ParsePairs(" a = 1 ;; b=x y;"));
        Assert.Empty(ReferenceImport.ParsePairs(null));
        // A missing "=", an empty key or value, or a repeated key rejects the whole list as null.
        foreach (var bad in new[] { "a", "=1", "a=", "a=1;a=2" }) Assert.Null(ReferenceImport.ParsePairs(bad));
    }
}
