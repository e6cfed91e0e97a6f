/*
 * Tests WorldDiff.DoorsOnly, which reports whether two worlds differ only in door states and can
 * list the doors that changed.
 */
using Xunit;

namespace BaseBuilder.Tests;

public class WorldDiffTests
{
    [Fact]
    public void DoorsOnlyListsTheDoorsThatChanged()
    {
        var (w, _, _, door) = RulesApplyTests.Base();
        var after = w.Copy();
        after.Pieces[1].DoorOpen = true;
        // An added HomeOpen entry is accepted by default but fails the check once allowCoverings
        // is false. The door list stays limited to the doorway.
        after.HomeOpen[Guid.NewGuid().ToString()] = true;
        var doors = new List<string>();
        Assert.True(WorldDiff.DoorsOnly(w, after, doors));
        Assert.Equal([door.Id], doors);
        Assert.False(WorldDiff.DoorsOnly(w, after, allowCoverings: false));
    }

    [Fact]
    public void AnyOtherChangeIsMoreThanDoors()
    {
        var (w, _, _, _) = RulesApplyTests.Base();
        var opened = w.Copy();
        // Index 0 is the floor, so setting DoorOpen on a piece that is not a door counts as a real
        // change.
        opened.Pieces[0].DoorOpen = true;
        var painted = w.Copy();
        painted.Pieces[1].TrimColor = "000000";
        var renamed = w.Copy();
        renamed.Anchors[0].BaseName = "Other";
        Assert.All(new[] { opened, painted, renamed }, changed => Assert.False(WorldDiff.DoorsOnly(w, changed)));
    }
}
