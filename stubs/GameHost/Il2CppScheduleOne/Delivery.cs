// Stand-in for the game's deliveries: the delivery manager with its orders, which travel on the game's clock and arrive in their shop's van at a free loading dock, loading docks and vans, and the phone's delivery app and shops (an order is paid from the online balance).
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppFishNet.Connection;
using Il2CppFishNet.Serializing;
using Il2CppFishNet.Transporting;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.UI.Shop;
using Il2CppScheduleOne.Vehicles;
using Il2CppSystem.Collections.Generic;
using BuildGridSystem;
using UnityEngine;
using UnityEngine.UI;

namespace Il2CppScheduleOne.Delivery
{
    public enum EDeliveryStatus { Pending, InTransit, Waiting, Arrived, Completed }

    public class StringIntPair : Il2CppSystem.Object
    {
        public string String { get; set; }
        public int Int { get; set; }
    }

    public class DeliveryInstance : Il2CppSystem.Object
    {
        public string DeliveryID { get; set; } = "";
        public string StoreName { get; set; } = "";
        public string DestinationCode { get; set; } = "";
        public int LoadingDockIndex { get; set; }
        public Il2CppReferenceArray<StringIntPair> Items { get; set; } = new(0);
        public EDeliveryStatus Status { get; set; }
        public int TimeUntilArrival { get; set; }
        public Property.Property Destination => Property.Property.Properties.ToArray().FirstOrDefault(p => p != null && p.PropertyCode == DestinationCode);
        public LoadingDock LoadingDock =>
            Destination?.LoadingDocks is { } docks && LoadingDockIndex >= 0 && LoadingDockIndex < docks.Length ? docks[LoadingDockIndex] : null;
        [MethodImpl(MethodImplOptions.NoInlining)] public void SetStatus(EDeliveryStatus status) => Status = status;
    }

    // Keeps the registered deliveries; sending one registers it, as the server's receive does, in transit for DeliveryMinutes.
    // Each game minute a delivery in transit counts down; once due it arrives as soon as its bay is free: its shop's van
    // stands at the dock holding it, with the ordered items in the van's storage. Once they are all taken it is completed.
    public class DeliveryManager : NetworkSingleton<DeliveryManager>
    {
        public const int DeliveryMinutes = 5;
        public List<DeliveryInstance> Deliveries { get; set; } = new();

        public void Awake() { var clock = NetworkSingleton<TimeManager>.Instance; if (clock != null) clock.onMinutePass += MinutePass; }
        private void MinutePass()
        {
            foreach (var delivery in Deliveries.ToArray())
            {
                var van = delivery == null ? null : GetShopInterface(delivery.StoreName)?.DeliveryVehicle;
                if (delivery?.Status == EDeliveryStatus.InTransit && --delivery.TimeUntilArrival <= 0)
                {
                    delivery.TimeUntilArrival = 0;
                    if (van != null && delivery.LoadingDock != null && IsLoadingBayFree(delivery.Destination, delivery.LoadingDockIndex)) Arrive(delivery, van);
                }
                else if (delivery?.Status == EDeliveryStatus.Arrived && van?.ActiveDelivery == delivery && van.GetComponent<StorageEntity>().ItemSlots.ToArray().All(s => s.Quantity == 0))
                {
                    delivery.SetStatus(EDeliveryStatus.Completed);
                    van.ActiveDelivery = null;
                }
            }
        }
        private void Arrive(DeliveryInstance delivery, DeliveryVehicle van)
        {
            delivery.SetStatus(EDeliveryStatus.Arrived);
            van.ActiveDelivery = delivery;
            van.transform.SetPositionAndRotation(delivery.LoadingDock.transform.position, delivery.LoadingDock.transform.rotation);
            var free = van.GetComponent<StorageEntity>().ItemSlots.ToArray().Where(s => s.Quantity == 0).GetEnumerator();
            foreach (var item in delivery.Items)
            {
                var definition = Registry.GetItem(item.String);
                for (int left = item.Int; definition != null && left > 0 && free.MoveNext(); left -= definition.StackLimit)
                    free.Current.SetStoredItem(definition.GetDefaultInstance(Math.Min(left, definition.StackLimit)));
            }
        }

