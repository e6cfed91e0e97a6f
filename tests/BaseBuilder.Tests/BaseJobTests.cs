/*
 * Drives the mod end to end through a Game started from a save that holds one custom base, by
 * pressing keys, clicking buttons found by name and letting frames pass, then reading the mod's
 * state back. WithBase builds that save from RulesApplyTests.Base, A picks out its base, and Click
 * presses a named button. The tests cover renaming, the management window's tabs and switches, the
 * worker doors and the game property that the base becomes.
 */
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Tiles;
using Xunit;
using Object = UnityEngine.Object;
using static BaseBuilder.Tests.RulesApplyTests;

namespace BaseBuilder.Tests;

// Renaming a base at a piece, the management window and what a base offers, through the mod's start.
public class BaseJobTests
{
    /// <summary>
    /// Every save built here holds one base, so the first anchor is that base.
    /// </summary>
    static Anchor A(Game g) => g.Mod.State.Anchors[0];

    // A game whose save holds one custom base.
    internal static Game WithBase(Action<World> more = null)
    {
        // Only the world and its anchor are needed; the floor and door that Base also returns are
        // dropped.
        var (w, a, _, _) = Base();
        // The code is set before the optional tweak runs and before the game starts, so the
        // started game can match the base to a game Property by PropertyCode, as the worker tests
        // do.
        a.PropertyCode = CustomProperties.Code(a);
        more?.Invoke(w);
        return new(save: w);
    }

    /// <summary>
    /// If no object of that name or path is found, or it has no Button, the call throws and the
    /// test fails.
    /// </summary>
    internal static void Click(string name) => GameObject.Find(name).GetComponent<Button>().onClick.Invoke();

    [Fact]
    public void F10OpensTheBasesPageAndTheNavShowsTheOthers()
    {
        using var game = WithBase();
        game.Press(KeyCode.F10);
        // "Base 0/Name" is a path: the Name child of the first entry in the bases list.
        Assert.Equal("Home", GameObject.Find("Base 0/Name").GetComponent<Il2CppTMPro.TextMeshProUGUI>().text);
        Click("Nav Settings");
        // Moving to Settings replaces the bases list, so its first entry is gone.
        Assert.Null(GameObject.Find("Base 0"));
        Assert.NotNull(GameObject.Find("Settings tabs/PRICES"));
    }

    [Fact]
    public void F2AtAPieceRenamesItsBase()
    {
        using var game = WithBase();
        game.Press(KeyCode.F2);
        Object.FindObjectsOfType<InputField>().Last().text = "Shed";
        Click("DONE");
        Assert.Equal("Shed", A(game).BaseName);
    }

    [Fact]
    public void TheAccessTabSetsWhoMayBuild()
    {
        using var game = WithBase();
        game.Press(KeyCode.F10);
        Click("ACCESS");
        Click("BUILD: Trusted");
        // The access level is read two frames after the click rather than right after it.
        game.Frames(2);
        Assert.Equal(BaseAccess.Trusted, A(game).BuildAccess);
    }

    [Fact]
    public void TheLightsSwitchTurnsTheBaseOff()
    {
        using var game = WithBase();
        game.Press(KeyCode.F10);
        Click("LIGHTS: ON");
        game.Frames(2);
        Assert.False(A(game).InteriorLightsOn);
    }

    [Fact] // The switch on a wall of the base
    public void TheWallSwitchTogglesTheBaseLights()
    {
        using var game = WithBase(w => w.Pieces.Add(P(w.Anchors[0], PieceKind.LightSwitch)));
        // Single fails unless exactly one interactable shows "Toggle lights", so the added
        // LightSwitch piece must create exactly one.
        Object.FindObjectsOfType<Il2CppScheduleOne.Interaction.InteractableObject>().Single(i => i.message == "Toggle lights").onInteractStart.Invoke();
        Assert.False(A(game).InteriorLightsOn);
    }

