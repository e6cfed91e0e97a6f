// Stand-in for MelonLoader's part in running the mod: create it, patch it, initialise it, load scenes and step frames.
using BaseBuilder;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ModHost;

public sealed class Host
{
    public const float FrameSeconds = 1f / 60f, LoadSeconds = 10f;
    public const int MenuFrames = 120;
    public BuilderMod Mod { get; } = new();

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
    // lobby joined), Main loaded and filled, then the local player spawned.
    public Player StartGame(string saveFolder, bool host = true, Action? beforePlayer = null, params (string Id, int Count)[] inventory)
    {
        // The title screen and the loading screen take some seconds of real time.
        Time.Advance(LoadSeconds);
        LoadScene("Menu");
        var managers = MainScene.Managers(host);
        TitleScreen();
        if (host) managers.GetComponent<LoadManager>().StartGame(new SaveInfo { SavePath = saveFolder });
        else managers.GetComponent<LoadManager>().LoadAsClient("76561190000000000");
        LoadScene("Main");
        MainScene.Fill();
        beforePlayer?.Invoke();
        return MainScene.SpawnPlayer(inventory);
    }

    // The title screen's own content, and some seconds of its frames before a game starts.
    public void TitleScreen()
    {
        MainScene.TitleScreen();
        for (int i = 0; i < MenuFrames; i++) Frame();
    }

    // A click on the shown UI button of that name, as Unity's event system delivers it.
    public void Click(string button) => GameObject.Find(button)?.GetComponent<UnityEngine.UI.Button>()?.onClick.Invoke();

    // The game's save, as its save point or autosave would run it.
    public void Save() => Il2CppScheduleOne.DevUtilities.Singleton<SaveManager>.Instance.Save();

    public void UnloadScene(string name) => SceneManager.UnloadScene(name);

    // One frame with these keys held: the clock moves on, then OnUpdate, coroutines and OnLateUpdate run.
    public void Frame(params KeyCode[] held)
    {
        Time.Advance(FrameSeconds);
        Input.SetFrame(held);
        Mod.OnUpdate();
        MelonCoroutines.Step();
        Mod.OnLateUpdate();
    }

    public void Stop()
    {
        // The game's own objects kept across scenes end with the game.
        foreach (var kept in MainScene.Kept) UnityEngine.Object.Destroy(kept);
        MainScene.Kept.Clear();
        SceneManager.sceneLoaded -= Loaded;
        SceneManager.sceneUnloaded -= Unloaded;
        Mod.OnDeinitializeMelon();
        Mod.HarmonyInstance.UnpatchSelf();
    }
}
