// Stand-in for MelonLoader's part in running the mod: create it, patch it, initialise it, load scenes and step frames.
using BaseBuilder;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ModHost;

public sealed class Host
{
    public const float FrameSeconds = 1f / 60f;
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
        SceneManager.sceneLoaded -= Loaded;
        SceneManager.sceneUnloaded -= Unloaded;
        Mod.OnDeinitializeMelon();
        Mod.HarmonyInstance.UnpatchSelf();
    }
}