    [Fact]
    public void WorkerDoorsOpenForAWorkerOfTheBaseAndCloseAfter()
    {
        using var game = WithBase();
        var a = A(game);
        var door = game.Mod.State.Pieces.Single(Rules.IsDoor);
        var (x, y, z) = Rules.Position(a, door);
        // The worker stands 1 m above and 2 m along z from the door, close enough for the door to
        // open, and belongs to the property that matches the base.
        var worker = new GameObject("Worker").AddComponent<Il2CppScheduleOne.Employees.Employee>();
        worker.transform.position = new Vector3(x, y + 1, z + 2);
        Property.Properties.ToArray().Single(p => p.PropertyCode == a.PropertyCode).Employees.Add(worker);
        game.Frames(30);
        Assert.True(game.Mod.State.Pieces.Single(Rules.IsDoor).DoorOpen);
        // It closes 3 s after the last worker left, once no player is near either.
        worker.transform.position = game.Player.transform.position = new Vector3(100, 0, 100);
        // After 150 frames away the door must still be open, and after 90 more it must be shut, so
        // the 3 s close delay falls between those two checks.
        game.Frames(150);
        Assert.True(game.Mod.State.Pieces.Single(Rules.IsDoor).DoorOpen);
        game.Frames(90);
        Assert.False(game.Mod.State.Pieces.Single(Rules.IsDoor).DoorOpen);
    }

    [Fact]
    public void ABaseBecomesAnOwnedGamePropertyWhoseWorkersWaitAndWalkOnIt()
    {
        using var game = WithBase();
        var a = A(game);
        // The base must appear among OwnedProperties, not only Properties.
        var p = Property.OwnedProperties.ToArray().Single(p => p.PropertyCode == a.PropertyCode);
        var (x, y, z) = Rules.Position(a, game.Mod.State.Pieces.Single(Rules.IsDoor));
        Assert.Equal(("Home", BuilderBalance.EmployeeCapacity), (p.PropertyName, p.EmployeeCapacity));
        // A point 1 m above the door lies inside the property's bounds.
        Assert.True(p.DoBoundsContainPoint(new Vector3(x, y + 1, z)));
        // A botanist whose locker stands on the floor, and who is lifted 2 m off it.
        var locker = new GameObject("Locker").AddComponent<PlaceableStorageEntity>();
        locker.transform.position = new Vector3(1, 0, 1);
        var access = new GameObject("Access point").transform;
        access.position = new Vector3(1, 0.5f, 0.3f);
        locker.AccessPoints = new[] { access };
        var worker = new GameObject("Worker").AddComponent<Botanist>();
        worker.configuration = new BotanistConfiguration();
        worker.configuration.Home.SelectedObject = locker;
        worker.Movement = worker.gameObject.AddComponent<NPCMovement>();
        var agent = worker.Movement._agent = worker.gameObject.AddComponent<NavMeshAgent>();
        worker.transform.position = new Vector3(-1, 2, -1);
        p.Employees.Add(worker);
        game.Frames(70);
        // It waits on the floor beside its locker, facing away from it, and is set back onto the base's walking area.
        var spot = p.EmployeeIdlePoints[0];
        // Traced: the access point is at (1, 0.5, 0.3), so the wait spot keeps its x and z and
        // drops to the floor at y 0, giving (1, 0, 0.3).
        Assert.Equal(("Worker locker wait 0", new Vector3(1, 0, 0.3f)), (spot.name, spot.position));
        // The locker lies at z 1, north of the spot at z 0.3, so facing away from it means a yaw
        // of 180 degrees, checked to within 1 degree.
        Assert.Equal(180f, spot.eulerAngles.y, 1f);
        // The worker lifted to (-1, 2, -1) is set down to y 0 with x and z unchanged, and its
        // agent may walk only the one area whose bit is 1 << WalkArea.
        Assert.Equal((new Vector3(-1, 0, -1), 1 << CustomProperties.WalkArea), (worker.transform.position, agent.areaMask));
    }
}
