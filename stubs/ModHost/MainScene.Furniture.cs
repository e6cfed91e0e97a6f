// Stand-in for the game's Main scene, continued: its furniture items in the registry, the map's furniture, Taco Ticklers' cash register, Big John's ground.
using Il2CppFishNet.Object;
using Il2CppScheduleOne;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Misc;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.Tiles;
using Il2CppScheduleOne.TV;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Grid = Il2CppScheduleOne.Tiles.Grid;

namespace ModHost;

public static partial class MainScene
{
    enum Kind { Floor, Wall, Storage, Lamp, WallLamp, Tv }

    // The game's furniture: id, name, kind and size in metres (width, height, depth); a floor item stands on
    // whole 0.5 m tiles, a wall item hangs with its back on the wall and faces +z. Each is a blank box.
    static readonly (string Id, string Name, Kind Kind, float W, float H, float D)[] GameFurniture =
    [
        ("garbagethrone", "Garbage Throne", Kind.Floor, 1, 1.5f, 1),
        ("coffeetable", "Coffee Table", Kind.Floor, 1, 0.45f, 0.5f),
        ("conferencetable", "Conference Table", Kind.Floor, 2.5f, 0.75f, 1),
        ("metalsquaretable", "Metal Square Table", Kind.Floor, 1, 0.75f, 1),
        ("woodsquaretable", "Wood Square Table", Kind.Floor, 1, 0.75f, 1),
        ("plastictable", "Plastic Table", Kind.Floor, 1, 0.75f, 1),
        ("floorlamp", "Floor Lamp", Kind.Lamp, 0.5f, 1.6f, 0.5f),
        ("antiquewalllamp", "Antique Wall Lamp", Kind.WallLamp, 0.3f, 0.4f, 0.25f),
        ("modernwalllamp", "Modern Wall Lamp", Kind.WallLamp, 0.3f, 0.3f, 0.2f),
        ("wallclock", "Wall Clock", Kind.Wall, 0.4f, 0.4f, 0.06f),
        ("grandfatherclock", "Grandfather Clock", Kind.Floor, 0.5f, 2, 0.5f),
        ("TV", "TV", Kind.Tv, 1.5f, 0.9f, 0.5f),
        ("jukebox", "Jukebox", Kind.Floor, 1, 1.5f, 0.5f),
        ("artworkbeachday", "Artwork (Beach Day)", Kind.Wall, 1, 0.8f, 0.05f),
        ("artworklines", "Artwork (Lines)", Kind.Wall, 1, 0.8f, 0.05f),
        ("artworkmenace", "Artwork (Menace)", Kind.Wall, 1, 0.8f, 0.05f),
        ("artworkmillie", "Artwork (Millie)", Kind.Wall, 1, 0.8f, 0.05f),
        ("artworkoffer", "Artwork (Offer)", Kind.Wall, 1, 0.8f, 0.05f),
        ("artworkrapscallion", "Artwork (Rapscallion)", Kind.Wall, 1, 0.8f, 0.05f),
        ("persianrug", "Persian Rug", Kind.Floor, 2, 0.01f, 3),
        ("blackrubbermat_1x1", "Black Rubber Mat (1x1)", Kind.Floor, 0.5f, 0.02f, 0.5f),
        ("blackrubbermat_2x2", "Black Rubber Mat (2x2)", Kind.Floor, 1, 0.02f, 1),
        ("blackrubbermat_4x4", "Black Rubber Mat (4x4)", Kind.Floor, 2, 0.02f, 2),
        ("bed", "Bed", Kind.Floor, 1, 0.6f, 2),
        ("displaycabinet", "Display Cabinet", Kind.Floor, 1, 1.8f, 0.5f),
        ("filingcabinet", "Filing Cabinet", Kind.Floor, 0.5f, 1.3f, 0.5f),
        ("smallstoragecloset", "Small Storage Closet", Kind.Storage, 1, 2, 0.5f),
        ("mediumstoragecloset", "Medium Storage Closet", Kind.Storage, 1.5f, 2, 0.5f),
        ("largestoragecloset", "Large Storage Closet", Kind.Storage, 2, 2, 0.5f),
        ("hugestoragecloset", "Huge Storage Closet", Kind.Storage, 2.5f, 2, 0.5f),
        ("smallstoragerack", "Small Storage Rack", Kind.Storage, 1, 1.5f, 0.5f),
        ("mediumstoragerack", "Medium Storage Rack", Kind.Storage, 1.5f, 1.5f, 0.5f),
        ("largestoragerack", "Large Storage Rack", Kind.Storage, 2, 1.5f, 0.5f),
        ("wallmountedshelf", "Wall Mounted Shelf", Kind.Wall, 1, 0.3f, 0.3f),
        ("locker", "Locker", Kind.Floor, 0.5f, 1.8f, 0.5f),
        ("safe", "Safe", Kind.Floor, 0.5f, 0.8f, 0.5f),
        ("smalltrashcan", "Small Trash Can", Kind.Floor, 0.5f, 0.6f, 0.5f),
        ("trashcan", "Trash Can", Kind.Floor, 0.5f, 1, 0.5f),
        ("toilet", "Toilet", Kind.Floor, 0.5f, 0.8f, 1),
        ("goldentoilet", "Golden Toilet", Kind.Floor, 0.5f, 0.8f, 1),
    ];

