#nullable enable
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;
using Xunit;
using static BaseBuilder.Tests.RulesApplyTests;

namespace BaseBuilder.Tests;

// M7-M12: placing, placement controls, delivery bays, garden patches, removing and editing, on a running mod.
public class PlacementJobTests
{
    // A saved base of two floors (and more); the scene holds the item registry, a furnishing grid and the bay material.
    static (Game Game, Anchor Base) Start(Action<World, Anchor>? more = null)
    {
        var a = new Anchor { Id = G(), BaseName = "Home" };
        a.PropertyCode = CustomProperties.Code(a);
        var world = new World { Anchors = { a }, Pieces = { P(a, PieceKind.Floor), P(a, PieceKind.Floor, x: 1) } };
        more?.Invoke(world, a);
        var game = new Game(save: world);
        game.Player.transform.position = new Vector3(0, 1.7f, 0);
        game.Player.transform.rotation = Quaternion.Euler(50, 0, 0);
        return (game, a);
    }

    static uint Kits(PieceKind kind, BuildStyle style = BuildStyle.Timber, int add = 0)
    {
        var id = CommerceCatalog.ItemId(kind, style);
        if (add > 0) PlayerInventory.Instance.AddItemToInventory(CommerceCatalog.Definitions[id].GetDefaultInstance(add));
        return PlayerInventory.Instance.GetAmountOfItem(id);
    }

    static void Build(Game game, PieceKind kind)
    {
        game.Press(KeyCode.F7);
        game.Press(KeyCode.Alpha1 + Array.IndexOf(BuildHotbar.Pins, kind));
    }

    static BuildRequest Request(Game game, string action, string target = "", Piece? piece = null, Anchor? anchor = null) =>
        new() { Id = G(), Action = action, Target = target, Piece = piece, Anchor = anchor, PlayerCode = game.Player.PlayerCode };

    [Fact] // M7
    public void ClickPlacesTheAimedWallWithAKitFromTheInventoryWhileKitsLast()
    {
        var (game, a) = Start();
        using var _ = game;
        Kits(PieceKind.Wall, add: 1);
        Build(game, PieceKind.Wall);
        game.Press(KeyCode.Mouse0);
        game.Press(KeyCode.E);
        game.Press(KeyCode.Mouse0);
        var wall = game.Mod.State.Pieces.Single(p => p.Kind == PieceKind.Wall);
        Assert.Equal((a.Id, 0, 0, 0, 0), (wall.AnchorId, wall.X, wall.Z, wall.Rotation, wall.Level));
        Assert.Equal(0u, Kits(PieceKind.Wall));
    }

    [Fact] // M8
    public void LockNudgeRotateAndFreePlacementShapeThePlacedPiece()
    {
        var (game, _) = Start();
        using var _ = game;
        Kits(PieceKind.Wall, add: 2);
        Build(game, PieceKind.Wall);
        game.Press(KeyCode.T);
        game.Press(KeyCode.RightArrow);
        game.Press(KeyCode.E);
        game.Press(KeyCode.Mouse0);
        var wall = game.Mod.State.Pieces.Single(p => p.Kind == PieceKind.Wall);
        Assert.Equal((1, 0, 1, false), (wall.X, wall.Z, wall.Rotation, wall.FreePlaced));
        game.Player.transform.rotation = Quaternion.Euler(Mathf.Atan2(1.7f, 2f) * Mathf.Rad2Deg, 0, 0);
        game.Press(KeyCode.Q);
        game.Press(KeyCode.G);
        game.Press(KeyCode.Mouse0);
        Assert.Contains(game.Mod.State.Pieces, p => p.Kind == PieceKind.Wall && p.FreePlaced);
    }

    [Fact] // M9
    public void ADeliveryBayBecomesALoadingDockOfItsBase()
    {
        var bay = new Piece { Id = G(), Kind = PieceKind.DeliverySpot, DockSlot = 0 };
        var (game, a) = Start((w, a) =>
        {
            var at = new Anchor { Id = bay.AnchorId = G(), PropertyCode = a.PropertyCode, X = 12 };
            w.Anchors.Add(at);
            w.Pieces.Add(bay);
        });
        using var _ = game;
        var property = Resources.FindObjectsOfTypeAll<Il2CppScheduleOne.Property.Property>().Single(p => p.PropertyCode == a.PropertyCode);
        Assert.Same(game.Mod.Deliveries!.Bays[bay.Id].Dock, Assert.Single(property.LoadingDocks));
    }

    [Fact] // M10
    public void TheHostSweepsAnUnusedGardenPatchNobodyStandsBy()
    {
        Piece Patch(Anchor a, int x, int z) { var p = P(a, PieceKind.GardenPatch, x: x, z: z); p.FoundationHeight = 0.25f; return p; }
        var (game, _) = Start((w, a) => w.Pieces.AddRange([Patch(a, 4, 0), Patch(a, 0, -1)]));
        using var _ = game;
        Time.Advance(50);
        game.Frames(1);
        Assert.Equal([(0, -1)], game.Mod.State.Pieces.Where(Rules.IsGardenPatch).Select(p => (p.X, p.Z)));
    }

