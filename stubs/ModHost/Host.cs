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
    }

    public void LoadScene(string name)
    {
        var scene = SceneManager.LoadScene(name);
        Mod.OnSceneWasLoaded(scene.buildIndex, name);
    }

    public void UnloadScene(string name)
    {
        int index = SceneManager.GetSceneByName(name).buildIndex;
        SceneManager.UnloadScene(name);
        Mod.OnSceneWasUnloaded(index, name);
    }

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
        Mod.OnDeinitializeMelon();
        Mod.HarmonyInstance.UnpatchSelf();
    }
}
