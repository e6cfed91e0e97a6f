#nullable enable
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Tiles;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static BaseBuilder.Tests.RulesApplyTests;

namespace BaseBuilder.Tests;

// Painting, undo, naming and the ground, through the mod's start.
public class SurfaceAndGroundJobTests
{
    // One custom base of the local player at the origin: a floor with a door on its north edge.
    internal static (World W, Anchor A, Piece Floor, Piece Door) Home(string name = "Home")
    {
        var (w, a, floor, door) = Base();
        a.PropertyCode = CustomProperties.Code(a);
        a.BaseName = name;
        return (w, a, floor, door);
    }

    // The game with the world saved.
    internal static Game Start(World w, Action<Game>? more = null) => new(beforeLoad: more, save: w);

    internal static void Click(string name) => UnityEngine.Object.FindObjectsOfType<Button>().Last(b => b.name == name).onClick.Invoke();

    internal static void Enter(string text) => UnityEngine.Object.FindObjectsOfType<InputField>().Last().text = text;

    internal static bool Shown(string text) => UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>().Any(t => t.text.Contains(text));

    const string Me = "76561190000000001";

    static Piece Find(Game g, string id) => g.Mod.State.Pieces.Single(p => p.Id == id);

    // The paint tab of the palette: a finish and a colour, then a click on the floor under the crosshair.
    static void PaintAimed(Game g, string finish, string color)
    {
        g.Press(KeyCode.F9);
        Click("Paint tab");
        Click(finish);
        Click("Colour " + color);
        Click("PAINT PIECES");
        g.Press(KeyCode.Mouse0);
    }

    [Fact]
    public void PaintIsUndoneByCtrlZAndByTheMenu()
    {
        // The base stands on the ground, its floor 0.24 m up.
        var (w, a, floor, _) = Home();
        a.Y = 0.24f;
        using var game = Start(w);
        PaintAimed(game, "Stripes", "73827B");
        Assert.Equal(((PaintPattern?)PaintPattern.Stripes, "73827B"), (Find(game, floor.Id).InsidePaint, Find(game, floor.Id).InsideColor));
        Assert.Null(Find(game, floor.Id).OutsidePaint);
        PaintAimed(game, "Stripes", "416C73");
        Assert.Equal("416C73", Find(game, floor.Id).InsideColor);
        game.Press(KeyCode.LeftControl, KeyCode.Z);
        Assert.Equal("73827B", Find(game, floor.Id).InsideColor);
        game.Press(KeyCode.F10);
        Click("UNDO LAST EDIT");
        Assert.Null(Find(game, floor.Id).InsidePaint);
        game.Press(KeyCode.F10);
        Click("UNDO LAST EDIT");
        game.Frames(1);
        Assert.True(Shown("Nothing to undo"));
    }

    [Fact]
    public void TheBasesPageRenamesTheBase()
    {
        var (w, _, _, _) = Home();
        using var game = Start(w);
        game.Press(KeyCode.F10);
        Click("RENAME");
        Enter(" Shed ");
        Click("DONE");
        Assert.Equal("Shed", game.Mod.State.Anchors[0].BaseName);
    }

    [Fact]
    public void BasesSharingANameAreRenamedAtLoad()
    {
        var (w, _, _, _) = Home();
        var (other, b, _, _) = Home();
        b.X = 40;
        w.Anchors.Add(b);
        w.Pieces.AddRange(other.Pieces);
        using var game = Start(w);
        Assert.Equal(["Home", "Home 2"], game.Mod.State.Anchors.Select(a => a.BaseName).Order());
        Assert.True(Shown("now called \"Home 2\""));
    }

