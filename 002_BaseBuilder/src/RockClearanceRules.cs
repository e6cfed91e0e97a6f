/*
 * Matches map rocks by name, parent chain and material, builds an axis-aligned box for each placed
 * piece, and treats a rock as hidden when its box overlaps any piece box. Footprint supplies the
 * piece boxes, Hidden tests one rock box against them through Intersects, and Active combines a
 * rock's own on state with that result.
 */
namespace BaseBuilder;

using System;
using System.Collections.Generic;

internal static class RockClearanceRules
{
    // Rock1-4 are separate prefabs, positions and scales, not variants
    internal static int Family(string name)
    {
        // Accepts "Rock1" to "Rock4", optionally followed by " (digits)". The result is the digit
        // after "Rock", and 0 means no match, so "Rock5" and "Rocks" both give 0.
        if (name.Length < 5 || !name.StartsWith("Rock", StringComparison.Ordinal)
            || name[4] is < '1' or > '4') return 0;
        if (name.Length == 5) return name[4] - '0';

        // Nine characters is the shortest suffixed form, as in "Rock3 (7)", so "Rock3 ()" is
        // rejected. "Rock3 (12)" passes the digit loop and returns 3.
        if (name.Length < 9 || name[5] != ' ' || name[6] != '(' || name[name.Length - 1] != ')') return 0;
        for (var i = 7; i < name.Length - 1; i++) if (name[i] is < '0' or > '9') return 0;
        return name[4] - '0';
    }

    internal static bool MapGroup(string parent, string grandparent, string map)
        => parent == "Rocks" && grandparent == "Hyland Point" && map == "Map";

    internal static bool LodName(int family, int index, string name)
        => family is >= 1 and <= 4 && index is >= 0 and <= 2
            && name == "Rock" + family + "_LOD" + index;

    internal static bool Material(string name)
        => name.Replace(" (Instance)", "", StringComparison.Ordinal) == "rock mat";

    internal readonly record struct Box(float MinX, float MinY, float MinZ, float MaxX, float MaxY, float MaxZ);

    internal static bool Bounded(Box b)
    {
        // A box counts only if all six values are finite, every extent is positive and no side
        // exceeds 8 units.
        return Finite(b.MinX) && Finite(b.MinY) && Finite(b.MinZ) && Finite(b.MaxX) && Finite(b.MaxY) && Finite(b.MaxZ)
            && b.MaxX > b.MinX && b.MaxY > b.MinY && b.MaxZ > b.MinZ
            && b.MaxX - b.MinX <= 8f && b.MaxY - b.MinY <= 8f && b.MaxZ - b.MinZ <= 8f;
    }

    /// <summary>
    /// Only the second box must pass Bounded; the first only needs positive extents. The
    /// comparisons are strict, so boxes that merely touch faces do not intersect.
    /// </summary>
    internal static bool Intersects(Box a, Box b) => Bounded(b)
        && a.MaxX > a.MinX && a.MaxY > a.MinY && a.MaxZ > a.MinZ
        && a.MinX < b.MaxX && a.MaxX > b.MinX
        && a.MinY < b.MaxY && a.MaxY > b.MinY
        && a.MinZ < b.MaxZ && a.MaxZ > b.MinZ;

    internal static Box Footprint(Anchor anchor, Piece piece)
    {
        var r = RoadGeometry.Footprint(anchor, piece);
        var p = Rules.Position(anchor, piece);
        float length;
        // For these kinds the road footprint is replaced by a rectangle with fixed half-sizes,
        // centred on the piece position plus an offset. For example, a Driveway of length 6 gets
        // an across of 3.08 and a Z offset of -1 before rotation.
        var oversized = piece.Kind is PieceKind.DeliverySpot or PieceKind.EntranceSteps
            or PieceKind.LightSwitch or PieceKind.Driveway;
        if (oversized)
        {
            length = Rules.DrivewayLength(piece.FoundationHeight);
            float along = piece.Kind == PieceKind.DeliverySpot ? 2.33f
                : piece.Kind == PieceKind.EntranceSteps ? 1.23f
                : piece.Kind == PieceKind.Driveway ? 2.03f : 0.16f;
            float across = piece.Kind == PieceKind.DeliverySpot ? 3.83f
                : piece.Kind == PieceKind.EntranceSteps ? 2.08f
                : piece.Kind == PieceKind.Driveway ? Math.Min(3.98f, length * 0.5f + 0.08f) : 0.12f;
            // Odd quarter turns swap the half-sizes, so a DeliverySpot turned once spans 3.83 in X
            // and 2.33 in Z. Anchor 3 plus piece 2 gives turn 1.
            var turn = (anchor.Rotation + piece.Rotation) & 3;
            var o = Rules.Rotate(0f,
                piece.Kind == PieceKind.LightSwitch ? 1.8f
                    : piece.Kind == PieceKind.Driveway ? 2f - length * 0.5f : 0f,
                turn);
            if ((turn & 1) != 0)
            {
                (along, across) = (across, along);
            }

            r = new RoadGeometry.Rect(
                p.X + o.x - along, p.Z + o.z - across,
                p.X + o.x + along, p.Z + o.z + across);
        }

        var low = p.Y - 0.6f;
        // Built-in pads are resizable models but have fixed-size colliders.
        // Their effective model lower bound is the asphalt above foundation - 0.08.
        if (Rules.IsGroundSupport(piece))
        {
            low = Math.Min(low, p.Y - piece.FoundationHeight - 0.08f);
        }

        return new Box(r.MinX, low, r.MinZ, r.MaxX, p.Y + 3.2f, r.MaxZ);
    }

    internal static bool Hidden(Box rock, IReadOnlyList<Box> areas)
    {
        for (var i = 0; i < areas.Count; i++) if (Intersects(areas[i], rock)) return true;
        return false;
    }

    internal static bool Active(bool original, bool hidden) => original && !hidden;

    private static bool Finite(float n) => !float.IsNaN(n) && !float.IsInfinity(n);
}
