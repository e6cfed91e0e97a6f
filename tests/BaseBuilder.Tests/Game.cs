using Il2CppScheduleOne.PlayerScripts;
using ModHost;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BaseBuilder.Tests;

// The mod as its start runs it (ModHost), in the game ModHost's Main scene gives it, with the save
// folder holding `save` as its building file and the player holding `inventory`, in the Steam lobby `lobby`
// (Host.NewLobby: one a host opens; a guest joins the host's). Creative mode and the title screen's balcony start off.
internal sealed class Game : IDisposable
{
    public readonly string Folder = Directory.CreateTempSubdirectory("bab-").FullName;
    public string SaveFolder => Path.Combine(Folder, "Save");
    public Host Host { get; private set; }
    public BuilderMod Mod => Host.Mod;
    public Player Player = null!;

    public Game(bool host = true, Action<Game>? beforeLoad = null, World? save = null, ulong lobby = 0, params (string Id, int Count)[] inventory)
    {
        Directory.CreateDirectory(SaveFolder);
        if (save != null) Codec.Save(SaveFolder, save);
        // The player has switched the title screen's balcony off: it takes a second to set up, and it has its own test.
        Directory.CreateDirectory(Path.Combine(Folder, "UserData"));
        File.WriteAllText(Path.Combine(Folder, "UserData", "MelonPreferences.cfg"), "[BaseBuilder]\nBalconyMainMenu = False\n");
        Host = new Host(Path.Combine(Folder, "UserData"));
        Player = Host.StartGame(SaveFolder, host, () => beforeLoad?.Invoke(this), lobby, inventory);
        // The first second of play: the mod's once-a-second upkeep has run since the load.
        Frames(60);
    }

    // The game quit and started again on the same folders.
    public void Restart()
    {
        Host.UnloadScene("Main");
        Host.Stop();
        Host = new Host(Path.Combine(Folder, "UserData"));
        Player = Host.StartGame(SaveFolder);
        Frames(60);
    }

    public void Frames(int count, params KeyCode[] held) { for (int i = 0; i < count; i++) Host.Frame(held); }

    // One frame with the keys held, then one with nothing held, as a press.
    public void Press(params KeyCode[] keys) { Host.Frame(keys); Host.Frame(); }

    public void Dispose()
    {
        Host.UnloadScene("Main");
        Host.Stop();
        Player.Local = null;
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
