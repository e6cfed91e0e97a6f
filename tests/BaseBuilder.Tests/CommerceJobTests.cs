using Il2CppScheduleOne;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.UI.Phone.Delivery;
using Il2CppScheduleOne.UI.Shop;
using UnityEngine;
using Xunit;
using static BaseBuilder.Tests.BaseJobTests;

namespace BaseBuilder.Tests;

// Building kits, the yard trader, selling back and deliveries.
public class CommerceJobTests
{
    [Fact]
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
        // Keith, whose look Big John takes, is away as the yard moves back, and then the register his counter copies:
        // each time the yard is set up again once they are back, with one counter.
        var keith = Resources.FindObjectsOfTypeAll<Il2CppScheduleOne.NPCs.NPC>().Single(n => n.name == "Keith").gameObject;
        var till = Resources.FindObjectsOfTypeAll<LODGroup>().Single(g => g.name == "cash register").gameObject;
        (keith.name, till.name) = ("Keith away", "till away");
        game.Press(KeyCode.F10);
        Click("Nav Big John's");
        Click("BACK TO HIS USUAL SPOT");
        game.Frames(60);
        Assert.Null(game.Mod.State.Merchant);
        keith.name = "Keith";
        // The yard's own table outside, and the counter.
        int Tables() => FurnitureTrader.Yard == null ? 0 : FurnitureTrader.Yard.GetComponentsInChildren<Transform>().Count(t => t.name == "Display woodsquaretable");
        for (int i = 0; i < 900 && Tables() < 2; i++) game.Frames(1);
        till.name = "cash register";
        // Back at his usual yard, his showroom is set out again with its counter.
        ShowroomUp(game);
        Assert.Equal(2, Tables());
        Assert.NotNull(GameObject.Find("Big John's Junk/Big John"));
        Assert.Equal(new Vector3(122, 2.09f, -6), MerchantShowroom.SitePosition);
        Assert.NotNull(FurnitureTrader.Yard.transform.Find("Display native cash register"));
    }

    [Fact]
    public void KitsBoughtThroughBigJohnsCartArePaidAndReachTheInventory()
    {
        using var game = new Game();
        var id = CommerceCatalog.ItemId(PieceKind.Wall, BuildStyle.Brick);
        var shops = ShopInterface.AllShops.ToArray();
        Assert.Null(shops.Single(s => s.ShopCode == "handy_hanks").GetListing(id));
        var yard = shops.Single(s => s.ShopCode == FurnitureTrader.Code);
        var kit = yard.GetListing(id);
        Assert.Equal(BuilderBalance.Price(PieceKind.Wall, BuildStyle.Brick), kit.Price);
        var money = MoneyManager.Instance;
        float funds = money.cashBalance + money.onlineBalance;
        // Three brick wall kits picked into the cart, as the game does on the player's clicks on the listing; then Buy.
        yard.Open();
        yard.Cart.cartDictionary[kit] = 3;
        game.Host.Click(FurnitureTrader.Name + "/Container/Cart/Buy");
        Assert.Equal(3u, game.Player.GetComponent<Il2CppScheduleOne.PlayerScripts.PlayerInventory>().GetAmountOfItem(id));
        Assert.Equal(funds - 3 * kit.Price, money.cashBalance + money.onlineBalance, 2);
        Assert.Equal(0, yard.Cart.GetCartCount(kit));
    }

    [Fact]
    public void BigJohnsShowroomOpensAtHisYardWithTodaysOffers()
    {
        using var log = new LifecycleTests.Log();
        using var game = new Game();
        Assert.NotNull(GameObject.Find("Big John's Junk/Big John"));
        var shop = ShopInterface.AllShops.ToArray().Single(s => s.ShopCode == FurnitureTrader.Code);
        Assert.Equal(GameObject.Find("Handy Hank's van").GetComponent<DeliveryVehicle>(), shop.DeliveryVehicle);
        // His yard is on the phone's map, named on its marker.
        var marker = FurnitureTrader.Yard.GetComponentInChildren<Il2CppScheduleOne.Map.POI>();
        Assert.Equal(("Big John's\nJunk", FurnitureTrader.Position), (marker.UI.GetComponentInChildren<UnityEngine.UI.Text>().text, marker.MapPosition));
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
        // The yard lists the game's own furniture in catalogue order: the throne ends the seating, the game's tables
        // open the tables before the catalogue's desk, the toilets end the bathroom.
        var listed = shop.Listings.ToArray().Select(l => l.Item.ID).ToList();
        int tables = listed.IndexOf("coffeetable");
        Assert.Equal(["garbagethrone", "coffeetable", "conferencetable", "metalsquaretable", "woodsquaretable", "plastictable", "bb_decor_desk_original"],
            listed.Skip(tables - 1).Take(7));
        Assert.Equal(["bb_decor_shower_original", "toilet", "goldentoilet"], listed.Skip(listed.IndexOf("toilet") - 1).Take(3));
        // His showroom at his usual yard: the game's table as the counter, the native register standing on it.
        ShowroomUp(game);
        Assert.Equal(new Vector3(122, 2.09f, -6), MerchantShowroom.SitePosition);
        var yard = FurnitureTrader.Yard.transform;
        var register = Drawn(yard.Find("Display native cash register"));
        Assert.Contains(Enumerable.Range(0, yard.childCount).Select(yard.GetChild).Where(d => d.name == "Display woodsquaretable").Select(Drawn),
            counter => Math.Abs(counter.max.y + 0.003f - register.min.y) < 0.001f && counter.Contains(new Vector3(register.center.x, counter.center.y, register.center.z)));
        // Once the catalogue's pictures are drawn, the player walks up to the counter and asks him: his shop opens
        // with every kit in catalogue order.
        for (int i = 0; i < 3000 && !FurnitureCatalog.IconsReady; i++) game.Frames(1);
        game.Player.transform.position = FurnitureTrader.MerchantApproach;
        GameObject.Find("Big John's Junk/Big John").GetComponent<InteractableObject>().onInteractStart.Invoke();
        Assert.True(shop.IsOpen);
        var rows = Enumerable.Range(0, shop.ListingContainer.childCount).Select(i => shop.ListingContainer.GetChild(i).GetComponent<ListingUI>().Listing.Item).ToArray();
        Assert.Equal(CommerceCatalog.Definitions.Count, rows.Length);
        Assert.Equal(rows.OrderBy(d => CatalogueOrder.Key(d.ID, d.Name, "Building kits")).Select(d => d.ID), rows.Select(d => d.ID));
        Assert.DoesNotContain("[ERROR]", log.ToString());
    }

    // Frames until Big John's showroom is built and furnished.
    static void ShowroomUp(Game game)
    {
        for (int i = 0; i < 900 && !(MerchantShowroom.Ready && FurnitureTrader.VisualReady); i++) game.Frames(1);
        Assert.True(MerchantShowroom.Ready && FurnitureTrader.VisualReady, MerchantShowroom.Status);
    }

    // The drawn box of a yard display.
    static Bounds Drawn(Transform display)
    {
        var renderers = display.GetComponentsInChildren<Renderer>();
        var bounds = renderers[0].bounds;
        foreach (var renderer in renderers) bounds.Encapsulate(renderer.bounds);
        return bounds;
    }

    [Fact]
    public void AFurnishingSellsBackForFortyPercentButOnlyAtBigJohns()
    {
        using var game = new Game();
        var lounger = FurnitureCatalog.Items["bb_decor_lounger_original"];
        var inventory = game.Player.GetComponent<Il2CppScheduleOne.PlayerScripts.PlayerInventory>();
        inventory.AddItemToInventory(lounger.GetDefaultInstance(1));
        int slot = Assert.Single(FurnitureSellBack.EligibleSlots());
        Assert.False(SellBackSync.Request(slot, out var why));
        Assert.Equal("Visit Big John to sell your furnishings.", why);
        // Once his showroom is up, the player walks up to his counter and sells the $110 lounger.
        ShowroomUp(game);
        game.Player.transform.position = FurnitureTrader.MerchantApproach;
        var money = MoneyManager.Instance;
        float cash = money.cashBalance;
        Assert.True(SellBackSync.Request(slot, out why), why);
        Assert.Equal((cash + 44f, 0), (money.cashBalance, inventory.IndexAllSlots(slot).Quantity));
    }

    [Fact]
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
        // In due time Handy Hank's van, which Big John borrows, stands at the base's bay with the kits.
        var van = FurnitureTrader.Shop.DeliveryVehicle;
        var load = van.GetComponent<Il2CppScheduleOne.Storage.StorageEntity>().ItemSlots.ToArray();
        game.Frames(60 * (DeliveryManager.DeliveryMinutes + 1));
        Assert.Equal((EDeliveryStatus.Arrived, sent, sent.LoadingDock.transform.position), (sent.Status, van.ActiveDelivery, van.transform.position));
        Assert.Equal((entry.MatchingListing.Item.ID, 2), (load[0].ItemInstance.ID, load[0].Quantity));
        // Meanwhile an order from Handy Hank's to the player's home dock, which that van drives, waits until the kits are taken.
        var hanks = DeliveryApp.Instance.deliveryShops.ToArray().Single(s => s.MatchingShop.ShopCode == "handy_hanks");
        hanks.listingEntries[0].SetQuantity(1, false);
        (hanks.destinationProperty, hanks.loadingDockIndex) = (Property.Properties.ToArray().Single(p => p != null && p.PropertyCode == ModHost.MainScene.PropertyCode), 1);
        hanks.SubmitOrder("");
        var next = deliveries.Deliveries.ToArray().Single(d => d != sent);
        game.Frames(60 * (DeliveryManager.DeliveryMinutes + 1));
        Assert.Equal((EDeliveryStatus.InTransit, 0, sent), (next.Status, next.TimeUntilArrival, van.ActiveDelivery));
        foreach (var slot in load) slot.SetStoredItem(null);
        game.Frames(60 * 2);
        Assert.Equal((EDeliveryStatus.Completed, EDeliveryStatus.Arrived, next), (sent.Status, next.Status, van.ActiveDelivery));
        Assert.Equal(next.LoadingDock.transform.position, van.transform.position);
    }
}
