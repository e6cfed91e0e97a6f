// Stand-in for the game's own scenes: the managers kept from the title screen, and what the game's Main scene gives the mod.
using Il2CppFishNet.Managing;
using Il2CppFishNet.Object;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.AvatarFramework.Animation;
using Il2CppScheduleOne.Core.Avatar;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI.Phone.Delivery;
using Il2CppScheduleOne.UI.Shop;
using Il2CppTMPro;
using BuildGridSystem;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Grid = Il2CppScheduleOne.Tiles.Grid;
using Tile = Il2CppScheduleOne.Tiles.Tile;

namespace ModHost;

public static partial class MainScene
{
    public const string PropertyCode = "starter";
    // The home's furnishing grid's GUID, the same in every game (so on a host and its guests).
    public const string GridGuid = "6f1d3c2a-9b4e-4f7a-8c21-5d0e7b9a4c13";
    // The game's objects kept across scenes (its managers and prefabs).
    public static readonly List<GameObject> Kept = new();

    // The game's managers, made on the title screen and kept across scenes: a host's network is a server, a guest's is
    // a client of the host's. The game is in the Steam lobby `lobby` (0 for none): one a host opens, or the host's a guest joins.
    public static GameObject Managers(bool host, ulong lobby = 0)
    {
        var managers = new GameObject("Managers");
        Object.DontDestroyOnLoad(managers);
        Kept.Add(managers);
        var network = managers.AddComponent<NetworkManager>();
        network.SpawnablePrefabs = new Il2CppFishNet.Managing.Object.PrefabObjects();
        if (host) network.ServerManager.StartConnection(); else network.ClientManager.StartConnection();
        var game = managers.AddComponent<Lobby>();
        game.IsHost = host;
        if (host && lobby != 0) lobby = Il2CppSteamworks.SteamMatchmaking.CreateLobby().m_SteamID;
        else if (lobby != 0) Il2CppSteamworks.SteamMatchmaking.JoinLobby(new Il2CppSteamworks.CSteamID(lobby));
        if (lobby != 0) (game._lobbyService, game.IsInLobby) = (new SteamLobbyService { _lobbyID = lobby }, true);
        managers.AddComponent<SaveManager>();
        managers.AddComponent<LoadManager>();
        return managers;
    }

