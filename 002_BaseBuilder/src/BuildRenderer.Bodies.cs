/*
 * Builds and caches the shared meshes behind placed structures and draws the blueprint and guide
 * overlays. Foundations are built once per style, depth and pier design and cached. A registry of
 * live foundation roots decides when a cached design and its derived meshes are destroyed. Other
 * pieces have their child meshes merged into a few combined bodies per kind and style, and the
 * original renderers are switched off. Driveway meshes are cached by thickness, while the ramp
 * mesh is built fresh on each call. Blueprint outlines are rebuilt only when the blueprint key
 * changes, and only lines whose blocked state changed are recoloured.
 */
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;

namespace BaseBuilder;

internal sealed partial class BuildRenderer : IDisposable
{
    /// <summary>
    /// Gives root one child renderer per foundation part, reusing the cached meshes for the same
    /// style, depth and pier design when they exist.
    /// </summary>
    void FoundationBody(GameObject root, BuildStyle style, float depth, bool pier)
    {
        // Unity's overloaded null check reports destroyed roots as null, so roots destroyed
        // without ReleaseFoundation are dropped here before the release pass below.
        foreach (var stale in _foundationRoots
            .Where(p => p.Value.Root == null)
            .ToArray())
        {
            _foundationRoots.Remove(stale.Key);
        }
        ReleaseUnusedFoundationBodies();
        // Meshes for a design are generated only on the first request for it.
        if (!_foundationBodies.TryGetValue((style, depth, pier), out var bodies))
        {
            bodies = [];
            foreach (var part in FoundationStructure.Create(style, depth, pier))
            {
                // Footings and concrete decks always use the concrete material whatever the style;
                // framing uses the metal or timber trim material for those styles and the style
                // material otherwise.
                var material = part.Finish is FoundationStructure.Surface.Footing
                    or FoundationStructure.Surface.ConcreteDeck
                    ? _styles[BuildStyle.Concrete]
                    : part.Finish == FoundationStructure.Surface.Framing
                        ? style == BuildStyle.Metal
                            ? _trim!
                            : style == BuildStyle.Timber ? _timberTrim! : _styles[style]
                        : _styles[style];
                var name = part.Finish == FoundationStructure.Surface.Footing ? "Protected surface"
                    : part.Finish == FoundationStructure.Surface.Framing ? "Structure trim"
                    : "Structure surface";
                bodies.Add((part.Mesh, material, name));
            }
            // CoplanarFaces.Resolve is given the meshes, a rank per mesh (protected 2, trim 1,
            // surface 0) and each mesh's material instance id, all in the same order.
            CoplanarFaces.Resolve([.. bodies.Select(p => p.Mesh)], [.. bodies.Select(p =>
                p.Name == "Protected surface" ? 2
                : p.Name == "Structure trim" ? 1 : 0)],
                [.. bodies.Select(p => p.Material.GetInstanceID())]);
            _foundationBodies[(style, depth, pier)] = bodies;
        }
        // Keyed by instance id, so calling again for the same root replaces its design instead of
        // adding a second entry.
        _foundationRoots[root.GetInstanceID()] = (root, (style, depth, pier));
        // Children reference the cached mesh and material through sharedMesh and sharedMaterial,
        // so every foundation of one design shares the same objects.
        foreach (var body in bodies)
        {
            var child = new GameObject(body.Name);
            child.transform.SetParent(root.transform, false);
            child.AddComponent<MeshFilter>().sharedMesh = body.Mesh;
            var renderer = child.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = body.Material;
            renderer.shadowCastingMode = ShadowCastingMode.On;
            renderer.receiveShadows = true;
        }
    }

    void ReleaseFoundation(GameObject? root)
    {
        // Remove returns false for null or unregistered roots, and then no release pass runs.
        if (root == null || !_foundationRoots.Remove(root.GetInstanceID()))
        {
            return;
        }
        ReleaseUnusedFoundationBodies();
    }

    void ReleaseUnusedFoundationBodies()
    {
        // Selects cached designs that no live root uses; ToArray takes a snapshot so entries can
        // be removed inside the loop.
        foreach (var entry in _foundationBodies
            .Where(p => !_foundationRoots.Values.Any(r =>
                r.Design.Style == p.Key.Style
                && r.Design.Depth == p.Key.Depth
                && r.Design.Pier == p.Key.Pier))
            .ToArray())
        {
            foreach (var part in entry.Value)
            {
                // A paint mesh derived from this part is destroyed together with its own face mesh
                // before the part's face mesh is handled.
                if (_paintMeshes.Remove(part.Mesh, out var paintMesh))
                {
                    if (_faceMeshes.Remove(paintMesh, out var paintFace))
                    {
                        UnityEngine.Object.Destroy(paintFace);
                    }
                    UnityEngine.Object.Destroy(paintMesh);
                }
                if (_faceMeshes.Remove(part.Mesh, out var face))
                {
                    UnityEngine.Object.Destroy(face);
                }
                // _originalMeshes is matched by value, so every key that maps to this part mesh is
                // removed before the mesh is destroyed.
                foreach (var original in _originalMeshes
                    .Where(p => p.Value == part.Mesh)
                    .ToArray())
                {
                    _originalMeshes.Remove(original.Key);
                }
                UnityEngine.Object.Destroy(part.Mesh);
            }
            _foundationBodies.Remove(entry.Key);
        }
    }

