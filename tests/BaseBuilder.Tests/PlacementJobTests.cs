/*
 * These tests drive a running mod through the Game harness: they press keys, click host UI buttons
 * and advance Time and frames, then read game.Mod.State. Start saves a World with one anchor and
 * two floors, lets a callback add more before the Game loads it, and stands the player at eye
 * height looking down at the floor ahead. Kits both stocks the player's inventory with kits and
 * reads the current count, so a test can check kits spent and refunded. Build opens build mode and
 * picks a piece from the hotbar. Request makes a BuildRequest that goes straight to
 * ProcessRequest, skipping input and the build UI.
 */
#nullable enable
using Il2CppScheduleOne;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;
using Xunit;
using static BaseBuilder.Tests.RulesApplyTests;

namespace BaseBuilder.Tests;

// Placing, placement controls, delivery bays, garden patches, removing and editing, on a running mod.
public class PlacementJobTests
{
    // A saved base of two floors (and more); the scene holds the item registry, a furnishing grid and the bay material.
    static (Game Game, Anchor Base) Start(Action<World, Anchor>? more = null)
    {
        // The property code is set after the initializer because CustomProperties.Code takes the
        // anchor itself.
        var a = new Anchor { Id = G(), BaseName = "Home" };
        a.PropertyCode = CustomProperties.Code(a);
        // P's defaults put both floors at z 0, level 0 and rotation 0, so they are neighbours at x
        // 0 and x 1.
        var world = new World { Anchors = { a }, Pieces = { P(a, PieceKind.Floor), P(a, PieceKind.Floor, x: 1) } };
        // The callback runs before the Game is created, so anything it adds is part of the save
        // that loads.
        more?.Invoke(world, a);
        var game = new Game(save: world);
        // Eye height 1.7 with a 50° downward pitch aims about 1.7 / tan 50° ≈ 1.4 m ahead, onto
        // the first floor. Other tests aim d metres ahead with a pitch of Atan2(1.7, d).
        game.Player.transform.position = new Vector3(0, 1.7f, 0);
        game.Player.transform.rotation = Quaternion.Euler(50, 0, 0);
        return (game, a);
    }

    /// <summary>
    /// When add is positive, that many kits of the kind and style go into the inventory first. The
    /// return value is the amount held afterwards, so Kits(kind) with no add only reads the count.
    /// </summary>
    static uint Kits(PieceKind kind, BuildStyle style = BuildStyle.Timber, int add = 0)
    {
        var id = CommerceCatalog.ItemId(kind, style);
        if (add > 0) PlayerInventory.Instance.AddItemToInventory(CommerceCatalog.Definitions[id].GetDefaultInstance(add));
        return PlayerInventory.Instance.GetAmountOfItem(id);
    }

    static void Build(Game game, PieceKind kind)
    {
        game.Press(KeyCode.F7);
        // The digit key is Alpha1 plus the kind's index in BuildHotbar.Pins, so the first pinned
        // kind is key 1.
        game.Press(KeyCode.Alpha1 + Array.IndexOf(BuildHotbar.Pins, kind));
    }

    /// <summary>
    /// Each request gets a fresh id and the current player's code, like one sent from the game.
    /// </summary>
    static BuildRequest Request(Game game, string action, string target = "", Piece? piece = null, Anchor? anchor = null) =>
        new() { Id = G(), Action = action, Target = target, Piece = piece, Anchor = anchor, PlayerCode = game.Player.PlayerCode };

