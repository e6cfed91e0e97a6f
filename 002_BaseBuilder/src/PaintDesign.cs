namespace BaseBuilder;

/// <summary>
/// Where a paint pattern puts ink within one repeating cell: coordinates from 0 to 1 across the cell map to
/// 1 where the pattern inks and 0 where it doesn't. A pattern never asks what it is drawn onto, so the same
/// figure repeats the same way on any surface.
/// </summary>
static class PaintDesign
{
    /// <summary>
    /// <paramref name="v"/> folded into the cell, 0 to 1. A value within a hair of a whole number counts as
    /// 0, so a shape that runs just past the edge of the cell doesn't reappear on the far side.
    /// </summary>
    static float Repeat(float v)
    {
        // Subtracting the floor folds negative values too: -0.25 becomes 0.75.
        var f = v - MathF.Floor(v);
        // Both ends snap to 0: 0.999995 and 0.000004 both become 0.
        return f < 1e-5f || f > 1f - 1e-5f ? 0f : f;
    }

    /// <summary>
    /// Whether a pattern inks a point: 1 if it does, 0 if not. <paramref name="u"/> runs along the band,
    /// <paramref name="v"/> across it; both are folded into the cell first.
    /// </summary>
    internal static float Ink(PaintPattern pattern, float u, float v)
    {
        u = Repeat(u);
        v = Repeat(v);

        // Offsets from the cell centre, used by the round and diamond-shaped patterns.
        var dx = u - 0.5f;
        var dy = v - 0.5f;

        var on = pattern switch
        {
            // One band per cell, a little under a quarter of its width.
            PaintPattern.Stripes   => u < 0.22f,

            // Ink where both coordinates are on the same half of the cell.
            PaintPattern.Checker   => (u < 0.5f) == (v < 0.5f),

            // A zigzag running the band.
            PaintPattern.Herringbone
                => Repeat(v + MathF.Abs(u * 2f - 1f)) < 0.22f,

            // Two thin lines per cell: one at its start, one near its end.
            PaintPattern.Pinstripe => u < 0.035f || (u > 0.92f && u < 0.95f),

            // A round dot in the middle of each cell.
            PaintPattern.Dots      => dx * dx + dy * dy < 0.015f,
            PaintPattern.Diamonds  => MathF.Abs(MathF.Abs(dx) + MathF.Abs(dy) - 0.35f) < 0.025f,

            // Two arcs centred low in the cell, with a vertical rule rising through the middle above them.
            PaintPattern.Deco
                => MathF.Abs(MathF.Sqrt(dx * dx + (v - 0.05f) * (v - 0.05f)) - 0.72f) < 0.028f
                   || MathF.Abs(MathF.Sqrt(dx * dx + (v - 0.05f) * (v - 0.05f)) - 0.55f) < 0.018f
                   || (MathF.Abs(dx) < 0.012f && v > 0.55f),

            // A flower centred in the cell.
            PaintPattern.Floral    => Flower(dx, dy),

            // Two sets of diagonal lines crossing each other.
            PaintPattern.Trellis   => MathF.Abs(Repeat(u + v) - 0.5f) < 0.035f
                                      || MathF.Abs(Repeat(u - v) - 0.5f) < 0.035f,

            // Lines along the cell's edges, with an inner frame set in from each side.
            PaintPattern.Panels    => u < 0.035f || v < 0.035f
                                      || (u > 0.1f && u < 0.12f) || (u > 0.88f && u < 0.9f)
                                      || (v > 0.1f && v < 0.12f) || (v > 0.88f && v < 0.9f),

            _                      => false,
        };

        return on ? 1f : 0f;
    }

    /// <summary>
    /// The share of <paramref name="pattern"/> covering a pixel <paramref name="pixel"/> wide, averaged over
    /// 4x4 samples spread across it.
    /// </summary>
    internal static float Coverage(PaintPattern pattern, float u, float v, float pixel)
    {
        float ink = 0f;
        // Samples sit at offsets -1.5, -0.5, 0.5 and 1.5 times a quarter pixel, so they are spread
        // evenly across the pixel around the point and centred on it.
        var step = pixel * 0.25f;

        for (var i = 0; i < 4; i++)
        {
            for (var j = 0; j < 4; j++)
            {
                ink += Ink(pattern, u + (i - 1.5f) * step, v + (j - 1.5f) * step);
            }
        }

        // Each sample is 0 or 1, so coverage is a multiple of 1/16: six inked samples give 0.375.
        return ink / 16f;
    }

    /// <summary>
    /// A six-lobed flower outline with a round centre and a short diagonal stroke further out.
    /// </summary>
    static bool Flower(float x, float y)
    {
        var radius = MathF.Sqrt(x * x + y * y);
        var angle = MathF.Atan2(y, x);
        // The petal radius swings between 0.125 and 0.255 six times around the circle, which gives
        // the lobes.
        var petal = 0.19f + 0.065f * MathF.Cos(angle * 6f);
        // x + y near 0 is the diagonal from upper left to lower right; the radius band keeps only
        // the stroke between 0.33 and 0.47.
        return MathF.Abs(radius - petal) < 0.023f || radius < 0.04f
            || (MathF.Abs(x + y) < 0.025f && radius > 0.33f && radius < 0.47f);
    }
}
