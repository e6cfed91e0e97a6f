/*
 * Keeps one game Property for every custom base in the builder's World, and makes the game's
 * workers, cleaners and navigation treat it like a real property. Apply creates and spawns the
 * property on the host, or binds the one the host spawned on a guest. It then completes any
 * missing fields through Initialize, binds names and lists, and fits the bounds collider around
 * the pieces. PlaceWasteSpots and WaitAtLockers move the points the game's workers walk to.
 * RebuildPaths builds each base's worker navigation at once, while StartPaths builds it
 * asynchronously and FinishPaths must be polled until PathsPending is false. KeepOnWalkMaps then
 * holds workers to that navigation, and Dispose removes every property and pending build; all of
 * these share the Properties dictionary keyed by anchor Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Il2CppFishNet;
using Il2CppFishNet.Managing.Object;
using Il2CppFishNet.Object;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.Misc;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Trash;
using Il2CppScheduleOne.Tiles;
using Il2CppScheduleOne.UI.Management;
using Il2CppScheduleOne.Vehicles;
using MelonLoader;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using UnityEngine.Events;
#pragma warning disable IL2046
using Object = UnityEngine.Object;

namespace BaseBuilder;

/// <summary>
/// Owns per-base state keyed by anchor Id: the properties, registered navigation data, pending and
/// cancelled builds, and the last waste route. Dispose tears all of it down.
/// </summary>
internal sealed class CustomProperties : IDisposable
{
    /// <summary>
    /// Code() builds a base's property code from this prefix and the anchor's GUID in "N" form, 32
    /// hex digits without hyphens.
    /// </summary>
    internal const string Prefix = "bb_";
    /// <summary>
    /// Items whose ItemInstance ID starts with this prefix count as Skips in Skips(), which are the
    /// preferred place for trash bags.
    /// </summary>
    internal const string SkipPrefix = "bb_decor_skip_";
    /// <summary>
    /// Name of the child object holding a base's own removal volume. OtherRemovers also uses it to
    /// leave these volumes out of the game's own list.
    /// </summary>
    internal const string RemoverName = "Waste remover";
    /// <summary>
    /// IsCustom recognises a base by this name prefix. The hidden template's name also starts with
    /// it, which is why Spawned excludes names ending in "template".
    /// </summary>
    private const string PrefabName = "BaseBuilder Property";
    /// <summary>
    /// Navigation area index given to every source of a base's worker navigation. Agent masks use
    /// it as 1 &lt;&lt; 29.
    /// </summary>
    internal const int WalkArea = 29;
    /// <summary>
    /// Per anchor Id, the route key last checked and the realtime after which it is checked again
    /// even when unchanged.
    /// </summary>
    private readonly Dictionary<string, (string Key, float NextCheck)> _wasteChecks = new();
    /// <summary>
    /// Ids whose old floor trash was already removed. HashSet.Add returns false for a repeat, so
    /// ClearOldWaste runs once per base for this instance.
    /// </summary>
    private readonly HashSet<string> _oldWasteCleared = new();
    /// <summary>
    /// The template is shared by every instance. _prefabCollection and _prefabCount remember the
    /// spawnable list and its size when the template was last found there, so EnsurePrefab can skip
    /// rescanning.
    /// </summary>
    private static NetworkObject? _prefab;
    private static IntPtr _prefabCollection;
    private static int _prefabCount = -1;
    /// <summary>
    /// Offsets in the property's local space for the old drop and stand points on the base floor.
    /// Initialize places new points there, and ClearOldWaste searches around the drop point.
    /// </summary>
    private static readonly Vector3 OldWasteDrop = new(1.5f, 0.1f, 1.5f);
    private static readonly Vector3 OldWasteStand = new(1.4f, 0.1f, 1.4f);
    /// <summary>
    /// Four sides and four corners around a footprint, probed for a ground waste spot.
    /// </summary>
    private static readonly (int X, int Z)[] Sides =
        { (1, 0), (-1, 0), (0, 1), (0, -1), (1, 1), (1, -1), (-1, 1), (-1, -1) };
    /// <summary>
    /// The last spot chosen for each base. It is only used to log when the kind of spot changes.
    /// </summary>
    internal readonly Dictionary<string, WasteSpot> WasteSpots = new();
    internal readonly Dictionary<string, Property> Properties = new();
    /// <summary>
    /// Registered navigation instances and their data, kept per base so that both can be removed
    /// and destroyed together.
    /// </summary>
    private readonly Dictionary<string, List<NavMeshDataInstance>> _nav = new();
    private readonly Dictionary<string, List<NavMeshData>> _navData = new();
    /// <summary>
    /// The world, revision, piece count and property pointer last used by RefreshBounds for each
    /// base. A different tuple triggers a refit.
    /// </summary>
    private readonly Dictionary<string, (World, int, int, IntPtr)> _bounded = new();
    /// <summary>
    /// Each restricted agent's original area mask, keyed by agent pointer, so that it can be
    /// restored.
    /// </summary>
    private readonly Dictionary<IntPtr, int> _ownAreas = new();

    /// <summary>
    /// Host only. Each call handles at most one base that needs a check, which spreads the NavMesh
    /// queries over several calls.
    /// </summary>
    internal void PlaceWasteSpots(BuilderMod mod)
    {
        if (!InstanceFinder.IsServer) return;
        var load = Singleton<LoadManager>.Instance;
        // Waiting until loading has finished keeps the search from running on a half-built scene.
        if (load == null || !load.IsGameLoaded || load.IsLoading) return;
        var now = Time.realtimeSinceStartup;
        // Bases whose route is unchanged are skipped; at most one base is placed per call.
        foreach (var (id, property) in Properties.ToArray())
        {
            try
            {
                var depot = property == null ? null : property.DisposalArea;
                var origin = mod.State.Anchors.FirstOrDefault(a => a.Id == id);
                // A base without a property, anchor, disposal points or any placed pieces is
                // skipped and costs nothing this call.
                if (property == null || origin == null || depot == null || depot.TrashDropPoint == null
                    || depot.StandPoint == null || !Footprint(mod.State, origin.PropertyCode, out var area)) continue;
                var skips = Skips(property);
                // The key changes when the drop point object changes, the footprint moves or
                // resizes to 0.1 m, or any Skip moves or turns. A changed key forces a new search;
                // an unchanged one is searched again only after 30 s.
                var key = FormattableString.Invariant($"{depot.TrashDropPoint.Pointer}|{area.center:F1}|{area.size:F1}|")
                    + string.Join(";", skips.Select(s => FormattableString.Invariant($"{s.transform.position:F1}/{s.transform.eulerAngles.y:F0}")));
                if (_wasteChecks.TryGetValue(id, out var checkedRoute) && checkedRoute.Key == key
                    && now < checkedRoute.NextCheck) continue;
                // The key is recorded before the search. A base that throws is therefore skipped
                // by later calls until its key changes or 30 s pass, and the loop reaches the next
                // base meanwhile.
                _wasteChecks[id] = (key, now + 30f);
                var spot = FindWasteSpot(mod, property, area, skips, OtherRemovers(property));
                PlaceWaste(property, spot);
                // Logs only for a base's first spot or when the kind moves between skip, ground
                // and base.
                if (!WasteSpots.TryGetValue(id, out var old) || old.Kind != spot.Kind)
                    mod.LoggerInstance.Msg(FormattableString.Invariant(
                        $"Cleaners at {property.propertyName} leave trash bags {(spot.Kind == "skip" ? "on its Skip" : spot.Kind == "ground" ? "on the ground outside" : "at its first floor, because no walkable ground outside was found yet")} ({spot.Drop:F1})."));
                WasteSpots[id] = spot;
                // Old bags are cleared only after the cleaners are pointed away from the floor, so
                // none are dropped there afterwards.
                if (spot.Kind != "base" && _oldWasteCleared.Add(id)) ClearOldWaste(mod, property);
            }
            catch (Exception exception)
            {
                QuietFailure.Once("Placing a base's waste spot", exception);
            }
            // Reached after the first base that passes the checks, whether it succeeded or threw,
            // so that base is the only one handled this call.
            return;
        }
    }

    // Everything the builder placed for this base, as one box: a 4 m cell per piece,
    // plus the ground its supporting pieces cover. Delivery spots and garden patches
    // are left out.
    private static bool Footprint(World w, string code, out Bounds box)
    {
        // Returns false, with a default box, when the code has no non-excluded pieces.
        // PlaceWasteSpots then skips the base.
        box = default;
        bool found = false;
        // Gathers every anchor carrying this property code, not only the base's own, so pieces of
        // all such anchors join the box.
        var byId = w.Anchors.Where(a => a.PropertyCode == code).ToDictionary(a => a.Id);
        foreach (var p in w.Pieces)
        {
            if (p.Kind is PieceKind.DeliverySpot or PieceKind.GardenPatch || !byId.TryGetValue(p.AnchorId, out var a)) continue;
            var (x, y, z) = Rules.Position(a, p);
            // Each piece gives a 4 x 3 x 4 m box standing on its position. For example, a piece at
            // (10, 0, 20) covers (8, 0, 18) to (12, 3, 22).
            var b = new Bounds(new Vector3(x, y + 1.5f, z), new Vector3(4f, 3f, 4f));
            if (Rules.IsGroundSupport(p)) b.Encapsulate(Support(a, p));
            if (found) box.Encapsulate(b); else { box = b; found = true; }
        }
        return found;
    }

    // The ground a piece's supports cover, below the piece down to its foundation
    // height. The support runs along the piece's quarter turn.
    internal static Bounds Support(Anchor origin, Piece piece)
    {
        // The box runs from the piece's height down FoundationHeight metres. With y = 5 and a
        // FoundationHeight of 2, it is centred at 4 and spans 3 to 5.
        var (x, y, z) = Rules.Position(origin, piece);
        // Masking with 3 keeps the summed rotation in 0..3 quarter turns, even when the sum is
        // negative or above 3.
        int quarter = (origin.Rotation + piece.Rotation) & 3;
        // The support's centre is offset along the piece's local forward axis, then turned into
        // world space.
        var (ax, az) = Rules.Rotate(0f, Rules.SupportCentre(piece), quarter);
        float length = Rules.SupportLength(piece);
        // On odd quarter turns the support's length lies along x; otherwise it lies along z, with
        // 4 m across.
        return new Bounds(new Vector3(x + ax, y - piece.FoundationHeight * 0.5f, z + az),
            (quarter & 1) != 0 ? new Vector3(length, piece.FoundationHeight, 4f)
                               : new Vector3(4f, piece.FoundationHeight, length));
    }

    private static List<BuildableItem> Skips(Property property)
    {
        // Returns an empty list when the property has no item list. Destroyed items and items
        // without a collider or instance are left out.
        return property.BuildableItems == null ? new List<BuildableItem>() : property.BuildableItems.ToArray().Where(i =>
            i != null && !i.IsDestroyed && i.BoundingCollider != null && i.ItemInstance != null
            && i.ItemInstance.ID.StartsWith(SkipPrefix, StringComparison.Ordinal)).ToList();
    }

    // Where a base's cleaners leave their trash bags: on the nearest reachable Skip the
    // builder placed, otherwise on walkable ground just outside the footprint, otherwise
    // at the old spot on the base's own floor.
    private static WasteSpot FindWasteSpot(BuilderMod mod, Property p, Bounds box, List<BuildableItem> skips,
        List<(Vector3 Centre, float Extent)> others)
    {
        // Walking distance from the worker spawn, or a straight line when no navigation
        // is found there.
        var from = p.NPCSpawnPoint != null ? p.NPCSpawnPoint.position : p.transform.position;
        // The worker spawn point, or the property origin, is snapped to navigation within 2 m. If
        // nothing is found there, Distance falls back to straight lines.
        bool hasStart = NavMesh.SamplePosition(from, out var sampled, 2f, NavMesh.AllAreas);
        var start = sampled.position;
        // Path length from the snapped start. A path that cannot be completed costs infinity, so
        // an unreachable candidate never beats bestDistance.
        float Distance(Vector3 to)
        {
            if (!hasStart) return Vector3.Distance(from, to);
            var path = new NavMeshPath();
            if (!NavMesh.CalculatePath(start, to, NavMesh.AllAreas, path)
                || path.status != NavMeshPathStatus.PathComplete) return float.PositiveInfinity;
            var corners = path.corners;
            float length = 0f;
            // Sums the straight segments between path corners.
            for (int i = 1; i < corners.Length; i++) length += Vector3.Distance(corners[i - 1], corners[i]);
            return length;
        }

        // Each Skip is tried from all four sides; the bags go on top of it.
        WasteSpot best = null;
        // Shared by the Skip and ground searches. The ground search runs only when no Skip was
        // found, so it starts from infinity as well.
        var bestDistance = float.PositiveInfinity;
        foreach (var skip in skips)
        {
            var c = skip.BoundingCollider;
            var t = c.transform;
            var center = t.TransformPoint(c.center);
            var scale = Vector3.Scale(c.size, t.lossyScale);
            // Only the Skip's yaw is used, so a tilted Skip still gets level probe directions.
            var turn = Quaternion.Euler(0, t.eulerAngles.y, 0);
            // This is the collider's bottom, since half the height is
            // subtracted. Probes are taken 10 cm above it.
            var bottom = center.y - (scale.y * 0.5f);
            // Each side is probed 0.8 m beyond the collider's half width or half depth, in the
            // Skip's turned frame.
            foreach (var local in new[] { Vector3.right * (scale.x * 0.5f + 0.8f), Vector3.left * (scale.x * 0.5f + 0.8f),
                Vector3.forward * (scale.z * 0.5f + 0.8f), Vector3.back * (scale.z * 0.5f + 0.8f) })
            {
                var probe = center + turn * local;
                probe.y = bottom + 0.1f;
                if (!NavMesh.SamplePosition(probe, out var hit, 1.2f, NavMesh.AllAreas)) continue;
                var cost = Distance(hit.position);
                if (cost >= bestDistance) continue;
                bestDistance = cost;
                // Bags drop 0.45 m above the Skip's top, and the worker stands at the probe's
                // navigation point. The removal volume is the Skip's size plus 1.2, 2 and 1.2 m,
                // so a 2 x 1.5 x 4 m Skip gets a 3.2 x 3.5 x 5.2 m volume.
                best = new WasteSpot("skip", center + (Vector3.up * ((scale.y * 0.5f) + 0.45f)), hit.position,
                    center + (Vector3.up * 0.6f), turn, scale + new Vector3(1.2f, 2f, 1.2f));
            }
        }

        if (best != null) return best;

        // Otherwise the ground around the footprint, kept clear of every other waste
        // removal volume.
        Vector3 groundSize = new(3f, 2.5f, 3f);
        // A centre counts as clear when it lies at least the other volume's half-diagonal plus
        // this volume's half-diagonal away from it. For the 3 x 2.5 x 3 m box, its own share is
        // about 2.46 m.
        bool Clear(Vector3 centre) => others.All(o => (o.Centre - centre).magnitude >= o.Extent + (groundSize.magnitude * 0.5f));
        // Probes sit 1.6 m beyond the footprint's faces or corners and 2 m above its top. For a
        // centre (0, 1.5, 0) with extents (6, 1.5, 4), side (1, 0) probes at (7.6, 5, 0) and
        // corner (1, 1) at (7.6, 5, 5.6).
        foreach (var (sx, sz) in Sides)
        {
            var probe = new Vector3(box.center.x + (sx * (box.extents.x + 1.6f)),
                box.max.y + 2f, box.center.z + (sz * (box.extents.z + 1.6f)));
            // The ray depth is the footprint height plus 42 m. Starting 2 m above the top, it
            // reaches 40 m below the footprint's bottom.
            if (!Ground(mod.Renderer, probe, box.size.y + 42f, out var groundPoint)) continue;
            if (!NavMesh.SamplePosition(groundPoint, out var nav, 1f, NavMesh.AllAreas)) continue;
            // Rejects a navigation point more than 0.6 m above or below the ground hit, such as
            // one snapped onto a nearby ledge.
            if (Math.Abs(nav.position.y - groundPoint.y) > 0.6f) continue;
            var centre = nav.position + (Vector3.up * 1.2f);
            if (!Clear(centre)) continue;
            // Horizontal direction from the spot toward the footprint centre. The worker stands
            // 0.9 m that way when navigation exists there, otherwise on the spot itself.
            var outside = Vector3.ProjectOnPlane(box.center - nav.position, Vector3.up).normalized;
            var walk = NavMesh.SamplePosition(nav.position + (outside * 0.9f), out var walkHit, 0.8f, NavMesh.AllAreas)
                ? walkHit.position : nav.position;
            var cost = Distance(walk);
            if (cost >= bestDistance) continue;
            bestDistance = cost;
            // Bags drop 0.35 m above the ground point, and the volume is centred 1.2 m above it,
            // so the 2.5 m box reaches just below the ground.
            best = new WasteSpot("ground", nav.position + (Vector3.up * 0.35f), walk, centre, Quaternion.identity, groundSize);
        }

        var basedrop = p.transform.TransformPoint(OldWasteDrop);
        // With no Skip or ground spot, the old floor corner is used with a large 8 x 4 x 8 m
        // volume centred 1.2 m above the drop.
        return best ?? new WasteSpot("base", basedrop, p.transform.TransformPoint(OldWasteStand), basedrop + (Vector3.up * 1.2f),
            Quaternion.identity, new Vector3(8f, 4f, 8f));
    }

    private static bool Ground(BuildRenderer renderer, Vector3 from, float depth, out Vector3 point)
    {
        point = default!;
        // Hits are sorted nearest first, because RaycastAll returns them unordered. The first hit
        // that is not skipped decides the result.
        foreach (var hit in Physics.RaycastAll(from, Vector3.down, depth, -1, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
        {
            var c = hit.collider;
            if (c == null || c.gameObject.layer == 2) continue; // Ignore Raycast
            if (renderer?.Hit(c) != null) return false;          // a placed piece or furnishing stops it
            // Ground under any buildable item is refused rather than looked through.
            if (c.GetComponentInParent<BuildableItem>() != null) return false;
            // Characters are passed through, so a standing player or NPC does not hide the ground
            // below.
            if (c.GetComponentInParent<NPC>() != null || c.GetComponentInParent<Player>() != null) continue;
            // A normal's y below 0.7 is a slope steeper than about 45.6 degrees.
            if (hit.normal.y < 0.7f) return false;                 // too steep to stand on
            point = hit.point;
            return true;
        }
        // No usable hit within the depth means no ground.
        return false;
    }

    // Every other waste removal volume a ground spot must keep clear of: the game's own,
    // collected once, and those of the other custom bases.
    private List<TrashRemovalVolume>? _gameRemovers;
    private List<(Vector3 Centre, float Extent)> OtherRemovers(Property p)
    {
        // Filled on the first call and kept after that. Volumes named RemoverName belong to custom
        // bases and are collected fresh below instead.
        _gameRemovers ??= UnityEngine.Object.FindObjectsOfType<TrashRemovalVolume>().Where(v =>
            v != null && v.name != RemoverName).ToList();
        // Other bases' volumes are looked up by child name each call. Bases without one yield
        // null, which the loop drops.
        IEnumerable<TrashRemovalVolume> placed = _gameRemovers.Concat(Properties.Values.Where(other => other != p)
            .Select(other => other.transform.Find(RemoverName)?.GetComponent<TrashRemovalVolume>()));
        var list = new List<(Vector3 Centre, float Extent)>();
        foreach (var remover in placed)
            if (remover != null && remover.Collider != null && !remover.transform.IsChildOf(p.transform))
                list.Add((remover.transform.TransformPoint(remover.Collider.center), Vector3.Scale(remover.Collider.size, remover.transform.lossyScale).magnitude * 0.5f));
        return list;
    }

    // Moves the drop and stand points the cleaners walk to, and the volume that removes
    // the bags they leave, to the chosen spot.
    private static void PlaceWaste(Property p, WasteSpot spot)
    {
        var depot = p.DisposalArea;
        // A squared distance of 0.0025 is 5 cm. Smaller differences leave the points untouched, so
        // repeated placements do not rewrite them.
        if ((depot.TrashDropPoint.position - spot.Drop).sqrMagnitude > 0.0025f) depot.TrashDropPoint.position = spot.Drop;
        if ((depot.StandPoint.position - spot.Stand).sqrMagnitude > 0.0025f) depot.StandPoint.position = spot.Stand;
        var remover = Remover(p);
        remover.transform.SetPositionAndRotation(spot.Centre, spot.Turn);
        // The collider is recentred so that spot.Centre, given to the transform, is the volume's
        // centre.
        remover.Collider.center = Vector3.zero;
        remover.Collider.size = spot.Size;
    }

    private static TrashRemovalVolume Remover(Property p)
    {
        // This base's own volume is the child named RemoverName.
        var existing = p.transform.Find(RemoverName)?.GetComponent<TrashRemovalVolume>();
        if (existing != null) return existing;
        // Built inactive so the volume only wakes once its collider is set.
        var go = new GameObject(RemoverName);
        go.SetActive(false);
        // Layer 2 is skipped by Ground and left out of navigation collection, so the volume
        // neither blocks ground probes nor affects walking areas.
        go.layer = 2;
        go.transform.SetParent(p.transform, false);
        var box = go.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.enabled = false;
        var remover = go.AddComponent<TrashRemovalVolume>();
        // The collider is assigned before the object is activated.
        remover.Collider = box;
        remover.RemovalChance = 1f;
        go.SetActive(true);
        return remover;
    }

    // The builder's own base used to point cleaners at a corner of its floor. Trash bags
    // already left there are removed once, on the server, when the base gets a waste
    // spot elsewhere.
    private static int ClearOldWaste(BuilderMod mod, Property p)
    {
        var manager = NetworkSingleton<TrashManager>.Instance;
        // Returns 0 when there is no trash manager.
        if (manager == null) return 0;
        var origin = p.transform.TransformPoint(OldWasteDrop);
        // The trash list is read directly rather than through the game's own getter.
        var cleared = 0;
        // Iterates over a copy, so destroying bags does not change the sequence being looped over.
        foreach (var t in GameApi.TrashItemsOf(manager).ToArray())
        {
            if (t == null || t.TryCast<TrashBag>() == null) continue;
            var at = t.transform.position;
            // Only bags within 5 m horizontally and 3 m vertically of the old drop point go. A bag
            // 4 m away and 1 m up is removed; one 6 m away is kept.
            if (Vector3.ProjectOnPlane(at - origin, Vector3.up).magnitude > 5f || Math.Abs(at.y - origin.y) > 3f) continue;
            t.DestroyTrash();
            cleared++;
        }
        if (cleared > 0) mod.LoggerInstance.Msg($"Removed {cleared} trash bags that cleaners had left on {p.propertyName}'s floor.");
        return cleared;
    }

    /// <summary>Keeps one game property for every custom base of the world. The host creates
    /// and spawns it; a guest binds the one the host spawned at the base's anchor. Properties of
    /// bases that are gone are removed.</summary>
    internal void Apply(World world, bool host = true)
    {
        // Names are resolved for all bases at once, against the game's own property names, before
        // any base is bound.
        var names = SaveNames(world);
        // Only an anchor whose code is derived from its own Id counts as a base. Other anchors
        // sharing that code join it through the code in Footprint and RefreshBounds.
        var bases = world.Anchors.Where(a => a.PropertyCode == Code(a)).ToList();
        // Properties of bases that are gone are removed first. The keys are copied because Remove
        // edits the dictionary.
        foreach (var id in Properties.Keys.Where(id => bases.All(a => a.Id != id)).ToArray()) Remove(id, host);
        foreach (var a in bases)
        {
            // A destroyed property compares equal to null and is replaced like a missing one.
            if (!Properties.TryGetValue(a.Id, out var p) || p == null)
            {
                p = host ? Create(a) : Spawned(a);
                // A guest may not have received the host's property yet. Skipping it here lets a
                // later Apply bind it.
                if (p == null) continue;
                Properties[a.Id] = p;
            }
            // An incomplete property that still cannot be completed is left unbound and retried on
            // the next Apply.
            if (!Initialized(p) && !TryComplete(p)) continue;
            // Falls back to the anchor's own BaseName when no resolved name exists for this Id.
            Bind(p, a, names.TryGetValue(a.Id, out var name) ? name : a.BaseName);
            // The bounds are fitted again only when the world or the property changed.
            var key = (world, world.Revision, world.Pieces.Count, p.Pointer);
            if (!_bounded.TryGetValue(a.Id, out var fitted) || fitted != key)
            {
                RefreshBounds(p, world, a);
                _bounded[a.Id] = key;
            }
            var nob = p.NetworkObject;
            // Spawning only happens on a started server, and only once. IsSpawned stays true
            // afterwards.
            if (host && nob != null && !nob.IsSpawned && InstanceFinder.ServerManager?.Started == true)
                InstanceFinder.ServerManager.Spawn(nob);
        }
    }

    // A new property from the networked template, or a local one when there is no network.
    private static Property Create(Anchor a)
    {
        // EnsurePrefab leaves _prefab null without a network manager. A plain object with a new
        // Property then stands in for the copy.
        EnsurePrefab();
        var go = _prefab != null ? Object.Instantiate(_prefab.gameObject) : new GameObject();
        go.SetActive(false);
        // The name, which IsCustom and Spawned test, is given while the object is inactive, before
        // it is switched on.
        go.name = PrefabName + " " + a.PropertyCode;
        var p = go.GetComponent<Property>() ?? go.AddComponent<Property>();
        go.SetActive(true);
        return p;
    }

    // The property the host spawned for this base: an unbound custom one standing at the anchor.
    private Property? Spawned(Anchor a)
    {
        // A match must be a custom property not yet owned by this instance, and within 0.1 m of
        // the anchor (squared 0.01).
        var at = new Vector3(a.X, a.Y, a.Z);
        return Object.FindObjectsOfType<Property>().FirstOrDefault(p => p != null && IsCustom(p)
            && !p.gameObject.name.EndsWith("template") && !Properties.ContainsValue(p)
            && (p.transform.position - at).sqrMagnitude < 0.01f);
    }

    // Each worker with a locker waits beside it: the idle point of the worker's place in the
    // base's list becomes the waiting spot at the locker.
    internal void WaitAtLockers()
    {
        if (!InstanceFinder.IsServer) return;
        foreach (var property in Properties.Values)
        {
            if (property == null || property.Employees == null || property.EmployeeIdlePoints == null) continue;
            var workers = property.Employees.ToArray();
            // Worker i is paired with idle point i, and only as far as both lists reach. A worker
            // without a usable locker keeps the existing point.
            for (int i = 0; i < workers.Length && i < property.EmployeeIdlePoints.Length; i++)
                if (workers[i] != null && LockerSpot(property, workers[i], i) is { } spot) property.EmployeeIdlePoints[i] = spot;
        }
    }

    /// <summary>
    /// Counts the warps made by KeepOnWalkMaps over this instance's lifetime.
    /// </summary>
    internal int KeptOnWalkMaps { get; private set; }

    internal void KeepOnWalkMaps()
    {
        // Host only, and only for bases whose navigation is registered, so the restricted mask
        // always has something to walk on.
        if (!InstanceFinder.IsServer) return;
        foreach (var (id, property) in Properties)
        {
            if (property == null || property.Employees == null || !_nav.TryGetValue(id, out var data) || data.Count == 0) continue;
            // The base's own area, with some extra height; a worker outside it is left alone.
            var area = NavigationBounds(property);
            // Bounds.Expand adds to the size, so this adds another 2 m above and below
            // NavigationBounds' own margin.
            area.Expand(new Vector3(0f, 4f, 0f));
            // ToArray() first: the game may remove a fired worker from this list meanwhile.
            foreach (var npc in property.Employees.ToArray())
                try
                {
                    var agent = npc == null ? null : GameApi.AgentOf(npc.Movement);
                    if (agent == null || !agent.enabled || !agent.gameObject.activeInHierarchy) continue;
                    var filter = new NavMeshQueryFilter { agentTypeID = agent.agentTypeID, areaMask = 1 << WalkArea };
                    var pos = agent.transform.position;
                    // Tests the horizontal footprint only; height is checked through area.Contains
                    // below.
                    bool inside = pos.x >= area.min.x && pos.x <= area.max.x && pos.z >= area.min.z && pos.z <= area.max.z;
                    // A worker who is fired or outside horizontally is released. One who is inside
                    // horizontally but out of height, or not near this navigation, is instead sent
                    // to the navigation nearest the worker spawn point; only when that fails too
                    // is the worker released.
                    if (npc.Fired || !inside || (!area.Contains(pos) || !NavMesh.SamplePosition(pos, out var nav, 3f, filter))
                        && !(property.NPCSpawnPoint != null && NavMesh.SamplePosition(property.NPCSpawnPoint.position, out nav, 3f, filter)))
                    {
                        // The saved mask is restored only while the agent still carries exactly
                        // the restricted mask and a saved mask exists.
                        if (agent.areaMask == 1 << WalkArea && _ownAreas.Remove(agent.Pointer, out var saved)) agent.areaMask = saved;
                        continue;
                    }
                    // Restrict the worker to the base's own walking area, keeping their
                    // original mask so it can be restored once they leave.
                    if (agent.areaMask != 1 << WalkArea)
                    {
                        // The original mask is saved only when restricting for the first time, so
                        // a later call never saves the restricted mask over it.
                        _ownAreas[agent.Pointer] = agent.areaMask;
                        agent.areaMask = 1 << WalkArea;
                    }
                    // A worker who can already reach the nearest walkable point is never moved.
                    var path = new NavMeshPath();
                    // Warps only an agent that is off navigation or cannot complete a path to the
                    // chosen point.
                    if (agent.isOnNavMesh && agent.CalculatePath(nav.position, path) && path.status == NavMeshPathStatus.PathComplete) continue;
                    npc.Movement.Warp(nav.position);
                    KeptOnWalkMaps++;
                }
                catch (Exception exception)
                {
                    QuietFailure.Once("Keeping a worker on their base's walking area", exception);
                }
        }
    }

    // A waiting spot beside the first access point of a worker's home storage, on
    // walkable ground and facing away from the storage, kept as a child of the property.
    private static Transform? LockerSpot(Property property, Employee employee, int index)
    {
        // The locker is the storage entity above the worker's home. Without a first access point
        // there is no spot.
        var locker = employee.GetHome()?.GetComponentInParent<PlaceableStorageEntity>();
        var access = locker?.AccessPoints;
        if (locker == null || access == null || access.Length == 0 || access[0] == null) return null;
        var from = access[0].position;
        // Prefers the base's own walking area within 1 m, then any navigation within 1 m.
        if (!NavMesh.SamplePosition(from, out var nav, 1f, 1 << WalkArea)
            && !NavMesh.SamplePosition(from, out nav, 1f, NavMesh.AllAreas)) return null;
        var away = Vector3.ProjectOnPlane(from - locker.transform.position, Vector3.up);
        // The spot faces from the locker toward the access point. When the two are within 1 cm of
        // each other horizontally, the access point's own rotation is used.
        var rotation = away.sqrMagnitude > 1e-4f ? Quaternion.LookRotation(away) : access[0].rotation;
        // One spot per worker index, found by name and reused, so repeated calls do not add more
        // children.
        var name = "Worker locker wait " + index;
        var spot = property.transform.Find(name);
        if (spot == null)
        {
            var created = new GameObject(name);
            created.transform.SetParent(property.transform, false);
            spot = created.transform;
        }
        // Moved only when more than 5 cm or 1 degree away from the target.
        if ((spot.position - nav.position).sqrMagnitude > 0.0025f || Quaternion.Angle(spot.rotation, rotation) > 1f)
            spot.SetPositionAndRotation(nav.position, rotation);
        return spot;
    }

    // The area the base's workers may walk in: the property's bounds collider, four
    // metres wider on every side and two metres higher and lower.
    internal static Bounds NavigationBounds(Property property)
    {
        // Uses the collider's transform position and ignores its centre. This holds because
        // RefreshBounds sets that centre to zero.
        var c = property.propertyBoundsColliders[0];
        var area = new Bounds(c.transform.position, c.size);
        area.Expand(new Vector3(8f, 4f, 8f));
        return area;
    }

    // The terrain sampled on a 25 cm grid, with every cell left out that lies under a
    // floor, step, driveway or climb of this base, or under a deck resting on it.
    private static Mesh? GroundWithoutFloors(Bounds bounds, World world, Anchor anchor)
    {
        // Without terrain there is nothing to replace, and CollectPaths keeps its own terrain
        // sources.
        var terrains = Terrain.activeTerrains;
        if (terrains == null || terrains.Length == 0) return null;
        var floors = new List<(float MinX, float MinZ, float MaxX, float MaxZ, float Top, bool Solid)>();
        var views = BuilderMod.Instance?.Renderer?.Views;
        if (views != null)
            foreach (var piece in world.Pieces)
            {
                if (!(Rules.IsDeck(piece) || Rules.IsClimb(piece) || piece.Kind is PieceKind.EntranceSteps or PieceKind.Driveway)) continue;
                var owner = world.Anchors.FirstOrDefault(a => a.Id == piece.AnchorId);
                // Pieces count when their anchor is this one or shares its property code.
                if (owner == null || owner.Id != anchor.Id && owner.PropertyCode != anchor.PropertyCode) continue;
                // Only pieces with a rendered view supply colliders to cut out.
                if (!views.TryGetValue(piece.Id, out var view) || view.Root == null) continue;
                foreach (var collider in view.Root.GetComponentsInChildren<Collider>())
                {
                    if (collider == null || collider.isTrigger) continue;
                    var b = collider.bounds;
                    // Solid pieces cut their whole padded footprint. A deck cuts only ground close
                    // under it, with a wider 30 cm pad.
                    bool solid = !Rules.IsDeck(piece);
                    float pad = solid ? 0.05f : 0.3f;
                    floors.Add((b.min.x - pad, b.min.z - pad, b.max.x + pad, b.max.z + pad, b.max.y, solid));
                }
            }
        // Returning null here leaves the terrain in the sources untouched.
        if (floors.Count == 0) return null;

        // Grid points 25 cm apart, plus one extra. A 20 m wide area gives 82 points in x, covering
        // 81 cells or 20.25 m.
        int nx = Math.Max(2, (int)(bounds.size.x / 0.25f) + 2);
        int nz = Math.Max(2, (int)(bounds.size.z / 0.25f) + 2);
        var heights = new float[nx * nz];
        for (int row = 0; row < nz; row++)
            for (int col = 0; col < nx; col++)
            {
                float x = bounds.min.x + col * 0.25f;
                float z = bounds.min.z + row * 0.25f;
                // NaN marks a point no terrain covers. The first terrain containing the point
                // supplies its height.
                heights[row * nx + col] = float.NaN;
                foreach (var terrain in terrains)
                {
                    if (terrain == null || terrain.terrainData == null) continue;
                    var origin = terrain.transform.position;
                    var size = terrain.terrainData.size;
                    if (x < origin.x || z < origin.z || x > origin.x + size.x || z > origin.z + size.z) continue;
                    // SampleHeight is relative to the terrain, so the terrain's own height is
                    // added.
                    heights[row * nx + col] = terrain.SampleHeight(new Vector3(x, 0f, z)) + origin.y;
                    break;
                }
            }

        var verts = new List<Vector3>();
        var map = new int[nx * nz];
        // Adds a vertex only the first time a kept cell uses it. Points used by no kept cell never
        // enter the mesh.
        int Vertex(int dx, int dz)
        {
            int index = dz * nx + dx;
            if (map[index] < 0)
            {
                map[index] = verts.Count;
                verts.Add(new Vector3(bounds.min.x + dx * 0.25f, heights[index], bounds.min.z + dz * 0.25f));
            }
            return map[index];
        }
        // Runs before any call to Vertex, which relies on -1 meaning "not yet added".
        Array.Fill(map, -1);
        var triangles = new List<int>();
        for (int row = 0; row < nz - 1; row++)
            for (int col = 0; col < nx - 1; col++)
            {
                int i00 = row * nx + col, i10 = i00 + 1, i01 = i00 + nx, i11 = i01 + 1;
                // A cell with any corner off the terrain is dropped.
                if (float.IsNaN(heights[i00]) || float.IsNaN(heights[i10]) || float.IsNaN(heights[i01]) || float.IsNaN(heights[i11])) continue;
                float cx = bounds.min.x + (col + 0.5f) * 0.25f;
                float cz = bounds.min.z + (row + 0.5f) * 0.25f;
                float cy = (heights[i00] + heights[i10] + heights[i01] + heights[i11]) / 4f;
                // A deck removes a cell only when the cell's mean ground is above 10 cm below the
                // deck top. With a top of 1.0, ground at 0.95 is removed but ground at 0.5 stays
                // walkable under it.
                if (floors.Any(f => cx > f.MinX && cx < f.MaxX && cz > f.MinZ && cz < f.MaxZ && (f.Solid || cy > f.Top - 0.1f))) continue;
                int v00 = Vertex(col, row), v10 = Vertex(col + 1, row), v01 = Vertex(col, row + 1), v11 = Vertex(col + 1, row + 1);
                // Two triangles per cell, wound clockwise seen from above so the faces point up.
                triangles.AddRange(new[] { v00, v01, v10, v10, v01, v11 });
            }
        if (triangles.Count == 0) return null;

        var mesh = new Mesh { name = "BaseBuilder ground without floors" };
        // A 16-bit index cannot address more than 65535 vertices, so larger meshes switch to
        // 32-bit indices.
        if (verts.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
        mesh.vertices = verts.ToArray();
        mesh.triangles = triangles.ToArray();
        mesh.RecalculateBounds();
        return mesh;
    }

    // The sources the workers' walking area is built from: the colliders inside the
    // bounds, without doors, hanging furniture or nearby players, NPCs and vehicles,
    // and with the terrain replaced by the ground without floors where that exists.
    private static Il2CppSystem.Collections.Generic.List<NavMeshBuildSource> CollectPaths(Bounds bounds, World world, Anchor anchor, out Mesh? ground)
    {
        var sources = new Il2CppSystem.Collections.Generic.List<NavMeshBuildSource>();
        ground = null;
        // Brings collider positions up to date with recent transform changes before they are
        // gathered.
        Physics.SyncTransforms();
        var markups = new Il2CppSystem.Collections.Generic.List<NavMeshBuildMarkup>();
        foreach (var view in BuilderMod.Instance?.Renderer?.Views.Values ?? Enumerable.Empty<PieceView>())
        {
            // Door leaves are left out, so a closed door does not cut the walking area.
            if (view.Door != null) markups.Add(new NavMeshBuildMarkup { root = view.Door, ignoreFromBuild = true });
            if (view.RightDoor != null) markups.Add(new NavMeshBuildMarkup { root = view.RightDoor, ignoreFromBuild = true });
        }
        try
        {
            LiveFurnishings.Refresh();
            foreach (var item in LiveFurnishings.Items)
            {
                bool hangs = item != null && !item.IsDestroyed && FurnitureCatalog.PropMountOf(item.ItemInstance?.ID ?? "")
                    is FurnitureCatalog.PropMount.WallPeg or FurnitureCatalog.PropMount.Hanging;
                // Only hanging furniture within 1 m of the area (squared distance below 1) is left
                // out.
                if (hangs && bounds.SqrDistance(item.transform.position) < 1f)
                    markups.Add(new NavMeshBuildMarkup { root = item.transform, ignoreFromBuild = true });
            }
        }
        catch (Exception exception)
        {
            QuietFailure.Once("Leaving hanging furniture out of worker paths", exception);
        }

        // The area is passed by reference so the markup list inside the tuple grows in place.
        static void AddActor(Component? actor, ref (Bounds bounds, Il2CppSystem.Collections.Generic.List<NavMeshBuildMarkup> markups) area)
        {
            // Only actors within four metres of the area are left out.
            if (actor != null && area.bounds.SqrDistance(actor.transform.position) < 16f)
                area.markups.Add(new NavMeshBuildMarkup { root = actor.transform, ignoreFromBuild = true });
        }

        var pathArea = (bounds, markups);
        // Each actor group is guarded on its own, so a failure with one still leaves the others
        // excluded.
        try { foreach (var player in Player.PlayerList) AddActor(player, ref pathArea); }
        catch (Exception exception) { QuietFailure.Once("Leaving players out of worker paths", exception); }
        try { foreach (var npc in NPCManager.NPCRegistry) AddActor(npc, ref pathArea); }
        catch (Exception exception) { QuietFailure.Once("Leaving NPCs out of worker paths", exception); }
        try
        {
            var vehicles = NetworkSingleton<VehicleManager>.InstanceExists
                ? NetworkSingleton<VehicleManager>.Instance.AllVehicles : null;
            if (vehicles != null) foreach (var vehicle in vehicles) AddActor(vehicle, ref pathArea);
        }
        catch (Exception exception) { QuietFailure.Once("Leaving vehicles out of worker paths", exception); }
        // Gathers every physics collider in the area except layer 2, each marked with the walk
        // area.
        NavMeshBuilder.CollectSources(pathArea.bounds, ~(1 << 2), NavMeshCollectGeometry.PhysicsColliders,
            WalkArea, pathArea.markups, sources);
        try
        {
            ground = GroundWithoutFloors(bounds, world, anchor);
            if (ground != null)
            {
                // Walks backwards so RemoveAt does not shift entries that are still to be checked.
                for (int i = sources.Count - 1; i >= 0; i--) if (sources[i].shape == NavMeshBuildSourceShape.Terrain) sources.RemoveAt(i);
                sources.Add(new NavMeshBuildSource { shape = NavMeshBuildSourceShape.Mesh, sourceObject = ground, transform = Matrix4x4.identity, area = WalkArea });
            }
        }
        catch (Exception exception)
        {
            QuietFailure.Once("Leaving the ground under floors out of worker paths", exception);
            // On failure the terrain sources remain, and any mesh made is destroyed. The caller
            // owns a returned mesh and must destroy it after the build.
            if (ground != null) Object.Destroy(ground);
            ground = null;
        }
        return sources;
    }

    // The game's agent settings up to human size, built at a finer voxel size.
    private static IEnumerable<NavMeshBuildSettings> PathSettings()
    {
        // Lazy: the settings are read anew each time the sequence is enumerated.
        for (int i = 0; i < NavMesh.GetSettingsCount(); i++)
        {
            var settings = NavMesh.GetSettingsByIndex(i);
            // Agent types wider than 0.65 m in radius get no worker navigation.
            if (settings.agentRadius > 0.65f) continue;
            settings.overrideVoxelSize = true;
            // 7.5 cm voxels with 128-voxel tiles give 9.6 m tiles.
            settings.voxelSize = 0.075f;
            settings.overrideTileSize = true;
            settings.tileSize = 128;
            // Climb is raised to at least 0.2 m and slope to at least 40 degrees, never lowered.
            settings.agentClimb = Math.Max(settings.agentClimb, 0.2f);
            settings.agentSlope = Math.Max(settings.agentSlope, 40f);
            yield return settings;
        }
    }

    private void Register(string anchorId, IEnumerable<NavMeshData> built)
    {
        var instances = new List<NavMeshDataInstance>();
        var datas = new List<NavMeshData>();
        foreach (var source in built)
        {
            if (source == null) continue;
            var instance = NavMesh.AddNavMeshData(source);
            // Data that could not be added is destroyed at once and not kept.
            if (!instance.valid) { Object.Destroy(source); continue; }
            instances.Add(instance);
            datas.Add(source);
        }
        // Throws before touching the old navigation, so a failed rebuild keeps the last working
        // one.
        if (instances.Count == 0) throw new InvalidOperationException("Could not register worker navigation for the base.");
        // New data is added before the old is removed, so workers are never left without
        // navigation in between.
        if (_nav.Remove(anchorId, out var oldInstances))
            foreach (var instance in oldInstances) instance.Remove();
        if (_navData.Remove(anchorId, out var oldData))
            foreach (var oldSource in oldData) Object.Destroy(oldSource);
        _nav[anchorId] = instances;
        _navData[anchorId] = datas;
    }

    internal void RebuildPaths(Property property, World world, Anchor anchor)
    {
        // A scene with no agent settings has no navigation to build.
        if (NavMesh.GetSettingsCount() == 0) return; // Not a navigable map, then — nothing to draw either
        // Cancels any asynchronous build for the base, so it cannot register later over this one.
        CancelPaths(anchor.Id);
        var bounds = NavigationBounds(property);
        var sources = CollectPaths(bounds, world, anchor, out var ground);
        try
        {
            // ToList runs every build before Register is called.
            Register(anchor.Id, PathSettings()
                .Select(settings => NavMeshBuilder.BuildNavMeshData(settings, sources, bounds, Vector3.zero, Quaternion.identity)).ToList());
        }
        finally
        {
            // The ground mesh is only a build source and is destroyed even when registration
            // throws.
            if (ground != null) Object.Destroy(ground);
        }
    }

    // The same walking area built asynchronously. Starting a new build for a base
    // cancels the one already running for it.
    internal bool PathsPending => _pendingPaths.Count > 0 || _retiringPaths.Count > 0;

    /// <summary>
    /// Ordinal comparison on anchor Ids.
    /// </summary>
    private readonly Dictionary<string, PendingPaths> _pendingPaths = new(StringComparer.Ordinal);

    // Cancel() may return before NavMeshBuilder's worker has finished with the source
    // mesh. Keep the asynchronous operation and that mesh together until Unity says the
    // operation is genuinely done.
    private readonly List<(Mesh Mesh, List<AsyncOperation> Operations)> _retiringGround = new();
    /// <summary>
    /// One base's running builds, with the source list and ground mesh they read from, kept
    /// referenced until every build is done.
    /// </summary>
    private sealed class PendingPaths
    {
        internal Il2CppSystem.Collections.Generic.List<NavMeshBuildSource> Sources = null!;
        internal Mesh? Ground;
        internal readonly List<(NavMeshData Data, AsyncOperation Operation)> Builds = new();
    }
    /// <summary>
    /// Cancelled builds waiting to finish. Each keeps its source list referenced, and its data is
    /// destroyed in RetirePaths.
    /// </summary>
    private readonly List<(NavMeshData Data, AsyncOperation Operation, Il2CppSystem.Collections.Generic.List<NavMeshBuildSource> Sources)> _retiringPaths = new();

    /// <summary>
    /// "being built" while a build is pending, "ready" once navigation is registered, otherwise
    /// "missing".
    /// </summary>
    internal string PathState(string anchorId)
    {
        if (_pendingPaths.ContainsKey(anchorId)) return "being built";
        return _nav.TryGetValue(anchorId, out var i) && i.Count > 0 ? "ready" : "missing";
    }

    internal void StartPaths(Property property, World world, Anchor anchor)
    {
        if (NavMesh.GetSettingsCount() == 0) return;
        CancelPaths(anchor.Id);
        var bounds = NavigationBounds(property);
        var sources = CollectPaths(bounds, world, anchor, out var ground);
        var pending = new PendingPaths { Sources = sources, Ground = ground };
        foreach (var settings in PathSettings())
        {
            // One data object per agent type, filled asynchronously by the builder.
            var data = new NavMeshData(settings.agentTypeID) { name = "BaseBuilder worker navigation" };
            var operation = NavMeshBuilder.UpdateNavMeshDataAsync(data, settings, sources, bounds);
            // A build that could not start has its data destroyed and is left out.
            if (operation == null) { Object.Destroy(data); continue; }
            pending.Builds.Add((data, operation));
        }
        if (pending.Builds.Count == 0) throw new InvalidOperationException("Could not start worker navigation for the base.");
        // CancelPaths has already retired any earlier entry for this Id.
        _pendingPaths[anchor.Id] = pending;
    }

    // Registers every base whose builds have all finished and returns the bases whose
    // registration failed.
    internal List<string> FinishPaths()
    {
        // Cancelled builds are retired first, on every poll.
        RetirePaths();
        var failed = new List<string>();
        foreach (var entry in _pendingPaths.ToArray())
        {
            // A base is registered only when all its agent builds are done.
            if (entry.Value.Builds.Any(build => !build.Operation.isDone)) continue;
            // Removed before registering, so a failure is reported once through the returned list
            // rather than retried with the same data.
            _pendingPaths.Remove(entry.Key);
            try
            {
                Register(entry.Key, entry.Value.Builds.Select(build => build.Data));
            }
            catch (Exception exception)
            {
                failed.Add(entry.Key);
                BuilderMod.Instance?.LoggerInstance.Warning("Worker navigation build failed and will retry: " + exception.Message);
            }
            finally
            {
                // The ground mesh is destroyed after registration, whether it succeeded or not.
                if (entry.Value.Ground != null) Object.Destroy(entry.Value.Ground);
            }
        }
        return failed;
    }

    private void CancelPaths(string anchorId)
    {
        if (!_pendingPaths.Remove(anchorId, out var old)) return;
        var operations = new List<AsyncOperation>();
        foreach (var build in old.Builds)
        {
            // A finished build's data is destroyed now; a running one is cancelled and retired.
            if (build.Operation.isDone) { Object.Destroy(build.Data); continue; }
            // Errors from Cancel are ignored, so the build is still retired and its data destroyed
            // once it reports done.
            try { NavMeshBuilder.Cancel(build.Data); } catch { }
            _retiringPaths.Add((build.Data, build.Operation, old.Sources));
            operations.Add(build.Operation);
        }
        if (old.Ground == null) return;
        // Without running operations the ground mesh can go at once. Otherwise it waits for all of
        // them.
        if (operations.Count == 0) { Object.Destroy(old.Ground); return; }
        _retiringGround.Add((old.Ground, operations));
    }

    // Cancellation is asynchronous as well: the operation may still be consulting its
    // source mesh after Cancel returns. Keep the build result and the generated mesh
    // referenced together until Unity reports that the worker has finished.
    private void RetirePaths()
    {
        // Backwards, so RemoveAt keeps the remaining indices valid.
        for (int i = _retiringPaths.Count - 1; i >= 0; i--)
        {
            if (!_retiringPaths[i].Operation.isDone) continue;
            Object.Destroy(_retiringPaths[i].Data);
            _retiringPaths.RemoveAt(i);
        }
        for (int i = _retiringGround.Count - 1; i >= 0; i--)
        {
            // A mesh is destroyed only when every operation that read it is done.
            if (!_retiringGround[i].Operations.All(o => o.isDone)) continue;
            Object.Destroy(_retiringGround[i].Mesh);
            _retiringGround.RemoveAt(i);
        }
    }

    internal bool CanRemove(string anchorId, out string reason)
    {
        reason = "";
        // A base without a property has nothing that blocks removal.
        if (!Properties.TryGetValue(anchorId, out var p)) return true;
        if (p.Employees.Count > 0) { reason = "Transfer or dismiss this base's workers before removing its last piece."; return false; }
        if (p.BuildableItems.Count > 0) { reason = "Remove this base's equipment before its last piece."; return false; }
        return true;
    }

    // The host despawns a spawned base through FishNet, which removes it for every
    // client too. A client leaves a spawned base to the host and only destroys one that
    // was never spawned.
    private void Remove(string id, bool host)
    {
        // Everything below is keyed by this Id, so an unknown Id changes nothing.
        if (!Properties.Remove(id, out var property)) return;
        // The game's static lists are cleared even when the property object is already destroyed.
        Property.Properties.Remove(property);
        Property.OwnedProperties.Remove(property);
        Property.UnownedProperties.Remove(property);
        CancelPaths(id);
        _bounded.Remove(id);
        if (_nav.Remove(id, out var instances)) foreach (var instance in instances) instance.Remove();
        if (_navData.Remove(id, out var datas)) foreach (var source in datas) Object.Destroy(source);
        // A destroyed property has nothing left to despawn or destroy.
        if (property == null) return;
        if (property.WorldspaceUIContainer != null) Object.Destroy(property.WorldspaceUIContainer.gameObject);
        var nob = property.NetworkObject;
        // The host despawns a spawned property while its server runs. Otherwise the host destroys
        // the object outright, and a guest destroys it only when it was never spawned.
        if (host && nob != null && nob.IsSpawned && InstanceFinder.ServerManager?.Started == true)
            InstanceFinder.ServerManager.Despawn(nob, new Il2CppSystem.Nullable<DespawnType>(DespawnType.Destroy));
        else if (host || nob == null || !nob.IsSpawned) Object.Destroy(property.gameObject);
    }

    public void Dispose()
    {
        // With no lobby, removal runs as a guest.
        foreach (var id in Properties.Keys.ToArray()) Remove(id, Lobby.Instance?.IsHost ?? false);
        foreach (var id in _pendingPaths.Keys.ToArray()) CancelPaths(id);
        // Builds still running at this point stay in the retiring lists.
        RetirePaths();
    }

    /// <summary>
    /// Starting 60 s in the past lets the first attempt warn: realtimeSinceStartup is never
    /// negative, so the difference is at least 60 s.
    /// </summary>
    private static float _lastCompleteWarning = -60f;

    // Finishes a custom base whose initialization had not completed, warning at most
    // once every thirty seconds.
    private static bool TryComplete(Property p)
    {
        // The warning time is reset on every attempt that may warn, whether it succeeds or fails.
        bool mayWarn = Time.realtimeSinceStartup - _lastCompleteWarning >= 30f;
        if (mayWarn) _lastCompleteWarning = Time.realtimeSinceStartup;
        try
        {
            Initialize(p);
            if (mayWarn) BuilderMod.Instance?.LoggerInstance.Warning(
                "Completed a custom base whose spawn-time initialization had not finished: " + p.gameObject.name);
            return true;
        }
        catch (Exception exception)
        {
            if (mayWarn) BuilderMod.Instance?.LoggerInstance.Error("Custom base initialization will retry: " + exception);
            return false;
        }
    }

    // A base of this mod is told apart by its object name.
    internal static bool IsCustom(Property p)
    {
        // Ordinal prefix match on the object name.
        return p != null && p.gameObject.name.StartsWith(PrefabName, StringComparison.Ordinal);
    }

    /// <summary>
    /// Guid.Parse throws a FormatException for an Id that is not a GUID.
    /// </summary>
    internal static string Code(Anchor a) => Prefix + Guid.Parse(a.Id).ToString("N");

    private static Dictionary<string, string> SaveNames(World world)
    {
        // The game's names are gathered first; GameNames also hands them to Rules.
        var names = GameNames();
        var mine = world.Anchors.Where(a => a.PropertyCode == Code(a)).Select(a => (a.Id, a.BaseName));
        return PropertySaveNames.Unique(mine, names);
    }

    private static void Bind(Property p, Anchor a, string name)
    {
        p.propertyCode = a.PropertyCode;
        p.propertyName = name;
        p.IsOwned = true;
        // The container is renamed to match the code, which is the name Initialize looks for.
        p.WorldspaceUIContainer.gameObject.name = "Worldspace management UI " + p.propertyCode;
        p.Container.SetProperty(p);
        // Adds to the game's property and owned lists only when missing, and takes the property
        // out of the unowned list.
        if (!Property.Properties.Contains(p)) Property.Properties.Add(p);
        Property.UnownedProperties.Remove(p);
        if (!Property.OwnedProperties.Contains(p)) Property.OwnedProperties.Add(p);
        // The property stands at the anchor, and its child points move with it.
        p.gameObject.transform.position = new Vector3(a.X, a.Y, a.Z);
    }

    // Fits the property's bounds collider around every piece of the base, and moves the
    // worker spawn and idle points onto the ground-level deck nearest the anchor.
    private static void RefreshBounds(Property p, World w, Anchor a)
    {
        // Includes inactive containers, so every contents container points at this property.
        foreach (var contents in p.GetComponentsInChildren<PropertyContentsContainer>(true))
            contents._Property_k__BackingField = p;
        ActivateContents(p);
        // The base's own anchor and every anchor sharing its code.
        var anchors = w.Anchors.Where(x => x.Id == a.Id || x.PropertyCode == a.PropertyCode).ToDictionary(x => x.Id);
        var pieces = w.Pieces.Where(piece => anchors.ContainsKey(piece.AnchorId)).ToArray();
        // Without pieces the collider is left as it was, after activation.
        if (pieces.Length == 0) return;
        // Starts from the anchor's own cell, so the box always covers the anchor.
        var box = new Bounds(new Vector3(a.X, a.Y + 1.5f, a.Z), new Vector3(4f, 3f, 4f));
        foreach (var piece in pieces)
        {
            var origin = anchors[piece.AnchorId];
            var (x, y, z) = Rules.Position(origin, piece);
            bool sideways = ((origin.Rotation + piece.Rotation) & 1) != 0;
            // A delivery spot takes 5 x 8 m, turned to 8 x 5 m on odd quarter turns; every other
            // piece takes a 4 x 4 m cell.
            box.Encapsulate(new Bounds(new Vector3(x, y + 1.5f, z), piece.Kind == PieceKind.DeliverySpot
                ? sideways ? new Vector3(8f, 3f, 5f) : new Vector3(5f, 3f, 8f)
                : new Vector3(4f, 3f, 4f)));
        }
        foreach (var piece in pieces.Where(Rules.IsGroundSupport)) box.Encapsulate(Support(anchors[piece.AnchorId], piece));
        var bounds = p.propertyBoundsColliders[0];
        // The collider sits 0.5 m below the box centre and is 0.3, 1.3 and 0.3 m larger. A box
        // from 0 to 3 m high gives a centre at 1.0 m and a height of 4.3 m, spanning -1.15 to 3.15
        // m.
        bounds.transform.position = box.center - Vector3.up * 0.5f;
        bounds.size = box.size + new Vector3(0.3f, 1.3f, 0.3f);
        bounds.center = Vector3.zero;
        // The entry is this anchor's ground-level deck nearest the anchor horizontally.
        var entry = pieces.Where(x => x.AnchorId == a.Id && x.Level == 0 && Rules.IsDeck(x))
            .OrderBy(x =>
            {
                var (px, _, pz) = Rules.Position(a, x);
                return (px - a.X) * (px - a.X) + (pz - a.Z) * (pz - a.Z);
            })
            .FirstOrDefault();
        if (entry != null && p.NPCSpawnPoint != null)
        {
            var (ex, ey, ez) = Rules.Position(a, entry);
            // Placed 0.1 m above the deck, in the property's local space.
            var local = p.transform.InverseTransformPoint(new Vector3(ex, ey + 0.1f, ez));
            p.NPCSpawnPoint.localPosition = local;
            if (p.EmployeeIdlePoints != null)
                for (int i = 0; i < p.EmployeeIdlePoints.Length; i++)
                {
                    if (p.EmployeeIdlePoints[i] == null) continue;
                    var spot = WorkerLimits.IdleSpot(i);
                    // Each idle point keeps WorkerLimits' offset for its index, measured from the
                    // new spawn point.
                    p.EmployeeIdlePoints[i].localPosition = local + new Vector3(spot.X, 0f, spot.Z);
                }
        }
    }

    internal static void ActivateContents(Property p)
    {
        // Marks the base owned and not culled, then shows its contents and every culled item.
        p.IsOwned = true;
        p.IsContentCulled = false;
        p.gameObject.SetActive(true);
        if (p.Container != null)
        {
            p.Container._Property_k__BackingField = p;
            p.Container.gameObject.SetActive(true);
        }
        if (p.BuildableItems != null)
            foreach (var item in p.BuildableItems)
                if (item != null && item.IsCulled) item.SetCulled(false);
    }

    // A hidden, networked property template registered as a spawnable prefab, so
    // FishNet can spawn custom bases.
    internal static void EnsurePrefab()
    {
        var manager = InstanceFinder.NetworkManager;
        // No network manager, or no spawnable prefab list yet: nothing to register with.
        if (manager?.SpawnablePrefabs == null) return;
        if (_prefab == null)
        {
            // A new template resets the cache, so it is always searched for and registered.
            _prefabCollection = IntPtr.Zero;
            _prefabCount = -1;
            var go = new GameObject("BaseBuilder Property template");
            go.SetActive(false);
            // Hidden, not saved, and kept across scene loads. Its inactive state carries over to
            // copies made by Create.
            go.hideFlags = HideFlags.HideAndDontSave;
            Object.DontDestroyOnLoad(go);
            _prefab = go.AddComponent<NetworkObject>();
            _prefab.SetIsNetworked(true);
            _prefab._initializeOrder = -128;
            var behaviour = go.AddComponent<Property>();
            // The template has one network behaviour, the Property, at component index 0.
            _prefab._networkBehaviours = new Il2CppReferenceArray<NetworkBehaviour>(new NetworkBehaviour[] { behaviour });
            behaviour._networkObjectCache = _prefab;
            behaviour.ComponentIndex = 0;
            _prefab.InitializeNetworkBehavioursIfDisabled();
        }
        var list = manager.SpawnablePrefabs;
        // Neither the list's address nor its count alone is trusted: the prefab is looked
        // for in the list before it is added again.
        var count = list.GetObjectCount();
        // The same list at the same count is taken to still hold the template.
        if (_prefabCollection == list.Pointer && _prefabCount == count) return;
        for (int i = 0; i < count; i++)
        {
            // Found already present: only the cache is updated, and the template is not added a
            // second time.
            if (list.GetObject(true, i)?.Pointer == _prefab.Pointer)
            {
                _prefabCollection = list.Pointer;
                _prefabCount = count;
                return;
            }
        }
        list.AddObject(_prefab, false);
        _prefabCollection = list.Pointer;
        // The count is read again after adding, so the next call takes the fast path.
        _prefabCount = list.GetObjectCount();
    }

    // Every field the game's property code expects is created here, so a custom base
    // never hands the game a missing collection, point or area.
    internal static void Initialize(Property p)
    {
        // Reuses a child with the same name, so repeated calls never duplicate objects.
        GameObject Child(string name)
        {
            var existing = p.transform.Find(name);
            if (existing != null) return existing.gameObject;
            var go = new GameObject(name);
            go.transform.SetParent(p.transform, false);
            return go;
        }

        Transform Point(string name, Vector3 pos)
        {
            var go = Child(name);
            go.transform.localPosition = pos;
            return go.transform;
        }

        if (string.IsNullOrEmpty(p.propertyName)) p.propertyName = "Custom Base";
        // A placeholder until Bind sets the real code.
        if (string.IsNullOrEmpty(p.propertyCode)) p.propertyCode = "bb_unbound"; // Binding replaces this for a real base
        p.OwnedByDefault = false;
        p.IsOwned = true;
        p.Price = 0f;
        p.EmployeeCapacity = BuilderBalance.EmployeeCapacity;
        p.IsOwnedVariable = "";
        p.ContentCullingEnabled = false;
        p.IsContentCulled = false;

        // Each collection is created only when missing; existing contents are kept.
        p.ObjectsToCull ??= new Il2CppReferenceArray<GameObject>(0);
        p.Employees ??= new Il2CppSystem.Collections.Generic.List<Employee>();
        p.BuildableItems ??= new Il2CppSystem.Collections.Generic.List<BuildableItem>();
        p.Configurables ??= new Il2CppSystem.Collections.Generic.List<IConfigurable>();
        p.Grids ??= new Il2CppSystem.Collections.Generic.List<Grid>();
        p.Switches ??= new Il2CppSystem.Collections.Generic.List<ModularSwitch>();
        p.Toggleables ??= new Il2CppSystem.Collections.Generic.List<InteractableToggleable>();
        p.LoadingDocks ??= new Il2CppReferenceArray<LoadingDock>(0);
        p.LocalExtraFiles ??= new Il2CppSystem.Collections.Generic.List<string>();
        p.LocalExtraFolders ??= new Il2CppSystem.Collections.Generic.List<string>();
        p.savedObjectPaths ??= new Il2CppSystem.Collections.Generic.List<string>();
        p.savedEmployeePaths ??= new Il2CppSystem.Collections.Generic.List<string>();
        p.onThisPropertyAcquired ??= new UnityEvent();

        // The second call to Child finds the object the first one created, so only one "Contents"
        // child exists.
        var container = p.Container ?? (p.Container =
            Child("Contents").GetComponent<PropertyContentsContainer>() ?? Child("Contents").AddComponent<PropertyContentsContainer>());
        container.SetProperty(p);

        if (p.BoundingBox == null || p.propertyBoundsColliders == null || p.propertyBoundsColliders.Length == 0 || p.propertyBoundsColliders[0] == null)
        {
            var array = p.propertyBoundsColliders;
            var existing = array != null && array.Length > 0 ? array[0] : null;
            // The collider goes on the BoundingBox object, else on the existing collider's object,
            // else on a new "Bounds" child.
            var collider = p.BoundingBox != null ? p.BoundingBox : existing != null ? existing.gameObject : Child("Bounds");
            collider.layer = 2; // Ignore Raycast
            existing ??= collider.GetComponent<BoxCollider>() ?? collider.AddComponent<BoxCollider>();
            existing.isTrigger = true;
            existing.enabled = true;
            p.BoundingBox = collider;
            // Creates a one-element array when none exists; otherwise only slot 0 is replaced.
            if (array == null || array.Length == 0) p.propertyBoundsColliders = new Il2CppReferenceArray<BoxCollider>(new[] { existing });
            else array[0] = existing;
        }
        if (p.SpawnPoint == null) p.SpawnPoint = Point("Spawn", new Vector3(0f, 0.1f, 0f));
        if (p.InteriorSpawnPoint == null) p.InteriorSpawnPoint = p.SpawnPoint;
        if (p.NPCSpawnPoint == null) p.NPCSpawnPoint = Point("Worker spawn", new Vector3(0f, 0.1f, 0f));
        // Grows the list to at least 20 points, keeping any existing ones in their slots.
        if (p.EmployeeIdlePoints == null || p.EmployeeIdlePoints.Length < 20)
        {
            var idle = new Il2CppReferenceArray<Transform>(20);
            for (int i = 0; p.EmployeeIdlePoints != null && i < p.EmployeeIdlePoints.Length; i++)
                idle[i] = p.EmployeeIdlePoints[i];
            p.EmployeeIdlePoints = idle;
        }
        for (int i = 0; i < p.EmployeeIdlePoints.Length; i++)
        {
            // Empty slots get new children at WorkerLimits' offset for that index, 0.1 m up.
            if (p.EmployeeIdlePoints[i] == null)
            {
                var spot = WorkerLimits.IdleSpot(i);
                p.EmployeeIdlePoints[i] = Point("Worker idle " + i, new Vector3(spot.X, 0.1f, spot.Z));
            }
        }

        if (p.WorldspaceUIContainer == null)
        {
            var name = "Worldspace management UI " + p.propertyCode;
            // Looks under the management canvas first, then under the property, before making a
            // new child.
            var existingUi = ManagementWorldspaceCanvas.Instance?.Canvas?.transform.Find(name) ?? p.transform.Find(name);
            var ui = existingUi != null ? existingUi.gameObject : Child("Worldspace management UI");
            p.WorldspaceUIContainer = ui.GetComponent<RectTransform>() ?? ui.AddComponent<RectTransform>();
        }

        if (p.DisposalArea == null)
        {
            var waste = Child("Waste disposal");
            p.DisposalArea = waste.GetComponent<PropertyDisposalArea>() ?? waste.AddComponent<PropertyDisposalArea>();
        }
        // New disposal points start at the old floor corner until PlaceWasteSpots moves them.
        if (p.DisposalArea.StandPoint == null) p.DisposalArea.StandPoint = Point("Waste worker", OldWasteStand);
        if (p.DisposalArea.TrashDropPoint == null) p.DisposalArea.TrashDropPoint = Point("Waste drop", OldWasteDrop);
    }

    /// <summary>
    /// True only when every field Initialize fills is set. Apply uses it to decide whether
    /// TryComplete must run. Unlike Initialize, it accepts any non-empty idle point array.
    /// </summary>
    internal static bool Initialized(Property p) =>
        p.Container != null && p.BoundingBox != null && p.propertyBoundsColliders != null
        && p.propertyBoundsColliders.Length > 0 && p.propertyBoundsColliders[0] != null
        && p.SpawnPoint != null && p.InteriorSpawnPoint != null && p.NPCSpawnPoint != null
        && p.EmployeeIdlePoints != null && p.EmployeeIdlePoints.Length > 0 && p.EmployeeIdlePoints.All(point => point != null)
        && p.WorldspaceUIContainer != null && p.DisposalArea != null && p.DisposalArea.StandPoint != null && p.DisposalArea.TrashDropPoint != null
        && p.Employees != null && p.BuildableItems != null && p.Configurables != null && p.Grids != null
        && p.Switches != null && p.Toggleables != null && p.LoadingDocks != null && p.savedObjectPaths != null
        && p.savedEmployeePaths != null && p.ObjectsToCull != null && p.LocalExtraFiles != null
        && p.LocalExtraFolders != null && p.onThisPropertyAcquired != null;

    // The names of the game's own properties, also handed to the rules.
    internal static List<string> GameNames()
    {
        // Custom bases and blank names are left out.
        var names = new List<string>();
        foreach (var other in Property.Properties)
            if (other != null && !IsCustom(other) && !string.IsNullOrWhiteSpace(other.propertyName)) names.Add(other.propertyName);
        // Every call also replaces the name list used by Rules.
        Rules.GameNames = names;
        return names;
    }
}
