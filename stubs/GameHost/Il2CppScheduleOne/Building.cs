// Stand-in for the game's buildable items, their grids, tiles and surfaces, and the build handlers (grid items are built on the aimed tile, wall items on the aimed surface).
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppFishNet.Connection;
using Il2CppFishNet.Object;
using Il2CppFishNet.Serializing;
using Il2CppFishNet.Transporting;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Tiles;
using UnityEngine;
using List = Il2CppSystem.Collections.Generic;

namespace Il2CppScheduleOne.EntityFramework
{
    public class BuildableItem : NetworkBehaviour
    {
        public ItemInstance ItemInstance { get; set; }
        public Il2CppSystem.Guid GUID { get; protected set; }
        public bool Initialized { get; protected set; }
        public bool IsDestroyed { get; private set; }
        public bool IsCulled { get; private set; }
        public bool _locallyBuilt { get; set; }
        public Property.Property ParentProperty { get; set; }
        public BoxCollider BoundingCollider { get; set; }
        public List.List<MeshRenderer> MeshesToCull { get; set; } = new();
        public List.List<GameObject> OutlineRenderers { get; set; } = new();
        public bool IncludeOutlineRendererChildren { get; set; }
        public UnityEngine.Events.UnityEvent onDestroyed { get; set; } = new();
        public void SetGUID(Il2CppSystem.Guid guid) => GUID = guid;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void InitializeBuildableItem(ItemInstance instance, string guid, string parentPropertyCode)
        {
            ItemInstance = instance;
            GUID = new Il2CppSystem.Guid(guid);
            Il2Cpp.GUIDManager.guidToObject[GUID] = this;
            Initialized = true;
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public virtual bool CanBePickedUp(out string reason) { reason = ""; return true; }
        [MethodImpl(MethodImplOptions.NoInlining)] public virtual bool CanBeDestroyed(out string reason) { reason = ""; return true; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void SetCulled(bool culled) => IsCulled = culled;
        [MethodImpl(MethodImplOptions.NoInlining)] public void ShowOutline(Color color) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void Destroy() => RpcLogic___Destroy_Server_2166136261();
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RpcLogic___Destroy_Server_2166136261()
        {
            IsDestroyed = true;
            ParentProperty?.BuildableItems.Remove(this);
            (this as GridItem)?.LeaveTiles();
            onDestroyed?.Invoke();
        }
        /// <summary>
        /// Empty in this stub: a FishNet-generated RPC reader reads the call's arguments and passes
        /// them to the matching RpcLogic method, but here nothing is read or run.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public void RpcReader___Server_Destroy_Server_2166136261(PooledReader reader, Channel channel, NetworkConnection conn) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public virtual void SendInitializationToClient(NetworkConnection conn) { }
    }

    public class GridItem : BuildableItem
    {
        public int FootprintX { get; set; } = 1;
        public int FootprintY { get; set; } = 1;
        public Transform BuildPoint { get; set; }
        public FootprintTile OriginFootprint { get; set; }
        public Grid OwnerGrid { get; set; }
        public Il2CppSystem.Guid _ownerGridGUID { get; set; }
        public Vector2 _originCoordinate { get; set; }
        public int _rotation { get; set; }
        public List.List<CoordinatePair> CoordinatePairs { get; set; } = new();
        public List.List<CoordinateFootprintTilePair> CoordinateFootprintTilePairs { get; set; } = new();
        public FootprintTile GetFootprintTile(Coordinate coord)
        {
            foreach (var pair in CoordinateFootprintTilePairs) if (pair.coord == coord) return pair.footprintTile;
            return null;
        }
        // A new item's set-up on the grid: the server is asked to set it up there.
        public void InitializeGridItem(ItemInstance instance, Grid grid, Vector2 originCoordinate, int rotation, string GUID)
        {
            ItemInstance = instance;
            SetGUID(new Il2CppSystem.Guid(GUID));
            (_ownerGridGUID, _originCoordinate, _rotation, _locallyBuilt) = (grid.GUID, originCoordinate, rotation, true);
            SendInitializationToServer();
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendInitializationToServer() =>
            RpcLogic___InitializeGridItem_Server_2821640832(ItemInstance, _ownerGridGUID.ToString(), _originCoordinate, _rotation, GUID.ToString());
        /// <summary>
        /// Empty like the other RPC readers here: no arguments are read and the server logic is not
        /// run.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public void RpcReader___Server_InitializeGridItem_Server_2821640832(PooledReader reader, Channel channel, NetworkConnection conn) { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RpcLogic___InitializeGridItem_Server_2821640832(ItemInstance instance, string gridGUID, Vector2 originCoordinate, int rotation, string GUID) =>
            InitializeGridItem_Client(null, instance, gridGUID, originCoordinate, rotation, GUID);
        /// <summary>
        /// Runs the client logic at once on this instance. A FishNet-generated RPC method instead
        /// writes the call out to the receiving clients, whose RPC reader then runs that logic.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitializeGridItem_Client(NetworkConnection conn, ItemInstance instance, string gridGUID, Vector2 originCoordinate, int rotation, string GUID) =>
            RpcLogic___InitializeGridItem_Client_1883577149(conn, instance, gridGUID, originCoordinate, rotation, GUID);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RpcLogic___InitializeGridItem_Client_1883577149(NetworkConnection conn, ItemInstance instance, string gridGUID, Vector2 originCoordinate, int rotation, string GUID)
        {
            _originCoordinate = originCoordinate;
            _rotation = rotation;
            var grid = System.Guid.TryParse(gridGUID, out _) ? Il2Cpp.GUIDManager.GetObject<Grid>(new Il2CppSystem.Guid(gridGUID)) : null;
            InitializeBuildableItem(instance, GUID, grid?.ParentProperty?.PropertyCode);
            if (grid == null) return;
            // The item stands on its grid's tiles (each holding it and its footprint tile) and belongs to the grid's property.
            (OwnerGrid, _ownerGridGUID, ParentProperty) = (grid, grid.GUID, grid.ParentProperty);
            if (ParentProperty != null && !ParentProperty.BuildableItems.Contains(this)) ParentProperty.BuildableItems.Add(this);
            CoordinatePairs = Coordinate.BuildCoordinateMatches(new Coordinate((int)originCoordinate.x, (int)originCoordinate.y), FootprintX, FootprintY, rotation);
            foreach (var (tile, footprint) in Standing())
            {
                tile.BuildableOccupants.Add(this);
                if (footprint != null) tile.OccupantTiles.Add(footprint);
            }
            RefreshTransform();
        }
        internal void LeaveTiles()
        {
            foreach (var (tile, footprint) in Standing())
            {
                tile.BuildableOccupants.Remove(this);
                if (footprint != null) tile.OccupantTiles.Remove(footprint);
            }
        }
        // The owner grid's tiles under the item, each with the item's footprint tile on it (null where it has none).
        private System.Collections.Generic.IEnumerable<(Tile Tile, FootprintTile Footprint)> Standing()
        {
            if (OwnerGrid == null) yield break;
            foreach (var pair in CoordinatePairs)
                if (OwnerGrid.GetTile(pair.coord2) is { } tile) yield return (tile, GetFootprintTile(pair.coord1));
        }
        // Turned by the rotation in the origin tile's frame, with the origin footprint on that tile.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RefreshTransform()
        {
            if (OwnerGrid?.GetTile(new Coordinate((int)_originCoordinate.x, (int)_originCoordinate.y)) is not { } tile) return;
            transform.rotation = tile.transform.rotation * Quaternion.Euler(0, _rotation, 0);
            transform.position += tile.transform.position - (OriginFootprint != null ? OriginFootprint.transform.position : transform.position);
        }
    }

    public class SurfaceItem : BuildableItem
    {
        public Surface ParentSurface { get; set; }
        public Vector3 RelativePosition { get; set; }
        public Quaternion RelativeRotation { get; set; }
        private (string Surface, Vector3 Position, Quaternion Rotation) _placement;
        // A new item's set-up on its surface: the server is asked to set it up there.
        internal void InitializeSurfaceItem(ItemInstance instance, string GUID, string parentSurfaceGUID, Vector3 relativePosition, Quaternion relativeRotation)
        {
            ItemInstance = instance;
            SetGUID(new Il2CppSystem.Guid(GUID));
            (_placement, _locallyBuilt) = ((parentSurfaceGUID, relativePosition, relativeRotation), true);
            SendInitializationToServer();
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendInitializationToServer() =>
            RpcLogic___InitializeSurfaceItem_Server_2652836379(ItemInstance, GUID.ToString(), _placement.Surface, _placement.Position, _placement.Rotation);
        /// <summary>
        /// These three readers are empty as well, so nothing that arrives for the server, target or
        /// observers RPC is read or run.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public void RpcReader___Server_InitializeSurfaceItem_Server_2652836379(PooledReader reader, Channel channel, NetworkConnection conn) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void RpcReader___Target_InitializeSurfaceItem_Client_2932264618(PooledReader reader, Channel channel) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void RpcReader___Observers_InitializeSurfaceItem_Client_2932264618(PooledReader reader, Channel channel) { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RpcLogic___InitializeSurfaceItem_Server_2652836379(ItemInstance instance, string GUID, string parentSurfaceGUID, Vector3 relativePosition, Quaternion relativeRotation) =>
            InitializeSurfaceItem_Client(null, instance, GUID, parentSurfaceGUID, relativePosition, relativeRotation);
        /// <summary>
        /// As with grid items, the client logic runs here at once instead of being sent to clients.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitializeSurfaceItem_Client(NetworkConnection conn, ItemInstance instance, string GUID, string parentSurfaceGUID, Vector3 relativePosition, Quaternion relativeRotation) =>
            RpcLogic___InitializeSurfaceItem_Client_2932264618(conn, instance, GUID, parentSurfaceGUID, relativePosition, relativeRotation);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RpcLogic___InitializeSurfaceItem_Client_2932264618(NetworkConnection conn, ItemInstance instance, string GUID, string parentSurfaceGUID, Vector3 relativePosition, Quaternion relativeRotation)
        {
            SetTransformData(parentSurfaceGUID, relativePosition, relativeRotation);
            InitializeBuildableItem(instance, GUID, ParentSurface?.ParentProperty?.PropertyCode);
            // The item belongs to its surface's property.
            ParentProperty = ParentSurface?.ParentProperty;
            if (ParentProperty != null && !ParentProperty.BuildableItems.Contains(this)) ParentProperty.BuildableItems.Add(this);
        }
        // The item hangs on its surface, posed in the surface's frame.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetTransformData(string parentSurfaceGUID, Vector3 relativePosition, Quaternion relativeRotation)
        {
            ParentSurface = System.Guid.TryParse(parentSurfaceGUID, out _) ? Il2Cpp.GUIDManager.GetObject<Surface>(new Il2CppSystem.Guid(parentSurfaceGUID)) : null;
            RelativePosition = relativePosition;
            RelativeRotation = relativeRotation;
            if (ParentSurface != null)
                transform.SetPositionAndRotation(ParentSurface.transform.TransformPoint(relativePosition), ParentSurface.transform.rotation * relativeRotation);
        }
    }

    public class ToggleableItem : GridItem
    {
        public bool IsOn { get; private set; }
        public void TurnOn(bool network = true) => IsOn = true;
        public void TurnOff(bool network = true) => IsOn = false;
    }

    public class ToggleableSurfaceItem : SurfaceItem
    {
        public bool IsOn { get; private set; }
        public void TurnOn(bool network = true) => IsOn = true;
        public void TurnOff(bool network = true) => IsOn = false;
    }

    public class ProceduralGridItem : BuildableItem
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void InitializeProceduralGridItem(ItemInstance instance, int rotation, List.List<CoordinateProceduralTilePair> footprintTileMatches, string GUID) =>
            InitializeBuildableItem(instance, GUID, null);
    }
}

namespace Il2CppScheduleOne.EntityFramework.PropertyItemManagement { internal static class Imported { } }
namespace Il2CppScheduleOne.Growing { internal static class Imported { } }

namespace Il2CppScheduleOne.ObjectScripts
{
    public class GrowLight : EntityFramework.ProceduralGridItem
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void InitializeProceduralGridItem(ItemInstance instance, int rotation, List.List<CoordinateProceduralTilePair> footprintTileMatches, string GUID) =>
            base.InitializeProceduralGridItem(instance, rotation, footprintTileMatches, GUID);
    }
}

namespace Il2CppScheduleOne.Tiles
{
    using Il2CppScheduleOne.EntityFramework;

