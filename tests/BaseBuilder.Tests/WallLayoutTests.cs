/*
 * Tests WallLayout.Analyze, which picks a side for each wall from the roofs over the two squares
 * it divides.
 */
using Xunit;
using static BaseBuilder.Tests.RulesApplyTests;

namespace BaseBuilder.Tests;

public class WallLayoutTests
{
    // Two floor squares in a row with a wall between them, each square roofed or not.
    static WallSide Side(bool backRoof, bool frontRoof)
    {
        var (w, a, _, _) = Base();
        // Drops the doorway, which Base adds second, so the wall added next is the only thing on
        // that edge.
        w.Pieces.RemoveAt(1);
        var wall = P(a, PieceKind.Wall);
        w.Pieces.AddRange([P(a, PieceKind.Floor, z: 1), wall]);
        if (backRoof) w.Pieces.Add(P(a, PieceKind.FlatRoof, level: 1));
        if (frontRoof) w.Pieces.Add(P(a, PieceKind.SlopedRoof, z: 1, level: 1));
        return WallLayout.Analyze(w)[wall.Id].Side;
    }

    [Fact]
    public void AWallFacesTheCoveredSide()
    {
        // Roofs on both sides give an interior wall. A roof only on the front square mirrors the
        // wall, and a roof only on the back square leaves it normal.
        Assert.Equal(WallSide.Interior, Side(true, true));
        Assert.Equal(WallSide.Mirrored, Side(false, true));
        Assert.Equal(WallSide.Normal, Side(true, false));
    }
}
