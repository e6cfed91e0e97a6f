/*
 * Builds and tears down the Unity objects for build aids and piece designs: wireframe guide boxes,
 * the blueprint object, the design meshes attached to piece roots, and the renderer's whole set of
 * cached resources. Guide and design work is cached by keys. ShowGuides rebuilds only when a text
 * key of its boxes changes, and DesignParts keeps one list of merged meshes per kind, style and
 * variant in _designs, plus depth for two kinds. AddDesign takes those cached meshes, pairs each
 * with a material and parents it under the piece root or a door pivot. ReplaceDesign swaps them in
 * on a live view and refreshes its material records, while DesignMesh turns part descriptions into
 * one flat-shaded mesh. Dispose destroys the meshes, materials and textures held in these caches
 * and clears _initialized.
 */
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace BaseBuilder;

internal sealed partial class BuildRenderer : IDisposable
{
    #region Lifecycle and design resources

    /// <summary>
    /// Draws each box as one LineRenderer tracing all twelve edges, rebuilding the whole set only
    /// when the boxes change.
    /// </summary>
    internal void ShowGuides(IReadOnlyList<GuideBox> boxes)
    {
        // The key rounds positions, sizes and colours to two decimals and yaw to whole degrees, so
        // changes smaller than that reuse the guides already drawn; an empty list gives an empty
        // key.
        var key = boxes.Count == 0 ? "" : string.Join(";", boxes.Select(b => $"{b.Centre.x:F2},{b.Centre.y:F2},{b.Centre.z:F2},{b.Half.x:F2},{b.Half.y:F2},{b.Half.z:F2},{b.Yaw:F0},{b.Colour.r:F2},{b.Colour.g:F2},{b.Colour.b:F2}"));
        // An unchanged key leaves the current guides alive, so calling this every frame with the
        // same boxes costs only the string build.
        if (key == _guideKey)
            return;
        _guideKey = key;

        // The old set is deactivated first because Destroy only takes effect at the end of the
        // frame; without that it would still show for the rest of this frame.
        if (_guides != null) { _guides.SetActive(false); Object.Destroy(_guides); _guides = null; }
        if (boxes.Count == 0)
            return;

        _guides = new GameObject("BaseBuilder guides");
        // Layer 2 is Unity's built-in Ignore Raycast layer, applied to the root and to each child.
        _guides.layer = 2;
        // Walks the bottom ring 0-1-2-3-0, then the top ring 4-5-6-7-4, then the verticals 5-1,
        // 2-6 and 7-3 (4-0 is already covered), so 16 points cover all 12 edges in one unbroken
        // line.
        int[] path = { 0, 1, 2, 3, 0, 4, 5, 6, 7, 4, 5, 1, 2, 6, 7, 3 };
        foreach (var b in boxes)
        {
            var g = new GameObject("Guide box") { layer = 2 };
            g.transform.SetParent(_guides.transform, false);
            g.transform.SetPositionAndRotation(b.Centre, Quaternion.Euler(0f, b.Yaw, 0f));
            var line = g.AddComponent<LineRenderer>();
            // Points are in the child's local space, so SetPositionAndRotation above carries the
            // box's centre and yaw, and only the half extents are needed here.
            line.useWorldSpace = false;
            line.positionCount = path.Length;
            var h = b.Half;
            for (int i = 0; i < path.Length; i++)
            {
                int c = path[i];
                // Corner c maps to x from bits 0 and 1 agreeing, z from bit 1 and y from c >= 4,
                // so 0..3 go round the bottom in order: c=0 is (-x,-y,-z), c=1 is (x,-y,-z), c=2
                // is (x,-y,z) and c=3 is (-x,-y,z), keeping the ring unbroken.
                line.SetPosition(i, new Vector3((c & 1) == ((c >> 1) & 1) ? -h.x : h.x,
                                               c >= 4 ? h.y : -h.y,
                                               (c & 2) == 0 ? -h.z : h.z));
            }
            line.startWidth = line.endWidth = 0.05f;
            // The colour comes from a per-colour cached material, so the vertex colours stay white
            // to leave it untinted.
            line.sharedMaterial = GuideMaterial(b.Colour);
            line.startColor = line.endColor = Color.white;
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;
        }
    }

