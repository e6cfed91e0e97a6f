/*
 * Each test builds a small World, sends a BuildRequest through Rules.Apply and checks either the
 * new world or the refusal text. Ok asserts acceptance and a Revision exactly one higher, then
 * returns the new world. No asserts refusal and returns the reason. G, Code, P and Base are
 * internal so that other test classes can import them statically.
 */
using Xunit;

namespace BaseBuilder.Tests;

// Every world edit the mod sends, through Rules.Apply as the host runs it.
public class RulesApplyTests
{
    /// <summary>
    /// A fresh GUID string for every id, so pieces, anchors and requests never share one.
    /// </summary>
    internal static string G() => Guid.NewGuid().ToString();
    /// <summary>
    /// "bb_" followed by 32 hex digits marks a custom base. "motel" is used elsewhere for a game
    /// property.
    /// </summary>
    internal const string Code = "bb_0123456789abcdef0123456789abcdef";

    /// <summary>
    /// Pieces default to cell 0,0, rotation 0 and level 0.
    /// </summary>
    internal static Piece P(Anchor a, PieceKind kind, int x = 0, int z = 0, int rotation = 0, int level = 0) =>
        new() { Id = G(), AnchorId = a.Id, Kind = kind, X = x, Z = z, Rotation = rotation, Level = level };

    // A custom base: a floor at its origin with a door on its north edge.
    internal static (World World, Anchor Anchor, Piece Floor, Piece Door) Base(string code = Code)
    {
        var a = new Anchor { Id = G(), PropertyCode = code, BaseName = "Home" };
        var (floor, door) = (P(a, PieceKind.Floor), P(a, PieceKind.Doorway));
        return (new World { Anchors = { a }, Pieces = { floor, door } }, a, floor, door);
    }

    /// <summary>
    /// R sends only an action and a target from player "7", the key the history test uses.
    /// </summary>
    static BuildRequest R(string action, string target = "") => new() { Id = G(), Action = action, Target = target, PlayerCode = "7" };

    static World Ok(World w, BuildRequest r)
    {
        // The refusal reason is passed as the failure message.
        Assert.True(Rules.Apply(w, r, out var next, out var why), why);
        Assert.Equal(w.Revision + 1, next.Revision);
        return next;
    }

    static string No(World w, BuildRequest r)
    {
        Assert.False(Rules.Apply(w, r, out _, out var why));
        return why;
    }

    [Fact]
    public void RefusesAnotherProtocolAndUnknownActions()
    {
        var (w, _, floor, _) = Base();
        // A request with a different protocol gets the same reason whatever its action.
        Assert.Equal("Incompatible building request.", No(w, new BuildRequest { Id = G(), Action = "door", Target = floor.Id, Protocol = 13 }));
        Assert.Equal("Unknown building action.", No(w, R("fly")));
    }

    [Fact]
    public void PlaceAddsASupportedPieceButNotAnOverlapOrPastTheLimit()
    {
        var (w, a, _, _) = Base();
        // A floor at x 1 joins the origin floor, taking the count from 2 to 3.
        Assert.Equal(3, Ok(w, new BuildRequest { Id = G(), Action = "place", Piece = P(a, PieceKind.Floor, x: 1) }).Pieces.Count);
        // A second floor on the occupied origin cell is refused as a duplicate.
        Assert.Equal("Duplicate or invalid building piece.", No(w, new BuildRequest { Id = G(), Action = "place", Piece = P(a, PieceKind.Floor) }));
        // x 3 leaves a gap at x 1 and x 2, so nothing supports it.
        Assert.Equal("This needs a connected floor, wall or ramp underneath.", No(w, new BuildRequest { Id = G(), Action = "place", Piece = P(a, PieceKind.Floor, x: 3) }));
        while (w.Pieces.Count < 512) w.Pieces.Add(P(a, PieceKind.Floor));
        // Filling to 512 pieces directly bypasses Rules, so the stacked floors need not be valid.
        // The limit then refuses even the valid x 1 floor.
        Assert.Equal("Building limit reached (512 pieces).", No(w, new BuildRequest { Id = G(), Action = "place", Piece = P(a, PieceKind.Floor, x: 1) }));
    }

