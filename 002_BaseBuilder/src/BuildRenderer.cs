/*
 * Merges the meshes of nearby building pieces into a few shared renderers per spatial patch, and
 * creates the materials and shared meshes that pieces are drawn with. When a piece changes,
 * MarkPatch tears down the merged objects of its patch and of any neighbouring patch it touches,
 * shows the originals again and schedules a rebuild. TickBatches runs that rebuild within a small
 * time budget: it groups submeshes by material and render settings, passes them through
 * CoplanarFaces and hides the original renderers. TickBatches also checks every half second that
 * batched pieces have not moved. An exception anywhere in batching tears down every patch and
 * turns batching off for good.
 */
using System.Diagnostics;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppFishNet.Object;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace BaseBuilder;

internal sealed partial class BuildRenderer : IDisposable
{
    private float _nextPoseCheck;
    private bool _batchingFailed;
    private bool _buildsDue;
    /// <summary>
    /// Holds the earliest pending rebuild time across all patches, and is only meaningful while
    /// _buildsDue is true.
    /// </summary>
    private float _nextBuildDue;

    private Material _trim;
    private Material _timberTrim;
    private Material _roof;
    private Material _glass;
    private Material _good;
    private Material _bad;
    private Mesh _rampMesh;
    private Mesh _gableMesh;
    private GameObject _container;
    private GameObject _ghost;
    private PieceKind _ghostKind;
    private BuildStyle _ghostStyle;
    private float _ghostDepth;
    private bool _initialized;
    private float _gridRetryAt;
    private float _gridBackoff;
    private bool _gridBuilding;
    private Vector3 _gridPlayer;
    private bool? _ghostValid;
    private bool? _ghostGuides;
    internal const string TownBlockName = "Town walking block";
    private GameObject _plan;
    private GameObject _guides;
    internal const string DesignLeafName = "Door design";
    private Texture2D _paintGrain;

    /// <summary>
    /// Each patch's Drawn list holds its part objects plus the one container added last, so the
    /// container is subtracted here and only real renderers are counted.
    /// </summary>
    internal int BatchRenderers => _patches.Values.Sum(p => Math.Max(0, p.Drawn.Count - 1));

    internal void RebatchAll()
    {
        foreach (var v in Views.Values) MarkPatch(v.Root);
    }

    internal int BatchedParts => _patches.Values.Sum(p => p.Hidden.Count);

    /// <summary>
    /// Creates the piece's home patch if it is missing and always dirties it. Neighbours up to two
    /// cells away in each axis are dirtied only if they already exist and the piece's rendered
    /// bounds reach into them.
    /// </summary>
    private void MarkPatch(GameObject root)
    {
        if (root == null) return;
        try
        {
            var position = root.transform.position;
            var home = BatchPatches.Of(position.x, position.y, position.z);
            if (!_patches.TryGetValue(home, out var patch)) _patches[home] = patch = new Patch();
            Unbatch(patch);
            // The half-second delay lets a burst of edits settle before one rebuild.
            Due(patch, Time.realtimeSinceStartup + 0.5f);
            var extent = Extent(root);
            for (int x = -2; x <= 2; x++)
                for (int y = -2; y <= 2; y++)
                    for (int z = -2; z <= 2; z++)
                    {
                        var cell = (home.Item1 + x, home.Item2 + y, home.Item3 + z);
                        if ((x != 0 || y != 0 || z != 0) && _patches.TryGetValue(cell, out var nearby) && Touches(cell, extent))
                        {
                            Unbatch(nearby);
                            Due(nearby, Time.realtimeSinceStartup + 0.5f);
                        }
                    }
        }
        catch (Exception e) { StopBatching(e); }
    }

    /// <summary>
    /// Returns the union of all child MeshRenderer bounds, including inactive ones. With no
    /// renderers it returns a zero-size box at the root position.
    /// </summary>
    private static Bounds Extent(GameObject root)
    {
        var bounds = new Bounds(root.transform.position, Vector3.zero);
        var found = false;
        foreach (var renderer in root.GetComponentsInChildren<MeshRenderer>(true))
        {
            if (renderer == null) continue;
            if (found) bounds.Encapsulate(renderer.bounds);
            else { bounds = renderer.bounds; found = true; }
        }
        return bounds;
    }