    [Fact]
    public void GroundworkLaysAPaidPatchUntilCtrlZInTheToolRestoresIt()
    {
        // The base just ahead of where the player aims has its floor level 0.5 m above the flat ground.
        var (w, a, _, _) = Home();
        (a.Y, a.Z) = (0.74f, 4);
        try
        {
            using var game = Start(w, _ => BuilderBalance.SetGroundShaping(true));
            var bank = UnityEngine.Object.FindObjectOfType<MoneyManager>();
            var terrain = Terrain.activeTerrains.Single(t => t.name == "Terrain");
            float Ground(float z = 0) => terrain.SampleHeight(new Vector3(0, 0, z)) + terrain.transform.position.y;
            game.Press(KeyCode.F9);
            Click("GROUNDWORK");
            // Shift levels the aimed ground with the floor nearby.
            game.Press(KeyCode.LeftShift, KeyCode.Mouse0);
            var patch = Assert.Single(game.Mod.State.Groundwork);
            Assert.Equal((0.5f, Me), (patch.Height, patch.OwnerCode));
            // The ground at the player's feet lies inside the patch.
            Assert.Equal(0.5f, Ground(), 0.02f);
            // At least the 2 m circle is raised, at £1 a square metre.
            float paid = 5000 - bank.onlineBalance;
            Assert.InRange(paid, 4 * MathF.PI, 100);
            Assert.True(Shown($"Ground levelled: {SettingRules.Money(paid)} from the bank."));
            game.Press(KeyCode.LeftControl, KeyCode.Z);
            Assert.Empty(game.Mod.State.Groundwork);
            Assert.Equal(0f, Ground(), 0.02f);
            // A drag let go while aiming at the sky keeps no level: the next click, on the flat ground behind, stamps it flat.
            game.Frames(1, KeyCode.LeftShift, KeyCode.Mouse0);
            game.Player.transform.rotation = Quaternion.Euler(-60, 0, 0);
            game.Frames(1);
            game.Player.transform.rotation = Quaternion.Euler(Mathf.Atan2(1.7f, 4f) * Mathf.Rad2Deg, 180, 0);
            game.Press(KeyCode.Mouse0);
            Assert.Equal(0f, Ground(-4), 0.02f);
        }
        finally { BuilderBalance.SetGroundShaping(false); }
    }

    [Fact]
    public void TheRockTreesAndGrassUnderAPieceAreClearedAndComeBackWhenItGoes()
    {
        // The home beside the map's rock, and east of it a shed over the rock, a pine tree, a pine of the terrain's, a pine
        // of the tree instancing's and the grass.
        var (w, a, _, _) = Home();
        (a.X, a.Z) = (-10, 22);
        var shed = P(a, PieceKind.Floor, x: 1);
        w.Pieces.Add(shed);
        using var game = Start(w);
        var rock = Resources.FindObjectsOfTypeAll<LODGroup>().Single(g => g.name == "Rock1").gameObject;
        var pine = Resources.FindObjectsOfTypeAll<CapsuleCollider>().Single(c => c.name == "PineTree" && c.transform.position.x < 0).gameObject;
        var terrain = Terrain.activeTerrains.Single(t => t.name == "Terrain");
        var wild = VegetationClearance.SourceData(terrain);
        var pines = UnityEngine.Object.FindObjectOfType<Il2CppScheduleOne.Instancing.InstancingManager>().BackedInstanceObjects[0];
        int Grass(TerrainData data, int x, int z) => data.GetDetailLayer(x + 100, z + 100, 1, 1, 0)[0, 0];
        bool Drawn(int pine) => pines.PositionData.GetPixel(pine, 0).a > 0;
        Assert.Equal((false, false, 1, 2, false, true), (rock.activeSelf, pine.activeSelf, terrain.terrainData.treeInstanceCount, wild.treeInstanceCount, Drawn(0), Drawn(1)));
        Assert.Equal((0, 2, 2), (Grass(terrain.terrainData, -6, 22), Grass(terrain.terrainData, -6, 30), Grass(wild, -6, 22)));
        // The player walks over and removes the shed, in creative mode so it returns no kit.
        game.Player.transform.position = new Vector3(-6, 1.7f, 14);
        game.Mod.SetCreative(true);
        try { game.Mod.Sync.Submit(new BuildRequest { Id = G(), PlayerCode = Me, Action = "remove", Target = shed.Id }); }
        finally { game.Mod.SetCreative(false); }
        Assert.Equal((true, true, 2, true, 2), (rock.activeSelf, pine.activeSelf, terrain.terrainData.treeInstanceCount, Drawn(0), Grass(terrain.terrainData, -6, 22)));
    }

    [Fact] // The host's refusals before any ground is looked at
    public void GroundworkIsRefusedWhenOffOrOutOfReach()
    {
        var (w, _, _, _) = Home();
        using var game = Start(w);
        string Dig(float x) => game.Mod.ProcessRequest(new BuildRequest { Id = G(), PlayerCode = Me, Action = "groundwork",
            Patch = new GroundPatch { Id = G(), X = x, Height = 0.5f } }).Reason;
        Assert.StartsWith("Groundwork is off", Dig(6));
        BuilderBalance.SetGroundShaping(true);
        try { Assert.Equal("That spot is out of reach.", Dig(40)); }
        finally { BuilderBalance.SetGroundShaping(false); }
        Assert.Empty(game.Mod.State.Groundwork);
    }

