using Il2CppFishNet.Managing;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using ModHost;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BaseBuilder.Tests;

// The mod as its start runs it (ModHost), in a game whose Main scene holds what the game would
// have there: a hosting lobby and server, a loaded save folder (holding `save` as its building
// file), the item registry, a game property's furnishing grid, the loading-bay material, a text of
// the game's HUD, and the spawned local player with inventory and camera. Creative mode starts off.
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
        MelonLoader.MelonPreferences.CreateCategory("BaseBuilder").CreateEntry("CreativeMode", false).Value = false;
        Host = new Host(Path.Combine(Folder, "UserData"));
        Host.LoadScene("Menu");
        Host.LoadScene("Main");
        var world = new GameObject("Game");
        var network = world.AddComponent<NetworkManager>();
        network.ServerManager.StartConnection();
        world.AddComponent<Lobby>().IsHost = host;
        world.AddComponent<SaveManager>();
        world.AddComponent<LoadManager>().StartGame(new SaveInfo { SavePath = SaveFolder });
        new GameObject("HUD text").AddComponent<UnityEngine.UI.Text>().font = new Font();
        new GameObject("Registry").AddComponent<Il2CppScheduleOne.Registry>().Awake();
        new GameObject("Property grid").AddComponent<Il2CppScheduleOne.Tiles.Grid>()
            .RegisterTile(new GameObject("Tile").AddComponent<Il2CppScheduleOne.Tiles.Tile>());
        _ = new Material(Shader.Find("Standard")) { name = "loading bay mat" };
        beforeLoad?.Invoke(this);
        var body = new GameObject("Player");
        body.AddComponent<NetworkObject>();
        Player = body.AddComponent<Player>();
        Player.PlayerCode = "76561190000000001";
        Player.Local = Player;
        body.AddComponent<PlayerInventory>();
        body.AddComponent<PlayerCamera>().Camera = body.AddComponent<Camera>();
        body.AddComponent<PlayerMovement>();
        network.ServerManager.Spawn(body.GetComponent<NetworkObject>());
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
