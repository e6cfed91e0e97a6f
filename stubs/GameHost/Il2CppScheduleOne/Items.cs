// Stand-in for the game's items: definitions, instances, slots, storage (its slots made as it wakes, opened to the local player) and placeable storage.
using System.Runtime.CompilerServices;
using Il2CppFishNet.Connection;
using Il2CppFishNet.Object;
using Il2CppFishNet.Serializing;
using Il2CppFishNet.Transporting;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;

namespace Il2CppScheduleOne.ItemFramework
{
    public class ItemDefinition : ScriptableObject
    {
        public string ID { get; set; } = "";
        public string Name { get; set; } = "";
        public Sprite Icon { get; set; }
        public int StackLimit { get; set; } = 10;
        public virtual ItemInstance GetDefaultInstance(int quantity = 1) => new() { Definition = this, Quantity = quantity };
    }

    public class StorableItemDefinition : ItemDefinition
    {
        public float BasePurchasePrice { get; set; }
    }

    public class BuildableItemDefinition : StorableItemDefinition
    {
        public BuildableItem BuiltItem { get; set; }
    }

    public class ItemInstance : Il2CppSystem.Object
    {
        public ItemDefinition Definition { get; set; }
        public int Quantity { get; set; } = 1;
        public Il2CppSystem.Guid GUID { get; set; }
        public string ID => Definition?.ID;
        public string Name => Definition?.Name;
        public virtual ItemInstance GetCopy(int overrideQuantity = -1)
        {
            var copy = (ItemInstance)System.Activator.CreateInstance(GetType());
            copy.Definition = Definition;
            copy.Quantity = overrideQuantity < 0 ? Quantity : overrideQuantity;
            return copy;
        }
        public virtual ItemData GetItemData() => new() { ID = ID, Quantity = Quantity };
    }

    public class WaterContainerDefinition : StorableItemDefinition
    {
        public float Capacity { get; set; }
        public Transform FillablePrefab { get; set; }
        public override ItemInstance GetDefaultInstance(int quantity = 1) => new WaterContainerInstance { Definition = this, Quantity = quantity };
    }

    public class WaterContainerInstance : ItemInstance
    {
        public float CurrentFillAmount { get; set; }
        public WaterContainerDefinition WaterContainerDefinition => Definition as WaterContainerDefinition;
        public float NormalizedFillAmount => WaterContainerDefinition is { Capacity: > 0f } d ? CurrentFillAmount / d.Capacity : 0f;
    }

    public class CashInstance : ItemInstance
    {
        public const float MAX_BALANCE = 1000000f;
    }

    // An item on the wire: its ID (null for none), then its quantity.
    public static class ItemSerializers
    {
        public static ItemInstance ReadItemInstance(Reader reader)
        {
            string id = reader.ReadString();
            int quantity = reader.ReadInt32();
            return id == null ? null : Registry.GetItem(id)?.GetDefaultInstance(quantity);
        }
    }

    public class ItemSlot : Il2CppSystem.Object
    {
        public ItemInstance ItemInstance { get; private set; }
        public int Quantity => ItemInstance?.Quantity ?? 0;
        public bool IsAddLocked { get; set; }
        public bool IsRemovalLocked { get; set; }
        public void SetStoredItem(ItemInstance instance, bool _internal = false) => ItemInstance = instance;
        // A plain slot holds no filters, so every item passes them.
        public virtual bool DoesItemMatchHardFilters(ItemInstance item) => true;
        public bool DoesItemMatchPlayerFilters(ItemInstance item) => true;
        [MethodImpl(MethodImplOptions.NoInlining)] public void ReplicateStoredInstance() { }
    }
}

namespace Il2CppScheduleOne.Core.Items.Framework { internal static class Imported { } }
namespace Il2CppScheduleOne.Core { internal static class Imported { } }
namespace Il2CppScheduleOne.Core.Services { internal static class Imported { } }
namespace Il2CppScheduleOne.ObjectScripts.WateringCan { internal static class Imported { } }

namespace Il2CppScheduleOne.Storage
{
    using Il2CppScheduleOne.ItemFramework;
    using Il2CppScheduleOne.Interaction;

    public class StorageEntity : NetworkBehaviour
    {
        public Il2CppSystem.Collections.Generic.List<ItemSlot> ItemSlots { get; set; } = new();
        public Player CurrentPlayerAccessor { get; set; }
        public bool IsOpened => CurrentPlayerAccessor != null;
        public int SlotCount { get; set; }
        public int DisplayRowCount { get; set; }
        public bool EmptyOnSleep { get; set; }
        public string StorageEntityName { get; set; }
        public string StorageEntitySubtitle { get; set; }
        // As it wakes, the storage makes its empty slots, SlotCount of them.
        public void Awake() { while (ItemSlots.Count < SlotCount) ItemSlots.Add(new ItemSlot()); }

