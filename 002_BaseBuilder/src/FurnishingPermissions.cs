/*
 * Enforces base-owner rules and placement checks on furniture placed on this mod's base pieces,
 * through Harmony patches on the game's grid and surface build handlers and on item pickup,
 * demolition and culling. FurnishingPermissions turns a support GUID into a base piece and its
 * anchor, and answers two questions: whether the host already holds that piece, and whether the
 * local player may act on it. The placement patches run geometry checks, then that confirmation,
 * then the permission check, then NativeFurnishingAuthority validation, while the preview patches
 * repeat the checks that need no permission so the ghost shows as invalid early. CeilingPlacement
 * aims and snaps ceiling items against the underside of a surface, and FurnitureRotationRules
 * keeps keyboard turns in quarter steps.
 */
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.PlayerScripts;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

namespace BaseBuilder;

internal static class FurnishingPermissions
{
    /// <summary>
    /// Passes when the world is not ready, there is no local player, the support is null, or the
    /// support is not one of this mod's base pieces, so vanilla furniture is never restricted here.
    /// On refusal it shows the notice itself for 4 seconds.
    /// </summary>
    internal static bool Allows(string support, string action, out string reason)
    {
        reason = "";
        var mod = BuilderMod.Instance;
        var player = Player.Local;
        if (mod?.WorldReady != true || player == null || support == null)
            return true;
        var piece = NativeFurnishingAuthority.SupportPiece(support);
        if (piece == null)
            return true;
        var anchor = mod.State.Anchors.First(a => a.Id == piece.AnchorId);
        if (BasePermissions.Allows(anchor, player.PlayerCode, action, mod.IsHost))
            return true;
        reason = "The base owner has not granted permission for this action.";
        mod.Notify(reason, 4f);
        return false;
    }

    /// <summary>
    /// Holds back an action until the host reports owning the piece, so furniture is not attached
    /// to a part the host has not created yet. A missing piece or a missing mod instance passes,
    /// because HostHasPiece then yields true or null, and neither equals false.
    /// </summary>
    internal static bool Confirmed(string support, out string reason)
    {
        reason = "";
        var piece = NativeFurnishingAuthority.SupportPiece(support);
        if (piece == null || BuilderMod.Instance?.HostHasPiece(piece.Id) != false)
            return true;
        reason = piece.Kind == PieceKind.GardenPatch
            ? "Getting the ground ready. Try again in a moment."
            : "Wait a moment for the host to finish adding that part of the base.";
        return false;
    }

    /// <summary>
    /// A grid item reports its owner grid's GUID and a surface item its parent surface's GUID. Any
    /// other item gives null, which Allows treats as unrestricted.
    /// </summary>
    internal static string? Support(BuildableItem? item)
    {
        var grid = item?.TryCast<GridItem>()?.OwnerGrid?.GUID.ToString();
        return grid ?? item?.TryCast<SurfaceItem>()?.ParentSurface?.GUID.ToString();
    }

    /// <summary>
    /// The free-placement path is tried first; when it takes the case, success also needs a grid
    /// and an empty reason. Otherwise the pose comes from the hovered tile.
    /// </summary>
    internal static bool TryGetGridPlacement(BuildUpdate_Grid handler, out Il2CppScheduleOne.Tiles.Grid? grid,
        out Vector2 origin, out int rotation, out string reason)
    {
        grid = null;
        origin = Vector2.zero;
        rotation = 0;
        reason = "";
        if (FreeFurnishingPlacement.TryPlacement(handler, out grid, out origin, out rotation, out reason))
            return grid != null && reason.Length == 0;
        var tile = handler.closestIntersection?.tile;
        var point = handler.BuildableItemClass?.BuildPoint;
        if (tile?.OwnerGrid == null || point == null || handler.BuildableItemClass?.OriginFootprint == null)
        {
            reason = "Aim the furnishing at a clear floor before placing it.";
            return false;
        }
        grid = tile.OwnerGrid;
        if (!FreeFurnishingPlacement.TryOrigin(handler, out origin))
        {
            grid = null;
            reason = "Aim the furnishing where it fits on the floor.";
            return false;
        }
        // The angle between the tile's forward and the build point's forward is rounded to whole
        // degrees. A ghost caught mid-turn at 45 gives 45 % 90 = 45 and is refused, while -90 or
        // 180 pass.
        rotation = Mathf.RoundToInt(Vector3.SignedAngle(tile.transform.forward, point.forward, tile.transform.up));
        if (rotation % 90 != 0)
        {
            reason = "Wait for the furniture to finish rotating before placing it.";
            return false;
        }
        return true;
    }
}

