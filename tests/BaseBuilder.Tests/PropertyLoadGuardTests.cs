/*
 * Tests PropertyLoadGuard. It is given each save file's path, text and time, and lets only the
 * newest copy of a base load. It also tracks which duplicated bases have not loaded yet and which
 * were ambiguous.
 */
using Xunit;

namespace BaseBuilder.Tests;

public class PropertyLoadGuardTests
{
    const string Code = RulesApplyTests.Code;
    static string Text(string name) => $"{{\"PropertyCode\": \"{Code}\", \"Name\": \"{name}\"}}";

    [Fact]
    public void OnlyTheNewestCopyOfABaseLoads()
    {
        var now = DateTime.UtcNow;
        // Two files share Code, an hour apart. The third file has its own code, so only one base
        // is duplicated.
        var guard = new PropertyLoadGuard([("a/old.json", Text("old"), now.AddHours(-1)), ("b/new.json", Text("new"), now), ("c/other.json", "{\"PropertyCode\": \"bb_x\"}", now)]);
        Assert.Equal(1, guard.DuplicatedBases);
        Assert.False(guard.ShouldLoad(Code, Text("old"), out var note));
        Assert.Contains("older save file", note);
        // Property codes match regardless of letter case.
        Assert.True(guard.ShouldLoad(Code.ToUpperInvariant(), Text("new"), out _));
        // The duplicated base stays unresolved until Loaded is called for it. A code with no save
        // files loads freely.
        Assert.Equal([Code], guard.Unresolved);
        guard.Loaded(Code);
        Assert.Empty(guard.Unresolved);
        Assert.True(guard.ShouldLoad("motel", "", out _));
    }

    [Fact]
    public void ASecondLoadOfOneBaseIsSkippedAndAmbiguousWhenCopiesWereUnseen()
    {
        // With complete false, the guard cannot know about other copies, so a second load is
        // skipped and the code is reported as ambiguous.
        var guard = new PropertyLoadGuard([], complete: false);
        Assert.True(guard.ShouldLoad(Code, Text("one"), out _));
        Assert.False(guard.ShouldLoad(Code, Text("two"), out var note));
        Assert.StartsWith("Skipped a second save file", note);
        Assert.Equal([Code], guard.Ambiguous);
    }
}
