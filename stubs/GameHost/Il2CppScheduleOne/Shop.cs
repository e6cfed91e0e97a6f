// Stand-in for the game's shop screen: its listings, listing rows, category buttons and cart. Nothing is drawn.
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.Vehicles;
using Il2CppSystem.Collections.Generic;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Il2CppScheduleOne.UI.Shop
{
    public enum EShopCategory { All }

    public class ShopListing : Il2CppSystem.Object
    {
        public string name { get; set; } = "";
        public StorableItemDefinition Item { get; set; }
        public bool LimitedStock { get; set; }
        public bool CanBeDelivered { get; set; }
        public bool OverridePrice { get; set; }
        public float OverriddenPrice { get; set; }
        public ShopInterface Shop { get; private set; }
        public float Price => OverridePrice ? OverriddenPrice : Item?.BasePurchasePrice ?? 0f;
        public void Initialize(ShopInterface shop) => Shop = shop;
        [MethodImpl(MethodImplOptions.NoInlining)] public bool ShouldShow() => Item != null;
    }

    public class ShopInterface : MonoBehaviour
    {
        public const int MAX_ITEM_QUANTITY = 999;
        private static List<ShopInterface> _allShops = new();
        // Every started shop; as in the game, a destroyed shop is no longer listed.
        public static List<ShopInterface> AllShops
        {
            get { foreach (var gone in _allShops.ToArray().Where(s => s == null)) _allShops.Remove(gone); return _allShops; }
            set => _allShops = value;
        }
        public string ShopName { get; set; } = "";
        public string ShopCode { get; set; } = "";
        public string ShopDescription { get; set; } = "";
        public Canvas Canvas { get; set; }
        public RectTransform Container { get; set; }
        public RectTransform ListingContainer { get; set; }
        public ScrollRect ListingScrollRect { get; set; }
        public TextMeshProUGUI StoreNameLabel { get; set; }
        public Cart Cart { get; set; }
        public List<ShopListing> Listings { get; set; } = new();
        public List<ListingUI> listingUI { get; set; } = new();
        public List<CategoryButton> categoryButtons { get; set; } = new();
        public EShopCategory categoryFilter { get; set; }
        public UnityEvent onOrderCompleted { get; set; } = new();
        public UnityEvent<float> onOrderCompletedWithSpend { get; set; } = new();
        public Il2CppReferenceArray<StorageEntity> DeliveryBays { get; set; } = new(0);
        public VehicleDetector LoadingBayDetector { get; set; }
        public DeliveryVehicle DeliveryVehicle { get; set; }
        public bool IsOpen { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start()
        {
            if (!AllShops.Contains(this)) AllShops.Add(this);
            foreach (var listing in Listings) listing.Initialize(this);
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public void Open() { IsOpen = true; RefreshShownItems(); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void Close() => IsOpen = false;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RefreshShownItems()
        {
            foreach (var row in listingUI) row.gameObject.SetActive(row.Listing != null && row.Listing.ShouldShow());
        }
        public void CreateListingUI(ShopListing listing)
        {
            var row = new GameObject(listing.name).AddComponent<ListingUI>();
            if (ListingContainer != null) row.transform.SetParent(ListingContainer, false);
            row.Initialize(listing);
            listingUI.Add(row);
        }
        public ShopListing GetListing(string id) => Listings.ToArray().FirstOrDefault(l => l.Item?.ID == id);
    }

    public class ListingUI : MonoBehaviour
    {
        public ShopListing Listing { get; private set; }
        public Il2CppScheduleOne.UISelectable Selectable { get; set; }
        public void Initialize(ShopListing listing) => Listing = listing;
        public void UpdatePrice() { }
        public void UpdateStock() { }
    }

    public class CategoryButton : MonoBehaviour
    {
        public ShopInterface shop { get; set; }
        public Button button { get; set; }
    }

    public class CartEntry : MonoBehaviour { }

    public class UITrigger : MonoBehaviour
    {
        public UnityEvent OnTrigger { get; set; } = new();
        public UnityEvent OnRelease { get; set; } = new();
    }

    // Holds the chosen quantity per listing; checkout is allowed when something is chosen, the player's cash or bank
    // balance covers the total and the items fit into the inventory. Buying pays with cash when it covers the total,
    // else from the bank as the phone's orders are paid, and puts the items into the inventory.
    public class Cart : MonoBehaviour
    {
        public ShopInterface Shop { get; set; }
        public Dictionary<ShopListing, int> cartDictionary { get; set; } = new();
        public List<CartEntry> cartEntries { get; set; } = new();
        public Il2CppSystem.Action<ShopListing> _onRemoveListing { get; set; }
        public UITrigger buyTrigger { get; set; }
        public Button buyButton { get; set; }
        public float Total { get; private set; }

        public int GetCartCount(ShopListing listing) => cartDictionary.TryGetValue(listing, out var count) ? count : 0;
        public void RemoveListing(ShopListing listing)
        {
            if (cartDictionary.Remove(listing)) _onRemoveListing?.Invoke(listing);
            UpdateTotal();
        }
        public void UpdateTotal() => Total = cartDictionary.Sum(pair => pair.Key.Price * pair.Value);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanCheckout(out string reason)
        {
            var money = NetworkSingleton<MoneyManager>.Instance;
            var inventory = PlayerSingleton<PlayerInventory>.Instance;
            if (!cartDictionary.Any(pair => pair.Value > 0)) reason = "The cart is empty.";
            else if (money == null || Total > money.cashBalance && Total > money.onlineBalance) reason = "Insufficient funds.";
            else if (inventory == null || cartDictionary.Any(pair => pair.Value > 0 && !inventory.CanItemFitInInventory(pair.Key.Item.GetDefaultInstance(1), pair.Value)))
                reason = "Not enough inventory space.";
            else reason = "";
            return reason.Length == 0;
        }

        public void Buy()
        {
            UpdateTotal();
            if (!CanCheckout(out _)) return;
            var money = NetworkSingleton<MoneyManager>.Instance;
            if (Total <= money.cashBalance) money.ChangeCashBalance(-Total);
            else money.CreateOnlineTransaction("Purchase from " + Shop?.ShopName, -Total, 1f, "");
            foreach (var pair in cartDictionary)
                if (pair.Value > 0) PlayerSingleton<PlayerInventory>.Instance.AddItemToInventory(pair.Key.Item.GetDefaultInstance(pair.Value));
            cartDictionary.Clear();
            UpdateTotal();
            Shop?.onOrderCompleted?.Invoke();
        }
    }
}
