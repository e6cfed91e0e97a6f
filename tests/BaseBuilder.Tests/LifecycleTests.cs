using System.Reflection;
using HarmonyLib;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.UI.MainMenu;
using MelonLoader;
using ModHost;
using UnityEngine;
using Xunit;
using static BaseBuilder.Tests.RulesApplyTests;

namespace BaseBuilder.Tests;

// Start-up, scenes, the frame supervisor and the title-screen balcony, through the mod's start.
public class LifecycleTests
{
    // The mod's log, caught from the console while a test runs.
    internal sealed class Log : StringWriter
    {
        readonly TextWriter _old = Console.Out;
        public Log() => Console.SetOut(this);
        protected override void Dispose(bool disposing) { Console.SetOut(_old); base.Dispose(disposing); }
    }

    // A test's own Harmony patch on a mod or game method, removed at the end of the test.
    internal sealed class Break : IDisposable
    {
        readonly Harmony _harmony = new("tests." + Guid.NewGuid());
        public Break(MethodBase method, string prefix) =>
            _harmony.Patch(method, new HarmonyMethod(typeof(Break).GetMethod(prefix, BindingFlags.NonPublic | BindingFlags.Static)));
        public void Dispose() => _harmony.UnpatchAll(_harmony.Id);
        static bool Throw() => throw new InvalidOperationException("broken on purpose");
        static bool False(ref bool __result) => __result = false;
        internal static string Warning = "";
        static bool Warn(string message) { Warning = message; return false; }
    }

    [Fact]
    public void StartsLoadsTheSaveAndEntersBuilding()
    {
        using var game = new Game();
        Assert.Same(game.Mod, BuilderMod.Instance);
        Assert.True(game.Mod.WorldReady);
        game.Press(KeyCode.F7);
        Assert.True(game.Mod.Active);
    }

    // The edition check passes, preferences are created and the banner is logged.
    [Fact]
    public void StartCreatesPreferencesAndBanner()
    {
        using var log = new Log();
        using var game = new Game();
        var config = MelonPreferences.CreateCategory("BaseBuilder");
        Assert.Equal(KeyCode.F7, config.CreateEntry("ToggleKey", KeyCode.None).DefaultValue);
        Assert.Equal(KeyCode.F11, config.CreateEntry("ScreenshotModeKey", KeyCode.None).DefaultValue);
        Assert.True(config.CreateEntry("BalconyMainMenu", false).DefaultValue);
        Assert.Contains("initialized. F7: building", log.ToString());
        Assert.Contains(game.Mod.HarmonyInstance.GetPatchedMethods(), m => m.Name == nameof(LoadManager.StartGame));
    }

    // On a game edition that lacks the fields the mod needs, it unpatches, warns and ignores scenes.
    [Fact]
    public void WrongEditionSwitchesOff()
    {
        using var edition = new Break(AccessTools.Method(typeof(GameApi), nameof(GameApi.EditionMatches)), "False");
        using var warning = new Break(AccessTools.Method(typeof(EditionWarning), nameof(EditionWarning.Show)), "Warn");
        var folder = Directory.CreateTempSubdirectory("bab-").FullName;
        using var log = new Log();
        var host = new Host(folder);
        host.LoadScene("Main");
        host.Frame();
        Assert.Empty(host.Mod.HarmonyInstance.GetPatchedMethods());
        Assert.Contains("Switched off", log.ToString());
        Assert.Contains("switched off", Break.Warning);
        Assert.Null(host.Mod.Renderer);
        host.Stop();
        Directory.Delete(folder, true);
    }

