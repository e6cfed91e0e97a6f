using System;
using HarmonyLib;
using UnityEngine;
using Il2Cpp;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.EntityFramework;

namespace BaseBuilder;

/// <summary>
/// Where a wall item puts its back.
///
/// <para>Sometimes an item is seated at the usual standoff from a built wall face, which
/// is 0.12 off the face, give or take 0.03. When that happens, its bounding box is measured
/// in the wall's frame. The item is then pushed out far enough to clear the lift of that
/// face over the box's extent.</para>
/// </summary>
internal static class WallItemDepth
{
    internal static Vector3 Settle(Surface surface, SurfaceItem shape, Vector3 position, Quaternion rotation)
    {
        try
        {
            var r = BuilderMod.Instance?.Renderer;
            var collider = shape?.BoundingCollider;
            // Anything that can't be measured, or a surface with no built wall face, keeps the
            // pose it was given.
            if (collider == null || r == null || !r.WallFace(surface.GUID.ToString(), out var piece, out var style, out var variant))
                return position;

            var local = surface.transform.InverseTransformPoint(position);
            // Depth is measured from the plane 2 units out along the surface's local z; the sign
            // says which side of that plane the item is on.
            var depth = local.z - 2f;
            int sign = Math.Sign(depth);
            // Only items seated at the usual standoff are adjusted: a depth of 0.09 to 0.15 on
            // either side, never exactly zero.
            if (sign == 0 || Math.Abs(Math.Abs(depth) - 0.12f) > 0.03f) return position;

            // This body's bounds in wall space, not just where its origin falls.
            var measure = shape.transform.worldToLocalMatrix * collider.transform.localToWorldMatrix;
            float minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue, maxY = float.MinValue;
            // The eight corners of the box: bit 0 picks the x side, bit 1 the y side and bit 2 the
            // z side.
            for (int i = 0; i < 8; i++)
            {
                var corner = collider.center + Vector3.Scale(collider.size * 0.5f,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                // Each corner is posed as the item will be, by the passed rotation about the
                // passed position, then taken into the wall's frame.
                var p = surface.transform.InverseTransformPoint(position + rotation * measure.MultiplyPoint3x4(corner));
                minX = Math.Min(minX, p.x); maxX = Math.Max(maxX, p.x);
                minY = Math.Min(minY, p.y); maxY = Math.Max(maxY, p.y);
            }

            // The required standoff is the base 0.12 plus whatever the face rises over the box's x
            // and y span on this side.
            float lift = 0.12f + WallFaces.Lift(piece, style, variant, sign, minX, maxX, minY, maxY);
            // A 0.0002 tolerance keeps an item already at the lift from being rewritten over
            // rounding.
            if (Math.Abs(depth) >= lift - 0.0002f) return position;
            // Pushes out on the same side it was found on; for example sign -1 with a lift of 0.15
            // puts local z at 1.85.
            local.z = 2f + sign * lift;
            return surface.transform.TransformPoint(local);
        }
        catch (Exception e)
        {
            // On any failure the given pose stands, so a measurement error never blocks placement.
            QuietFailure.Once("Setting how far a wall item stands off the wall", e);
            return position;
        }
    }
}

/// <summary>
/// Settles a surface item's pose each time the game writes its transform data.
/// </summary>
[HarmonyPatch(typeof(SurfaceItem), nameof(SurfaceItem.SetTransformData))]
internal static class WallItemDepthOnWall
{
    private static void Postfix(SurfaceItem __instance, string __0)
    {
        // Ceiling furnishings seat through the same item path, but their depth is not
        // the wall's.
        string id = __instance.ItemInstance?.ID ?? "";
        if (FurnitureCatalog.IsCeiling(id)) return;

        var parent = __instance.ParentSurface;
        // Without a parent reference, the surface is looked up by the GUID string passed to the
        // method, but only when it parses.
        if (parent == null && Guid.TryParse(__0, out var guid))
        {
            try { parent = Il2Cpp.GUIDManager.GetObject<Surface>(new Il2CppSystem.Guid(__0)); }
            catch (Exception) { }
        }
        if (parent == null) return;
        // Reads the pose the game has just written, so this must run after the original method.
        var t = ((Component)__instance).transform;
        var settled = WallItemDepth.Settle(parent, __instance, t.position, t.rotation);
        // Guarded: the transform is only written when the settled pose differs.
        if ((settled - t.position).sqrMagnitude > 1e-10f) t.position = settled;
    }
}
