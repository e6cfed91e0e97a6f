// Stand-in for FishNet's networked objects: they hold the ids, owner and spawn state set on them; nothing goes over a network.
using System.Runtime.CompilerServices;
using Il2CppFishNet.Connection;
using Il2CppFishNet.Managing;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Il2CppFishNet.Object
{
    public enum DespawnType : byte { Default, Pool, Destroy }

    public class NetworkObject : MonoBehaviour
    {
        public NetworkManager NetworkManager { get; private set; }
        public int ObjectId { get; private set; } = -1;
        public NetworkConnection Owner { get; private set; }
        public int OwnerId => Owner?.ClientId ?? -1;
        public bool IsSpawned { get; internal set; }
        public bool IsServerInitialized { get; private set; }
        public bool IsClientInitialized { get; private set; }
        public bool IsNetworked { get; private set; } = true;
        public ushort PrefabId { get; set; } = ushort.MaxValue;
        public ushort SpawnableCollectionId { get; set; }
        public bool AllowPredictedSpawning { get; set; }
        public NetworkConnection PredictedSpawner { get; set; }
        public Il2CppSystem.Collections.Generic.List<NetworkObject> ChildNetworkObjects { get; set; } = new();
        public Il2CppReferenceArray<NetworkBehaviour> _networkBehaviours { get; set; } = new(0);
        public Il2CppReferenceArray<NetworkBehaviour> NetworkBehaviours => _networkBehaviours;
        public sbyte _initializeOrder { get; set; }

        public void SetIsNetworked(bool value) => IsNetworked = value;

        public bool _disabledNetworkBehavioursInitialized { get; set; }

        public void InitializeNetworkBehavioursIfDisabled()
        {
            if (_disabledNetworkBehavioursInitialized) return;
            _disabledNetworkBehavioursInitialized = true;
            for (int i = 0; i < _networkBehaviours.Length; i++)
                _networkBehaviours[i]?.SerializeComponents(this, (byte)i);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Preinitialize_Internal(NetworkManager networkManager, int objectId, NetworkConnection owner, bool asServer)
        {
            NetworkManager = networkManager; ObjectId = objectId; Owner = owner;
            InitializeNetworkBehavioursIfDisabled();
        }

        /// <summary>
        /// Only sets the server or client flag and, for a client, marks each behaviour's
        /// OnStartClientCalled; unlike FishNet, no OnStartServer or OnStartClient callback is run.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize(bool asServer)
        {
            if (asServer) { IsServerInitialized = true; return; }
            IsClientInitialized = true;
            foreach (var behaviour in _networkBehaviours) if (behaviour != null) behaviour.OnStartClientCalled = true;
        }

        internal void Deinitialize() { IsSpawned = IsServerInitialized = IsClientInitialized = false; ObjectId = -1; }

        // Spawns another object through this object's network manager.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Spawn(GameObject go, NetworkConnection ownerConnection = null, Scene scene = default) =>
            NetworkManager?.ServerManager.Spawn(go.GetComponent<NetworkObject>(), ownerConnection);
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject _networkObjectCache { get; set; }
        // Set when the object initializes its behaviours; before that, the network object above it (as a prefab would have stored).
        public NetworkObject NetworkObject => _networkObjectCache ?? GetComponentInParent<NetworkObject>(true);
        public byte ComponentIndex { get; set; }
        public void SerializeComponents(NetworkObject nob, byte componentIndex) { _networkObjectCache = nob; ComponentIndex = componentIndex; }
        public NetworkConnection Owner => NetworkObject?.Owner;
        public int OwnerId => NetworkObject?.OwnerId ?? -1;
        public bool IsSpawned => NetworkObject?.IsSpawned == true;
        public bool IsServerInitialized => NetworkObject?.IsServerInitialized == true;
        public bool IsClientInitialized => NetworkObject?.IsClientInitialized == true;
        public bool IsHost => IsServerInitialized && IsClientInitialized;
        public bool IsOwner => Owner?.IsLocalClient == true;
        public bool OnStartClientCalled { get; internal set; }
        // Server RPC handlers by hash; the generated code that fills them does not exist here.
        public Il2CppSystem.Collections.Generic.Dictionary<uint, System.Delegate> _serverRpcDelegates { get; } = new();
    }
}

namespace Il2CppFishNet.Object.Synchronizing { internal static class Imported { } }