        public DeliveryInstance GetDelivery(string id) => Deliveries.ToArray().FirstOrDefault(d => d != null && d.DeliveryID == id);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ShopInterface GetShopInterface(string shopName) => ShopInterface.AllShops.ToArray().FirstOrDefault(s => s != null && s.ShopName == shopName);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsLoadingBayFree(Property.Property destination, int loadingDockIndex) => !Deliveries.ToArray().Any(d =>
            d != null && d.Status == EDeliveryStatus.Arrived && d.DestinationCode == destination?.PropertyCode && d.LoadingDockIndex == loadingDockIndex);
        [MethodImpl(MethodImplOptions.NoInlining)] public void SendDelivery(DeliveryInstance delivery) => RpcLogic___SendDelivery_2813439055(delivery);
        [MethodImpl(MethodImplOptions.NoInlining)] public void RpcLogic___SendDelivery_2813439055(DeliveryInstance delivery) => ReceiveDelivery(null, delivery);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RpcReader___Server_SendDelivery_2813439055(PooledReader PooledReader0, Channel channel, NetworkConnection conn)
        {
            // Wire form: id, store, destination, dock index, item count, then each item's id and quantity.
            var r = PooledReader0;
            var delivery = new DeliveryInstance { DeliveryID = r.ReadString(), StoreName = r.ReadString(), DestinationCode = r.ReadString(), LoadingDockIndex = r.ReadInt32() };
            var items = new StringIntPair[Math.Max(0, r.ReadInt32())];
            for (var i = 0; i < items.Length; i++) items[i] = new StringIntPair { String = r.ReadString(), Int = r.ReadInt32() };
            delivery.Items = new Il2CppReferenceArray<StringIntPair>(items);
            RpcLogic___SendDelivery_2813439055(delivery);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReceiveDelivery(NetworkConnection conn, DeliveryInstance delivery) => RpcLogic___ReceiveDelivery_2795369214(conn, delivery);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RpcLogic___ReceiveDelivery_2795369214(NetworkConnection conn, DeliveryInstance delivery)
        {
            if (!Register(delivery)) return;
            delivery.TimeUntilArrival = DeliveryMinutes;
            delivery.SetStatus(EDeliveryStatus.InTransit);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Load(DeliveriesData data) { if (data?.ActiveDeliveries != null) foreach (var delivery in data.ActiveDeliveries) Register(delivery); }
        private bool Register(DeliveryInstance delivery)
        {
            if (delivery == null || GetDelivery(delivery.DeliveryID) != null) return false;
            Deliveries.Add(delivery);
            return true;
        }
    }

    public class DeliveryVehicle : MonoBehaviour
    {
        public DeliveryInstance ActiveDelivery { get; set; }
    }

    public class LoadingDock : IGUIDRegisterable
    {
        public string BakedGUID { get; set; } = "";
        public Property.Property ParentProperty { get; set; }
        public ParkingLot Parking { get; set; }
        public VehicleDetector VehicleDetector { get; set; }
        public Transform uiPoint { get; set; }
        public Il2CppReferenceArray<Transform> accessPoints { get; set; } = new(0);
        public Il2CppReferenceArray<GameObject> OutlineRenderers { get; set; } = new(0);
        public bool _Selectable_k__BackingField { get; set; }
        public bool Selectable => _Selectable_k__BackingField;
        public LandVehicle DynamicOccupant { get; set; }
        public LandVehicle StaticOccupant { get; set; }
        public string Name { [MethodImpl(MethodImplOptions.NoInlining)] get => name; }
    }
}

namespace Il2CppScheduleOne.UI.Phone.Delivery
{
    using Il2CppScheduleOne.Delivery;

    public class ListingEntry : MonoBehaviour
    {
        public ShopListing MatchingListing { get; private set; }
        public Image Icon { get; set; }
        public Text ItemPriceLabel { get; set; }
        public InputField QuantityInput { get; set; }
        public Button IncrementButton { get; set; }
        public Button DecrementButton { get; set; }
        public UnityEngine.Events.UnityEvent onQuantityChanged { get; set; } = new();
        public int _SelectedQuantity_k__BackingField { get; set; }
        public int SelectedQuantity => _SelectedQuantity_k__BackingField;
        public void Initialize(ShopListing listing) => MatchingListing = listing;
        public void SetQuantity(int quantity, bool notify)
        {
            _SelectedQuantity_k__BackingField = Math.Max(0, quantity);
            if (notify) onQuantityChanged?.Invoke();
        }
    }

    public class DeliveryStatusDisplay : MonoBehaviour
    {
        public DeliveryInstance DeliveryInstance { get; set; }
    }

