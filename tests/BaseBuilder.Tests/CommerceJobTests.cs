using Il2CppScheduleOne;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.UI.Phone.Delivery;
using Il2CppScheduleOne.UI.Shop;
using UnityEngine;
using Xunit;
using static BaseBuilder.Tests.BaseJobTests;

namespace BaseBuilder.Tests;

// M34-M38: building kits, the yard trader, selling back and deliveries.
public class CommerceJobTests
{
    [Fact] // M36
    public void TheHostMovesBigJohnHereThenBackToHisUsualSpot()
    {
        using var game = WithBase(w => w.Merchant = new MerchantSite { X = 300 });
        game.Press(KeyCode.F10);
        Click("Nav Big John's");
        Click("MOVE BIG JOHN'S HERE");
        game.Frames(5);
        // On the ground 13 m ahead of where the host stands, looking along +z.
        var here = game.Mod.State.Merchant;
        Assert.Equal((0f, 0f, 13f), (here.X, here.Y, here.Z));
        game.Press(KeyCode.F10);
        Click("Nav Big John's");
        Click("BACK TO HIS USUAL SPOT");
        game.Frames(2);
        Assert.Null(game.Mod.State.Merchant);
    }

    static ShopInterface Yard()
    {
        var shop = new GameObject("Yard").AddComponent<ShopInterface>();
        shop.ShopCode = "basebuilder_bargain_yard";
        shop.ListingContainer = new GameObject("Rows").AddComponent<RectTransform>();
        return shop;
    }

    [Fact] // M34
    public void KitsArePricedInTheRegistryAndListedOnlyInTheYard()
    {
        using var game = new Game();
        new GameObject("Registry").AddComponent<Registry>().Awake();
        var id = CommerceCatalog.ItemId(PieceKind.Wall, BuildStyle.Brick);
        Assert.Equal(BuilderBalance.Price(PieceKind.Wall, BuildStyle.Brick), ((Il2CppScheduleOne.ItemFramework.StorableItemDefinition)Registry.GetItem(id)).BasePurchasePrice);
        var (yard, other) = (Yard(), new GameObject("Hank").AddComponent<ShopInterface>());
        yard.Start(); other.Start();
        Assert.Equal(CommerceCatalog.Definitions.Count, yard.Listings.Count);
        Assert.NotNull(yard.GetListing(id));
        Assert.Empty(other.Listings);
    }

    [Fact] // M35
    public void BigJohnsYardOpensWithTodaysOffers()
    {
        using var game = new Game();
        Assert.NotNull(GameObject.Find("Big John's Junk/Big John"));
        var shop = ShopInterface.AllShops.ToArray().Single(s => s.ShopCode == FurnitureTrader.Code);
        Assert.Equal(GameObject.Find("Handy Hank's van").GetComponent<DeliveryVehicle>(), shop.DeliveryVehicle);
        // Today is day 3: one bargain at 75 %, and the rare find of the day is the only rare on the phone.
        var bargain = Assert.Single(shop.Listings.ToArray(), l => l.OverridePrice);
        var item = bargain.Item;
        Assert.Equal((3, YardDailyOffers.BargainId, (float)Math.Round(item.BasePurchasePrice * 0.75f, 2)), (YardDailyOffers.Day, item.ID, bargain.Price));
        var phone = Assert.Single(DeliveryApp.Instance.deliveryShops.ToArray(), p => p.MatchingShop == shop);
        var shown = phone.listingEntries.ToArray().Where(e => e.gameObject.activeSelf).Select(e => e.MatchingListing.Item.ID).ToArray();
        Assert.Equal(YardDailyOffers.RareId, Assert.Single(shown, FurnitureCatalog.RareIds.Contains));
        var board = FurnitureTrader.Yard.GetComponentsInChildren<Il2CppTMPro.TextMeshProUGUI>(true).Select(t => t.text).ToArray();
        Assert.Contains((item.Name + "  25% OFF").ToUpperInvariant(), board);
        Assert.Contains(("RARE FIND: " + FurnitureCatalog.Items[YardDailyOffers.RareId].Name).ToUpperInvariant(), board);
        shop.Open();
        var rows = Enumerable.Range(0, shop.ListingContainer.childCount).Select(i => shop.ListingContainer.GetChild(i).GetComponent<ListingUI>().Listing.Item).ToArray();
        Assert.Equal(CommerceCatalog.Definitions.Count, rows.Length);
        Assert.Equal(rows.OrderBy(d => CatalogueOrder.Key(d.ID, d.Name, "Building kits")).Select(d => d.ID), rows.Select(d => d.ID));
    }

    [Fact] // M37
    public void AFurnishingSellsBackForFortyPercentButOnlyAtBigJohns()
    {
        using var game = new Game();
        var lounger = FurnitureCatalog.Items["bb_decor_lounger_original"];
        var inventory = game.Player.GetComponent<Il2CppScheduleOne.PlayerScripts.PlayerInventory>();
        inventory.AddItemToInventory(lounger.GetDefaultInstance(1));
        int slot = Assert.Single(FurnitureSellBack.EligibleSlots());
        Assert.False(SellBackSync.Request(slot, out var why));
        Assert.Equal("Visit Big John to sell your furnishings.", why);
        // His yard opens once its showroom check is done; then the player walks up to him and sells the $110 lounger.
        for (int i = 0; i < 150 && !FurnitureTrader.VisualReady; i++) game.Frames(1);
        game.Player.transform.position = FurnitureTrader.MerchantPosition + new Vector3(0, 0, 2);
        var money = MoneyManager.Instance;
        float cash = money.cashBalance;
        Assert.True(SellBackSync.Request(slot, out why), why);
        Assert.Equal((cash + 44f, 0), (money.cashBalance, inventory.IndexAllSlots(slot).Quantity));
    }

    [Fact] // M38
    public void AYardOrderGoesToTheBaseBayWithAReceiptFirst()
    {
        using var game = WithBase(w => w.Pieces.Add(new Piece { Id = Guid.NewGuid().ToString(), AnchorId = w.Anchors[0].Id, Kind = PieceKind.DeliverySpot, Z = -1, DockSlot = 0 }));
        var code = game.Mod.State.Anchors[0].PropertyCode;
        // Big John's shop in the phone's delivery app: two of a building kit to the base's bay, paid from the bank.
        var phone = FurnitureTrader.PhoneShop;
        var entry = phone.listingEntries.ToArray().First(e => CommerceCatalog.Definitions.ContainsKey(e.MatchingListing.Item.ID));
        entry.SetQuantity(2, false);
        (phone.destinationProperty, phone.loadingDockIndex) = (Property.Properties.ToArray().Single(p => p != null && p.PropertyCode == code), 1);
        var (deliveries, money) = (DeliveryManager.Instance, MoneyManager.Instance);
        float bank = money.onlineBalance;
        phone.SubmitOrder("");
        var sent = Assert.Single(deliveries.Deliveries.ToArray());
        Assert.Equal((code, 0, 2), (sent.DestinationCode, sent.LoadingDockIndex, sent.Items[0].Int));
        Assert.Equal(bank - 2 * entry.MatchingListing.Price, money.onlineBalance, 2);
        Assert.Empty(Directory.GetFiles(Path.Combine(game.Folder, "UserData", "BaseBuilder", "DeliveryOrderReceipts"), "*", SearchOption.AllDirectories));
        Assert.Null(game.Mod.SaveBlockReason());
    }
}