    /// <summary>
    /// An empty list gives the empty key, so this only destroys the guides if some are showing.
    /// </summary>
    internal void HideGuides() => ShowGuides(Array.Empty<GuideBox>());

    /// <summary>
    /// Only deactivates the blueprint, keeping its object and caches for reuse, unlike
    /// HideBlueprint.
    /// </summary>
    internal void ParkBlueprint()
    {
        if (_plan != null)
            _plan.SetActive(false);
    }

    internal void HideBlueprint()
    {
        if (_plan != null)
            Object.Destroy(_plan);
        _plan = null;
        _planLines.Clear();
        _planBad.Clear();
        // Clearing the key makes the next blueprint rebuild, since any nonempty key differs from
        // it.
        _planKey = "";
    }

    public void Dispose()
    {
        ContinuousFloorGrid.Clear(this);
        // Loops over a copy of the keys so RemoveView can change Views during the loop.
        foreach (var id in Views.Keys.ToArray())
            RemoveView(id);
        ClearBatches();
        if (_container != null) Object.Destroy(_container);
        if (_ghost != null) Object.Destroy(_ghost);
        HideBlueprint();
        // Runs before the guide materials are destroyed, while the guides still use them.
        HideGuides();
        foreach (var mat in _guideMaterials.Values)
            if (mat != null) Object.Destroy(mat);
        _guideMaterials.Clear();
        if (_rampMesh != null) Object.Destroy(_rampMesh);
        if (_gableMesh != null) Object.Destroy(_gableMesh);
        foreach (var mesh in _boxMeshes.Values)
            Object.Destroy(mesh);
        _boxMeshes.Clear();
        foreach (var mesh in _drivewayMeshes.Values)
            Object.Destroy(mesh);
        _drivewayMeshes.Clear();
        foreach (var list in _staticBodies.Values)
            foreach (var (mesh, _) in list) Object.Destroy(mesh);
        _staticBodies.Clear();
        foreach (var list in _foundationBodies.Values)
            foreach (var (mesh, _, _) in list) Object.Destroy(mesh);
        _foundationBodies.Clear();
        _foundationRoots.Clear();
        foreach (var mesh in _paintMeshes.Values)
            Object.Destroy(mesh);
        _paintMeshes.Clear();
        _originalMeshes.Clear();
        foreach (var mesh in _faceMeshes.Values)
            Object.Destroy(mesh);
        _faceMeshes.Clear();
        foreach (var list in _designs.Values)
            foreach (var part in list) Object.Destroy(part.Mesh);
        _designs.Clear();
        _designMaterials.Clear();
        _paintGrain = null;
        foreach (var mat in _materials)
            Object.Destroy(mat);
        foreach (var tex in _textures)
            Object.Destroy(tex);
        _materials.Clear();
        _textures.Clear();
        _styles.Clear();
        _paintMaterials.Clear();
        _paintTextures.Clear();
        _paintGrains.Clear();
        _initialized = false;
    }