    void CombineBody(GameObject root, PieceKind kind, BuildStyle style)
    {
        // Meshes under either door pivot stay out of the merge, so doors remain separate objects.
        var door = root.transform.Find("Door pivot");
        var rightDoor = root.transform.Find("Right door pivot");
        var filters = root.GetComponentsInChildren<MeshFilter>()
            .Where(f => (door == null || !f.transform.IsChildOf(door))
                && (rightDoor == null || !f.transform.IsChildOf(rightDoor)))
            .ToArray();
        // Bodies are cached per kind and style, so the first root built for a pair sets the merged
        // geometry reused by every later root of that pair.
        if (!_staticBodies.TryGetValue((kind, style), out var bodies))
        {
            bodies = [];
            // Groups by material pointer and by rank: glass, window frame and door jamb are 2,
            // upright, top beam and skirting are 1, and all others are 0.
            foreach (var group in filters.GroupBy(f =>
                (f.GetComponent<Renderer>().sharedMaterial.Pointer.ToInt64(),
                f.name == "Glass" || f.name == "Window frame" || f.name == "Door jamb" ? 2
                : f.name == "Upright" || f.name == "Top beam" || f.name == "Skirting" ? 1 : 0)))
            {
                var combines = group.Select(f => new CombineInstance
                {
                    mesh = f.sharedMesh,
                    transform = root.transform.worldToLocalMatrix * f.transform.localToWorldMatrix
                }).ToArray();
                var combined = new Mesh
                {
                    name = "BaseBuilder " + style + " " + kind + " body",
                    hideFlags = HideFlags.HideAndDontSave
                };
                // Submeshes are merged into one, the matrices are applied, and no lightmap data is
                // kept.
                combined.CombineMeshes(new Il2CppStructArray<CombineInstance>(combines), true, true, false);
                if (group.Key.Item2 == 2)
                {
                    combined.name += " protected";
                }
                else
                {
                    // Keep weathering proportional to the building's real size.
                    var vertices = combined.vertices;
                    var normals = combined.normals;
                    var uv = new Vector2[vertices.Length];
                    for (var i = 0; i < vertices.Length; i++)
                    {
                        // UVs project by the dominant normal axis at half a unit per metre; for
                        // example a vertex at (4, 1, 2) with normal (0, 1, 0) gets UV (2, 1).
                        uv[i] = Math.Abs(normals[i].y) > .7f
                            ? new Vector2(vertices[i].x, vertices[i].z) * .5f
                            : Math.Abs(normals[i].x) > .7f
                                ? new Vector2(vertices[i].z, vertices[i].y) * .5f
                                : new Vector2(vertices[i].x, vertices[i].y) * .5f;
                    }
                    combined.uv = uv;
                    combined.RecalculateTangents();
                }
                if (group.Key.Item2 == 1)
                {
                    combined.name += " trim";
                }
                bodies.Add((combined, group.First().GetComponent<Renderer>().sharedMaterial));
            }
            _staticBodies[(kind, style)] = bodies;
        }
        // Original renderers are only disabled, so the source objects and their filters stay in
        // place.
        foreach (var filter in filters)
        {
            filter.GetComponent<Renderer>().enabled = false;
        }
        foreach (var body in bodies)
        {
            // Child names are recovered from the suffix added when the mesh was built, which works
            // for cached bodies too.
            var child = new GameObject(body.Mesh.name.EndsWith(" protected") ? "Protected surface"
                : body.Mesh.name.EndsWith(" trim") ? "Structure trim" : "Structure surface");
            child.transform.SetParent(root.transform, false);
            var filter = child.AddComponent<MeshFilter>();
            filter.sharedMesh = body.Mesh;
            var renderer = child.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = body.Material;
            // Only the glass material skips shadow casting.
            renderer.shadowCastingMode = body.Material == _glass ? ShadowCastingMode.Off : ShadowCastingMode.On;
            renderer.receiveShadows = true;
        }
    }