    [Fact]
    public void AFoundationOnFreshGroundStartsANamedBaseWithAKitFromTheInventory()
    {
        // The log captures lifecycle messages and is checked at the end for the spawn-time phrase.
        using var log = new LifecycleTests.Log();
        using var game = new Game();
        // One foundation kit pays for the placement; the count is expected back at zero
        // afterwards.
        Kits(PieceKind.Foundation, add: 1);
        game.Press(KeyCode.F7);
        // With no base nearby, the first click lays a foundation and opens the naming box. The
        // test takes the last InputField in the scene as that box.
        game.Press(KeyCode.Mouse0);
        UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.InputField>().Last().text = "Shed";
        game.Host.Click("DONE");
        // Two frames let the new base and its piece settle before the state is read.
        game.Frames(2);
        var a = Assert.Single(game.Mod.State.Anchors);
        var foundation = Assert.Single(game.Mod.State.Pieces);
        Assert.Equal(("Shed", PieceKind.Foundation, a.Id), (a.BaseName, foundation.Kind, foundation.AnchorId));
        Assert.Equal(0u, Kits(PieceKind.Foundation));
        // Its game property was set up as it woke, not completed afterwards.
        Assert.Contains(Il2CppScheduleOne.Property.Property.OwnedProperties.ToArray(), p => p.PropertyCode == a.PropertyCode && p.Container != null);
        // The absence of this log phrase shows the property was not set up late, after it spawned.
        Assert.DoesNotContain("spawn-time initialization", log.ToString());
    }

    [Fact]
    public void LockNudgeRotateAndFreePlacementShapeThePlacedPiece()
    {
        var (game, _) = Start();
        // Discarding the anchor and disposing the game share one line; the game is disposed when
        // the test ends.
        using var _ = game;
        Kits(PieceKind.Wall, add: 2);
        Build(game, PieceKind.Wall);
        // The expected result (x 1, rotation 1, not free-placed) shows the nudge moved the wall
        // one cell along x and E turned it one step.
        game.Press(KeyCode.T);
        game.Press(KeyCode.RightArrow);
        game.Press(KeyCode.E);
        game.Press(KeyCode.Mouse0);
        var wall = game.Mod.State.Pieces.Single(p => p.Kind == PieceKind.Wall);
        Assert.Equal((1, 0, 1, false), (wall.X, wall.Z, wall.Rotation, wall.FreePlaced));
        // A pitch of Atan2(1.7, 2) aims 2 m ahead. G then switches to free placement, so the
        // second wall is marked FreePlaced.
        game.Player.transform.rotation = Quaternion.Euler(Mathf.Atan2(1.7f, 2f) * Mathf.Rad2Deg, 0, 0);
        game.Press(KeyCode.Q);
        game.Press(KeyCode.G);
        game.Press(KeyCode.Mouse0);
        Assert.Contains(game.Mod.State.Pieces, p => p.Kind == PieceKind.Wall && p.FreePlaced);
        // Back on the grid, PgDn with a floor digs a basement room under the aimed ground floor.
        Kits(PieceKind.Floor, add: 1);
        game.Player.transform.rotation = Quaternion.Euler(50, 0, 0);
        // A second G returns to grid placement before the floor is chosen.
        game.Press(KeyCode.G);
        game.Press(KeyCode.Alpha1 + Array.IndexOf(BuildHotbar.Pins, PieceKind.Floor));
        // PageDown lowers the target one level, so the floor lands at level -1 under the origin
        // floor at x 0, z 0.
        game.Press(KeyCode.PageDown);
        game.Press(KeyCode.Mouse0);
        var room = game.Mod.State.Pieces.Single(p => p.Level == -1);
        Assert.Equal((PieceKind.Floor, 0, 0), (room.Kind, room.X, room.Z));
        Assert.Equal(0u, Kits(PieceKind.Floor));
    }

