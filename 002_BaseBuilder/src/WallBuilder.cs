using System;
using System.Collections.Generic;
using System.Linq;

namespace BaseBuilder
{
    /// <summary>
    /// One cell of the wall model: which side it faces (<see cref="Side"/>), whether it carries
    /// a post at its left and right ends, and whether it sits on an upper floor.
    /// </summary>
    internal readonly record struct WallVariant(
        WallSide Side,
        bool LeftPost,
        bool RightPost,
        bool Upper = false)
    {
        // The empty-cell sentinel: normal side, no posts, ground floor.
        internal static readonly WallVariant Plain = new(WallSide.Normal, false, false);
    }

    /// <summary>
    /// One flat piece of wall: its material, group, leaf and shape, its position, scale and
    /// rotation in the wall's own coordinate space, plus shape-specific data.
    /// </summary>
    internal readonly record struct WallPart(
        WallMat Mat,
        WallGroup Group,
        int Leaf,
        WallShape Shape,
        float X, float Y, float Z,
        float SX, float SY, float SZ,
        float RX, float RZ,
        float[]? Outline,          // (X,Z) ring pairs, for Prism
        char Axis,                 // cylinder long axis: 'y' or 'z'
        int Segments,              // cylinder tessellation
        float U0 = 0f, float V0 = 0f, // material origin
        float RY = 0f)             // rotation about Y
    {
        // Half-depth along Z of the part's geometry: half the prism depth, the cylinder's
        // extent, or the projection of a tilted box's thickness and height.
        internal float HalfDepth
        {
            get
            {
                return Shape switch
                {
                    WallShape.Prism => SZ * 0.5f,
                    WallShape.Cylinder => Axis == 'z' ? SY * 0.5f : SX,
                    _ => MathF.Abs(SZ * 0.5f * MathF.Cos(RX * MathF.PI / 180f))
                       + MathF.Abs(SY * 0.5f * MathF.Sin(RX * MathF.PI / 180f)),
                };
            }
        }

        /// <summary>
        /// Reflecting across Z = 0 also flips the tilt about X, so RX changes sign with Z.
        /// </summary>
        internal WallPart MirrorZ() => this with { Z = -Z, RX = -RX };

        // Mirror about the given X position; prisms keep their X and mirror only their outline.
        internal WallPart MirrorX(float about) => this with { X = Shape == WallShape.Prism ? X : 2f * about - X, RZ = -RZ,
            Outline = Outline?.Select((v, i) => i % 2 == 0 ? 2f * about - v : v).ToArray() };
    }

    /// <summary>
    /// Area and ear-clipping triangulation of simple polygons given as flat (x, z) pairs.
    /// </summary>
    internal static class PolygonFill
    {
        private static float Cross(float[] o, int a, int b, int c)
        {
            // Cross product of (b - a) and (c - a) in the x/z plane; positive when a, b, c turn
            // counter-clockwise.
            return (o[b * 2] - o[a * 2]) * (o[(c * 2) + 1] - o[(a * 2) + 1])
                 - ((o[(b * 2) + 1] - o[(a * 2) + 1]) * (o[c * 2] - o[a * 2]));
        }

        internal static float Area(float[] o)
        {
            var area = 0f;
            var n = o.Length / 2;
            for (var i = 0; i < n; i++)
            {
                var j = (i + 1) % n;
                // Shoelace term; for the square (0,0),(1,0),(1,1),(0,1) the terms sum to 2, giving
                // area 1, positive for counter-clockwise order.
                area += (o[i * 2] * o[(j * 2) + 1]) - (o[j * 2] * o[(i * 2) + 1]);
            }

            return area * 0.5f;
        }

        // Ear-clip a simple polygon into CCW triangles. Clockwise input is reversed first.
        internal static List<int> Triangles(float[] o)
        {
            var n = o.Length / 2;
            var idx = Enumerable.Range(0, n).ToList();
            // Negative shoelace area means the ring is clockwise; reversing the index order makes
            // every ear test below assume counter-clockwise turns.
            if (Area(o) < 0f)
            {
                idx.Reverse();
            }

            var tris = new List<int>();
            while (idx.Count > 3)
            {
                var clipped = -1;
                for (var i = 0; i < idx.Count && clipped < 0; i++)
                {
                    var a = idx[(i + idx.Count - 1) % idx.Count];
                    var b = idx[i];
                    var c = idx[(i + 1) % idx.Count];
                    // A positive cross product at b means a left (convex) turn for a CCW ring; the
                    // small threshold also rejects collinear triples, which would give zero-area
                    // triangles.
                    if (Cross(o, a, b, c) <= 1e-9f)
                    {
                        continue; // reflex or degenerate — not an ear
                    }

                    // The >= 0 tests count points on an edge as inside, so a vertex touching the
                    // candidate triangle also blocks the ear.
                    if (idx.Any(k => k != a && k != b && k != c
                        && Cross(o, a, b, k) >= 0f && Cross(o, b, c, k) >= 0f && Cross(o, c, a, k) >= 0f))
                    {
                        continue; // another vertex inside — not an ear
                    }

                    clipped = i;
                }

                // Ear clipping can fail on self-intersecting or near-degenerate rings; the fan
                // keeps every remaining index in the output, though its triangles may overlap.
                if (clipped < 0)
                {
                    // No ear found: emit the remaining ring as a fan so no vertices are dropped.
                    var first = idx[0];
                    for (var i = 1; i + 1 < idx.Count; i++)
                    {
                        tris.Add(first);
                        tris.Add(idx[i]);
                        tris.Add(idx[i + 1]);
                    }

                    return tris;
                }

                tris.Add(idx[(clipped + idx.Count - 1) % idx.Count]);
                tris.Add(idx[clipped]);
                tris.Add(idx[(clipped + 1) % idx.Count]);
                // Removing b leaves a and c adjacent, so the next pass sees the shortened ring;
                // each pass removes one vertex, so the loop ends.
                idx.RemoveAt(clipped);
            }

            // The remaining vertices form the last triangle.
            for (var i = 1; i + 1 < idx.Count; i++)
            {
                tris.Add(idx[0]);
                tris.Add(idx[i]);
                tris.Add(idx[i + 1]);
            }

            return tris;
        }
    }
}