    [Fact]
    public void PlaceStartsANewBaseWithAFreeName()
    {
        var (w, _, _, _) = Base();
        // The new base at X 40 asks for Home, a name the first base already uses.
        var b = new Anchor { Id = G(), PropertyCode = "bb_" + new string('f', 32), BaseName = "Home", X = 40 };
        var next = Ok(w, new BuildRequest { Id = G(), Action = "place", Anchor = b, Piece = P(b, PieceKind.Floor) });
        Assert.NotEqual("Home", next.Anchors[1].BaseName);
        // A wall can't start a new base.
        Assert.Equal("Invalid new foundation.", No(w, new BuildRequest { Id = G(), Action = "place", Anchor = b, Piece = P(b, PieceKind.Wall) }));
    }

    [Fact]
    public void RemoveTakesAPieceOnceAndNeverOneThatHoldsOthersUp()
    {
        var (w, a, _, door) = Base();
        Assert.DoesNotContain(Ok(w, R("remove", door.Id)).Pieces, p => p.Id == door.Id);
        // An unknown id is reported as already removed.
        Assert.Equal("That piece has already been removed.", No(w, R("remove", G())));
        var floor = P(a, PieceKind.Floor, x: 1);
        w.Pieces.AddRange([floor, P(a, PieceKind.Wall, x: 1, rotation: 1)]);
        // A wall at rotation 1 on the new floor makes that floor a support.
        Assert.Equal("This floor holds up a wall. Remove that first.", No(w, R("remove", floor.Id)));
        // Pieces[0] is the base's first floor, which can't be removed.
        Assert.StartsWith("This is the base's first foundation", No(w, R("remove", w.Pieces[0].Id)));
    }

    [Fact]
    public void EditMovesAPieceOnlyAsTheSenderSawIt()
    {
        var (w, _, _, door) = Base();
        // The rotation is changed on a copy, leaving the stored door as it was.
        var turned = door.Copy();
        turned.Rotation = 2;
        // Pieces[1] is the door, since Base lists the floor first.
        Assert.Equal(2, Ok(w, new BuildRequest { Id = G(), Action = "edit", Target = door.Id, Piece = turned }).Pieces[1].Rotation);
        // The Expected value does not match the piece as the host holds it, so the edit is
        // refused.
        Assert.Equal("Another player changed this piece. Try again.",
            No(w, new BuildRequest { Id = G(), Action = "edit", Target = door.Id, Piece = turned, Expected = "stale" }));
    }

    [Fact]
    public void PaintSetsOneFaceOrTheWholePiece()
    {
        var (w, _, _, door) = Base();
        // Painting one face changes only the inside finish, and the colour is stored upper case;
        // the outer paint stays Natural.
        var painted = Ok(w, new BuildRequest { Id = G(), Action = "paint", Target = door.Id, Paint = PaintPattern.Stripes, PaintColor = "abcdef", Face = PaintFace.Inside });
        var inside = painted.Pieces[1];
        Assert.Equal((PaintPattern.Stripes, "ABCDEF", PaintPattern.Natural), (inside.InsidePaint, inside.InsideColor, inside.Paint));
        // Without a face, the whole piece is painted and the inside finish is cleared to null.
        var whole = Ok(painted, new BuildRequest { Id = G(), Action = "paint", Target = door.Id, Paint = PaintPattern.Solid, PaintColor = "112233" }).Pieces[1];
        Assert.Equal((PaintPattern.Solid, (PaintPattern?)null), (whole.Paint, whole.InsidePaint));
        // "zz" is not a valid colour.
        Assert.Equal("Choose a valid building piece and paint finish.", No(w, new BuildRequest { Id = G(), Action = "paint", Target = door.Id, PaintColor = "zz" }));
    }

