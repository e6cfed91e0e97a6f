/*
 * Finds colliders in the "Main" scene whose renderer uses a traffic road material, and answers
 * whether a rectangle on the X/Z plane overlaps any of them. Ensure builds the surface list once.
 * Each query then calls Refresh to update bounds, Prepare to build geometry lazily, and checks the
 * footprint. Box colliders whose four corners hit, and readable meshes, give exact triangles.
 * Other mesh colliders get a grid of cells that are raycast on demand. Anything that fails falls
 * back to the whole bounds rectangle. Counters track how many surfaces are in each mode and how
 * many raycasts were made.
 */
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace BaseBuilder;

/// <summary>
/// Native, scene-local index of traffic surfaces. Nothing derived from it is saved or persisted. Exact triangle meshes
/// are tested directly. Partial read-only MeshColliders fail closed through fixed 16 cm collision probes that are
/// cached only inside already-expanded footprints; nothing eagerly samples the whole mesh or scans the scene per
/// supply object.
/// </summary>
internal sealed class RoadProtection
{
    internal const string Reason = "Roads must stay clear. Move the whole piece off the street.";
    /// <summary>
    /// This is the upper bound on cell size. The real size is width / ceil(width / 0.16), so a 10 m
    /// width gives 63 cells of about 0.1587 m.
    /// </summary>
    internal const float CollisionStep = 0.16f;
    private readonly List<Surface> _surfaces = new();
    /// <summary>
    /// Once set, the list is never rebuilt, so colliders created later are not indexed.
    /// </summary>
    private bool _ready;

    /// <summary>
    /// Exact means Triangles hold the road top. Sampled uses the _cells grid. Fallback holds only
    /// the bounds rectangle.
    /// </summary>
    internal enum Geometry
    {
        Unprepared,
        Exact,
        Sampled,
        Fallback,
    }

    /// <summary>
    /// Holds per-collider cache state. _center and _extents detect movement, while _matrix and
    /// _mesh detect a changed transform or mesh. A _cells flag is 0 when unprobed, 1 for a miss and
    /// 2 for a hit. _warmedCells lists cell indices already added to Triangles.
    /// </summary>
    internal sealed class Surface
    {
        internal Collider Collider;
        internal RoadGeometry.Rect Bounds;
        internal Geometry _geometry = Geometry.Unprepared;
        internal Vector3 _center;
        internal Vector3 _extents;
        internal Matrix4x4 _matrix;
        internal long _mesh;
        internal bool _hasBounds;
        internal bool _wasActive;
        internal readonly List<(RoadGeometry.Point A, RoadGeometry.Point B, RoadGeometry.Point C)> Triangles = new();
        internal byte[] _cells;
        internal readonly HashSet<int> _warmedCells = new();
        internal int _nx, _nz;
        internal float _dx, _dz, _rayY, _rayDistance;
    }

    /// <summary>
    /// Prepare, Reset and Fallback adjust these counters, so they describe the current state rather
    /// than totals over time.
    /// </summary>
    internal int FallbackCount { get; private set; }
    internal int SampledCount { get; private set; }
    internal long CellProbeCount { get; private set; }
    internal long NativeProbeCount { get; private set; }
    internal long CachedCellCount { get; private set; }
    internal double IndexMilliseconds { get; private set; }

    internal void Ensure()
    {
        if (_ready) return;
        long started = System.Diagnostics.Stopwatch.GetTimestamp();
        // FindObjectsOfTypeAll also returns inactive objects and assets. Assets fail the scene
        // check, while inactive surfaces are kept and filtered per query by Refresh.
        foreach (var collider in Resources.FindObjectsOfTypeAll<Collider>())
        {
            if (collider == null || collider.isTrigger || collider.gameObject.scene.name != "Main") continue;
            var renderer = collider.GetComponent<Renderer>();
            if (renderer == null || !renderer.sharedMaterials.Any(m => m != null && RoadGeometry.TrafficMaterial(m.name)))
                continue;
            var surface = new Surface { Collider = collider };
            _surfaces.Add(surface);
            // A surface that fails here stays in the list as inactive, and its next query retries
            // it.
            try { Refresh(surface); }
            catch (Exception) { surface._wasActive = false; }
        }
        _ready = true;
        IndexMilliseconds = Elapsed(started);
        BuilderMod.Instance?.NoteOnce("roads", $"Traffic-road protection indexed {_surfaces.Count} native surfaces in {IndexMilliseconds:F3} ms; " +
            "collision cells are queried only under proposed footprints.");
    }

