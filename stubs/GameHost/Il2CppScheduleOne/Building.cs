// Stand-in for the game's buildable items, their grids, tiles and surfaces, and the build handlers.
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
            onDestroyed?.Invoke();
        }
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
        [MethodImpl(MethodImplOptions.NoInlining)] public void SendInitializationToServer() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void RpcReader___Server_InitializeGridItem_Server_2821640832(PooledReader reader, Channel channel, NetworkConnection conn) { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RpcLogic___InitializeGridItem_Server_2821640832(ItemInstance instance, string gridGUID, Vector2 originCoordinate, int rotation, string GUID) =>
            InitializeGridItem_Client(null, instance, gridGUID, originCoordinate, rotation, GUID);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitializeGridItem_Client(NetworkConnection conn, ItemInstance instance, string gridGUID, Vector2 originCoordinate, int rotation, string GUID) =>
            RpcLogic___InitializeGridItem_Client_1883577149(conn, instance, gridGUID, originCoordinate, rotation, GUID);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RpcLogic___InitializeGridItem_Client_1883577149(NetworkConnection conn, ItemInstance instance, string gridGUID, Vector2 originCoordinate, int rotation, string GUID)
        {
            _originCoordinate = originCoordinate;
            _rotation = rotation;
            InitializeBuildableItem(instance, GUID, null);
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public void RefreshTransform() { }
    }

    public class SurfaceItem : BuildableItem
    {
        public Surface ParentSurface { get; set; }
        public Vector3 RelativePosition { get; set; }
        public Quaternion RelativeRotation { get; set; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void SendInitializationToServer() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void RpcReader___Server_InitializeSurfaceItem_Server_2652836379(PooledReader reader, Channel channel, NetworkConnection conn) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void RpcReader___Target_InitializeSurfaceItem_Client_2932264618(PooledReader reader, Channel channel) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void RpcReader___Observers_InitializeSurfaceItem_Client_2932264618(PooledReader reader, Channel channel) { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RpcLogic___InitializeSurfaceItem_Server_2652836379(ItemInstance instance, string GUID, string parentSurfaceGUID, Vector3 relativePosition, Quaternion relativeRotation) =>
            InitializeSurfaceItem_Client(null, instance, GUID, parentSurfaceGUID, relativePosition, relativeRotation);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitializeSurfaceItem_Client(NetworkConnection conn, ItemInstance instance, string GUID, string parentSurfaceGUID, Vector3 relativePosition, Quaternion relativeRotation) =>
            RpcLogic___InitializeSurfaceItem_Client_2932264618(conn, instance, GUID, parentSurfaceGUID, relativePosition, relativeRotation);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RpcLogic___InitializeSurfaceItem_Client_2932264618(NetworkConnection conn, ItemInstance instance, string GUID, string parentSurfaceGUID, Vector3 relativePosition, Quaternion relativeRotation)
        {
            SetTransformData(parentSurfaceGUID, relativePosition, relativeRotation);
            InitializeBuildableItem(instance, GUID, null);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetTransformData(string parentSurfaceGUID, Vector3 relativePosition, Quaternion relativeRotation)
        {
            RelativePosition = relativePosition;
            RelativeRotation = relativeRotation;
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

    // The handler that follows the aim while an item is being placed.
    public class BuildUpdate_Grid : MonoBehaviour
    {
        public GameObject GhostModel { get; set; }
        public GridItem BuildableItemClass { get; set; }
        public ItemInstance ItemInstance { get; set; }
        public TileIntersection closestIntersection { get; set; }
        public float detectionRange { get; set; } = 6f;
        public bool _validPosition { get; set; }
        public float _rotation { get; set; }
        public bool AllowRotation { get; set; } = true;
        public Vector2 GetOriginCoordinate() => closestIntersection?.tile is { } t ? new Vector2(t.x, t.y) : Vector2.zero;
        [MethodImpl(MethodImplOptions.NoInlining)] public void ApplyRotation() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void CheckRotation() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void CheckIntersections() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateMaterials() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void LateUpdate() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void Place() { }
    }

    public class BuildUpdate_Surface : MonoBehaviour
    {
        public GameObject GhostModel { get; set; }
        public ItemInstance ItemInstance { get; set; }
        public Surface hoveredValidSurface { get; set; }
        public float detectionRange { get; set; } = 6f;
        public LayerMask DetectionMask { get; set; }
        public bool validPosition { get; set; }
        public float CurrentRotation { get; set; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void CheckRotation() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateMaterials() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void LateUpdate() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void Place() { }
    }

    public class BuildManager : NetworkSingleton<BuildManager>
    {
        public bool isBuilding { get; set; }
        public GameObject currentBuildHandler { get; set; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void CreateGridItem(ItemInstance item, Grid grid, Vector2 originCoordinate, int rotation, string guid = "") { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void CreateSurfaceItem(ItemInstance item, Surface parentSurface, Vector3 relativePosition, Quaternion relativeRotation, string guid = "") { }
    }
}