    [Fact]
    public void RenameNamesACustomBaseOnly()
    {
        var (w, _, floor, _) = Base();
        Assert.Equal("Shed", Ok(w, new BuildRequest { Id = G(), Action = "rename", Target = floor.Id, BaseName = "Shed" }).Anchors[0].BaseName);
        var (game, _, gameFloor, _) = Base("motel");
        // This base's property is the game's motel, not a custom code.
        Assert.Equal("Only custom bases can be renamed.", No(game, new BuildRequest { Id = G(), Action = "rename", Target = gameFloor.Id, BaseName = "Shed" }));
    }

    [Fact]
    public void AccessSetsLevelsAndTrustedIdsForTheBase()
    {
        var (w, _, floor, _) = Base();
        var id = "76561198000000001";
        // The same id listed twice, separated by a comma and a space, is kept once.
        var next = Ok(w, new BuildRequest { Id = G(), Action = "access", Target = floor.Id,
            Anchor = new Anchor { BuildAccess = BaseAccess.Trusted, TrustedPlayers = id + ", " + id } });
        Assert.Equal((BaseAccess.Trusted, id), (next.Anchors[0].BuildAccess, next.Anchors[0].TrustedPlayers));
        // "123" is not a 17-digit id.
        Assert.StartsWith("Trusted players need 17-digit", No(w, new BuildRequest { Id = G(), Action = "access", Target = floor.Id, Anchor = new Anchor { TrustedPlayers = "123" } }));
    }

    [Fact]
    public void LightsSwitchEveryAnchorOfTheBase()
    {
        var (w, _, floor, _) = Base();
        // The second anchor shares the base's property code, so the lights action reaches it too
        // and every anchor ends with its lights off.
        w.Anchors.Add(new Anchor { Id = G(), PropertyCode = Code });
        w.Pieces.Add(P(w.Anchors[1], PieceKind.Floor));
        Assert.All(Ok(w, R("lights", floor.Id)).Anchors, a => Assert.False(a.InteriorLightsOn));
        // A target matching no piece finds no base.
        Assert.Equal("Base not found.", No(w, R("lights", G())));
    }

    [Fact]
    public void DoorActionsToggleDoorsOnly()
    {
        var (w, a, floor, door) = Base();
        var (other, third) = (P(a, PieceKind.GarageDoor, rotation: 2), P(a, PieceKind.Doorway, rotation: 1));
        // Both extra doors start non-automatic. The results below show the Base door starts closed
        // and automatic.
        other.AutoDoor = third.AutoDoor = false;
        w.Pieces.AddRange([other, third]);
        Assert.True(Ok(w, R("door", door.Id)).Pieces[1].DoorOpen);
        Assert.False(Ok(w, R("automatic", door.Id)).Pieces[1].AutoDoor);
        // One automaticbase request makes every door of the base automatic, including both that
        // were off.
        Assert.All(Ok(w, R("automaticbase", other.Id)).Pieces.Where(Rules.IsDoor), p => Assert.True(p.AutoDoor));
        // A floor is refused as a door target by all three actions.
        foreach (var action in new[] { "door", "automatic", "automaticbase" })
            Assert.Equal("Door not found.", No(w, R(action, floor.Id)));
    }

    [Fact]
    public void RestoreUndoesARecordedEditUnlessTheTouchedPiecesChanged()
    {
        var (w, _, _, door) = Base();
        var after = Ok(w, R("remove", door.Id));
        var history = new EditHistory();
        // The history is keyed by player code, here "7", the same code R uses.
        history.Record("7", w, after);
        var undo = history.Peek("7")!;
        // The undo gets its own fresh id before it is sent, like every other request.
        undo.Id = G();
        Assert.Contains(Ok(after, undo).Pieces, p => p.Id == door.Id);
        // A stale Expected value means the pieces changed, so the undo is cancelled.
        undo.Expected = "stale";
        Assert.Equal("The affected pieces changed. Undo was cancelled.", No(after, undo));
        // 513 remove targets, one more than the 512-piece limit, are refused even with no pieces
        // to add.
        undo.RemoveTargets = Enumerable.Range(0, 513).Select(_ => G()).ToList();
        undo.Pieces.Clear();
        Assert.Equal("Undo exceeds transaction limit.", No(after, undo));
    }

