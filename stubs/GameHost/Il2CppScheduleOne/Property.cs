// Stand-in for the game's properties (bases the player can own), their contents and sink taps (a tap fills the water container in hand).
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.Tiles;
using UnityEngine;
using UnityEngine.Events;
using List = Il2CppSystem.Collections.Generic;

namespace Il2CppScheduleOne.Property
{
    // Every property created joins Properties; OwnedProperties and UnownedProperties are read from it.
    public class Property : Il2CppFishNet.Object.NetworkBehaviour
    {
        public static List.List<Property> Properties { get; } = new();
        public static List.List<Property> OwnedProperties => Filter(true);
        public static List.List<Property> UnownedProperties => Filter(false);
        private static List.List<Property> Filter(bool owned)
        {
            var list = new List.List<Property>();
            foreach (var p in Properties) if (p.IsOwned == owned) list.Add(p);
            return list;
        }
        public Property() => Properties.Add(this);

        public string propertyCode { get; set; } = "";
        public string propertyName { get; set; } = "";
        public string PropertyCode => propertyCode;
        public string PropertyName => propertyName;
        public bool IsOwned { get; set; }
        public string IsOwnedVariable { get; set; }
        public bool OwnedByDefault { get; set; }
        public float Price { get; set; }
        public int EmployeeCapacity { get; set; }
        public bool ContentCullingEnabled { get; set; }
        public bool IsContentCulled { get; set; }
        public Il2CppReferenceArray<GameObject> ObjectsToCull { get; set; }
        public List.List<Employees.Employee> Employees { get; set; } = new();
        public List.List<BuildableItem> BuildableItems { get; set; } = new();
        public List.List<Management.IConfigurable> Configurables { get; set; } = new();
        public List.List<Grid> Grids { get; set; } = new();
        public List.List<Misc.ModularSwitch> Switches { get; set; } = new();
        public List.List<Misc.InteractableToggleable> Toggleables { get; set; } = new();
        public Il2CppReferenceArray<Delivery.LoadingDock> LoadingDocks { get; set; }
        public List.List<string> LocalExtraFiles { get; set; } = new();
        public List.List<string> LocalExtraFolders { get; set; } = new();
        public List.List<string> savedObjectPaths { get; set; } = new();
        public List.List<string> savedEmployeePaths { get; set; } = new();
        public UnityEvent onThisPropertyAcquired { get; set; } = new();
        public PropertyContentsContainer Container { get; set; }
        public GameObject BoundingBox { get; set; }
        public Il2CppReferenceArray<BoxCollider> propertyBoundsColliders { get; set; }
        public Transform SpawnPoint { get; set; }
        public Transform InteriorSpawnPoint { get; set; }
        public Transform NPCSpawnPoint { get; set; }
        public Il2CppReferenceArray<Transform> EmployeeIdlePoints { get; set; }
        public RectTransform WorldspaceUIContainer { get; set; }
        public PropertyDisposalArea DisposalArea { get; set; }
        public GameObject ForSaleSign { get; set; }
        public bool ShouldSave() => IsOwned;
        public bool DoBoundsContainPoint(Vector3 point)
        {
            if (propertyBoundsColliders != null)
                foreach (var c in propertyBoundsColliders) if (c != null && c.bounds.Contains(point)) return true;
            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)] public void Awake() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void Start() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void SetOwned_Server() => ReceiveOwned_Networked();
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReceiveOwned_Networked()
        {
            IsOwned = true;
            onThisPropertyAcquired?.Invoke();
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public void Load(PropertyData propertyData, string dataPath) => IsOwned = true;
    }

    public class PropertyManager : Singleton<PropertyManager>
    {
        public Property GetProperty(string code)
        {
            foreach (var p in Property.Properties) if (p.PropertyCode == code) return p;
            return null;
        }
    }

