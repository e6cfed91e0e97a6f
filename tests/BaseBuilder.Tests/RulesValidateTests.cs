/*
 * Builds a small base through the shared Base helper, adds pieces to it, and runs Rules.Validate
 * over the whole world. The tests then assert on the reason string it gives back. An empty reason
 * means the world passed. Each other test adds one arrangement that breaks a single rule and
 * checks the exact message for it.
 */
using Xunit;
using static BaseBuilder.Tests.RulesApplyTests;

namespace BaseBuilder.Tests;

// The whole-save rules every edit and every load passes through.
public class RulesValidateTests
{
    /// <summary>
    /// Starts from a fresh base (a floor and a doorway on one anchor), appends the pieces the
    /// lambda builds on that anchor and returns only the reason. The boolean result is dropped, so
    /// callers tell a pass from a fail by the empty string.
    /// </summary>
    static string Check(Func<Anchor, Piece[]> extra)
    {
        var (w, a, _, _) = Base();
        w.Pieces.AddRange(extra(a));
        Rules.Validate(w, out var reason);
        return reason;
    }

    /// <summary>
    /// Changes the piece in place and returns the same instance, so a field can be set inside a
    /// collection expression.
    /// </summary>
    static Piece With(Piece p, Action<Piece> set) { set(p); return p; }

    [Fact]
    public void ABaseWithAWallRoomAndRoofIsValid() => Assert.Equal("", Check(a =>
        [P(a, PieceKind.Wall, rotation: 1), P(a, PieceKind.FlatRoof, level: 1), P(a, PieceKind.GableWall, rotation: 1, level: 1)]));

    [Fact]
    public void AGableWallNeedsAFullWallUnderItsOwnEdge() =>
        Assert.Equal("This needs a connected floor, wall or ramp underneath.", Check(a => [P(a, PieceKind.Wall, rotation: 1), P(a, PieceKind.GableWall, rotation: 2, level: 1)]));

    [Fact]
    public void EntranceStepsStandOnTheGroundOnly() =>
        Assert.Equal("Duplicate or invalid building piece.", Check(a => [P(a, PieceKind.EntranceSteps, z: 1, rotation: 2, level: 1)]));

    [Fact]
    public void AGardenPatchKeepsOffADeckSquare() =>
        Assert.Equal("A garden patch can't share its square with a floor or foundation.", Check(a => [P(a, PieceKind.GardenPatch)]));

    /// <summary>
    /// Both switches hang on the same rotated wall, and the second is moved only -0.2 along Z,
    /// which is too close to the first.
    /// </summary>
    [Fact]
    public void SwitchesOnOneWallKeepApart() => Assert.Equal("Leave a little space between light switches.", Check(a =>
        [P(a, PieceKind.Wall, rotation: 1), P(a, PieceKind.LightSwitch, rotation: 1), With(P(a, PieceKind.LightSwitch, rotation: 1), p => p.OffsetZ = -.2f)]));

    [Fact]
    public void NoBasementUnderAFoundation()
    {
        var (w, a, floor, _) = Base();
        // The floor becomes a foundation before a level -1 floor goes under the same square; that
        // pairing is what trips the basement rule.
        floor.Kind = PieceKind.Foundation;
        w.Pieces.Add(P(a, PieceKind.Floor, level: -1));
        Assert.False(Rules.Validate(w, out var reason));
        Assert.Equal(Rules.BasementUnderFoundation, reason);
    }

    [Fact]
    public void ADeliveryBayNeedsItsOwnBayNumber() => Assert.Equal("A delivery spot needs a unique bay near an owned property.", Check(a =>
        [With(P(a, PieceKind.DeliverySpot, x: 1), p => p.DockSlot = 0), With(P(a, PieceKind.DeliverySpot, x: 2), p => p.DockSlot = 0)]));

    /// <summary>
    /// The stairs share a square with the ground floor, and a level 1 floor then covers that same
    /// square.
    /// </summary>
    [Fact]
    public void TheStairwellStaysOpen() => Assert.Equal("Leave the stairwell open; place the upper landing beside the top step.", Check(a =>
        [P(a, PieceKind.Floor, x: 1), P(a, PieceKind.Stairs, x: 1), P(a, PieceKind.Floor, x: 1, level: 1)]));
}
