using Il2CppScheduleOne.AvatarFramework.Animation;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Property;
using UnityEngine;
using Xunit;
using Grid = Il2CppScheduleOne.Tiles.Grid;

namespace BaseBuilder.Tests;

// M39-M41: furniture on bases, seating and working fixtures.
public class FurnitureJobTests
{
    static T Item<T>(string id, Property home) where T : BuildableItem
    {
        var item = new GameObject(id).AddComponent<T>();
        item.InitializeBuildableItem(new ItemInstance { Definition = new ItemDefinition { ID = id } }, Guid.NewGuid().ToString(), home.PropertyCode);
        item.ParentProperty = home;
        home.BuildableItems.Add(item);
        return item;
    }

    static Property Home()
    {
        var home = new GameObject("Home").AddComponent<Property>();
        home.IsOwned = true;
        return home;
    }

    static Transform Part(Component item, string name)
    {
        var part = new GameObject(name).transform;
        part.SetParent(item.transform, false);
        return part;
    }

    [Fact] // M39
    public void RemovingFurnitureFromAnotherOwnersFloorIsRefusedUntilAllowed()
    {
        using var game = new Game(host: false);
        var (w, a, floor, _) = RulesApplyTests.Base();
        (a.OwnerCode, a.RemoveAccess) = ("76561190000000009", BaseAccess.Owner);
        game.Mod.AcceptSnapshot(w);
        var grid = new GameObject("Floor grid").AddComponent<Grid>();
        grid.SetGUID(new Il2CppSystem.Guid(floor.Id));
        var table = new GameObject("Table").AddComponent<GridItem>();
        table.OwnerGrid = grid;
        table.Destroy();
        Assert.False(table.IsDestroyed);
        game.Mod.State.Anchors.Single().RemoveAccess = BaseAccess.Everyone;
        table.Destroy();
        Assert.True(table.IsDestroyed);
    }

    [Fact] // M41
    public void CurtainsOpenThroughTheHostAndShrinkAside()
    {
        using var game = new Game();
        var curtains = Item<BuildableItem>("bb_decor_curtains_grey", Home());
        var left = Part(curtains, "CurtainLeft");
        Part(curtains, "CurtainRight");
        Part(curtains, "Curtain pole").gameObject.AddComponent<BoxCollider>();
        game.Frames(40);
        var prompt = curtains.GetComponentInChildren<InteractableObject>();
        Assert.Equal("Open", prompt.message);
        prompt.onInteractStart.Invoke();
        game.Frames(40);
        Assert.True(game.Mod.State.HomeOpen[curtains.GUID.ToString()]);
        Assert.Equal("Close", prompt.message);
        Assert.Equal(0.17f, left.localScale.x, 3);
    }

    [Fact] // M40
    public void SitPromptSeatsThePlayerAndBlocksCrouchAndPickUp()
    {
        using var game = new Game();
        var movement = game.Player.GetComponent<PlayerMovement>();
        movement.Controller = game.Player.gameObject.AddComponent<CharacterController>();
        game.Player._animation = game.Player.gameObject.AddComponent<AvatarAnimation>();
        game.Player._animation._animator = game.Player.gameObject.AddComponent<Animator>();
        var chair = Item<BuildableItem>("bb_decor_armchair_grey", Home());
        game.Frames(40);
        var prompt = chair.GetComponent<InteractableObject>();
        Assert.Equal("Sit", prompt.message);
        prompt.onInteractStart.Invoke();
        Assert.True(FurnitureSeating.IsSeated);
        movement.TryToggleCrouch();
        Assert.False(movement.IsCrouched);
        Assert.False(chair.CanBePickedUp(out var why));
        Assert.Equal("Stand up before picking up an occupied chair.", why);
    }

