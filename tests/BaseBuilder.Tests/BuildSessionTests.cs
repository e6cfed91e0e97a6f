/*
 * Tests the rules for showing a player's build requests locally before the host answers, and for
 * the kits owed between owner and host.
 */
using Xunit;
using static BaseBuilder.Tests.RulesApplyTests;

namespace BaseBuilder.Tests;

public class BuildSessionTests
{
    [Fact]
    public void OnlyPredictableEditsShowAtOnceAndFailedOnesAreSkipped()
    {
        var (w, a, _, door) = Base();
        var bay = new BuildRequest { Id = G(), Action = "place", Piece = P(a, PieceKind.DeliverySpot, x: 1) };
        var lights = new BuildRequest { Id = G(), Action = "lights", Target = door.Id };
        // Neither the delivery spot nor a lights request with no Desired value shows at once.
        Assert.False(LocalEditRules.ShowsAtOnce(bay) || LocalEditRules.ShowsAtOnce(lights));
        lights.Desired = false;
        var floor = new BuildRequest { Id = G(), Action = "place", Piece = P(a, PieceKind.Floor, x: 1) };
        var clash = new BuildRequest { Id = G(), Action = "place", Piece = P(a, PieceKind.Floor, x: 1) };
        // Of the four requests only the first floor adds a piece and the lights request turns the
        // lights off; the clashing floor is skipped and the bay is not shown.
        var seen = LocalEditRules.Layer(w, [floor, clash, bay, lights]);
        Assert.Equal((3, false), (seen.Pieces.Count, seen.Anchors[0].InteriorLightsOn));
    }

    [Fact]
    public void LandedComparesKindAndStyleOfTouchedPieces()
    {
        var (w, _, _, door) = Base();
        var paint = new BuildRequest { Id = G(), Action = "paint", Target = door.Id, Paint = PaintPattern.Solid };
        // The same world before and after: a paint counts as landed, but a remove does not while
        // the door is still there.
        Assert.True(OwnerKitRules.Landed(w, w, paint));
        var remove = new BuildRequest { Id = G(), Action = "remove", Target = door.Id };
        Assert.False(OwnerKitRules.Landed(w, w, remove));
        Assert.False(OwnerKitRules.TimedOutLanded(true, w, w, remove));
        // A remove asked at 10 with the time now 200 is asked again.
        Assert.True(OwnerKitRules.AskAgainLate(remove, 200f, 10f));
    }

    [Fact]
    public void SplitSeparatesPaymentFromReceiptAndKeepOwedReplacesOneHost()
    {
        var refund = new KitChange { Id = "r", Lines = [new(PieceKind.Wall, BuildStyle.Brick, 2), new(PieceKind.Roof, BuildStyle.Brick, -1), new(PieceKind.Fence, BuildStyle.Brick, 0)] };
        // The positive line of 2 goes to payment, the -1 to the receipt, and the zero line to
        // neither; the receipt keeps the id "r".
        var (payment, receipt) = OwnerKitRules.Split(refund);
        Assert.Equal((2, -1, "r"), (payment.Lines.Single().Delta, receipt.Lines.Single().Delta, receipt.Id));
        // Host "h"'s entry is replaced by the new change for player "7", while "g"'s is kept.
        var owed = OwnerKitRules.KeepOwed([new OwedKit { Host = "h", Change = new() }, new OwedKit { Host = "g" }], "h", [new KitChange { PlayerCode = "7" }]);
        Assert.Equal(["g", "h"], owed.Select(o => o.Host).Order());
        Assert.Single(OwnerKitRules.OwedTo(owed, "h", "7"));
    }
}
