#nullable disable
namespace BaseBuilder;

using System.Collections.Generic;
using System;
using System.Linq;

/// <summary>How far a piece's own face reaches across a small area of it, read from the pieces themselves.
/// A solid surface is left alone (zero), and a wall with real ledge reads to every board, column and frame in it.</summary>
internal static class WallFaces
{
    /// <summary>The clearance a panel already has off the piece's face; parts within it do not lift the panel.</summary>
    internal const float Collider = 0.12f;
    /// <summary>The deepest any one area stands the panel off its piece.</summary>
    internal const float MaxLift = 0.05f;

    /// <summary>How far the parts of a designed wall stand out over a rectangle of its face on the given side, in its
    /// local space, beyond the collider; zero where nothing does. The rectangle is clamped to the wall's own extent.</summary>
    internal static float Lift(PieceKind kind, BuildStyle style, WallVariant variant, int side,
        float x0, float x1, float y0, float y1)
    {
        // A zero side has no face, and the negated comparisons also reject NaN bounds.
        if (!WallLayout.Designed(kind) || side == 0 || !(x1 >= x0) || !(y1 >= y0)) return 0;
        x0 = Math.Max(x0, -2); x1 = Math.Min(x1, 2);
        y0 = Math.Max(y0, 0); y1 = Math.Min(y1, 3);
        if (x1 < x0 || y1 < y0) return 0;
        // Bounds are keyed to the centimetre, so rectangles differing by less than that share one
        // cached answer.
        var key = (kind, style, variant, Math.Sign(side), (int)MathF.Round(x0 * 100), (int)MathF.Round(x1 * 100), (int)MathF.Round(y0 * 100), (int)MathF.Round(y1 * 100));
        if (Lifts.TryGetValue(key, out float cached)) return cached;
        if (!Faces.TryGetValue((kind, style, variant), out var walls))
            walls = Faces[(kind, style, variant)] = WallDesign.Parts(kind, style, variant)
                .Where(p => p.Leaf == 0 && p.Mat != WallMat.Glass && p.Shape != WallShape.Ball && p.Shape != WallShape.Tri).ToList();
        // Samples are at most 4 cm apart; a 4 by 3 metre face gives 101 by 76 points.
        int steps = Math.Max(1, (int)MathF.Ceiling((x1 - x0) / 0.04f)), bars = Math.Max(1, (int)MathF.Ceiling((y1 - y0) / 0.04f));
        // Starting at the collider means parts within it never raise the result above zero.
        float lift = Collider;
        for (int i = 0; i <= steps; i++)
            for (int j = 0; j <= bars; j++)
            {
                // Samples run from end to end, both edges included.
                float x = x0 + (x1 - x0) * i / steps, y = y0 + (y1 - y0) * j / bars;
                // Only the part's depth toward the asked side counts, its centre offset flipped
                // for the back.
                foreach (WallPart p in walls)
                    if (Covers(p, x, y)) lift = Math.Max(lift, Math.Sign(side) * p.Z + p.HalfDepth);
            }
        // Only what stands proud of the collider lifts the panel, and never past MaxLift.
        float result = Math.Clamp(lift - Collider, 0f, MaxLift);
        // The whole cache is dropped once past 4096 entries, bounding memory at the cost of
        // recomputing.
        if (Lifts.Count > 4096) Lifts.Clear(); Lifts[key] = result;
        return result;
    }

    /// <summary>The parts of each design are built once and kept, as are the answers, since the same walls are asked
    /// about again and again.</summary>
    private static readonly Dictionary<(PieceKind, BuildStyle, WallVariant), List<WallPart>> Faces = new();
    private static readonly Dictionary<(PieceKind, BuildStyle, WallVariant, int, int, int, int, int), float> Lifts = new();

    private static bool Covers(WallPart p, float x, float y)
    {
        // Prisms are tested against their outline exactly; all other shapes use a bounding
        // rectangle.
        if (p.Shape == WallShape.Prism)
            return Inside(p.Outline, x, y);
        float halfW, halfH;
        if (p.Shape == WallShape.Cylinder)
        {
            (halfW, halfH) = p.Axis == 'z' ? (p.SX, p.SX) : p.Axis == 'y' ? (p.SX, p.SY * 0.5f) : (p.SY * 0.5f, p.SX);
        }
        else
        {
            // A box turned about the face's normal covers its rotated bounds.
            float a = p.RZ * MathF.PI / 180;
            // E.g. a 1 by 0.2 box turned 90 degrees gives half-width 0.1 and half-height 0.5.
            halfW = MathF.Abs(p.SX * 0.5f * MathF.Cos(a)) + MathF.Abs(p.SY * 0.5f * MathF.Sin(a));
            halfH = MathF.Abs(p.SX * 0.5f * MathF.Sin(a)) + MathF.Abs(p.SY * 0.5f * MathF.Cos(a));
        }
        return MathF.Abs(x - p.X) <= halfW && MathF.Abs(y - p.Y) <= halfH;
    }

    /// <summary>Whether a point lies within a prism's outline, given as x,y pairs (even-odd rule).</summary>
    private static bool Inside(float[] o, float x, float y)
    {
        bool inside = false;
        for (int i = 0, j = o.Length / 2 - 1; i < o.Length / 2; j = i++)
        {
            (float ax, float ay, float bx, float by) = (o[2 * i], o[2 * i + 1], o[2 * j], o[2 * j + 1]);
            // The straddle test excludes horizontal edges, so the division never has a zero
            // divisor.
            if (ay > y != by > y && x < (bx - ax) * (y - ay) / (by - ay) + ax) inside = !inside;
        }
        return inside;
    }
}
