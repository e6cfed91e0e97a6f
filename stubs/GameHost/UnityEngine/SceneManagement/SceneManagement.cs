// Stand-in for UnityEngine.SceneManagement: scenes are named records that the start program loads and unloads; loading raises sceneLoaded, unloading destroys the scene's objects and raises sceneUnloaded.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public readonly struct Scene : IEquatable<Scene>
    {
        internal readonly int Handle; // 0 is no scene
        internal Scene(int handle) => Handle = handle;
        private SceneManager.Record Record => SceneManager.Records.TryGetValue(Handle, out var r) ? r : null;
        public string name => Record?.Name;
        public int buildIndex => Record?.BuildIndex ?? -1;
        public bool isLoaded => Record?.Loaded == true;
        public bool IsValid() => isLoaded;
        public GameObject[] GetRootGameObjects()
        {
            var self = this;
            return Object.LiveOf<GameObject>().Where(g => g.transform.parent == null && g.scene == self).ToArray();
        }
        public bool Equals(Scene other) => Handle == other.Handle;
        public override bool Equals(object obj) => obj is Scene other && Equals(other);
        public override int GetHashCode() => Handle;
        public static bool operator ==(Scene a, Scene b) => a.Handle == b.Handle;
        public static bool operator !=(Scene a, Scene b) => a.Handle != b.Handle;
    }

    public static class SceneManager
    {
        internal sealed class Record { public string Name; public int BuildIndex; public bool Loaded; }
        internal static readonly Dictionary<int, Record> Records = new() { [1] = new() { Name = "DontDestroyOnLoad", BuildIndex = -1, Loaded = true } };
        private static readonly List<string> BuildOrder = new();
        private static int _active;

        // The scene that objects kept by DontDestroyOnLoad move to, and the one new objects join.
        internal static Scene Kept => new(1);
        internal static Scene ForNewObject => new(_active);

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;

        public static Scene GetActiveScene() => new(_active);
        public static Scene GetSceneByName(string name) =>
            new(Records.Where(r => r.Key != 1 && r.Value.Loaded && r.Value.Name == name).Select(r => r.Key).FirstOrDefault());

        // The start program's way in: a scene's build index is the order its name was first loaded.
        public static Scene LoadScene(string name, LoadSceneMode mode = LoadSceneMode.Single)
        {
            if (mode == LoadSceneMode.Single)
                foreach (var open in Records.Where(r => r.Key != 1 && r.Value.Loaded).Select(r => r.Value.Name).ToArray()) UnloadScene(open);
            if (!BuildOrder.Contains(name)) BuildOrder.Add(name);
            int handle = Records.Keys.Max() + 1;
            Records[handle] = new Record { Name = name, BuildIndex = BuildOrder.IndexOf(name), Loaded = true };
            if (mode == LoadSceneMode.Single || _active == 0) _active = handle;
            var scene = new Scene(handle);
            // In this stub the scene is loaded at once and sceneLoaded is raised before this call
            // returns, whereas Unity completes a LoadScene call in a later frame.
            sceneLoaded?.Invoke(scene, mode);
            return scene;
        }

        public static bool UnloadScene(string name)
        {
            var scene = GetSceneByName(name);
            if (!scene.IsValid()) return false;
            foreach (var root in scene.GetRootGameObjects()) Object.Destroy(root);
            Records[scene.Handle].Loaded = false;
            if (_active == scene.Handle) _active = Records.Where(r => r.Key != 1 && r.Value.Loaded).Select(r => r.Key).FirstOrDefault();
            sceneUnloaded?.Invoke(scene);
            return true;
        }
    }
}
