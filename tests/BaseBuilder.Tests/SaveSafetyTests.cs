/*
 * Tests SaveSafety on its own, with two temporary folders serving as recovery root and save
 * folder. Begin opens a record for a world. While that record is open, CheckLoad throws and a
 * second Begin throws. Finish closes the record cleanly. Resolve looks at the save folder to
 * decide the outcome. It completes the building file from the snapshot, drops the record when the
 * game never wrote, or stays blocked when the game's files changed without being marked complete.
 */
using System.IO;
using Xunit;

namespace BaseBuilder.Tests;

public class SaveSafetyTests
{
    /// <summary>
    /// Opens a record on a fresh pair of folders with the standard base, passing no previous file
    /// text by default.
    /// </summary>
    static (string Root, string Save, World World) Start(string? previous = null)
    {
        var (root, save) = (CodecTests.Folder(), CodecTests.Folder());
        var w = RulesApplyTests.Base().World;
        SaveSafety.Begin(root, save, w, previous, null);
        return (root, save, w);
    }

    [Fact]
    public void AnOpenRecordBlocksLoadingAndANewSaveUntilFinished()
    {
        var (root, save, w) = Start();
        Assert.Throws<InvalidDataException>(() => SaveSafety.CheckLoad(root, save));
        Assert.Throws<InvalidDataException>(() => SaveSafety.Begin(root, save, w, null, null));
        SaveSafety.Finish(root, save);
        SaveSafety.CheckLoad(root, save);
        Assert.Null(SaveSafety.Resolve(root, save));
    }

    [Fact]
    public void ACompletedGameSaveGetsItsBuildingFileFromTheSnapshot()
    {
        var (root, save, w) = Start();
        SaveSafety.MarkNativeComplete(root, save);
        Assert.StartsWith("its building data was completed", SaveSafety.Resolve(root, save));
        Assert.Equal(Codec.Encode(w), Codec.Encode(Codec.Load(save)));
        // Each resolved record is moved into the "resolved" folder, and one file there shows that
        // this happened exactly once.
        Assert.Single(Directory.GetFiles(Path.Combine(root, "resolved")));
        SaveSafety.CheckLoad(root, save);
    }

    [Fact]
    public void AGameSaveThatNeverStartedChangesNothing()
    {
        var (root, save, _) = Start();
        Assert.Equal("the game did not write that save, so nothing changed", SaveSafety.Resolve(root, save));
        Assert.False(File.Exists(Path.Combine(save, "BaseBuilder.json")));
    }

    [Fact]
    public void AGameSaveInterruptedPartWayStaysBlocked()
    {
        var (root, save, _) = Start();
        var native = Path.Combine(save, "Game.json");
        File.WriteAllText(native, "{}");
        // The game file is dated a minute ahead, so it is newer than the record. Since it was
        // never marked complete, the record reads as a save cut short.
        File.SetLastWriteTimeUtc(native, DateTime.UtcNow.AddMinutes(1));
        Assert.Contains("interrupted part-way", Assert.Throws<InvalidDataException>(() => SaveSafety.Resolve(root, save)).Message);
        Assert.Throws<InvalidDataException>(() => SaveSafety.CheckLoad(root, save));
    }
}
