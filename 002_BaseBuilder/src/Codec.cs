using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BaseBuilder;

/// <summary>Canonical save encoding, integrity checks, atomic writes, backup rotation.</summary>
public static class Codec {
    public const int Protocol = World.Protocol;
    public const int MaxBytes = 1024 * 1024;
    /// <summary>Larger cap for values we produced ourselves (stashed snapshots).</summary>
    public const int MaxRecoveryBytes = 8 * 1024 * 1024;
    /// <summary>
    /// MaxDepth 16 bounds nesting in untrusted snapshots; exact-case names keep the encoding
    /// canonical for Hash and change detection.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = false, WriteIndented = false, MaxDepth = 16 };
    /// <summary>The exact bytes written for a base — also the basis of the cap check (same as
    /// <see cref="Save"/>): file format and limits share this one path.</summary>
    public static string Encode<T>(T value) {
        return JsonSerializer.Serialize(value, Json);
    }

    /// <summary>True if the world fits under <see cref="MaxBytes"/> as a stored/loaded file.</summary>
    public static bool Fits(World world) => Encoding.UTF8.GetByteCount(Encode(world)) <= MaxBytes;
    /// <summary>Parse external JSON defensively. This is called for local and downloaded snapshots before any save state is touched.</summary>
    public static T Decode<T>(string text, int limit = MaxBytes) {
        // Counts UTF-16 characters; multi-byte UTF-8 text can therefore be larger on disk than
        // this check allows.
        if (text.Length > limit) throw new InvalidDataException("Building data exceeds size limit.");
        return JsonSerializer.Deserialize<T>(text, Json) ?? throw new InvalidDataException("Empty building data.");
    }
    /// <summary>Compress a snapshot after checking the 1 MiB cap.</summary>
    public static string Pack(World world) {
        byte[] json = Encoding.UTF8.GetBytes(Encode(world));
        if (json.Length > MaxBytes) throw new InvalidDataException("Building data exceeds size limit.");
        using var output = new MemoryStream();
        // The gzip stream must be disposed before ToArray so its footer gets flushed into output.
        using (var gzip = new GZipStream(output, CompressionLevel.Fastest, leaveOpen: true)) gzip.Write(json, 0, json.Length);
        return Convert.ToBase64String(output.ToArray());
    }
    /// <summary>Unpack and revalidate a bearer-link snapshot without letting a compression bomb allocate unbounded memory.</summary>
    public static World Unpack(string packed) {
        // The packed string is bounded before Base64 decoding allocates anything.
        if (packed.Length > MaxBytes) throw new InvalidDataException("Snapshot exceeds size limit.");
        byte[] gz = Convert.FromBase64String(packed);
        using var input = new MemoryStream(gz);
        using var gzip = new GZipStream(input, CompressionMode.Decompress);
        using var output = new MemoryStream();
        byte[] chunk = new byte[4096];
        int read;
        while ((read = gzip.Read(chunk, 0, chunk.Length)) > 0) {
            // Checked before each write, so at most MaxBytes of expanded data is ever held,
            // whatever the compressed size.
            if (output.Length + read > MaxBytes) throw new InvalidDataException("Expanded snapshot exceeds size limit.");
            output.Write(chunk, 0, read);
        }
        // Decode measures characters, not bytes, but the expanded bytes were already capped above.
        World world = Decode<World>(Encoding.UTF8.GetString(output.ToArray()));
        if (!Rules.Validate(world, out string err)) throw new InvalidDataException(err);
        return world;
    }
    public static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    /// <summary>Persist atomically. Previous contents become BaseBuilder.json.bak (rolled only when changed).</summary>
    public static void Save(string directory, World world, string? preservedPrevious = null, string? preservedBackup = null) {
        if (!Rules.Validate(world, out string verr)) throw new InvalidDataException(verr);
        if (!Directory.Exists(directory)) throw new DirectoryNotFoundException("Game save folder is unavailable.");
        string path = Path.Combine(directory, "BaseBuilder.json");
        string json = Encode(world);
        if (Encoding.UTF8.GetByteCount(json) > MaxBytes) throw new InvalidDataException("Building data exceeds size limit.");
        // Read before any write, so this is the content that came before this save.
        string? previous = File.Exists(path) ? File.ReadAllText(path) : null;
        // A failed game save may have overwritten BaseBuilder.json before we see the error. Use the
        // pre-failure content (cannot be worse than what the count-only game backup references).
        string? before = preservedPrevious ?? previous;
        string backupPath = path + ".bak";
        // The identity stamp is written before the data so Load can tell that a base existed even
        // if the base file is lost later.
        AtomicWrite(Path.Combine(directory, "BaseBuilder.identity"), "BaseBuilder save v1");
        // The backup rolls only when the content actually changes, so saving the same world twice
        // keeps the older backup.
        if (before is not null && before != json) AtomicWrite(backupPath, before);
        else if (preservedBackup is not null && !File.Exists(backupPath)) AtomicWrite(backupPath, preservedBackup);
        // Skipping an identical write leaves the file and its timestamp untouched.
        if (previous != json) AtomicWrite(path, json);
    }
    /// <summary>Durably write a UTF-8 file: temp file + write-through → File.Replace (fallback Move). Holds the old data at all times.</summary>
    public static void AtomicWrite(string path, string data) {
        string tmp = path + ".tmp";
        for (int attempt = 0; ; attempt++) {
            try {
                using (var stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) {
                    byte[] bytes = new UTF8Encoding(false).GetBytes(data);
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(flushToDisk: true);
                }
                // Replace keeps the old file in place until the swap; Move is used only when there
                // is no file to replace.
                if (File.Exists(path)) File.Replace(tmp, path, null, ignoreMetadataErrors: true);
                else File.Move(tmp, path);
                break;
            } catch (Exception ex) when ((ex is IOException || ex is UnauthorizedAccessException) && attempt < 4) {
                // Backoff is 50, 100, 200, 400 ms over attempts 0 to 3; the fifth failure (attempt
                // 4) is not caught and propagates.
                System.Threading.Thread.Sleep(50 << attempt); // OneDrive / scanner races are transient
            } finally {
                // Runs after success too: after Replace or Move the temp file is gone, so this
                // only clears a partial temp left by a failed attempt.
                if (File.Exists(tmp)) { try { File.Delete(tmp); } catch (IOException) { } }
            }
        }
    }
    public static World Load(string directory) {
        string path = Path.Combine(directory, "BaseBuilder.json");
        if (!File.Exists(path)) {
            // A vanished base file next to a save that once had one is not a base "without a base", it is
            // lost data — .bak, the identity stamp or prop containers are direct proof a base existed here.
            // Starting blank would let the next save overwrite and rotate that away.
            if (File.Exists(path + ".bak") || File.Exists(Path.Combine(directory, "BaseBuilder.identity")) ||
                (Directory.Exists(Path.Combine(directory, "Properties")) && Directory.EnumerateFileSystemEntries(Path.Combine(directory, "Properties"), "bb_*").Any()))
                throw new InvalidDataException("Building file is missing from an existing base save. Restore the matching full save backup; saving is blocked.");
            return new World();
        }
        // Checks the byte length on disk before reading, so an oversized file is never loaded into
        // memory.
        if (new FileInfo(path).Length > MaxBytes) throw new InvalidDataException("Building save exceeds size limit.");
        World world;
        try { world = Decode<World>(File.ReadAllText(path)); } catch (Exception ex) when (ex is JsonException or NotSupportedException or ArgumentException) {
            // We throw (base stays locked) on a corrupt file — and the next save would rotate the good
            // .bak over it; only the full-save backup can restore. Say exactly which files matter.
            throw new InvalidDataException("BaseBuilder.json in this save is damaged (" + ex.Message + ")." + (File.Exists(path + ".bak") ? " BaseBuilder.json.bak holds the building data from the save before it; restore it together with a full game backup from that time." : " Restore a full game backup."), ex);
        }
        // Dirt left by pre-v10 builders: every floor was stored with Rotation=0 even if the ghost
        // preview was turned, so the floor rendered in the still-stored row orientation. The placement
        // code no longer writes that. Normalize here too (snapshots arrive via Validate directly).
        if (world.Pieces is not null && ((world.Schema == 1 && world.Pieces.All(p => p.Kind <= PieceKind.Stairs)) || (world.Schema == 2 && world.Pieces.All(p => p.Kind <= PieceKind.Foundation)))) {
            // Only legacy worlds whose every piece kind existed in schema 1 or 2 get this reset;
            // mixed data falls through to validation unchanged.
            foreach (var p in world.Pieces.Where(p => p.Kind == PieceKind.Floor)) p.Rotation = 0;
            // Set to 10 directly so the range upgrade below does not apply twice.
            world.Schema = 10;
        }
        // Schemas 3 to 9 are upgraded to the current schema and re-validated under the current rules.
        if (world.Schema is >= 3 and < 10) world.Schema = 10;
        // Upgraded schemas are checked again under the current rules, the same as fresh snapshots.
        if (!Rules.Validate(world, out string err)) throw new InvalidDataException(err);
        return world;
    }
}
