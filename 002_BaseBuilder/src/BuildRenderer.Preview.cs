/*
 * Shows a single cached placement ghost for a piece at an anchor. The ghost is rebuilt only when
 * the piece's kind, style or foundation height changes. A rebuild replaces the ghost's solid
 * meshes with hard-edge outlines, adds a 5×5 grid of guide lines and, for edge pieces and light
 * switches, a rail. Every call re-poses the ghost through SetPose, but it is recolored only when
 * validity or the guide setting has changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;

namespace BaseBuilder;

internal sealed partial class BuildRenderer : IDisposable
{
    public void Preview(Anchor? a, Piece? p, bool valid)
    {
        Initialize();
        // A missing anchor or piece hides the ghost rather than destroying it, so the next valid
        // call can reuse it.
        if (a is null || p is null)
        {
            if (_ghost != null) _ghost.SetActive(false);
            return;
        }
        // The 0.005 tolerance keeps tiny float differences in foundation height from forcing a
        // rebuild.
        if (_ghost == null || _ghostKind != p.Kind || _ghostStyle != p.Style || Math.Abs(_ghostDepth - p.FoundationHeight) > 0.005f)
        {
            if (_ghost != null) UnityEngine.Object.Destroy(_ghost);
            _ghost = Create(p.Kind, p.Style, false, p.FoundationHeight);
            (_ghostKind, _ghostStyle, _ghostDepth) = (p.Kind, p.Style, p.FoundationHeight);
            _ghost.name = "BaseBuilder preview";
            MakeOutline(_ghost);
            // Running i from -2 to 2 lays five lines along each axis at local height .045, forming
            // a grid across -2..2.
            for (var i = -2; i <= 2; i++)
            {
                Guide(new Vector3(i, .045f, -2), new Vector3(i, .045f, 2));
                Guide(new Vector3(-2, .045f, i), new Vector3(2, .045f, i));
            }
            if (Rules.IsEdge(p) || p.Kind == PieceKind.LightSwitch)
            {
                var edge = new GameObject("Snapped wall edge");
                edge.transform.SetParent(_ghost.transform, false);
                var rail = edge.AddComponent<LineRenderer>();
                rail.useWorldSpace = false;
                rail.positionCount = 2;
                // The rail sits on the local +z side at z=2, inset to ±1.9 so its ends stay inside
                // the grid corners.
                rail.SetPosition(0, new Vector3(-1.9f, .035f, 2f));
                rail.SetPosition(1, new Vector3(1.9f, .035f, 2f));
                rail.startWidth = rail.endWidth = .065f;
                rail.sharedMaterial = _good;
                rail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            // Layer 2 is Unity's built-in Ignore Raycast layer, so raycasts pass through the
            // ghost.
            foreach (var transform in _ghost.GetComponentsInChildren<Transform>(true)) transform.gameObject.layer = 2;
            // Each renderer is paired with whether it is a grid guide; the hidden mesh renderers
            // are included too.
            _ghostRenderers = _ghost.GetComponentsInChildren<Renderer>(true).Select(r => (r, r.name == "Placement guide")).ToArray();
            foreach (var item in _ghostRenderers) item.Item1.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Clearing both caches forces the recolor pass below, because a null bool? never
            // equals valid.
            _ghostValid = _ghostGuides = null;
        }
        _ghost.SetActive(true);
        SetPose(_ghost, a, p);
        // When validity and the guide setting are unchanged, nothing is recolored or toggled.
        if (_ghostValid == valid && _ghostGuides == ShowPlacementGuides) return;
        _ghostValid = valid;
        _ghostGuides = ShowPlacementGuides;
        foreach (var (r, guide) in _ghostRenderers)
        {
            if (r == null) continue;
            r.sharedMaterial = valid ? _good : _bad;
            // Only grid guides follow ShowPlacementGuides; outlines and the rail stay enabled.
            if (guide) r.enabled = ShowPlacementGuides;
        }

        void Guide(Vector3 start, Vector3 end)
        {
            var guide = new GameObject("Placement guide");
            guide.transform.SetParent(_ghost!.transform, false);
            var line = guide.AddComponent<LineRenderer>();
            line.useWorldSpace = false;
            line.positionCount = 2;
            line.SetPosition(0, start);
            line.SetPosition(1, end);
            line.startWidth = line.endWidth = .013f;
            line.sharedMaterial = _good;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
        }
    }

    // Hide the solid mesh and draw only its hard edges: an edge shared by
    // nearly coplanar faces is skipped, so flat faces show no diagonals.
    private void MakeOutline(GameObject ghost)
    {
        // Lexicographic order on x, then y, then z makes both directions of an edge share one key:
        // (1,0,0)-(0,0,0) is stored as ((0,0,0),(1,0,0)).
        static bool Greater(Vector3 p, Vector3 q) =>
            p.x > q.x || p.x == q.x && (p.y > q.y || p.y == q.y && p.z > q.z);
        foreach (var filter in ghost.GetComponentsInChildren<MeshFilter>(true))
        {
            var source = filter.GetComponent<MeshRenderer>();
            if (source != null) source.enabled = false;
            var mesh = filter.sharedMesh;
            if (mesh == null) continue;
            var vertices = mesh.vertices;
            var triangles = mesh.triangles;
            var edges = new Dictionary<(Vector3 A, Vector3 B), (Vector3 normal, bool draw)>();

            void Edge(Vector3 a, Vector3 b, Vector3 normal)
            {
                if (Greater(a, b)) (a, b) = (b, a);
                var key = (a, b);
                // A later face on the same edge is compared with the first face's normal, and the
                // edge stays drawn only if |dot| < .99. The absolute value means faces with
                // opposite normals also count as coplanar.
                if (edges.TryGetValue(key, out var found))
                    edges[key] = (found.normal, Math.Abs(Vector3.Dot(found.normal, normal)) < .99f);
                else
                    edges[key] = (normal, true);
            }
            // The i + 2 bound skips an incomplete trailing triangle instead of reading past the
            // index array.
            for (var i = 0; i + 2 < triangles.Length; i += 3)
            {
                var a = vertices[triangles[i]];
                var b = vertices[triangles[i + 1]];
                var c = vertices[triangles[i + 2]];
                var normal = Vector3.Cross(b - a, c - a).normalized;
                Edge(a, b, normal); Edge(b, c, normal); Edge(c, a, normal);
            }
            foreach (var edge in edges.Where(e => e.Value.draw))
            {
                var line = new GameObject("Preview outline");
                // With useWorldSpace false and the line parented to the mesh's own transform,
                // mesh-space vertex positions line up with the hidden mesh.
                line.transform.SetParent(filter.transform, false);
                var renderer = line.AddComponent<LineRenderer>();
                renderer.useWorldSpace = false;
                renderer.positionCount = 2;
                renderer.SetPosition(0, edge.Key.A);
                renderer.SetPosition(1, edge.Key.B);
                renderer.startWidth = renderer.endWidth = .027f;
                renderer.sharedMaterial = _good;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }
        }
    }

    private static void SetPose(GameObject root, Anchor a, Piece p)
    {
        var (x, y, z) = Rules.Position(a, p);
        root.transform.position = new Vector3(x, y, z);
        // Quarter turns are applied anchor first, then piece: anchor 1 and piece 2 give 90° then
        // 180°, totalling 270° about Y.
        root.transform.rotation = Quaternion.Euler(0, a.Rotation * 90, 0);
        root.transform.rotation *= Quaternion.Euler(0, p.Rotation * 90, 0);
    }
}
