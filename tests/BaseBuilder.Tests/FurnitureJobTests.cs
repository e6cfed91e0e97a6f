/*
 * Exercises furniture on bases through the game's own systems in a test Game: placing items on
 * base floors and walls, seating, curtains, sinks, cupboards and the save button, and the access
 * rules that stop guests. Item builds a bare native buildable registered on a property, and Part
 * gives it a named child. Hang and the inline build steps pose the player to aim, start build
 * mode, press Mouse0 and stop it again. Most tests wait 40 frames before reading prompts or
 * interacting. The seat rules are checked as plain functions with no scene.
 */
using Il2CppScheduleOne;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.Tiles;
using UnityEngine;
using Xunit;
using Grid = Il2CppScheduleOne.Tiles.Grid;

namespace BaseBuilder.Tests;

// Furniture on bases, seating and working fixtures.
public class FurnitureJobTests
{
    /// <summary>
    /// Creates a bare native buildable of type T on a new GameObject named by id. It is initialized
    /// with a fresh GUID and an item whose definition carries only that id, then tied to home both
    /// through ParentProperty and in home's BuildableItems.
    /// </summary>
    static T Item<T>(string id, Property home) where T : BuildableItem
    {
        var item = new GameObject(id).AddComponent<T>();
        item.InitializeBuildableItem(new ItemInstance { Definition = new ItemDefinition { ID = id } }, Guid.NewGuid().ToString(), home.PropertyCode);
        item.ParentProperty = home;
        home.BuildableItems.Add(item);
        return item;
    }

    // The player's own home in the game's map.
    static Property Home() => Property.Properties.ToArray().Single(p => p != null && p.PropertyCode == ModHost.MainScene.PropertyCode);

    /// <summary>
    /// Adds an empty child with that name, kept in the item's local space, so that lookups of the
    /// item's children by name find it.
    /// </summary>
    static Transform Part(Component item, string name)
    {
        var part = new GameObject(name).transform;
        part.SetParent(item.transform, false);
        return part;
    }

    [Fact]
    public void RemovingFurnitureFromAnotherOwnersFloorIsRefusedUntilAllowed()
    {
        // The player is a guest, so access is decided by the accepted snapshot and not by the
        // host.
        using var game = new Game(host: false);
        var (w, a, floor, _) = RulesApplyTests.Base();
        (a.OwnerCode, a.RemoveAccess) = ("76561190000000009", BaseAccess.Owner);
        game.Mod.AcceptSnapshot(w);
        var grid = new GameObject("Floor grid").AddComponent<Grid>();
        // Giving the grid the floor piece's id as its GUID is what ties the table to the base.
        grid.SetGUID(new Il2CppSystem.Guid(floor.Id));
        var table = new GameObject("Table").AddComponent<GridItem>();
        table.OwnerGrid = grid;
        // Removal is refused while the base lets only its owner remove, and this player is not
        // that owner.
        table.Destroy();
        Assert.False(table.IsDestroyed);
        // The change to the live state applies on the next Destroy without a new snapshot.
        game.Mod.State.Anchors.Single().RemoveAccess = BaseAccess.Everyone;
        table.Destroy();
        Assert.True(table.IsDestroyed);
    }

    // A catalogue wall furnishing hung from build mode (started as equipping it starts it), aimed at the base wall
    // ahead of the player standing on the floor looking that way.
    static BuildableItem Hang(Game game, string id, float yaw)
    {
        // Build mode is started from the inventory slot that holds the item, so the item has to be
        // added first.
        PlayerInventory.Instance.AddItemToInventory(FurnitureCatalog.Items[id].GetDefaultInstance(1));
        // At a height of 1.5 m and pitch 0, the yaw alone picks the wall. In these tests, 180
        // faces the wall at rotation 2.
        game.Player.transform.SetPositionAndRotation(new Vector3(0, 1.5f, 0), Quaternion.Euler(0, yaw, 0));
        var builder = BuildManager.Instance;
        builder.StartBuilding(PlayerInventory.Instance.GetAllInventorySlots().ToArray().First(s => s.ItemInstance?.ID == id).ItemInstance);
        game.Press(KeyCode.Mouse0);
        builder.StopBuilding();
        // Single fails if no initialized item with that id was hung, or if more than one was.
        return UnityEngine.Object.FindObjectsOfType<SurfaceItem>().Single(i => i.Initialized && i.ItemInstance.ID == id);
    }