    // The game's furniture items in its registry, each with its built item (kept under the hidden prefab holder):
    // floor items on their footprint tiles, wall items as surface items, storage with its storage entity and slot count,
    // lamps with their switched light, and the TV with its interface.
    static void FurnitureItems(Transform prefabs)
    {
        foreach (var (id, name, kind, w, h, d) in GameFurniture)
        {
            var built = new GameObject(name);
            built.transform.SetParent(prefabs, false);
            built.AddComponent<NetworkObject>();
            BuildableItem item = kind switch
            {
                Kind.Wall => built.AddComponent<SurfaceItem>(),
                Kind.WallLamp => built.AddComponent<ToggleableSurfaceItem>(),
                Kind.Lamp => built.AddComponent<ToggleableItem>(),
                Kind.Storage => built.AddComponent<PlaceableStorageEntity>(),
                _ => built.AddComponent<GridItem>(),
            };
            var centre = item is SurfaceItem ? new Vector3(0, 0, d / 2) : new Vector3(0, h / 2, 0);
            var body = Box(id, built.transform, centre, new Vector3(w, h, d));
            item.BoundingCollider = built.AddComponent<BoxCollider>();
            (item.BoundingCollider.center, item.BoundingCollider.size) = (centre, body.transform.localScale);
            if (item is GridItem grid) Footprint(grid, Mathf.RoundToInt(w / Grid.TileSize), Mathf.RoundToInt(d / Grid.TileSize));
            // A storage item holds four slots per metre of its width.
            if (item is PlaceableStorageEntity storage) (storage.StorageEntity = built.AddComponent<StorageEntity>()).SlotCount = Mathf.RoundToInt(w * 4);
            if (kind is Kind.Lamp or Kind.WallLamp)
            {
                var bulb = new GameObject("Light");
                bulb.transform.SetParent(built.transform, false);
                bulb.transform.localPosition = item is SurfaceItem ? new Vector3(0, 0, d) : new Vector3(0, h - 0.2f, 0);
                var light = bulb.AddComponent<Light>();
                bulb.AddComponent<ToggleableLight>();
                bulb.AddComponent<OptimizedLight>()._Light = light;
            }
            if (kind == Kind.Tv)
            {
                var tv = new GameObject("TV interface").AddComponent<TVInterface>();
                tv.transform.SetParent(built.transform, false);
                tv.Canvas = new GameObject("Canvas").AddComponent<Canvas>();
                tv.Canvas.transform.SetParent(tv.transform, false);
                tv.HomeScreen = new GameObject("Home screen").AddComponent<TVHomeScreen>();
                tv.HomeScreen.transform.SetParent(tv.Canvas.transform, false);
                tv.HomeScreen.AppButtonPrefab = new GameObject("App button");
                tv.HomeScreen.AppButtonPrefab.transform.SetParent(prefabs, false);
                tv.HomeScreen.AppButtonPrefab.AddComponent<Button>();
            }
            Registry.AddToRegistry(new BuildableItemDefinition { ID = id, Name = name, BasePurchasePrice = 100, BuiltItem = item });
        }
    }

    // A grid item's footprint: a tile under each 0.5 m square around its centre, the first one its origin, and its build point.
    static void Footprint(GridItem item, int x, int y)
    {
        (item.FootprintX, item.FootprintY) = (x, y);
        for (int i = 0; i < x; i++)
            for (int j = 0; j < y; j++)
            {
                var tile = new GameObject("FootprintTile").AddComponent<FootprintTile>();
                tile.transform.SetParent(item.transform, false);
                tile.transform.localPosition = new Vector3((i - (x - 1) / 2f) * Grid.TileSize, 0, (j - (y - 1) / 2f) * Grid.TileSize);
                (tile.X, tile.Y) = (i, j);
                item.CoordinateFootprintTilePairs.Add(new CoordinateFootprintTilePair { coord = new Coordinate(i, j), footprintTile = tile });
                item.OriginFootprint ??= tile;
            }
        item.BuildPoint = new GameObject("BuildPoint").transform;
        item.BuildPoint.SetParent(item.transform, false);
    }