    /// <summary>
    /// Returns false for disabled or inactive colliders. Prepared geometry is dropped whenever the
    /// bounds move or the surface was inactive.
    /// </summary>
    private bool Refresh(Surface surface)
    {
        var collider = surface.Collider;
        if (collider == null || !collider.enabled || !collider.gameObject.activeInHierarchy)
        {
            surface._wasActive = false;
            return false;
        }

        Bounds bounds = collider.bounds;
        Vector3 center = bounds.center;
        Vector3 extents = bounds.extents;
        if (!surface._hasBounds || !surface._wasActive || !Same(center, surface._center) || !Same(extents, surface._extents))
        {
            Reset(surface);
            surface._center = center;
            surface._extents = extents;
            surface.Bounds = new RoadGeometry.Rect(center.x - extents.x, center.z - extents.z, center.x + extents.x, center.z + extents.z);
            // The ray starts 1 m above the top and ends 1 m below the bottom. With centre y 0 and
            // extent y 0.5, it starts at 1.5 and travels 3, down to -1.5.
            surface._rayY = center.y + extents.y + 1f;
            surface._rayDistance = extents.y * 2f + 2f;
            surface._hasBounds = true;
        }
        surface._wasActive = true;
        return true;
    }

    private void Reset(Surface surface)
    {
        if (surface._geometry == Geometry.Sampled)
        {
            SampledCount--;
            // Removes one cached cell for each nonzero flag, which mirrors the increments in
            // CellOccupied.
            if (surface._cells != null) foreach (byte flag in surface._cells) if (flag != 0) CachedCellCount--;
        }
        if (surface._geometry == Geometry.Fallback) FallbackCount--;
        surface._geometry = Geometry.Unprepared;
        surface._cells = null;
        surface._warmedCells.Clear();
        surface.Triangles.Clear();
    }

