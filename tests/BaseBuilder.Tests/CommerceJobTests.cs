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
    public void TheHostSendsBigJohnBackToHisUsualSpot()
    {
        using var game = WithBase(w => w.Merchant = new MerchantSite { X = 300 });
        Assert.Equal(300, game.Mod.State.Merchant.X);
        game.Press(KeyCode.F10);
        Click("Nav Big John's");
        Click("BACK TO HIS USUAL SPOT");
        game.Frames(2);
        Assert.Null(game.Mod.State.Merchant);
    }

    [Fact] // M36: a search that finds no ground leaves him where he is
    public void BigJohnStaysWhenThereIsNoGroundInFrontOfTheHost()
    {
        using var game = WithBase(w => w.Merchant = new MerchantSite { X = 300 });
        game.Press(KeyCode.F10);
        Click("Nav Big John's");
        Click("MOVE BIG JOHN'S HERE");
        game.Frames(300);
        Assert.Equal(("no room: there's no ground there", 300f), (MerchantRoom.LastOutcome, game.Mod.State.Merchant.X));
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
    public void OpeningTheYardShowsEveryKitInCatalogueOrder()
    {
        using var game = new Game();
        new GameObject("Registry").AddComponent<Registry>().Awake();
        var yard = Yard();
        yard.Open();
        var rows = Enumerable.Range(0, yard.ListingContainer.childCount).Select(i => yard.ListingContainer.GetChild(i).GetComponent<ListingUI>().Listing.Item).ToArray();
        Assert.Equal(CommerceCatalog.Definitions.Count, rows.Length);
        Assert.Equal(rows.OrderBy(d => CatalogueOrder.Key(d.ID, d.Name, "Building kits")).Select(d => d.ID), rows.Select(d => d.ID));
    }

    [Fact] // M37
    public void AFurnishingSellsBackForFortyPercentButOnlyAtBigJohns()
    {
        using var game = new Game();
        var id = FurnitureCatalog.RareIds.First();
        FurnitureCatalog.Items[id] = new Il2CppScheduleOne.ItemFramework.BuildableItemDefinition { ID = id, Name = "Chair", BasePurchasePrice = 12.5f };
        try
        {
            var inventory = game.Player.GetComponent<Il2CppScheduleOne.PlayerScripts.PlayerInventory>();
            inventory.AddItemToInventory(FurnitureCatalog.Items[id].GetDefaultInstance(1));
            int slot = Assert.Single(FurnitureSellBack.EligibleSlots());
            Assert.Equal(5f, SellBackSync.Price(id));
            Assert.False(SellBackSync.Request(slot, out var why));
            Assert.Equal(("Visit Big John to sell your furnishings.", 1), (why, inventory.IndexAllSlots(slot).Quantity));
        }
        finally { FurnitureCatalog.Items.Remove(id); }
    }

    [Fact] // M38
    public void AYardOrderGoesToTheBaseBayWithAReceiptFirst()
    {
        using var game = WithBase(w => w.Pieces.Add(new Piece { Id = Guid.NewGuid().ToString(), AnchorId = w.Anchors[0].Id, Kind = PieceKind.DeliverySpot, Z = -1, DockSlot = 0 }));
        new GameObject("Registry").AddComponent<Registry>().Awake();
        var code = game.Mod.State.Anchors[0].PropertyCode;
        var yard = Yard();
        yard.Start();
        var phone = new GameObject("Phone").AddComponent<DeliveryShop>();
        phone._MatchingShop_k__BackingField = yard;
        var entry = new GameObject("Line").AddComponent<ListingEntry>();
        entry.Initialize(yard.Listings[0]);
        entry.SetQuantity(2, false);
        phone.listingEntries.Add(entry);
        (phone.destinationProperty, phone.loadingDockIndex) = (Property.Properties.ToArray().Single(p => p.PropertyCode == code), 1);
        var deliveries = new GameObject("Deliveries").AddComponent<DeliveryManager>();
        var money = new GameObject("Money").AddComponent<MoneyManager>();
        money.onlineBalance = 1000;
        game.Player.gameObject.AddComponent<DeliveryApp>().deliveryShops.Add(phone);
        phone.SubmitOrder("");
        var sent = Assert.Single(deliveries.Deliveries.ToArray());
        Assert.Equal((code, 0, 2), (sent.DestinationCode, sent.LoadingDockIndex, sent.Items[0].Int));
        Assert.Equal(1000 - 2 * yard.Listings[0].Price, money.onlineBalance, 2);
        Assert.Empty(Directory.GetFiles(Path.Combine(game.Folder, "UserData", "BaseBuilder", "DeliveryOrderReceipts"), "*", SearchOption.AllDirectories));
        Assert.Null(game.Mod.SaveBlockReason());
    }
}
