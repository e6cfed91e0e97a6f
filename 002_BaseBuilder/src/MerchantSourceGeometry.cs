/*
 * Captures dormant colliders from the "Main" scene that are enabled, solid and inactive in the
 * hierarchy, and that touch a given area. For each one it builds an owned copy of the shape under
 * a holder parked at y = -20000, so box queries can run against the copies with
 * Physics.ComputePenetration and the originals stay untouched. The constructor records each
 * source's conservative world bounds and its state at capture. Clear and TrafficClear then reject
 * a showroom volume or footprint that penetrates a captured copy, and they share one trigger probe
 * box that Overlaps resizes for each query. IntersectsShape runs a one-off test on a temporary
 * holder of its own. Dispose destroys the holder, which takes every copy and the probe with it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace BaseBuilder;

internal sealed class MerchantSourceGeometry : IDisposable
{
    /// <summary>
    /// Holders sit here, well away from the scene. The queries pass explicit poses, so the holder
    /// position only keeps the copies out of the way.
    /// </summary>
    private static readonly Vector3 Parking = new(0f, -20000f, 0f);
    private readonly GameObject _holder;
    private readonly BoxCollider _probe;
    /// <summary>
    /// One entry per captured collider, together with its proxy copy and the state it had at
    /// capture.
    /// </summary>
    private readonly List<Source> _sources = new();
    internal int Count => _sources.Count;
    /// <summary>
    /// True only while every source collider still exists and still matches its captured enabled,
    /// trigger, active, position, rotation and scale values. It is vacuously true when nothing was
    /// captured.
    /// </summary>
    internal bool StatesPreserved =>
        _sources.All(s => s.Collider != null
            && s.Collider.enabled == s.Enabled
            && s.Collider.isTrigger == s.Trigger
            && s.Collider.gameObject.activeSelf == s.ActiveSelf
            && s.Collider.gameObject.activeInHierarchy == s.ActiveHierarchy
            && s.Collider.transform.position == s.Position
            && s.Collider.transform.rotation == s.Rotation
            && s.Collider.transform.lossyScale == s.Scale);

    /// <summary>
    /// Bounds is the conservative world box from ShapeBounds. Traffic marks a renderer that uses a
    /// traffic material, and Proxy is the owned copy built by CopyShape.
    /// </summary>
    private sealed record Source(Collider Collider, Collider Proxy, Bounds Bounds, bool Traffic,
        bool Enabled, bool Trigger, bool ActiveSelf, bool ActiveHierarchy,
        Vector3 Position, Quaternion Rotation, Vector3 Scale);

    /// <summary>
    /// The ignored predicate lets the caller exclude colliders. Everything created here hangs under
    /// _holder, so a failure part-way through cleans up in a single Dispose.
    /// </summary>
    internal MerchantSourceGeometry(Bounds area, Func<Collider, bool> ignored)
    {
        _holder = Holder("Owned dormant merchant geometry probes");
        _probe = Probe(_holder.transform);
        try
        {
            // FindObjectsOfTypeAll also returns inactive objects, and this is how dormant
            // colliders are found at all.
            foreach (var source in Resources.FindObjectsOfTypeAll<Collider>())
            {
                if (source == null) continue;
                // Only enabled, non-trigger colliders on inactive objects qualify. Layer 2 is
                // skipped, and that is the layer every owned object here uses.
                if (source.gameObject.scene.name != "Main" || !source.enabled
                    || source.isTrigger || source.gameObject.activeInHierarchy
                    || source.gameObject.layer == 2
                    || ignored(source)) continue;
                // ShapeBounds returns false only for shape types it cannot bound, including a mesh
                // collider without a mesh or a terrain collider without data.
                if (!ShapeBounds(source, out Bounds bounds))
                {
                    // Do not infer safety from an unknown shape; capture fails closed.
                    if (area.Contains(source.transform.position))
                        throw new InvalidOperationException(
                            "An unknown dormant native collider occupies the showroom site: " + Path(source));
                    continue;
                }
                // Sources whose conservative bounds miss the area are never copied.
                if (!bounds.Intersects(area)) continue;
                var renderer = source.GetComponent<Renderer>();
                bool traffic = renderer != null && renderer.sharedMaterials
                    .Any(m => m != null && RoadGeometry.TrafficMaterial(m.name));
                Collider copy = CopyShape(source, _holder.transform);
                _sources.Add(new Source(
                    source, copy, bounds, traffic,
                    source.enabled, source.isTrigger,
                    source.gameObject.activeSelf, source.gameObject.activeInHierarchy,
                    source.transform.position, source.transform.rotation, source.transform.lossyScale));
            }
        }
        catch
        {
            // Destroys the partial set of copies before the exception propagates to the caller.
            Dispose();
            throw;
        }
    }

    internal bool Clear(Bounds bounds, Func<Collider, bool> allowed, out string reason)
    {
        reason = "";
        // Shrinks the query by 0.003 on each side so faces that merely touch do not count, with a
        // floor of 0.004. For example, size (10, 3, 8) becomes (9.994, 2.994, 7.994), and a 0.005
        // axis becomes 0.004.
        Vector3 size = Vector3.Max(Vector3.one * 0.004f, bounds.size - Vector3.one * 0.006f);
        foreach (var source in _sources)
        {
            // This is a cheap bounds test that runs before the physics query.
            if (!source.Bounds.Intersects(bounds)) continue;
            // The caller can exempt individual sources through the allowed predicate.
            if (allowed(source.Collider)) continue;
            if (Overlaps(source, bounds.center, size))
            {
                reason = "The showroom would overlap a dormant native shape: "
                    + Path(source.Collider) + " shape=" + source.Bounds;
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Only checks traffic sources, over the full XZ footprint rather than a shrunken box.
    /// </summary>
    internal bool TrafficClear(RoadGeometry.Rect footprint, out string reason)
    {
        reason = "";
        foreach (var source in _sources.Where(s => s.Traffic))
        {
            Bounds b = source.Bounds;
            // The comparisons are strict, so a footprint that only shares an edge with the road
            // bounds is skipped.
            if (footprint.MaxX <= b.min.x || footprint.MinX >= b.max.x
                || footprint.MaxZ <= b.min.z || footprint.MinZ >= b.max.z) continue;
            // Use the complete obstruction height for overlap; otherwise a road
            // thinner than a grounded footprint centre can hide a real collision.
            Vector3 center = new((footprint.MinX + footprint.MaxX) * 0.5f,
                b.center.y, (footprint.MinZ + footprint.MaxZ) * 0.5f);
            // The height is the road's bounds height plus 0.01 above and below. A road bounded
            // from y = 0 to 0.2 is tested with a box from -0.01 to 0.21.
            Vector3 size = new(footprint.MaxX - footprint.MinX,
                b.size.y + 0.02f, footprint.MaxZ - footprint.MinZ);
            if (!Overlaps(source, center, size)) continue;
            reason = "A dormant native traffic road intersects the complete showroom footprint: "
                + Path(source.Collider);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Places the shared probe at centre with no rotation and the proxy at the source's captured
    /// pose, not its current one. ComputePenetration returns true when the two overlap.
    /// </summary>
    private bool Overlaps(Source source, Vector3 centre, Vector3 size)
    {
        _probe.center = Vector3.zero;
        _probe.size = Vector3.Max(Vector3.one * 0.004f, size);
        return Physics.ComputePenetration(_probe, centre, Quaternion.identity,
            source.Proxy, source.Position, source.Rotation,
            out _, out _);
    }

    private static GameObject Holder(string name)
        => new(name) { layer = 2, transform = { position = Parking } };

    /// <summary>
    /// The probe is a trigger box, and every query sets its final size.
    /// </summary>
    private static BoxCollider Probe(Transform owner)
    {
        var probeObject = new GameObject("Owned cooked query box")
        {
            layer = 2
        };
        probeObject.transform.SetParent(owner, false);
        BoxCollider probe = probeObject.AddComponent<BoxCollider>();
        probe.isTrigger = true;
        probe.size = Vector3.one * 0.004f;
        return probe;
    }

    /// <summary>
    /// Rebuilds the source's ancestry as nested frames under owner, so the copy inherits the same
    /// accumulated rotation and scale relative to the holder.
    /// </summary>
    private static Collider CopyShape(Collider source, Transform owner)
    {
        // Reproduce parent scale and rotation in an owned cooked subtree.
        var chain = new List<Transform>();
        for (Transform t = source.transform; t != null; t = t.parent)
        {
            // An ancestry deeper than 64 transforms throws instead of building an unbounded chain.
            if (chain.Count >= 64)
                throw new InvalidOperationException("Dormant native transform ancestry is too deep.");
            chain.Add(t);
        }
        // The walk collected leaf-first, and reversing it gives root-first so each frame can be
        // parented to the previous one.
        chain.Reverse();
        Transform parent = owner;
        foreach (Transform transform in chain)
        {
            var frame = new GameObject("Owned collider pose") { layer = 2 };
            frame.transform.SetParent(parent, false);
            frame.transform.localPosition = transform.localPosition;
            frame.transform.localRotation = transform.localRotation;
            frame.transform.localScale = transform.localScale;
            parent = frame.transform;
        }

        // Copies only the parameters that define each supported shape. Any other type throws, and
        // so does a mesh or terrain collider without data.
        Collider copy;
        var box = source.TryCast<BoxCollider>();
        if (box is not null)
        {
            var copied = parent.gameObject.AddComponent<BoxCollider>();
            copied.center = box.center;
            copied.size = box.size;
            copy = copied;
        }
        else if (source.TryCast<SphereCollider>() is { } sphere)
        {
            var copied = parent.gameObject.AddComponent<SphereCollider>();
            copied.center = sphere.center;
            copied.radius = sphere.radius;
            copy = copied;
        }
        else if (source.TryCast<CapsuleCollider>() is { } capsule)
        {
            var copied = parent.gameObject.AddComponent<CapsuleCollider>();
            copied.center = capsule.center;
            copied.direction = capsule.direction;
            copied.radius = capsule.radius;
            copied.height = capsule.height;
            copy = copied;
        }
        else if (source.TryCast<MeshCollider>() is { sharedMesh: not null } mesh)
        {
            var copied = parent.gameObject.AddComponent<MeshCollider>();
            copied.convex = mesh.convex;
            copied.cookingOptions = mesh.cookingOptions;
            copied.sharedMesh = mesh.sharedMesh;
            copy = copied;
        }
        else if (source.TryCast<TerrainCollider>() is { terrainData: not null } terrain)
        {
            var copied = parent.gameObject.AddComponent<TerrainCollider>();
            copied.terrainData = terrain.terrainData;
            copy = copied;
        }
        else
        {
            throw new InvalidOperationException(
                "Dormant source shape cannot be cooked safely: " + Path(source));
        }
        // The copy keeps the source's contact offset as well.
        copy.contactOffset = source.contactOffset;
        // Trigger state is copied only for non-terrain, non-concave shapes.
        if ((!(source.TryCast<MeshCollider>() is { } sourceMesh) || sourceMesh.convex)
            && source.TryCast<TerrainCollider>() == null)
            copy.isTrigger = source.isTrigger;
        return copy;
    }

    // Probe a temporary cooked copy; never toggle or teleport the source.
    internal static bool IntersectsShape(Collider source, Bounds query)
    {
        // Records the source state before the test so the finally block can prove nothing changed.
        bool originalEnabled = source.enabled;
        bool originalTrigger = source.isTrigger;
        bool originalActiveSelf = source.gameObject.activeSelf;
        bool originalActiveHierarchy = source.gameObject.activeInHierarchy;
        Vector3 originalPosition = source.transform.position;
        Quaternion originalRotation = source.transform.rotation;
        Vector3 originalScale = source.transform.lossyScale;
        GameObject cooked = Holder("Owned dormant loading detector probes");
        try
        {
            var query3D = Probe(cooked.transform);
            query3D.center = Vector3.zero;
            query3D.size = Vector3.Max(Vector3.one * 0.004f, query.size);
            Collider copy = CopyShape(source, cooked.transform);
            // The copy is posed at the source's current position and rotation, and its scale comes
            // from the rebuilt ancestry.
            return Physics.ComputePenetration(query3D, query.center, Quaternion.identity,
                copy, originalPosition, originalRotation, out _, out _);
        }
        finally
        {
            // Destroy is deferred, so deactivating first takes the temporary copy out of the scene
            // at once.
            cooked.SetActive(false);
            UnityEngine.Object.Destroy(cooked);
            // Throwing here replaces the return value. A destroyed or altered source therefore
            // makes the call fail rather than report a result.
            if (source == null || source.enabled != originalEnabled
                || source.isTrigger != originalTrigger
                || source.gameObject.activeSelf != originalActiveSelf
                || source.gameObject.activeInHierarchy != originalActiveHierarchy
                || source.transform.position != originalPosition
                || source.transform.rotation != originalRotation
                || source.transform.lossyScale != originalScale)
                throw new InvalidOperationException(
                    "Loading detector validation changed a native source state.");
        }
    }

    // Conservative axis-aligned bounds. Rotated box and mesh corners are not
    // undersized by using only min/max corners.
    internal static bool ShapeBounds(Collider collider, out Bounds bounds)
    {
        // All three primitive shapes get a cube that encloses a sphere around the shape's centre,
        // so the box stays valid at any rotation.
        bounds = default;
        if (collider.TryCast<BoxCollider>() is { } box)
        {
            Vector3 scale = collider.transform.lossyScale;
            Vector3 halfBox = box.size * 0.5f;
            Vector3 outerHalf = new(Math.Abs(scale.x) * halfBox.x,
                Math.Abs(scale.y) * halfBox.y, Math.Abs(scale.z) * halfBox.z);
            // A scaled box of size (2, 2, 2) has half extents (1, 1, 1), giving a radius of about
            // 1.732 and a cube about 3.464 wide.
            float circumscribedRadius = outerHalf.magnitude;
            bounds = new Bounds(collider.transform.TransformPoint(box.center),
                Vector3.one * circumscribedRadius * 2f);
            return Finite(bounds, collider);
        }
        if (collider.TryCast<SphereCollider>() is { } sphere)
        {
            Vector3 scale = collider.transform.lossyScale;
            // Uses the largest absolute scale axis, so a non-uniform scale never undersizes the
            // sphere.
            float radius = Math.Max(Math.Abs(scale.x),
                Math.Max(Math.Abs(scale.y), Math.Abs(scale.z))) * sphere.radius;
            bounds = new Bounds(collider.transform.TransformPoint(sphere.center),
                Vector3.one * radius * 2f);
            return Finite(bounds, collider);
        }
        if (collider.TryCast<CapsuleCollider>() is { } capsule)
        {
            Vector3 scale = collider.transform.lossyScale;
            float alongAxis = capsule.direction == 0 ? Math.Abs(scale.x)
                : capsule.direction == 1 ? Math.Abs(scale.y) : Math.Abs(scale.z);
            float transverse = capsule.direction == 0
                ? Math.Max(Math.Abs(scale.y), Math.Abs(scale.z))
                : capsule.direction == 1
                    ? Math.Max(Math.Abs(scale.x), Math.Abs(scale.z))
                    : Math.Max(Math.Abs(scale.x), Math.Abs(scale.y));
            // The larger of half the scaled height and the scaled radius. With height 4, radius
            // 0.5 and unit scale this is max(2, 0.5) = 2, a cube 4 wide.
            float radius = Math.Max(capsule.height * alongAxis * 0.5f, capsule.radius * transverse);
            bounds = new Bounds(collider.transform.TransformPoint(capsule.center),
                Vector3.one * radius * 2f);
            return Finite(bounds, collider);
        }
        Bounds local;
        if (collider.TryCast<MeshCollider>() is { sharedMesh: not null } mesh)
        {
            local = mesh.sharedMesh.bounds;
        }
        else if (collider.TryCast<TerrainCollider>() is { terrainData: not null } terrain)
        {
            var data = terrain.terrainData;
            // Terrain data spans from its local origin to size, so its centre is half the size.
            local = new Bounds(data.size * 0.5f, data.size);
        }
        else
        {
            return false;
        }
        // Projects each local extent axis into world space and sums the absolute components, which
        // yields the axis-aligned box of the rotated, scaled local box.
        Matrix4x4 matrix = collider.transform.localToWorldMatrix;
        Vector3 ex = matrix.MultiplyVector(new Vector3(local.extents.x, 0f, 0f));
        Vector3 ey = matrix.MultiplyVector(new Vector3(0f, local.extents.y, 0f));
        Vector3 ez = matrix.MultiplyVector(new Vector3(0f, 0f, local.extents.z));
        Vector3 extents = new(Math.Abs(ex.x) + Math.Abs(ey.x) + Math.Abs(ez.x),
            Math.Abs(ex.y) + Math.Abs(ey.y) + Math.Abs(ez.y),
            Math.Abs(ex.z) + Math.Abs(ey.z) + Math.Abs(ez.z));
        bounds = new Bounds(matrix.MultiplyPoint3x4(local.center), extents * 2f);
        return Finite(bounds, collider);
    }

    /// <summary>
    /// Non-finite bounds throw instead of returning false, so bad data stops capture rather than
    /// being skipped.
    /// </summary>
    private static bool Finite(Bounds bounds, Collider collider)
    {
        if (!float.IsFinite(bounds.center.x) || !float.IsFinite(bounds.center.y)
            || !float.IsFinite(bounds.center.z) || !float.IsFinite(bounds.extents.x)
            || !float.IsFinite(bounds.extents.y) || !float.IsFinite(bounds.extents.z))
            throw new InvalidOperationException(
                "Dormant native shape has invalid bounds: " + Path(collider));
        return true;
    }

    /// <summary>
    /// Builds a root-first slash path from the 20 nearest transforms. Deeper ancestors are left
    /// off.
    /// </summary>
    private static string Path(Collider collider)
    {
        var names = new List<string>();
        for (Transform t = collider.transform; t != null && names.Count < 20; t = t.parent)
            names.Add(t.name);
        names.Reverse();
        return string.Join('/', names);
    }

    /// <summary>
    /// Destroying the holder also removes the probe and every copy beneath it.
    /// </summary>
    public void Dispose()
    {
        _holder.SetActive(false);
        UnityEngine.Object.Destroy(_holder);
    }
}