    [Fact]
    public void ABayPlacedOnGroundNearTheBaseBecomesALoadingDockOfItsBase()
    {
        var (game, a) = Start();
        using var _ = game;
        Kits(PieceKind.DeliverySpot, add: 1);
        // A pitch of Atan2(1.7, 8) aims about 8 m ahead, past the two floors onto open ground near
        // the base.
        game.Player.transform.rotation = Quaternion.Euler(Mathf.Atan2(1.7f, 8f) * Mathf.Rad2Deg, 0, 0);
        // Here the bay is chosen through the F9 menu instead of the hotbar: pick the piece, PLACE
        // PIECE, click on the ground, then DONE.
        game.Press(KeyCode.F9);
        game.Host.Click("Piece " + PieceKind.DeliverySpot);
        game.Host.Click("PLACE PIECE");
        game.Press(KeyCode.Mouse0);
        game.Host.Click("DONE");
        var bay = game.Mod.State.Pieces.Single(p => p.Kind == PieceKind.DeliverySpot);
        // The bay may sit on its own anchor, but that anchor must carry the base's property code.
        Assert.Equal(a.PropertyCode, game.Mod.State.Anchors.Single(x => x.Id == bay.AnchorId).PropertyCode);
        var property = Resources.FindObjectsOfTypeAll<Il2CppScheduleOne.Property.Property>().Single(p => p.PropertyCode == a.PropertyCode);
        // The dock the mod registered for the bay must be the property's only loading dock.
        Assert.Same(game.Mod.Deliveries!.Bays[bay.Id].Dock, Assert.Single(property.LoadingDocks));
        Assert.Equal(0u, Kits(PieceKind.DeliverySpot));
    }

    [Fact]
    public void OutdoorFurnitureInHandLaysAGardenPatchOnTheAimedGrassThatIsSweptOnceNobodyIsBy()
    {
        var (game, a) = Start();
        using var _ = game;
        // The game's own build mode with a patio table in hand (once the mod has registered it), as equipping it starts.
        Time.Advance(1);
        game.Frames(1);
        var build = Il2CppScheduleOne.Building.BuildManager.Instance;
        build.StartBuilding(Il2CppScheduleOne.Registry.GetItem("bb_decor_patiotable_original").GetDefaultInstance());
        // Aimed at the grass 6 m ahead for a moment: the mod looks a few times a second.
        game.Player.transform.rotation = Quaternion.Euler(Mathf.Atan2(1.7f, 6f) * Mathf.Rad2Deg, 0, 0);
        // A pitch of Atan2(1.7, 6) aims 6 m ahead. The patch is expected on the base's anchor at
        // cell x 0, z 2.
        Time.Advance(1);
        game.Frames(1);
        var patch = game.Mod.State.Pieces.Single(Rules.IsGardenPatch);
        Assert.Equal((a.Id, 0, 2), (patch.AnchorId, patch.X, patch.Z));
        build.StopBuilding();
        // Fifty seconds with the player still close by leave the patch in place.
        Time.Advance(50);
        game.Frames(1);
        Assert.Contains(game.Mod.State.Pieces, Rules.IsGardenPatch);
        // Only after the player moves 40 m away do the next fifty seconds sweep the patch.
        game.Player.transform.position = new Vector3(0, 1.7f, 40);
        Time.Advance(50);
        game.Frames(1);
        Assert.DoesNotContain(game.Mod.State.Pieces, Rules.IsGardenPatch);
    }

    [Fact]
    public void RightClickingAPieceTwiceRemovesItAndRefundsItsKit()
    {
        // The wall sits on the origin floor, where a 20° pitch aims.
        var (game, _) = Start((w, a) => w.Pieces.Add(P(a, PieceKind.Wall)));
        using var _ = game;
        Kits(PieceKind.Wall, add: 1);
        game.Player.transform.rotation = Quaternion.Euler(20, 0, 0);
        game.Press(KeyCode.F7);
        // The first right click leaves the wall standing. Only the second one removes it.
        game.Press(KeyCode.Mouse1);
        Assert.Contains(game.Mod.State.Pieces, p => p.Kind == PieceKind.Wall);
        game.Press(KeyCode.Mouse1);
        Assert.DoesNotContain(game.Mod.State.Pieces, p => p.Kind == PieceKind.Wall);
        // The kit added earlier plus the refunded kit make two.
        Assert.Equal(2u, Kits(PieceKind.Wall));
    }

