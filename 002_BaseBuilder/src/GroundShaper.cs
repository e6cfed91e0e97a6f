/*
 * Sculpts the base-game terrain heightmaps to match the world's groundwork patches, cuts and hill
 * road, and builds mesh aprons along basement edges. Apply is the entry point. It returns early
 * when nothing relevant has changed. Otherwise it diffs the wanted patches and cuts against the
 * last applied set and turns every added or removed item into a bounding box. It then rewrites
 * only the heightmap windows those boxes cover on each overlapping tile, always starting from the
 * pristine source heights. Each written window is recorded per tile so Reset can restore it, and
 * Forget drops all cached state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;

namespace BaseBuilder;

// Turns outside work into a level terrace.
internal static partial class GroundShaper
{
    /// <summary>
    /// Per-terrain cache filled by Scan. Touched holds every heightmap window written, as (x0, z0,
    /// width, height) in samples, so Reset can restore exactly those; a repeated window is stored
    /// once.
    /// </summary>
    private sealed class Tile
    {
        internal Terrain Terrain;
        internal TerrainData Source;
        internal Vector3 Position;
        internal Vector3 Size;
        internal int Resolution;
        internal readonly HashSet<(int, int, int, int)> Touched = [];
    }

    private static readonly List<Tile> Tiles = new();
    private static List<GroundPatch> _patches = [];
    private static List<GroundCut> _cuts = [];
    /// <summary>
    /// Hash of the patches, cuts and road key last applied successfully; a matching key means the
    /// terrain is already current.
    /// </summary>
    private static string _key = "";
    /// <summary>
    /// Key of the last failed attempt, and the realtime after which that same key may be tried
    /// again.
    /// </summary>
    private static string _failedKey = "";
    private static float _retryAt;
    /// <summary>
    /// Road key last applied and its bounds, so a changed road also clears the area the old one
    /// covered.
    /// </summary>
    private static string _road = "";
    private static (float, float, float, float) _roadArea;

    /// <summary>
    /// Snapshot of Apply's inputs at its last full pass; while all of these match and no retry is
    /// pending, Apply returns before any encoding or hashing.
    /// </summary>
    private static World _seenWorld;
    private static int _seenRevision;
    private static bool _seenEnabled;
    private static string _seenRoad = "";
    private static int _seenViews;

    /// <summary>
    /// Root object parenting every apron, a material built once and reused, the meshes kept so they
    /// can be destroyed, and the key of the apron inputs last built.
    /// </summary>
    private static GameObject _aprons;
    private static Material _apronMaterial;
    private static readonly List<Mesh> ApronMeshes = [];
    private static string _apronKey = "";

    /// <summary>
    /// Each written pixel is the height as a fraction of the tile height, clamped to 0..1, times
    /// this value; Reset uses the same scaling.
    /// </summary>
    private const float MaxHeightValue = 0.4999771f;

    internal static bool Enabled => BuilderBalance.GroundShaping;
    /// <summary>
    /// Message of the last failed Apply, cleared on success, Reset and Forget.
    /// </summary>
    internal static string Problem { get; private set; } = "";
    internal static int Writes { get; private set; }
    internal static string Summary => $"enabled={Enabled}, tiles={Tiles.Count}, patches={_patches.Count}, cuts={_cuts.Count}, writes={Writes}" + (Problem.Length > 0 ? ", problem=" + Problem : "");

    private static void Scan()
    {
        // Cached tiles are reused while every terrain is still alive; one destroyed terrain forces
        // a full rescan.
        if (Tiles.Count > 0 && Tiles.All(t => t.Terrain != null))
        {
            return;
        }
        Tiles.Clear();
        foreach (var terrain in Terrain.activeTerrains)
        {
            if (terrain == null || terrain.gameObject.scene.name != "Main")
            {
                continue;
            }
            // Vegetation clearance may swap in a copy of the terrain data; read
            // the original source rather than the copy.
            var data = VegetationClearance.SourceData(terrain) ?? terrain.terrainData;
            // Write divides by Resolution - 1, so a heightmap with fewer than two samples cannot
            // be used.
            if (data == null || data.heightmapResolution < 2)
            {
                continue;
            }
            Tiles.Add(new Tile
            {
                Terrain = terrain,
                Source = data,
                Position = terrain.transform.position,
                Size = data.size,
                Resolution = data.heightmapResolution
            });
        }
    }

    /// <summary>
    /// Edges are inclusive, so a point on a shared border belongs to whichever tile was added
    /// first; null when no tile contains it.
    /// </summary>
    private static Tile TileAt(float x, float z) => Tiles.FirstOrDefault(t =>
        x >= t.Position.x && z >= t.Position.z && x <= t.Position.x + t.Size.x && z <= t.Position.z + t.Size.z);

    // The natural height underneath a point, reading the pristine source
    // heightmap so our writes do not feed back into their own input.
    internal static float? Natural(float x, float z)
    {
        Scan();
        var tile = TileAt(x, z);
        if (tile == null)
        {
            return null;
        }
        // The point becomes 0..1 across the tile, e.g. x = 150 on a tile at x = 100 of width 200
        // gives 0.25; the interpolated height is relative to the terrain, so Position.y is added.
        return tile.Position.y + tile.Source.GetInterpolatedHeight((x - tile.Position.x) / tile.Size.x, (z - tile.Position.z) / tile.Size.z);
    }

    // The height BEFORE this mod's terrain work — the natural terrain with any
    // marker hill re-added. Both writers flatten from this, never from the
    // already-cut terrain.
    internal static float? Original(float x, float z)
    {
        var natural = Natural(x, z);
        return natural.HasValue ? HillRoad.Shape(x, z, natural.Value) : null;
    }

    /// <summary>
    /// The fallback covers points that lie on no tile.
    /// </summary>
    internal static float OriginalOr(float x, float z, float fallback) => Original(x, z) ?? fallback;

    // Only base-game terrain is ours to sculpt.
    internal static bool Shapeable(Collider collider) =>
        collider != null && collider.TryCast<TerrainCollider>() != null;

    /// <summary>
    /// True only for colliders parented under the current apron root.
    /// </summary>
    internal static bool IsApron(Collider collider) =>
        collider != null && _aprons != null && collider.transform.IsChildOf(_aprons.transform);

    /// <summary>
    /// Builds one mesh per apron part from GroundworkRules.Aprons, leaving open the cells under
    /// level-0 pieces that run past the room. It rebuilds only when its input key changes.
    /// </summary>
    private static void BuildAprons(World world, List<GroundPatch> patches, List<GroundCut> cuts)
    {
        var covered = new List<RoadGeometry.Rect>();
        var need = GroundworkRules.Aprons(world);
        var anchors = new Dictionary<string, Anchor>(StringComparer.Ordinal);
        foreach (var a in world.Anchors)
        {
            anchors.TryAdd(a.Id, a);
        }
        if (need.Count > 0)
        {
            // Stairs, a connector, or a deck on top continues past the front of
            // the room, and the retaining wall has to stop there.
            foreach (var p in world.Pieces)
            {
                // Only ground-level decks, ramps, entrance steps and driveways can cover an apron.
                if (p.Level != 0 || !Rules.IsDeck(p) && p.Kind is not (PieceKind.Ramp or PieceKind.EntranceSteps or PieceKind.Driveway))
                {
                    continue;
                }
                if (!anchors.TryGetValue(p.AnchorId, out var anchor))
                {
                    continue;
                }
                var cover = RoadGeometry.Footprint(anchor, p);
                // Strict inequalities, so a piece that only touches a part's edge does not cover
                // it.
                if (need.Any(part => cover.MinX < part.MaxX && cover.MaxX > part.MinX && cover.MinZ < part.MaxZ && cover.MaxZ > part.MinZ))
                {
                    covered.Add(cover);
                }
            }
        }
        var renderer = BuilderMod.Instance?.Renderer;
        // Any change in needed parts, covering pieces, view count, patches or cuts yields a new
        // key and a rebuild.
        var key = string.Join(";", need) + "|" + string.Join(";", covered) + "|" + (renderer?.Views.Count ?? 0) + "|" + Codec.Hash(Codec.Encode(patches) + "|" + string.Join(";", cuts));
        // A matching key still rebuilds if the apron root is gone while parts are needed.
        if (key == _apronKey && (_aprons != null || need.Count == 0))
        {
            return;
        }
        ClearAprons();
        _apronKey = key;
        if (need.Count == 0)
        {
            return;
        }
        // The sculpted ground, for the inner side of each shaft.
        var ground = cuts.Where(c => !c.Sharp).ToList();
        _apronMaterial ??= ApronMaterial();
        _aprons = new GameObject("BaseBuilder basement aprons");

        // Ground height as the terrain writer computes it, with points off every tile treated as
        // height 0 and only the non-sharp cuts applied.
        float Ground(float x, float z) => GroundworkRules.Height(x, z, (px, pz) => OriginalOr(px, pz, 0f), patches, ground);

        foreach (var part in need)
        {
            // The covered test is strict, so points on a covering piece's border count as
            // uncovered.
            var mesh = ApronMesh(part, Ground, (x, z) => covered.Any(r => x > r.MinX && x < r.MaxX && z > r.MinZ && z < r.MaxZ));
            if (mesh == null)
            {
                continue;
            }
            ApronMeshes.Add(mesh);
            if (renderer != null)
            {
                // Resolve coplanar faces against the nearby sources together.
                var bounds = mesh.bounds;
                var sources = renderer.NearbySources(bounds.min - Vector3.one * .1f, bounds.max + Vector3.one * .1f);
                if (sources.Count > 0)
                {
                    // The apron goes first among the sources, and Combine's first result is
                    // written back into the apron mesh.
                    sources.Insert(0, new CoplanarFaces.Source
                    {
                        Piece = -100, Output = 0, Rank = -1,
                        Vertices = CoplanarFaces.Read(mesh.vertices.ToArray()),
                        Normals = CoplanarFaces.Read(mesh.normals.ToArray()),
                        Uvs = CoplanarFaces.Read(mesh.uv.ToArray()),
                        Triangles = mesh.triangles.ToArray()
                    });
                    CoplanarFaces.Apply(mesh, CoplanarFaces.Combine(sources, 1)[0], true);
                }
            }
            var gameObject = new GameObject("Basement apron");
            gameObject.transform.SetParent(_aprons.transform, false);
            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            gameObject.AddComponent<MeshRenderer>().sharedMaterial = _apronMaterial;
            // A MeshCollider, not a TerrainCollider, so the apron is never
            // treated as shapeable terrain.
            gameObject.AddComponent<MeshCollider>().sharedMesh = mesh;
        }
    }

    // The apron in the terrain's own grass layer; a map without it falls back
    // to plain earth.
    private static Material ApronMaterial()
    {
        // Starts as plain grey-brown earth; if a suitable terrain layer is found, it takes that
        // layer's texture and tint instead.
        var material = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "BaseBuilder basement apron", color = new Color(.64f, .62f, .58f), hideFlags = HideFlags.DontUnloadUnusedAsset };
        foreach (var terrain in Terrain.activeTerrains)
        {
            var layers = terrain != null && terrain.terrainData != null ? terrain.terrainData.terrainLayers : null;
            if (layers == null)
            {
                continue;
            }
            foreach (var layer in layers)
            {
                // The first active terrain layer that has a diffuse texture and a name containing
                // "rass" (case-insensitive) is used.
                if (layer == null || layer.diffuseTexture == null || !layer.name.Contains("rass", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                var boost = layer.diffuseRemapMax;
                // The layer's remap maximum is the tint unless its channels sum to 0.3 or less, in
                // which case white is used.
                material.color = boost.x + boost.y + boost.z > .3f ? new Color(boost.x, boost.y, boost.z, 1) : Color.white;
                material.mainTexture = layer.diffuseTexture;
                // Apron UVs are half the world coordinates, so a scale of 2 / tileSize repeats the
                // texture once per tile size. For example, tileSize 4 gives a scale of 0.5 and one
                // repeat every 4 m. Tile sizes below 0.5 are treated as 0.5.
                material.mainTextureScale = Vector2.one * (2 / Math.Max(.5f, layer.tileSize.x));
                if (material.HasProperty("_Smoothness"))
                {
                    material.SetFloat("_Smoothness", .1f);
                }
                return material;
            }
        }
        return material;
    }

    // A top grid following the ground, then one panel per perimeter edge
    // hanging below it.
    private static Mesh ApronMesh(ApronPart part, Func<float, float, float> height, Func<float, float, bool> covered)
    {
        // Cells are about 0.25 m and there is at least one per axis, e.g. a 1.1 m span gives
        // ceil(4.4) = 5 cells of 0.22 m.
        int nx = Math.Max(1, (int)MathF.Ceiling((part.MaxX - part.MinX) / .25f));
        int nz = Math.Max(1, (int)MathF.Ceiling((part.MaxZ - part.MinZ) / .25f));
        float X(int i) => part.MinX + (part.MaxX - part.MinX) * i / nx;
        float Z(int k) => part.MinZ + (part.MaxZ - part.MinZ) * k / nz;

        var vertices = new List<Vector3>();
        var tris = new List<int>();
        var uvs = new List<Vector2>();

        // Edges sit just below the ground, the inside just above it.
        for (int k = 0; k <= nz; k++)
        {
            for (int i = 0; i <= nx; i++)
            {
                bool edge = i == 0 || k == 0 || i == nx || k == nz;
                // Vertices are stored row-major, with index k * (nx + 1) + i.
                vertices.Add(new Vector3(X(i), height(X(i), Z(k)) + (edge ? -.05f : .03f), Z(k)));
                uvs.Add(new Vector2(X(i) * .5f, Z(k) * .5f));
            }
        }

        // Cells under a covering piece stay open.
        for (int k = 0; k < nz; k++)
        {
            for (int i = 0; i < nx; i++)
            {
                if (covered((X(i) + X(i + 1)) * .5f, (Z(k) + Z(k + 1)) * .5f))
                {
                    continue;
                }
                // a and b lie on row k, c and d directly above them on row k + 1; two triangles
                // fill the cell.
                int a = k * (nx + 1) + i, b = a + 1, c = a + nx + 1, d = c + 1;
                tris.AddRange([a, c, b, b, c, d]);
            }
        }
        // With every cell covered there is nothing to draw, and the caller skips a null mesh.
        if (tris.Count == 0)
        {
            return null;
        }

        // Perimeter of the top grid.
        var perimeter = new List<int>();
        // Walks the border as one closed loop: bottom row, right column, top row backwards, left
        // column downwards. That is 2 * nx + 2 * nz entries, each border vertex once.
        for (int i = 0; i < nx; i++) perimeter.Add(i);
        for (int k = 0; k < nz; k++) perimeter.Add(k * (nx + 1) + nx);
        for (int i = nx; i > 0; i--) perimeter.Add(nz * (nx + 1) + i);
        for (int k = nz; k > 0; k--) perimeter.Add(k * (nx + 1));

        for (int s = 0; s < perimeter.Count; s++)
        {
            var p = vertices[perimeter[s]];
            var q = vertices[perimeter[(s + 1) % perimeter.Count]];
            if (covered((p.x + q.x) * .5f, (p.z + q.z) * .5f))
            {
                continue;
            }
            int b = vertices.Count;
            // Each uncovered border segment gets a quad dropping 0.6 m below its two top vertices;
            // its texture runs along x + z and down with height.
            vertices.AddRange([p, q, q - Vector3.up * .6f, p - Vector3.up * .6f]);
            tris.AddRange([b, b + 1, b + 2, b, b + 2, b + 3]);
            float u0 = (p.x + p.z) * .5f, u1 = (q.x + q.z) * .5f;
            uvs.AddRange([new Vector2(u0, p.y * .5f), new Vector2(u1, q.y * .5f), new Vector2(u1, (q.y - .6f) * .5f), new Vector2(u0, (p.y - .6f) * .5f)]);
        }

        var mesh = new Mesh { name = "BaseBuilder basement apron", hideFlags = HideFlags.DontUnloadUnusedAsset, vertices = vertices.ToArray(), uv = uvs.ToArray(), triangles = tris.ToArray() };
        // Normals are computed from the final triangles, and the bounds are what BuildAprons uses
        // to find nearby sources.
        mesh.RecalculateNormals();
        mesh.RecalculateTangents();
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// Clearing the key as well ensures the next BuildAprons rebuilds instead of returning early.
    /// </summary>
    private static void ClearAprons()
    {
        if (_aprons != null)
        {
            UnityEngine.Object.Destroy(_aprons);
        }
        _aprons = null;
        foreach (var held in ApronMeshes)
        {
            if (held != null)
            {
                UnityEngine.Object.Destroy(held);
            }
        }
        ApronMeshes.Clear();
        _apronKey = "";
    }

    private static (float, float, float, float) Box(GroundPatch p)
    {
        // A square of the patch's influence radius around its centre.
        float r = GroundworkRules.Influence(p);
        return (p.X - r, p.Z - r, p.X + r, p.Z + r);
    }

    private static (float, float, float, float) Box(GroundCut c)
    {
        // Half the cut's diagonal plus a fixed 9 m margin, e.g. HalfX 3 and HalfZ 4 give 5 + 9 =
        // 14.
        float r = MathF.Sqrt(c.HalfX * c.HalfX + c.HalfZ * c.HalfZ) + 9f;
        return (c.X - r, c.Z - r, c.X + r, c.Z + r);
    }

    /// <summary>
    /// Boxes are (minX, minZ, maxX, maxZ), and touching edges count as overlapping.
    /// </summary>
    private static bool Overlaps((float, float, float, float) a, (float, float, float, float) b) =>
        a.Item1 <= b.Item3 && a.Item3 >= b.Item1 && a.Item2 <= b.Item4 && a.Item4 >= b.Item2;

    internal static void Apply(World world)
    {
        // The road is prepared first and retaining walls next; a wall failure is reported once and
        // does not stop ground shaping.
        HillRoad.Ensure(world);
        try
        {
            BasementWalls.Apply(world);
        }
        catch (Exception exception)
        {
            QuietFailure.Once("Lining basements with retaining walls", exception);
        }
        var roadKey = HillRoad.Key;
        var viewCount = BuilderMod.Instance?.Renderer?.Views.Count ?? 0;
        // A pending failed key bypasses this exit, so retries keep running.
        if (_seenWorld == world && _seenRevision == world.Revision && _seenEnabled == Enabled && _seenRoad == roadKey && _seenViews == viewCount && _failedKey.Length == 0)
        {
            return;
        }
        _seenWorld = world;
        _seenRevision = world.Revision;
        _seenEnabled = Enabled;
        _seenRoad = roadKey;
        _seenViews = viewCount;
        // With shaping disabled, patches are dropped but basement cuts are still applied.
        var desiredPatches = Enabled ? world.Groundwork.Select(g => g.Copy()).ToList() : [];
        var desiredCuts = Enabled ? GroundworkRules.Cuts(world) : GroundworkRules.BasementCuts(world);
        // With nothing wanted, touched terrain is restored once; later calls find no touched tiles
        // and just return.
        if (desiredPatches.Count == 0 && desiredCuts.Count == 0 && !HillRoad.Active)
        {
            if (Tiles.Any(t => t.Touched.Count > 0))
            {
                Reset();
            }
            return;
        }
        var key = Codec.Hash(Codec.Encode(desiredPatches) + "|" + string.Join(";", desiredCuts) + "|" + roadKey);
        // The terrain is current, but aprons may still need a rebuild, e.g. after the view count
        // changes.
        if (key == _key)
        {
            BuildAprons(world, _patches, _cuts);
            return;
        }
        if (key == _failedKey && Time.realtimeSinceStartup < _retryAt)
        {
            return;
        }
        try
        {
            Scan();
            if (Tiles.Count == 0)
            {
                throw new InvalidOperationException("no terrain tiles found");
            }
            // Patches are compared by their encoded form and cuts by equality. Only added or
            // removed items mark areas dirty. Write still recomputes each dirty window from every
            // wanted item overlapping it, so unchanged neighbours remain correct.
            var oldPatches = _patches.Select(Codec.Encode).ToHashSet();
            var kept = desiredPatches.Select(Codec.Encode).ToHashSet();
            var oldCuts = _cuts.ToHashSet();
            var keptCuts = desiredCuts.ToHashSet();
            var dirty = new List<(float, float, float, float)>();
            foreach (var patch in _patches)
            {
                if (!kept.Contains(Codec.Encode(patch)))
                {
                    dirty.Add(Box(patch));
                }
            }
            foreach (var patch in desiredPatches)
            {
                if (!oldPatches.Contains(Codec.Encode(patch)))
                {
                    dirty.Add(Box(patch));
                }
            }
            foreach (var cut in _cuts)
            {
                if (!keptCuts.Contains(cut))
                {
                    dirty.Add(Box(cut));
                }
            }
            foreach (var cut in desiredCuts)
            {
                if (!oldCuts.Contains(cut))
                {
                    dirty.Add(Box(cut));
                }
            }
            if (_road != roadKey)
            {
                // The old road may sit on a different tile. Clear the union of
                // its former area and any new one.
                if (_road.Length > 0)
                {
                    dirty.Add(_roadArea);
                }
                if (HillRoad.Active)
                {
                    dirty.Add(HillRoad.Bounds);
                }
            }
            foreach (var tile in Tiles)
            {
                // Each tile rewrites only the dirty boxes that overlap its own rectangle.
                var hits = dirty.Where(r => Overlaps(r, (tile.Position.x, tile.Position.z, tile.Position.x + tile.Size.x, tile.Position.z + tile.Size.z))).ToList();
                if (hits.Count == 0)
                {
                    continue;
                }
                // With no editable copy the whole pass fails and falls into the retry path below.
                var data = VegetationClearance.Editable(tile.Terrain) ?? throw new InvalidOperationException("terrain copy unavailable");
                foreach (var area in hits)
                {
                    Write(tile, data, area, desiredPatches, desiredCuts);
                }
                Finish(tile, data);
            }
            // Applied state is committed only after every tile has been written.
            _patches = desiredPatches;
            _cuts = desiredCuts;
            _key = key;
            _failedKey = "";
            Problem = "";
            _road = roadKey;
            if (HillRoad.Active)
            {
                _roadArea = HillRoad.Bounds;
            }
            BuildAprons(world, desiredPatches, desiredCuts);
        }
        catch (Exception e)
        {
            // The first failure and then quiet retries every ten seconds: a tile
            // can arrive late, and giving up for the session would strand
            // everything outside.
            var first = key != _failedKey;
            _failedKey = key;
            _retryAt = Time.realtimeSinceStartup + 10f;
            Problem = e.Message;
            if (first)
            {
                BuilderMod.Instance?.LoggerInstance.Warning("Ground shaping could not be applied yet; trying again every 10 seconds: " + e);
            }
        }
    }

    // Rewrites one dirty window of a tile from the pristine source heights
    // plus the wanted ground work.
    private static void Write(Tile tile, TerrainData data, (float, float, float, float) area, List<GroundPatch> patches, List<GroundCut> cuts)
    {
        // Sample spacing, e.g. size 1000 with resolution 513 gives about 1.953 per sample. The
        // window is widened outward by floor and ceiling, then clamped to the tile.
        float dx = tile.Size.x / (tile.Resolution - 1);
        float dz = tile.Size.z / (tile.Resolution - 1);
        int x0 = Math.Clamp((int)MathF.Floor((area.Item1 - tile.Position.x) / dx), 0, tile.Resolution - 1);
        int x1 = Math.Clamp((int)MathF.Ceiling((area.Item3 - tile.Position.x) / dx), 0, tile.Resolution - 1);
        int z0 = Math.Clamp((int)MathF.Floor((area.Item2 - tile.Position.z) / dz), 0, tile.Resolution - 1);
        int z1 = Math.Clamp((int)MathF.Ceiling((area.Item4 - tile.Position.z) / dz), 0, tile.Resolution - 1);
        int w = x1 - x0 + 1, h = z1 - z0 + 1;
        // Returns when the area's minimum lies beyond its maximum.
        if (w <= 0 || h <= 0)
        {
            return;
        }

        // Only what can actually influence this window.
        var sampled = (tile.Position.x + x0 * dx, tile.Position.z + z0 * dz, tile.Position.x + x1 * dx, tile.Position.z + z1 * dz);
        var inner = patches.Where(p => Overlaps(Box(p), sampled)).ToList();
        var cutsHere = cuts.Where(c => Overlaps(Box(c), sampled)).ToList();

        var pixels = new Color[w * h];
        for (int jz = 0; jz < h; jz++)
        {
            for (int ix = 0; ix < w; ix++)
            {
                float x = tile.Position.x + (x0 + ix) * dx, z = tile.Position.z + (z0 + jz) * dz;
                // The pristine height here, read once and reused for this very
                // sample inside the height callback.
                var original = HillRoad.Shape(x, z, tile.Position.y + tile.Source.GetHeight(x0 + ix, z0 + jz));
                // Points on the road bed keep the road's height. Elsewhere the height callback
                // returns the cached value for this exact sample (within 1 mm) and looks up any
                // other point.
                float ground = HillRoad.OnBed(x, z)
                    ? original
                    : GroundworkRules.Height(x, z, (px, pz) => MathF.Abs(px - x) < .001f && MathF.Abs(pz - z) < .001f ? original : OriginalOr(px, pz, original), inner, cutsHere);
                // Converts back to a fraction of the tile height, e.g. Position.y 0, Size.y 600
                // and ground 150 give 0.25 before scaling.
                pixels[jz * w + ix] = new Color(Mathf.Clamp01((ground - tile.Position.y) / tile.Size.y) * MaxHeightValue, 0, 0, 0);
            }
        }
        Upload(data, pixels, w, h, x0, z0);
        // The window is recorded even when it repeats an earlier one, because the HashSet keeps it
        // only once.
        tile.Touched.Add((x0, z0, w, h));
        Writes++;
    }

    /// <summary>
    /// Pixel row jz becomes heightmap row y + jz; the texture is copied in at (x, y).
    /// </summary>
    private static void Upload(TerrainData data, Color[] pixels, int w, int h, int x, int y)
    {
        // An RFloat texture, blitted into the heightmap's own render texture
        // format and copied from there.
        var texture = new Texture2D(w, h, TextureFormat.RFloat, false, true);
        var temp = RenderTexture.GetTemporary(w, h, 0, Terrain.heightmapRenderTextureFormat, RenderTextureReadWrite.Linear);
        // The previous active render texture is restored, the temporary released and the texture
        // destroyed even when a step throws.
        var previous = RenderTexture.active;
        try
        {
            texture.SetPixels(new Il2CppStructArray<Color>(pixels));
            texture.Apply(false);
            Graphics.Blit(texture, temp);
            RenderTexture.active = temp;
            data.CopyActiveRenderTextureToHeightmap(new RectInt(0, 0, w, h), new Vector2Int(x, y), TerrainHeightmapSyncControl.HeightAndLod);
        }
        finally
        {
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(temp);
            UnityEngine.Object.Destroy(texture);
        }
    }

    /// <summary>
    /// Pushes the edited heights to the terrain, then re-assigns the collider's data through null
    /// and syncs physics transforms so collisions use the new ground.
    /// </summary>
    private static void Finish(Tile tile, TerrainData data)
    {
        data.SyncHeightmap();
        var collider = tile.Terrain.GetComponent<TerrainCollider>();
        if (collider != null)
        {
            collider.terrainData = null;
            collider.terrainData = data;
        }
        Physics.SyncTransforms();
    }

    // Writes the pristine source heights back into every window written so far, so the ground is
    // natural again, and forgets the work.
    internal static void Reset()
    {
        // Tiles whose editable copy is unavailable are skipped and keep their recorded windows.
        foreach (var tile in Tiles.Where(t => t.Terrain != null && t.Touched.Count > 0))
        {
            var data = VegetationClearance.Editable(tile.Terrain);
            if (data == null)
            {
                continue;
            }
            foreach (var (x0, z0, w, h) in tile.Touched)
            {
                var pixels = new Color[w * h];
                for (int jz = 0; jz < h; jz++)
                {
                    for (int ix = 0; ix < w; ix++)
                    {
                        // Source heights are already relative to the terrain, so they are scaled
                        // the same way Write scales ground - Position.y.
                        pixels[jz * w + ix] = new Color(Mathf.Clamp01(tile.Source.GetHeight(x0 + ix, z0 + jz) / tile.Size.y) * MaxHeightValue, 0, 0, 0);
                    }
                }
                Upload(data, pixels, w, h, x0, z0);
            }
            tile.Touched.Clear();
            Finish(tile, data);
        }
        // The seen snapshot is left as it was, so identical inputs on the next Apply still return
        // early.
        ClearAprons();
        _patches = [];
        _cuts = [];
        _key = "";
        _failedKey = "";
        _road = "";
        Problem = "";
    }

    // Drops every cached tile, apron and key.
    internal static void Forget()
    {
        // Unlike Reset, this writes nothing back to the terrain. It clears the tile cache and the
        // seen world so the next Apply starts over, and zeroes the write count.
        HillRoad.Forget();
        ClearAprons();
        Tiles.Clear();
        _patches = [];
        _cuts = [];
        _key = "";
        _failedKey = "";
        _road = "";
        _seenWorld = null;
        Writes = 0;
        Problem = "";
    }
}
