/*
 * A floor with a door, walls and a window on its other edges and a flat roof above forms one room
 * whose piece is that roof, until the door opens.
 */
using Xunit;
using static BaseBuilder.Tests.RulesApplyTests;

namespace BaseBuilder.Tests;

public class RoomLayoutTests
{
    [Fact]
    public void ARoofedSquareIsARoomOnlyWhileItsDoorIsShut()
    {
        var (w, a, _, door) = Base();
        w.Pieces.AddRange([P(a, PieceKind.Wall, rotation: 1), P(a, PieceKind.Window, rotation: 2), P(a, PieceKind.Wall, rotation: 3), P(a, PieceKind.FlatRoof, level: 1)]);
        Assert.Equal(PieceKind.FlatRoof, RoomLayout.Enclosed(w).Single().Single().Kind);
        door.DoorOpen = true;
        Assert.Empty(RoomLayout.Enclosed(w));
    }
}