    /// <summary>
    /// Treats a cell as 8 units wide in x and z and 3 units tall, starting at y*3-0.5. For cell
    /// (1,0,2) the accepted box is x 7.9 to 16.1, z 15.9 to 24.1 and y -3.7 to 5.7, so pieces
    /// slightly below or above the cell's layer still count.
    /// </summary>
    private static bool Touches((int X, int Y, int Z) cell, Bounds extent)
    {
        float x = cell.X * 8f, z = cell.Z * 8f, y = cell.Y * 3f - 0.5f;
        var min = extent.min;
        var max = extent.max;
        // Patch edges overlap so a piece at a seam counts for both patches.
        return max.x >= x - 0.1f && min.x <= x + 8f + 0.1f
            && max.z >= z - 0.1f && min.z <= z + 8f + 0.1f
            && max.y >= y - 3.2f && min.y <= y + 3f + 3.2f;
    }

    /// <summary>
    /// The rank travels with each source into CoplanarFaces. "Protected surface" scores 2,
    /// "Structure trim" 1 and every other name 0.
    /// </summary>
    private static int Rank(string name) => name == "Protected surface" ? 2 : name == "Structure trim" ? 1 : 0;

    /// <summary>
    /// Overwrites the patch's own time but only ever pulls the global next time earlier, so a later
    /// schedule cannot delay a patch that is already due.
    /// </summary>
    private void Due(Patch patch, float at)
    {
        patch.BuildAt = at;
        if (!_buildsDue || at < _nextBuildDue) _nextBuildDue = at;
        _buildsDue = true;
    }

    /// <summary>
    /// Restores the originals first so the patch is never left invisible. Generated objects are
    /// deactivated before Destroy because Unity defers destruction to the end of the frame, and
    /// without this both the originals and the merged copy would draw for one frame.
    /// </summary>
    private static void Unbatch(Patch patch)
    {
        foreach (var original in patch.Hidden)
        {
            if (original != null) original.forceRenderingOff = false;
        }
        foreach (var drawn in patch.Drawn)
        {
            if (drawn == null) continue;
            drawn.SetActive(false);
            UnityEngine.Object.Destroy(drawn);
        }
        foreach (var mesh in patch.Meshes)
        {
            if (mesh != null) UnityEngine.Object.Destroy(mesh);
        }
        patch.Hidden.Clear();
        patch.Drawn.Clear();
        patch.Meshes.Clear();
        patch.Poses.Clear();
    }

    /// <summary>
    /// Setting _batchingFailed is permanent, so every later TickBatches only clears patches.
    /// Teardown errors are swallowed so that one broken patch cannot stop the others from being
    /// restored.
    /// </summary>
    private void StopBatching(Exception e)
    {
        _batchingFailed = true;
        foreach (var patch in _patches.Values)
        {
            try { Unbatch(patch); } catch { }
        }
        _patches.Clear();
        QuietFailure.Once("Drawing nearby building pieces together", e);
    }

    private void ClearBatches()
    {
        foreach (var patch in _patches.Values)
        {
            try { Unbatch(patch); } catch { }
        }
        _patches.Clear();
    }