[HarmonyLib.HarmonyPatch(typeof(BuildUpdate_Grid), "Place")]
internal static class FurnitureGridPlacementPermission
{
    /// <summary>
    /// Returning false skips the game's Place. The checks run in order: geometry first, because the
    /// later checks need the grid it finds.
    /// </summary>
    private static bool Prefix(BuildUpdate_Grid __instance)
    {
        if (!FurnishingPermissions.TryGetGridPlacement(__instance, out var grid, out var origin,
            out var rotation, out var reason))
        {
            return NativeFurnishingAuthority.Reject(reason);
        }
        if (!FurnishingPermissions.Confirmed(grid?.GUID.ToString(), out reason))
            return NativeFurnishingAuthority.Reject(reason);
        // Allows has already shown its notice, so this skips the original without going through
        // Reject.
        if (!FurnishingPermissions.Allows(grid?.GUID.ToString(), "place", out reason))
            return false;
        // A fractional origin, as produced by free placement, is flagged to the validator through
        // HasFraction.
        return NativeFurnishingAuthority.ValidateGrid(__instance.ItemInstance, grid, origin, rotation,
            null, out reason, FreeFurnishingPlacement.HasFraction(origin)) ||
            NativeFurnishingAuthority.Reject(reason);
    }
}

[HarmonyLib.HarmonyPatch(typeof(BuildUpdate_Surface), "Place")]
internal static class FurnitureWallPlacementPermission
{
    private static bool Prefix(BuildUpdate_Surface __instance)
    {
        var surface = __instance.hoveredValidSurface;
        if (!FurnishingPermissions.Confirmed(surface?.GUID.ToString(), out var reason))
            return NativeFurnishingAuthority.Reject(reason);
        if (!FurnishingPermissions.Allows(surface?.GUID.ToString(), "place", out reason))
            return false;
        // Supports that are not custom base pieces go on to the game's own placement once
        // permission is granted.
        if (!NativeFurnishingAuthority.IsCustomSupport(surface?.GUID.ToString()))
            return true;
        if (surface == null || __instance.GhostModel == null)
            return false;
        // The ghost's world pose is turned into the surface's local position and rotation before
        // validation.
        return NativeFurnishingAuthority.ValidateSurface(__instance.ItemInstance, surface,
            surface.transform.InverseTransformPoint(__instance.GhostModel.transform.position),
            Quaternion.Inverse(surface.transform.rotation) * __instance.GhostModel.transform.rotation,
            null, out reason, false) || NativeFurnishingAuthority.Reject(reason);
    }
}

[HarmonyLib.HarmonyPatch(typeof(BuildableItem), "CanBePickedUp")]
internal static class FurniturePickupPermission
{
    /// <summary>
    /// __0 is the original method's first argument, which carries the refusal message back to the
    /// caller. An item the game already refuses is left untouched.
    /// </summary>
    private static void Postfix(BuildableItem __instance, ref bool __result, ref string __0)
    {
        if (__result && !FurnishingPermissions.Allows(
            FurnishingPermissions.Support(__instance), "remove", out var reason))
        {
            __result = false;
            __0 = reason;
        }
    }
}

[HarmonyLib.HarmonyPatch(typeof(BuildableItem), "CanBeDestroyed")]
internal static class FurnitureDemolitionPermission
{
    private static void Postfix(BuildableItem __instance, ref bool __result, ref string __0)
    {
        if (__result && !FurnishingPermissions.Allows(
            FurnishingPermissions.Support(__instance), "remove", out var reason))
        {
            __result = false;
            __0 = reason;
        }
    }
}

[HarmonyLib.HarmonyPatch(typeof(BuildUpdate_Grid), "CheckRotation")]
internal static class FurnitureGridRotation
{
    /// <summary>
    /// Harmony passes the rotation as it was before the game's CheckRotation ran, so the postfix
    /// can discard the game's own turn for catalog items.
    /// </summary>
    private static void Prefix(BuildUpdate_Grid __instance, out float __state) => __state = __instance._rotation;
    private static void Postfix(BuildUpdate_Grid __instance, float __state)
    {
        if (!__instance.AllowRotation ||
            !FurnitureCatalog.Items.ContainsKey(__instance.ItemInstance?.ID ?? ""))
            return;
        var left = Input.GetKeyDown(KeyCode.Q);
        var right = Input.GetKeyDown(KeyCode.E);
        if (!left && !right)
            return;
        // A Q press from 0 gives 270; an E press from 270 gives 0.
        __instance._rotation = FurnitureRotationRules.KeyboardAngle(__state, left, right);
        __instance.ApplyRotation();
    }
}

