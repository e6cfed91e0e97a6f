#nullable enable
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static BaseBuilder.Tests.RulesApplyTests;
using static BaseBuilder.Tests.SurfaceAndGroundJobTests;

namespace BaseBuilder.Tests;

// M18-M20: saving, placing and sharing blueprints, through the mod's start.
public class BlueprintJobTests
{
    [Fact] // M18
    public void TheBasesPageSavesTheWholeBaseAsABlueprintFile()
    {
        var (w, _, _, _) = Home();
        using var game = Start(w);
        game.Press(KeyCode.F10);
        Click("SAVE AS BLUEPRINT");
        Enter("Shed");
        Click("SAVE");
        var file = Path.Combine(BlueprintStore.Folder, "Shed.json");
        Assert.True(Blueprints.Read(File.ReadAllText(file), out var saved, out var why), why);
        Assert.Equal(("Shed", 2), (saved!.Name, saved.Pieces.Count));
    }

    [Fact] // M19
    public void PlaceCarriesAStarterThatNeedsGroundAndTheHostKeepsItInReach()
    {
        var (w, _, _, _) = Home();
        using var game = Start(w);
        game.Press(KeyCode.F10);
        Click("Nav Blueprints");
        Click("PLACE");
        Assert.True(game.Mod.PlacingBlueprint);
        game.Press(KeyCode.Mouse0);
        Assert.True(Shown("Aim at the ground where the blueprint should go."));
        game.Press(KeyCode.Escape);
        Assert.False(game.Mod.PlacingBlueprint);
        var far = new Anchor { Id = G(), X = 40 };
        var reply = game.Mod.ProcessRequest(new BuildRequest { Id = G(), PlayerCode = game.Player.PlayerCode, Action = "blueprint",
            Blueprint = StarterBlueprints.All[0].Blueprint.Copy(), Anchor = far });
        Assert.Equal("That position is out of building reach.", reply.Reason);
        Assert.Equal(w.Pieces.Count, game.Mod.State.Pieces.Count);
    }

    [Fact] // M20
    public void APastedCodeIsSavedCopiedAndRemovedButStartersStay()
    {
        using var game = new Game();
        var gift = StarterBlueprints.All[1].Blueprint.Copy();
        gift.Name = "Gift";
        GUIUtility.systemCopyBuffer = "Try this: " + Blueprints.ToCode(gift);
        game.Press(KeyCode.F10);
        Click("Nav Blueprints");
        Click("PASTE CODE");
        var file = Path.Combine(BlueprintStore.Folder, "Gift.json");
        Assert.Equal(Blueprints.Write(gift), File.ReadAllText(file));
        GUIUtility.systemCopyBuffer = "";
        Click("COPY CODE");
        Assert.Equal(Blueprints.ToCode(gift), GUIUtility.systemCopyBuffer);
        Click("REMOVE");
        Click("REMOVE");
        Assert.False(File.Exists(file));
        Assert.True(File.Exists(Path.Combine(BlueprintStore.RemovedFolder, "Gift.json")));
        Assert.Equal(StarterBlueprints.All.Count, BlueprintStore.List().Count);
        Assert.False(UnityEngine.Object.FindObjectsOfType<Button>().Last(b => b.name == "REMOVE").interactable);
    }

    [Fact] // M18, M20: the store keeps its own folder
    public void TheStoreNumbersNamesAndRemovesOnlyItsOwnFiles()
    {
        var folder = Directory.CreateTempSubdirectory("bab-store-").FullName;
        MelonLoader.Utils.MelonEnvironment.UserDataDirectory = folder;
        try
        {
            var shed = StarterBlueprints.All[0].Blueprint.Copy();
            shed.Name = "Shed";
            Assert.Equal(["Shed.json", "Shed 2.json"], new[] { BlueprintStore.Save(shed), BlueprintStore.Save(shed) }.Select(Path.GetFileName));
            var outside = Path.Combine(folder, "Shed.json");
            File.WriteAllText(outside, "{");
            File.WriteAllText(Path.Combine(BlueprintStore.Folder, "Broken.json"), "{");
            BlueprintStore.Remove(outside);
            Assert.True(File.Exists(outside));
            File.WriteAllText(Path.Combine(BlueprintStore.Folder, "Big.json"), new string(' ', 262145));
            var listed = BlueprintStore.List().ToDictionary(e => Path.GetFileName(e.Path), e => e.Problem);
            Assert.StartsWith("it is not blueprint data", listed["Broken.json"]);
            Assert.Equal(("the file is larger than 256 KB", ""), (listed["Big.json"], listed["Shed 2.json"]));
        }
        finally { Directory.Delete(folder, true); }
    }
}
