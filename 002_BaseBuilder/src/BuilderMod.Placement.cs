/*
 * Decides whether a building piece may go at its computed world position and, if not, returns a
 * player-facing reason. CheckPlacement runs the checks in a fixed order and stops at the first
 * failure: reach, roads, the merchant plot, sea level (SeaCheck), basement, foundation and garden
 * ground, property ownership, floor corner raycasts, and finally a physics overlap box.
 * FoundationSoil and AttachedToBase support the corner and overlap checks. KitPlan and PiecesById
 * are separate helpers that work on World snapshots.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using HarmonyLib;
using Il2CppFishNet.Connection;
using Il2CppFishNet.Managing.Timing;
using Il2CppFishNet.Object;
using Il2CppFishNet.Transporting;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.PlayerTasks;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Items;
using MelonLoader;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BaseBuilder;

public sealed partial class BuilderMod : MelonMod
{
    private bool SeaCheck(Anchor anchor, Piece p, Player actor, out string reason)
    {
        reason = "";
        // Only level-0 ground supports, floors, delivery spots and garden patches are tested;
        // every other piece passes with an empty reason.
        if (p.Level != 0 || !(Rules.IsGroundSupport(p) ||
            p.Kind is PieceKind.Floor or PieceKind.DeliverySpot or PieceKind.GardenPatch)) return true;
        var pos = Rules.Position(anchor, p);
        // Where no sea data exists for this position, the piece passes.
        if (!SeaLevel.At(pos.X, pos.Z, out float sea, out float waves)) return true;
        if (Rules.IsEntrance(p))
        {
            // Entrances test the ground at their doorstep rather than under the piece itself. A
            // driveway looks 2.15 minus its length along its axis; other entrances look 1.85 the
            // other way.
            float desired = p.Kind == PieceKind.Driveway
                ? 2.15f - Rules.DrivewayLength(p.FoundationHeight) : -1.85f;
            // Addition binds tighter than &, so the quarter-turn sum wraps into 0..3. For example,
            // 3 + 2 = 5 becomes 1.
            var d = Rules.Rotate(0, desired, anchor.Rotation + p.Rotation & 3);
            var g = GroundUnder(new Vector3(pos.X + d.x, pos.Y, pos.Z + d.z), actor);
            if (g == null || SeaRules.Flooded(g.Value, sea))
            {
                reason = SeaRules.WetFoot;
                return false;
            }
            return true;
        }
        var ground = GroundUnder(new Vector3(pos.X, pos.Y, pos.Z), actor);
        // Delivery spots and garden patches must sit on dry land, not merely above the water.
        if (p.Kind is PieceKind.DeliverySpot or PieceKind.GardenPatch)
        {
            if (ground == null || SeaRules.Flooded(ground.Value, sea))
            { reason = SeaRules.NeedsLand; return false; }
            return true;
        }
        if (ground == null)
        { reason = SeaRules.TooDeep; return false; }
        // Flooded ground is accepted when the deck is high enough; the 0.001 lets a height exactly
        // at MinDeck pass despite float rounding.
        if (SeaRules.Flooded(ground.Value, sea) && pos.Y < SeaRules.MinDeck(sea, waves) - 0.001f)
        {
            // The wording depends on whether other pieces already share this anchor.
            reason = State.Pieces.Any(q => q.AnchorId == anchor.Id && q.Id != p.Id)
                ? SeaRules.BaseTooLow
                : SeaRules.TooLow;
            return false;
        }
        return true;
    }

    /// <summary>
    /// True when another deck piece already exists on the same anchor, meaning this piece joins an
    /// existing base.
    /// </summary>
    private bool AttachedToBase(Anchor anchor, Piece p) =>
        State.Pieces.Any(q => q.AnchorId == anchor.Id && q.Id != p.Id && Rules.IsDeck(q));

    /// <summary>
    /// Terrain colliders always count as soil, and collider types other than mesh never do. A mesh
    /// counts only if some ancestor name contains a ground word and no ancestor contains a
    /// structure word. A structure word anywhere in the chain wins, even after a ground word was
    /// seen.
    /// </summary>
    private bool FoundationSoil(Collider collider)
    {
        if (collider.TryCast<TerrainCollider>() != null) return true;
        if (collider.TryCast<MeshCollider>() == null) return false;
        bool ground = false;
        for (var t = collider.transform; t != null; t = t.parent)
        {
            string name = t.name.ToLowerInvariant();
            if (new[] { "rock", "cliff", "roof", "foundation", "apartment", "warehouse", "house",
                "building", "wall", "fence", "bridge" }.Any(name.Contains)) return false;
            if (new[] { "ground", "grass", "terrain", "landscape", "pavement" }.Any(name.Contains))
                ground = true;
        }
        return ground;
    }

    private bool CheckPlacement(Anchor anchor, Piece p, Player actor, out string reason, float reach = 16f)
    {
        reason = "";
        var pos = Rules.Position(anchor, p);
        var target = new Vector3(pos.X, pos.Y, pos.Z);
        // Reach is measured from the actor to the piece position; it is 16 unless the caller
        // passes another value.
        if (Vector3.Distance(actor.transform.position, target) > reach)
        { reason = "That position is out of building reach."; return false; }
        if (_roads.Blocks(anchor, p))
        { reason = "Roads must stay clear. Move the whole piece off the street."; return false; }
        if (MerchantPlot.Blocks(State, anchor, p))
        { reason = "That's Big John's yard. Build somewhere else, or move Big John's from F10."; return false; }
        if (!SeaCheck(anchor, p, actor, out reason)) return false;
        if (p.Level < 0 && !BasementGround(anchor, p, actor, out reason)) return false;
        if (Rules.IsGroundSupport(p))
        {
            if (!FoundationGround(anchor, p, actor, out float groundHeight, out reason)) return false;
            // The stored FoundationHeight came from aiming. If the ground now differs by more than
            // 2.5 cm, the preview is stale.
            if (Math.Abs(groundHeight - p.FoundationHeight) > 0.025f)
            {
                reason = "Ground support changed; aim again before building.";
                return false;
            }
        }
        // Delivery spots return here, so they skip the ownership, corner and overlap checks below.
        if (p.Kind == PieceKind.DeliverySpot)
            return DeliverySpots.CheckPlacement(anchor, p, actor, _renderer, out reason);
        if (Rules.IsGardenPatch(p))
        {
            if (!GardenGround(anchor, p, actor, out float gardenHeight, out float underneath, out reason)) return false;
            // The garden's own height must still match within 2.5 cm, and the ground beneath it
            // within 6 cm.
            if (Math.Abs(gardenHeight - p.OffsetY) > 0.025f ||
                Math.Abs(underneath - p.FoundationHeight) > 0.06f)
            { reason = "The ground there changed; aim again."; return false; }
        }
        if (!BuilderBalance.AllowAnywhere)
        {
            bool owned = false;
            // When AllowAnywhere is off, the target must fall inside the bounds of at least one
            // owned property.
            foreach (var property in Property.OwnedProperties) if (property.DoBoundsContainPoint(target)) { owned = true; break; }
            if (!owned) { reason = "Build inside an owned property."; return false; }
        }
        if (p.Kind == PieceKind.Floor && p.Level == 0)
        {
            // Samples the four corners at ±1.75 on each axis, turned with the piece.
            for (int x = -1; x <= 1; x += 2) for (int z = -1; z <= 1; z += 2)
            {
                var off = Rules.Rotate(x * 1.75f, z * 1.75f, anchor.Rotation + p.Rotation);
                // The ray starts 2 above the corner and travels 4, so it covers 2 above to 2
                // below. It takes the nearest hit that is not on layer 2, clearable vegetation, a
                // rendered building piece or part of the actor.
                var hits = Physics.RaycastAll(target + new Vector3(off.x, 2f, off.z), Vector3.down, 4f, ~0, QueryTriggerInteraction.Ignore)
                    .OrderBy(h => h.distance).FirstOrDefault(h => h.collider != null &&
                        h.collider.gameObject.layer != 2 && !VegetationClearance.IsClearable(h.collider) &&
                            _renderer?.Hit(h.collider) == null && !h.collider.transform.IsChildOf(actor.transform));
                if (AttachedToBase(anchor, p) && hits.collider != null && FoundationSoil(hits.collider) &&
                    hits.point.y > target.y - 0.02f) continue; // stacked floor: the slab under it is its ground
                // Ground must lie between 0.02 and 1.5 below the floor and be fairly level. A
                // normal.y of at least 0.7 means a slope of about 45 degrees or less.
                if (hits.collider == null || hits.point.y > target.y - 0.02f || hits.point.y < target.y - 1.5f || hits.normal.y < 0.7f)
                { reason = "The floor needs clear ground underneath its corners."; return false; }
            }
        }
        // Piece and anchor rotations are counted in quarter turns, so multiplying by 90 gives
        // degrees.
        var rotation = Quaternion.Euler(0, (anchor.Rotation + p.Rotation) * 90, 0);
        var box = PlacementGeometry.Box(p);
        var center = new Vector3(box.center.x, box.center.y, box.center.z);
        var size = new Vector3(box.size.x, box.size.y, box.size.z);
        foreach (var c in Physics.OverlapBox(target + rotation * center, size, rotation, ~0, QueryTriggerInteraction.Ignore))
        {
            // Colliders the builder may cut through or reshape are skipped before any piece or
            // player test.
            if (c == null || c.gameObject.layer == 2 || VegetationClearance.IsClearable(c)) continue;
            if (GroundShaper.IsApron(c) || BasementWalls.Is(c)) continue;
            if ((p.Level < 0 || Rules.IsSunkenStairs(p)) && GroundShaper.Shapeable(c)) continue;
            if (PlacementGeometry.AllowsSoilOverlap(p.Kind) && FoundationSoil(c)) continue;
            var blocker = _renderer?.Hit(c);
            if (blocker != null)
            {
                // A piece being re-placed may overlap itself, and certain structure contacts are
                // allowed by FreeStructureGeometry.
                if (blocker.Data.Id == p.Id || FreeStructureGeometry.AllowsStructureContact(anchor, p, blocker.Data)) continue;
                // A stairwell's lid is allowed to overlap the stairwell.
                if (Rules.StairwellLid(State, p)?.Id == blocker.Data.Id) continue;
                reason = "This would overlap an existing building piece. Choose a clear position.";
                return false;
            }
            if (c.transform.IsChildOf(actor.transform))
            {
                // Floor-grid pieces ignore the builder's own body; any other piece asks them to
                // step aside.
                if (Rules.HasFloorGrid(p)) continue;
                reason = "Step out of the placement preview.";
                return false;
            }
            if (Rules.HasFloorGrid(p) && c.GetComponentInParent<Player>() != null) continue;
            reason = BlockerReason(c);
            string hierarchy = c.name;
            // Builds a parent/child path for the log, stopping once it reaches about 160
            // characters.
            for (var parent = c.transform.parent; parent != null && hierarchy.Length < 160; parent = parent.parent)
                hierarchy = parent.name + "/" + hierarchy;
            // Blockers that belong to players are not logged.
            if (c.GetComponentInParent<Player>() == null)
                NoteOnce("blocked " + p.Kind + " " + hierarchy,
                    $"{p.Kind} placement blocked by {hierarchy} (layer {c.gameObject.layer}).");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Prefers the buildable item's definition name. Otherwise it walks up the transforms and takes
    /// the nearest name that remains meaningful after cleanup. For example, "Crate_02" becomes
    /// "Crate", while names like "Collider" or "Meshes" are skipped. The result is cut to 40
    /// characters.
    /// </summary>
    private static string BlockerReason(Collider collider)
    {
        if (collider.GetComponentInParent<Player>() != null) return "Another player is standing in the way.";
        string name = collider.GetComponentInParent<BuildableItem>()?.ItemInstance?.Definition?.Name;
        for (var t = collider.transform; string.IsNullOrWhiteSpace(name) && t != null; t = t.parent)
        {
            string clean = System.Text.RegularExpressions.Regex.Replace(t.name, @"\(Clone\)|\(\d+\)|_LOD\d*|[_\- ]?\d+$", "")
                .Replace('_', ' ').Trim();
            if (clean.Length > 1 && !System.Text.RegularExpressions.Regex.IsMatch(clean, @"^(collider|collision|col|mesh|model|lod|default|geo|geometry)s?$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase)) name = clean;
        }
        return string.IsNullOrWhiteSpace(name) ? "Something is in the way." :
            "Something is in the way: " + (name.Length > 40 ? name[..40] : name) + ".";
    }

    /// <summary>
    /// Applies the request to the current state without committing it. If the request applies,
    /// returns the inventory differences between the current and resulting worlds; otherwise
    /// returns an empty list.
    /// </summary>
    internal List<KitDelta> KitPlan(BuildRequest request)
    {
        return Rules.Apply(State, request, out World next, out _)
            ? InventoryPlan.Between(State, next)
            : new List<KitDelta>();
    }

    /// <summary>
    /// Uses ordinal keys. If an id repeats, TryAdd keeps the first piece and ignores the rest.
    /// </summary>
    private static Dictionary<string, Piece> PiecesById(World world)
    {
        var result = new Dictionary<string, Piece>(StringComparer.Ordinal);
        foreach (var piece in world.Pieces) result.TryAdd(piece.Id, piece);
        return result;
    }
}
