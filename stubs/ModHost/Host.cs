// Stand-in for MelonLoader's part in running the mod: create it, patch it, initialise it, load scenes and step frames.
using BaseBuilder;
using Il2CppFishNet.Managing;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppSteamworks;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ModHost;

public sealed class Host
{
    public const float FrameSeconds = 1f / 60f, LoadSeconds = 10f, LoadingFrameSeconds = 4f;
    public const ulong HostUser = 76561190000000001, GuestUser = 76561190000000002, NewLobby = ulong.MaxValue;
    public const int MenuFrames = 120;
    public BuilderMod Mod { get; } = new();
    // The Steam lobby the game is in (0 for none).
    public ulong Lobby { get; private set; }

    public Host(string userData)
    {
        MelonEnvironment.UserDataDirectory = userData;
        Directory.CreateDirectory(userData);
        var assembly = typeof(BuilderMod).Assembly;
        Mod.Register(assembly);
        Mod.HarmonyInstance.PatchAll(assembly);
        Mod.OnInitializeMelon();
        // Like MelonLoader, every scene Unity loads or unloads is reported to the mod.
        SceneManager.sceneLoaded += Loaded;
        SceneManager.sceneUnloaded += Unloaded;
    }

    void Loaded(Scene scene, LoadSceneMode mode) => Mod.OnSceneWasLoaded(scene.buildIndex, scene.name);
    void Unloaded(Scene scene) => Mod.OnSceneWasUnloaded(scene.buildIndex, scene.name);

    public void LoadScene(string name) => SceneManager.LoadScene(name);

    // As the game starts a save: the title screen and its managers, the save loaded (or, for a guest, the host's
    // lobby joined), Main loaded and filled, the loading screen's frames, then the local player spawned.
    // This PC's Steam user is the host's or a guest's; its player code is its Steam id. The game is in the Steam lobby
    // `lobby` (0 for none): NewLobby is one a host opens for its friends, another the host's lobby a guest joins.
    public Player StartGame(string saveFolder, bool host = true, Action? beforePlayer = null, ulong lobby = 0, params (string Id, int Count)[] inventory)
    {
        // The title screen takes some seconds of real time.
        Time.Advance(LoadSeconds);
        SteamUser.Local = new CSteamID(host ? HostUser : GuestUser);
        LoadScene("Menu");
        var managers = MainScene.Managers(host, lobby);
        TitleScreen();
        var loader = managers.GetComponent<LoadManager>();
        if (host) loader.StartGame(new SaveInfo { SavePath = saveFolder });
        else loader.LoadAsClient(SteamMatchmaking.GetLobbyOwner(new CSteamID(lobby)).ToString());
        Lobby = (Singleton<Lobby>.Instance._lobbyService as SteamLobbyService)?._lobbyID ?? 0;
        LoadScene("Main");
        MainScene.Fill();
        beforePlayer?.Invoke();
        // The loading screen's slow frames, while the save loads or the join replicates: the mod runs and registers its items.
        for (int frame = 0; frame < LoadManager.LoadFrames; frame++) Step(LoadingFrameSeconds);
        var player = MainScene.SpawnPlayer(inventory);
        player.PlayerCode = SteamUser.GetSteamID().ToString();
        // A guest's player comes from the host's server.
        if (!host) managers.GetComponent<NetworkManager>().ClientManager.Spawned(player.GetComponent<NetworkObject>());
        return player;
    }

    // The title screen's own content, and some seconds of its frames before a game starts.
    public void TitleScreen()
    {
        MainScene.TitleScreen();
        for (int i = 0; i < MenuFrames; i++) Frame();
    }

    // A click on the shown UI button of that name, as Unity's event system delivers it: a greyed-out one does nothing.
    public void Click(string button)
    {
        if (GameObject.Find(button)?.GetComponent<UnityEngine.UI.Button>() is { interactable: true } shown) shown.onClick.Invoke();
    }

    // The game's save, as its save point or autosave would run it.
    public void Save() => Il2CppScheduleOne.DevUtilities.Singleton<SaveManager>.Instance.Save();

    public void UnloadScene(string name) => SceneManager.UnloadScene(name);

    // One frame with these keys held: the clock and the game's clock move on, Steam's callbacks run, then OnUpdate, coroutines and OnLateUpdate.
    public void Frame(params KeyCode[] held) => Step(FrameSeconds, held);

    void Step(float seconds, params KeyCode[] held)
    {
        Time.Advance(seconds);
        var clock = NetworkSingleton<TimeManager>.Instance;
        if (clock != null) clock.Tick(seconds);
        Input.SetFrame(held);
        SteamAPI.RunCallbacks();
        Mod.OnUpdate();
        MelonCoroutines.Step();
        Mod.OnLateUpdate();
    }

    public void Stop()
    {
        // The game's own objects kept across scenes end with the game.
        foreach (var kept in MainScene.Kept) UnityEngine.Object.Destroy(kept);
        MainScene.Kept.Clear();
        SteamAPI.Shutdown();
        SceneManager.sceneLoaded -= Loaded;
        SceneManager.sceneUnloaded -= Unloaded;
        Mod.OnDeinitializeMelon();
        Mod.HarmonyInstance.UnpatchSelf();
    }
}