    // What Main holds once loaded: the game's item registry, money, clock, HUD text and bay material,
    // the player's property with its furnishing grid and loading dock, flat grassy ground with a few trees, a rock and a garden gnome,
    // the town road's dead end and the hill behind it, the sea, Keith and a dressed townsperson, Handy Hank's shop
    // with its delivery van and its shop in the phone's delivery app, and the game's managers, screens, weather and home fixtures.
    public static void Fill()
    {
        new GameObject("HUD text").AddComponent<UnityEngine.UI.Text>().font = new Font();
        // The registry's items are part of its scene object, so they are there when it wakes.
        var registry = new GameObject("Registry");
        registry.SetActive(false);
        registry.AddComponent<Registry>();
        var prefabs = new GameObject("Item prefabs");
        prefabs.SetActive(false);
        Object.DontDestroyOnLoad(prefabs);
        Kept.Add(prefabs);
        FurnitureItems(prefabs.transform);
        Registry.AddToRegistry(new ItemDefinition { ID = "managementclipboard", Name = "Management Clipboard", StackLimit = 1 });
        var fillable = new GameObject("Watering can").transform;
        fillable.SetParent(prefabs.transform, false);
        Registry.AddToRegistry(new WaterContainerDefinition { ID = "wateringcan", Name = "Watering Can", StackLimit = 1, Capacity = 2, FillablePrefab = fillable });
        registry.SetActive(true);
        var economy = new GameObject("Economy");
        var money = economy.AddComponent<MoneyManager>();
        (money.onlineBalance, money.cashBalance) = (5000, 500);
        economy.AddComponent<TimeManager>().ElapsedDays = 3;
        _ = new Material(Shader.Find("Standard")) { name = "loading bay mat" };

        var home = new GameObject("Starter Property").AddComponent<Il2CppScheduleOne.Property.Property>();
        (home.propertyCode, home.propertyName, home.IsOwned) = (PropertyCode, "Starter Property", true);
        var bounds = new GameObject("Bounds").AddComponent<BoxCollider>();
        bounds.transform.SetParent(home.transform, false);
        (bounds.transform.position, bounds.size, bounds.isTrigger) = (new Vector3(60, 5, 0), new Vector3(20, 10, 20), true);
        home.propertyBoundsColliders = new[] { bounds };
        home.Container = new GameObject("Contents").AddComponent<Il2CppScheduleOne.Property.PropertyContentsContainer>();
        home.Container.transform.SetParent(home.transform, false);
        home.Container.SetProperty(home);
        var grid = new GameObject("Property grid").AddComponent<Grid>();
        grid.transform.SetParent(home.Container.transform, false);
        (grid._guid, grid._parentProperty) = (GridGuid, home);
        grid.SetGUID(new Il2CppSystem.Guid(GridGuid));
        Il2Cpp.GUIDManager.RegisterObject(grid, grid.gameObject);
        var tile = new GameObject("Tile").AddComponent<Tile>();
        tile.InitializePropertyTile(0, 0, 0, grid);
        grid.RegisterTile(tile);
        home.Grids.Add(grid);
        var dock = new GameObject("Loading dock").AddComponent<LoadingDock>();
        dock.transform.SetParent(home.transform, false);
        (dock.transform.position, dock.ParentProperty) = (new Vector3(60, 0, -8), home);
        home.LoadingDocks = new[] { dock };

        var ground = Land("Terrain", new Vector3(-100, -16, -100), new Vector3(200, 64, 200), (_, _) => 0);
        foreach (var at in new[] { new Vector3(8, 0, 14), new Vector3(-7.5f, 0, 20.5f) })
        {
            var tree = new GameObject("PineTree");
            tree.transform.position = at;
            var trunk = tree.AddComponent<CapsuleCollider>();
            (trunk.center, trunk.radius, trunk.height) = (new Vector3(0, 3, 0), 0.4f, 6);
        }
        var map = new GameObject("Map").transform;
        var area = new GameObject("Hyland Point").transform;
        area.SetParent(map, false);
        var rocks = new GameObject("Rocks").transform;
        rocks.SetParent(area, false);
        var rock = new GameObject("Rock1");
        rock.transform.SetParent(rocks, false);
        rock.transform.position = new Vector3(-6, 0, 22);
        rock.AddComponent<LODGroup>();
        var stone = new Material(Shader.Find("Standard")) { name = "rock mat" };
        for (int lod = 0; lod < 3; lod++)
        {
            var part = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Object.DestroyImmediate(part.GetComponent<Collider>());
            part.name = "Rock1_LOD" + lod;
            part.transform.SetParent(rock.transform, false);
            (part.transform.localPosition, part.transform.localScale) = (new Vector3(0, 0.75f, 0), new Vector3(2, 1.5f, 2));
            part.GetComponent<MeshRenderer>().sharedMaterials = new[] { stone };
            // The rock's one collider: a convex mesh on its finest level.
            if (lod > 0) continue;
            var hull = part.AddComponent<MeshCollider>();
            (hull.sharedMesh, hull.convex) = (part.GetComponent<MeshFilter>().sharedMesh, true);
        }
        Wilds(ground.GetComponent<Terrain>(), area);
        Town(map);
        var gnome = GameObject.CreatePrimitive(PrimitiveType.Cube);
        (gnome.name, gnome.transform.position, gnome.transform.localScale) = ("Gnome", new Vector3(-80, 0.25f, 80), new Vector3(0.3f, 0.5f, 0.3f));
        gnome.transform.SetParent(area, true);
        gnome.GetComponent<MeshRenderer>().sharedMaterials = new[] { new Material(Shader.Find("Standard")) { name = "gnome mat" } };
        Townsfolk();
        HandyHanks();
        MapProps(area);
        TacoTicklers();
        BigJohnsGround();
        Services(home.transform);
    }