    [Fact]
    public void TheHillRoadIsBuiltAndAPieceOverTheTownRoadIsRefused()
    {
        // A base east of the town road that comes up to the dead end behind the chapel, and the player beside it.
        var (w, a, _, _) = Home();
        (a.X, a.Z) = (146, -16);
        using var game = Start(w);
        Assert.True(HillRoad.Active);
        Assert.Contains(HillRoad.HiddenObjects, end => end.name == "Road Cap (4)");
        // It climbs the hill from the town road's level.
        Assert.True(HillRoad.Points[^1].At.y - HillRoad.Points[0].At.y > 5);
        game.Player.transform.position = new Vector3(146, 1.7f, -10);
        var reply = game.Mod.ProcessRequest(new BuildRequest { Id = G(), PlayerCode = Me, Action = "place", Piece = P(a, PieceKind.Floor, x: -1) });
        Assert.Equal(RoadProtection.Reason, reply.Reason);
        Assert.Equal(2, game.Mod.State.Pieces.Count);
    }

    [Fact]
    public void AFloorOnTheHillsSlopeIsTerracedAndABasementIsDugBelowTheGround()
    {
        // A base on the hill's slope east of the hill road, its floor 0.24 m above the ground at its middle, and the player beside it.
        var (w, a, _, _) = Home();
        (a.X, a.Y, a.Z) = (230, 2.64f, 60);
        try
        {
            using var game = Start(w, _ => BuilderBalance.SetGroundShaping(true));
            var hill = Terrain.activeTerrains.Single(t => t.name == "Terrain (hill)");
            float Ground(float x, float z) => hill.SampleHeight(new Vector3(x, 0, z)) + hill.transform.position.y;
            var slope = (Ground(234, 59.5f), Ground(234, 61));
            game.Player.transform.position = new Vector3(230, 4.3f, 56);
            game.Mod.SetCreative(true);
            try
            {
                foreach (var piece in new[] { P(a, PieceKind.Floor, x: 1), P(a, PieceKind.Floor, level: -1) })
                    Assert.Equal("", game.Mod.ProcessRequest(new BuildRequest { Id = G(), PlayerCode = Me, Action = "place", Piece = piece }).Reason);
            }
            finally { game.Mod.SetCreative(false); }
            game.Frames(1);
            // The new floor's ground, rising 0.18 m across it, is cut and filled level with its underside; the basement's is dug out
            // 0.3 m below its floor.
            Assert.True(slope.Item2 - slope.Item1 > 0.15f);
            Assert.Equal(2.4f, Ground(234, 59.5f), 0.02f);
            Assert.Equal(2.4f, Ground(234, 61), 0.02f);
            Assert.Equal(-0.9f, Ground(230, 60), 0.02f);
        }
        finally { BuilderBalance.SetGroundShaping(false); }
    }

    [Theory] // The face a click paints
    [InlineData(PieceKind.Wall, 0f, 0f, -1f, 0f, PaintFace.Inside)]
    [InlineData(PieceKind.Wall, 1f, 0f, 0f, 3f, PaintFace.Outside)]
    [InlineData(PieceKind.Floor, 0f, -1f, 0f, 0f, PaintFace.Outside)]
    [InlineData(PieceKind.Roof, 0f, 1f, 0f, 0f, PaintFace.Outside)]
    [InlineData(PieceKind.Stairs, 0f, 1f, 0f, 0f, PaintFace.Whole)]
    public void ClickedPaintFaceFollowsTheNormalOrTheViewer(PieceKind kind, float nx, float ny, float nz, float viewerZ, PaintFace face) =>
        Assert.Equal(face, Rules.ClickedPaintFace(new Piece { Kind = kind }, (nx, ny, nz), (0f, 0f, viewerZ)));

    [Fact] // Names tidied at load and checked on rename
    public void TidyRenamesOnlyCustomBasesThatClash()
    {
        var (w, _, _, _) = Home("Motel");
        var (_, b, _, _) = Home("Shed");
        var game = new Anchor { Id = G(), PropertyCode = "motel", BaseName = "Shed" };
        w.Anchors.AddRange([b, game]);
        Assert.Equal([("Motel", "Motel 2")], Rules.TidyBaseNames(w, ["motel"]));
        Assert.Equal(("Shed", "Shed"), (b.BaseName, game.BaseName));
        Assert.StartsWith("Use 1-32", Rules.BaseNameProblem(w, " ", b.PropertyCode));
        Assert.StartsWith("Another base", Rules.BaseNameProblem(w, "motel 2", b.PropertyCode));
        Assert.Null(Rules.BaseNameProblem(w, "Shed", b.PropertyCode));
    }
}