    /// <summary>
    /// Call this repeatedly, since rebuild and pose checking both depend on polling against
    /// realtimeSinceStartup.
    /// </summary>
    internal void TickBatches()
    {
        if (_patches.Count == 0) return;
        if (!Batching || _batchingFailed) { ClearBatches(); return; }
        var now = Time.realtimeSinceStartup;
        try
        {
            if (_buildsDue && now >= _nextBuildDue)
            {
                Dictionary<(int X, int Y, int Z), List<PieceView>> byPatch = null;
                var timer = Stopwatch.StartNew();
                var due = false;
                var earliest = float.MaxValue;
                // Iterates over a copy because emptied patches are removed from the dictionary
                // inside the loop.
                foreach (var (key, patch) in _patches.ToArray())
                {
                    // A BuildAt below zero marks a patch that is already built or not scheduled.
                    if (patch.BuildAt < 0) continue;
                    // Once 3 ms have passed, the remaining due patches are deferred, and their
                    // times keep the global schedule alive.
                    if (now < patch.BuildAt || timer.Elapsed.TotalMilliseconds > 3)
                    {
                        due = true;
                        earliest = Math.Min(earliest, patch.BuildAt);
                        continue;
                    }
                    patch.BuildAt = -1;
                    // Views are bucketed by cell only once per tick, and only if at least one
                    // patch is actually rebuilt. The same map also serves neighbour lookups in
                    // Build.
                    if (byPatch == null)
                    {
                        byPatch = new Dictionary<(int X, int Y, int Z), List<PieceView>>();
                        foreach (var view in Views.Values)
                        {
                            if (view.Root == null) continue;
                            var position = view.Root.transform.position;
                            var cell = BatchPatches.Of(position.x, position.y, position.z);
                            if (!byPatch.TryGetValue(cell, out var list)) byPatch[cell] = list = new List<PieceView>();
                            list.Add(view);
                        }
                    }
                    Build(key, patch, byPatch.GetValueOrDefault(key), byPatch);
                    // A patch with nothing drawn has no merged objects to undo, so dropping it
                    // keeps the dictionary small.
                    if (patch.Drawn.Count == 0) _patches.Remove(key);
                }
                _buildsDue = due;
                // Deferred patches may already be overdue, so the next attempt is capped at 50 ms
                // from now instead of waiting for their stored time.
                _nextBuildDue = due ? Math.Min(earliest, now + 0.05f) : 0;
            }
            if (now < _nextPoseCheck) return;
            _nextPoseCheck = now + 0.5f;
            foreach (var patch in _patches.Values)
            {
                // Any destroyed, deactivated, moved or rotated owner since the build invalidates
                // the whole patch's merged mesh, which is then rebuilt half a second later.
                foreach ((var transform, var owner, var position, var rotation) in patch.Poses)
                {
                    if (transform == null || owner == null || !owner.activeInHierarchy
                        || transform.position != position || transform.rotation != rotation)
                    {
                        Unbatch(patch);
                        Due(patch, now + 0.5f);
                        break;
                    }
                }
            }
        }
        catch (Exception e) { StopBatching(e); }
    }

    /// <summary>
    /// Caches a mesh's arrays by its native pointer. A cached entry is reused only while the vertex
    /// count still matches, which guards against a pointer that now belongs to a different or
    /// edited mesh.
    /// </summary>
    private MeshData Data(Mesh mesh)
    {
        if (_meshData.TryGetValue(mesh.Pointer, out var cached) && cached.Vertices.Length == mesh.vertexCount)
            return cached;
        var data = new MeshData
        {
            Vertices = CoplanarFaces.Read(mesh.vertices.ToArray()),
            Normals = CoplanarFaces.Read(mesh.normals.ToArray()),
            Uvs = CoplanarFaces.Read(mesh.uv.ToArray()),
            Triangles = new int[mesh.subMeshCount][]
        };
        // One triangle index array is kept per submesh, so that each submesh can pair with its own
        // material.
        for (int i = 0; i < data.Triangles.Length; i++) data.Triangles[i] = mesh.GetTriangles(i).ToArray();
        return _meshData[mesh.Pointer] = data;
    }

    /// <summary>
    /// Passes each mergeable renderer to use, and returns whether any was found. A renderer is
    /// skipped if it is disabled, already hidden (unless hiddenToo), refused by
    /// BatchPatches.Batchable, or part of a door subtree. It is also skipped if its mesh is
    /// unreadable, its material count differs from the submesh count, or any material uses a render
    /// queue of 2500 or higher, which covers transparent materials.
    /// </summary>
    private bool Parts(PieceView view, bool hiddenToo,
        Action<MeshRenderer, Mesh, Material[]> use)
    {
        if (view.Root == null || !view.Root.activeInHierarchy) return false;
        var any = false;
        foreach (var renderer in view.Root.GetComponentsInChildren<MeshRenderer>())
        {
            if (renderer == null || !renderer.enabled || !hiddenToo && renderer.forceRenderingOff
                || !BatchPatches.Batchable(renderer.name) || view.Door != null && renderer.transform.IsChildOf(view.Door)
                || view.RightDoor != null && renderer.transform.IsChildOf(view.RightDoor)) continue;
            var mesh = renderer.GetComponent<MeshFilter>()?.sharedMesh;
            var materials = renderer.sharedMaterials?.ToArray();
            if (mesh == null || !mesh.isReadable || materials == null
                || materials.Length != mesh.subMeshCount) continue;
            if (materials.Any(m => m == null || m.renderQueue >= 2500)) continue;
            use(renderer, mesh, materials);
            any = true;
        }
        return any;
    }

