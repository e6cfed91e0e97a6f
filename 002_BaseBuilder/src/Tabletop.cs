using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Tiles;
using UnityEngine;
using Grid = Il2CppScheduleOne.Tiles.Grid;

namespace BaseBuilder;

/// <summary>
/// Putting small things on a table.
///
/// <para>A small item placed over a table stays on its own tile of the grid. Only its
/// height is raised to the table's measured top. Table tops are measured once for each
/// id from the definition's prefab, and the lift applied to each live item is
/// remembered by pointer. This lets a periodic check refresh any item whose lift no
/// longer matches.</para>
/// </summary>
internal static partial class Tabletop
{
    private static readonly Dictionary<string, TableTop> Tops = new Dictionary<string, TableTop>(StringComparer.Ordinal);
    private static float _nextCheck;

    /// <summary>The game's own tables, by id.</summary>
    private static readonly HashSet<string> NativeTables = new HashSet<string>(StringComparer.Ordinal)
    {
        "coffeetable", "conferencetable", "metalsquaretable", "woodsquaretable", "plastictable"
    };

    /// <summary>The builder's tabletop furniture, by decoration key.</summary>
    private static readonly HashSet<string> TableKeys = new HashSet<string>(StringComparer.Ordinal)
    {
        "desk", "patiotable", "kitchencounter", "kitchenisland", "roundpatiotable",
        "officetable", "metalworktable", "bedsidetable", "tvstand", "metalrack",
        "palletstand", "woodencrate"
    };

    /// <summary>What may stand on those tables.</summary>
    private static readonly HashSet<string> SmallKeys = new HashSet<string>(StringComparer.Ordinal)
    {
        "tablelamp", "paperlantern", "laptop", "oldcomputer", "boombox", "books", "vase", "icebucket"
    };

    /// <summary>The lift applied to each item, by pointer. The monitor only refreshes
    /// an item whose applied lift no longer matches.</summary>
    private static readonly Dictionary<long, float> Applied = new Dictionary<long, float>();

    /// <summary>The id a built item stands for: its instance's id, or else its object
    /// name without the clone and network-prefab suffixes.</summary>
    internal static string Id(GridItem item)
    {
        var instance = ((BuildableItem)item).ItemInstance?.ID;
        if (instance != null) return instance;
        // Falls back to the object name only when the item has no instance id.
        var raw = ((UnityEngine.Object)((Component)item).gameObject).name.Replace("(Clone)", "").Trim();
        return raw.EndsWith(" network prefab", StringComparison.Ordinal)
            ? raw.Substring(0, raw.Length - " network prefab".Length)
            : raw;
    }

    /// <summary>Decoration ids are the builder's own keys behind a
    /// <c>bb_decor_</c> prefix and a trailing suffix; anything else has no key.</summary>
    private static string Key(string id)
    {
        if (!id.StartsWith("bb_decor_", StringComparison.Ordinal)) return null;
        int guid = id.LastIndexOf('_');
        // The key lies between the 9-character prefix and the last underscore; for
        // "bb_decor_vase_x" it is "vase". With no underscore after the prefix there is no key.
        return guid > 9 ? id.Substring(9, guid - 9) : null;
    }

    internal static bool IsTable(string id) => NativeTables.Contains(id) || (Key(id) is string key && TableKeys.Contains(key));

    /// <summary>
    /// A small item must also be listed as furniture, not only carry a small key.
    /// </summary>
    internal static bool IsTabletop(string id) => Key(id) is string key && SmallKeys.Contains(key) && FurnitureCatalog.IsFurniture(id);

    private static TableTop Top(string id)
    {
        if (Tops.TryGetValue(id, out var top)) return top;
        TableTop computed = null;
        try
        {
            // Measured from the definition's built prefab, when it is a grid item.
            if (FurnitureCatalog.Items.TryGetValue(id, out var definition)
                && ((Il2CppObjectBase)definition.BuiltItem)?.TryCast<GridItem>() is GridItem prefab)
                computed = Measure(prefab);
        }
        catch (Exception e) { QuietFailure.Once("Measuring a table top for small items", e); }
        // Failures and non-grid definitions are cached as null too, so an id is measured at most
        // once per Clear.
        Tops[id] = computed;
        return computed;
    }