    [Fact]
    public void CurtainsHungOnABaseWallOpenThroughTheHostAndASinkFillsTheCanInHand()
    {
        var (w, a, _, _) = SaveJobTests.Base();
        w.Pieces.Add(RulesApplyTests.P(a, PieceKind.Wall, rotation: 2));
        using var game = new Game(save: w);
        var curtains = Hang(game, "bb_decor_curtains_original", 180);
        var left = curtains.GetComponentsInChildren<Transform>(true).Single(t => t.name == "CurtainLeft");
        // The closed curtain's width, used as the baseline for the ratio after it opens.
        float closed = left.localScale.x;
        // A kitchen sink built on the floor ahead from build mode.
        game.Player.transform.SetPositionAndRotation(new Vector3(0, 1.7f, 0), Quaternion.Euler(50, 0, 0));
        BuildManager.Instance.StartBuilding(FurnitureCatalog.Items["bb_decor_kitchensink_original"].GetDefaultInstance(1));
        game.Press(KeyCode.Mouse0);
        BuildManager.Instance.StopBuilding();
        var sink = UnityEngine.Object.FindObjectsOfType<GridItem>().Single(i => i.Initialized && i.ItemInstance.ID == "bb_decor_kitchensink_original");
        var can = (WaterContainerInstance)Registry.GetItem("wateringcan").GetDefaultInstance();
        // The can goes into hotbar slot 0, which is selected, so it is the item in hand when the
        // tap is used.
        var hand = (HotbarSlot)PlayerInventory.Instance.IndexAllSlots(0);
        hand.IsSelected = true;
        hand.SetStoredItem(can);
        game.Frames(40);
        var prompt = curtains.GetComponentInChildren<InteractableObject>();
        // Closed curtains offer Open. Opening them records them as open in the host's state under
        // their GUID, and the prompt then reads Close.
        Assert.Equal("Open", prompt.message);
        prompt.onInteractStart.Invoke();
        game.Frames(40);
        Assert.True(game.Mod.State.HomeOpen[curtains.GUID.ToString()]);
        Assert.Equal("Close", prompt.message);
        // When open, the left curtain is 17% of its closed width on x.
        Assert.Equal(0.17f, left.localScale.x / closed, 3);
        sink.GetComponentInChildren<Tap>().Interacted();
        // One use of the tap fills the can in hand to 2.
        Assert.Equal(2f, can.CurrentFillAmount);
        // A kitchen cupboard built on the floor to the east from build mode; the key press on it opens it to the owner.
        game.Player.transform.rotation = Quaternion.Euler(50, 90, 0);
        BuildManager.Instance.StartBuilding(FurnitureCatalog.Items["bb_decor_kitchencupboard_original"].GetDefaultInstance(1));
        game.Press(KeyCode.Mouse0);
        BuildManager.Instance.StopBuilding();
        var cupboard = UnityEngine.Object.FindObjectsOfType<PlaceableStorageEntity>().Single(i => i.Initialized && i.ItemInstance.ID == "bb_decor_kitchencupboard_original");
        game.Frames(40);
        cupboard.GetComponentInChildren<StorageEntityInteractable>().StartInteract();
        // Opening the cupboard makes this player its storage's current accessor.
        Assert.Equal(game.Player, cupboard.StorageEntity.CurrentPlayerAccessor);
    }

    [Fact]
    public void SitPromptSeatsThePlayerAndBlocksCrouchAndPickUpUntilSpace()
    {
        using var game = new Game();
        var movement = game.Player.GetComponent<PlayerMovement>();
        // A native armchair on the player's own home still gets a Sit prompt.
        var chair = Item<BuildableItem>("bb_decor_armchair_grey", Home());
        game.Frames(40);
        var prompt = chair.GetComponent<InteractableObject>();
        Assert.Equal("Sit", prompt.message);
        prompt.onInteractStart.Invoke();
        Assert.True(FurnitureSeating.IsSeated);
        movement.TryToggleCrouch();
        Assert.False(movement.IsCrouched);
        // An occupied chair refuses to be picked up and gives the reason.
        Assert.False(chair.CanBePickedUp(out var why));
        Assert.Equal("Stand up before picking up an occupied chair.", why);
        game.Frames(30);
        game.Press(KeyCode.Space);
        Assert.False(FurnitureSeating.IsSeated);
        // Space stands the player up again, back on the ground near y 0.
        Assert.InRange(game.Player.transform.position.y, 0f, 0.1f);
    }

    [Fact] // A guest uses another owner's furnishings only once the owner grants building
    public void AGuestMaySitOnABaseChairOnlyWithTheOwnersGrant()
    {
        using var game = new Game(host: false);
        var (w, a, floor, _) = RulesApplyTests.Base();
        (a.OwnerCode, a.BuildAccess) = ("76561190000000009", BaseAccess.Owner);
        // This base belongs to another owner, and only that owner may build.
        game.Mod.AcceptSnapshot(w);
        var chair = Item<GridItem>("bb_decor_armchair_grey", Home());
        chair.OwnerGrid = new GameObject("Floor grid").AddComponent<Grid>();
        chair.OwnerGrid.SetGUID(new Il2CppSystem.Guid(floor.Id));
        game.Frames(40);
        var prompt = chair.GetComponent<InteractableObject>();
        // Without build access, the guest's interaction does not seat them.
        prompt.onInteractStart.Invoke();
        Assert.False(FurnitureSeating.IsSeated);
        // Granting build access to everyone lets the same prompt seat the guest.
        game.Mod.State.Anchors.Single().BuildAccess = BaseAccess.Everyone;
        prompt.onInteractStart.Invoke();
        Assert.True(FurnitureSeating.IsSeated);
    }

