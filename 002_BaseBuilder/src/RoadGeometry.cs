/*
 * Turns a piece placed at an anchor into an axis-aligned rectangle on the X/Z plane and tests such
 * rectangles against road triangles. Footprint starts from the piece's world position, picks a
 * local centre offset and half-sizes by piece kind, then rotates the offset by quarter turns.
 * Intersects runs a separating-axis test. TrafficMaterial decides which material names count as
 * road.
 */
namespace BaseBuilder;

/// <summary>Pure in-memory road collision helpers; no Unity, filesystem, or game access.</summary>
internal static class RoadGeometry
{
    /// <summary>Precise placement area for the symmetric visible pieces this mod currently adds.</summary>
    internal static Rect Footprint(Anchor anchor, Piece piece)
    {
        (float x, _, float z) = Rules.Position(anchor, piece);
        float localX = 0, localZ = 0;
        // The default is a 4.16 m square centred on the piece position.
        float halfX = 2.08f, halfZ = 2.08f;
        int rotation = anchor.Rotation;
        if (Rules.IsEdge(piece))
        {
            // Edge pieces sit 2 m along local Z as a thin strip 0.56 m deep.
            localZ = 2f;
            halfX = 2.08f;
            halfZ = 0.28f;
            rotation += piece.Rotation;
        }
        if (piece.Kind is PieceKind.Doorway or PieceKind.DoubleDoor)
        {
            // Door kinds replace the depth so that they span local Z 1.72 to 3.68.
            localZ = 2.7f;
            halfZ = 0.98f;
        }
        else if (piece.Kind == PieceKind.DeliverySpot)
        {
            halfX = 2.25f + 0.08f;
            halfZ = 3.75f + 0.08f;
            rotation += piece.Rotation;
        }
        else if (piece.Kind == PieceKind.Driveway)
        {
            localZ = Rules.SupportCentre(piece);
            halfZ = Rules.SupportLength(piece) * 0.5f + 0.08f;
            rotation += piece.Rotation;
        }
        else if (Rules.IsClimb(piece))
        {
            rotation += piece.Rotation;
            if (piece.Kind == PieceKind.NarrowStairs) halfX = 1.08f;
        }
        else if (piece.Kind == PieceKind.SupportColumn)
        {
            halfX = halfZ = 0.33f;
        }

        (float dx, float dz) = Rules.Rotate(localX, localZ, rotation & 3);
        // Odd quarter turns swap the half-sizes. With rotation 1, an edge strip's 2.08 by 0.28
        // becomes 0.28 by 2.08.
        if ((rotation & 1) != 0) (halfX, halfZ) = (halfZ, halfX);
        return new Rect(x + dx - halfX, z + dz - halfZ, x + dx + halfX, z + dz + halfZ);
    }

    /// <summary>Conservative triangle/rectangle intersection returning false for degenerate triangles.</summary>
    internal static bool Intersects(Rect r, Point a, Point b, Point c)
    {
        bool Separated(Point p, Point q)
        {
            // (nx, nz) is the normal of edge p to q, used as the projection axis.
            float nx = q.Z - p.Z, nz = p.X - q.X;
            float projectedA = nx * a.X + nz * a.Z;
            float projectedB = nx * b.X + nz * b.Z;
            float projectedC = nx * c.X + nz * c.Z;
            float centre = nx * (r.MinX + r.MaxX) * 0.5f + nz * (r.MinZ + r.MaxZ) * 0.5f;
            float radius = MathF.Abs(nx) * (r.MaxX - r.MinX) * 0.5f + MathF.Abs(nz) * (r.MaxZ - r.MinZ) * 0.5f;
            // The axis separates the shapes when all three projections lie on one side of the
            // rectangle's projected interval. Exact touching counts as separated.
            return MathF.Min(projectedA, MathF.Min(projectedB, projectedC)) >= centre + radius
                || MathF.Max(projectedA, MathF.Max(projectedB, projectedC)) <= centre - radius;
        }

        // When twice the triangle's area is below 1e-5, it is treated as degenerate and never
        // collides.
        if (MathF.Abs((b.X - a.X) * (c.Z - a.Z) - (b.Z - a.Z) * (c.X - a.X)) < 1e-5f) return false;
        // Tests the bounding box first. The comparisons use <=, so a triangle that only touches an
        // edge is rejected here.
        if (MathF.Max(a.X, MathF.Max(b.X, c.X)) <= r.MinX || MathF.Min(a.X, MathF.Min(b.X, c.X)) >= r.MaxX
            || MathF.Max(a.Z, MathF.Max(b.Z, c.Z)) <= r.MinZ || MathF.Min(a.Z, MathF.Min(b.Z, c.Z)) >= r.MaxZ) return false;
        return !Separated(a, b) && !Separated(b, c) && !Separated(c, a);
    }

    internal static bool TrafficMaterial(string name)
    {
        // Unity adds " (Instance)" to the names of instantiated materials. The suffix is removed
        // so that copies match the base names.
        name = name.Replace(" (Instance)", "", StringComparison.OrdinalIgnoreCase).Trim().ToLowerInvariant();
        return name is "straight road 10m mat" or "straight road 10m mat nolines"
            or "straight road 10x4 mat" or "straight road 10x4 mat nolines" or "bend road 10m mat" or "15 wedge road mat"
            or "overpass road mat" or "bend road 10m mat nolines" or "60d road mat" or "road cap mat"
            or "t-intersection 10m road mat" or "x-intersection 10m road mat";
    }

    internal readonly record struct Point(float X, float Z);
    internal readonly record struct Rect(float MinX, float MinZ, float MaxX, float MaxZ);
}