        [MethodImpl(MethodImplOptions.NoInlining)] public void RpcReader___Server_SendAccessor_3323014238(PooledReader reader, Channel channel, NetworkConnection conn) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void RpcReader___Server_SetStoredInstance_2652194801(PooledReader reader, Channel channel, NetworkConnection conn) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void RpcReader___Server_SetItemSlotQuantity_1692629761(PooledReader reader, Channel channel, NetworkConnection conn) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void RpcReader___Server_SetSlotLocked_3170825843(PooledReader reader, Channel channel, NetworkConnection conn) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void RpcReader___Server_SetSlotFilter_527532783(PooledReader reader, Channel channel, NetworkConnection conn) { }
        public void RpcLogic___SetStoredInstance_2652194801(NetworkConnection conn, int itemSlotIndex, ItemInstance instance) => SetStoredInstance_Internal(conn, itemSlotIndex, instance);
        public void SetStoredInstance_Internal(NetworkConnection conn, int itemSlotIndex, ItemInstance instance) => RpcLogic___SetStoredInstance_Internal_2652194801(conn, itemSlotIndex, instance);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RpcLogic___SetStoredInstance_Internal_2652194801(NetworkConnection conn, int itemSlotIndex, ItemInstance instance)
        { if (itemSlotIndex >= 0 && itemSlotIndex < ItemSlots.Count) ItemSlots[itemSlotIndex].SetStoredItem(instance, true); }
        public void RpcLogic___SetItemSlotQuantity_1692629761(int itemSlotIndex, int quantity) => SetItemSlotQuantity_Internal(itemSlotIndex, quantity);
        public void SetItemSlotQuantity_Internal(int itemSlotIndex, int quantity) => RpcLogic___SetItemSlotQuantity_Internal_1692629761(itemSlotIndex, quantity);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RpcLogic___SetItemSlotQuantity_Internal_1692629761(int itemSlotIndex, int quantity)
        { if (itemSlotIndex >= 0 && itemSlotIndex < ItemSlots.Count && ItemSlots[itemSlotIndex].ItemInstance is { } item) item.Quantity = quantity; }
        public void RpcLogic___SetSlotLocked_3170825843(NetworkConnection conn, int itemSlotIndex, bool locked) => SetSlotLocked_Internal(conn, itemSlotIndex, locked);
        public void SetSlotLocked_Internal(NetworkConnection conn, int itemSlotIndex, bool locked) => RpcLogic___SetSlotLocked_Internal_3170825843(conn, itemSlotIndex, locked);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RpcLogic___SetSlotLocked_Internal_3170825843(NetworkConnection conn, int itemSlotIndex, bool locked)
        { if (itemSlotIndex >= 0 && itemSlotIndex < ItemSlots.Count) ItemSlots[itemSlotIndex].IsAddLocked = ItemSlots[itemSlotIndex].IsRemovalLocked = locked; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void RpcLogic___SetSlotFilter_527532783(NetworkConnection conn, int itemSlotIndex) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void SetSlotFilter_Internal(NetworkConnection conn, int itemSlotIndex) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void RpcLogic___SetSlotFilter_Internal_527532783(NetworkConnection conn, int itemSlotIndex) { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RpcLogic___SetAccessor_3323014238(NetworkObject accessor) => CurrentPlayerAccessor = accessor != null ? accessor.GetComponent<Player>() : null;
    }

    public class StorageEntityInteractable : InteractableObject
    {
        public StorageEntity StorageEntity { get; set; }
        // The key press opens the storage to the local player, who becomes its accessor.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void StartInteract() { if (Player.Local != null) StorageEntity?.RpcLogic___SetAccessor_3323014238(Player.Local.NetworkObject); }
    }

    public class StoredItem : MonoBehaviour { }

    public class StorageVisualizer : MonoBehaviour
    {
        public Transform ItemContainer { get; set; }
        public Il2CppSystem.Collections.Generic.List<StoredItem> activeStoredItems { get; set; } = new();
        [MethodImpl(MethodImplOptions.NoInlining)] public void RefreshVisuals() { }
    }
}

namespace Il2CppScheduleOne.ObjectScripts
{
    public class PlaceableStorageEntity : GridItem
    {
        public Storage.StorageEntity StorageEntity { get; set; }
        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Transform> AccessPoints { get; set; }
    }
}
