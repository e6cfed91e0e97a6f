/*
 * Supplies the geometry that placement relies on: a per-kind box in piece-local space, grid
 * snapping or free origins, the nearest deck for a climbing piece, the kinds that may overlap
 * soil, and where a ray meets a horizontal plane. Box reads only the piece's kind and foundation
 * height. TryClimbSupport scans the world's pieces under one anchor. Snap and TryPlane reject
 * non-finite input rather than produce NaN.
 */
using System;

namespace BaseBuilder;

internal static class PlacementGeometry
{
    /// <summary>
    /// Returns a center and a size that reads as half-extents: a foundation is centered half its
    /// height below zero with half its height as size, so its top sits at 0. Checks run top to
    /// bottom and the first match wins. Anything unmatched gets a 4 by 1.3 by 4 box resting on y 0.
    /// </summary>
    internal static ((float x, float y, float z) center,
        (float x, float y, float z) size) Box(Piece p)
    {
        if (p.Kind == PieceKind.Foundation)
            return ((0, -p.FoundationHeight * 0.5f, 0),
                (1.98f, p.FoundationHeight * 0.5f, 1.98f));
        if (Rules.IsDeck(p)) return ((0, -0.11f, 0),
            (1.92f, 0.075f, 1.92f));
        if (Rules.IsEdge(p))
        {
            // Edge pieces sit on the cell edge at local z 2. The .03 taken off the half-height
            // keeps the box just short of full height, so a 3-high wall has its center at 1.5 and
            // a half-height of 1.47.
            float height = p.Kind == PieceKind.HalfWall ? 1.36f
                : p.Kind == PieceKind.Railing ? 1.05f
                : p.Kind == PieceKind.Fence ? 1.6f
                : Rules.IsRoofInfill(p) ? .5f : 3;
            return ((0, height * .5f, 2), (1.92f, height * .5f - .03f, .065f));
        }
        if (p.Kind == PieceKind.Driveway)
        {
            // The box is centered half its length in from the edge at z 2, so it extends inward
            // from that edge. Its top stays at 0 while its bottom is raised by .12.
            float length = Rules.DrivewayLength(p.FoundationHeight);
            return ((0, -p.FoundationHeight * .5f + .06f, 2 - length * .5f),
                (1.92f, p.FoundationHeight * .5f - .06f, length * .5f - .12f));
        }
        if (p.Kind == PieceKind.EntranceSteps) return ((0,
            -p.FoundationHeight * .5f + .09f, 0),
            (1.15f, p.FoundationHeight * .5f - .09f, 1.9f));
        if (Rules.IsClimb(p)) return ((0, 1.5f, 0),
            (p.Kind == PieceKind.NarrowStairs ? .92f : 1.92f, 1.44f, 1.92f));
        if (p.Kind == PieceKind.SupportColumn)
            return ((0, 1.5f, 0), (.23f, 1.44f, .23f));
        if (p.Kind == PieceKind.StairRailing)
            return ((0, 2.1f, 0), (.04f, 1.85f, 1.85f));
        // Math.Max keeps a garden patch at least .02 in half-height even when its foundation
        // height is near zero.
        if (Rules.IsGardenPatch(p))
            return ((0, -p.FoundationHeight * .5f, 0),
                (1.95f, Math.Max(.02f, p.FoundationHeight * .5f - .01f), 1.95f));
        if (p.Kind == PieceKind.LightSwitch)
            return ((0, 1.2f, 1.8f), (.1f, .15f, .06f));
        return ((0, .65f, 0), (2, .65f, 2));
    }

    /// <summary>
    /// A move always gets false here, so only newly placed floors and foundations can keep an
    /// unsnapped origin.
    /// </summary>
    internal static bool UsesFreeOrigin(bool freeBasePosition,
        PieceKind kind, bool moving) =>
        freeBasePosition && !moving
        && (kind == PieceKind.Floor || kind == PieceKind.Foundation);

    internal static float OriginCoordinate(float value, float step,
        bool freeBasePosition) => freeBasePosition ? value : Snap(value, step);

    internal static bool TryClimbSupport(World world, string anchorId,
        float x, float y, float z, out Piece support)
    {
        support = null;
        if (!float.IsFinite(x) || !float.IsFinite(y)
            || !float.IsFinite(z)) return false;
        // The search keeps the same-anchor deck within 2.8 on each horizontal axis and 3.5
        // vertically with the lowest score. The score is squared horizontal distance plus a tenth
        // of the height gap. A deck 1 to the side (score 1) loses to one directly below but 3
        // lower (score .3).
        float best = float.MaxValue;
        bool found = false;
        foreach (Piece p in world.Pieces)
            if (p.AnchorId == anchorId && Rules.IsDeck(p))
            {
                var c = Rules.LocalPosition(p);
                float dx = x - c.X, dz = z - c.Z, dy = y - c.Y;
                if (Math.Abs(dx) > 2.8f || Math.Abs(dz) > 2.8f
                    || Math.Abs(dy) > 3.5f) continue;
                float score = dx * dx + dz * dz + Math.Abs(dy) * .1f;
                // The comparison is strict, so on a tie the deck met first in world order is kept.
                if (score < best) { best = score; support = p; found = true; }
            }
        return found;
    }

    internal static bool AllowsSoilOverlap(PieceKind kind) =>
        kind == PieceKind.Floor || kind == PieceKind.Ramp
        || kind == PieceKind.Stairs || kind == PieceKind.Foundation
        || kind == PieceKind.EntranceSteps || kind == PieceKind.NarrowStairs
        || kind == PieceKind.StairRailing || kind == PieceKind.GardenPatch
        || kind == PieceKind.Driveway;

    /// <summary>
    /// Rounds to the nearest multiple of step, with halves going away from zero: 3 with step 2
    /// gives 4, and -3 gives -4. A zero, negative or non-finite step, or a non-finite value, comes
    /// back unchanged.
    /// </summary>
    internal static float Snap(float value, float step) =>
        step > 0 && float.IsFinite(step) && float.IsFinite(value)
            ? MathF.Round(value / step, MidpointRounding.AwayFromZero) * step
            : value;

    internal static bool TryPlane(
        (float X, float Y, float Z) origin,
        (float X, float Y, float Z) direction,
        float height,
        float maximumDistance,
        out (float X, float Y, float Z) point)
    {
        point = default;
        // Rays nearly parallel to the plane, with a vertical component under .015, are refused
        // before the division can blow up.
        if (!float.IsFinite(origin.X) || !float.IsFinite(origin.Y)
            || !float.IsFinite(origin.Z)
            || !float.IsFinite(direction.X) || !float.IsFinite(direction.Y)
            || !float.IsFinite(direction.Z) || !float.IsFinite(height)
            || !float.IsFinite(maximumDistance) || maximumDistance <= 0
            || Math.Abs(direction.Y) < .015f) return false;
        // The distance is measured in lengths of the direction vector, so the limit is in world
        // units only for a normalised direction. Origin y 5, height 2 and direction y -.5 give
        // distance 6. A negative result means the plane lies behind the ray.
        float distance = (height - origin.Y) / direction.Y;
        if (!float.IsFinite(distance) || distance < 0
            || distance > maximumDistance) return false;
        // Y is set to the plane height directly instead of being computed, so the point lies
        // exactly on the plane.
        point = (origin.X + direction.X * distance, height,
            origin.Z + direction.Z * distance);
        return float.IsFinite(point.X) && float.IsFinite(point.Z);
    }
}