    // A new save through the game's LoadManager, and the unloaded Main scene, reset the session.
    [Fact]
    public void NewSaveAndUnloadResetTheSession()
    {
        using var game = new Game();
        var other = Directory.CreateTempSubdirectory("bab-").FullName;
        var a = new Anchor { Id = G(), PropertyCode = RulesApplyTests.Code, BaseName = "Home" };
        Codec.Save(other, new World { Anchors = { a }, Pieces = { P(a, PieceKind.Floor) } });
        game.Press(KeyCode.F7);
        Assert.True(game.Mod.Active);
        LoadManager.Instance.StartGame(new SaveInfo { SavePath = other });
        Assert.False(game.Mod.Active);
        Assert.False(game.Mod.WorldReady);
        game.Frames(3);
        Assert.True(game.Mod.WorldReady);
        Assert.Equal(Path.GetFullPath(other), game.Mod.LoadedSavePath);
        Assert.Single(game.Mod.State.Pieces);
        game.Host.UnloadScene("Main");
        Assert.False(game.Mod.WorldReady);
        Assert.Empty(game.Mod.State.Pieces);
        Assert.Equal("", game.Mod.LoadedSavePath);
        Assert.Null(game.Mod.Renderer);
        Directory.Delete(other, true);
    }

    // Joining as a client through the game's LoadManager starts a session with no save folder.
    [Fact]
    public void ClientLoadDropsTheSaveFolder()
    {
        using var game = new Game();
        Assert.Equal(Path.GetFullPath(game.SaveFolder), Path.GetFullPath(game.Mod.LoadedSavePath!));
        LoadManager.Instance.LoadAsClient("76561190000000002");
        Assert.Equal("", game.Mod.LoadedSavePath);
    }

    // A failing subsystem is counted every frame, logged once, and the rest of the frame runs.
    [Fact]
    public void FailingSubsystemIsCountedAndLoggedOnce()
    {
        using var game = new Game();
        using var log = new Log();
        using (new Break(AccessTools.Method(typeof(YardDeliveryDiagnostics), nameof(YardDeliveryDiagnostics.Tick)), "Throw"))
        {
            game.Frames(3);
            game.Press(KeyCode.F7);
        }
        Assert.Equal(5, game.Mod.SubsystemFailureCounts["delivery diagnostics"]);
        Assert.Single(log.ToString().Split('\n'), l => l.Contains("delivery diagnostics failed"));
        Assert.True(game.Mod.Active);
    }

    // The tenth control error within a minute pauses building for the session.
    [Fact]
    public void RepeatedControlErrorsPauseBuilding()
    {
        using var game = new Game();
        using (new Break(AccessTools.Method(typeof(BuilderMod), "UpdatePreview"), "Throw"))
            for (int i = 0; i < 10; i++) game.Press(KeyCode.F7);
        Assert.Equal(9, game.Mod.SubsystemFailureCounts["building controls"]);
        game.Press(KeyCode.F7);
        Assert.False(game.Mod.Active);
    }

    // On the start's title screen the balcony takes the menu's cash piles and shows their cash front first,
    // and puts the scene's lighting back when the menu closes.
    [Fact]
    public void BalconySharesTheMenuCashAndEndsWithTheMenu()
    {
        var folder = Directory.CreateTempSubdirectory("bab-").FullName;
        var host = new Host(folder);
        MelonPreferences.CreateCategory("BaseBuilder").CreateEntry("BalconyMainMenu", true).Value = true;
        host.LoadScene("Menu");
        host.TitleScreen();
        Assert.NotNull(MenuBalcony.Root);
        var piles = UnityEngine.Object.FindObjectOfType<MainMenuRig>().CashPiles.ToArray();
        Assert.All(piles, pile => Assert.Same(MenuBalcony.Root.transform, pile.transform.parent));
        // The menu shows none, half and a whole pile: on the balcony the front piles fill first.
        Assert.Equal([10, 5, 0], piles.Select(pile => pile.CashInstances.Count(c => c.gameObject.activeSelf)));
        Assert.False(RenderSettings.fog);
        host.UnloadScene("Menu");
        Assert.Null(MenuBalcony.Root);
        Assert.True(RenderSettings.fog);
        host.Stop();
        Directory.Delete(folder, true);
    }
}
