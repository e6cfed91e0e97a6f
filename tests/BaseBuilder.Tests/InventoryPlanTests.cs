/*
 * Checks how building changes become kit counts: the net kits between two worlds, and a single
 * change's lines and their reversal.
 */
using Xunit;

namespace BaseBuilder.Tests;

public class InventoryPlanTests
{
    [Fact]
    public void BetweenNetsSwapsAndCountsBaysAsTimber()
    {
        var (w, a, _, door) = RulesApplyTests.Base();
        var after = w.Copy();
        after.Pieces[1] = RulesApplyTests.P(a, PieceKind.Doorway);
        after.Pieces[0].Style = BuildStyle.Brick;
        var bay = RulesApplyTests.P(a, PieceKind.DeliverySpot);
        bay.Style = BuildStyle.Metal;
        after.Pieces.AddRange([bay, RulesApplyTests.P(a, PieceKind.GardenPatch)]);
        // Restyling the floor from timber to brick returns a timber floor and takes a brick one;
        // replacing piece 1 with a doorway and adding the garden patch add no line, and the metal
        // delivery bay is charged as a timber one.
        Assert.Equal([new KitDelta(PieceKind.Floor, BuildStyle.Timber, 1), new KitDelta(PieceKind.Floor, BuildStyle.Brick, -1),
            new KitDelta(PieceKind.DeliverySpot, BuildStyle.Timber, -1)], InventoryPlan.Between(w, after));
    }

    [Fact]
    public void LinesFallBackToTheSingleDeltaAndReverseNegatesBoth()
    {
        var change = new KitChange { Kind = PieceKind.Wall, Delta = 2 };
        // With no Lines, the change's own Kind and Delta come back as one timber line.
        Assert.Equal([new KitDelta(PieceKind.Wall, BuildStyle.Timber, 2)], InventoryPlan.Lines(change));
        change.Lines.Add(new KitDelta(PieceKind.Roof, BuildStyle.Metal, -1));
        var back = InventoryPlan.Reverse(change);
        // Reverse negates both the Delta (2 to -2) and each line (-1 to 1).
        Assert.Equal((-2, 1), (back.Delta, back.Lines.Single().Delta));
    }
}