    public sealed class Coordinate : Il2CppSystem.Object
    {
        public int x { get; set; }
        public int y { get; set; }
        public Coordinate(int x, int y) { this.x = x; this.y = y; }
        public override bool Equals(object obj) => obj is Coordinate c && c.x == x && c.y == y;
        public override int GetHashCode() => System.HashCode.Combine(x, y);
        public static bool operator ==(Coordinate a, Coordinate b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(Coordinate a, Coordinate b) => !(a == b);
        // The footprint's coordinates (coord1, from the footprint origin) matched to grid coordinates (coord2), turned by rotation.
        public static List.List<CoordinatePair> BuildCoordinateMatches(Coordinate originCoord, int sizeX, int sizeY, float rot)
        {
            var matches = new List.List<CoordinatePair>();
            int turns = ((int)System.Math.Round(rot / 90f) % 4 + 4) % 4;
            for (int i = 0; i < sizeX; i++)
                for (int j = 0; j < sizeY; j++)
                {
                    var (dx, dy) = turns switch { 1 => (j, -i), 2 => (-i, -j), 3 => (-j, i), _ => (i, j) };
                    matches.Add(new CoordinatePair { coord1 = new(i, j), coord2 = new(originCoord.x + dx, originCoord.y + dy) });
                }
            return matches;
        }
    }