    /// <summary>
    /// Finds the top surface in the item's own frame and which footprint tiles sit
    /// under it. The measurement uses a copy of the model. The top's outline is the
    /// convex hull of the mesh vertices within 3 cm of the top height. A footprint tile
    /// counts as usable when its centre lies inside that hull. Nothing within 0.22 of
    /// that centre may rise more than 3 cm above the top.
    /// </summary>
    private static TableTop Measure(GridItem item)
    {
        // Measures a copy so the real item is never touched; the finally block destroys the copy
        // even on early return.
        var copy = SceneModels.Copy(item.transform, null);
        if (copy == null) return null;
        try
        {
            if (SceneModels.TopSurface(copy, copy.transform) is not float top) return null;

            // Every readable mesh vertex, in the copy's own frame.
            List<Vector3> corners = new List<Vector3>();
            foreach (MeshFilter filter in copy.GetComponentsInChildren<MeshFilter>(true))
            {
                Mesh mesh = filter.sharedMesh;
                // Meshes that can't be read are skipped, so their vertices neither shape the hull
                // nor count as overhang.
                if (mesh == null || !mesh.isReadable) continue;
                foreach (Vector3 v in mesh.vertices) corners.Add(copy.transform.InverseTransformPoint(filter.transform.TransformPoint(v)));
            }

            // The outline of the top face, seen from above.
            var hull = Hull(corners.Where(p => Math.Abs(p.y - top) <= 0.03f).Select(p => new Vector2(p.x, p.z)).ToList());

            // Tiles outside the footprint or null are never set, so they stay unusable.
            bool[,] usable = new bool[item.FootprintX, item.FootprintY];
            foreach (var pair in item.CoordinateFootprintTilePairs)
            {
                FootprintTile tile = pair.footprintTile;
                if (tile == null || tile.X < 0 || tile.Y < 0 || tile.X >= item.FootprintX || tile.Y >= item.FootprintY) continue;
                var c = ((Component)item).transform.InverseTransformPoint(((Component)tile).transform.position);

                // The highest vertex near the tile's centre.
                float overhang = float.MinValue;
                foreach (var p in corners)
                    if (Math.Abs(p.x - c.x) < 0.22f && Math.Abs(p.z - c.z) < 0.22f) overhang = Math.Max(overhang, p.y);
                // A tile is usable only inside the hull and with nothing above top + 0.03 near its
                // centre.
                usable[tile.X, tile.Y] = Inside(hull, new Vector2(c.x, c.z)) && overhang <= top + 0.03f;
            }
            return new TableTop(top, usable);
        }
        finally { SceneModels.DestroyCopy(copy); }
    }

    /// <summary>
    /// Andrew's monotone chain. Collinear points are dropped from the hull.
    /// </summary>
    private static List<Vector2> Hull(List<Vector2> points)
    {
        points = points.Distinct().OrderBy(p => p.x).ThenBy(p => p.y).ToList();
        float Cross(Vector2 o, Vector2 g, Vector2 h) => (g.x - o.x) * (h.y - o.y) - (g.y - o.y) * (h.x - o.x);
        // Fewer than three distinct points come back as they are; Inside then treats them as
        // having no area.
        if (points.Count < 3) return points;
        var lower = new List<Vector2>();
        foreach (var p in points)
        {
            while (lower.Count >= 2 && Cross(lower[lower.Count - 2], lower[lower.Count - 1], p) <= 0f) lower.RemoveAt(lower.Count - 1);
            lower.Add(p);
        }
        var upper = new List<Vector2>();
        for (int i = points.Count - 1; i >= 0; i--)
        {
            var p = points[i];
            while (upper.Count >= 2 && Cross(upper[upper.Count - 2], upper[upper.Count - 1], p) <= 0f) upper.RemoveAt(upper.Count - 1);
            upper.Add(p);
        }
        // The last point of each chain is the first of the other, so each is removed before
        // joining.
        lower.RemoveAt(lower.Count - 1);
        upper.RemoveAt(upper.Count - 1);
        lower.AddRange(upper);
        return lower;
    }

    /// <summary>Point inside or on a counter-clockwise hull.</summary>
    private static bool Inside(List<Vector2> hull, Vector2 p)
    {
        // Degenerate hulls contain nothing, so tiles under them are never usable.
        if (hull.Count < 3) return false;
        for (int i = 0; i < hull.Count; i++)
        {
            var a = hull[i];
            var b = hull[(i + 1) % hull.Count];
            // A point more than 1e-4 to the right of any edge is outside; small negative values
            // count as on the edge.
            if ((b.x - a.x) * (p.y - a.y) - (b.y - a.y) * (p.x - a.x) < -1e-4f) return false;
        }
        return true;
    }