    [Fact] // An undo takes the kit it needs from the storage rack nearby when the inventory has none
    public void UndoingARemovalTakesItsKitFromAStorageRackNearby()
    {
        var (game, _) = Start((w, a) => w.Pieces.Add(P(a, PieceKind.Wall)));
        using var _ = game;
        // The game's storage rack built from build mode on the floor behind the player.
        game.Player.transform.rotation = Quaternion.Euler(50, 180, 0);
        BuildManager.Instance.StartBuilding(Registry.GetItem("smallstoragerack").GetDefaultInstance(1));
        game.Press(KeyCode.Mouse0);
        BuildManager.Instance.StopBuilding();
        // The only initialized placeable storage is the rack just built.
        var rack = UnityEngine.Object.FindObjectsOfType<PlaceableStorageEntity>().Single(i => i.Initialized).StorageEntity;
        // With a wall kit in hand the wall is removed, its kit refunded; the player puts both kits away in the rack.
        Kits(PieceKind.Wall, add: 1);
        // Two right clicks remove the wall, and its refund brings the wall kits to two.
        game.Player.transform.rotation = Quaternion.Euler(20, 0, 0);
        game.Press(KeyCode.F7);
        game.Press(KeyCode.Mouse1);
        game.Press(KeyCode.Mouse1);
        var id = CommerceCatalog.ItemId(PieceKind.Wall, BuildStyle.Timber);
        // Both kits leave the inventory for the rack's first slot, so only the rack can pay for
        // the undo.
        PlayerInventory.Instance.RemoveAmountOfItem(id, 2);
        rack.ItemSlots[0].SetStoredItem(CommerceCatalog.Definitions[id].GetDefaultInstance(2));
        // Ctrl+Z puts the wall back, its kit taken from the rack.
        game.Press(KeyCode.LeftControl, KeyCode.Z);
        // The inventory stays at zero and the rack drops from two kits to one.
        Assert.Contains(game.Mod.State.Pieces, p => p.Kind == PieceKind.Wall);
        Assert.Equal((0u, 1), (Kits(PieceKind.Wall), rack.ItemSlots[0].Quantity));
        Assert.Equal("Undo confirmed. 1 kits came from storage nearby.", SaveJobTests.Notice(game.Mod));
    }

    [Fact] // The returned kit needs a free hotbar slot; the cash slot takes cash only
    public void ARemovalWhoseKitHasNoRoomIsRefused()
    {
        var (game, _) = Start((w, a) => w.Pieces.Add(P(a, PieceKind.Wall)));
        using var _ = game;
        var floor = CommerceCatalog.Definitions[CommerceCatalog.ItemId(PieceKind.Floor, BuildStyle.Timber)];
        // Full floor stacks fill every inventory slot but one. The slot left is the cash slot, so
        // the wall kit has nowhere to go.
        Kits(PieceKind.Floor, add: floor.StackLimit * (PlayerInventory.InventorySlotCount - 1));
        var wall = game.Mod.State.Pieces.Single(p => p.Kind == PieceKind.Wall);
        var reply = game.Mod.ProcessRequest(Request(game, "remove", wall.Id));
        Assert.Equal((false, "Your inventory is full. Make room for the returned kit."), (reply.Accepted, reply.Reason));
        // The refused removal leaves the same wall object in the state.
        Assert.Contains(wall, game.Mod.State.Pieces);
    }