    public class CoordinatePair : Il2CppSystem.Object
    {
        public Coordinate coord1 { get; set; }
        public Coordinate coord2 { get; set; }
    }

    public class CoordinateTilePair : Il2CppSystem.Object
    {
        public Coordinate coord { get; set; }
        public Tile tile { get; set; }
    }

    public class CoordinateFootprintTilePair : Il2CppSystem.Object
    {
        public Coordinate coord { get; set; }
        public FootprintTile footprintTile { get; set; }
    }

    public class CoordinateProceduralTilePair : Il2CppSystem.Object
    {
        public Coordinate coord { get; set; }
    }

    public class TileIntersection : Il2CppSystem.Object
    {
        public Tile tile { get; set; }
    }

    public class TileDetector : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public void CheckIntersections(bool sort = false) { }
    }

    public class FootprintTile : MonoBehaviour
    {
        public TileDetector tileDetector { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
    }

    public class Tile : MonoBehaviour
    {
        public int x { get; set; }
        public int y { get; set; }
        public Grid OwnerGrid { get; set; }
        public List.List<GridItem> BuildableOccupants { get; set; } = new();
        public List.List<FootprintTile> OccupantTiles { get; set; } = new();
        public UnityEngine.Events.UnityAction onTileChanged { get; set; }
        public UnityEngine.Events.UnityAction onTileTemperatureChanged { get; set; }
        public void InitializePropertyTile(int _x, int _y, float _available_Offset, Grid _ownerGrid)
        {
            x = _x;
            y = _y;
            OwnerGrid = _ownerGrid;
        }
    }

