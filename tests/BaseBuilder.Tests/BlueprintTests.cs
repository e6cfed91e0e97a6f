/*
 * Checks that a blueprint captured from a base survives a share code and back, and that capture,
 * FromCode and Read refuse bad input with a reason.
 */
using Xunit;

namespace BaseBuilder.Tests;

public class BlueprintTests
{
    [Fact]
    public void CaptureThenShareCodeRoundTrips()
    {
        var (w, a, _, door) = RulesApplyTests.Base();
        door.Paint = PaintPattern.Stripes;
        door.AutoDoor = false;
        var floor = RulesApplyTests.P(a, PieceKind.Floor, x: 1);
        floor.InsideColor = "112233";
        w.Pieces.Add(floor);
        // The name is given with spaces around it.
        Assert.True(Blueprints.Capture(w, w.Pieces.Select(p => p.Id), " Shed ", out var blueprint, out var why), why);
        var code = Blueprints.ToCode(blueprint);
        Assert.StartsWith(Blueprints.CodePrefix, code);
        // The code is found even with other text before and after it.
        Assert.True(Blueprints.FromCode("look: " + code + " !", out var read, out why), why);
        Assert.Equal(Blueprints.Write(blueprint), Blueprints.Write(read));
        var back = Blueprints.Preview(read).Pieces;
        Assert.Contains(back, p => p.Kind == PieceKind.Doorway && p.Paint == PaintPattern.Stripes && !p.AutoDoor);
        Assert.Contains(back, p => p.InsideColor == "112233" && p.PaintColor == "D6D0C4");
    }

    [Fact]
    public void CaptureRefusesPiecesWithoutTheirGroundFloor()
    {
        var (w, _, _, door) = RulesApplyTests.Base();
        Assert.False(Blueprints.Capture(w, [door.Id], "Door", out _, out var why));
        Assert.StartsWith("Include the floors", why);
    }

    [Theory]
    [InlineData("no code here", "there is no blueprint code in it")]
    [InlineData("BAB1-A", "the code is damaged")]
    [InlineData("BAB1-AAAA", "the code is damaged")]
    public void FromCodeRefusesABadCode(string message, string detail)
    {
        Assert.False(Blueprints.FromCode(message, out var blueprint, out var why));
        Assert.Equal((null, detail), (blueprint, why));
    }

    [Fact]
    public void ReadRefusesAnotherVersion()
    {
        var cabin = StarterBlueprints.All[0].Blueprint.Copy();
        // Only version 1 is read; another gives the Unreadable reason.
        cabin.Version = 2;
        Assert.False(Blueprints.Read(Blueprints.Write(cabin), out _, out var why));
        Assert.Equal(Blueprints.Unreadable, why);
    }
}