    /// <summary>
    /// Runs after the game has refreshed a small item's transform. The tile is the
    /// native one; only the height above a table is decided here. The applied lift is
    /// remembered by the item's pointer.
    /// </summary>
    internal static void Apply(GridItem item, Grid grid, Vector2 origin, int rotation)
    {
        if (!IsTabletop(Id(item))) return;
        // With no table under it the lift is zero, and zero is still recorded so the monitor sees
        // a match.
        float delta = Lift(grid, origin, rotation, item, item, out var top, out _, out _) ? top : 0f;

        // The lift is added on top of the pose the game just wrote.
        if (delta != 0f) ((Component)item).transform.position += Vector3.up * delta;
        // Keyed by native pointer; an entry stays after its item is gone until Clear.
        Applied[((Il2CppObjectBase)item).Pointer.ToInt64()] = delta;
    }

    /// <summary>
    /// Once a second, refreshes any live small item whose applied lift no longer matches
    /// what its spot wants. Items are keyed by pointer, so a re-seated item is seen as new.
    /// </summary>
    internal static void Tick()
    {
        float now = Time.realtimeSinceStartup;
        if (now < _nextCheck) return;
        // Throttled by real time, so the check runs once a second whatever the time scale.
        _nextCheck = now + 1f;

        foreach (var found in LiveFurnishings.Items)
        {
            var item = ((Il2CppObjectBase)found)?.TryCast<GridItem>();
            if (item == null || !item.Initialized || item.IsDestroyed || item.OwnerGrid == null) continue;
            if (!IsTabletop(Id(item))) continue;
            float want = Lift(item.OwnerGrid, item._originCoordinate, item._rotation, item, item, out var lift, out _, out _)
                ? lift : 0f;
            // An item never recorded, or off by more than 5 mm, is refreshed; the refresh then
            // runs Apply again.
            if (!Applied.TryGetValue(((Il2CppObjectBase)item).Pointer.ToInt64(), out float have) || Math.Abs(have - want) > 0.005f)
                item.RefreshTransform();
        }
    }

    /// <summary>
    /// How far a small item at this spot is raised: to the measured top of the tables under
    /// its footprint, which then carry it. Off the tables the lift is zero. A footprint
    /// partly on a table, on a tile its top does not cover, or across tops of different
    /// heights is refused with a reason. The item being moved is never its own table.
    /// </summary>
    internal static bool Lift(Grid grid, Vector2 origin, int rotation, GridItem item, GridItem target,
        out float lift, out List<GridItem> carried, out string reason)
    {
        lift = 0f;
        carried = new List<GridItem>();
        reason = "";
        int tiles = 0, raised = 0;
        foreach (var pair in Coordinate.BuildCoordinateMatches(new Coordinate((int)origin.x, (int)origin.y),
                     item.FootprintX, item.FootprintY, ((rotation % 360) + 360) % 360))
        {
            tiles++;
            var tile = grid.GetTile(pair.coord2);
            if (tile?.OccupantTiles == null) continue;
            foreach (FootprintTile under in tile.OccupantTiles)
            {
                var table = under != null ? under.GetComponentInParent<GridItem>() : null;
                if (table == null || (target != null && ((Il2CppObjectBase)table).Pointer == ((Il2CppObjectBase)target).Pointer) ||
                    !IsTable(Id(table))) continue;
                var top = Top(Id(table));
                if (top == null || under.X < 0 || under.Y < 0 || under.X >= top.Usable.GetLength(0) ||
                    under.Y >= top.Usable.GetLength(1) || !top.Usable[under.X, under.Y])
                { reason = "Place this on a clear, flat part of the table top."; return false; }
                // The top in the table's own frame, measured from the floor tile the item stands on.
                float height = ((Component)table).transform.TransformPoint(new Vector3(0f, top.Top, 0f)).y - tile.transform.position.y;
                if (raised++ > 0 && Math.Abs(height - lift) > 0.02f)
                { reason = "These table tops are not level with each other."; return false; }
                lift = raised == 1 ? height : Math.Max(lift, height);
                if (!carried.Any(c => ((Il2CppObjectBase)c).Pointer == ((Il2CppObjectBase)table).Pointer)) carried.Add(table);
                break;
            }
        }
        if (raised > 0 && raised < tiles)
        { reason = "Place this wholly on the table top or wholly on the floor."; lift = 0f; return false; }
        return true;
    }