    /// <summary>
    /// Uses exact float equality, so any change at all triggers a rebuild.
    /// </summary>
    private static bool Same(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;

    private void Prepare(Surface surface)
    {
        Matrix4x4 local = surface.Collider.transform.localToWorldMatrix;
        var meshCollider = surface.Collider.TryCast<MeshCollider>();
        Mesh mesh = meshCollider?.sharedMesh;
        long meshPointer = mesh != null ? mesh.Pointer.ToInt64() : 0;
        // A changed transform or mesh pointer discards geometry prepared earlier.
        if (surface._geometry != Geometry.Unprepared && (!local.Equals(surface._matrix) || meshPointer != surface._mesh))
            Reset(surface);
        if (surface._geometry != Geometry.Unprepared) return;

        surface._matrix = local;
        surface._mesh = meshPointer;
        try
        {
            if (surface.Collider.TryCast<BoxCollider>() != null)
            {
                // Prove the exact top volume before trusting it.
                if (FilledBounds(surface)) { BoundsTriangles(surface); surface._geometry = Geometry.Exact; }
                else PrepareCells(surface);
                return;
            }
            if (meshCollider != null && mesh != null && mesh.isReadable)
            {
                // Reading shared mesh data requires the native object to stay alive and immutable.
                Il2CppStructArray<Vector3> vertices = mesh.vertices;
                Il2CppReferenceArray<Material> mats = surface.Collider.GetComponent<Renderer>().sharedMaterials;
                for (int submesh = 0; submesh < mesh.subMeshCount; submesh++)
                {
                    // With more than one material, only submeshes with a traffic material are
                    // read. With one material or none, every submesh is read.
                    if (mats.Length > 1 && (submesh >= mats.Length || mats[submesh] == null
                        || !RoadGeometry.TrafficMaterial(mats[submesh].name))) continue;
                    Il2CppStructArray<int> indices = mesh.GetTriangles(submesh);
                    // The i + 2 check ignores an incomplete trailing triple.
                    for (int i = 0; i + 2 < indices.Length; i += 3)
                    {
                        var a = local.MultiplyPoint3x4(vertices[indices[i]]);
                        var b = local.MultiplyPoint3x4(vertices[indices[i + 1]]);
                        var c = local.MultiplyPoint3x4(vertices[indices[i + 2]]);
                        surface.Triangles.Add((Project(a), Project(b), Project(c)));
                    }
                }
                // The throw lands in the catch below, so the surface falls back to its bounds.
                if (surface.Triangles.Count == 0) throw new InvalidOperationException("Empty traffic collision mesh.");
                surface._geometry = Geometry.Exact;
                return;
            }
            // The large road sheets are non-readable MeshColliders. Use native ray hits over bounded cells; building a
            // whole-surface triangle fan or vertical probe for every 2.08 m road piece would grow linearly with the map.
            if (meshCollider != null) { PrepareCells(surface); return; }
            throw new InvalidOperationException("Unsupported traffic collider.");
        }
        catch (Exception)
        {
            // Any failure here, including the cell cap, leaves the surface blocking its whole
            // bounds.
            Fallback(surface);
        }
    }

    private void Fallback(Surface surface)
    {
        // Reset runs first, so counters for an earlier mode are removed before FallbackCount is
        // raised.
        Reset(surface);
        // Always fail toward blocking.
        BoundsTriangles(surface);
        surface._geometry = Geometry.Fallback;
        FallbackCount++;
    }

    private static void BoundsTriangles(Surface surface) => AddRectangle(surface, surface.Bounds);

    private static void AddRectangle(Surface surface, RoadGeometry.Rect r)
    {
        var a = new RoadGeometry.Point(r.MinX, r.MinZ);
        var b = new RoadGeometry.Point(r.MaxX, r.MinZ);
        var c = new RoadGeometry.Point(r.MaxX, r.MaxZ);
        var d = new RoadGeometry.Point(r.MinX, r.MaxZ);
        surface.Triangles.Add((a, b, c));
        // The two triangles share the diagonal a to c and together cover the rectangle.
        surface.Triangles.Add((a, c, d));
    }

    private bool FilledBounds(Surface surface)
    {
        var r = surface.Bounds;
        // Each corner is inset by 3 mm so that the ray does not graze the collider's edge.
        return Hit(surface, r.MinX + 0.003f, r.MinZ + 0.003f) && Hit(surface, r.MaxX - 0.003f, r.MinZ + 0.003f)
            && Hit(surface, r.MinX + 0.003f, r.MaxZ - 0.003f) && Hit(surface, r.MaxX - 0.003f, r.MaxZ - 0.003f);
    }

    private bool Hit(Surface surface, float x, float z)
    {
        NativeProbeCount++;
        // Only hits whose surface normal has an upward Y above 0.2 count.
        return surface.Collider.Raycast(new Ray(new Vector3(x, surface._rayY, z), Vector3.down), out RaycastHit hit, surface._rayDistance)
            && hit.normal.y > 0.2f;
    }

    /// <summary>
    /// Sets up a lazily probed cell grid over the collider bounds; cells are only probed when a footprint reaches them.
    /// </summary>
    private void PrepareCells(Surface surface)
    {
        float width = surface._extents.x * 2f, depth = surface._extents.z * 2f;
        int nx = (int)Math.Ceiling(width / CollisionStep), nz = (int)Math.Ceiling(depth / CollisionStep);
        // The product is widened to long before the one-million cap, so large bounds throw instead
        // of overflowing.
        if (nx < 1 || nz < 1 || (long)nx * nz > 1_000_000)
            throw new InvalidOperationException("Unexpected road collision bounds.");
        surface._nx = nx;
        surface._nz = nz;
        surface._dx = width / nx;
        surface._dz = depth / nz;
        surface._cells = new byte[nx * nz];
        surface._geometry = Geometry.Sampled;
        SampledCount++;
    }

    private RoadGeometry.Rect CellBounds(Surface surface, int x, int z)
    {
        float minX = surface.Bounds.MinX + x * surface._dx;
        float minZ = surface.Bounds.MinZ + z * surface._dz;
        return new RoadGeometry.Rect(minX, minZ, minX + surface._dx, minZ + surface._dz);
    }

    private bool CellOccupied(Surface surface, int x, int z)
    {
        // Cells are stored row-major, with z as the row.
        int index = z * surface._nx + x;
        byte flag = surface._cells[index];
        if (flag == 0)
        {
            var bounds = surface.Bounds;
            // Probe once without expanding the cell. Later expansions reuse the occupied-bit, so speculative build
            // candidates and hover rotations cost classification math rather than Physics.Raycast calls.
            CellProbeCount++;
            // Probes the cell centre and stores 2 for a hit or 1 for a miss, so every later query
            // reuses the result.
            flag = (byte)(Hit(surface, bounds.MinX + (x + 0.5f) * surface._dx, bounds.MinZ + (z + 0.5f) * surface._dz) ? 2 : 1);
            surface._cells[index] = flag;
            CachedCellCount++;
        }
        return flag == 2;
    }

    /// <summary>
    /// The inequalities are strict, so rectangles that only share an edge do not overlap.
    /// </summary>
    private static bool Overlaps(RoadGeometry.Rect a, RoadGeometry.Rect b)
        => a.MaxX > b.MinX && a.MinX < b.MaxX && a.MaxZ > b.MinZ && a.MinZ < b.MaxZ;

    private bool SampleRegion(Surface surface, RoadGeometry.Rect footprint, bool warm)
    {
        var b = surface.Bounds;
        // Clamps the footprint to a cell range. A footprint MinX of 1.0, with bounds MinX 0 and dx
        // 0.16, gives floor(6.25) = 6.
        int minCellX = Math.Max(0, (int)Math.Floor((footprint.MinX - b.MinX) / surface._dx));
        int maxCellX = Math.Min(surface._nx - 1, (int)Math.Floor((footprint.MaxX - b.MinX) / surface._dx));
        int minCellZ = Math.Max(0, (int)Math.Floor((footprint.MinZ - b.MinZ) / surface._dz));
        int maxCellZ = Math.Min(surface._nz - 1, (int)Math.Floor((footprint.MaxZ - b.MinZ) / surface._dz));
        bool occupied = false;
        for (int z = minCellZ; z <= maxCellZ; z++)
        {
            for (int x = minCellX; x <= maxCellX; x++)
            {
                var cellBounds = CellBounds(surface, x, z);
                // Strictly tangential edge contact is legal.
                if (!Overlaps(cellBounds, footprint) || !CellOccupied(surface, x, z)) continue;
                // Without warm, the first occupied cell answers. With warm, every occupied cell is
                // added once as a rectangle in Triangles.
                if (!warm) return true;
                occupied = true;
                if (surface._warmedCells.Add(z * surface._nx + x)) AddRectangle(surface, cellBounds);
            }
        }
        return occupied;
    }

    /// <summary>Fail closed when an individual surface geometry cannot be indexed cheaply or safely.</summary>
    private bool SurfaceBlocks(Surface surface, RoadGeometry.Rect footprint)
    {
        try
        {
            // Refresh runs before the bounds test because Bounds may be stale. Prepare runs only
            // for overlapping surfaces, which keeps indexing lazy.
            if (!Refresh(surface) || !Overlaps(surface.Bounds, footprint)) return false;
            Prepare(surface);
            if (surface._geometry == Geometry.Sampled) return SampleRegion(surface, footprint, false);
            // This loop covers both Exact and Fallback surfaces.
            foreach (var (a, b, c) in surface.Triangles) if (RoadGeometry.Intersects(footprint, a, b, c)) return true;
            return false;
        }
        catch (Exception)
        {
            // A surface that cannot be checked still blocks the proposed footprint instead of later producing an
            // unchecked placement.
            if (!surface._hasBounds) return true;
            Fallback(surface);
            return true;
        }
    }

    private static RoadGeometry.Point Project(Vector3 p) => new(p.x, p.z);
    private static double Elapsed(long started) => (System.Diagnostics.Stopwatch.GetTimestamp() - started) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;

    internal bool BlocksArea(RoadGeometry.Rect area)
    {
        // This check runs before Ensure, so a hit here skips the first-time index.
        if (HillRoad.Blocks(area)) return true;
        Ensure();
        foreach (Surface surface in _surfaces) if (SurfaceBlocks(surface, area)) return true;
        return false;
    }

    /// <summary>Reject a piece whose footprint overlaps a native traffic-road surface.</summary>
    internal bool Blocks(Anchor anchor, Piece piece)
    {
        // Exceptions from Footprint or HillRoad reach the caller. Failures on a single surface are
        // absorbed by SurfaceBlocks as blocking.
        Ensure();
        try
        {
            var footprint = RoadGeometry.Footprint(anchor, piece);
            if (HillRoad.Blocks(footprint)) return true;
            foreach (Surface surface in _surfaces) if (SurfaceBlocks(surface, footprint)) return true;
            return false;
        }
        finally { }
    }
}
