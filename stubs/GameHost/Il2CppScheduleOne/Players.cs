// Stand-in for the game's players: the player list, camera, inventory (its last slot takes cash only), movement and health.
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.AvatarFramework.Animation;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts.Health;
using UnityEngine;

namespace Il2CppScheduleOne.PlayerScripts
{
    // Players join PlayerList when created; Local is the one the start program marks as local.
    public class Player : Il2CppFishNet.Object.NetworkBehaviour
    {
        public static Il2CppSystem.Collections.Generic.List<Player> PlayerList { get; } = new();
        public static Player Local { get; set; }
        public Player() => PlayerList.Add(this);
        public string PlayerCode { get; set; } = "";
        public string PlayerName { get; set; } = "";
        public Map.POI PoI { get; set; }
        public bool IsLocalPlayer => Local == this;
        public bool IsArrested { get; set; }
        public bool IsUnconscious { get; set; }
        public bool IsRagdolled { get; set; }
        public bool IsInVehicle { get; set; }
        public PlayerHealth Health { get; set; }
        public CharacterController CharacterController { get; set; }
        public CapsuleCollider CapCol { get; set; }
        public AvatarAnimation _animation { get; set; }
        public ItemInstance GetEquippedItem() => IsLocalPlayer ? PlayerSingleton<PlayerInventory>.Instance?.EquippedItem : null;
        public void SendAnimationBool(string name, bool value) => _animation?._animator?.SetBool(name, value);
    }

    public class PlayerCamera : PlayerSingleton<PlayerCamera>
    {
        private readonly System.Collections.Generic.List<string> _activeUIElements = new();
        public Camera Camera { get; set; }
        public bool CanLook { get; private set; } = true;
        public float cameraOffsetFromTop { get; set; }
        public int ActiveUIElementCount => _activeUIElements.Count;
        public void AddActiveUIElement(string name) { if (!_activeUIElements.Contains(name)) _activeUIElements.Add(name); }
        public void RemoveActiveUIElement(string name) => _activeUIElements.Remove(name);
        public void SetCanLook(bool canLook) => CanLook = canLook;
        /// <summary>
        /// FreeMouse and LockMouse leave the cursor as it is in this stub; the game's versions
        /// unlock and lock Unity's cursor.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public void FreeMouse(bool hide = false) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void LockMouse(bool forceLock = false) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void StopTransformOverride(float lerpTime, bool reenableCameraLook = true, bool returnToOriginalTransform = true) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void StopFOVOverride(float lerpTime) { }
        // The camera's target height: the standing height less the offset from the top.
        public float GetTargetLocalY() => (Player.Local?.CharacterController?.height ?? 2f) - cameraOffsetFromTop;
    }

    // Hotbar slots then the cash slot; items stack by ID up to their definition's limit.
    public class PlayerInventory : PlayerSingleton<PlayerInventory>
    {
        public const int InventorySlotCount = 9;
        private readonly ItemSlot[] _slots;
        public PlayerInventory()
        {
            _slots = new ItemSlot[InventorySlotCount];
            for (int i = 0; i < InventorySlotCount - 1; i++) _slots[i] = new HotbarSlot();
            _slots[InventorySlotCount - 1] = cashSlot = new CashSlot();
        }
        public HotbarSlot cashSlot { get; }
        public HotbarSlot equippedSlot => _slots.OfType<HotbarSlot>().FirstOrDefault(s => s.IsSelected);
        public ItemInstance EquippedItem => equippedSlot?.ItemInstance;
        public Equippable Equippable { get; set; }
        public ItemSlot IndexAllSlots(int index) => index >= 0 && index < _slots.Length ? _slots[index] : null;
        public Il2CppSystem.Collections.Generic.List<ItemSlot> GetAllInventorySlots()
        {
            var list = new Il2CppSystem.Collections.Generic.List<ItemSlot>();
            foreach (var slot in _slots) list.Add(slot);
            return list;
        }
        public uint GetAmountOfItem(string id) => (uint)_slots.Where(s => s.ItemInstance?.ID == id).Sum(s => s.Quantity);
        public void RemoveAmountOfItem(string id, uint amount = 1)
        {
            foreach (var slot in _slots.Where(s => s.ItemInstance?.ID == id))
            {
                if (amount == 0) return;
                int take = (int)System.Math.Min(amount, (uint)slot.Quantity);
                slot.SetStoredItem(slot.Quantity == take ? null : slot.ItemInstance.GetCopy(slot.Quantity - take));
                amount -= (uint)take;
            }
        }
        private int Room(ItemSlot slot, ItemInstance item) =>
            !slot.DoesItemMatchHardFilters(item) || slot.IsAddLocked ? 0 : slot.ItemInstance == null ? item.Definition?.StackLimit ?? 1
            : slot.ItemInstance.ID == item.ID ? (item.Definition?.StackLimit ?? 1) - slot.Quantity : 0;
        public bool CanItemFitInInventory(ItemInstance item, int quantity = 1) => _slots.Sum(s => Room(s, item)) >= quantity;
        public void AddItemToInventory(ItemInstance item)
        {
            int left = item.Quantity;
            foreach (var slot in _slots.OrderBy(s => s.ItemInstance == null))
            {
                int put = System.Math.Min(left, Room(slot, item));
                if (put <= 0) continue;
                slot.SetStoredItem(item.GetCopy(slot.Quantity + put));
                left -= put;
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public void Update() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateHotbarSelection() { }
    }

    public class HotbarSlot : ItemSlot
    {
        public bool IsSelected { get; set; }
    }

    // The inventory's last slot holds cash only.
    public class CashSlot : HotbarSlot
    {
        public override bool DoesItemMatchHardFilters(ItemInstance item) => item is CashInstance;
    }

    public class PlayerMovement : PlayerSingleton<PlayerMovement>
    {
        public bool _canMove { get; set; } = true;
        public bool CanMove { get => _canMove; set => _canMove = value; }
        public bool CanJump { get; set; } = true;
        public bool IsCrouched { get; set; }
        public bool IsOnLadder { get; set; }
        public CharacterController Controller { get; set; }
        public void Teleport(Vector3 position, bool ensureValid = true) => Teleport(position, transform.rotation, ensureValid);
        public void Teleport(Vector3 position, Quaternion rotation, bool ensureValid = true) => transform.SetPositionAndRotation(position, rotation);
        [MethodImpl(MethodImplOptions.NoInlining)] public void TryToggleCrouch() => IsCrouched = !IsCrouched;
    }
}

namespace Il2CppScheduleOne.PlayerScripts.Health
{
    public class PlayerHealth : UnityEngine.MonoBehaviour
    {
        public float CurrentHealth { get; set; } = 100f;
        public bool IsAlive => CurrentHealth > 0f;
    }
}

namespace Il2CppScheduleOne.Equipping
{
    public class Equippable : UnityEngine.MonoBehaviour { }
}