    /// <summary>A table holds items while some live small item is carried by it.</summary>
    internal static bool HoldsItems(BuildableItem item)
    {
        var table = ((Il2CppObjectBase)item)?.TryCast<GridItem>();
        if (table == null || !IsTable(Id(table))) return false;
        foreach (var found in LiveFurnishings.Items)
        {
            var small = ((Il2CppObjectBase)found)?.TryCast<GridItem>();
            if (small == null || small.IsDestroyed || small.OwnerGrid == null || !IsTabletop(Id(small))) continue;
            if (Lift(small.OwnerGrid, small._originCoordinate, small._rotation, small, small, out _, out var carried, out _) &&
                carried.Any(c => ((Il2CppObjectBase)c).Pointer == ((Il2CppObjectBase)table).Pointer)) return true;
        }
        return false;
    }

    internal static void Clear()
    {
        Applied.Clear();
        Tops.Clear();
    }

    /// <summary>
    /// Finds which table the aim is over and where the ray crosses it. The ghost and
    /// the local player are passed through. The first other hit must be an upward-facing
    /// face of a table on a grid.
    /// </summary>
    internal static bool Aim(Vector3 origin, Vector3 direction, float range, Transform ghost, out GridItem table, out Vector3 point)
    {
        table = null;
        point = default;
        var player = ((Component)Player.Local)?.transform;
        // Hits come unsorted from RaycastAll, so they are ordered by distance; range is at least
        // 0.5 and triggers are ignored.
        foreach (var hit in Physics.RaycastAll(origin, direction, Mathf.Max(range, 0.5f), ~0, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
        {
            var transform = ((Component)hit.collider).transform;
            if (transform.IsChildOf(ghost)) continue;
            if (player != null && transform.IsChildOf(player)) continue;
            var found = ((Component)hit.collider).GetComponentInParent<GridItem>();
            // The first hit that is neither ghost nor player decides: anything but a table's top
            // face, with a normal y of at least 0.7, ends the search with no result.
            if (found == null || found.OwnerGrid == null || hit.normal.y < 0.7f || !IsTable(Id(found))) return false;
            table = found;
            point = hit.point;
            return true;
        }
        return false;
    }

    /// <summary>The tile of the table's own grid under a point.</summary>
    internal static bool TileUnder(GridItem table, Vector3 point, out Coordinate coordinate)
    {
        coordinate = null;
        var grid = table.OwnerGrid;
        // The table's origin tile gives the base for projecting the point onto the grid axes.
        var at = new Coordinate((int)table._originCoordinate.x, (int)table._originCoordinate.y);
        var tile = grid.GetTile(at);
        if (tile == null || !FreeFurnishingPlacement.TryBasis(grid, at, out var right, out var fwd)) return false;
        var offset = point - tile.transform.position;
        coordinate = new Coordinate(
            at.x + Mathf.RoundToInt(Vector3.Dot(offset, right) / right.sqrMagnitude),
            at.y + Mathf.RoundToInt(Vector3.Dot(offset, fwd) / fwd.sqrMagnitude));
        return grid.GetTile(coordinate) != null;
    }

    /// <summary>
    /// The origin within three tiles of the clicked tile whose footprint lies wholly on
    /// existing tiles. Among those, it picks the one whose footprint centre is nearest
    /// the point on the floor plane.
    /// </summary>
    internal static bool BestOrigin(Grid grid, Coordinate under, Vector3 point, GridItem prefab, int rotation, out Coordinate best)
    {
        best = under;
        float bestScore = float.MaxValue;
        bool any = false;
        for (int dx = -3; dx <= 3; dx++)
            for (int dy = -3; dy <= 3; dy++)
            {
                var here = new Coordinate(under.x + dx, under.y + dy);
                Vector3 centre = Vector3.zero;
                int n = 0;
                bool settled = true;
                // Rotation is folded into 0 to 359 first, so a negative angle such as -90 becomes
                // 270.
                foreach (var pair in Coordinate.BuildCoordinateMatches(here, prefab.FootprintX, prefab.FootprintY, ((rotation % 360) + 360) % 360))
                {
                    var tile = grid.GetTile(pair.coord2);
                    if (tile == null) { settled = false; break; }
                    centre += tile.transform.position;
                    n++;
                }
                if (!settled || n == 0) continue;
                centre /= n;
                // Scored on the floor plane only; height is ignored.
                float score = new Vector2(centre.x - point.x, centre.z - point.z).sqrMagnitude;
                // A strict comparison keeps the first of equal scores in scan order, from dx -3
                // and dy -3 upward.
                if (score < bestScore) { bestScore = score; best = here; any = true; }
            }
        return any;
    }

    /// <summary>A measured table top: its height in the item's frame and which
    /// footprint tiles sit under it.</summary>
    private sealed record TableTop(float Top, bool[,] Usable);
}
