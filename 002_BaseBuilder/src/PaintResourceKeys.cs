/*
 * Works out which cached paint resources can be released. Key folds the colour out of artwork
 * patterns, so every colour of one artwork shares a single key. Live gathers the keys the world's
 * pieces still use, covering each piece's main, inside, outside and trim paint. UnusedToRelease
 * picks the cached keys missing from that live set but holds back the last UnusedReserve of them,
 * in the order the cache enumerates.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BaseBuilder;

internal static class PaintResourceKeys
{
    /// <summary>
    /// Unused keys kept cached: with 40 unused keys, the first 8 in enumeration order are released
    /// and 32 stay.
    /// </summary>
    internal const int UnusedReserve = 32;

    internal static (PaintPattern Pattern, string Color) Key(
        PaintPattern pattern,
        string color) =>
        (pattern, Wallpapers.IsArtwork(pattern) ? "" : color);

    internal static HashSet<(PaintPattern Pattern, string Color)>
        Live(World world)
    {
        var keys = new HashSet<(PaintPattern, string)>();
        void Add(PaintPattern pattern, string color)
        {
            // The natural pattern never gets a key, so unpainted surfaces add nothing to the live
            // set.
            if (pattern != PaintPattern.Natural)
                keys.Add(Key(pattern, color));
        }
        foreach (Piece piece in world.Pieces)
        {
            Add(piece.Paint, piece.PaintColor);
            // A side with no pattern of its own falls back to the main pattern and the main colour
            // together. A side with its own pattern uses its own colour.
            PaintPattern inside = piece.InsidePaint ?? piece.Paint;
            Add(inside, piece.InsidePaint != null
                ? piece.InsideColor : piece.PaintColor);
            PaintPattern outside = piece.OutsidePaint ?? piece.Paint;
            Add(outside, piece.OutsidePaint != null
                ? piece.OutsideColor : piece.PaintColor);
            PaintPattern trim = piece.TrimPaint ?? piece.Paint;
            Add(trim, piece.TrimPaint != null
                ? piece.TrimColor : piece.PaintColor);
        }
        return keys;
    }

    internal static (PaintPattern Pattern, string Color)[] UnusedToRelease(
        IEnumerable<(PaintPattern Pattern, string Color)> cached,
        ISet<(PaintPattern Pattern, string Color)> live)
    {
        var unused = cached.Where(key => !live.Contains(key)).ToArray();
        // Math.Max holds the count at zero when fewer than UnusedReserve keys are unused, so 10
        // unused keys release none.
        return unused.Take(Math.Max(0, unused.Length - UnusedReserve))
            .ToArray();
    }
}
