using System.IO.Compression;
using Il2CppScheduleOne.TV;
using Il2CppScheduleOne.Weather;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static BaseBuilder.Tests.RulesApplyTests;

namespace BaseBuilder.Tests;

// Rain cover, TVs, screenshot mode and diagnostics.
public class EnvironmentMediaJobTests
{
    [Fact]
    public void RainStopsUnderAClosedRoomAndAnOpenRoof()
    {
        // A closed roofed room, and east of it a roofed floor open on three sides: only the room
        // is a weather enclosure; the mod's own rays find the open roof.
        var (w, a, _, _) = Base();
        w.Pieces.AddRange([P(a, PieceKind.Wall, rotation: 1), P(a, PieceKind.Wall, rotation: 2), P(a, PieceKind.Wall, rotation: 3), P(a, PieceKind.FlatRoof, level: 1),
            P(a, PieceKind.Floor, x: 1), P(a, PieceKind.FlatRoof, x: 1, level: 1)]);
        using var game = new Game(save: w);
        var env = EnvironmentManager.Instance;
        Assert.Single(env._weatherEnclosures);
        Assert.Equal((true, true, false), (env.IsPositionUnderCover(new Vector3(0, 1, 0)), env.IsPositionUnderCover(new Vector3(4, 1, 0)),
            env.IsPositionUnderCover(new Vector3(9, 1, 0))));
        Assert.Equal(2.93f, env.GetHeightFromPosition(new Vector3(4, 1, 0)), 0.05f);
    }

    [Fact]
    public void TheTvGetsAYoutubeAppThatReportsTheCompanionRefusesThisOs()
    {
        // The game's TV, built on a base floor from build mode (started as equipping it starts it).
        var (w, _, _, _) = SaveJobTests.Base();
        using var game = new Game(save: w);
        game.Player.transform.SetPositionAndRotation(new Vector3(0, 1.7f, 0), Quaternion.Euler(50, 0, 0));
        Il2CppScheduleOne.Building.BuildManager.Instance.StartBuilding(Il2CppScheduleOne.Registry.GetItem("TV").GetDefaultInstance(1));
        game.Press(KeyCode.Mouse0);
        Il2CppScheduleOne.Building.BuildManager.Instance.StopBuilding();
        var tv = Assert.Single(UnityEngine.Object.FindObjectsOfType<TVInterface>());
        game.Frames(40);
        var app = tv.HomeScreen.transform.Find("YouTube");
        tv.Open();
        app.GetComponent<Button>().onClick.Invoke();
        var panel = tv.Canvas.transform.Find("YouTube").gameObject;
        Assert.True(panel.activeSelf);
        Assert.Contains(panel.GetComponentsInChildren<Text>(true), t => t.text.Contains("Windows only"));
        tv.Close();
        Assert.False(panel.activeSelf);
        Assert.True(app.gameObject.activeSelf);
    }

    [Fact]
    public void F11HidesTheUiAndCtrlF7WritesAReport()
    {
        using var game = new Game();
        var canvas = Il2CppScheduleOne.UI.HUD.Instance.GetComponent<Canvas>();
        game.Press(KeyCode.F11);
        Assert.True(ScreenshotMode.Active);
        Assert.NotEqual(0, canvas.targetDisplay);
        game.Press(KeyCode.F11);
        Assert.Equal(0, canvas.targetDisplay);
        game.Press(KeyCode.LeftControl, KeyCode.F7);
        var zip = Assert.Single(Directory.GetFiles(DiagnosticsReport.Folder, "*.zip"));
        using var archive = ZipFile.OpenRead(zip);
        Assert.Contains("manual (Ctrl+F7)", new StreamReader(archive.GetEntry("report.txt")!.Open()).ReadToEnd());
        Assert.NotNull(archive.GetEntry("world.json"));
    }