    Mesh DrivewayMesh(float depth)
    {
        // Non-finite depth becomes 0.5 and the result is clamped to 0.25–1.5; for example a depth
        // of 3 yields 1.5.
        var thickness = Math.Clamp(float.IsFinite(depth) ? depth : .5f, .25f, 1.5f);
        // Thickness in thousandths, rounded, keys the cache: 0.5 gives 500.
        var key = (int)MathF.Round(thickness * 1000f);
        // The null check also catches a cached mesh that Unity has destroyed, which is then
        // rebuilt and replaced.
        if (_drivewayMeshes.TryGetValue(key, out var cached) && cached != null) return cached;
        const float Lip = .18f;
        var deckEnd = Rules.DrivewayLength(thickness);
        // The deck runs from z = 2 back to z = bottom, its top sloping from y = 0 up there to y =
        // -thickness at this end.
        var bottom = 2 - deckEnd;
        // The underside sits a fixed 0.18 below the low end of the deck.
        var lip = -thickness - Lip;
        var vertices = new List<Vector3>();
        var uv = new List<Vector2>();
        var tris = new List<int>();
        // Each quad adds four vertices and two triangles, (a, b, c) and (a, c, d), so corner order
        // sets the facing.
        void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            var start = vertices.Count;
            vertices.AddRange([a, b, c, d]);
            // UVs mix z into both axes, so texture runs continuously along the slope.
            foreach (var p in new[] { a, b, c, d }) uv.Add(new Vector2(p.x + p.z, p.y + p.z) * .5f);
            tris.AddRange([start, start + 1, start + 2, start, start + 2, start + 3]);
        }
        // The six quads are the sloped top, the flat underside, the z = 2 end, the low end and the
        // two sides at x = ±2.
        Quad(new(-2, -thickness, bottom), new(-2, 0, 2), new(2, 0, 2), new(2, -thickness, bottom));
        Quad(new(-2, lip, bottom), new(2, lip, bottom), new(2, lip, 2), new(-2, lip, 2));
        Quad(new(-2, lip, 2), new(2, lip, 2), new(2, 0, 2), new(-2, 0, 2));
        Quad(new(-2, lip, bottom), new(-2, -thickness, bottom), new(2, -thickness, bottom), new(2, lip, bottom));
        Quad(new(-2, lip, bottom), new(-2, lip, 2), new(-2, 0, 2), new(-2, -thickness, bottom));
        Quad(new(2, lip, bottom), new(2, -thickness, bottom), new(2, 0, 2), new(2, lip, 2));
        var mesh = new Mesh
        {
            name = "BaseBuilder driveway " + key,
            hideFlags = HideFlags.HideAndDontSave,
            vertices = vertices.ToArray(),
            uv = uv.ToArray(),
            triangles = tris.ToArray()
        };
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        mesh.RecalculateTangents();
        _drivewayMeshes[key] = mesh;
        return mesh;
    }

    /// <summary>
    /// Builds a 4 × 4 ramp rising from y = 0 at z = -2 to y = 3 at z = 2 over a 0.18-thick base,
    /// with unit UVs on each quad.
    /// </summary>
    static Mesh MakeRamp()
    {
        var v = new List<Vector3>(); var uv = new List<Vector2>(); var triangles = new List<int>();
        void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            int s = v.Count; v.AddRange([a, b, c, d]);
            uv.AddRange([new(0, 0), new(0, 1), new(1, 1), new(1, 0)]);
            triangles.AddRange([s, s + 1, s + 2, s, s + 2, s + 3]);
        }
        Quad(new(-2, 0, -2), new(-2, 3, 2), new(2, 3, 2), new(2, 0, -2));
        Quad(new(-2, -.18f, -2), new(2, -.18f, -2), new(2, -.18f, 2), new(-2, -.18f, 2));
        Quad(new(-2, -.18f, 2), new(2, -.18f, 2), new(2, 3, 2), new(-2, 3, 2));
        Quad(new(-2, -.18f, -2), new(-2, 0, -2), new(2, 0, -2), new(2, -.18f, -2));
        Quad(new(-2, -.18f, -2), new(-2, -.18f, 2), new(-2, 3, 2), new(-2, 0, -2));
        Quad(new(2, -.18f, -2), new(2, 0, -2), new(2, 3, 2), new(2, -.18f, 2));
        var mesh = new Mesh { name = "BaseBuilder ramp", vertices = v.ToArray(), uv = uv.ToArray(), triangles = triangles.ToArray(), hideFlags = HideFlags.HideAndDontSave };
        mesh.RecalculateNormals(); mesh.RecalculateBounds(); return mesh;
    }

    public void HidePreview() { if (_ghost != null) _ghost.SetActive(false); }

    internal void ShowBlueprint(Blueprint blueprint, string key, Vector3 position, int rotation,
        IReadOnlyCollection<int> bad)
    {
        Initialize();
        // The preview is rebuilt only when none exists or the key changes; otherwise only its pose
        // and colours are updated.
        if (_plan == null || _planKey != key)
        {
            HideBlueprint();
            _planKey = key;
            // Layer 2 is Unity's Ignore Raycast layer.
            _plan = new GameObject("BaseBuilder blueprint preview") { layer = 2 };
            var preview = Blueprints.Preview(blueprint, "preview");
            // ToDictionary throws if two anchors share an id.
            var anchors = preview.Anchors.ToDictionary(a => a.Id);
            // Outline order: base, then top.
            int[] order = [0, 1, 2, 3, 0, 4, 5, 6, 7, 4, 5, 1, 2, 6, 7, 3];
            foreach (var piece in preview.Pieces)
            {
                var child = new GameObject("Blueprint piece " + piece.Kind) { layer = 2 };
                child.transform.SetParent(_plan.transform, false);
                SetPose(child, anchors[piece.AnchorId], piece);
                var (center, size) = PlacementGeometry.Box(piece);
                var line = child.AddComponent<LineRenderer>();
                line.useWorldSpace = false;
                line.positionCount = order.Length;
                // Corners 0–3 go round the base and 4–7 round the top; x is negative when bits 0
                // and 1 match, z is positive when bit 1 is set.
                for (var i = 0; i < order.Length; i++)
                {
                    var corner = order[i];
                    line.SetPosition(i, new(
                        center.Item1 + ((corner & 1) == ((corner >> 1) & 1) ? -size.Item1 : size.Item1),
                        center.Item2 + (corner >= 4 ? size.Item2 : -size.Item2),
                        center.Item3 + ((corner & 2) == 0 ? -size.Item3 : size.Item3)));
                }
                line.startWidth = line.endWidth = .03f;
                line.sharedMaterial = _good;
                line.shadowCastingMode = ShadowCastingMode.Off;
                line.receiveShadows = false;
                // Line index matches piece order, which the indices in bad refer to.
                _planLines.Add(line);
            }
        }
        _plan.SetActive(true);
        // rotation counts quarter turns about the vertical axis.
        _plan.transform.SetPositionAndRotation(position, Quaternion.Euler(0, rotation * 90, 0));
        // Skipping when the set is unchanged avoids reassigning materials every frame.
        if (_planBad.SetEquals(bad))
        {
            return;
        }
        for (var i = 0; i < _planLines.Count; i++)
        {
            var blocked = bad.Contains(i);
            // Only lines whose blocked state changed get a new material, and destroyed lines are
            // skipped.
            if (blocked != _planBad.Contains(i) && _planLines[i] != null)
            {
                _planLines[i].sharedMaterial = blocked ? _bad : _good;
            }
        }
        _planBad.Clear();
        _planBad.UnionWith(bad);
    }

    internal Material PreviewMaterial(bool valid)
    {
        Initialize();
        return valid ? _good! : _bad!;
    }

    Material GuideMaterial(Color colour)
    {
        // One material is cached per colour and rebuilt if Unity has destroyed it.
        if (_guideMaterials.TryGetValue(colour, out var existing) && existing != null) return existing;
        Material? material = null;
        // Shaders are tried in order, and the first one that is found, supported and able to take
        // a depth-test override is used.
        foreach (var name in new[] { "Hidden/Internal-Colored", "Universal Render Pipeline/Unlit", "UI/Default" })
        {
            var found = Shader.Find(name);
            if (found == null || !found.isSupported) continue;
            // Queue 4000 is Unity's overlay queue, drawn after opaque and transparent geometry.
            var candidate = new Material(found)
            {
                name = "BaseBuilder see-through guide",
                renderQueue = 4000
            };
            // UI/Default is accepted without _ZTest because it exposes unity_GUIZTestMode instead.
            if (!candidate.HasProperty("_ZTest") && name != "UI/Default")
            {
                UnityEngine.Object.Destroy(candidate);
                continue;
            }
            // Depth test Always lets the guide draw through geometry; with no depth writes and no
            // culling, nothing behind it is hidden and both faces show.
            candidate.SetFloat(candidate.HasProperty("_ZTest") ? "_ZTest" : "unity_GUIZTestMode",
                (float)CompareFunction.Always);
            if (candidate.HasProperty("_ZWrite")) candidate.SetFloat("_ZWrite", 0);
            if (candidate.HasProperty("_Cull")) candidate.SetFloat("_Cull", (float)CullMode.Off);
            material = candidate;
            BuilderMod.Instance?.NoteOnce("guide shader", "See-through guides use " + name + ".");
            break;
        }
        // With no usable shader, a lit material is used, which has no see-through settings
        // applied.
        material ??= MakeMaterial(LitShader, "BaseBuilder guide", colour);
        if (material.HasProperty("_Color")) material.SetColor("_Color", colour);
        if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", colour);
        // The colour is set on whichever colour property the shader has before the material is
        // cached.
        return _guideMaterials[colour] = material;
    }
}
