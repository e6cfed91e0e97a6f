/*
 * Guards a save folder's building file while the game saves. Begin writes a pending recovery
 * record holding the world snapshot and the previous file text. MarkNativeComplete flags that
 * record once the game has written its own data, and Finish deletes it. While a record exists
 * CheckLoad refuses; Resolve inspects the folder to complete or drop an interrupted save
 * automatically and otherwise throws. Abandon, or a successful Resolve, moves the record into an
 * archive folder.
 */
namespace BaseBuilder;

using System;
using System.IO;
using System.Globalization;
using System.Linq;

public static class SaveSafety
{
    /// <summary>
    /// Previous and Backup are handed to Codec.Save on recovery. Started falls back to the record
    /// file's write time when it is absent.
    /// </summary>
    private sealed class Intent { public string SavePath { get; set; } = ""; public World Snapshot { get; set; } = new(); public string? Previous { get; set; } public string? Backup { get; set; } public DateTime? Started { get; set; } public bool NativeComplete { get; set; } }
    /// <summary>
    /// The folder path is made absolute, stripped of a trailing separator and upper-cased before
    /// hashing, so "C:\Saves\A\" and "c:\saves\a" share one record.
    /// </summary>
    public static string IntentPath(string recoveryRoot, string savePath) =>
        Path.Combine(recoveryRoot, Codec.Hash(Path.GetFullPath(savePath).TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant())
            + ".pending.json");
    public static void CheckLoad(string recoveryRoot, string savePath)
    {
        var p = IntentPath(recoveryRoot, savePath);
        if (File.Exists(p)) throw new InvalidDataException(
            "An interrupted Build-A-Base save was detected. Restore a matching full game backup before saving. Recovery snapshot: " + p);
    }
    public static void Begin(string recoveryRoot, string savePath, World snapshot, string? previous, string? backup)
    {
        // The check comes first, so a second Begin fails while an earlier record is pending
        // instead of overwriting it.
        CheckLoad(recoveryRoot, savePath); Directory.CreateDirectory(recoveryRoot);
        Codec.AtomicWrite(IntentPath(recoveryRoot, savePath), Codec.Encode(new Intent { SavePath = Path.GetFullPath(savePath),
            Snapshot = snapshot, Previous = previous, Backup = backup, Started = DateTime.UtcNow }));
    }
    public static void MarkNativeComplete(string recoveryRoot, string savePath)
    {
        var p = IntentPath(recoveryRoot, savePath);
        var intent = Codec.Decode<Intent>(File.ReadAllText(p), 8388608) ?? throw new InvalidDataException("The save recovery record could not be read.");
        // Keeps Started present for Resolve, using the record's own last write time when it was
        // missing.
        intent.Started ??= File.GetLastWriteTimeUtc(p);
        intent.NativeComplete = true; Codec.AtomicWrite(p, Codec.Encode(intent));
    }
    public static void Finish(string recoveryRoot, string savePath) => File.Delete(IntentPath(recoveryRoot, savePath));
    /// <summary>Archive a stale recovery snapshot when the user intentionally rolls back
    /// to an older independent backup. Only that exact build save folder is affected.</summary>
    public static void Abandon(string recoveryRoot, string savePath) => Archive(recoveryRoot, IntentPath(recoveryRoot, savePath), "abandoned");

    /// <summary>Resolves the automatic cases: the game finished its own write but the building
    /// file is still the previous one (complete it from the snapshot), or the game never wrote
    /// that save. A building file already equal to the snapshot wins.</summary>
    public static string? Resolve(string recoveryRoot, string savePath)
    {
        var p = IntentPath(recoveryRoot, savePath);
        if (!File.Exists(p)) return null;
        Intent? intent;
        try { intent = Codec.Decode<Intent>(File.ReadAllText(p), 8388608); }
        catch (Exception e) { throw new InvalidDataException("An interrupted Build-A-Base save record could not be read. Restore a matching full game backup before saving. Recovery snapshot: " + p, e); }
        // A null snapshot, or a record made for another folder, is never resolved automatically.
        if (intent?.Snapshot == null || !Same(intent.SavePath, savePath))
            throw new InvalidDataException("An interrupted Build-A-Base save record belongs to a different save folder. Recovery snapshot: " + p);

        var file = Path.Combine(savePath, "BaseBuilder.json");
        var current = File.Exists(file) ? File.ReadAllText(file) : null;
        var snapshot = Codec.Encode(intent.Snapshot);
        string result;
        // The checks run in order. A building file already equal to the snapshot wins. Next, a
        // file still equal to the stored previous text is rewritten from the snapshot; both are
        // null when no file existed. Next, an unflagged record with no game file newer than
        // Started is dropped. Anything else throws and leaves the record in place.
        if (intent.NativeComplete && current != null && SameWorld(current, snapshot))
        {
            result = "its building data had already been written";
        }
        else if (intent.NativeComplete && current == intent.Previous)
        {
            Codec.Save(savePath, intent.Snapshot, intent.Previous, intent.Backup);
            result = "its building data was completed from the recovery snapshot (the previous file is kept as BaseBuilder.json.bak)";
        }
        else if (!intent.NativeComplete && !NativeWrittenAfter(savePath, intent.Started ?? File.GetLastWriteTimeUtc(p)))
        {
            result = "the game did not write that save, so nothing changed";
        }
        else throw new InvalidDataException(
            (!intent.NativeComplete ? "The game was interrupted part-way through saving, so this save may be incomplete. Restore a matching full game backup before saving. Recovery snapshot: "
                : "An interrupted Build-A-Base save does not match the building file on disk. Restore a matching full game backup before saving. Recovery snapshot: ") + p);
        Archive(recoveryRoot, p, "resolved");
        return result;
    }
    private static bool Same(string a, string b) =>
        string.Equals(Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
    private static bool SameWorld(string json, string snapshot)
    {
        if (json == snapshot) return true;
        // Decoding and re-encoding lets formatting differences pass; JSON that is unreadable or
        // decodes to null counts as different.
        try { var current = Codec.Decode<World>(json, 1048576); return current != null && Codec.Encode(current) == snapshot; }
        catch { return false; }
    }
    /// <summary>
    /// Searches every subfolder and ignores files named BaseBuilder.*. A missing folder counts as
    /// not written.
    /// </summary>
    private static bool NativeWrittenAfter(string savePath, DateTime started) =>
        Directory.Exists(savePath) && Directory.EnumerateFiles(savePath, "*", SearchOption.AllDirectories)
            .Where(f => !Path.GetFileName(f).StartsWith("BaseBuilder.", StringComparison.OrdinalIgnoreCase))
            .Any(f => File.GetLastWriteTimeUtc(f) > started);
    private static void Archive(string recoveryRoot, string intentPath, string folder)
    {
        // A missing record is a no-op. The timestamp and GUID keep repeated archives of the same
        // save from colliding.
        if (!File.Exists(intentPath)) return;
        var archive = Path.Combine(recoveryRoot, folder);
        Directory.CreateDirectory(archive);
        File.Move(intentPath, Path.Combine(archive, Path.GetFileNameWithoutExtension(intentPath) + "-"
            + DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + "-"
            + Guid.NewGuid().ToString("N") + ".json"));
    }
}