    [Fact] // Lip sync corrects drift and pause state, but never during adverts or past the end
    public void ReconcileSeeksAndTogglesOnlyWhenItShould()
    {
        YoutubeDecoderAction R(double local, bool localPaused, bool sharedPaused = false, bool ad = false, bool ended = false) =>
            YoutubeTvRules.Reconcile(100, sharedPaused, local, localPaused, true, ad, false, ended, 100.1, false);
        Assert.Equal(YoutubeDecoderAction.None, R(101, false));
        Assert.Equal(YoutubeDecoderAction.Seek, R(90, false));
        Assert.Equal(YoutubeDecoderAction.Seek | YoutubeDecoderAction.Pause, R(90, false, sharedPaused: true));
        Assert.Equal(YoutubeDecoderAction.Play, R(100, true));
        Assert.Equal(YoutubeDecoderAction.None, R(90, true, ad: true));
        Assert.Equal(YoutubeDecoderAction.None, R(90, true, ended: true));
        Assert.Equal(12, YoutubeTvRules.Expected(10, false, 1000, 3000));
        Assert.Equal(10, YoutubeTvRules.Expected(10, true, 1000, 3000));
    }

    [Fact] // TV sound falls off with distance, is muffled by walls and silent from 20 m
    public void LoudnessFallsOffAndMuffles()
    {
        Assert.Equal(0.5, YoutubeTvRules.Loudness(1, 1, 4, false), 6);
        Assert.Equal(0.2, YoutubeTvRules.Loudness(1, 1, 4, true), 6);
        Assert.Equal(0.0625, YoutubeTvRules.Loudness(1, 1, 16, false), 6);
        Assert.Equal(0, YoutubeTvRules.Loudness(1, 1, 20, false));
        Assert.Equal(0, YoutubeTvRules.Loudness(double.NaN, 1, 1, false));
    }

    [Fact] // A companion in a mod manager's folder is found; otherwise the standard place is used
    public void LocateFindsTheCompanionBesideAManagedMod()
    {
        var root = Directory.CreateTempSubdirectory("bab-tv-").FullName;
        string managed = Path.Combine(root, "Pack", "UserData", "BaseBuilder", "TvBrowser", YoutubeBrowserConnection.ExecutableName);
        string mod = Path.Combine(root, "Pack", "BaseBuilder.dll"), standard = YoutubeBrowserConnection.StandardLocation(root);
        Assert.Equal(standard, YoutubeBrowserConnection.Locate(root, mod));
        Directory.CreateDirectory(Path.GetDirectoryName(managed)!);
        File.WriteAllText(managed, "");
        Assert.Equal(managed, YoutubeBrowserConnection.Locate(root, mod));
        Assert.Equal(standard, YoutubeBrowserConnection.Locate(root, Path.Combine(root, "Mods", "BaseBuilder.dll")));
        Directory.Delete(root, true);
    }

    [Fact] // Escape ends screenshot mode, and Ctrl with the key does not start it
    public void EscapeEndsScreenshotModeAndCtrlDoesNotStartIt()
    {
        using var game = new Game();
        game.Press(KeyCode.F11);
        game.Frames(20);
        game.Press(KeyCode.Escape);
        Assert.False(ScreenshotMode.Active);
        game.Press(KeyCode.LeftControl, KeyCode.F11);
        Assert.False(ScreenshotMode.Active);
    }

    [Fact] // The Settings page of the F10 window changes the host's rules and the building key, which holds after a restart
    public void TheSettingsPageSwitchesCreativeModeAndRebindsTheBuildingKeyForGood()
    {
        using var game = new Game();
        void Click(string name)
        {
            Resources.FindObjectsOfTypeAll<Button>().Last(b => b.name == name && b.gameObject.activeInHierarchy).onClick.Invoke();
            game.Frames(2);
        }
        bool before = game.Mod.CreativeMode;
        game.Press(KeyCode.F10);
        Click("Nav Settings");
        Click("GAME");
        Click("Creative mode");
        Assert.NotEqual(before, game.Mod.CreativeMode);
        Click("Creative mode");
        Assert.Equal(before, game.Mod.CreativeMode);
        Click("DISPLAY");
        Click("BUILDING KEY: F7");
        game.Press(KeyCode.F6);
        game.Restart();
        game.Press(KeyCode.F7);
        Assert.False(game.Mod.Active);
        game.Press(KeyCode.F6);
        Assert.True(game.Mod.Active);
    }
}
