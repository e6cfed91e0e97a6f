// Stand-in for Unity's colliders, rigidbodies, layers and physics queries: queries answer from the live colliders, each taken as its world box
// (a terrain collider as its terrain's heights); nothing simulates.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    /// <summary>
    /// Answers physics queries by scanning every collider that Live picks on each call: Live
    /// filters by enabled state, layer mask and trigger setting. Each shape's LocalBox is placed
    /// into an axis-aligned world box by WorldBox. Raycasts clip the ray against these boxes in Hit
    /// and Clip, then sort the hits by distance. OverlapBox and ComputePenetration run the
    /// separating-axis test in Penetration. Terrain colliders go through HitTerrain and
    /// UnderGround, which sample heights instead. NonAlloc variants copy as many results as the
    /// caller's array holds and return that count.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    [Flags] public enum MeshColliderCookingOptions { None = 0, CookForFasterSimulation = 2, EnableMeshCleaning = 4, WeldColocatedVertices = 8, UseFastMidphase = 16 }

    public struct LayerMask
    {
        // Built-in layer names; others are unnamed (-1).
        private static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        public int value { get; set; }
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new() { value = v };
        public static int NameToLayer(string name) => string.IsNullOrEmpty(name) ? -1 : Array.IndexOf(Names, name);
        public static string LayerToName(int layer) => layer >= 0 && layer < Names.Length ? Names[layer] : "";
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider?.transform;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public float contactOffset { get; set; } = 0.01f;
        public LayerMask includeLayers { get; set; }
        public LayerMask excludeLayers { get; set; }
        public int layerOverridePriority { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        // The world-space box around the shape, from its transform.
        public Bounds bounds
        {
            get
            {
                var t = transform;
                var (c, e) = LocalBox();
                return t == null ? new Bounds(c, e * 2) : Physics.WorldBox(t.localToWorldMatrix, c, e);
            }
        }
        internal virtual (Vector3 center, Vector3 extents) LocalBox() => (Vector3.zero, Vector3.zero);
        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) => Physics.Hit(this, ray, maxDistance, out hitInfo);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override (Vector3, Vector3) LocalBox() => (center, size * 0.5f);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        /// <summary>
        /// Unity keeps a sphere round and scales its radius by the largest scale axis, but here it
        /// is a cube of side 2·radius scaled per axis, so queries can hit its corners.
        /// </summary>
        internal override (Vector3, Vector3) LocalBox() => (center, Vector3.one * radius);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2;
        public int direction { get; set; } = 1;
        internal override (Vector3, Vector3) LocalBox()
        {
            var e = Vector3.one * radius;
            // Unity's capsule has rounded ends, but here it is a box whose long axis is the larger
            // of radius and half the height.
            e[Math.Clamp(direction, 0, 2)] = Mathf.Max(radius, height * 0.5f);
            return (center, e);
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        public MeshColliderCookingOptions cookingOptions { get; set; } = (MeshColliderCookingOptions)30;
        internal override (Vector3, Vector3) LocalBox() => sharedMesh == null ? base.LocalBox() : (sharedMesh.bounds.center, sharedMesh.bounds.extents);
    }

    public class CharacterController : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2;
        internal override (Vector3, Vector3) LocalBox() => (center, new Vector3(radius, Mathf.Max(radius, height * 0.5f), radius));
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
    }

    public static class Physics
    {
        /// <summary>
        /// Pairs are only recorded for GetIgnoreCollision. As in Unity, ignored pairs do not change
        /// raycasts or overlaps, and with no simulation nothing else reads them.
        /// </summary>
        private static readonly HashSet<(Collider, Collider)> Ignored = new();

        public static void IgnoreCollision(Collider a, Collider b) => IgnoreCollision(a, b, true);
        public static void IgnoreCollision(Collider a, Collider b, bool ignore)
        {
            if (ignore) { Ignored.Add((a, b)); Ignored.Add((b, a)); }
            else { Ignored.Remove((a, b)); Ignored.Remove((b, a)); }
        }
        public static bool GetIgnoreCollision(Collider a, Collider b) => Ignored.Contains((a, b));
        /// <summary>
        /// Unity pushes pending transform changes into its physics scene here, but this body is
        /// empty. Every query in this stub reads each collider's transform when it runs.
        /// </summary>
        public static void SyncTransforms() { }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(new Ray(origin, direction), out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = RaycastAll(ray, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Length > 0 ? hits[0] : default;
            return hits.Length > 0;
        }
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            RaycastAll(new Ray(origin, direction), maxDistance, layerMask, queryTriggerInteraction);
        // Every shape the ray enters within maxDistance, nearest first; a shape the ray starts inside is not hit.
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity,
            int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Cast(ray, maxDistance, Live(layerMask, queryTriggerInteraction));
        }
        // The ray against these colliders, nearest hit first.
        internal static RaycastHit[] Cast(Ray ray, float maxDistance, IEnumerable<Collider> colliders)
        {
            var hits = new List<RaycastHit>();
            foreach (var c in colliders)
                if (Hit(c, ray, maxDistance, out var hit)) hits.Add(hit);
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits.ToArray();
        }
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, Il2CppStructArray<RaycastHit> results, float maxDistance = float.PositiveInfinity,
            int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction), results);
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default,
            int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var found = new List<Collider>();
            var axes = Axes(orientation);
            var around = WorldBox(Matrix4x4.TRS(center, Turn(orientation), Vector3.one), Vector3.zero, halfExtents);
            foreach (var c in Live(layerMask, queryTriggerInteraction))
                if (c is TerrainCollider { terrainData: not null } tc
                    ? UnderGround(tc, around)
                    : Penetration(center, axes, halfExtents, c.bounds, out _, out _) >= 0) found.Add(c);
            return found.ToArray();
        }
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Il2CppReferenceArray<Collider> results, Quaternion orientation = default,
            int mask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(OverlapBox(center, halfExtents, orientation, mask, queryTriggerInteraction), results);
        // The capsule is the segment point0-point1 widened by radius; a box is touched where the segment comes within radius of it.
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Il2CppReferenceArray<Collider> results,
            int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var found = new List<Collider>();
            int steps = Math.Max(1, Mathf.CeilToInt(Vector3.Distance(point0, point1) / Math.Max(radius * 0.25f, 0.01f)));
            foreach (var c in Live(layerMask, queryTriggerInteraction))
            {
                var box = c.bounds;
                for (int i = 0; i <= steps; i++)
                {
                    var p = Vector3.Lerp(point0, point1, i / (float)steps);
                    if (c is TerrainCollider { terrainData: not null } tc ? UnderGround(tc, new Bounds(p, Vector3.one * radius * 2))
                        : box.SqrDistance(p) <= radius * radius) { found.Add(c); break; }
                }
            }
            return Fill(found.ToArray(), results);
        }
        // Each collider's box posed at the given position and rotation (with its transform's scale); true where they overlap,
        // with the direction and distance that move A out of B.
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB,
            Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            var (ca, ea) = colliderA.LocalBox();
            var (cb, eb) = colliderB.LocalBox();
            var b = WorldBox(Matrix4x4.TRS(positionB, rotationB, colliderB.transform.lossyScale), cb, eb);
            var sa = colliderA.transform.lossyScale;
            var centerA = positionA + rotationA * Vector3.Scale(ca, sa);
            var extentsA = new Vector3(Mathf.Abs(ea.x * sa.x), Mathf.Abs(ea.y * sa.y), Mathf.Abs(ea.z * sa.z));
            distance = Penetration(centerA, Axes(rotationA), extentsA, b, out var axis, out float side);
            if (distance <= 0) { direction = Vector3.zero; distance = 0; return false; }
            direction = axis * side;
            return true;
        }

        // The enabled colliders on active objects whose layer is in the mask; triggers unless the query ignores them.
        internal static IEnumerable<Collider> Live(int layerMask, QueryTriggerInteraction triggers)
        {
            // UseGlobal counts as Collide in this stub, whereas Unity resolves it from
            // Physics.queriesHitTriggers, a setting this stub does not have.
            foreach (var c in Object.FindObjectsOfType<Collider>())
                if (c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore))
                    yield return c;
        }

        private static int Fill<T>(T[] found, Il2CppArrayBase<T> results)
        {
            int n = Math.Min(found.Length, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }

        // A query's orientation; the zero quaternion of an omitted argument is no turn.
        private static Quaternion Turn(Quaternion q) => q.x == 0 && q.y == 0 && q.z == 0 && q.w == 0 ? Quaternion.identity : q;
        private static Vector3[] Axes(Quaternion q)
        {
            q = Turn(q);
            return new[] { q * Vector3.right, q * Vector3.up, q * Vector3.forward };
        }

        // Separating-axis test of an oriented box against an axis-aligned one: the least overlap over all axes
        // (negative where they stand apart), with that axis and the side of the box it pushes toward.
        private static float Penetration(Vector3 center, Vector3[] axes, Vector3 extents, Bounds box, out Vector3 best, out float side)
        {
            Vector3[] world = { Vector3.right, Vector3.up, Vector3.forward };
            var tests = new List<Vector3>(world);
            tests.AddRange(axes);
            foreach (var a in axes)
                foreach (var w in world)
                {
                    var cross = Vector3.Cross(a, w);
                    if (cross.sqrMagnitude > 1e-6f) tests.Add(cross.normalized);
                }
            float least = float.PositiveInfinity;
            best = Vector3.up; side = 1;
            var offset = center - box.center;
            foreach (var axis in tests)
            {
                float ra = Mathf.Abs(Vector3.Dot(axes[0], axis)) * extents.x + Mathf.Abs(Vector3.Dot(axes[1], axis)) * extents.y + Mathf.Abs(Vector3.Dot(axes[2], axis)) * extents.z;
                float rb = Mathf.Abs(axis.x) * box.extents.x + Mathf.Abs(axis.y) * box.extents.y + Mathf.Abs(axis.z) * box.extents.z;
                float d = Vector3.Dot(offset, axis), overlap = ra + rb - Mathf.Abs(d);
                if (overlap < least) { least = overlap; best = axis; side = d < 0 ? -1 : 1; }
            }
            return least;
        }

        // Whether a box reaches below a terrain's ground: its heights sampled across the box's footprint.
        private static bool UnderGround(TerrainCollider c, Bounds box)
        {
            var data = c.terrainData;
            var corner = c.transform.position;
            if (box.max.y < corner.y) return false;
            for (int i = 0; i <= 4; i++)
                for (int j = 0; j <= 4; j++)
                {
                    float x = Mathf.Lerp(box.min.x, box.max.x, i / 4f) - corner.x, z = Mathf.Lerp(box.min.z, box.max.z, j / 4f) - corner.z;
                    if (x < 0 || z < 0 || x > data.size.x || z > data.size.z) continue;
                    if (box.min.y < corner.y + data.GetInterpolatedHeight(x / data.size.x, z / data.size.z)) return true;
                }
            return false;
        }

        // The ray against one collider's box, or its terrain's heights.
        internal static bool Hit(Collider c, Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            if (c is TerrainCollider tc && tc.terrainData != null) return HitTerrain(tc, ray, maxDistance, out hit);
            var box = c.bounds;
            if (!Clip(ray, box.min, box.max, out float enter, out _, out int face) || enter < 0 || enter > maxDistance) return false;
            var normal = Vector3.zero;
            normal[face] = ray.direction[face] > 0 ? -1 : 1;
            hit = new RaycastHit { point = ray.GetPoint(enter), normal = normal, distance = enter, collider = c };
            return true;
        }

        // Where along the ray it is inside the box (from enter to exit), and the axis it enters across; false where it misses.
        private static bool Clip(Ray ray, Vector3 min, Vector3 max, out float enter, out float exit, out int face)
        {
            Vector3 o = ray.origin, d = ray.direction;
            (enter, exit, face) = (float.NegativeInfinity, float.PositiveInfinity, 0);
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-8f)
                {
                    if (o[i] < min[i] || o[i] > max[i]) return false;
                    continue;
                }
                float t0 = (min[i] - o[i]) / d[i], t1 = (max[i] - o[i]) / d[i];
                if (t0 > t1) (t0, t1) = (t1, t0);
                if (t0 > enter) { enter = t0; face = i; }
                exit = Math.Min(exit, t1);
            }
            return enter <= exit;
        }

        // Marches the ray through the terrain's box until it crosses the height field, then narrows the crossing down.
        private static bool HitTerrain(TerrainCollider c, Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            var data = c.terrainData;
            var corner = c.transform.position;
            // Measured against the ground's world height, so a terrain whose base lies below y 0 answers as exactly as one at 0.
            float Above(float t)
            {
                var p = ray.GetPoint(t);
                return p.y - (corner.y + data.GetInterpolatedHeight((p.x - corner.x) / data.size.x, (p.z - corner.z) / data.size.z));
            }
            float cell = Math.Min(data.size.x, data.size.z) / Math.Max(1, data.heightmapResolution - 1);
            // The box reaches below the terrain's base by a margin, so a ray down onto its lowest ground still crosses it.
            if (!Clip(ray, corner - Vector3.up, corner + data.size, out float enter, out float exit, out _)) return false;
            float start = Math.Max(0, enter), end = Math.Min(maxDistance, exit);
            if (start > end || float.IsInfinity(end)) return false;
            float step = Math.Max(cell * 0.5f, 0.05f), lastT = start;
            if (!(Above(start) > 0)) return false;
            for (float t = Math.Min(start + step, end); ; t = Math.Min(t + step, end))
            {
                float now = Above(t);
                if (now <= 0)
                {
                    float lo = lastT, hi = t;
                    for (int i = 0; i < 24; i++) { float mid = (lo + hi) * 0.5f; if (Above(mid) > 0) lo = mid; else hi = mid; }
                    var p = ray.GetPoint(hi) - corner;
                    float u = p.x / data.size.x, v = p.z / data.size.z, du = cell / data.size.x, dv = cell / data.size.z;
                    var normal = new Vector3(data.GetInterpolatedHeight(u - du, v) - data.GetInterpolatedHeight(u + du, v), 2 * cell,
                        data.GetInterpolatedHeight(u, v - dv) - data.GetInterpolatedHeight(u, v + dv)).normalized;
                    hit = new RaycastHit { point = ray.GetPoint(hi), normal = normal, distance = hi, collider = c };
                    return true;
                }
                if (t >= end) return false;
                lastT = t;
            }
        }

        // The axis-aligned world box around a local box (center, extents) placed by matrix m.
        internal static Bounds WorldBox(Matrix4x4 m, Vector3 center, Vector3 extents)
        {
            Vector3 c = m.MultiplyPoint3x4(center);
            Vector3 e = new(
                Mathf.Abs(m.m00) * extents.x + Mathf.Abs(m.m01) * extents.y + Mathf.Abs(m.m02) * extents.z,
                Mathf.Abs(m.m10) * extents.x + Mathf.Abs(m.m11) * extents.y + Mathf.Abs(m.m12) * extents.z,
                Mathf.Abs(m.m20) * extents.x + Mathf.Abs(m.m21) * extents.y + Mathf.Abs(m.m22) * extents.z);
            return new Bounds(c, e * 2);
        }
    }
}