    [Fact] // M11
    public void RemovingAPieceRefundsItsKit()
    {
        var (game, _) = Start((w, a) => w.Pieces.Add(P(a, PieceKind.Wall)));
        using var _ = game;
        var wall = game.Mod.State.Pieces.Single(p => p.Kind == PieceKind.Wall);
        var request = Request(game, "remove", wall.Id);
        request.Expected = Codec.Hash(Codec.Encode(wall));
        Assert.True(game.Mod.ProcessRequest(request).Accepted);
        Assert.DoesNotContain(game.Mod.State.Pieces, p => p.Kind == PieceKind.Wall);
        Assert.Equal(1u, Kits(PieceKind.Wall));
    }

    [Fact] // M11: the returned kit needs a free hotbar slot; the cash slot takes cash only
    public void ARemovalWhoseKitHasNoRoomIsRefused()
    {
        var (game, _) = Start((w, a) => w.Pieces.Add(P(a, PieceKind.Wall)));
        using var _ = game;
        var floor = CommerceCatalog.Definitions[CommerceCatalog.ItemId(PieceKind.Floor, BuildStyle.Timber)];
        Kits(PieceKind.Floor, add: floor.StackLimit * (PlayerInventory.InventorySlotCount - 1));
        var wall = game.Mod.State.Pieces.Single(p => p.Kind == PieceKind.Wall);
        var reply = game.Mod.ProcessRequest(Request(game, "remove", wall.Id));
        Assert.Equal((false, "Your inventory is full. Make room for the returned kit."), (reply.Accepted, reply.Reason));
        Assert.Contains(wall, game.Mod.State.Pieces);
    }

    [Fact] // M12
    public void MoveAndMaterialChangeEditThePieceAndTradeKits()
    {
        var (game, _) = Start((w, a) => w.Pieces.Add(P(a, PieceKind.Wall)));
        using var _ = game;
        Kits(PieceKind.Wall, BuildStyle.Brick, add: 1);
        Piece Edit(Action<Piece> change)
        {
            var wall = game.Mod.State.Pieces.Single(p => p.Kind == PieceKind.Wall);
            var edited = wall.Copy();
            change(edited);
            var request = Request(game, "edit", wall.Id, edited);
            request.Expected = Codec.Hash(Codec.Encode(wall));
            Assert.True(game.Mod.ProcessRequest(request).Accepted);
            return game.Mod.State.Pieces.Single(p => p.Id == wall.Id);
        }
        Assert.Equal((1, 1u), (Edit(p => { p.X = 1; p.Rotation = 1; }).X, Kits(PieceKind.Wall, BuildStyle.Brick)));
        Assert.Equal(BuildStyle.Brick, Edit(p => p.Style = BuildStyle.Brick).Style);
        Assert.Equal((0u, 1u), (Kits(PieceKind.Wall, BuildStyle.Brick), Kits(PieceKind.Wall)));
    }

    [Fact] // M12: the host's kit and reach checks
    public void TheHostRefusesAnEditWithoutItsKitOrFromAfar()
    {
        var (game, _) = Start((w, a) => w.Pieces.Add(P(a, PieceKind.Wall)));
        using var _ = game;
        var wall = game.Mod.State.Pieces.Single(p => p.Kind == PieceKind.Wall);
        string Refused(Action<Piece> change)
        {
            var edited = wall.Copy();
            change(edited);
            var reply = game.Mod.ProcessRequest(Request(game, "edit", wall.Id, edited));
            Assert.False(reply.Accepted);
            return reply.Reason;
        }
        Assert.StartsWith("Out of ", Refused(p => p.Style = BuildStyle.Concrete));
        game.Player.transform.position = new Vector3(40, 0, 0);
        Assert.Equal("That piece is out of reach.", Refused(p => p.Rotation = 2));
        Assert.Equal(BuildStyle.Timber, game.Mod.State.Pieces.Single(p => p.Id == wall.Id).Style);
    }

    [Fact] // M9: dock slots
    public void BaysTakeTheLowestFreeSlotOfTheirPropertyUpToSixteen()
    {
        var (w, a, _, _) = Base();
        var other = new Anchor { Id = G(), PropertyCode = "motel" };
        w.Anchors.Add(other);
        Piece Bay(Anchor at, int slot) => new() { Id = G(), AnchorId = at.Id, Kind = PieceKind.DeliverySpot, DockSlot = slot };
        w.Pieces.AddRange([Bay(a, 0), Bay(a, 2), Bay(other, 1)]);
        Assert.Equal((1, 0), (DeliverySpots.NextSlot(w, Code), DeliverySpots.NextSlot(w, "motel")));
        w.Pieces.AddRange(Enumerable.Range(0, 16).Select(i => Bay(a, i)));
        Assert.Equal(-1, DeliverySpots.NextSlot(w, Code));
    }
}
