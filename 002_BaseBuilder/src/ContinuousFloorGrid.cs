/*
 * Lets neighbouring deck floor grids act as one continuous grid when tiles are looked up. Rebuild
 * records, for each floor grid, the world position of its tile (0,0) and the world step of one
 * coordinate along x and along z. It also indexes every tile by its world position, rounded to
 * thousandths, within the floor's connected component. Resolve turns a coordinate on one grid into
 * a world point and returns whichever indexed tile sits there, which may belong to another grid.
 * All of this is static state held for a single owning renderer.
 */
namespace BaseBuilder;

internal static class ContinuousFloorGrid
{
    /// <summary>
    /// Origin is the world position of tile (0,0); X and Z are the world offsets of one coordinate
    /// step.
    /// </summary>
    private sealed record Frame(
        Il2CppScheduleOne.Tiles.Grid Grid,
        Piece Floor,
        string Component,
        UnityEngine.Vector3 Origin,
        UnityEngine.Vector3 X,
        UnityEngine.Vector3 Z);

    /// <summary>
    /// Holds a world position as whole thousandths of a unit per axis.
    /// </summary>
    private readonly record struct Position(int X, int Y, int Z);

    private static readonly Dictionary<long, Frame> Frames = [];
    /// <summary>
    /// Keys include the component, so floors in separate components never share a tile at the same
    /// point.
    /// </summary>
    private static readonly Dictionary<(string Component, Position Position),
        Il2CppScheduleOne.Tiles.Tile> Tiles = [];
    private static BuildRenderer? _owner;
    private static string _layout = "";

    internal static void Rebuild(BuildRenderer renderer, World world)
    {
        var floors = renderer.Views.Values
            .Where(v => v.Grid != null && Rules.IsDeck(v.Data))
            .OrderBy(v => v.Data.Id, StringComparer.Ordinal)
            .ToArray();
        // Builds a fingerprint of every floor's identity, grid, anchor, placement and root
        // position; a change in any of them forces a rebuild.
        var layout = string.Join(";", floors.Select(floor =>
            $"{floor.Data.Id}:{floor.Grid!.Pointer}:{floor.Data.AnchorId}:" +
            $"{floor.Data.X}:{floor.Data.Z}:{floor.Data.Level}:{floor.Data.Rotation}:" +
            $"{floor.Root.transform.position}"));
        if (ReferenceEquals(_owner, renderer) && _layout == layout) return;
        Clear();
        _owner = renderer;
        _layout = layout;

        var components = FloorTopology.Components(floors.Select(v => v.Data));
        foreach (var floor in floors)
        {
            var grid = floor.Grid!;
            // Grids that don't have exactly 64 tiles get no frame, so IsCustom is false for them.
            if (grid.Tiles is null || grid.Tiles.Count != 64) continue;
            var o = grid._coordinateToTile[new(0, 0)];
            var x = grid._coordinateToTile[new(1, 0)];
            var z = grid._coordinateToTile[new(0, 1)];
            // For example, tile (0,0) at (10,0,5) and tile (1,0) at (10.5,0,5) give X = (0.5,0,0).
            var frame = new Frame(grid, floor.Data, components[floor.Data.Id], o.transform.position,
                x.transform.position - o.transform.position,
                z.transform.position - o.transform.position);
            Frames[grid.Pointer.ToInt64()] = frame;
            foreach (var tile in grid.Tiles)
                Tiles[(frame.Component, Key(tile.transform.position))] = tile;
        }
    }

    internal static void Clear(BuildRenderer? renderer = null)
    {
        // When a renderer is passed, the state is cleared only if that renderer owns it.
        if (renderer is not null && !ReferenceEquals(renderer, _owner)) return;
        Frames.Clear();
        Tiles.Clear();
        _layout = "";
        _owner = null;
    }

    internal static bool IsCustom(Il2CppScheduleOne.Tiles.Grid? grid)
        => grid != null && Frames.ContainsKey(grid.Pointer.ToInt64());

    internal static Il2CppScheduleOne.Tiles.Tile? Resolve(Il2CppScheduleOne.Tiles.Grid grid,
        Il2CppScheduleOne.Tiles.Coordinate coordinate)
    {
        // Coordinates further than 2048 from zero on either axis are rejected before any
        // arithmetic.
        if (coordinate is null || Math.Abs((long)coordinate.x) > 2048 ||
            Math.Abs((long)coordinate.y) > 2048 || !Frames.TryGetValue(grid.Pointer.ToInt64(), out var frame))
            return null;
        // For example, with origin (10,0,5), X (0.5,0,0) and Z (0,0,0.5), coordinate (3,-1) maps
        // to (11.5,0,4.5).
        var point = frame.Origin + frame.X * coordinate.x + frame.Z * coordinate.y;
        // The tile must exist and be active in the hierarchy, and it must lie within 0.01 units of
        // the point, because the squared distance has to be under 0.0001.
        if (!Tiles.TryGetValue((frame.Component, Key(point)), out var tile) || tile == null ||
            !tile.gameObject.activeInHierarchy ||
            !((tile.transform.position - point).sqrMagnitude < .0001f)) return null;
        return tile;
    }

    internal static bool Covers(Il2CppScheduleOne.EntityFramework.GridItem item,
        Il2CppScheduleOne.Tiles.Grid floor)
    {
        var grid = item.OwnerGrid;
        if (grid == null) return false;
        if (grid.Pointer == floor.Pointer) return true;
        if (!IsCustom(grid) || !IsCustom(floor)) return false;
        // Resolves each coord2 through the item's own grid; the item covers the floor if any of
        // them lands on one of that floor's tiles.
        foreach (var pair in item.CoordinatePairs)
        {
            var tile = Resolve(grid, pair.coord2);
            if (tile?.OwnerGrid?.Pointer == floor.Pointer) return true;
        }
        return false;
    }

    /// <summary>
    /// For example, 1.2344 becomes 1234, so rounding noise below 0.0005 still gives the same key.
    /// </summary>
    private static Position Key(UnityEngine.Vector3 point)
        => new(UnityEngine.Mathf.RoundToInt(point.x * 1000), UnityEngine.Mathf.RoundToInt(point.y * 1000),
            UnityEngine.Mathf.RoundToInt(point.z * 1000));
}
