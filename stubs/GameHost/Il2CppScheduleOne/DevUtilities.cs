// Stand-in for the game's singleton bases, its item registry and GUID-registerable interface.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.ItemFramework;

namespace Il2CppScheduleOne.DevUtilities
{
    // Instance is the object last created (as Awake sets it) or set by the start program.
    public class Singleton<T> : UnityEngine.MonoBehaviour where T : class
    {
        public static T Instance { get; set; }
        public static bool InstanceExists => Instance != null;
        public Singleton() { if (this is T self) Instance = self; }
    }

    public class PlayerSingleton<T> : UnityEngine.MonoBehaviour where T : class
    {
        public static T Instance { get; set; }
        public static bool InstanceExists => Instance != null;
        public PlayerSingleton() { if (this is T self) Instance = self; }
    }

    public class NetworkSingleton<T> : Il2CppFishNet.Object.NetworkBehaviour where T : class
    {
        public static T Instance { get; set; }
        public static bool InstanceExists => Instance != null;
        public NetworkSingleton() { if (this is T self) Instance = self; }
    }

    public static class NavMeshUtility
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public static void ClearCache() { }
    }
}

namespace Il2CppScheduleOne
{
    // Il2Cpp exposes the interface as a class; GUID-registered scene objects derive from it so Cast works.
    public class IGUIDRegisterable : UnityEngine.MonoBehaviour
    {
        public Il2CppSystem.Guid GUID { get; protected set; }
        public void SetGUID(Il2CppSystem.Guid guid) => GUID = guid;
    }

    public class Registry : DevUtilities.Singleton<Registry>
    {
        private static readonly Dictionary<string, ItemDefinition> Items = new(StringComparer.OrdinalIgnoreCase);
        // Items are found only while the registry itself is there (not after its scene is gone).
        public static ItemDefinition GetItem(string id) => Instance != null && id != null && Items.TryGetValue(id, out var item) ? item : null;
        public static void AddToRegistry(ItemDefinition item) => Items[item.ID] = item;
        [MethodImpl(MethodImplOptions.NoInlining)] public void Awake() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void RemoveRuntimeItems() { }
    }
}