    /// <summary>
    /// A piece's proper parts loaded to its root — the same articulation a DOOR
    /// has: the frame and lintel the shell, each hinge the pivot its leaf swings on.
    /// </summary>
    private bool AddDesign(GameObject root, PieceKind kind, BuildStyle style, WallVariant variant, float depth = 1f)
    {
        // Everything that can throw runs here, before any object is created, so a failure leaves
        // the root untouched.
        List<(DesignPart Part, Material Mat)> parts;
        try
        {
            parts = DesignParts(kind, style, variant, depth)
                .Select(p => (p, DesignMaterial(p.Mat, style)))
                .ToList();
        }
        catch (Exception e)
        {
            // Reports under a wording chosen by structure versus wall and returns false so the
            // caller keeps the old look.
            QuietFailure.Once(StructureDesign.Designed(kind)
                ? "Drawing the new look of a structure piece"
                : "Drawing the new look of a wall", e);
            return false;
        }
        foreach (var (part, mat) in parts)
        {
            // Leaf 0 hangs on the root, leaf 3 on the right door pivot and every other leaf on the
            // door pivot; a name without slashes makes Transform.Find search only the root's
            // direct children.
            Transform parent = part.Leaf == 0 ? root.transform : root.transform.Find(part.Leaf == 3 ? "Right door pivot" : "Door pivot");
            // A piece without the needed pivot drops that leaf's part and draws the rest.
            if (parent == null)
                continue;
            GameObject go = new(part.Leaf != 0
                ? DesignLeafName
                : (part.Group == WallGroup.Surface
                    ? "Structure surface"
                    : part.Group == WallGroup.Trim ? "Structure trim" : "Protected surface"));
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = part.Mesh;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = mat;
            renderer.receiveShadows = true;
            // Glass casts no shadow so light still passes through the pane; every other material
            // casts one.
            renderer.shadowCastingMode = part.Mat == WallMat.Glass
                ? ShadowCastingMode.Off
                : ShadowCastingMode.On;
        }
        return true;
    }

    private void ReplaceDesign(PieceView view, WallVariant variant)
    {
        // Old parts are gathered before AddDesign because the new parts get the same names. Leaf
        // parts are matched at any depth, the three surface names only directly under the root.
        Transform[] old = view.Root.GetComponentsInChildren<Transform>(true)
            .Where(t => t.name == DesignLeafName ||
                   (t.parent == view.Root.transform && t.name is "Structure surface" or "Structure trim" or "Protected surface")).ToArray();
        // If the new design cannot be built, the old parts stay and Variant is left unchanged.
        if (!AddDesign(view.Root, view.Data.Kind, view.Data.Style, variant))
            return;
        MarkPatch(view.Root);
        // Each old renderer is dropped from OriginalMaterials so no destroyed renderer is left as
        // a key there.
        foreach (var t in old)
        {
            foreach (var r in t.GetComponents<MeshRenderer>())
                view.OriginalMaterials.Remove(r);
            // Detaching and deactivating removes the object from this frame's hierarchy and from
            // the GetComponentsInChildren call below, since Destroy is deferred.
            t.SetParent(null, false);
            t.gameObject.SetActive(false);
            Object.Destroy(t.gameObject);
        }
        view.Variant = variant;
        // Clearing FinishKey means it no longer equals any nonempty finish key, so the next finish
        // comparison sees a change.
        view.FinishKey = "";
        // Only new renderers get a recorded material; ones already listed keep what they had, e.g.
        // a surviving renderer that is already painted.
        foreach (var renderer in view.Root.GetComponentsInChildren<MeshRenderer>(true))
            if (!view.OriginalMaterials.ContainsKey(renderer))
                view.OriginalMaterials[renderer] = renderer.sharedMaterial;
    }

    #endregion
    #region Door design geometry