    [Fact]
    public void BlueprintBuildsAStarterUnderTheLimit()
    {
        var (w, a, _, _) = Base();
        var cabin = StarterBlueprints.All[0].Blueprint;
        // The blueprint starts a new base at X 60 with its own custom code.
        var at = new Anchor { Id = G(), PropertyCode = "bb_" + new string('c', 32), X = 60 };
        var next = Ok(w, new BuildRequest { Id = G(), Action = "blueprint", Blueprint = cabin, Anchor = at });
        Assert.Equal(w.Pieces.Count + cabin.Pieces.Count, next.Pieces.Count);
        // The new base takes the blueprint's name.
        Assert.Equal(cabin.Name, next.Anchors[1].BaseName);
        while (w.Pieces.Count + cabin.Pieces.Count <= 512) w.Pieces.Add(P(a, PieceKind.Floor));
        // The base is filled until adding the cabin would pass 512 pieces.
        Assert.Equal("Building limit reached (512 pieces).", No(w, new BuildRequest { Id = G(), Action = "blueprint", Blueprint = cabin, Anchor = at }));
    }

    [Fact]
    public void GroundworkIsDoneOnceAndRestoredOnce()
    {
        var (w, _, _, _) = Base();
        var patch = new GroundPatch { Id = G(), X = 10, Height = 1, PropertyCode = Code };
        // The sender's player code is recorded as the groundwork's owner.
        var dug = Ok(w, new BuildRequest { Id = G(), Action = "groundwork", Patch = patch, PlayerCode = "9" });
        Assert.Equal("9", dug.Groundwork.Single().OwnerCode);
        // The same patch id can't be dug twice.
        Assert.Equal("That groundwork was already done.", No(dug, new BuildRequest { Id = G(), Action = "groundwork", Patch = patch }));
        patch.Radius = 9;
        // A radius of 9 is refused.
        Assert.Equal("That groundwork can't be done.", No(w, new BuildRequest { Id = G(), Action = "groundwork", Patch = patch }));
        // groundrestore takes the patch id from RemoveTargets and clears it.
        Assert.Empty(Ok(dug, new BuildRequest { Id = G(), Action = "groundrestore", RemoveTargets = { patch.Id } }).Groundwork);
        // The original world never had the patch dug, so there is nothing to restore.
        Assert.Equal("That groundwork has already been restored.", No(w, new BuildRequest { Id = G(), Action = "groundrestore", RemoveTargets = { patch.Id } }));
    }

    [Fact]
    public void MerchantMovesToOpenGroundOnly()
    {
        var (w, _, _, _) = Base();
        var site = new MerchantSite { X = 500, Z = 500 };
        Assert.Equal(500, Ok(w, new BuildRequest { Id = G(), Action = "merchant", Merchant = site }).Merchant!.X);
        // Choosing MerchantPlot.Usual stores no site.
        Assert.Null(Ok(w, new BuildRequest { Id = G(), Action = "merchant", Merchant = MerchantPlot.Usual }).Merchant);
        // A default site at 0,0 lands on the base.
        Assert.StartsWith("A base is in the way", No(w, new BuildRequest { Id = G(), Action = "merchant", Merchant = new MerchantSite() }));
    }

    [Fact]
    public void CreativeNeedsAnExplicitChoice()
    {
        var (w, _, _, _) = Base();
        // Turning creative on leaves PurchasedKits false.
        Assert.False(Ok(w, new BuildRequest { Id = G(), Action = "creative", Desired = true }).PurchasedKits);
        // Without Desired the request is refused as incompatible.
        Assert.Equal("Incompatible building request.", No(w, R("creative")));
    }

    [Fact]
    public void HomeOpenTogglesAFurnitureIdOnly()
    {
        var (w, _, _, _) = Base();
        var id = G();
        // The target id is recorded in HomeOpen as open.
        Assert.True(Ok(w, new BuildRequest { Id = G(), Action = "homeopen", Target = id, ItemId = "cupboard" }).HomeOpen[id]);
        // Without an ItemId the request is refused.
        Assert.Equal("Invalid furniture interaction.", No(w, R("homeopen", "cupboard")));
    }
}
