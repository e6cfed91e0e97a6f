using System.Reflection;
using HarmonyLib;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;
using Xunit;

namespace BaseBuilder.Tests;

// Entering and leaving building, and choosing the piece and style.
public class BuildingControlTests
{
    static Game Start() => new();

    static void Kits(PieceKind kind, BuildStyle style, int count) =>
        PlayerInventory.Instance.AddItemToInventory(CommerceCatalog.Definitions[CommerceCatalog.ItemId(kind, style)].GetDefaultInstance(count));

    // The mod's prefix on a game method, as Harmony runs it: false skips the game's own input.
    static bool GameRuns(MethodBase method) => (bool)Harmony.GetPatchInfo(method).Prefixes.Single().PatchMethod.Invoke(null, null)!;

    static BuildStyle Style(BuilderMod mod) =>
        (BuildStyle)typeof(BuilderMod).GetField("_style", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(mod)!;

    static UnityEngine.UI.Button Button(string name) => UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.Button>().FirstOrDefault(b => b.name == name);

    // F7 enters (Ctrl+F7 does not), Esc and F7 leave; meanwhile the held item is hidden and the
    // game's hotbar, inventory input and interaction are blocked.
    [Fact]
    public void BuildingBlocksTheGameUntilLeft()
    {
        using var game = Start();
        Kits(PieceKind.Wall, BuildStyle.Timber, 2);
        var held = new GameObject("Held").AddComponent<Equippable>();
        PlayerInventory.Instance.Equippable = held;
        var interaction = InteractionManager.Instance;
        var hotbar = AccessTools.Method(typeof(PlayerInventory), nameof(PlayerInventory.UpdateHotbarSelection));
        var inventory = AccessTools.Method(typeof(PlayerInventory), nameof(PlayerInventory.Update));
        game.Press(KeyCode.LeftControl, KeyCode.F7);
        Assert.False(game.Mod.Active);
        game.Press(KeyCode.F7);
        Assert.True(game.Mod.Active);
        Assert.False(held.gameObject.activeSelf);
        Assert.True(interaction.IsAnythingBlockingInteraction());
        Assert.False(GameRuns(hotbar) || GameRuns(inventory));
        game.Press(KeyCode.Escape);
        Assert.False(game.Mod.Active);
        Assert.True(held.gameObject.activeSelf);
        Assert.False(interaction.IsAnythingBlockingInteraction());
        Assert.True(GameRuns(hotbar) && GameRuns(inventory));
        game.Press(KeyCode.F7);
        game.Press(KeyCode.F7);
        Assert.False(game.Mod.Active);
    }

    // Losing control (the camera can no longer look) ends building.
    [Fact]
    public void LostControlsEndBuilding()
    {
        using var game = Start();
        Kits(PieceKind.Wall, BuildStyle.Timber, 2);
        game.Press(KeyCode.F7);
        Assert.True(game.Mod.Active);
        game.Player.GetComponent<PlayerCamera>().SetCanLook(false);
        game.Frames(1);
        Assert.False(game.Mod.Active);
    }

    // Digit keys pick a pinned slot, ] [ and the wheel step over owned pieces, F8 cycles owned styles,
    // a middle-click copies the aimed piece's kind and style.
    [Fact]
    public void KeysAndMiddleClickChoosePieceAndStyle()
    {
        using var game = BaseJobTests.WithBase(w => w.Pieces.Single(p => p.Kind == PieceKind.Floor).Style = BuildStyle.Concrete);
        Kits(PieceKind.Wall, BuildStyle.Timber, 2);
        Kits(PieceKind.Floor, BuildStyle.Timber, 2);
        Kits(PieceKind.Floor, BuildStyle.Concrete, 2);
        var mod = game.Mod;
        game.Press(KeyCode.F7);
        game.Press(KeyCode.Alpha1 + Array.IndexOf(BuildHotbar.Pins, PieceKind.Wall));
        Assert.Equal(PieceKind.Wall, mod.SelectedKind);
        game.Press(KeyCode.RightBracket);
        Assert.Equal(PieceKind.Floor, mod.SelectedKind);
        game.Press(KeyCode.LeftBracket);
        Assert.Equal(PieceKind.Wall, mod.SelectedKind);
        Input.mouseScrollDelta = new Vector2(0, -1);
        game.Frames(1);
        Input.mouseScrollDelta = Vector2.zero;
        Assert.Equal(PieceKind.Floor, mod.SelectedKind);
        var first = Style(mod);
        game.Press(KeyCode.F8);
        Assert.Equal(first == BuildStyle.Timber ? BuildStyle.Concrete : BuildStyle.Timber, Style(mod));
        game.Press(KeyCode.F8);
        Assert.Equal(first, Style(mod));
        game.Press(KeyCode.Alpha1 + Array.IndexOf(BuildHotbar.Pins, PieceKind.Stairs));
        Assert.Equal(PieceKind.Floor, mod.SelectedKind);
        game.Press(KeyCode.Alpha1 + Array.IndexOf(BuildHotbar.Pins, PieceKind.Wall));
        game.Press(KeyCode.Mouse2);
        Assert.Equal((PieceKind.Floor, BuildStyle.Concrete), (mod.SelectedKind, Style(mod)));
    }

    // Tab opens the palette only while building, F9 at any time; a piece and material chosen there
    // become the selection.
    [Fact]
    public void PaletteChoosesPieceAndStyle()
    {
        using var game = Start();
        Kits(PieceKind.Wall, BuildStyle.Timber, 2);
        Kits(PieceKind.Floor, BuildStyle.Concrete, 2);
        game.Press(KeyCode.Tab);
        Assert.Null(Button("PLACE PIECE"));
        game.Press(KeyCode.F9);
        Assert.True(game.Mod.Active && game.Mod.InputBlocked);
        Button("Piece " + PieceKind.Floor)!.onClick.Invoke();
        Button(VanillaUi.MaterialName(BuildStyle.Concrete))!.onClick.Invoke();
        Button("PLACE PIECE")!.onClick.Invoke();
        Assert.Equal(PieceKind.Floor, game.Mod.SelectedKind);
        Assert.Equal(BuildStyle.Concrete, Style(game.Mod));
        Assert.Null(Button("PLACE PIECE"));
        game.Press(KeyCode.Tab);
        Assert.NotNull(Button("PLACE PIECE"));
    }
}
