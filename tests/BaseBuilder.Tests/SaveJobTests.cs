/*
 * Starts the game through the test Game host on a save folder and checks how BaseBuilder.json is
 * loaded, saved and recovered around the game's own save. Saves go through SaveManager.Save so the
 * mod's hooks run. A counter on onSaveStart tells a save that was refused (0) from one the game
 * began (1). SaveSafety keeps its record under UserData/BaseBuilder/Recovery in the game folder.
 * The record is opened before the game writes its files and cleared once both parts are written.
 * An open record left behind blocks later saves and is resolved on the next load.
 */
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.Persistence.Loaders;
using UnityEngine.Events;
using Xunit;

namespace BaseBuilder.Tests;

// Building data loaded and saved with the game save, and the save guard.
public class SaveJobTests
{
    /// <summary>
    /// The building file sits directly in the save folder, beside the game's own files.
    /// </summary>
    static string Json(Game g) => Path.Combine(g.SaveFolder, "BaseBuilder.json");
    static string Recovery(Game g) => Path.Combine(g.Folder, "UserData", "BaseBuilder", "Recovery");
    /// <summary>
    /// Reads the mod's private notice text by reflection. If the field is renamed, GetField returns
    /// null and the call throws.
    /// </summary>
    internal static string Notice(BuilderMod mod) =>
        (string)typeof(BuilderMod).GetField("_notice", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(mod)!;

    // A custom base with its own property code: a floor with a door on its edge.
    internal static (World World, Anchor Anchor, Piece Floor, Piece Door) Base()
    {
        // The property code is derived from the anchor, so Id must be set before Code is called.
        var a = new Anchor { Id = RulesApplyTests.G(), BaseName = "Home" };
        a.PropertyCode = CustomProperties.Code(a);
        var (floor, door) = (RulesApplyTests.P(a, PieceKind.Floor), RulesApplyTests.P(a, PieceKind.Doorway));
        return (new World { Anchors = { a }, Pieces = { floor, door } }, a, floor, door);
    }

    // The game with this building file in its save.
    internal static Game Start(World w, bool host = true, Action<Game>? more = null) => new(host, more, w);

    // Saves through the game's own Save(folder), counting whether the game's save ran.
    static int Save(Game g)
    {
        // Each call attaches a new listener with its own counter. Listeners from earlier calls
        // stay attached, but they only bump their own counters, so the return value reflects this
        // save alone.
        int started = 0;
        var manager = Singleton<SaveManager>.Instance;
        manager.onSaveStart.AddListener((UnityAction)new Action(() => started++));
        manager.Save(g.SaveFolder);
        return started;
    }

    [Fact] // The building file loads with the save, and the save's player keeps the catalogue furniture it held
    public void TheBuildingFileLoadsWithTheSave()
    {
        var w = Base().World;
        // A revision other than the default shows that the loaded state came from the file and not
        // from a new world.
        w.Revision = 7;
        using var game = new Game(save: w, inventory: [("bb_decor_lounger_original", 2)]);
        Assert.True(game.Mod.WorldReady);
        Assert.Equal(7, game.Mod.State.Revision);
        Assert.Equal(w.Pieces.Select(p => p.Id), game.Mod.State.Pieces.Select(p => p.Id));
        Assert.Equal(2u, game.Player.GetComponent<Il2CppScheduleOne.PlayerScripts.PlayerInventory>().GetAmountOfItem("bb_decor_lounger_original"));
    }

    [Fact] // A save the game finished but the building file missed is completed from its record
    public void AnInterruptedSaveIsRecoveredOnLoad()
    {
        // The file on disk keeps the door, while the recorded snapshot drops it and is at revision
        // 3. The two can therefore be told apart after loading.
        var (old, _, _, door) = Base();
        var saved = old.Copy();
        saved.Pieces.RemoveAll(p => p.Id == door.Id);
        saved.Revision = 3;
        using var game = new Game(beforeLoad: g =>
        {
            // This replays a crash between the game's save and the building file. The old file is
            // written, a record opens with the snapshot and the old text, and the game part is
            // then marked complete.
            Codec.Save(g.SaveFolder, old);
            SaveSafety.Begin(Recovery(g), g.SaveFolder, saved, File.ReadAllText(Json(g)), null);
            SaveSafety.MarkNativeComplete(Recovery(g), g.SaveFolder);
        });
        Assert.Equal(3, game.Mod.State.Revision);
        Assert.Single(game.Mod.State.Pieces);
        // The file is rewritten byte for byte from the snapshot's encoding.
        Assert.Equal(Codec.Encode(saved), File.ReadAllText(Json(game)));
        Assert.StartsWith("An interrupted save was recovered", Notice(game.Mod));
    }

    [Fact] // Of two copies of a base, loading only an older one pauses saving
    public void AnOlderPropertyCopyIsSkippedAndSavingPauses()
    {
        using var game = new Game();
        var properties = Directory.CreateDirectory(Path.Combine(game.SaveFolder, "Properties")).FullName;
        // Writes a property file carrying the shared property code and backdates its write time by
        // the given number of minutes. The two copies therefore differ only in age.
        string Copy(string name, int age)
        {
            var text = $"{{\"PropertyCode\":\"{RulesApplyTests.Code}\",\"Name\":\"{name}\"}}";
            var path = Path.Combine(properties, name + ".json");
            File.WriteAllText(path, text);
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(-age));
            return text;
        }
        var older = Copy("old", 10);
        Copy("new", 1);
        new PropertiesLoader().Load(game.SaveFolder);
        // Only the older copy is handed to the property loader, as if the game had picked it over
        // the newer one.
        new PropertyLoader().Load(new PropertyData { PropertyCode = RulesApplyTests.Code }, older);
        // No block is reported yet: the mod reaches its verdict only on a later frame.
        Assert.Null(game.Mod.SaveBlockReason());
        game.Frames(1);
        Assert.Contains("newest save file did not load", game.Mod.SaveBlockReason());
        // While the block stands, the game's save never starts.
        Assert.Equal(0, Save(game));
    }