    public class PropertyContentsContainer : MonoBehaviour
    {
        public Property _Property_k__BackingField { get; set; }
        public Property Property => _Property_k__BackingField;
        public void SetProperty(Property property) => _Property_k__BackingField = property;
    }

    public class PropertyDisposalArea : MonoBehaviour
    {
        public Transform StandPoint { get; set; }
        public Transform TrashDropPoint { get; set; }
    }

    // A sink tap: held open by a player or worker filling a water container; interacting fills the one in hand.
    public class Tap : Il2CppFishNet.Object.NetworkBehaviour
    {
        public Transform CameraPos { get; set; }
        public Transform FillableModelContainer { get; set; }
        public InteractableObject _interactable { get; set; }
        public Clickable _handleClickable { get; set; }
        public Transform _handleTransform { get; set; }
        public Transform _handlePromptAnchor { get; set; }
        public Il2CppSystem.Object _handlePromptData { get; set; }
        public ParticleSystem _waterParticles { get; set; }
        public AudioSourceController _waterRunningSound { get; set; }
        public AudioSourceController _squeakSound { get; set; }
        public float _normalizedTapFlow { get; set; }
        public bool field_Private_Boolean_0 { get; set; }
        public bool field_Private_Boolean_1 { get; set; }
        public bool _IsHeldOpen_k__BackingField { get; set; }
        public Il2CppFishNet.Object.NetworkObject _PlayerUserObject_k__BackingField { get; set; }
        public Il2CppFishNet.Object.NetworkObject _NPCUserObject_k__BackingField { get; set; }
        public bool IsHeldOpen => _IsHeldOpen_k__BackingField;
        public void SetHandleEnabled(bool enabled) { if (_handleClickable != null) _handleClickable.ClickableEnabled = enabled; }
        [MethodImpl(MethodImplOptions.NoInlining)] public bool CanInteract(out string reason) { reason = ""; return !IsHeldOpen; }
        // The player takes the tap and holds it open until the water container in hand (seated under it) is full, then lets go.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Interacted()
        {
            if (DevUtilities.PlayerSingleton<PlayerScripts.PlayerInventory>.Instance?.EquippedItem is not ItemFramework.WaterContainerInstance
                { WaterContainerDefinition: { } container } water) return;
            RpcLogic___SetPlayerUser_3323014238(PlayerScripts.Player.Local?.GetComponent<Il2CppFishNet.Object.NetworkObject>());
            SetHeldOpen(true);
            if (IsHeldOpen) water.CurrentFillAmount = container.Capacity;
            SetHeldOpen(false);
            RpcLogic___SetPlayerUser_3323014238(null);
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public void SetHeldOpen(bool open) => RpcLogic___SetHeldOpen_1140765316(open);
        [MethodImpl(MethodImplOptions.NoInlining)] public void RpcLogic___SetHeldOpen_1140765316(bool open) => _IsHeldOpen_k__BackingField = open;
        [MethodImpl(MethodImplOptions.NoInlining)] public void RpcLogic___SetPlayerUser_3323014238(Il2CppFishNet.Object.NetworkObject playerObject) => _PlayerUserObject_k__BackingField = playerObject;
        [MethodImpl(MethodImplOptions.NoInlining)] public void RpcLogic___SetNPCUser_3323014238(Il2CppFishNet.Object.NetworkObject npcObject) => _NPCUserObject_k__BackingField = npcObject;
    }
}

namespace Il2CppScheduleOne.Interaction
{
    public class Clickable : MonoBehaviour
    {
        public UnityEvent<RaycastHit> onClickStart { get; set; } = new();
        public UnityEvent onClickEnd { get; set; } = new();
        public bool ClickableEnabled { get; set; } = true;
        public bool _IsHeld_k__BackingField { get; set; }
        public Transform _gamepadLureLocationOverride { get; set; }
    }
}

namespace Il2CppScheduleOne
{
    public class AudioSourceController : MonoBehaviour
    {
        public AudioSource _audioSource { get; set; }
    }
}