    // Tiles registered with the grid, looked up by coordinate.
    public class Grid : IGUIDRegisterable
    {
        public const float TileSize = 0.5f;
        public string _guid { get; set; }
        public Property.Property _parentProperty { get; set; }
        public Property.Property ParentProperty => _parentProperty;
        public List.List<Tile> Tiles { get; set; } = new();
        public List.List<CoordinateTilePair> CoordinateTilePairs { get; set; } = new();
        public List.Dictionary<Coordinate, Tile> _coordinateToTile { get; set; } = new();
        public void RegisterTile(Tile tile)
        {
            Tiles.Add(tile);
            CoordinateTilePairs.Add(new CoordinateTilePair { coord = new(tile.x, tile.y), tile = tile });
        }
        public void ProcessCoordinateDataPairs()
        {
            foreach (var pair in CoordinateTilePairs) _coordinateToTile[pair.coord] = pair.tile;
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public void SetGridSize() { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Tile GetTile(Coordinate coord) => coord != null && _coordinateToTile.TryGetValue(coord, out var tile) ? tile : null;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsTileValidAtCoordinate(Coordinate gridCoord, FootprintTile tile, GridItem tileOwner = null) =>
            GetTile(gridCoord) is { } t && (t.BuildableOccupants.Count == 0 || t.BuildableOccupants.Contains(tileOwner));
        [MethodImpl(MethodImplOptions.NoInlining)] public void LateUpdate() { }
    }
}

namespace Il2CppScheduleOne.Building
{
    using Il2CppScheduleOne.EntityFramework;