    [Fact]
    public void TheGameSaveWritesTheFileItsBackupAndIdentityThroughARecord()
    {
        var (w, _, floor, _) = Base();
        using var game = Start(w);
        var before = File.ReadAllText(Json(game));
        var reply = game.Mod.ProcessRequest(new BuildRequest { Id = RulesApplyTests.G(), Action = "rename", Target = floor.Id, BaseName = "Cabin", PlayerCode = game.Player.PlayerCode });
        Assert.True(reply.Accepted, reply.Reason);
        bool recordDuringSave = false;
        // Checks, while the game's save is running, that the intent record is already on disk.
        Singleton<SaveManager>.Instance.onSaveStart.AddListener((UnityAction)new Action(() =>
            recordDuringSave = File.Exists(SaveSafety.IntentPath(Recovery(game), game.SaveFolder))));
        Assert.Equal(1, Save(game));
        Assert.True(recordDuringSave);
        // The record is removed once the game's save and the building file have both been written.
        Assert.False(File.Exists(SaveSafety.IntentPath(Recovery(game), game.SaveFolder)));
        Assert.Equal("Cabin", Codec.Load(game.SaveFolder).Anchors[0].BaseName);
        // The backup holds the file as it was before this save, not the renamed version.
        Assert.Equal(before, File.ReadAllText(Json(game) + ".bak"));
        Assert.True(File.Exists(Path.Combine(game.SaveFolder, "BaseBuilder.identity")));
        var manager = Singleton<SaveManager>.Instance;
        manager.ClearBaseLevelOutdatedSaves(game.SaveFolder);
        // The backup is on the game's approved list, so clearing outdated saves leaves it in
        // place.
        Assert.Contains("BaseBuilder.json.bak", manager.ApprovedBaseLevelPaths.ToArray());
    }

    [Fact] // A game save error keeps the record and the old file, and blocks later saves
    public void AGameSaveErrorKeepsTheRecordAndBlocksSaving()
    {
        var (w, _, floor, _) = Base();
        using var game = Start(w);
        var before = File.ReadAllText(Json(game));
        game.Mod.ProcessRequest(new BuildRequest { Id = RulesApplyTests.G(), Action = "rename", Target = floor.Id, BaseName = "Cabin", PlayerCode = game.Player.PlayerCode });
        // The static failure flag is reset in finally so later tests are not affected.
        SaveManager.SaveError = true;
        try { Save(game); }
        finally { SaveManager.SaveError = false; }
        Assert.Equal(before, File.ReadAllText(Json(game)));
        Assert.True(File.Exists(SaveSafety.IntentPath(Recovery(game), game.SaveFolder)));
        // The leftover record blocks the next save before the game starts it.
        Assert.Equal(0, Save(game));
    }

    [Fact]
    public void ASaveIsRefusedWithANoticeWhileTheBuildingFileIsDamaged()
    {
        // A lone brace is not valid JSON, so the world never becomes ready.
        using var game = new Game(beforeLoad: g => File.WriteAllText(Json(g), "{"));
        Assert.False(game.Mod.WorldReady);
        Assert.Equal(0, Save(game));
        // The bed in the player's home, one of the game's save points.
        var bed = UnityEngine.Object.FindObjectsOfType<SavePoint>().Single(p => p.name == "Bed");
        // Hovering is what refreshes the bed's message and its disabled state.
        bed.Hovered();
        Assert.StartsWith("Saving paused: the building file", bed.IntObj.message);
        Assert.Equal(Il2CppScheduleOne.Interaction.InteractableObject.EInteractableState.Disabled, bed.IntObj.interactionState);
        int started = 0;
        Singleton<SaveManager>.Instance.onSaveStart.AddListener((UnityAction)new Action(() => started++));
        // Using the disabled bed starts no save, and the damaged file stays as it was.
        bed.Interacted();
        Assert.Equal(0, started);
        Assert.Equal("{", File.ReadAllText(Json(game)));
        Assert.StartsWith("Game save paused: the building file for this save needs attention", Notice(game.Mod));
    }
}