    /// <summary>
    /// The piece's design, built the once it is first seen.
    /// </summary>
    private List<DesignPart> DesignParts(PieceKind kind, BuildStyle style, WallVariant variant, float depth = 1f)
    {
        bool structure = StructureDesign.Designed(kind);
        // Depth is part of the key only for EntranceSteps and Driveway, rounded to thousandths:
        // depth 2.5 gives 2500; every other kind uses 0, so all its depths share one entry.
        var key = (kind, style, variant, (kind == PieceKind.EntranceSteps || kind == PieceKind.Driveway)
            ? (int)MathF.Round(depth * 1000f) : 0);
        if (_designs.TryGetValue(key, out var cached))
            return cached;
        var result = new List<DesignPart>();
        // Parts sharing material, group and leaf merge into one mesh, so a design has one mesh and
        // one renderer per such triple.
        foreach (var group in (structure ? StructureDesign.Parts(kind, style, depth) : WallDesign.Parts(kind, style, variant)).GroupBy(p => (p.Mat, p.Group, p.Leaf)))
        {
            result.Add(new DesignPart(DesignMesh(group,
                structure ? Vector3.zero : LeafOffset(group.Key.Leaf),
                "BaseBuilder " + style + " " + kind + " " + group.Key.Mat), group.Key.Mat, group.Key.Group, group.Key.Leaf));
        }
        // Faces are resolved leaf by leaf, since parts on different leaves move apart when a door
        // opens.
        foreach (int leaf in result.Select(p => p.Leaf).Distinct().ToList())
        {
            // Parts of other leaves, and glass or backlit parts, get group -1; the rest pass their
            // group number, with material numbers alongside.
            CoplanarFaces.Resolve(result.Select(p => p.Mesh).ToList(),
                result.Select(p => p.Leaf == leaf && p.Mat is not (WallMat.Glass or WallMat.Backlit) ? (int)p.Group : -1).ToList(),
                result.Select(p => (int)p.Mat).ToList());
        }
        // The cached list and its meshes are shared by every piece using this key and are
        // destroyed only in Dispose.
        _designs[key] = result;
        return result;
    }

    /// <summary>
    /// What the leaf stands at in its door — set back or pushed forward, and bulged, because
    /// no two boxes in one place share a surface.
    /// </summary>
    private static Vector3 LeafOffset(int leaf) => leaf switch
    {
        0 => new Vector3(0f, 0f, 2f),
        1 => new Vector3(0.008f, 0.008f, 0f),
        2 or 3 => new Vector3(0f, 0.009f, 0f),
        4 => new Vector3(0f, -0.009f, 0f),
        _ => Vector3.zero,
    };