    internal Material RoadWallMaterial => DesignMaterial(WallMat.Body, BuildStyle.Concrete);

    /// <summary>
    /// Collects world-space faces from every active piece whose bounds intersect the box from min
    /// to max. Each piece gets its own sequential id, and every source has output -1, so none of
    /// them is assigned to an output mesh.
    /// </summary>
    internal List<CoplanarFaces.Source> NearbySources(Vector3 min, Vector3 max)
    {
        var found = new List<CoplanarFaces.Source>();
        var world = new Bounds((min + max) * 0.5f, max - min);
        int id = 0;
        foreach (var view in Views.Values)
        {
            if (view.Root == null || !view.Root.activeInHierarchy || !Extent(view.Root).Intersects(world))
                continue;
            var current = id++;
            Parts(view, hiddenToo: true, (r, mesh, materials) =>
            {
                for (int s = 0; s < materials.Length; s++)
                    found.Add(Source(r, mesh, s, Matrix4x4.identity, current, -1, materials[s]));
            });
        }
        return found;
    }

    /// <summary>
    /// Puts one submesh into the target space. toLocal times the renderer's localToWorld gives
    /// container-local space in Build, or world space when toLocal is the identity.
    /// </summary>
    private CoplanarFaces.Source Source(MeshRenderer r, Mesh mesh, int sub,
        Matrix4x4 toLocal, int piece, int output, Material material)
    {
        var data = Data(mesh);
        var unity = toLocal * r.localToWorldMatrix;
        // Unity matrices are column-vector, while System.Numerics uses row vectors, so the matrix
        // is transposed and the translation lands in M41 to M43.
        var matrix = new System.Numerics.Matrix4x4(unity.m00, unity.m10, unity.m20, 0,
            unity.m01, unity.m11, unity.m21, 0, unity.m02, unity.m12, unity.m22, 0, unity.m03,
            unity.m13, unity.m23, 1);
        var vertices = new System.Numerics.Vector3[data.Vertices.Length];
        for (int i = 0; i < vertices.Length; i++)
            vertices[i] = System.Numerics.Vector3.Transform(data.Vertices[i], matrix);
        var normals = new System.Numerics.Vector3[data.Normals.Length];
        for (int i = 0; i < normals.Length; i++)
            normals[i] = System.Numerics.Vector3.Normalize(
                System.Numerics.Vector3.TransformNormal(data.Normals[i], matrix));
        // Material instance ids and ranks go along with the faces. UVs are shared with the cache
        // instead of being copied per source.
        return new CoplanarFaces.Source { Piece = piece, Output = output,
            Rank = Rank(r.name), Id = material.GetInstanceID(), Vertices = vertices,
            Normals = normals, Uvs = data.Uvs, Triangles = data.Triangles[sub] };
    }