    [Fact] // A click builds the aimed furnishing on the base floor; a taken tile or a bad request is refused first
    public void FurnitureIsBuiltOnABaseFloorAndRefusedOnATakenTile()
    {
        var (w, a, floor, _) = SaveJobTests.Base();
        using var game = new Game(save: w);
        game.Player.transform.SetPositionAndRotation(new Vector3(0, 1.7f, 0), Quaternion.Euler(50, 0, 0));
        var home = Property.Properties.ToArray().Single(p => p.PropertyCode == a.PropertyCode);
        var builder = BuildManager.Instance;
        // The finally block stops build mode even when an assertion fails.
        try
        {
            builder.StartBuilding(FurnitureCatalog.Items["bb_decor_desk_original"].GetDefaultInstance(1));
            game.Press(KeyCode.Mouse0);
            // The click puts exactly one item on the property, and that item is a GridItem.
            var desk = Assert.IsAssignableFrom<GridItem>(Assert.Single(home.BuildableItems.ToArray()));
            var tile = desk.OwnerGrid.GetTile(new Coordinate((int)desk._originCoordinate.x, (int)desk._originCoordinate.y));
            // The grid's GUID is the floor piece's id, and the desk's origin footprint sits on the
            // origin tile.
            Assert.Equal((floor.Id, tile.transform.position), (desk.OwnerGrid.GUID.ToString(), desk.OriginFootprint.transform.position));
            Assert.True(tile.OccupantTiles.ToArray().Single().transform.IsChildOf(desk.transform));
            // A second click at the same aim hits the taken tile. It is refused with a notice, and
            // the count stays at one.
            game.Press(KeyCode.Mouse0);
            Assert.Equal("The whole item needs clear floor underneath it.", SaveJobTests.Notice(game.Mod));
            Assert.Single(home.BuildableItems.ToArray());
            // Calls ValidateGrid directly with a desk item, asserts that it refuses, and returns
            // the reason.
            string Why(Grid grid, float x, int rotation)
            {
                var item = new ItemInstance { Definition = new ItemDefinition { ID = "bb_decor_desk_original" } };
                Assert.False(NativeFurnishingAuthority.ValidateGrid(item, grid, new Vector2(x, 0), rotation, null, out var why, true));
                return why;
            }
            // A null grid is refused before the coordinates are looked at.
            Assert.Equal("The supporting floor is unavailable.", Why(null, 1.5f, 0));
            // Rotation 45 and x 4096 both fail the coordinate check.
            Assert.Equal("Invalid furniture placement coordinates.", Why(desk.OwnerGrid, 1, 45));
            Assert.Equal("Invalid furniture placement coordinates.", Why(desk.OwnerGrid, 4096, 0));
            // At x 1.5 with rotation 90, the coordinates pass, but the desk's footprint message
            // comes back instead.
            Assert.Equal("The furniture has no compatible native footprint.", Why(desk.OwnerGrid, 1.5f, 90));
        }
        finally { builder.StopBuilding(); }
    }

