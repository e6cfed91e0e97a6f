/*
 * Tests EditHistory, which keeps undo entries per key, here "7", from a world before and after an
 * edit. Peek returns the newest entry or null, and Pop drops it. Fingerprint summarises chosen
 * pieces of a world.
 */
using Xunit;

namespace BaseBuilder.Tests;

public class EditHistoryTests
{
    [Fact]
    public void RecordsOnlyRealEditsAndKeepsTheNewest32()
    {
        var (w, a, _, _) = RulesApplyTests.Base();
        var history = new EditHistory();
        // An unchanged copy is not a real edit, so nothing is recorded.
        history.Record("7", w, w.Copy());
        Assert.Null(history.Peek("7"));
        var last = w;
        // Thirty-three edits, one more than the history keeps, each adding a floor at x = i + 1 on
        // top of the last.
        for (var i = 0; i < 33; i++)
        {
            var next = last.Copy();
            next.Pieces.Add(RulesApplyTests.P(a, PieceKind.Floor, x: i + 1));
            history.Record("7", last, next);
            last = next;
        }
        // The newest entry undoes the last edit by removing only the floor it added.
        Assert.Equal(last.Pieces[^1].Id, history.Peek("7")!.RemoveTargets.Single());
        var popped = 0;
        // Pops until Peek gives null; 32 remain of 33, so the oldest was dropped.
        for (; history.Peek("7") != null; popped++) history.Pop("7");
        Assert.Equal(32, popped);
    }

    [Fact]
    public void AnEditOfMoreThan64ExistingPiecesGetsNoUndo()
    {
        var (w, a, _, _) = RulesApplyTests.Base();
        // With the base's own pieces, this passes 64 existing pieces, and restyling them all is
        // too big to undo.
        for (var i = 0; i < 64; i++) w.Pieces.Add(RulesApplyTests.P(a, PieceKind.Floor, x: i + 1));
        var after = w.Copy();
        after.Pieces.ForEach(p => p.Style = BuildStyle.Brick);
        var history = new EditHistory();
        history.Record("7", w, after);
        Assert.Null(history.Peek("7"));
    }

    [Fact]
    public void PeekHandsOutACopyAndFingerprintIgnoresOrder()
    {
        var (w, _, floor, door) = RulesApplyTests.Base();
        var after = w.Copy();
        after.Pieces.RemoveAt(1);
        var history = new EditHistory();
        history.Record("7", w, after);
        // Clearing the peeked entry leaves the stored one whole, as the next Peek shows.
        history.Peek("7")!.Pieces.Clear();
        Assert.Equal(door.Id, history.Peek("7")!.Pieces.Single().Id);
        // The same ids in either order give one fingerprint; a world whose pieces changed gives
        // another.
        Assert.Equal(EditHistory.Fingerprint(w, [floor.Id, door.Id]), EditHistory.Fingerprint(w, [door.Id, floor.Id]));
        Assert.NotEqual(EditHistory.Fingerprint(w, [door.Id]), EditHistory.Fingerprint(after, [door.Id]));
    }
}
