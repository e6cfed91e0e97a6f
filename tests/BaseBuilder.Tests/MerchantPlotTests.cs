/*
 * Checks where the merchant's lot goes: how a site snaps, which base pieces it blocks, and how the
 * next spare site is chosen.
 */
using Xunit;
using static BaseBuilder.Tests.RulesApplyTests;

namespace BaseBuilder.Tests;

public class MerchantPlotTests
{
    [Fact]
    public void SnapRoundsToHalfMetresAndQuarterTurns()
    {
        // 1.3 rounds to 1.5, 2.346 to 2.35, -0.8 to -1, and -100 degrees to the nearest quarter
        // turn, -90, which is turn 3.
        var site = MerchantPlot.Snap(1.3f, 2.346f, -0.8f, -100f);
        Assert.Equal((1.5f, 2.35f, -1f, 3), (site.X, site.Y, site.Z, site.Rotation));
        // From the origin facing rotation 0, the spot in front lies 13 m along Z.
        Assert.Equal((0f, 13f), (MerchantPlot.InFront(0, 0, 0, 0).X, MerchantPlot.InFront(0, 0, 0, 0).Z));
    }

    [Fact]
    public void APieceOnHisLotIsBlockedButOneTouchingItsEdgeIsNot()
    {
        var (w, a, floor, _) = Base();
        w.Merchant = new MerchantSite { X = 0, Z = 0 };
        // The floor at the anchor's origin sits inside the lot.
        Assert.True(MerchantPlot.Blocks(w, a, floor));
        // The lot ends 7.5 m out on X; a square centred 9.58 m out reaches exactly to it.
        a.X = 9.58f;
        Assert.False(MerchantPlot.Blocks(w, a, floor));
    }

    [Fact]
    public void NextSpareSkipsTriedAndBlockedSpots()
    {
        var w = new World();
        var spares = new[] { MerchantPlot.Usual, new MerchantSite { X = 300 }, new MerchantSite { X = 600 } };
        // Usual is passed over even with nothing tried, so 300 comes first; once 300 is tried, 600
        // follows.
        Assert.Equal(300, MerchantPlot.NextSpare(w, spares, [])!.X);
        Assert.Equal(600, MerchantPlot.NextSpare(w, spares, [spares[1]])!.X);
        Assert.True(MerchantPlot.Automatic(w, spares));
    }
}