[HarmonyLib.HarmonyPatch(typeof(BuildUpdate_Surface), "CheckRotation")]
internal static class FurnitureWallRotation
{
    private static void Prefix(BuildUpdate_Surface __instance, out float __state) =>
        __state = __instance.CurrentRotation;
    private static void Postfix(BuildUpdate_Surface __instance, float __state)
    {
        var id = __instance.ItemInstance?.ID ?? "";
        if (!FurnitureCatalog.Items.ContainsKey(id))
            return;
        // Catalog items that are not ceiling items always stay at zero rotation on a surface; only
        // ceiling items can be turned.
        if (!FurnitureCatalog.IsCeiling(id))
        {
            __instance.CurrentRotation = 0f;
            return;
        }
        var left = Input.GetKeyDown(KeyCode.Q);
        var right = Input.GetKeyDown(KeyCode.E);
        if (!left && !right)
            return;
        __instance.CurrentRotation = FurnitureRotationRules.KeyboardAngle(__state, left, right);
    }
}

internal static class CeilingPlacement
{
    /// <summary>
    /// Places the ghost where the view meets the underside of the hovered surface. When snap is
    /// set, it moves the ghost to the 0.25-step point and then finds the underside again. Any miss
    /// marks the preview invalid and refreshes materials only if it was valid before.
    /// </summary>
    internal static void Preview(BuildUpdate_Surface handler, bool snap)
    {
        var ghost = handler.GhostModel;
        var hovered = handler.hoveredValidSurface;
        var camera = PlayerSingleton<PlayerCamera>.Instance?.Camera;
        if (ghost == null || camera == null)
            return;
        if (hovered == null || !Aim(camera.transform.position, camera.transform.forward,
            handler.detectionRange, handler.DetectionMask.value, hovered, ghost.transform, out var point) ||
            (snap && !Underside(hovered, Snapped(hovered.transform, point), ghost.transform, out point)))
        {
            if (handler.validPosition)
            {
                handler.validPosition = false;
                handler.UpdateMaterials();
            }
            return;
        }
        var rotation = Hanging(hovered.transform, handler.CurrentRotation);
        ghost.transform.SetPositionAndRotation(point, rotation);
        handler.validPosition = NativeFurnishingAuthority.ValidateSurface(handler.ItemInstance, hovered,
            hovered.transform.InverseTransformPoint(point),
            Quaternion.Inverse(hovered.transform.rotation) * rotation, null, out _, true);
        handler.UpdateMaterials();
    }

