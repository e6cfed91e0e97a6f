#nullable disable
namespace BaseBuilder;

using System;
using System.Collections.Generic;
using System.Linq;

internal static class WallLayout
{
    /// <summary>Wall <em>profiles</em> have a detailed set, so the opening can be cut or mirrored on an <see cref="WallVariant"/>.
    /// Every other wall shape is one finished plank with no cut-out or opposite side, so its name never changes what it is;
    /// it keeps the plain plank.</summary>
    internal static bool Designed(PieceKind kind) => kind is PieceKind.Wall or PieceKind.Doorway or PieceKind.Window or PieceKind.DoubleDoor or PieceKind.GarageDoor or PieceKind.LargeWindow or PieceKind.HalfWall or PieceKind.GableWall or PieceKind.SlopeWall;

    /// <summary>A piece that stands the full height of a storey.</summary>
    private static bool FullHeight(PieceKind kind) => kind is PieceKind.Wall or PieceKind.Doorway or PieceKind.Window or PieceKind.DoubleDoor or PieceKind.GarageDoor or PieceKind.LargeWindow;

    /// <summary>The shape and surface of every designed wall, from where it stands and what is built around it.
    /// It reads the world and changes nothing, so it is safe to recompute after any edit: which side of a wall faces
    /// indoors, and at which end a full-height wall meets another at a corner, so that only one of the two closes it.</summary>
    internal static Dictionary<string, WallVariant> Analyze(World world)
    {
        var anchors = world.Anchors.GroupBy(a => a.Id)
            .ToDictionary(g => g.Key, g => g.First());
        var decks = new List<(float X, float Y, float Z)>();
        var covers = new List<(float X, float Y, float Z)>();
        bool Indoors(float x, float y, float z) => decks.Any(p => Near(p, x, z) && Math.Abs(p.Y - y) < 0.6f)
            && covers.Any(p => Near(p, x, z) && p.Y - y is > 2.2f and < 3.8f);
        var edges = new List<Edge>();
        foreach (Piece piece in world.Pieces)
        {
            // Pieces whose anchor is missing are skipped entirely, so they neither count as decks
            // or roofs nor get a variant.
            if (!anchors.TryGetValue(piece.AnchorId, out Anchor anchor)) continue;
            var position = Rules.Position(anchor, piece);
            // A deck counts both as floor under a side and as cover over the storey below it.
            if (Rules.IsDeck(piece)) { decks.Add(position); covers.Add(position); }
            else if (Rules.IsRoof(piece)) covers.Add(position);
            if (!Designed(piece.Kind)) continue;
            // The double modulo keeps the quarter-turn count in 0 to 3 even when the summed
            // rotation is negative, e.g. -1 gives 3.
            int direction = ((anchor.Rotation + piece.Rotation) % 4 + 4) % 4;
            (float alongX, float alongZ) = Rules.Rotate(0, 2, direction);
            (float acrossX, float acrossZ) = Rules.Rotate(1, 0, direction);
            (float normalX, float normalZ) = Rules.Rotate(0, 1, direction);
            // The stored point is the wall's line, two metres from the piece position along the
            // rotated z axis.
            edges.Add(new Edge(piece, position.X + alongX, position.Y, position.Z + alongZ, acrossX, acrossZ, normalX, normalZ));
        }
        // A side is indoors when a deck lies under it and a deck or roof covers it; gable and slope walls take their
        // side from the full-height wall they stand on.
        foreach (Edge edge in edges.Where(e => e.Piece.Kind is not (PieceKind.GableWall or PieceKind.SlopeWall)))
        {
            // Each side is probed two metres out along the normal; a probe needs a deck within 0.6
            // of the wall's height and cover 2.2 to 3.8 above it.
            bool front = Indoors(edge.X + (edge.NX * 2), edge.Y, edge.Z + (edge.NZ * 2));
            bool back = Indoors(edge.X - (edge.NX * 2), edge.Y, edge.Z - (edge.NZ * 2));
            // A wall indoors on the back only, or on neither side, stays Normal.
            edge.Side = front && back ? WallSide.Interior : front ? WallSide.Mirrored : WallSide.Normal;
        }
        foreach (Edge edge in edges.Where(e => e.Piece.Kind is PieceKind.GableWall or PieceKind.SlopeWall))
        {
            // The standing wall must share the line within 0.2 and sit about one 3-metre storey
            // below.
            Edge standing = edges.FirstOrDefault(o => FullHeight(o.Piece.Kind) && Math.Abs(o.X - edge.X) < 0.2f && Math.Abs(o.Z - edge.Z) < 0.2f
                && Math.Abs((edge.Y - o.Y) - 3f) < 0.6f);
            // If the upper wall faces the other way, Normal and Mirrored swap; Interior stays
            // Interior.
            edge.Side = standing == null ? WallSide.Normal : standing.NX * edge.NX + standing.NZ * edge.NZ > 0 ? standing.Side
                : standing.Side == WallSide.Mirrored ? WallSide.Normal : standing.Side == WallSide.Normal ? WallSide.Mirrored : WallSide.Interior;
        }
        // Wall ends are located on a quarter-metre grid with half-metre heights.
        var openings = new Dictionary<(int X, int Y, int Z), List<(Edge Opening, bool Left)>>();
        // Interior walls are left out, so they never take part in a corner.
        foreach (Edge opening in edges.Where(e => FullHeight(e.Piece.Kind) && e.Side != WallSide.Interior))
            foreach (bool left in new[] { false, true })
            {
                float end = left ? 2 : -2;
                // Grid keys absorb float error, e.g. an end at x 3.98 rounds to cell 16, the same
                // as 4.0.
                var cell = ((int)Math.Round((opening.X + (opening.AX * end)) * 4), (int)Math.Round(opening.Y * 2), (int)Math.Round((opening.Z + (opening.AZ * end)) * 4));
                if (!openings.TryGetValue(cell, out List<(Edge, bool)> hit)) openings[cell] = hit = new();
                hit.Add((opening, left));
            }
        foreach (List<(Edge Opening, bool Left)> hits in openings.Values)
        {
            // Only a cell where exactly two ends meet is a corner; a T or cross of three or more
            // ends is left open.
            if (hits.Count != 2) continue;
            (Edge a, bool aLeft) = hits[0];
            (Edge b, bool bLeft) = hits[1];
            // The two walls must run at right angles; parallel or collinear ends are not corners.
            if (Math.Abs((a.AX * b.AX) + (a.AZ * b.AZ)) > 0.1f) continue;
            float aNormal = a.Side == WallSide.Mirrored ? -1 : 1;
            float bNormal = b.Side == WallSide.Mirrored ? -1 : 1;
            float aInwardX = aLeft ? -a.AX : a.AX, aInwardZ = aLeft ? -a.AZ : a.AZ;
            float bInwardX = bLeft ? -b.AX : b.AX, bInwardZ = bLeft ? -b.AZ : b.AZ;
            // Each wall's outward normal must point away from the other wall's body, so the pair
            // forms an outer corner.
            if (aNormal * ((a.NX * bInwardX) + (a.NZ * bInwardZ)) is > -0.5f) continue;
            if (bNormal * ((b.NX * aInwardX) + (b.NZ * aInwardZ)) is > -0.5f) continue;
            // The lower ordinal id is chosen so the same wall closes the corner on every
            // recompute, whatever the list order.
            Edge keep = string.CompareOrdinal(a.Piece.Id, b.Piece.Id) < 0 ? a : b;
            bool keepLeft = keep == a ? aLeft : bLeft;
            if (keepLeft) keep.Right = true;
            else keep.Left = true;
        }
        // Duplicate piece ids would make ToDictionary throw.
        return edges.ToDictionary(e => e.Piece.Id, e => new WallVariant(e.Side, e.Left, e.Right, e.Piece.Level > 0));
    }

    /// <summary>
    /// Only x and z are compared, within a one-metre square; height is checked by the caller.
    /// </summary>
    internal static bool Near((float X, float Y, float Z) q, float x, float z) => Math.Abs(q.X - x) < 1f && Math.Abs(q.Z - z) < 1f;

    /// <summary>The straight ground line a wall runs along and which way out is.</summary>
    private sealed record Edge(Piece Piece, float X, float Y, float Z, float AX, float AZ, float NX, float NZ)
    {
        internal WallSide Side;
        internal bool Left;
        internal bool Right;
    }
}