    public class Surface : IGUIDRegisterable
    {
        public enum ESurfaceType { Wall, Ceiling }
        public enum EFace { Front, Back }
        public string BakedGUID { get; set; }
        public ESurfaceType SurfaceType { get; set; }
        public List.List<EFace> ValidFaces { get; set; } = new();
        public Property.Property _ParentProperty_k__BackingField { get; set; }
        public Property.Property ParentProperty => _ParentProperty_k__BackingField;
    }

    // The handler that follows the aim while a grid item is being placed: each frame the ghost's origin footprint
    // goes to the tile under the crosshair (within detection range), turned in that tile's frame; a click places it there.
    public class BuildUpdate_Grid : MonoBehaviour
    {
        // Run once a frame, as the engine runs LateUpdate, while this handler is the current one.
        internal void Frame() { if (this != null && NetworkSingleton<BuildManager>.Instance?.currentBuildHandler == gameObject) LateUpdate(); }
        public GameObject GhostModel { get; set; }
        public GridItem BuildableItemClass { get; set; }
        public ItemInstance ItemInstance { get; set; }
        public TileIntersection closestIntersection { get; set; }
        public float detectionRange { get; set; } = 6f;
        public bool _validPosition { get; set; }
        public float _rotation { get; set; }
        public bool AllowRotation { get; set; } = true;
        public Vector2 GetOriginCoordinate() => closestIntersection?.tile is { } t ? new Vector2(t.x, t.y) : Vector2.zero;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyRotation()
        {
            if (GhostModel != null)
                GhostModel.transform.rotation = (closestIntersection?.tile?.transform.rotation ?? Quaternion.identity) * Quaternion.Euler(0, _rotation, 0);
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public void CheckRotation() { }
        // The tile whose square holds the ghost's origin footprint (the nearest, if several do).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CheckIntersections()
        {
            closestIntersection = null;
            if (BuildableItemClass?.OriginFootprint is not { } footprint) return;
            var at = footprint.transform.position;
            Tile best = null;
            foreach (var tile in Object.FindObjectsOfType<Tile>())
                if (tile.OwnerGrid != null && Holds(tile, at, Grid.TileSize) &&
                    (best == null || (at - tile.transform.position).sqrMagnitude < (at - best.transform.position).sqrMagnitude)) best = tile;
            if (best != null) closestIntersection = new TileIntersection { tile = best };
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateMaterials() { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LateUpdate()
        {
            CheckRotation();
            var footprint = BuildableItemClass?.OriginFootprint;
            var camera = PlayerSingleton<PlayerScripts.PlayerCamera>.Instance?.Camera;
            if (GhostModel == null || footprint == null) return;
            if (camera != null && Aim(new Ray(camera.transform.position, camera.transform.forward), out var point))
                GhostModel.transform.position += point - footprint.transform.position;
            CheckIntersections();
            var tile = closestIntersection?.tile;
            if (tile != null)
            {
                ApplyRotation();
                GhostModel.transform.position += tile.transform.position - footprint.transform.position;
            }
            _validPosition = tile != null && Fits(tile);
            UpdateMaterials();
            if (Input.GetMouseButtonDown(0)) Place();
        }
        // Builds the item at the origin tile, turned by the rotation, and takes one from the inventory.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Place()
        {
            var tile = closestIntersection?.tile;
            if (!_validPosition || tile == null || ItemInstance == null) return;
            int rotation = ((Mathf.RoundToInt(_rotation) % 360) + 360) % 360;
            NetworkSingleton<BuildManager>.Instance?.CreateGridItem(ItemInstance.GetCopy(1), tile.OwnerGrid, GetOriginCoordinate(), rotation, System.Guid.NewGuid().ToString());
            PlayerSingleton<PlayerScripts.PlayerInventory>.Instance?.RemoveAmountOfItem(ItemInstance.ID, 1);
        }

        // The nearest point within detection range where the ray meets a grid's tile inside its square.
        private bool Aim(Ray ray, out Vector3 point)
        {
            (point, float best) = (default, detectionRange);
            bool found = false;
            foreach (var tile in Object.FindObjectsOfType<Tile>())
                if (tile.OwnerGrid != null && new Plane(tile.transform.up, tile.transform.position).Raycast(ray, out var distance) &&
                    distance <= best && Holds(tile, ray.GetPoint(distance), 0.01f))
                    (point, best, found) = (ray.GetPoint(distance), distance, true);
            return found;
        }
        private static bool Holds(Tile tile, Vector3 at, float height)
        {
            var d = at - tile.transform.position;
            return Mathf.Abs(Vector3.Dot(d, tile.transform.right)) <= Grid.TileSize / 2 && Mathf.Abs(Vector3.Dot(d, tile.transform.forward)) <= Grid.TileSize / 2 &&
                Mathf.Abs(Vector3.Dot(d, tile.transform.up)) <= height;
        }
        // Every footprint tile lands on a tile of the grid that takes it.
        private bool Fits(Tile origin)
        {
            var item = BuildableItemClass;
            foreach (var pair in Coordinate.BuildCoordinateMatches(new Coordinate(origin.x, origin.y), item.FootprintX, item.FootprintY, _rotation))
                if (!origin.OwnerGrid.IsTileValidAtCoordinate(pair.coord2, item.GetFootprintTile(pair.coord1), item)) return false;
            return true;
        }
    }

    // The handler that follows the aim while a wall item is being placed: each frame the ghost goes to where the
    // crosshair first meets a surface (within detection range), its back to it and upright; a click places it there.
    public class BuildUpdate_Surface : MonoBehaviour
    {
        // Unity's default raycast layers: all but Ignore Raycast.
        internal const int DefaultLayers = ~(1 << 2);
        // Run once a frame, as the engine runs LateUpdate, while this handler is the current one.
        internal void Frame() { if (this != null && NetworkSingleton<BuildManager>.Instance?.currentBuildHandler == gameObject) LateUpdate(); }
        public GameObject GhostModel { get; set; }
        public ItemInstance ItemInstance { get; set; }
        public Surface hoveredValidSurface { get; set; }
        public float detectionRange { get; set; } = 6f;
        public LayerMask DetectionMask { get; set; }
        public bool validPosition { get; set; }
        public float CurrentRotation { get; set; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void CheckRotation() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateMaterials() { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LateUpdate()
        {
            CheckRotation();
            hoveredValidSurface = null;
            var camera = PlayerSingleton<PlayerScripts.PlayerCamera>.Instance?.Camera;
            if (GhostModel == null) return;
            if (camera != null && Aim(new Ray(camera.transform.position, camera.transform.forward), out var hit))
            {
                hoveredValidSurface = hit.collider.GetComponentInParent<Surface>();
                var up = Mathf.Abs(hit.normal.y) > 0.99f ? Vector3.forward : Vector3.up;
                GhostModel.transform.SetPositionAndRotation(hit.point, Quaternion.LookRotation(hit.normal, up));
            }
            validPosition = hoveredValidSurface != null;
            UpdateMaterials();
            if (Input.GetMouseButtonDown(0)) Place();
        }
        // Builds the item on the surface where the ghost is, and takes one from the inventory.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Place()
        {
            var surface = hoveredValidSurface;
            if (!validPosition || surface == null || ItemInstance == null || GhostModel == null) return;
            var pose = GhostModel.transform;
            NetworkSingleton<BuildManager>.Instance?.CreateSurfaceItem(ItemInstance.GetCopy(1), surface, surface.transform.InverseTransformPoint(pose.position),
                Quaternion.Inverse(surface.transform.rotation) * pose.rotation, System.Guid.NewGuid().ToString());
            PlayerSingleton<PlayerScripts.PlayerInventory>.Instance?.RemoveAmountOfItem(ItemInstance.ID, 1);
        }

        // The first thing the ray meets within detection range, looking through the ghost.
        private bool Aim(Ray ray, out RaycastHit hit)
        {
            foreach (var h in Physics.RaycastAll(ray, detectionRange, DetectionMask, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
                if (!h.collider.transform.IsChildOf(GhostModel.transform)) { hit = h; return true; }
            hit = default;
            return false;
        }
    }

    public class BuildManager : NetworkSingleton<BuildManager>
    {
        public bool isBuilding { get; set; }
        public GameObject currentBuildHandler { get; set; }

        // Building a grid or wall item gives its grid or surface build handler, with a ghost copy of the built item
        // that is only looked at (its colliders are off).
        public void StartBuilding(ItemInstance item)
        {
            StopBuilding();
            if ((item?.Definition as BuildableItemDefinition)?.BuiltItem is not ({ } built and (GridItem or SurfaceItem))) return;
            var handler = new GameObject(built is GridItem ? "BuildUpdate_Grid" : "BuildUpdate_Surface");
            var ghost = Object.Instantiate(built.gameObject, handler.transform);
            foreach (var collider in ghost.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
            ghost.SetActive(true);
            if (built is GridItem)
            {
                var update = handler.AddComponent<BuildUpdate_Grid>();
                (update.GhostModel, update.BuildableItemClass, update.ItemInstance) = (ghost, ghost.GetComponent<GridItem>(), item);
                Input.FrameStarted += update.Frame;
            }
            else
            {
                var update = handler.AddComponent<BuildUpdate_Surface>();
                (update.GhostModel, update.ItemInstance, update.DetectionMask) = (ghost, item, BuildUpdate_Surface.DefaultLayers);
                Input.FrameStarted += update.Frame;
            }
            (currentBuildHandler, isBuilding) = (handler, true);
        }
        public void StopBuilding()
        {
            if (currentBuildHandler != null)
            {
                if (currentBuildHandler.GetComponent<BuildUpdate_Grid>() is { } grid) Input.FrameStarted -= grid.Frame;
                if (currentBuildHandler.GetComponent<BuildUpdate_Surface>() is { } surface) Input.FrameStarted -= surface.Frame;
                Object.Destroy(currentBuildHandler);
            }
            (currentBuildHandler, isBuilding) = (null, false);
        }

        // A copy of the item's built object, spawned and set up on the grid at the origin with the rotation.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CreateGridItem(ItemInstance item, Grid grid, Vector2 originCoordinate, int rotation, string guid = "")
        {
            if ((item?.Definition as BuildableItemDefinition)?.BuiltItem is not GridItem built || grid == null) return;
            var copy = Object.Instantiate(built.gameObject).GetComponent<GridItem>();
            if (copy.GetComponent<NetworkObject>() is { } network) Il2CppFishNet.InstanceFinder.ServerManager?.Spawn(network);
            copy.InitializeGridItem(item, grid, originCoordinate, rotation, string.IsNullOrEmpty(guid) ? System.Guid.NewGuid().ToString() : guid);
        }
        // A copy of the item's built object, spawned and set up on the surface at the relative position and rotation.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CreateSurfaceItem(ItemInstance item, Surface parentSurface, Vector3 relativePosition, Quaternion relativeRotation, string guid = "")
        {
            if ((item?.Definition as BuildableItemDefinition)?.BuiltItem is not SurfaceItem built || parentSurface == null) return;
            var copy = Object.Instantiate(built.gameObject).GetComponent<SurfaceItem>();
            if (copy.GetComponent<NetworkObject>() is { } network) Il2CppFishNet.InstanceFinder.ServerManager?.Spawn(network);
            copy.InitializeSurfaceItem(item, string.IsNullOrEmpty(guid) ? System.Guid.NewGuid().ToString() : guid, parentSurface.GUID.ToString(), relativePosition, relativeRotation);
        }
    }
}