    /// <summary>
    /// Builds one mesh from many parts, each placed by its own Euler rotation about its centre plus
    /// the shared offset. No vertices are shared between faces, so every face keeps its own flat
    /// normal.
    /// </summary>
    internal static Mesh DesignMesh(IEnumerable<WallPart> parts, Vector3 offset, string name)
    {
        var vertices = new List<Vector3>();
        var normals = new List<Vector3>();
        var uv = new List<Vector2>();
        var triangles = new List<int>();
        Quaternion turn = Quaternion.identity;
        Vector3 centre = Vector3.zero;
        Vector2 uv0 = Vector2.zero;
        float radius = 0f;
        bool upright = false;
        int around = 6, up = 3;
        // The shared fields turn, centre and uv0, plus radius and upright or around and up for
        // round shapes, must be set before Quad, RingPoint or OnBall runs, which the part loop
        // does.
        void Quad(Vector3[] corners, Vector3 outward, List<int> fill = null)
        {
            int first = vertices.Count;
            foreach (var point in corners)
            {
                vertices.Add(turn * point + centre);
                normals.Add(turn * outward);
                float ax = MathF.Abs(outward.x), ay = MathF.Abs(outward.y), az = MathF.Abs(outward.z);
                // UVs are a planar projection onto the face's dominant local axis, with ties going
                // to x, then y. A +x face uses (z, y), a ±y face (x, z) and a ±z face (x, y),
                // shifted by the part's U0 and V0.
                uv.Add(uv0 + (ax >= ay && ax >= az ? new Vector2(point.z, point.y)
                    : ay >= az ? new Vector2(point.x, point.z) : new Vector2(point.x, point.y)));
            }
            // Without a fill list, corners fan from corner 0. A quad gives triangles 0,1,2 and
            // 0,2,3, and a hexagon gives four triangles.
            var order = fill ?? Enumerable.Range(1, Math.Max(0, corners.Length - 2))
                .SelectMany(k => new[] { 0, k, k + 1 }).ToList();
            for (int t = 0; t + 2 < order.Count; t += 3)
            {
                int a = order[t], b = order[t + 1], c = order[t + 2];
                // Each triangle's winding is made to agree with the outward direction by swapping
                // two corners when the cross product points away. Both are in the part's local
                // frame, and a degenerate triangle is left as is.
                if (Vector3.Dot(Vector3.Cross(corners[b] - corners[a], corners[c] - corners[a]), outward) < 0f)
                    (b, c) = (c, b);
                triangles.Add(first + a);
                triangles.Add(first + b);
                triangles.Add(first + c);
            }
        }
        // The ring lies around the y axis when upright, otherwise around z, with height along that
        // axis.
        Vector3 RingPoint(float angle, float height)
        {
            float across = MathF.Cos(angle) * radius, along = MathF.Sin(angle) * radius;
            return upright ? new Vector3(across, height, along) : new Vector3(across, along, height);
        }
        // Band 0 is the top pole (latitude 0) and band up is the bottom pole (latitude π);
        // longitude steps by 2π/around.
        Vector3 OnBall(int k, int band)
        {
            float longitude = k * MathF.PI * 2f / around;
            float latitude = band * MathF.PI / up;
            return new Vector3(MathF.Sin(latitude) * MathF.Cos(longitude), MathF.Cos(latitude),
                MathF.Sin(latitude) * MathF.Sin(longitude)) * radius;
        }
        foreach (var part in parts)
        {
            // Rotation and position are set per part before its shape is built, since Quad reads
            // them.
            turn = Quaternion.Euler(part.RX, part.RY, part.RZ);
            centre = new Vector3(part.X, part.Y, part.Z) + offset;
            uv0 = new Vector2(part.U0, part.V0);
            switch (part.Shape)
            {
                case WallShape.Box:
                    float bx = part.SX * 0.5f, by = part.SY * 0.5f, bz = part.SZ * 0.5f;
                    // Six faces of four corners each, so every box adds 24 vertices and 12
                    // triangles.
                    Quad(new[] { new Vector3(bx, -by, -bz), new Vector3(bx, by, -bz), new Vector3(bx, by, bz), new Vector3(bx, -by, bz) }, Vector3.right);
                    Quad(new[] { new Vector3(-bx, -by, -bz), new Vector3(-bx, -by, bz), new Vector3(-bx, by, bz), new Vector3(-bx, by, -bz) }, Vector3.left);
                    Quad(new[] { new Vector3(-bx, by, -bz), new Vector3(-bx, by, bz), new Vector3(bx, by, bz), new Vector3(bx, by, -bz) }, Vector3.up);
                    Quad(new[] { new Vector3(-bx, -by, -bz), new Vector3(bx, -by, -bz), new Vector3(bx, -by, bz), new Vector3(-bx, -by, bz) }, Vector3.down);
                    Quad(new[] { new Vector3(-bx, -by, bz), new Vector3(bx, -by, bz), new Vector3(bx, by, bz), new Vector3(-bx, by, bz) }, Vector3.forward);
                    Quad(new[] { new Vector3(-bx, -by, -bz), new Vector3(-bx, by, -bz), new Vector3(bx, by, -bz), new Vector3(bx, -by, -bz) }, Vector3.back);
                    break;
                case WallShape.Prism:
                    float[] outline = part.Outline;
                    // Outline holds x,y pairs, so 8 floats make a 4-corner polygon, extruded along
                    // z over SZ.
                    int count = outline.Length / 2;
                    float back = -part.SZ * 0.5f, front = part.SZ * 0.5f;
                    // A negative signed area means the outline runs clockwise, so the side normals
                    // are flipped to keep them pointing out.
                    int anticlockwise = PolygonFill.Area(outline) >= 0 ? 1 : -1;
                    List<int> grid = PolygonFill.Triangles(outline);
                    var fronts = new Vector3[count];
                    var backs = new Vector3[count];
                    for (int i = 0; i < count; i++)
                    {
                        fronts[i] = new Vector3(outline[i * 2], outline[i * 2 + 1], front);
                        backs[i] = new Vector3(outline[i * 2], outline[i * 2 + 1], back);
                    }
                    Quad(fronts, Vector3.forward, grid);
                    Quad(backs, Vector3.back, grid);
                    for (int i = 0; i < count; i++)
                    {
                        Vector3 a2 = backs[i];
                        Vector3 b2 = backs[(i + 1) % count];
                        // For an anticlockwise edge from a to b the normal is (dy, -dx). Square
                        // edge (0,0) to (1,0) gives (0,-1), pointing away from the square.
                        Vector3 outward = new Vector3(b2.y - a2.y, a2.x - b2.x, 0f).normalized * anticlockwise;
                        Quad(new[] { a2, b2, fronts[(i + 1) % count], fronts[i] }, outward);
                    }
                    break;
                case WallShape.Cylinder:
                    // At least six sides. SX is the radius, not the diameter, and SY is the full
                    // height.
                    int steps = Math.Max(6, part.Segments);
                    radius = part.SX;
                    float half = part.SY * 0.5f;
                    upright = part.Axis == 'y';
                    Vector3 top = upright ? Vector3.up : Vector3.forward;
                    var rim = new Vector3[steps];
                    var floor = new Vector3[steps];
                    for (int k = 0; k < steps; k++)
                    {
                        float angle = k * MathF.PI * 2f / steps;
                        rim[k] = RingPoint(angle, half);
                        floor[k] = RingPoint(angle, -half);
                    }
                    Quad(rim, top);
                    Quad(floor, -top);
                    for (int k = 0; k < steps; k++)
                    {
                        int next = (k + 1) % steps;
                        Vector3 middle = (rim[k] + rim[next]) * 0.5f;
                        // The side normal is the edge midpoint with its component along the axis
                        // removed, so it points straight out from the middle of that side.
                        Quad(new[] { floor[k], floor[next], rim[next], rim[k] }, (middle - top * Vector3.Dot(middle, top)).normalized);
                    }
                    break;
                case WallShape.Ball:
                    around = Math.Max(6, part.Segments);
                    // Around sets the longitude steps and half of it sets the bands, at least 3:
                    // Segments 12 gives 12 by 6, Segments 0 gives 6 by 3.
                    up = Math.Max(3, around / 2);
                    radius = part.SX;
                    for (int band = 0; band < up; band++)
                    {
                        for (int k = 0; k < around; k++)
                        {
                            Vector3 corner = OnBall(k, band);
                            Vector3 next = OnBall(k + 1, band);
                            Vector3 below = OnBall(k + 1, band + 1);
                            Vector3 opposite = OnBall(k, band + 1);
                            // At the top band two corners sit on the pole, and at the bottom band
                            // two others do, so those faces become triangles. Each face's normal
                            // is the averaged direction of its corners.
                            Quad(band == 0 ? new[] { corner, below, opposite }
                                : band == up - 1 ? new[] { corner, next, below }
                                : new[] { corner, next, below, opposite }, ((corner + next + below + opposite) * 0.25f).normalized);
                        }
                    }
                    break;
                case WallShape.Tri:
                    float[] o = part.Outline;
                    // Outline holds nine floats, the three corners. The normal comes from their
                    // own order, so the triangle faces whichever way they wind.
                    Vector3 first2 = new Vector3(o[0], o[1], o[2]);
                    Vector3 second = new Vector3(o[3], o[4], o[5]);
                    Vector3 third = new Vector3(o[6], o[7], o[8]);
                    Quad(new[] { first2, second, third }, Vector3.Cross(second - first2, third - first2).normalized);
                    break;
            }
        }
        // DontUnloadUnusedAsset keeps the mesh through Resources.UnloadUnusedAssets, so only
        // explicit Destroy calls free it.
        var mesh = new Mesh { name = name, hideFlags = HideFlags.DontUnloadUnusedAsset };
        // Unity's default 16-bit index buffer cannot address more than 65535 vertices, so large
        // merged meshes switch to 32-bit indices.
        if (vertices.Count > 65000)
            mesh.indexFormat = IndexFormat.UInt32;
        mesh.vertices = vertices.ToArray();
        mesh.normals = normals.ToArray();
        mesh.uv = uv.ToArray();
        mesh.triangles = triangles.ToArray();
        mesh.RecalculateTangents();
        mesh.RecalculateBounds();
        return mesh;
    }
    #endregion
}
