using Il2CppScheduleOne.PlayerScripts;
using ModHost;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BaseBuilder.Tests;

// The mod as its start runs it (ModHost), in the game ModHost's Main scene gives it, with the save
// folder holding `save` as its building file. Creative mode and the title screen's balcony start off.
internal sealed class Game : IDisposable
{
    public readonly string Folder = Directory.CreateTempSubdirectory("bab-").FullName;
    public string SaveFolder => Path.Combine(Folder, "Save");
    public readonly Host Host;
    public BuilderMod Mod => Host.Mod;
    public Player Player = null!;

    public Game(bool host = true, Action<Game>? beforeLoad = null, World? save = null)
    {
        Directory.CreateDirectory(SaveFolder);
        if (save != null) Codec.Save(SaveFolder, save);
        var preferences = MelonLoader.MelonPreferences.CreateCategory("BaseBuilder");
        preferences.CreateEntry("CreativeMode", false).Value = false;
        // The title screen's balcony takes a second to set up; it has its own test, and the player may switch it off.
        preferences.CreateEntry("BalconyMainMenu", true).Value = false;
        Host = new Host(Path.Combine(Folder, "UserData"));
        Player = Host.StartGame(SaveFolder, host, () => beforeLoad?.Invoke(this));
        Frames(5);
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