    [Fact] // M40/M41: a guest uses another owner's furnishings only once the owner grants building
    public void AGuestMaySitOnABaseChairOnlyWithTheOwnersGrant()
    {
        using var game = new Game(host: false);
        game.Player.GetComponent<PlayerMovement>().Controller = game.Player.gameObject.AddComponent<CharacterController>();
        var (w, a, floor, _) = RulesApplyTests.Base();
        (a.OwnerCode, a.BuildAccess) = ("76561190000000009", BaseAccess.Owner);
        game.Mod.AcceptSnapshot(w);
        var chair = Item<GridItem>("bb_decor_armchair_grey", Home());
        chair.OwnerGrid = new GameObject("Floor grid").AddComponent<Grid>();
        chair.OwnerGrid.SetGUID(new Il2CppSystem.Guid(floor.Id));
        game.Frames(40);
        var prompt = chair.GetComponent<InteractableObject>();
        prompt.onInteractStart.Invoke();
        Assert.False(FurnitureSeating.IsSeated);
        game.Mod.State.Anchors.Single().BuildAccess = BaseAccess.Everyone;
        prompt.onInteractStart.Invoke();
        Assert.True(FurnitureSeating.IsSeated);
    }

    [Fact] // M39: the host refuses off-grid or footless furniture before any native placement
    public void GridPlacementRefusesBadCoordinatesAndMissingFootprints()
    {
        using var game = new Game();
        var item = new ItemInstance { Definition = new ItemDefinition { ID = "bb_decor_table_oak" } };
        var grid = new GameObject("Grid").AddComponent<Grid>();
        string Why(Grid g, float x, int rotation)
        {
            Assert.False(NativeFurnishingAuthority.ValidateGrid(item, g, new Vector2(x, 0), rotation, null, out var why, true));
            return why;
        }
        Assert.Equal("The supporting floor is unavailable.", Why(null, 1.5f, 0));
        Assert.Equal("Invalid furniture placement coordinates.", Why(grid, 1, 45));
        Assert.Equal("Invalid furniture placement coordinates.", Why(grid, 4096, 0));
        Assert.Equal("The furniture has no compatible native footprint.", Why(grid, 1.5f, 90));
        Assert.True(NativeFurnishingAuthority.ValidateGrid(item, grid, new Vector2(1, 0), 0, null, out _));
    }

    [Fact] // M40: which seats exist, how many people fit, and who yields a shared seat
    public void SeatRulesNameFamiliesCountSeatsAndPickOneLoser()
    {
        Assert.Equal("bench", FurnitureSeatRules.Family("bb_decor_bench_oak"));
        Assert.Equal("", FurnitureSeatRules.Family("bb_decor_benchx_oak"));
        Assert.Equal(2, FurnitureSeatRules.Count("sofa", 1.3f));
        Assert.Equal(1, FurnitureSeatRules.Count("sofa", float.NaN));
        Assert.Equal(1, FurnitureSeatRules.Count("armchair", 2f));
        Assert.NotEqual(FurnitureSeatRules.LosesConflict("1", "2"), FurnitureSeatRules.LosesConflict("2", "1"));
        Assert.True(FurnitureSeatRules.Occupied(0, 0, 0, .3f, .5f, 0));
        Assert.False(FurnitureSeatRules.Occupied(0, 0, 0, 0, .8f, 0));
    }

    [Theory] // M41: the wall intercom is a save point for the host only
    [InlineData(true, "")]
    [InlineData(false, "Only the host can save the game")]
    public void TheIntercomSavesForTheHostOnly(bool host, string refusal)
    {
        using var game = new Game(host);
        game.Mod.AcceptSnapshot(new World());
        var button = Item<BuildableItem>(NativeSaveStations.ItemId, Home());
        Part(button, "Button").gameObject.AddComponent<BoxCollider>();
        int saves = 0;
        SaveManager.Instance.onSaveComplete.AddListener((UnityEngine.Events.UnityAction)(() => saves++));
        game.Frames(40);
        var point = button.GetComponentInChildren<SavePoint>();
        point.IntObj.SetMessage("");
        point.Hovered();
        point.Interacted();
        Assert.Equal(refusal, point.IntObj.message);
        Assert.Equal(host ? 1 : 0, saves);
    }
}