    // A blank box with its own material, without a collider.
    static GameObject Box(string name, Transform parent, Vector3 at, Vector3 size, string material = null)
    {
        var box = GameObject.CreatePrimitive(PrimitiveType.Cube);
        Object.DestroyImmediate(box.GetComponent<Collider>());
        box.name = name;
        box.transform.SetParent(parent, false);
        (box.transform.localPosition, box.transform.localScale) = (at, size);
        box.GetComponent<MeshRenderer>().sharedMaterials = new[] { new Material(Shader.Find("Standard")) { name = material ?? name + " mat" } };
        return box;
    }

    // The map's furniture that Big John's catalogue copies (its objects are looked up by the catalogue's family names;
    // the gnome stands elsewhere), each a blank box, set out in rows.
    static readonly string[] MapFurniture =
    [
        "Sofa", "Armchair", "Office Chair", "Outdoor Chair", "Bench", "Metal Bench", "Patio Chairs", "Barber Chair",
        "Desk", "Office Table", "Round Patio Table", "Dining Set", "Party Table", "Beer Pong", "Metal Work Table", "Reception Counter",
        "Table Lamp", "Paper Lantern", "Lantern Light", "Gooseneck Light", "Ceiling Light", "Dome Pendant", "Workshop Light",
        "Cable Lamp", "Ceiling Fan", "Chandelier", "Lamp Post", "Street Light", "Garden Spotlight", "TV Stand", "Boombox",
        "Old Computer", "Laptop", "Plant", "Planter", "Vase", "Books", "Vacancy Sign", "Floor Mattress", "Bedside Table",
        "Cubby Shelf", "Security Camera", "Washing Machine", "Vending Machine", "Ice Bucket", "Fountain", "Brick Planter",
        "Corner Planter", "Empty Corner Planter", "Soil Bed", "Bush", "Low Fern", "Statue", "Fire Barrel", "Basketball Hoop",
        "Mailbox", "Twin Mailbox", "Green Mailboxes", "Bracket Mailbox", "Postbox", "Private Sign", "For Sale Sign",
        "Camping Tent", "Bell Tent", "Army Tent", "Yellow Bollard", "Black Bollard", "Street Bin", "Skip", "Portaloo",
        "Wooden Crate", "Small Box", "Medium Box", "Large Box", "Pallet", "Pallet Boxes", "Pallet Parcels", "Pallet Stand",
        "Pallet Racking", "Metal Rack", "Drum", "Barrel Stack", "Drum Pallet", "Generator", "Bucket", "Biohazard Case",
        "Utility Sink", "Punching Bag", "Chopper", "White Wall Chopper", "Ladder", "Tall Ladder",
    ];

    static void MapProps(Transform area)
    {
        var props = new GameObject("Props").transform;
        props.SetParent(area, false);
        for (int i = 0; i < MapFurniture.Length; i++)
            Box(MapFurniture[i], props, new Vector3(-90 + i % 40 * 2, 0.5f, -80 - i / 40 * 3), Vector3.one);
    }

    // Taco Ticklers with its cash register, a LOD group with the register's material.
    static void TacoTicklers()
    {
        var shop = new GameObject("Taco Ticklers").transform;
        shop.position = new Vector3(-30, 0, -40);
        var register = new GameObject("cash register");
        register.transform.SetParent(shop, false);
        register.transform.localPosition = new Vector3(0, 1, 0);
        register.AddComponent<LODGroup>();
        Box("cash register_LOD0", register.transform, Vector3.zero, new Vector3(0.40f, 0.32f, 0.30f), "cash register mat");
    }

    // The soil at Big John's usual yard (122, 2.09, -6): a flat terrain under his showroom, its steps and yard, up to the hill's ground at x 130.
    static void BigJohnsGround()
    {
        var data = new TerrainData { heightmapResolution = 33, size = new Vector3(22, 10, 28) };
        var ground = new GameObject("Terrain (Big John's yard)");
        ground.transform.position = new Vector3(108, 2.09f, -20);
        ground.AddComponent<Terrain>().terrainData = data;
        ground.AddComponent<TerrainCollider>().terrainData = data;
    }
}
