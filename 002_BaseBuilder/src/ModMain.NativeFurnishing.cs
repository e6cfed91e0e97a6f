/*
 * Gatekeeps native grid and wall furnishing placements, moves and removals on custom base pieces,
 * and on vanilla properties when a placement is off-grid or validation is requested. Incoming RPC
 * handlers bracket their work with Enter and Exit, so the thread-static reading flag and sender
 * decide whether the acting player is the remote sender or the local player. GridRpc and
 * SurfaceRpc look up the support and call ValidateGrid or ValidateSurface, which run permission,
 * ownership, distance, footprint and physics-overlap checks. A rejected request despawns the
 * sender's own uninitialized prediction and reports the reason through Reject.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Il2CppFishNet.Connection;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Tiles;
using MelonLoader;
using UnityEngine;

namespace BaseBuilder;

/// Validates native furnishing placements, removals and RPCs on custom bases.
internal static partial class NativeFurnishingAuthority
{
    /// <summary>
    /// Thread-static so each thread has its own RPC context; while _reading is set, Actor resolves
    /// the player from _sender instead of using the local player.
    /// </summary>
    [ThreadStatic] private static bool _reading;
    [ThreadStatic] private static NetworkConnection? _sender;
    /// <summary>
    /// Diagnostic budget state: the counter resets whenever the mod's session id differs from the
    /// stored one.
    /// </summary>
    private static string _traceSession = "";
    private static int _nativeTraces;

    /// <summary>
    /// Snapshot of the outer context so nested Enter calls can be unwound.
    /// </summary>
    internal readonly record struct Scope(bool Reading, NetworkConnection? Sender);
    /// <summary>
    /// Callers keep the returned scope and hand it to Exit, which restores the outer reading flag
    /// and sender rather than clearing them.
    /// </summary>
    internal static Scope Enter(NetworkConnection? sender)
    {
        var previous = new Scope(_reading, _sender);
        _reading = true;
        _sender = sender;
        return previous;
    }
    internal static void Exit(Scope previous)
    {
        _reading = previous.Reading;
        _sender = previous.Sender;
    }
    internal static bool IsReading => _reading;

    /// Logs a limited number of native furnishing diagnostics per session for custom supports and properties.
    internal static void TraceNative(string phase, BuildableItem target, ItemInstance? instance, string? support, string? guid, NetworkConnection? sender = null)
    {
        // Every exception is swallowed so a diagnostic can never abort the placement path that
        // called it.
        try
        {
            support ??= FurnishingPermissions.Support(target);
            // Only custom supports, whether passed in or recorded on the target, or custom parent
            // properties are traced.
            if (!IsCustomSupport(support) && !IsCustomSupport(FurnishingPermissions.Support(target))
                && !CustomProperties.IsCustom(target.ParentProperty)) return;
            var mod = BuilderMod.Instance;
            // Nothing is traced during loading, or on the host for its own actions (no sender, or
            // the local client's connection).
            if (mod == null || LoadManager.Instance?.IsLoading == true
                || mod.IsHost && (sender == null || sender.IsLocalClient)) return;
            if (_traceSession != mod.SessionId) { _traceSession = mod.SessionId; _nativeTraces = 0; }
            // At most 24 traces per session.
            if (_nativeTraces >= 24) return;
            _nativeTraces++;
            var networked = target.NetworkObject;
            var rootCache = target.gameObject.GetComponent<NetworkObject>();
            // True when the target itself is registered among its network object's behaviours,
            // compared by native pointer.
            var behaviours = networked?._networkBehaviours?.ToArray().Any(b =>
                b != null && b.Pointer == target.Pointer) == true;
            mod.Note($"Native furnishing {phase}: item={instance?.ID ?? target.ItemInstance?.ID}, guid={guid ?? target.GUID.ToString()}, support={support}, objectId={networked?.ObjectId}, sender={sender?.ClientId}, initialized={target.Initialized}, locallyBuilt={target._locallyBuilt}, spawned={networked?.IsSpawned}, clientInitialized={target.IsClientInitialized}, serverInitialized={target.IsServerInitialized}, clientCallback={target.OnStartClientCalled}, rootCache={networked != null && rootCache != null && networked.Pointer == rootCache.Pointer}, behaviourBound={behaviours}, component={target.ComponentIndex}, serverRpcs={target._serverRpcDelegates?.Count}.");
        }
        catch { }
    }
    /// <summary>
    /// Maps any integer into 0..359, including negatives: -90 becomes (-90 + 360) % 360 = 270, and
    /// 450 becomes 90.
    /// </summary>
    private static int NormalizedRotation(int rotation) => ((rotation % 360) + 360) % 360;
    /// <summary>
    /// Only right-angle rotations can match: -90 and 270 are equal, but 45 and 45 are not, because
    /// 45 is not a multiple of 90.
    /// </summary>
    private static bool SameRotation(int a, int b) =>
        a % 90 == 0 && b % 90 == 0 && NormalizedRotation(a) == NormalizedRotation(b);

    /// <summary>
    /// Custom means the support resolves to a piece whose anchor exists in the current state.
    /// </summary>
    internal static bool IsCustomSupport(string? support) => Custom(support, out _, out _);

    /// Resolves the property that owns a floor grid.
    internal static Il2CppScheduleOne.Property.Property? GridProperty(Grid grid) =>
        grid.ParentProperty ?? grid.GetComponentInParent<Il2CppScheduleOne.Property.PropertyContentsContainer>()?.Property
        ?? grid.GetComponentInParent<Il2CppScheduleOne.Property.Property>();

    /// Resolves the property that owns a wall surface.
    internal static Il2CppScheduleOne.Property.Property? SurfaceProperty(Il2CppScheduleOne.Building.Surface surface) =>
        surface.ParentProperty ?? surface.GetComponentInParent<Il2CppScheduleOne.Property.PropertyContentsContainer>()?.Property
        ?? surface.GetComponentInParent<Il2CppScheduleOne.Property.Property>();

    /// Caches a GUID-to-piece index that is rebuilt when the world, its revision or its piece count changes.
    private static readonly System.Collections.Generic.Dictionary<System.Guid, Piece> PieceIndex = new();
    /// <summary>
    /// Sentinels that cannot match a real world, so the first lookup rebuilds the index.
    /// </summary>
    private static int _indexedRevision = int.MinValue, _indexedCount = -1;
    internal static Piece? SupportPiece(string? support)
    {
        // Non-GUID text and the empty GUID resolve to no piece.
        if (!System.Guid.TryParse(support, out var supportId) || supportId == System.Guid.Empty) return null;
        var world = BuilderMod.Instance?.State;
        if (world == null) return null;
        // A different world object, a new revision or a changed piece count triggers a full
        // rebuild of the index.
        if (!ReferenceEquals(_indexedWorld, world) || _indexedRevision != world.Revision || _indexedCount != world.Pieces.Count)
        {
            PieceIndex.Clear();
            foreach (var piece in world.Pieces)
            {
                // Pieces with unparsable ids are skipped; TryAdd keeps the first piece when ids
                // collide.
                if (!System.Guid.TryParse(piece.Id, out var pieceId)) continue;
                PieceIndex.TryAdd(pieceId, piece);
                // A piece with ceiling surfaces is also reachable through its ceiling surface id,
                // so roof-mounted furnishings resolve to the same piece.
                if (CeilingSurfaces.Has(piece) &&
                    System.Guid.TryParse(CeilingSurfaces.Id(piece.Id), out var roofId))
                    PieceIndex.TryAdd(roofId, piece);
            }
            _indexedWorld = world;
            _indexedRevision = world.Revision;
            _indexedCount = world.Pieces.Count;
        }
        return PieceIndex.TryGetValue(supportId, out var found) ? found : null;
    }
    private static World? _indexedWorld;

    /// <summary>
    /// Outside an RPC and before the game finishes loading, placements are save restoration and
    /// skip validation.
    /// </summary>
    private static bool Restoring => !_reading && LoadManager.Instance?.IsGameLoaded != true;
    /// <summary>
    /// During an RPC the sender must be authenticated, active and valid, and is matched to a player
    /// by owner ClientId; an unmatched sender yields null, which the checks treat as not ready.
    /// </summary>
    private static Player? Actor()
    {
        if (_reading)
        {
            if (_sender?.Authenticated != true || !_sender.IsActive || !_sender.IsValid) return null;
            return Player.PlayerList.ToArray().FirstOrDefault(p =>
                p != null && p.Owner != null && p.Owner.ClientId == _sender.ClientId);
        }
        return Player.Local;
    }

    private static bool Custom(string? support, out Piece? piece, out Anchor? anchor)
    {
        var mod = BuilderMod.Instance;
        piece = SupportPiece(support);
        var anchorId = piece?.AnchorId;
        anchor = anchorId == null ? null : mod?.State.Anchors.FirstOrDefault(a => a.Id == anchorId);
        return piece != null && anchor != null;
    }

    /// <summary>
    /// Vanilla supports and restoration pass immediately; the remaining checks run in order, and
    /// the first failure supplies the reason.
    /// </summary>
    private static bool Allowed(string? support, string action, Vector3 position, out string reason)
    {
        reason = "";
        if (!Custom(support, out _, out var anchor) || Restoring) return true;
        var mod = BuilderMod.Instance;
        var actor = Actor();
        if (LoadManager.Instance?.IsGameLoaded != true || LoadManager.Instance.IsLoading)
        { reason = "Wait until the base and native game finish loading."; return false; }
        if (SaveManager.Instance?.IsSaving == true)
        { reason = "Wait until the host finishes saving."; return false; }
        if (mod?.WorldReady != true || actor == null)
        { reason = "The player's base session is not ready."; return false; }
        // The host's local player is flagged to BasePermissions.Allows as the host.
        if (!BasePermissions.Allows(anchor, actor.PlayerCode, action, actor.IsLocalPlayer && mod.IsHost))
        { reason = "The base owner has not granted permission for this action."; return false; }
        // Compared squared: the actor must be within 25 m (625 squared) of the position.
        if ((actor.transform.position - position).sqrMagnitude > 25f * 25f)
        { reason = "Move closer to this base before furnishing it."; return false; }
        return true;
    }

    internal static bool ValidateGrid(ItemInstance instance, Grid grid, Vector2 origin, int rotation,
        GridItem? target, out string reason, bool validateVanilla = false)
    {
        reason = "";
        var support = grid?.GUID.ToString();
        // A fractional origin forces vanilla validation even on vanilla floors.
        var fractional = FreeFurnishingPlacement.HasFraction(origin);
        validateVanilla |= fractional;
        var customSupport = Custom(support, out _, out _);
        if ((!validateVanilla && !customSupport) || Restoring) return true;
        if (grid == null) { reason = "The supporting floor is unavailable."; return false; }
        // Checked before the footprint loop because the origin is later truncated with (int).
        if (!FreeFurnishingPlacement.CoordinatesValid(origin, rotation))
        { reason = "Invalid furniture placement coordinates."; return false; }
        var definition = instance?.Definition?.TryCast<BuildableItemDefinition>();
        // Both footprint axes must be within 1..64 tiles.
        if (definition?.BuiltItem?.TryCast<GridItem>() is not { } pattern || pattern.FootprintX is < 1 or > 64 || pattern.FootprintY is < 1 or > 64)
        { reason = "The furniture has no compatible native footprint."; return false; }
        // The origin tile comes from the origin truncated toward zero.
        var tile = grid.GetTile(new Coordinate((int)origin.x, (int)origin.y));
        if (tile == null) { reason = "The furniture needs a completed base floor underneath it."; return false; }
        if (fractional && !FreeFurnishingPlacement.TryBasis(grid,
            new Coordinate((int)origin.x, (int)origin.y), out _, out _))
        { reason = "The supporting floor's coordinate frame is unavailable."; return false; }
        var offset = fractional ? FreeFurnishingPlacement.FractionalOffset(grid, origin) : Vector3.zero;
        var destination = tile.transform.position + offset;
        // Vanilla floors may only be furnished once their property is owned.
        if (validateVanilla && !customSupport)
        {
            var owner = GridProperty(grid);
            if (owner?.IsOwned != true) { reason = "Buy this property before furnishing its floors."; return false; }
        }
        if (validateVanilla && (Actor() == null || (Actor().transform.position - destination).sqrMagnitude > 25f * 25f))
        { reason = "Move closer to the furniture's destination."; return false; }
        // AllowedMove adds a remove-permission check when an existing item is being moved.
        if (!Allowed(support, "place", destination, out reason) || !AllowedMove(target, out reason)) return false;
        // Pairs each footprint tile (coord1) with its grid tile (coord2) for the normalized
        // rotation.
        var coords = Coordinate.BuildCoordinateMatches(new Coordinate((int)origin.x, (int)origin.y),
            pattern.FootprintX, pattern.FootprintY, NormalizedRotation(rotation));
        // The origin's y component is the grid's second axis; these fractions shift the corner
        // probes below.
        var fractionalX = origin.x - (int)origin.x;
        var fractionalZ = origin.y - (int)origin.y;
        // The height comes from the bounding collider (1 when absent), clamped to 0.25..8; height
        // 2 gives clearHalf 0.95, and height 0.25 hits the 0.08 floor.
        var height = Mathf.Clamp(pattern.BoundingCollider?.size.y ?? 1f, .25f, 8f);
        var clearHalf = Mathf.Max(.08f, height * .5f - .05f);
        // Free-placed items use a slightly wider probe, since they can straddle tile edges.
        var tileHalf = fractional ? 0.245f : 0.22f;
        var clearance = 0f;
        System.Collections.Generic.List<GridItem>? carried = null;
        // A tabletop item is lifted onto the furniture beneath it; clearance raises the probes and
        // the carried items are excluded from overlap.
        if (Tabletop.IsTabletop(instance.ID) &&
            !Tabletop.Lift(grid, origin, rotation, pattern, target, out clearance, out carried, out reason))
            return false;
        // Every footprint tile needs a valid floor tile and clear space above it.
        var placements = new System.Collections.Generic.Dictionary<(int X, int Y), Vector3>();
        foreach (var coordinatePair in coords)
        {
            var neighbour = grid.GetTile(coordinatePair.coord2);
            var footprintTile = pattern.GetFootprintTile(coordinatePair.coord1);
            if (neighbour == null || footprintTile == null ||
                !NativeTileValid(grid, coordinatePair.coord2, neighbour, footprintTile, target, pattern))
            { reason = "The entire furniture footprint needs clear, connected floors on this storey."; return false; }
            // Probes the four corners of each tile at ±0.49 tiles: with fraction 0.5 at x = 3,
            // 3.99 rounds to 4 and 3.01 rounds to 3, so both neighbours need floor.
            if (fractional)
                for (var sign = -1; sign <= 1; sign += 2) for (var axis = -1; axis <= 1; axis += 2)
                    if (grid.GetTile(new Coordinate(Mathf.RoundToInt(coordinatePair.coord2.x + fractionalX + sign * .49f), Mathf.RoundToInt(coordinatePair.coord2.y + fractionalZ + axis * .49f))) == null)
                    { reason = "The entire free-placed furniture footprint needs floor underneath it."; return false; }
            // The probe centre sits above the floor tile by clearance, half the height and 0.035
            // m.
            var centre = neighbour.transform.position + offset + Vector3.up * (clearance + height * .5f + .035f);
            // The wide box ignores base pieces and catches other objects; the thin 0.05 m post
            // counts pieces without a floor grid, such as walls.
            if (Blocked(centre, new Vector3(tileHalf, clearHalf, tileHalf), Quaternion.identity, target, null, structure: false, supports: carried) ||
                Blocked(centre, new Vector3(.05f, clearHalf, .05f), Quaternion.identity, target, null, structure: true, supports: carried))
            { reason = "This furniture would overlap a wall, furnishing or another object."; return false; }
            placements[(coordinatePair.coord2.x, coordinatePair.coord2.y)] = centre;
        }
        // Sweeps a thin box between each tile and its +X and +Y neighbours so a wall running
        // between two footprint tiles is caught; coincident centres are skipped.
        foreach (var ((x, y), start) in placements)
            foreach (var direction in new[] { (X: x + 1, Y: y), (X: x, Y: y + 1) })
                if (placements.TryGetValue(direction, out var end) && (end - start) is var delta && delta.sqrMagnitude >= .0001f &&
                    Blocked((start + end) * .5f, new Vector3(.03f, clearHalf, delta.magnitude * .5f), Quaternion.LookRotation(delta), target, null, structure: true, supports: carried))
                { reason = "This furniture would go through a wall."; return false; }
        return true;
    }

    /// <summary>
    /// Same authority and proximity rules as ValidateGrid, plus wall contact, orientation and
    /// overlap checks in the surface's frame.
    /// </summary>
    internal static bool ValidateSurface(ItemInstance instance, Il2CppScheduleOne.Building.Surface surface, Vector3 relative, Quaternion rotation, SurfaceItem? target, out string reason, bool validateVanilla = false)
    {
        reason = ""; var support = surface?.GUID.ToString();
        if ((!validateVanilla && !Custom(support, out _, out _)) || Restoring) return true;
        if (surface == null) { reason = "The supporting wall is unavailable."; return false; }
        // Squared quaternion length must be finite and within 0.01 of 1.
        var quat = rotation.x * rotation.x + rotation.y * rotation.y + rotation.z * rotation.z + rotation.w * rotation.w;
        // The offset from the surface may reach 8 m on custom supports and 2048 m for vanilla
        // validation.
        if (!Finite(relative) || !float.IsFinite(quat) || Math.Abs(quat - 1) > .01f || relative.sqrMagnitude > (validateVanilla ? 2048f * 2048f : 8f * 8f))
        { reason = "Invalid wall furnishing position."; return false; }
        var definition = instance?.Definition?.TryCast<BuildableItemDefinition>();
        var pattern = definition?.BuiltItem?.TryCast<SurfaceItem>();
        if (pattern?.BoundingCollider == null) { reason = "The furnishing has no native wall placement bounds."; return false; }
        var position = surface.transform.TransformPoint(relative);
        if (validateVanilla && !Custom(support, out _, out _))
        {
            var owner = SurfaceProperty(surface);
            if (owner?.IsOwned != true) { reason = "Buy this property before furnishing its walls."; return false; }
        }
        if (validateVanilla && (Actor() == null || (Actor().transform.position - position).sqrMagnitude > 25f * 25f))
        { reason = "Move closer to the furnishing's destination."; return false; }
        if (!Allowed(support, "place", position, out reason) || !AllowedMove(target, out reason)) return false;
        // Only enabled, active, non-trigger colliders count as wall contact.
        var colliders = surface.GetComponentsInChildren<Collider>(true)
            .Where(c => c != null && !c.isTrigger && c.enabled && c.gameObject.activeInHierarchy).ToArray();
        // Curtains and blinds on window pieces may hang inside the opening, within 1.85 m
        // sideways, 0.2..3 m up and 0.35 m of depth 2.
        var hollowWindow = UsefulHomes.IsCover(instance.ID) && Custom(support, out var window, out _) &&
            window.Kind is PieceKind.Window or PieceKind.LargeWindow;
        // Otherwise the position must lie within 0.4 m (0.16 squared) of a solid collider of the
        // surface.
        if (!(hollowWindow && Math.Abs(relative.x) <= 1.85f && relative.y >= .2f && relative.y <= 3f && Math.Abs(relative.z - 2f) <= .35f) &&
            (colliders.Length == 0 || colliders.Min(c => (c.ClosestPoint(position) - position).sqrMagnitude) > .16f))
        { reason = "Place this furnishing against a solid part of the wall or roof."; return false; }
        var bounding = pattern.BoundingCollider;
        // The bounding collider's centre in the prefab's local space, later rotated into place.
        var localCentre = pattern.transform.InverseTransformPoint(bounding.transform.TransformPoint(bounding.center));
        // The overlap box is 96% of the bounds, and normal is the item's world rotation.
        var half = bounding.size * .48f; var normal = surface.transform.rotation * rotation;
        // Upright means the rotated up vector's y is at least 0.99.
        if (UsefulHomes.IsCover(instance.ID) && (normal * Vector3.up).y < .99f) { reason = "Curtains and blinds hang upright."; return false; }
        var upright = FurnitureCatalog.IsCeiling(instance.ID);
        if (FurnitureCatalog.PropMountOf(instance.ID).HasValue && (normal * Vector3.up).y < .99f)
        {
            reason = upright ? "Hang this upright beneath a ceiling." :
                "This furnishing hangs upright on a wall.";
            return false;
        }
        // Ceiling items, or any item on a ceiling-bearing piece, must sit beneath a roof or upper
        // floor.
        if ((upright || (Custom(support, out Piece carrier, out _) && CeilingSurfaces.Has(carrier)))
            && !CeilingPlacement.Beneath(surface, position))
        {
            reason = "Hang this beneath a roof or an upper floor.";
            return false;
        }
        // The supporting surface's own colliders are ignored; in this box, base pieces without a
        // floor grid still block.
        if (Blocked(position + normal * localCentre, half, normal, target, surface.transform))
        { reason = upright
                ? "This would overlap a wall or another object."
                : "The wall furnishing would overlap another object."; return false; }
        return true;
    }

    internal static bool ValidateRemoval(BuildableItem item, out string reason)
    {
        var support = FurnishingPermissions.Support(item); reason = "";
        // Furnishings without a custom support keep vanilla authority.
        return support == null || Allowed(support, "remove", item.transform.position, out reason);
    }

    /// <summary>
    /// A null or uninitialized target is a new placement; moving an initialized item needs the same
    /// permission as removing it.
    /// </summary>
    private static bool AllowedMove(BuildableItem? item, out string reason) { reason = ""; return item?.Initialized != true || ValidateRemoval(item, out reason); }
    /// <summary>
    /// Ignore Raycast (layer 2), disabled or inactive colliders, aprons and basement walls never
    /// block, nor do the carried furniture, actor, target or support hierarchies.
    /// </summary>
    private static bool Blocked(Vector3 centre, Vector3 half, Quaternion rotation, BuildableItem? target, Transform? support, bool structure = true, System.Collections.Generic.List<GridItem>? supports = null)
    {
        var player = Actor();
        foreach (var collider in Physics.OverlapBox(centre, half, rotation, -1, QueryTriggerInteraction.Ignore))
        {
            if (collider == null || collider.gameObject.layer == 2 || !collider.enabled || !collider.gameObject.activeInHierarchy ||
                GroundShaper.IsApron(collider) || BasementWalls.Is(collider)) continue;
            // Furniture carried by this placement does not block it.
            if (supports != null && supports.Any(s => s != null && collider.transform.IsChildOf(s.transform))) continue;
            if (player != null && collider.transform.IsChildOf(player.transform)) continue;
            if (target != null && collider.transform.IsChildOf(target.transform)) continue;
            if (support != null && collider.transform.IsChildOf(support)) continue;
            var piece = BuilderMod.Instance?.Renderer?.Hit(collider);
            // Any collider that is not a base piece blocks; with structure set, pieces without a
            // floor grid block too.
            if (piece == null || (structure && !Rules.HasFloorGrid(piece.Data))) return true;
        }
        return false;
    }
    private static bool Finite(Vector3 v) => float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z);
    /// Hashes ordinal-sorted compact JSON so formatting cannot change the compared payload.
    internal static string CanonicalItem(string json)
    {
        // Invalid JSON throws from Parse; a non-object root throws InvalidDataException.
        using var document = JsonDocument.Parse(json);
        if (document.RootElement.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Invalid native item data.");
        using var stream = new MemoryStream();
        // The writer is disposed before the stream is read, so its buffered output is flushed.
        using (var writer = new Utf8JsonWriter(stream))
            Normalize(document.RootElement, writer);
        return Codec.Hash(System.Text.Encoding.UTF8.GetString(stream.ToArray()));
    }
    /// <summary>
    /// Recursively rewrites objects with keys in ordinal order; arrays keep their order and scalars
    /// are copied unchanged.
    /// </summary>
    internal static void Normalize(JsonElement element, Utf8JsonWriter writer)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            writer.WriteStartObject();
            foreach (var property in element.EnumerateObject().OrderBy(p => p.Name, StringComparer.Ordinal))
            {
                writer.WritePropertyName(property.Name);
                Normalize(property.Value, writer);
            }
            writer.WriteEndObject();
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            writer.WriteStartArray();
            foreach (var item in element.EnumerateArray()) Normalize(item, writer);
            writer.WriteEndArray();
        }
        else element.WriteTo(writer);
    }
    private static bool SameItem(ItemInstance? a, ItemInstance? b)
    {
        // Cheap ID and quantity checks run first; a serialization or parse failure counts as
        // different.
        if (a == null || b == null || a.ID != b.ID || a.Quantity != b.Quantity) return false;
        try { return CanonicalItem(a.GetItemData().GetJson(false)) == CanonicalItem(b.GetItemData().GetJson(false)); }
        catch { return false; }
    }
    /// Answers a repeated identical request by resending initialization; otherwise validates custom or off-grid placements.
    internal static bool GridRpc(GridItem target, ItemInstance instance, string? support, Vector2 origin, int rotation, string guid)
    {
        var raw = FurnishingPermissions.Support(target);
        var customTarget = Custom(raw, out _, out _);
        var offGrid = !FreeFurnishingPlacement.CoordinatesValid(origin, rotation) ||
            FreeFurnishingPlacement.HasFraction(origin);
        if (!Custom(support, out _, out _) && !customTarget && !offGrid) return true;
        var validateVanilla = customTarget || offGrid;
        // An authenticated repeat of the exact same spawn gets its initialization resent, and the
        // duplicate is dropped rather than reported.
        if (_reading && _sender?.Authenticated == true && Guid.TryParse(guid, out var guidValue) &&
            guidValue != Guid.Empty && target.Initialized && target.GUID.ToString() == guid &&
            SameItem(target.ItemInstance, instance) && target.OwnerGrid?.GUID.ToString() == support &&
            target._originCoordinate == origin && SameRotation(target._rotation, rotation))
        { target.SendInitializationToClient(_sender); return false; }
        // A support that is not a GUID or is not registered leaves grid null and keeps the default
        // reason.
        var grid = Guid.TryParse(support, out var id) ? Il2Cpp.GUIDManager.GetObject<Grid>(new Il2CppSystem.Guid(support!)) : null;
        var reason = "The supporting base floor has not registered yet.";
        // The identity check runs before the placement checks, and either may overwrite the
        // reason.
        var result = grid != null && Identity(target, instance, guid, out reason) &&
            ValidateGrid(instance, grid, origin, rotation, target, out reason, validateVanilla);
        if (!result) RemoveRejectedPrediction(target, guid, reason);
        // Reject returns false, so this yields result while reporting failures.
        return result || Reject(reason);
    }
    internal static bool SurfaceRpc(SurfaceItem target, ItemInstance instance, string guid, string support, Vector3 relative, Quaternion rotation)
    {
        // A target already on a custom support forces vanilla validation even when the new support
        // is vanilla.
        var validateVanilla = Custom(FurnishingPermissions.Support(target), out _, out _);
        if (!Custom(support, out _, out _) && !validateVanilla) return true;
        // A repeat for the same item at the same pose resends initialization instead of being rejected;
        // any changed pose runs full validation.
        if (_reading && _sender?.Authenticated == true && Guid.TryParse(guid, out var guidValue) &&
            guidValue != Guid.Empty && target.Initialized && target.GUID.ToString() == guid &&
            SameItem(target.ItemInstance, instance) && target.ParentSurface?.GUID.ToString() == support &&
            target.RelativePosition == relative && target.RelativeRotation == rotation)
        { target.SendInitializationToClient(_sender); return false; }
        // A support that is not a GUID leaves surface null, so the default reason is reported.
        var surface = Guid.TryParse(support, out var id) ? Il2Cpp.GUIDManager.GetObject<Il2CppScheduleOne.Building.Surface>(new Il2CppSystem.Guid(support)) : null;
        var reason = "The supporting base wall has not registered yet.";
        var result = surface != null && Identity(target, instance, guid, out reason) &&
            ValidateSurface(instance, surface, relative, rotation, target, out reason, validateVanilla);
        if (!result) RemoveRejectedPrediction(target, guid, reason);
        return result || Reject(reason);
    }
    /// Despawns an uninitialized guest prediction rejected by host validation, if the sender spawned it.
    private static void RemoveRejectedPrediction(BuildableItem target, string guid, string reason)
    {
        // Only uninitialized items, during an RPC, are predictions that may be removed.
        if (!_reading || target == null || target.Initialized) return;
        try
        {
            var networked = target.NetworkObject;
            // Only the connection recorded as the object's predicted spawner may have it removed.
            var owns = _sender?.Authenticated == true && _sender.IsActive && _sender.IsValid &&
                networked?.PredictedSpawner != null && networked.PredictedSpawner.ClientId == _sender.ClientId;
            if (!owns)
            {
                BuilderMod.Instance?.LoggerInstance.Warning($"Refused a furnishing message about an item another player placed ({target.ItemInstance?.ID}); that item was left alone: {reason}");
                return;
            }
            // The despawn runs only on a started server for a spawned object, and a remote guest
            // is told which GUID was refused.
            if (networked != null && networked.IsSpawned && Il2CppFishNet.InstanceFinder.ServerManager?.Started == true)
            {
                Il2CppFishNet.InstanceFinder.ServerManager.Despawn(networked, new Il2CppSystem.Nullable<DespawnType>(DespawnType.Default));
                var player = Actor();
                if (player != null && !player.IsLocalPlayer) LobbySync.NotifyFurnishingRefused(player.PlayerCode, guid);
            }
            BuilderMod.Instance?.LoggerInstance.Warning($"Removed a guest furnishing the host could not place ({target.ItemInstance?.ID}): {reason}");
        }
        catch (Exception ex) { BuilderMod.Instance?.LoggerInstance.Warning($"Could not remove a refused guest furnishing: {ex.Message}"); }
    }
    internal static bool Reject(string reason)
    {
        // Local actions show the reason on screen for 4 seconds; remote senders' rejections are
        // only logged with their client id.
        if (!_reading || Actor()?.IsLocalPlayer == true) BuilderMod.Instance?.Notify(reason, 4f);
        else BuilderMod.Instance?.LoggerInstance.Warning($"Rejected custom furnishing RPC from client {_sender?.ClientId}: {reason}");
        return false;
    }
}
