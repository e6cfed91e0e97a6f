// Stand-in for FishNet's managers: the network manager, its server and client sides (spawn state kept per object) and its prefab list.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppFishNet.Connection;
using Il2CppFishNet.Managing.Client;
using Il2CppFishNet.Managing.Object;
using Il2CppFishNet.Managing.Server;
using Il2CppFishNet.Object;
using UnityEngine;

namespace Il2CppFishNet
{
    public static class InstanceFinder
    {
        public static Managing.NetworkManager NetworkManager
        {
            get { Managing.NetworkManager.Instances.RemoveAll(m => m == null); return Managing.NetworkManager.Instances.LastOrDefault(); }
        }
        public static ServerManager ServerManager => NetworkManager?.ServerManager;
        public static bool IsServer => NetworkManager?.IsServer == true;
    }
}

namespace Il2CppFishNet.Managing
{
    public class NetworkManager : MonoBehaviour
    {
        internal static readonly List<NetworkManager> Instances = new();
        private readonly List<NetworkObject> _pooled = new();

        public NetworkManager() { ServerManager = new ServerManager(this); ClientManager = new ClientManager(this); Instances.Add(this); }
        public ServerManager ServerManager { get; }
        public ClientManager ClientManager { get; }
        public PrefabObjects SpawnablePrefabs { get; set; }
        public bool IsServer => ServerManager.Started;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public NetworkObject GetPooledInstantiated(int prefabId, ushort collectionId, bool asServer)
        {
            var found = _pooled.FirstOrDefault(n => n != null && n.PrefabId == prefabId && n.SpawnableCollectionId == collectionId);
            if (found != null) _pooled.Remove(found);
            return found;
        }

        public void StorePooledInstantiated(NetworkObject instantiated, bool asServer) => _pooled.Add(instantiated);
    }
}

namespace Il2CppFishNet.Managing.Object
{
    public class ManagedObjects : Il2CppSystem.Object
    {
        public Dictionary<int, NetworkObject> Spawned { get; } = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanPredictedSpawn(NetworkObject nob, NetworkConnection spawner) => nob != null && nob.AllowPredictedSpawning;
    }

    public class ServerObjects : ManagedObjects { }

    public class PrefabObjects : Il2CppSystem.Object
    {
        private readonly List<NetworkObject> _prefabs = new();
        public int GetObjectCount() => _prefabs.Count;
        public NetworkObject GetObject(bool asServer, int id) => id >= 0 && id < _prefabs.Count ? _prefabs[id] : null;
        public void AddObject(NetworkObject networkObject, bool checkForDuplicates = false)
        {
            if (checkForDuplicates && _prefabs.Contains(networkObject)) return;
            networkObject.PrefabId = (ushort)_prefabs.Count;
            _prefabs.Add(networkObject);
        }
    }
}

namespace Il2CppFishNet.Managing.Server
{
    public enum KickReason : short { Unset, MalformedData }
    public enum LoggingType : byte { Off, Common }

    public class ServerManager : Il2CppSystem.Object
    {
        private readonly NetworkManager _manager;
        private int _nextObjectId;
        internal ServerManager(NetworkManager manager) => _manager = manager;
        public bool Started { get; private set; }
        public ServerObjects Objects { get; } = new();

        public bool StartConnection() => Started = true;

        /// <summary>
        /// This stub despawns every spawned object and clears Started, but ignores
        /// sendDisconnectMessage and stops no transport as FishNet does.
        /// </summary>
        public bool StopConnection(bool sendDisconnectMessage)
        {
            foreach (var nob in Objects.Spawned.Values.ToArray()) Despawn(nob, new Il2CppSystem.Nullable<DespawnType>(DespawnType.Destroy));
            Started = false;
            return true;
        }

        /// <summary>
        /// Object ids count up from zero and are never reused, unlike FishNet's cache of free ids;
        /// a stopped server or an already spawned object makes this return without logging.
        /// </summary>
        public void Spawn(NetworkObject nob, NetworkConnection ownerConnection = null)
        {
            if (!Started || nob == null || nob.IsSpawned) return;
            int id = _nextObjectId++;
            nob.Preinitialize_Internal(_manager, id, ownerConnection, true);
            nob.IsSpawned = true;
            Objects.Spawned[id] = nob;
            nob.Initialize(true);
        }

        /// <summary>
        /// With no despawn type given, this stub destroys the object, where FishNet uses the
        /// object's own default despawn type.
        /// </summary>
        public void Despawn(NetworkObject nob, Il2CppSystem.Nullable<DespawnType> despawnType)
        {
            if (nob == null || !nob.IsSpawned) return;
            Objects.Spawned.Remove(nob.ObjectId);
            nob.Deinitialize();
            if (despawnType.HasValue && despawnType.Value == DespawnType.Pool)
            {
                nob.gameObject.SetActive(false);
                _manager.StorePooledInstantiated(nob, true);
            }
            else UnityEngine.Object.Destroy(nob.gameObject);
        }
    }
}

namespace Il2CppFishNet.Managing.Client
{
    // A guest's side: connected to another PC's server, it sets up the objects that server spawns as a client's.
    public class ClientManager : Il2CppSystem.Object
    {
        private readonly NetworkManager _manager;
        private int _nextObjectId;
        internal ClientManager(NetworkManager manager) => _manager = manager;
        public bool Started { get; private set; }

        public bool StartConnection() => Started = true;

        // An object the server spawned, as it arrives here.
        public void Spawned(NetworkObject nob, NetworkConnection ownerConnection = null)
        {
            if (!Started || nob == null || nob.IsSpawned) return;
            nob.Preinitialize_Internal(_manager, _nextObjectId++, ownerConnection, false);
            nob.IsSpawned = true;
            nob.Initialize(false);
        }
    }
}

namespace Il2CppFishNet.Managing.Timing { internal static class Imported { } }