    // Keith, a townsperson in everyday clothes, each an NPC with an avatar.
    static void Townsfolk()
    {
        foreach (var (name, at) in new[] { ("Keith", new Vector3(-40, 0, 60)), ("Townsperson", new Vector3(-44, 0, 60)) })
        {
            var npc = new GameObject(name).AddComponent<NPC>();
            npc.transform.position = at;
            var body = new GameObject("Avatar");
            body.transform.SetParent(npc.transform, false);
            npc.Avatar = body.AddComponent<Avatar>();
            npc.Avatar.Animation = body.AddComponent<AvatarAnimation>();
            npc.Avatar.Eyes = body.AddComponent<EyeController>();
            npc.Avatar.Appearance.ApplyNakedAppearance(new NakedAppearance());
            if (name == "Keith") continue;
            var shirt = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Object.DestroyImmediate(shirt.GetComponent<Collider>());
            shirt.name = "Shirt";
            shirt.transform.SetParent(body.transform, false);
            npc.Avatar.Appearance._wornObjects.Add(shirt.AddComponent<AvatarObject>());
        }
    }

    // Handy Hank's: the hardware shop's screen (header tabs, listings, cart and buy button) with its delivery van,
    // and its shop in the phone's delivery app.
    static void HandyHanks()
    {
        var shop = Ui("Handy Hank's", null).AddComponent<ShopInterface>();
        (shop.ShopName, shop.ShopCode) = ("Handy Hank's", "handy_hanks");
        shop.Canvas = shop.gameObject.AddComponent<Canvas>();
        shop.gameObject.AddComponent<CanvasScaler>();
        shop.Container = Ui("Container", shop.transform, 900, 540).GetComponent<RectTransform>();
        shop.StoreNameLabel = Ui("Store name", shop.Container).AddComponent<TextMeshProUGUI>();
        shop.StoreNameLabel.font = ScriptableObject.CreateInstance<TMP_FontAsset>();
        (shop.StoreNameLabel.font.material, shop.StoreNameLabel.text) = (new Material(Shader.Find("TextMeshPro/Distance Field")), shop.ShopName);
        var topbar = Ui("Topbar", shop.Container);
        Ui("Category Background", topbar.transform);
        var tabs = Ui("Categories", topbar.transform);
        tabs.AddComponent<HorizontalLayoutGroup>();
        var tab = Ui("Tools", tabs.transform).AddComponent<CategoryButton>();
        (tab.shop, tab.button) = (shop, tab.gameObject.AddComponent<Button>());
        Ui("Label", tab.transform).AddComponent<Text>().text = "Tools";
        shop.ListingScrollRect = Ui("Scroll", shop.Container).AddComponent<ScrollRect>();
        shop.ListingContainer = shop.ListingScrollRect.content = Ui("Listings", shop.ListingScrollRect.transform).GetComponent<RectTransform>();
        shop.Cart = Ui("Cart", shop.Container).AddComponent<Cart>();
        shop.Cart.Shop = shop;
        shop.Cart.buyButton = Ui("Buy", shop.Cart.transform).AddComponent<Button>();
        shop.Cart.buyTrigger = shop.Cart.buyButton.gameObject.AddComponent<UITrigger>();
        Ui("Label", shop.Cart.buyButton.transform).AddComponent<Text>().text = "Buy";
        Ui("Search", shop.Container).AddComponent<InputField>();
        Ui("Details Mask", shop.Container);
        foreach (var id in new[] { "coffeetable", "floorlamp", "smallstoragerack" })
        {
            var item = (StorableItemDefinition)Registry.GetItem(id);
            shop.Listings.Add(new ShopListing { name = item.Name, Item = item, CanBeDelivered = true });
        }
        shop.Start();
        foreach (var listing in shop.Listings) shop.CreateListingUI(listing);
        var van = new GameObject("Handy Hank's van");
        van.transform.position = new Vector3(-60, 0, -60);
        shop.DeliveryVehicle = van.AddComponent<DeliveryVehicle>();
        // The van's load space, where a delivery's items wait to be taken: set up before it wakes, so it makes its slots.
        van.SetActive(false);
        var hold = van.AddComponent<Il2CppScheduleOne.Storage.StorageEntity>();
        (hold.StorageEntityName, hold.SlotCount) = ("Delivery van", 16);
        van.SetActive(true);

        var prefabs = new GameObject("Phone prefabs");
        prefabs.SetActive(false);
        var row = Ui("Listing entry", prefabs.transform).AddComponent<ListingEntry>();
        row.Icon = Ui("Icon", row.transform).AddComponent<Image>();
        row.ItemPriceLabel = Ui("Price", row.transform).AddComponent<Text>();
        row.QuantityInput = Ui("Quantity", row.transform).AddComponent<InputField>();
        row.IncrementButton = Ui("Increment", row.transform).AddComponent<Button>();
        row.DecrementButton = Ui("Decrement", row.transform).AddComponent<Button>();

        var app = Ui("Deliveries app", null).AddComponent<DeliveryApp>();
        var phone = Ui("Handy Hank's", app.transform).AddComponent<DeliveryShop>();
        (phone._MatchingShop_k__BackingField, phone.MatchingShopInterfaceName, phone.AvailableByDefault) = (shop, shop.ShopName, true);
        phone.ListingEntryPrefab = row;
        phone.ListingContainer = Ui("Entries", phone.transform).GetComponent<RectTransform>();
        phone.BackButton = Ui("Back", phone.transform).AddComponent<Button>();
        phone.OrderButton = Ui("Order", phone.transform).AddComponent<Button>();
        phone.DestinationDropdown = Ui("Destination", phone.transform).AddComponent<Dropdown>();
        phone.LoadingDockDropdown = Ui("Loading dock", phone.transform).AddComponent<Dropdown>();
        phone.Panels.Add(Ui("Listings panel", phone.transform).AddComponent<UIPanel>());
        foreach (var listing in shop.Listings)
        {
            var entry = Object.Instantiate(row, phone.ListingContainer);
            entry.Initialize(listing);
            phone.listingEntries.Add(entry);
        }
        phone.Initialize();
        app.deliveryShops.Add(phone);
        var button = Ui("Handy Hank's button", app.transform).AddComponent<Button>();
        Ui("Label", button.transform).AddComponent<Text>().text = shop.ShopName;
        app._shopElements.Add(new DeliveryApp.DeliveryShopElement { Shop = phone, Button = button });
        // The delivery screen with its panels: the shops list, whose rows are selectable, and each shop's listings.
        app._deliveryScreen = app.gameObject.AddComponent<UIScreen>();
        var shops = Ui("Shops panel", app.transform).AddComponent<UIPanel>();
        var choice = button.gameObject.AddComponent<UISelectable>();
        choice.SetParentPanel(shops);
        shops.AddSelectable(choice);
        app._deliveryScreen.AddPanel(shops);
        app._deliveryScreen.AddPanel(phone.Panels[0]);
    }

    static GameObject Ui(string name, Transform? parent, float width = 100, float height = 30)
    {
        var ui = new GameObject(name);
        var rect = ui.AddComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.sizeDelta = new Vector2(width, height);
        return ui;
    }

    // The local player as the network spawns it, looking at the ground ahead, holding the items of its loaded save.
    public static Player SpawnPlayer(params (string Id, int Count)[] items)
    {
        var body = new GameObject("Player");
        body.transform.position = new Vector3(0, 1.7f, 0);
        body.transform.rotation = Quaternion.Euler(50, 0, 0);
        body.AddComponent<NetworkObject>();
        var player = body.AddComponent<Player>();
        player.PlayerCode = "76561190000000001";
        Player.Local = player;
        var inventory = body.AddComponent<PlayerInventory>();
        body.AddComponent<PlayerCamera>().Camera = body.AddComponent<Camera>();
        body.AddComponent<PlayerMovement>();
        Body(player);
        Object.FindObjectOfType<NetworkManager>().ServerManager.Spawn(body.GetComponent<NetworkObject>());
        foreach (var (id, count) in items)
            if (Registry.GetItem(id) is { } definition) inventory.AddItemToInventory(definition.GetDefaultInstance(count));
        return player;
    }
}