    /// <summary>
    /// Rebuilds one patch. An exception undoes all partial work and is then rethrown, so that
    /// TickBatches can stop batching.
    /// </summary>
    private void Build((int X, int Y, int Z) key, Patch patch, List<PieceView> views,
        Dictionary<(int X, int Y, int Z), List<PieceView>> byPatch)
    {
        if (views == null || views.Count == 0 || _container == null) return;
        // The key is material pointer, shadow casting mode, receive-shadows flag and layer. Each
        // distinct key becomes one output mesh, whose index is its order of first appearance.
        var groups = new Dictionary<(nint, UnityEngine.Rendering.ShadowCastingMode, bool, int), (int Index, Material Material, MeshRenderer Source)>();
        var sources = new List<CoplanarFaces.Source>();
        var hidden = new List<MeshRenderer>();
        var container = new GameObject($"Building batch {key}");
        container.transform.SetParent(_container.transform, false);
        // Vertices are stored relative to the batch container, so the merged meshes line up under
        // it wherever _container sits.
        var toLocal = container.transform.worldToLocalMatrix;
        try
        {
            for (int i = 0; i < views.Count; i++)
            {
                Parts(views[i], hiddenToo: false, (r, mesh, materials) =>
                {
                    for (int sub = 0; sub < materials.Length; sub++)
                    {
                        var signature = (materials[sub].Pointer, r.shadowCastingMode, r.receiveShadows, r.gameObject.layer);
                        if (!groups.TryGetValue(signature, out var material))
                            groups[signature] = material = (groups.Count, materials[sub], r);
                        sources.Add(Source(r, mesh, sub, toLocal, i, material.Index, materials[sub]));
                    }
                    hidden.Add(r);
                });
            }
            // If nothing was mergeable, the container is dropped and Drawn stays empty, so
            // TickBatches removes the patch.
            if (hidden.Count == 0) { UnityEngine.Object.Destroy(container); return; }
            var (pX, pY, pZ) = key;
            // Neighbour pieces are numbered after the patch's own pieces so piece ids do not
            // collide.
            int piece = views.Count;
            for (int dx = -2; dx <= 2; dx++)
                for (int dy = -2; dy <= 2; dy++)
                    for (int dz = -2; dz <= 2; dz++)
                    {
                        if ((dx == 0) && (dy == 0) && (dz == 0)) continue;
                        if (!byPatch.TryGetValue((pX + dx, pY + dy, pZ + dz), out var others)) continue;
                        foreach (var view in others)
                        {
                            if (view.Root == null || !view.Root.activeInHierarchy
                                || !Touches((pX, pY, pZ), Extent(view.Root))) continue;
                            var current = piece++;
                            // Touching pieces from neighbouring cells are added with output -1,
                            // including already hidden renderers. Their faces are given to Combine
                            // alongside this patch's faces, but they are not assigned to any
                            // output mesh.
                            Parts(view, hiddenToo: true, (r, mesh, materials) =>
                            {
                                for (int sub = 0; sub < materials.Length; sub++)
                                    sources.Add(Source(r, mesh, sub, toLocal, current, -1,
                                        materials[sub]));
                            });
                        }
                    }
            var combined = CoplanarFaces.Combine(sources, groups.Count);
            foreach (var (signature, material) in groups)
            {
                // A 32-bit index format lets a merged patch exceed 65535 vertices.
                var merged = new Mesh { name = $"BaseBuilder batch {key}", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32, hideFlags = HideFlags.DontUnloadUnusedAsset };
                CoplanarFaces.Apply(merged, combined[material.Index], true);
                patch.Meshes.Add(merged);
                var part = new GameObject("Building batch part")
                {
                    layer = signature.Item4
                };
                part.transform.SetParent(container.transform, false);
                part.AddComponent<MeshFilter>().sharedMesh = merged;
                var renderer = part.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = material.Material;
                renderer.shadowCastingMode = signature.Item2;
                renderer.receiveShadows = signature.Item3;
                // Probe settings are copied from the first renderer seen with this key, so other
                // renderers in the group are assumed to share them.
                renderer.lightProbeUsage = material.Source.lightProbeUsage;
                renderer.reflectionProbeUsage = material.Source.reflectionProbeUsage;
                patch.Drawn.Add(part);
            }
            // The container is added last, which BatchRenderers relies on when it subtracts one
            // per patch.
            patch.Drawn.Add(container);
            // Originals are hidden only after every merged part exists, so a failure earlier
            // leaves them visible.
            foreach (var renderer in hidden)
            {
                renderer.forceRenderingOff = true;
                patch.Hidden.Add(renderer);
            }
            // Poses are recorded for every non-null root, even those that contributed no renderer.
            foreach (var view in views)
            {
                if (view.Root == null) continue;
                var owner = view.Root.transform;
                patch.Poses.Add((owner, view.Root, owner.position, owner.rotation));
            }
        }
        catch
        {
            // A partial rebuild must never leave a whole patch hidden.
            Unbatch(patch);
            if (container != null) UnityEngine.Object.Destroy(container);
            throw;
        }
    }

    public bool NativeGridFailed { get; private set; }

