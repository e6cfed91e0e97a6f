using UnityEngine;
using UnityEngine.UI;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Tiles;
using Xunit;
using Object = UnityEngine.Object;
using static BaseBuilder.Tests.RulesApplyTests;

namespace BaseBuilder.Tests;

// M29-M33: the management window and what a base offers, through the mod's start.
public class BaseJobTests
{
    static Anchor A(Game g) => g.Mod.State.Anchors[0];

    // A game whose save holds one custom base.
    internal static Game WithBase(Action<World> more = null)
    {
        var (w, a, _, _) = Base();
        a.PropertyCode = CustomProperties.Code(a);
        more?.Invoke(w);
        return new(save: w);
    }

    internal static void Click(string name) => GameObject.Find(name).GetComponent<Button>().onClick.Invoke();

    [Fact] // M29
    public void F10OpensTheBasesPageAndTheNavShowsTheOthers()
    {
        using var game = WithBase();
        game.Press(KeyCode.F10);
        Assert.Equal("Home", GameObject.Find("Base 0/Name").GetComponent<Il2CppTMPro.TextMeshProUGUI>().text);
        Click("Nav Settings");
        Assert.Null(GameObject.Find("Base 0"));
        Assert.NotNull(GameObject.Find("Settings tabs/PRICES"));
    }

    [Fact] // M30
    public void TheAccessTabSetsWhoMayBuild()
    {
        using var game = WithBase();
        game.Press(KeyCode.F10);
        Click("ACCESS");
        Click("BUILD: Trusted");
        game.Frames(2);
        Assert.Equal(BaseAccess.Trusted, A(game).BuildAccess);
    }

    [Fact] // M31
    public void TheLightsSwitchTurnsTheBaseOff()
    {
        using var game = WithBase();
        game.Press(KeyCode.F10);
        Click("LIGHTS: ON");
        game.Frames(2);
        Assert.False(A(game).InteriorLightsOn);
    }

    [Fact] // M31: the switch on a wall of the base
    public void TheWallSwitchTogglesTheBaseLights()
    {
        using var game = WithBase(w => w.Pieces.Add(P(w.Anchors[0], PieceKind.LightSwitch)));
        Object.FindObjectsOfType<Il2CppScheduleOne.Interaction.InteractableObject>().Single(i => i.message == "Toggle lights").onInteractStart.Invoke();
        Assert.False(A(game).InteriorLightsOn);
    }

    [Fact] // M32
    public void WorkerDoorsOpenForAWorkerOfTheBaseAndCloseAfter()
    {
        using var game = WithBase();
        var a = A(game);
        var door = game.Mod.State.Pieces.Single(Rules.IsDoor);
        var (x, y, z) = Rules.Position(a, door);
        var worker = new GameObject("Worker").AddComponent<Il2CppScheduleOne.Employees.Employee>();
        worker.transform.position = new Vector3(x, y + 1, z + 2);
        Property.Properties.ToArray().Single(p => p.PropertyCode == a.PropertyCode).Employees.Add(worker);
        game.Frames(30);
        Assert.True(game.Mod.State.Pieces.Single(Rules.IsDoor).DoorOpen);
        // It closes 3 s after the last worker left, once no player is near either.
        worker.transform.position = game.Player.transform.position = new Vector3(100, 0, 100);
        game.Frames(150);
        Assert.True(game.Mod.State.Pieces.Single(Rules.IsDoor).DoorOpen);
        game.Frames(90);
        Assert.False(game.Mod.State.Pieces.Single(Rules.IsDoor).DoorOpen);
    }

    [Fact] // M33
    public void ABaseBecomesAnOwnedGamePropertyAroundItsPieces()
    {
        using var game = WithBase();
        var a = A(game);
        var p = Property.OwnedProperties.ToArray().Single(p => p.PropertyCode == a.PropertyCode);
        var (x, y, z) = Rules.Position(a, game.Mod.State.Pieces.Single(Rules.IsDoor));
        Assert.Equal(("Home", BuilderBalance.EmployeeCapacity), (p.PropertyName, p.EmployeeCapacity));
        Assert.True(p.DoBoundsContainPoint(new Vector3(x, y + 1, z)));
    }
}
