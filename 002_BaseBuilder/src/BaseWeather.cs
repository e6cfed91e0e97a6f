/*
 * Registers a build's enclosed rooms as weather enclosures with the game's EnvironmentManager, and
 * answers whether a point is under build cover. Apply compares a snapshot of anchors and roof,
 * edge and deck pieces, then adds, keeps or destroys one box enclosure per enclosed piece. Covered
 * uses a static cache of cover bounds in an 8-unit XZ grid to reject most points cheaply, then
 * raycasts upward to find the lowest cover surface. The Harmony postfix feeds Covered into the
 * game's own cover check. Dispose resets both the instance state and the static cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppScheduleOne.Core;
using Il2CppScheduleOne.Core.Weather;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Weather;
using HarmonyLib;
using MelonLoader;
using UnityEngine;

namespace BaseBuilder;

[HarmonyPatch(typeof(EnvironmentManager), nameof(EnvironmentManager.IsPositionUnderCover))]
internal static class BaseCoverPatch
{
    /// <summary>
    /// Only turns a false result into true, so the game's own cover answer is never overridden; __0
    /// is the queried position.
    /// </summary>
    private static void Postfix(Vector3 __0, ref bool __result)
    {
        float height;
        if (!__result && BaseWeather.Covered(__0, out height)) __result = true;
    }
}

// Converts the build's roofs, edges and decks into native weather enclosure
// volumes. The game already owns presentation; these volumes merely tell it that
// walls/roofs are a room rather than open exposure.
internal sealed class BaseWeather : IDisposable
{
    private readonly Dictionary<string, WeatherEnclosure> _rooms = new();
    private readonly List<Geometry> _geometry = new();
    private readonly List<Origin> _origins = new();
    private World _world;
    private int _revision = -1;

    // Shared hit buffer for upward cover raycasts; grown on demand.
    private static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<RaycastHit> _hits =
        new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<RaycastHit>(32L);
    private static World _coverWorld;
    private static BuildRenderer _coverRenderer;
    private static int _coverRevision = -1, _coverViewCount = -1;
    private static readonly List<Bounds> CoverBounds = new();
    private static readonly Dictionary<long, List<int>> CoverCells = new();

    internal void Apply(World world)
    {
        // Same world object at the same revision means nothing can have changed.
        if (ReferenceEquals(_world, world) && _revision == world.Revision) return;
        _world = world;
        _revision = world.Revision;

        // A differing anchor count alone marks a change, so this loop needs no trailing length
        // check.
        bool changed = _origins.Count != world.Anchors.Count;
        int index = 0;
        foreach (Anchor anchor in world.Anchors)
        {
            var source = new Origin(anchor.Id, anchor.X, anchor.Y, anchor.Z, anchor.Rotation);
            if (index >= _origins.Count || _origins[index] != source) changed = true;
            index++;
        }
        index = 0;
        foreach (Piece piece in world.Pieces)
        {
            if (!Rules.IsRoof(piece) && !Rules.IsEdge(piece) && !Rules.IsDeck(piece)) continue;
            var source = new Geometry(piece.Id, piece.AnchorId, piece.Kind, piece.X, piece.Level, piece.Z,
                piece.Rotation, piece.DoorOpen, piece.FoundationHeight, piece.FreePlaced, piece.OffsetX, piece.OffsetY, piece.OffsetZ);
            if (index >= _geometry.Count || _geometry[index] != source) changed = true;
            index++;
        }
        // Catches the case where pieces were removed and the old snapshot is longer than the new
        // list.
        if (index != _geometry.Count) changed = true;
        if (!changed) return;
        _origins.Clear();
        foreach (Anchor a in world.Anchors) _origins.Add(new Origin(a.Id, a.X, a.Y, a.Z, a.Rotation));
        _geometry.Clear();
        foreach (Piece p in world.Pieces)
            if (Rules.IsRoof(p) || Rules.IsEdge(p) || Rules.IsDeck(p))
                _geometry.Add(new Geometry(p.Id, p.AnchorId, p.Kind, p.X, p.Level, p.Z, p.Rotation, p.DoorOpen, p.FoundationHeight, p.FreePlaced, p.OffsetX, p.OffsetY, p.OffsetZ));

        // Duplicate anchor ids collapse to the first anchor with that id.
        Dictionary<string, Anchor> anchors = world.Anchors.GroupBy(x => x.Id, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        // One enclosure volume per enclosed piece, centred on the piece and
        // rotated with its anchor.
        var centres = new Dictionary<string, (Vector3 Position, Quaternion Rotation)>(StringComparer.Ordinal);
        foreach (Piece room in RoomLayout.Enclosed(world).SelectMany(room => room))
        {
            if (!anchors.TryGetValue(room.AnchorId, out Anchor anchor)) continue;
            var local = Rules.Position(anchor, room);
            // The centre sits 1.5 units below the piece position; the rotation is the anchor's
            // quarter-turn count in degrees, e.g. Rotation 3 gives 270 about Y.
            centres[room.Id] = (new Vector3(local.Item1, local.Item2 - 1.5f, local.Item3),
                Quaternion.Euler(0, anchor.Rotation * 90, 0));
        }
        EnvironmentManager environment = NetworkSingleton<EnvironmentManager>.Instance;
        foreach (KeyValuePair<string, WeatherEnclosure> pair in _rooms.ToArray())
        {
            // An enclosure survives only if its piece is still enclosed and its transform matches
            // exactly; a moved piece is destroyed and rebuilt below.
            if (pair.Value != null && centres.TryGetValue(pair.Key, out var wanted) &&
                pair.Value.transform.position == wanted.Position && pair.Value.transform.rotation == wanted.Rotation)
                continue;
            if (pair.Value != null)
            {
                // Unregistering before Destroy keeps the manager's list free of destroyed
                // enclosures.
                if (environment != null) environment._weatherEnclosures.Remove(pair.Value);
                UnityEngine.Object.Destroy(pair.Value.gameObject);
            }
            _rooms.Remove(pair.Key);
        }
        foreach (KeyValuePair<string, (Vector3 Position, Quaternion Rotation)> item in centres)
        {
            // Keys still present are the enclosures kept unchanged above.
            if (_rooms.ContainsKey(item.Key)) continue;
            var go = new GameObject("BaseBuilder weather enclosure");
            // Configure the enclosure while inactive so it is fully set up
            // before it initializes.
            go.SetActive(false);
            go.transform.position = item.Value.Position;
            go.transform.rotation = item.Value.Rotation;
            var box = go.AddComponent<BasicEnclosure>();
            box._center = Vector3.zero;
            // A box slightly wider than 4 units on X and Z and just under 3 units tall, centred on
            // the GameObject.
            box._size = new Vector3(4.02f, 2.97f, 4.02f);
            box._isBlendZone = false;
            box._collisionLayers = -1;
            var room = go.AddComponent<WeatherEnclosure>();
            room._enclosures = new Il2CppSystem.Collections.Generic.List<BasicEnclosure>();
            room._enclosures.Add(box);
            room._stereoPanLimit = 1f;
            room._blendChangeSpeed = 4f;
            go.SetActive(true);
            // The Contains check prevents registering the same enclosure twice.
            if (environment != null && !environment._weatherEnclosures.Contains(room))
                environment.RegisterWeatherEnclosure(room);
            _rooms[item.Key] = room;
        }
    }

    /// <summary>
    /// Returns true when a showroom or build cover lies above position; height receives the lowest
    /// cover surface y found, or 0 for none.
    /// </summary>
    internal static bool Covered(Vector3 position, out float height)
    {
        height = 0f;
        BuilderMod mod = BuilderMod.Instance;
        if (mod?.WorldReady != true || mod.Renderer == null) return false;
        // A showroom height seeds the result, so build cover below it can still lower the reported
        // height.
        if (MerchantShowroom.Covered(position, out float showroomHeight)) height = showroomHeight;
        BuildRenderer renderer = mod.Renderer;
        World world = mod.State;
        // A new world object that differs only in doors, with the same renderer and view count,
        // keeps the cached bounds and just adopts the new world and revision.
        if (_coverWorld != null && !ReferenceEquals(_coverWorld, world) && ReferenceEquals(_coverRenderer, renderer) &&
            _coverViewCount == renderer.Views.Count && WorldDiff.DoorsOnly(_coverWorld, world, null, true))
        {
            _coverWorld = world;
            _coverRevision = world.Revision;
        }
        // Any other change to world, renderer, revision or view count rebuilds the bounds and
        // grid.
        if (!ReferenceEquals(_coverWorld, world) || !ReferenceEquals(_coverRenderer, renderer) ||
            _coverRevision != world.Revision || _coverViewCount != renderer.Views.Count)
        {
            _coverWorld = world;
            _coverRenderer = renderer;
            _coverRevision = world.Revision;
            _coverViewCount = renderer.Views.Count;
            CoverBounds.Clear();
            foreach (PieceView view in renderer.Views.Values)
            {
                if (!WeatherCoverRules.IsCover(view.Data)) continue;
                bool any = false; var bounds = new Bounds();
                foreach (Collider collider in view.Root.GetComponentsInChildren<Collider>(true))
                {
                    if (collider == null || !collider.enabled || collider.isTrigger) continue;
                    // Bounds of a cover piece are the union of its enabled, non-trigger colliders,
                    // including inactive children; pieces with none are skipped.
                    if (!any) { bounds = collider.bounds; any = true; }
                    else bounds.Encapsulate(collider.bounds);
                }
                if (any) CoverBounds.Add(bounds);
            }
            CoverCells.Clear();
            for (int i = 0; i < CoverBounds.Count; i++)
            {
                Bounds b = CoverBounds[i];
                // Non-finite bounds would produce unusable cell indices, so those entries stay out
                // of the grid.
                if (!float.IsFinite(b.min.x) || !float.IsFinite(b.max.x) ||
                    !float.IsFinite(b.min.z) || !float.IsFinite(b.max.z)) continue;
                // Each bounds spans at most 65 cells per axis, because the max index is clamped to
                // min plus 64.
                int minX = Mathf.FloorToInt(b.min.x / 8f), maxX = Math.Min(minX + 64, Mathf.FloorToInt(b.max.x / 8f));
                int minZ = Mathf.FloorToInt(b.min.z / 8f), maxZ = Math.Min(minZ + 64, Mathf.FloorToInt(b.max.z / 8f));
                for (int x = minX; x <= maxX; x++) for (int z = minZ; z <= maxZ; z++)
                {
                    // Packs the cell into one key: x in the high 32 bits, z as unsigned in the low
                    // bits. For (20, -3), x cell is 2 and z cell is -1, giving (2 << 32) ^
                    // 0xFFFFFFFF.
                    long key = ((long)x << 32) ^ (uint)z;
                    if (!CoverCells.TryGetValue(key, out List<int> items)) CoverCells[key] = items = new List<int>(2);
                    items.Add(i);
                }
            }
        }
        // Raising the origin slightly keeps the upward ray from hitting the surface the point
        // stands on.
        var origin = position + Vector3.up * 0.04f;
        bool plausible = false;
        if (float.IsFinite(origin.x) && float.IsFinite(origin.z) &&
            CoverCells.TryGetValue((((long)Mathf.FloorToInt(origin.x / 8f)) << 32) ^ (uint)Mathf.FloorToInt(origin.z / 8f), out List<int> near))
        {
            foreach (int i in near)
            {
                Bounds b = CoverBounds[i];
                // Plausible only when a cover box contains the point in XZ and overlaps the
                // 35-unit vertical ray span.
                if (origin.x >= b.min.x && origin.x <= b.max.x && origin.z >= b.min.z && origin.z <= b.max.z &&
                    b.max.y >= origin.y && b.min.y <= origin.y + 35f) { plausible = true; break; }
            }
        }
        // Without nearby cover, only the showroom result can apply.
        if (!plausible) return height != 0f;

        int found;
        while (true)
        {
            found = UnityEngine.Physics.RaycastNonAlloc(origin, Vector3.up, _hits, 35f, -1,
                UnityEngine.QueryTriggerInteraction.Ignore);
            // A full buffer may have dropped hits, so it doubles and retries; growth stops at
            // 2048.
            if (found < _hits.Length || _hits.Length >= 2048) break;
            _hits = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<RaycastHit>(_hits.Length * 2L);
        }
        // If the buffer is still full at the cap, RaycastAll is used so that no hits are lost.
        if (found == _hits.Length)
        {
            foreach (var hit in UnityEngine.Physics.RaycastAll(origin, Vector3.up, 35f, -1, UnityEngine.QueryTriggerInteraction.Ignore))
                Accumulate(hit, renderer, ref height);
        }
        else for (int i = 0; i < found; i++) Accumulate(_hits[i], renderer, ref height);
        return height != 0f;
    }

    /// <summary>
    /// Counts only hits whose collider maps to a view that WeatherCoverRules treats as cover.
    /// </summary>
    private static void Accumulate(RaycastHit hit, BuildRenderer renderer, ref float height)
    {
        PieceView view = renderer.Hit(hit.collider);
        if (view == null || !WeatherCoverRules.IsCover(view.Data)) return;
        // Keep only the nearest cover layer above the query point.
        if (height == 0f || hit.point.y < height) height = hit.point.y;
    }

    /// <summary>
    /// Unregisters each live enclosure from the manager and destroys its GameObject; entries
    /// already destroyed are skipped.
    /// </summary>
    private void ClearRooms()
    {
        EnvironmentManager environment = NetworkSingleton<EnvironmentManager>.Instance;
        foreach (WeatherEnclosure room in _rooms.Values)
        {
            if (room == null) continue;
            if (environment != null) environment._weatherEnclosures.Remove(room);
            UnityEngine.Object.Destroy(room.gameObject);
        }
        _rooms.Clear();
    }

    /// <summary>
    /// Resetting revisions to -1 and clearing snapshots forces the next Apply and Covered to
    /// rebuild everything.
    /// </summary>
    public void Dispose()
    {
        RainHeightOverlay.Dispose();
        ClearRooms();
        _world = null;
        _revision = -1;
        _geometry.Clear();
        _origins.Clear();
        _coverWorld = null;
        _coverRenderer = null;
        _coverRevision = -1;
        _coverViewCount = -1;
        CoverBounds.Clear();
        CoverCells.Clear();
    }

    private readonly record struct Geometry(string Id, string AnchorId, PieceKind Kind, int X, int Level, int Z,
        int Rotation, bool DoorOpen, float Height, bool Free, float OffsetX, float OffsetY, float OffsetZ);
    private readonly record struct Origin(string Id, float X, float Y, float Z, int Rotation);
}