    // Where the view first meets the underside of the hovered surface. The ghost is looked
    // through; anything else in front, or a face that does not point down, misses.
    private static bool Aim(Vector3 origin, Vector3 direction, float range, int mask,
        Il2CppScheduleOne.Building.Surface surface, Transform ghost, out Vector3 point)
    {
        point = default;
        foreach (var hit in Physics.RaycastAll(origin, direction, range, mask, QueryTriggerInteraction.Ignore)
            .OrderBy(h => h.distance))
        {
            // Hits on the ghost's own colliders are skipped. The first other hit decides the
            // result.
            if (hit.collider == null || hit.collider.transform.IsChildOf(ghost))
                continue;
            if (!hit.collider.transform.IsChildOf(surface.transform) || hit.normal.y > -0.5f)
                return false;
            point = hit.point;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Keeps only yaw: the surface's heading plus the player's turn, so the item hangs level even
    /// under a tilted surface.
    /// </summary>
    internal static Quaternion Hanging(Transform surface, float turn) =>
        Quaternion.Euler(0f, surface.eulerAngles.y + turn, 0f);

    /// <summary>
    /// Snaps local x and z to 0.25 steps through PlacementGeometry.Snap and keeps the local height
    /// unchanged.
    /// </summary>
    private static Vector3 Snapped(Transform surface, Vector3 point)
    {
        var local = surface.InverseTransformPoint(point);
        local.x = PlacementGeometry.Snap(local.x, 0.25f);
        local.z = PlacementGeometry.Snap(local.z, 0.25f);
        return surface.TransformPoint(local);
    }

    private static bool Underside(Il2CppScheduleOne.Building.Surface surface, Vector3 near, Transform ghost,
        out Vector3 point)
    {
        point = default;
        // Casts upward from 0.6 below the snapped point over 1.2 units, so it finds a downward
        // face within 0.6 above or below it. A hit on another object does not stop the search,
        // unlike Aim.
        foreach (var hit in Physics.RaycastAll(near - Vector3.up * 0.6f, Vector3.up, 1.2f, -1,
                QueryTriggerInteraction.Ignore)
            .OrderBy(h => h.distance))
        {
            if (hit.collider == null || hit.collider.transform.IsChildOf(ghost) ||
                !hit.collider.transform.IsChildOf(surface.transform) || hit.normal.y > -0.5f)
                continue;
            point = hit.point;
            return true;
        }
        return false;
    }

    internal static bool Beneath(Il2CppScheduleOne.Building.Surface surface, Vector3 position)
    {
        // True when any collider of the surface lies within a band from 0.05 below to 0.30 above
        // the position.
        foreach (var hit in Physics.RaycastAll(position - Vector3.up * 0.05f, Vector3.up, 0.35f, -1,
                QueryTriggerInteraction.Ignore))
            if (hit.collider != null && hit.collider.transform.IsChildOf(surface.transform))
                return true;
        return false;
    }
}

[HarmonyLib.HarmonyPatch(typeof(BuildUpdate_Grid), "UpdateMaterials")]
internal static class CustomGridFurnishingPreview
{
    /// <summary>
    /// Can only turn a valid preview invalid, never the reverse, and only on custom supports.
    /// </summary>
    private static void Prefix(BuildUpdate_Grid __instance)
    {
        if (!__instance._validPosition)
            return;
        var grid = __instance.closestIntersection?.tile?.OwnerGrid;
        if (!NativeFurnishingAuthority.IsCustomSupport(grid?.GUID.ToString()))
            return;
        if (!FurnishingPermissions.TryGetGridPlacement(__instance, out var support, out var origin,
            out var angle, out _) || !FurnishingPermissions.Confirmed(support?.GUID.ToString(), out _) ||
            !NativeFurnishingAuthority.ValidateGrid(__instance.ItemInstance, support, origin, angle,
                null, out _, false))
        {
            __instance._validPosition = false;
        }
    }
}

[HarmonyLib.HarmonyPatch(typeof(BuildUpdate_Surface), "UpdateMaterials")]
internal static class CustomSurfaceFurnishingPreview
{
    private static void Prefix(BuildUpdate_Surface __instance)
    {
        var surface = __instance.hoveredValidSurface;
        var ghost = __instance.GhostModel;
        if (!__instance.validPosition || surface == null || ghost == null ||
            !NativeFurnishingAuthority.IsCustomSupport(surface.GUID.ToString()))
        {
            return;
        }
        if (!FurnishingPermissions.Confirmed(surface.GUID.ToString(), out _) ||
            !NativeFurnishingAuthority.ValidateSurface(__instance.ItemInstance, surface,
                surface.transform.InverseTransformPoint(ghost.transform.position),
                Quaternion.Inverse(surface.transform.rotation) * ghost.transform.rotation,
                null, out _, false))
        {
            __instance.validPosition = false;
        }
    }
}

[HarmonyLib.HarmonyPatch(typeof(BuildableItem), "SetCulled")]
internal static class CustomFurnitureVisibility
{
    /// <summary>
    /// Caches per native object pointer whether an item's property is custom, so IsCustom is not
    /// re-run on every cull call.
    /// </summary>
    private static readonly Dictionary<nint, bool> Custom = new();
    /// <summary>
    /// Items whose meshes were already refreshed during the current revision.
    /// </summary>
    private static readonly HashSet<nint> Refreshed = new();
    private static int _revision = -1;

    internal static bool InCustomBase(BuildableItem item)
    {
        // A change to LiveFurnishings.Revision drops both caches, so items are classified again
        // after the set of furnishings changes.
        if (LiveFurnishings.Revision != _revision)
        {
            Custom.Clear();
            Refreshed.Clear();
            _revision = LiveFurnishings.Revision;
        }
        if (Custom.TryGetValue(item.Pointer, out var cached))
            return cached;
        var property = item.ParentProperty;
        // An item without a property is not cached, so it is checked again once it has one.
        if (property == null)
            return false;
        Custom[item.Pointer] = cached = CustomProperties.IsCustom(property);
        return cached;
    }

    /// <summary>
    /// __0 is the culled flag; items in custom bases are never culled by this call.
    /// </summary>
    private static void Prefix(BuildableItem __instance, ref bool __0)
    {
        if (__0 && InCustomBase(__instance))
            __0 = false;
    }

    private static void Postfix(BuildableItem __instance)
    {
        // Refresh runs once per item per revision, on the first cull call after the caches were
        // cleared.
        if (InCustomBase(__instance) && Refreshed.Add(__instance.Pointer))
            Refresh(__instance);
    }

    /// <summary>
    /// Turns off occlusion culling while dynamic on every cullable mesh of an item in a custom
    /// property.
    /// </summary>
    internal static void Refresh(BuildableItem item)
    {
        if (!CustomProperties.IsCustom(item.ParentProperty) || item.MeshesToCull == null)
            return;
        foreach (var mesh in item.MeshesToCull)
            if (mesh != null)
                mesh.allowOcclusionWhenDynamic = false;
    }
}

internal static class FurnitureRotationRules
{
    internal static float KeyboardAngle(float before, bool left, bool right)
    {
        // The % in C# keeps the sign, so -90 stays -90 and the next line lifts it to 270. Pressing
        // both keys cancels out.
        var angle = before + (right ? 1 : 0) * 90 - (left ? 1 : 0) * 90;
        angle %= 360f;
        return angle < 0 ? angle + 360f : angle;
    }
}