    [Fact] // A click hangs the aimed wall furnishing on the base wall, against its face; a second one there is refused
    public void AWallFurnishingHangsOnABaseWallAndASecondOneThereIsRefused()
    {
        var (w, a, _, _) = SaveJobTests.Base();
        var wall = RulesApplyTests.P(a, PieceKind.Wall, rotation: 2);
        w.Pieces.Add(wall);
        using var game = new Game(save: w);
        var home = Property.Properties.ToArray().Single(p => p.PropertyCode == a.PropertyCode);
        var builder = BuildManager.Instance;
        var mirror = FurnitureCatalog.Items["bb_decor_mirror_original"];
        // Two mirrors, so that the refused second attempt still has one to use.
        PlayerInventory.Instance.AddItemToInventory(mirror.GetDefaultInstance(2));
        // Standing on the floor, looking straight at the wall on its south edge.
        game.Player.transform.SetPositionAndRotation(new Vector3(0, 1.5f, 0), Quaternion.Euler(0, 180, 0));
        try
        {
            // Build mode starts from the first inventory slot, which holds the mirrors.
            builder.StartBuilding(PlayerInventory.Instance.IndexAllSlots(0).ItemInstance);
            game.Press(KeyCode.Mouse0);
            var hung = Assert.IsAssignableFrom<SurfaceItem>(Assert.Single(home.BuildableItems.ToArray()));
            // The mirror's parent surface is the wall piece, matched by id.
            Assert.Equal(wall.Id, hung.ParentSurface.GUID.ToString());
            // Where the crosshair meets the wall's inner face (0.12 m off its middle), facing into the room, and stood
            // off past the timber that stands proud of that face.
            var local = hung.ParentSurface.transform.InverseTransformPoint(hung.transform.position);
            // In the wall's local space, the mirror is centred on x 0 at the aimed height of 1.5.
            Assert.Equal((0f, 1.5f), (MathF.Round(local.x, 3), MathF.Round(local.y, 3)));
            Assert.InRange(2 - local.z, 0.125f, 0.17f);
            // Its forward points along +z, into the room.
            Assert.Equal(1f, Vector3.Dot(hung.transform.forward, Vector3.forward), 3);
            // Hanging one used one of the two mirrors.
            Assert.Equal(1u, PlayerInventory.Instance.GetAmountOfItem(mirror.ID));
            // Aiming at the wall just past its side, the next one would overlap it.
            game.Player.transform.position += Vector3.right * (mirror.BuiltItem.BoundingCollider.size.x / 2 + 0.05f);
            game.Press(KeyCode.Mouse0);
            Assert.Equal("The wall furnishing would overlap another object.", SaveJobTests.Notice(game.Mod));
            Assert.Single(home.BuildableItems.ToArray());
        }
        finally { builder.StopBuilding(); }
    }

    [Fact] // Which seats exist, how many people fit, and who yields a shared seat
    public void SeatRulesNameFamiliesCountSeatsAndPickOneLoser()
    {
        // The family is read from the id: a bench id gives "bench", and "benchx" is not a family,
        // so it gives an empty string.
        Assert.Equal("bench", FurnitureSeatRules.Family("bb_decor_bench_oak"));
        Assert.Equal("", FurnitureSeatRules.Family("bb_decor_benchx_oak"));
        // A sofa with a size of 1.3 seats two, and NaN falls back to one. An armchair seats one
        // even at 2.
        Assert.Equal(2, FurnitureSeatRules.Count("sofa", 1.3f));
        Assert.Equal(1, FurnitureSeatRules.Count("sofa", float.NaN));
        Assert.Equal(1, FurnitureSeatRules.Count("armchair", 2f));
        // Exactly one of the two ids loses a shared seat, whichever order they come in.
        Assert.NotEqual(FurnitureSeatRules.LosesConflict("1", "2"), FurnitureSeatRules.LosesConflict("2", "1"));
        // With .3 and .5 as the fourth and fifth arguments the seat counts as occupied; with 0 and
        // .8 it does not.
        Assert.True(FurnitureSeatRules.Occupied(0, 0, 0, .3f, .5f, 0));
        Assert.False(FurnitureSeatRules.Occupied(0, 0, 0, 0, .8f, 0));
    }

    [Fact] // The save button hung on a base wall is a save point for the host
    public void TheSaveButtonHungOnABaseWallSavesTheGame()
    {
        var (w, a, _, _) = SaveJobTests.Base();
        w.Pieces.Add(RulesApplyTests.P(a, PieceKind.Wall, rotation: 2));
        using var game = new Game(save: w);
        var button = Hang(game, NativeSaveStations.ItemId, 180);
        int saves = 0;
        // Completed saves are counted through SaveManager's onSaveComplete event.
        SaveManager.Instance.onSaveComplete.AddListener((UnityEngine.Events.UnityAction)(() => saves++));
        game.Frames(40);
        var point = button.GetComponentInChildren<SavePoint>();
        // The message is cleared first, so the check below shows the host's hover sets no refusal
        // text.
        point.IntObj.SetMessage("");
        point.Hovered();
        point.Interacted();
        // The host's press saves once and leaves the message empty.
        Assert.Equal(("", 1), (point.IntObj.message, saves));
    }

    [Fact] // A guest's press on the wall save button is refused
    public void TheSaveButtonRefusesAGuest()
    {
        using var game = new Game(host: false);
        // A guest with an empty world, so the button stands on the home property, not on a base.
        game.Mod.AcceptSnapshot(new World());
        var button = Item<BuildableItem>(NativeSaveStations.ItemId, Home());
        // Gives the bare item a child named Button with a BoxCollider.
        Part(button, "Button").gameObject.AddComponent<BoxCollider>();
        int saves = 0;
        SaveManager.Instance.onSaveComplete.AddListener((UnityEngine.Events.UnityAction)(() => saves++));
        game.Frames(40);
        var point = button.GetComponentInChildren<SavePoint>();
        point.Hovered();
        point.Interacted();
        // The guest's hover sets the refusal message, and no save completes.
        Assert.Equal(("Only the host can save the game", 0), (point.IntObj.message, saves));
    }
}