    // A phone shop: its rows and chosen quantities, destination and dock. Submitting pays the order online and sends it to the delivery manager.
    public class DeliveryShop : MonoBehaviour
    {
        public string MatchingShopInterfaceName { get; set; } = "";
        public ShopInterface _MatchingShop_k__BackingField { get; set; }
        public ShopInterface MatchingShop => _MatchingShop_k__BackingField;
        public bool AvailableByDefault { get; set; }
        public Color ShopColor { get; set; }
        public List<ListingEntry> listingEntries { get; set; } = new();
        public ListingEntry ListingEntryPrefab { get; set; }
        public RectTransform ListingContainer { get; set; }
        public Button BackButton { get; set; }
        public Button OrderButton { get; set; }
        public Dropdown DestinationDropdown { get; set; }
        public Dropdown LoadingDockDropdown { get; set; }
        public Text ItemTotalLabel { get; set; }
        public Text DeliveryFeeLabel { get; set; }
        public Text OrderTotalLabel { get; set; }
        public Text DeliveryTimeLabel { get; set; }
        public List<UIPanel> Panels { get; set; } = new();
        public Il2CppSystem.Action<DeliveryShop> _onSelect { get; set; }
        public Il2CppSystem.Action<DeliveryShop> OnSelect { get => _onSelect; set => _onSelect = value; }
        public Property.Property destinationProperty { get; set; }
        public int loadingDockIndex { get; set; }
        public bool _IsOpen_k__BackingField { get; set; }
        public bool IsOpen => _IsOpen_k__BackingField;

        public void Initialize() => _IsOpen_k__BackingField = false;
        public void SetIsOpen(bool open) { _IsOpen_k__BackingField = open; gameObject.SetActive(open); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void Close() => SetIsOpen(false);
        [MethodImpl(MethodImplOptions.NoInlining)] public void RefreshShop() { foreach (var entry in listingEntries) entry.gameObject.SetActive(entry.MatchingListing?.CanBeDelivered == true); }
        public void RefreshCart() => RefreshOrderButton();
        public void RefreshOrderButton() { if (OrderButton != null) OrderButton.interactable = Orderable(); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void RefreshLoadingDockUI() { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadingDockDropdownSelected(int index) { loadingDockIndex = index; RefreshOrderButton(); }
        public float GetCartCost() => listingEntries.ToArray().Sum(e => e.SelectedQuantity * (e.MatchingListing?.Price ?? 0f));
        public float GetDeliveryFee() => 0f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanOrder(ref string reason)
        {
            if (!listingEntries.ToArray().Any(e => e.SelectedQuantity > 0)) reason = "The cart is empty.";
            else if (destinationProperty == null) reason = "Select a destination.";
            else if (loadingDockIndex <= 0) reason = "Select a loading dock.";
            else return true;
            return false;
        }
        private bool Orderable() { var reason = ""; return CanOrder(ref reason); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SubmitOrder(string originalDeliveryID)
        {
            if (!Orderable()) return;
            NetworkSingleton<Money.MoneyManager>.Instance?.CreateOnlineTransaction("Delivery from " + (MatchingShop?.ShopName ?? MatchingShopInterfaceName),
                -(GetCartCost() + GetDeliveryFee()), 1f, "");
            var items = listingEntries.ToArray().Where(e => e.SelectedQuantity > 0)
                .Select(e => new StringIntPair { String = e.MatchingListing.Item.ID, Int = e.SelectedQuantity }).ToArray();
            NetworkSingleton<DeliveryManager>.Instance?.SendDelivery(new DeliveryInstance
            {
                DeliveryID = string.IsNullOrEmpty(originalDeliveryID) ? Guid.NewGuid().ToString() : originalDeliveryID,
                StoreName = MatchingShop?.ShopName ?? MatchingShopInterfaceName, DestinationCode = destinationProperty.PropertyCode,
                LoadingDockIndex = loadingDockIndex - 1, Items = new Il2CppReferenceArray<StringIntPair>(items), Status = EDeliveryStatus.InTransit,
            });
            ResetCart();
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public void ResetCart() { foreach (var entry in listingEntries) entry.SetQuantity(0, false); }
    }

    public class DeliveryApp : PlayerSingleton<DeliveryApp>
    {
        public class DeliveryShopElement : Il2CppSystem.Object
        {
            public DeliveryShop Shop { get; set; }
            public Button Button { get; set; }
        }

        public List<DeliveryShop> deliveryShops { get; set; } = new();
        public List<DeliveryShopElement> _shopElements { get; set; } = new();
        public List<DeliveryStatusDisplay> statusDisplays { get; set; } = new();
        public UIScreen _deliveryScreen { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public DeliveryShop GetShop(string shopName) => deliveryShops.ToArray().FirstOrDefault(s => s?.MatchingShop?.ShopName == shopName);
        public void OpenShop(DeliveryShop shop) => shop.SetIsOpen(true);
        [MethodImpl(MethodImplOptions.NoInlining)] public void CloseShop(DeliveryShop shop) => shop.Close();
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnSubmitOrder(DeliveryShop shop) => CloseShop(shop);
        [MethodImpl(MethodImplOptions.NoInlining)] public void PlayOrderSubmittedAnim() { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CreateDeliveryStatusDisplay(DeliveryInstance delivery)
        {
            var display = new GameObject("Delivery " + delivery.DeliveryID).AddComponent<DeliveryStatusDisplay>();
            display.DeliveryInstance = delivery;
            statusDisplays.Add(display);
        }
    }
}
