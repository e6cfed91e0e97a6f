/*
 * Tests Codec, which saves and loads the world in a folder, and packs it into a text string and
 * back. Save and Load keep an identity file and a backup; Load and Unpack refuse files over
 * MaxBytes, damaged data and some old schemas. Each test uses a fresh temporary folder from
 * Folder.
 */
using System.IO;
using Xunit;

namespace BaseBuilder.Tests;

public class CodecTests
{
    internal static string Folder()
    {
        // A new GUID in the name gives each call its own empty folder, which is not deleted
        // afterwards.
        var dir = Path.Combine(Path.GetTempPath(), "bbtest-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    [Fact]
    public void SaveKeepsTheIdentityAndRollsTheBackupOnlyOnChange()
    {
        var dir = Folder();
        var (first, _, _, door) = RulesApplyTests.Base();
        var second = first.Copy();
        second.Pieces.Remove(second.Pieces.Single(p => p.Id == door.Id));
        Codec.Save(dir, first);
        Assert.True(File.Exists(Path.Combine(dir, "BaseBuilder.identity")));
        // The first save writes the identity file but no backup.
        Assert.False(File.Exists(Path.Combine(dir, "BaseBuilder.json.bak")));
        Codec.Save(dir, second);
        Codec.Save(dir, second);
        // The second save rolls the first world into the backup; the third, being the same, leaves
        // the backup holding the first.
        Assert.Equal(Codec.Encode(first), File.ReadAllText(Path.Combine(dir, "BaseBuilder.json.bak")));
        Assert.Equal(Codec.Encode(second), Codec.Encode(Codec.Load(dir)));
        File.Delete(Path.Combine(dir, "BaseBuilder.json"));
        // With the identity file still there, a missing main file throws rather than giving an
        // empty world.
        Assert.Throws<InvalidDataException>(() => Codec.Load(dir));
        // A folder with no files at all loads as an empty world.
        Assert.Empty(Codec.Load(Folder()).Pieces);
    }

    [Fact]
    public void LoadRefusesAnOversizedOrDamagedFile()
    {
        var dir = Folder();
        // One byte over MaxBytes is refused by size before any parsing.
        File.WriteAllText(Path.Combine(dir, "BaseBuilder.json"), new string(' ', Codec.MaxBytes + 1));
        Assert.Contains("size limit", Assert.Throws<InvalidDataException>(() => Codec.Load(dir)).Message);
        File.WriteAllText(Path.Combine(dir, "BaseBuilder.json"), "{");
        Assert.Contains("damaged", Assert.Throws<InvalidDataException>(() => Codec.Load(dir)).Message);
    }

    [Fact]
    public void LoadClearsFloorTurnsLeftBySchemaOne()
    {
        var dir = Folder();
        var (w, _, floor, _) = RulesApplyTests.Base();
        w.Schema = 1;
        w.Pieces[0].Rotation = 1;
        File.WriteAllText(Path.Combine(dir, "BaseBuilder.json"), Codec.Encode(w));
        var loaded = Codec.Load(dir);
        // A schema 1 world loads as schema 10 with the floor's turn of 1 reset to 0.
        Assert.Equal((10, 0), (loaded.Schema, loaded.Pieces[0].Rotation));
    }

    [Fact]
    public void PackRoundTripsAndUnpackStopsAtTheLimit()
    {
        var (w, _, _, _) = RulesApplyTests.Base();
        Assert.Equal(Codec.Encode(w), Codec.Encode(Codec.Unpack(Codec.Pack(w))));
        // MaxBytes + 1 zero bytes compress to a small stream, and unpacking must stop at the limit
        // instead of expanding it all.
        var bomb = new MemoryStream();
        using (var gzip = new System.IO.Compression.GZipStream(bomb, System.IO.Compression.CompressionLevel.Optimal, true))
            gzip.Write(new byte[Codec.MaxBytes + 1]);
        Assert.Throws<InvalidDataException>(() => Codec.Unpack(Convert.ToBase64String(bomb.ToArray())));
        // A packed world of schema 3 is refused when unpacked.
        w.Schema = 3;
        Assert.Throws<InvalidDataException>(() => Codec.Unpack(Codec.Pack(w)));
    }
}
