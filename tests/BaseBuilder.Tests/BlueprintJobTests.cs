/*
 * Tests blueprints end to end through the game's menus: capturing part of a base from two clicked
 * corners into a file, placing a starter blueprint paid for with kits put in the inventory, and
 * pasting, copying and removing a shared code. The last test calls BlueprintStore directly in a
 * temporary user-data folder. Worlds and pieces come from the Home, P and G helpers of other test
 * classes.
 */
#nullable enable
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static BaseBuilder.Tests.RulesApplyTests;
using static BaseBuilder.Tests.SurfaceAndGroundJobTests;

namespace BaseBuilder.Tests;

// Saving, placing and sharing blueprints, through the mod's start.
public class BlueprintJobTests
{
    [Fact]
    public void TwoCornersClickedOnABaseAreSavedAsABlueprintFile()
    {
        // A base standing on the ground (its floors 0.24 m up), floors in a row east of the player's own:
        // the corners take the first two.
        var (w, a, _, _) = Home();
        a.Y = 0.24f;
        // Two more floors at x 1 and x 2 extend the row east of the base's floor.
        w.Pieces.AddRange([P(a, PieceKind.Floor, x: 1), P(a, PieceKind.Floor, x: 2)]);
        using var game = Start(w);
        game.Press(KeyCode.F10);
        Click("Nav Blueprints");
        Click("NEW BLUEPRINT");
        // The floor underfoot, then a turn to the east to the next floor.
        game.Press(KeyCode.Mouse0);
        // A pitch of 20 degrees down and a yaw of 90 degrees turn the aim east and onto the floor
        // next to the first corner.
        game.Player.transform.rotation = Quaternion.Euler(20, 90, 0);
        game.Press(KeyCode.Mouse0);
        Enter("Shed");
        Click("SAVE");
        // The file takes its name from the name entered, plus ".json".
        var file = Path.Combine(BlueprintStore.Folder, "Shed.json");
        Assert.True(Blueprints.Read(File.ReadAllText(file), out var saved, out var why), why);
        // The blueprint is saved as "Shed" with three pieces.
        Assert.Equal(("Shed", 3), (saved!.Name, saved.Pieces.Count));
    }

    [Fact]
    public void PlaceBuildsAStarterFromTheKitsAndTheHostKeepsItInReach()
    {
        using var game = new Game();
        var cabin = StarterBlueprints.All[0].Blueprint;
        var inventory = game.Player.GetComponent<PlayerInventory>();
        // Each kind and style the cabin uses is added in exactly the count it needs, so placing it
        // should leave none of them over.
        foreach (var (kind, style, count) in Blueprints.Kits(cabin))
            inventory.AddItemToInventory(CommerceCatalog.Definitions[CommerceCatalog.ItemId(kind, style)].GetDefaultInstance(count));
        game.Press(KeyCode.F10);
        Click("Nav Blueprints");
        Click("PLACE");
        Assert.True(game.Mod.PlacingBlueprint);
        // A click on the ground 8 m ahead, clear of the player, then the new base's suggested name is taken.
        game.Player.transform.rotation = Quaternion.Euler(Mathf.Atan2(1.7f, 8f) * Mathf.Rad2Deg, 0, 0);
        game.Press(KeyCode.Mouse0);
        Click("DONE");
        Assert.Equal(cabin.Pieces.Count, game.Mod.State.Pieces.Count);
        Assert.Equal("Starter cabin", Assert.Single(game.Mod.State.Anchors).BaseName);
        // Each kit the cabin uses is back to zero, so placing took exactly the kits it needed.
        Assert.All(Blueprints.Kits(cabin), k => Assert.Equal(0u, inventory.GetAmountOfItem(CommerceCatalog.ItemId(k.Kind, k.Style))));
        // Escape ends placing mode.
        game.Press(KeyCode.Escape);
        Assert.False(game.Mod.PlacingBlueprint);
        // A request sent straight to the mod with an anchor 40 m along x is refused, and no piece
        // is added.
        var far = new Anchor { Id = G(), X = 40 };
        var reply = game.Mod.ProcessRequest(new BuildRequest { Id = G(), PlayerCode = game.Player.PlayerCode, Action = "blueprint",
            Blueprint = cabin.Copy(), Anchor = far });
        Assert.Equal("That position is out of building reach.", reply.Reason);
        Assert.Equal(cabin.Pieces.Count, game.Mod.State.Pieces.Count);
    }

