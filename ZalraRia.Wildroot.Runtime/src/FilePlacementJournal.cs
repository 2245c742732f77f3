/*
 * Stores each placement journal record as indented JSON in a file named by the lowercase hex
 * SHA-256 of the record's Key, so saving the same request again overwrites one file. Save stages
 * the text in a .tmp file and moves it over the target. LoadActive reads every record, moves those
 * that fail to parse or validate into retired/, and returns the unfinished ones. When any record
 * is completed, it first copies every json file into backup/ and then moves the completed ones
 * into archive/.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace ZalraRia.Wildroot.Runtime;

/// <summary>
/// One JSON record per placement request in the placements folder. On load,
/// unreadable records move to retired/; finished ones move to archive/ after
/// the folder is copied to backup/.
/// </summary>
internal sealed class FilePlacementJournal : IPlacementJournal
{
    private readonly string directory;
    internal string ArchiveDirectory { get; }
    internal string RetiredDirectory { get; }
    private string BackupDirectory => Path.Combine(directory, "backup");

    internal FilePlacementJournal(string directory)
    { this.directory = directory; ArchiveDirectory = Path.Combine(directory, "archive"); RetiredDirectory = Path.Combine(directory, "retired"); }

    private string PathOf(PlacementJournalRecord record)
        => Path.Combine(directory, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(record.Key))).ToLowerInvariant() + ".json");

    public void Save(PlacementJournalRecord record)
    {
        Directory.CreateDirectory(directory);
        // The .json file is replaced only once the whole text has been written to the staged file.
        string path = PathOf(record), staged = path + ".tmp";
        File.WriteAllText(staged, JsonConvert.SerializeObject(record, Formatting.Indented));
        File.Move(staged, path, true);
    }

    internal List<PlacementJournalRecord> LoadActive(out List<string> faulted, out List<string> retired, out string backup)
    {
        faulted = new List<string>(); retired = new List<string>(); backup = null;
        var active = new List<PlacementJournalRecord>();
        if (!Directory.Exists(directory)) return active;
        var finished = new List<string>();
        foreach (string path in Directory.GetFiles(directory, "*.json"))
        {
            PlacementJournalRecord record;
            // IOException is excluded from the catch, so a read failure propagates to the caller
            // instead of retiring the file.
            try { record = JsonConvert.DeserializeObject<PlacementJournalRecord>(File.ReadAllText(path)) ?? throw new InvalidDataException("Empty placement record."); record.Validate(); }
            catch (Exception error) when (error is not IOException) { Move(path, RetiredDirectory); faulted.Add(path); continue; }
            if (record.Completed) finished.Add(path); else active.Add(record);
        }
        if (finished.Count == 0) return active;
        Directory.CreateDirectory(BackupDirectory);
        // The backup copies every record still in the folder, active ones included, overwriting
        // earlier backups of the same name.
        foreach (string path in Directory.GetFiles(directory, "*.json")) File.Copy(path, Path.Combine(BackupDirectory, Path.GetFileName(path)), true);
        backup = BackupDirectory;
        foreach (string path in finished) { Move(path, ArchiveDirectory); retired.Add(path); }
        return active;
    }

    /// <summary>
    /// Returns false when the record's file is not there or the move fails with an IO or access
    /// error.
    /// </summary>
    internal bool Retire(PlacementJournalRecord record)
    {
        try
        {
            string path = PathOf(record);
            if (!File.Exists(path)) return false;
            Move(path, RetiredDirectory);
            return true;
        }
        catch (Exception error) when (error is IOException || error is UnauthorizedAccessException) { return false; }
    }

    private static void Move(string path, string folder)
    { Directory.CreateDirectory(folder); File.Move(path, Path.Combine(folder, Path.GetFileName(path)), true); }
}