    /// <summary>
    /// Runs only once. It throws if neither the URP Lit shader nor the Standard shader exists, and
    /// until it succeeds there is no container, so Build does nothing.
    /// </summary>
    private void Initialize()
    {
        if (_initialized) return;
        var shader = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
        if (shader == null) throw new InvalidOperationException("A supported world shader was not found.");
        foreach (BuildStyle style in Enum.GetValues(typeof(BuildStyle)))
        {
            // Each style lists candidate world material names, and the colour passed alongside is
            // the fallback tint.
            var names = style switch
            {
                BuildStyle.Timber => new[] { "wood light brown", "wood brown", "cafe wood mat", "Planks_A" },
                BuildStyle.Brick => new[] { "brick brick colored", "brick warehouse", "cafe brick mat", "Brick_A1" },
                BuildStyle.Concrete => new[] { "concrete light beige", "concrete_browngrey light", "clothingstore_Concrete mat", "Concrete_A" },
                _ => new[] { "alum sheet grey", "alum sheet med grey", "alum sheet hardware store", "Metal_B" }
            };
            _styles[style] = WorldMaterial(shader, $"BaseBuilder {style}", names,
                style switch { BuildStyle.Timber => new Color(.52f, .41f, .29f), BuildStyle.Brick => new Color(.52f, .3f, .23f), BuildStyle.Metal => new Color(.48f, .54f, .56f), _ => new Color(.65f, .63f, .58f) });
        }
        _trim = MakeMaterial(shader, "BaseBuilder framing", new Color(.19f, .2f, .19f));
        _timberTrim = WorldMaterial(shader, "BaseBuilder timber joinery", new[] { "wood brown", "wood light brown" }, new Color(.32f, .25f, .18f));
        _roof = WorldMaterial(shader, "BaseBuilder roof covering", new[] { "alum sheet very dark grey", "alum sheet dark grey", "alum sheet warehouse roof", "bungalow roof mat" }, new Color(.23f, .26f, .27f));
        _glass = WorldMaterial(shader, "BaseBuilder glass", new[] { "Car_Glass", "window_glass_material" }, new Color(.65f, .84f, .88f, .2f));
        // The properties are set only if the shader has them, because the fallback Standard shader
        // may not.
        if (_glass.HasProperty("_Opacity")) _glass.SetFloat("_Opacity", .2f);
        if (_glass.HasProperty("_Smoothness")) _glass.SetFloat("_Smoothness", .92f);
        // Under URP Lit, clearing the base and normal maps leaves only the low-alpha tint, so
        // glass does not pick up a texture from the borrowed material.
        if (_glass.shader.name == "Universal Render Pipeline/Lit")
        {
            _glass.color = new Color(.65f, .8f, .86f, .23f);
            _glass.mainTexture = null;
            _glass.SetTexture("_BaseMap", null);
            _glass.SetTexture("_BumpMap", null);
        }
        _good = OutlineMaterial(shader, "BaseBuilder valid preview", new Color(.15f, .8f, .73f));
        _bad = OutlineMaterial(shader, "BaseBuilder invalid preview", new Color(.95f, .23f, .2f));
        _container = new GameObject("BaseBuilder Structures");
        _rampMesh = MakeRamp();
        // DontUnloadUnusedAsset keeps the shared mesh alive through Resources.UnloadUnusedAssets.
        _gableMesh = new Mesh { name = "BaseBuilder gable", hideFlags = HideFlags.DontUnloadUnusedAsset };
        // A triangle 4 units wide and 1.25 tall. Its three vertices are duplicated so that each
        // face gets its own normals.
        _gableMesh.vertices = new[] { new Vector3(-2, 0, 0), new Vector3(0, 1.25f, 0), new Vector3(2, 0, 0), new Vector3(-2, 0, 0), new Vector3(0, 1.25f, 0), new Vector3(2, 0, 0) };
        _gableMesh.uv = new[] { new Vector2(0, 0), new Vector2(.5f, 1), new Vector2(1, 0), new Vector2(0, 0), new Vector2(.5f, 1), new Vector2(1, 0) };
        // The second triangle reverses the winding (5,4,3), so the gable shows from both sides.
        // Without the separate vertices, RecalculateNormals would average the opposing normals to
        // zero.
        _gableMesh.triangles = new[] { 0, 1, 2, 5, 4, 3 };
        _gableMesh.RecalculateNormals();
        _gableMesh.RecalculateBounds();
        _initialized = true;
    }
}