    [Fact]
    public void APastedCodeIsSavedCopiedAndRemovedButStartersStay()
    {
        using var game = new Game();
        var gift = StarterBlueprints.All[1].Blueprint.Copy();
        gift.Name = "Gift";
        // The code sits inside other text, so pasting has to find it there.
        GUIUtility.systemCopyBuffer = "Try this: " + Blueprints.ToCode(gift);
        game.Press(KeyCode.F10);
        Click("Nav Blueprints");
        Click("PASTE CODE");
        var file = Path.Combine(BlueprintStore.Folder, "Gift.json");
        // The pasted blueprint is saved under its own name, written exactly as Blueprints.Write
        // writes it.
        Assert.Equal(Blueprints.Write(gift), File.ReadAllText(file));
        GUIUtility.systemCopyBuffer = "";
        Click("COPY CODE");
        Assert.Equal(Blueprints.ToCode(gift), GUIUtility.systemCopyBuffer);
        // REMOVE is clicked twice before the file is checked as gone.
        Click("REMOVE");
        Click("REMOVE");
        Assert.False(File.Exists(file));
        // A removed file is moved to RemovedFolder, not deleted.
        Assert.True(File.Exists(Path.Combine(BlueprintStore.RemovedFolder, "Gift.json")));
        // Only the starters remain listed, and the last REMOVE button, a starter's, cannot be
        // clicked.
        Assert.Equal(StarterBlueprints.All.Count, BlueprintStore.List().Count);
        Assert.False(UnityEngine.Object.FindObjectsOfType<Button>().Last(b => b.name == "REMOVE").interactable);
    }

    [Fact] // The store keeps its own folder
    public void TheStoreNumbersNamesAndRemovesOnlyItsOwnFiles()
    {
        var folder = Directory.CreateTempSubdirectory("bab-store-").FullName;
        // Pointing the user-data folder at a fresh temp folder keeps this test's files apart from
        // the others; finally deletes the folder with everything in it.
        MelonLoader.Utils.MelonEnvironment.UserDataDirectory = folder;
        try
        {
            var shed = StarterBlueprints.All[0].Blueprint.Copy();
            shed.Name = "Shed";
            // Saving the same name twice numbers the second file "Shed 2".
            Assert.Equal(["Shed.json", "Shed 2.json"], new[] { BlueprintStore.Save(shed), BlueprintStore.Save(shed) }.Select(Path.GetFileName));
            var outside = Path.Combine(folder, "Shed.json");
            File.WriteAllText(outside, "{");
            File.WriteAllText(Path.Combine(BlueprintStore.Folder, "Broken.json"), "{");
            // Remove leaves a file outside the store's folder in place, even one with a
            // blueprint's name.
            BlueprintStore.Remove(outside);
            Assert.True(File.Exists(outside));
            // 262145 is 256 × 1024 + 1, one byte over the 256 KB limit.
            File.WriteAllText(Path.Combine(BlueprintStore.Folder, "Big.json"), new string(' ', 262145));
            var listed = BlueprintStore.List().ToDictionary(e => Path.GetFileName(e.Path), e => e.Problem);
            Assert.StartsWith("it is not blueprint data", listed["Broken.json"]);
            // A readable file is listed with an empty problem.
            Assert.Equal(("the file is larger than 256 KB", ""), (listed["Big.json"], listed["Shed 2.json"]));
        }
        finally { Directory.Delete(folder, true); }
    }
}