    [Fact]
    public void MMovesTheAimedPieceAndUChangesItsMaterialForAKit()
    {
        var (game, _) = Start((w, a) => w.Pieces.Add(P(a, PieceKind.Wall)));
        using var _ = game;
        // A brick wall kit pays for the later material change from timber to brick.
        Kits(PieceKind.Wall, BuildStyle.Brick, add: 1);
        var id = game.Mod.State.Pieces.Single(p => p.Kind == PieceKind.Wall).Id;
        game.Player.transform.rotation = Quaternion.Euler(20, 0, 0);
        game.Press(KeyCode.F7);
        // M picks up the aimed wall. The next click places the same piece again.
        game.Press(KeyCode.M);
        // Picked up, it goes where the player aims next: the north edge of the second floor.
        game.Player.transform.SetPositionAndRotation(new Vector3(4, 1.7f, 0), Quaternion.Euler(50, 0, 0));
        game.Press(KeyCode.Mouse0);
        var wall = game.Mod.State.Pieces.Single(p => p.Kind == PieceKind.Wall);
        // Keeping the same id shows the wall was moved, not removed and placed anew.
        Assert.Equal((id, 1, 0, 0), (wall.Id, wall.X, wall.Z, wall.Rotation));
        game.Player.transform.rotation = Quaternion.Euler(20, 0, 0);
        // F8 followed by U changes the aimed wall's material.
        game.Press(KeyCode.F8);
        game.Press(KeyCode.U);
        Assert.Equal(BuildStyle.Brick, game.Mod.State.Pieces.Single(p => p.Id == id).Style);
        // The brick kit is spent and the wall's old timber kit is returned.
        Assert.Equal((0u, 1u), (Kits(PieceKind.Wall, BuildStyle.Brick), Kits(PieceKind.Wall)));
    }

    [Fact] // The host's kit and reach checks
    public void TheHostRefusesAnEditWithoutItsKitOrFromAfar()
    {
        var (game, _) = Start((w, a) => w.Pieces.Add(P(a, PieceKind.Wall)));
        using var _ = game;
        var wall = game.Mod.State.Pieces.Single(p => p.Kind == PieceKind.Wall);
        // Refused copies the wall, applies one change, sends it as an edit, asserts the edit is
        // refused and returns the reason.
        string Refused(Action<Piece> change)
        {
            var edited = wall.Copy();
            change(edited);
            var reply = game.Mod.ProcessRequest(Request(game, "edit", wall.Id, edited));
            Assert.False(reply.Accepted);
            return reply.Reason;
        }
        // The player holds no concrete kit, so the style change is refused for want of one.
        Assert.StartsWith("Out of ", Refused(p => p.Style = BuildStyle.Concrete));
        // Standing 40 m away, even a free rotation is refused.
        game.Player.transform.position = new Vector3(40, 0, 0);
        Assert.Equal("That piece is out of reach.", Refused(p => p.Rotation = 2));
        // Neither refused edit changed the stored wall.
        Assert.Equal(BuildStyle.Timber, game.Mod.State.Pieces.Single(p => p.Id == wall.Id).Style);
    }

    [Fact] // Dock slots
    public void BaysTakeTheLowestFreeSlotOfTheirPropertyUpToSixteen()
    {
        // The base uses Code; the second anchor sits on the game property "motel", and slots are
        // counted per property.
        var (w, a, _, _) = Base();
        var other = new Anchor { Id = G(), PropertyCode = "motel" };
        w.Anchors.Add(other);
        Piece Bay(Anchor at, int slot) => new() { Id = G(), AnchorId = at.Id, Kind = PieceKind.DeliverySpot, DockSlot = slot };
        w.Pieces.AddRange([Bay(a, 0), Bay(a, 2), Bay(other, 1)]);
        // The base's bays hold slots 0 and 2, so the lowest free slot is 1. Motel's only bay holds
        // slot 1, so its lowest free slot is 0.
        Assert.Equal((1, 0), (DeliverySpots.NextSlot(w, Code), DeliverySpots.NextSlot(w, "motel")));
        // Adding slots 0 to 15 fills all sixteen (the repeats of 0 and 2 don't matter), so
        // NextSlot returns -1.
        w.Pieces.AddRange(Enumerable.Range(0, 16).Select(i => Bay(a, i)));
        Assert.Equal(-1, DeliverySpots.NextSlot(w, Code));
    }
}
