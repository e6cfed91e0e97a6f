// Stand-in for UnityEngine.AI: navigation that holds its settings, data and agents; queries walk the colliders' walkable tops (every area alike, paths straight), builds build nothing.
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppList = Il2CppSystem.Collections.Generic.List<UnityEngine.AI.NavMeshBuildSource>;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }
    public enum NavMeshObstacleShape { Capsule, Box }
    public enum NavMeshBuildSourceShape { Mesh, Terrain }
    public enum NavMeshCollectGeometry { RenderMeshes, PhysicsColliders }

    public struct NavMeshHit { public Vector3 position; }
    public struct NavMeshQueryFilter { public int agentTypeID; public int areaMask; }
    public struct NavMeshBuildMarkup { public Transform root; public bool ignoreFromBuild; }
    public struct NavMeshBuildSource { public NavMeshBuildSourceShape shape; public Object sourceObject; public Matrix4x4 transform; public int area; }

    public struct NavMeshBuildSettings
    {
        public int agentTypeID, tileSize;
        public float agentRadius, agentClimb, agentSlope, voxelSize;
        public bool overrideVoxelSize, overrideTileSize;
    }

    public sealed class NavMeshPath : Il2CppObjectBase
    {
        public Vector3[] corners { get; internal set; } = [];
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
    }

    public sealed class NavMeshData : Object
    {
        public NavMeshData(int agentTypeID) { }
    }

    public struct NavMeshDataInstance
    {
        internal NavMeshData Data;
        public bool valid => Data != null && NavMesh.Added.Contains(Data);
        public void Remove() => NavMesh.Added.Remove(Data);
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        // The one agent type every project has.
        private static readonly List<NavMeshBuildSettings> Settings = new() { new() { agentTypeID = 0, agentRadius = 0.5f } };
        internal static readonly HashSet<NavMeshData> Added = new();

        public static int GetSettingsCount() => Settings.Count;
        public static NavMeshBuildSettings GetSettingsByIndex(int index) => Settings[index];
        public static NavMeshDataInstance AddNavMeshData(NavMeshData data)
        {
            if (data == null) return default;
            Added.Add(data);
            return new NavMeshDataInstance { Data = data };
        }
        // A point this close to a walkable top stands on the navigation.
        internal const float OnMesh = 0.5f;
        private const float Step = 0.25f;
        // Tops facing up within 45 degrees are walkable.
        private const float Walkable = 0.7071f;

        /// <summary>
        /// The area mask and filter are ignored. The answer comes from the tops of live colliders,
        /// not from baked navigation data as in Unity, so a point finds ground even where nothing
        /// was ever built.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask) => Sample(sourcePosition, maxDistance, out hit);
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter) => Sample(sourcePosition, maxDistance, out hit);
        /// <summary>
        /// Unity routes around obstacles, adds corners where the path turns and can report a
        /// partial path. Here the path is only ever the two snapped ends or invalid.
        /// </summary>
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path) => Straight(sourcePosition, targetPosition, path);
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, NavMeshQueryFilter filter, NavMeshPath path) => Straight(sourcePosition, targetPosition, path);

        // The nearest walkable top within maxDistance, found by rays straight down through the point and through
        // rings around it, each ring a step further out, until a ring lies beyond the best found.
        private static bool Sample(Vector3 at, float maxDistance, out NavMeshHit hit)
        {
            hit = default;
            float best = float.PositiveInfinity;
            // A character's controller moves with it and is never walked on.
            var ground = Physics.Live(-5, QueryTriggerInteraction.Ignore).Where(c => c is not CharacterController).ToArray();
            for (float r = 0; r <= maxDistance && r < best; r += Step)
            {
                int n = r == 0 ? 1 : Mathf.CeilToInt(2 * Mathf.PI * r / Step);
                for (int i = 0; i < n; i++)
                {
                    float turn = 2 * Mathf.PI * i / n;
                    var from = at + new Vector3(r * Mathf.Cos(turn), maxDistance, r * Mathf.Sin(turn));
                    foreach (var h in Physics.Cast(new Ray(from, Vector3.down), maxDistance * 2, ground))
                    {
                        float d = Vector3.Distance(h.point, at);
                        if (h.normal.y >= Walkable && d <= maxDistance && d < best) { best = d; hit = new NavMeshHit { position = h.point }; }
                    }
                }
            }
            return best <= maxDistance;
        }

        // The straight line between both ends, each taken onto the walkable top it stands on; no path when either stands on none.
        private static bool Straight(Vector3 source, Vector3 target, NavMeshPath path)
        {
            if (!Sample(source, OnMesh, out var start) || !Sample(target, OnMesh, out var end)) return NoPath(path);
            path.corners = [start.position, end.position];
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }
        internal static bool NoPath(NavMeshPath path) { path.corners = []; path.status = NavMeshPathStatus.PathInvalid; return false; }
    }

    public static class NavMeshBuilder
    {
        /// <summary>
        /// Nothing is collected and the results list is only emptied, whereas Unity fills it with
        /// sources from meshes or colliders inside the bounds.
        /// </summary>
        public static void CollectSources(Bounds includedWorldBounds, int includedLayerMask, NavMeshCollectGeometry geometry, int defaultArea,
            Il2CppSystem.Collections.Generic.List<NavMeshBuildMarkup> markups, Il2CppList results) => results.Clear();
        public static NavMeshData BuildNavMeshData(NavMeshBuildSettings buildSettings, Il2CppList sources, Bounds localBounds, Vector3 position, Quaternion rotation) =>
            new(buildSettings.agentTypeID);
        /// <summary>
        /// The operation is already done when it is returned, and no data is built, so a caller
        /// waiting on it never waits a frame.
        /// </summary>
        public static AsyncOperation UpdateNavMeshDataAsync(NavMeshData data, NavMeshBuildSettings buildSettings, Il2CppList sources, Bounds localBounds) =>
            new() { isDone = true };
        public static void Cancel(NavMeshData data) { }
    }

    public class NavMeshAgent : Behaviour
    {
        public int agentTypeID { get; set; }
        public int areaMask { get; set; } = NavMesh.AllAreas;
        public bool isOnNavMesh => isActiveAndEnabled && NavMesh.SamplePosition(transform.position, out _, NavMesh.OnMesh, areaMask);
        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path) => NavMesh.CalculatePath(transform.position, targetPosition, areaMask, path);
    }

    public class NavMeshObstacle : Behaviour
    {
        public NavMeshObstacleShape shape { get; set; }
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = new(1f, 1f, 1f);
        public bool carving { get; set; }
        public bool carveOnlyStationary { get; set; } = true;
    }
}
