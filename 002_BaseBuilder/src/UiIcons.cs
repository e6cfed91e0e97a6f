/*
 * Turns named line-drawing icons into white, antialiased sprites for the interface. Each entry in
 * Shapes builds a Shape, a list of line segments in a 24-unit space. Get then shades every pixel
 * of a 64x64 texture by its distance to the nearest segment. It stores the sprite in Cache under
 * the requested name, so later calls with that name return the same sprite.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BaseBuilder
{
    /// <summary>Векторные иконки интерфейса, растеризуемые в спрайты.</summary>
    internal static class UiIcons
    {
        /// <summary>
        /// 64 pixels across a 24-unit design space; Scale below is 64 / 24.
        /// </summary>
        private const int Size = 64;
        private const float Scale = 2.6666667f;
        /// <summary>
        /// Stroke half-width in pixels: a pixel is fully opaque within 2.3 px of a segment and
        /// fades to transparent at 3.3 px.
        /// </summary>
        private const float Half = 3.3f;

        /// <summary>Иконка по имени (неизвестное — «info»). Кэшируется по имени.</summary>
        internal static Sprite Get(string name)
        {
            // The second check uses Unity's overloaded bool, so a cached sprite that has since
            // been destroyed is rebuilt instead of returned. A null name throws from the
            // dictionary lookup.
            if (Cache.TryGetValue(name, out var sprite) && sprite) return sprite;

            // An unknown name draws the "info" shape but is cached under the unknown name, so each
            // distinct unknown name gets its own sprite.
            var shape = (Shapes.TryGetValue(name, out var f) ? f : Shapes["info"])();
            var pixels = new Color32[Size * Size];
            for (int py = 0; py < Size; py++)
                for (int px = 0; px < Size; px++)
                {
                    // Samples the pixel centre and flips Y. Unity stores row 0 at the bottom of
                    // the texture, while shapes use Y down, so row py=0 samples y=63.5, near shape
                    // y=24.
                    float x = px + 0.5f, y = (Size - py) - 0.5f;
                    float best = float.MaxValue;
                    // Every segment is tested for every pixel, so the cost is 4096 times the
                    // segment count. This runs once per name.
                    foreach (var s in shape.Segs)                               // расстояние до отрезков фигуры
                    {
                        float ax = s.X1 * Scale, ay = s.Y1 * Scale, bx = s.X2 * Scale, by = s.Y2 * Scale;
                        float dx = bx - ax, dy = by - ay, len2 = dx * dx + dy * dy;
                        // Projects the pixel onto the segment and clamps t to [0,1], so points
                        // past an end measure to that endpoint. A zero-length segment uses t=0 and
                        // acts as a round dot.
                        float t = len2 < 1e-5f ? 0f : Math.Clamp(((x - ax) * dx + (y - ay) * dy) / len2, 0f, 1f);
                        float ex = ax + dx * t - x, ey = ay + dy * t - y;
                        best = Math.Min(best, ex * ex + ey * ey);
                    }
                    // Worked example: a squared distance of 7.84 gives a distance of 2.8, so alpha
                    // is 0.5 and the byte is 127.
                    float alpha = Math.Clamp(Half - MathF.Sqrt(best), 0f, 1f);
                    pixels[py * Size + px] = new Color32(255, 255, 255, (byte)(alpha * 255f));
                }

            // The texture has mipmaps and trilinear filtering, so the icon stays smooth when the
            // UI draws it smaller than 64 px.
            var texture = new Texture2D(Size, Size, TextureFormat.RGBA32, true)
            {
                name = "BaseBuilder icon " + name, filterMode = FilterMode.Trilinear,
                wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.DontUnloadUnusedAsset
            };
            texture.SetPixels32(pixels);
            // Builds the mip chain and then makes the texture non-readable, which drops the CPU
            // copy of the pixels. The texture cannot be read or rewritten after this.
            texture.Apply(true, true);

            // Pivot at the centre and 100 pixels per unit.
            var result = Sprite.Create(texture, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f), 100f);
            // The sprite and its texture are marked DontUnloadUnusedAsset, so unloading unused
            // assets does not free cached icons.
            result.hideFlags = HideFlags.DontUnloadUnusedAsset;
            result.name = texture.name;
            Cache[name] = result;
            return result;
        }

        // ---- фигуры: координаты в условных 24x24, Y сверху (как в SVG, затем переворот) ---------------------
        private sealed class Shape
        {
            /// <summary>
            /// Coordinates stay in 24-unit space; scaling to pixels happens only while rasterizing.
            /// Each builder method returns this, so calls chain.
            /// </summary>
            internal readonly List<Seg> Segs = new List<Seg>();
            internal Shape L(float x1, float y1, float x2, float y2) { Segs.Add(new Seg(x1, y1, x2, y2)); return this; }
            /// <summary>
            /// Treats the values as x,y points of an open polyline and joins consecutive points.
            /// For example, P(5,12,10,17,19,7) gives two segments. A closed outline repeats the
            /// first point at the end. An odd trailing value is ignored, and fewer than four values
            /// add nothing.
            /// </summary>
            internal Shape P(params float[] p) { for (int i = 0; i + 3 < p.Length; i += 2) L(p[i], p[i + 1], p[i + 2], p[i + 3]); return this; }
            /// <summary>
            /// Angles are in degrees, and the arc runs from `from` to `to` in either direction.
            /// Since Y points down, growing angles turn clockwise on screen.
            /// </summary>
            internal Shape A(float cx, float cy, float r, float from, float to)          // дуга → хорды
            {
                // Uses one chord per 12 degrees but never fewer than 6. A full circle gets 30
                // chords, and a 90-degree corner gets 7.
                int n = Math.Max(6, (int)(Math.Abs(to - from) / 12f));
                for (int i = 0; i < n; i++)
                {
                    // Chord endpoints are evenly spaced along the arc, so chord i ends where chord
                    // i+1 starts.
                    float a = (from + (to - from) * i / n) * Mathf.Deg2Rad, b = (from + (to - from) * (i + 1) / n) * Mathf.Deg2Rad;
                    L(cx + Mathf.Cos(a) * r, cy + Mathf.Sin(a) * r, cx + Mathf.Cos(b) * r, cy + Mathf.Sin(b) * r);
                }
                return this;
            }
            /// <summary>
            /// A full circle is an arc from 0 to 360.
            /// </summary>
            internal Shape C(float cx, float cy, float r) => A(cx, cy, r, 0, 360);
            internal Shape R(float x, float y, float w, float h, float r = 0f)
            {
                // Without a radius, this is a closed outline of four segments through the five
                // corner points.
                if (r <= 0f) return P(x, y, x + w, y, x + w, y + h, x, y + h, x, y);
                // Each side is shortened by r at both ends. For example, R(4,4,6,6,1) has its top
                // edge from (5,4) to (9,4).
                L(x + r, y, x + w - r, y).L(x + w, y + r, x + w, y + h - r).L(x + w - r, y + h, x + r, y + h).L(x, y + h - r, x, y + r);
                // Quarter arcs centred r in from each corner join the shortened sides.
                return A(x + w - r, y + r, r, -90, 0).A(x + w - r, y + h - r, r, 0, 90).A(x + r, y + h - r, r, 90, 180).A(x + r, y + r, r, 180, 270);
            }
        }

        private readonly record struct Seg(float X1, float Y1, float X2, float Y2);

        /// <summary>
        /// Factories build a new Shape on each call, and each runs only when Get misses the cache.
        /// Lookup is ordinal, so names are case-sensitive.
        /// </summary>
        private static readonly Dictionary<string, Func<Shape>> Shapes = new(StringComparer.Ordinal)
        {
            ["hammer"]    = () => new Shape().P(4, 20, 13, 11).P(11, 6, 15, 2, 20, 7, 16, 11, 11, 6).L(13, 11, 16, 8),
            ["brush"]     = () => new Shape().P(20, 4, 12, 12).P(12, 12, 9, 12, 6, 15, 6, 20, 10, 19, 13, 16, 13, 13).L(16, 8, 18, 10),
            ["grid"]      = () => new Shape().R(4, 4, 6, 6, 1).R(14, 4, 6, 6, 1).R(4, 14, 6, 6, 1).R(14, 14, 6, 6, 1),
            ["home"]      = () => new Shape().P(3, 12, 12, 4, 21, 12).P(5, 10, 5, 20, 19, 20, 19, 10).P(10, 20, 10, 14, 14, 14, 14, 20),
            ["gear"]      = () => new Shape().C(12, 12, 3).P(12, 3, 12, 5).P(12, 19, 12, 21).P(3, 12, 5, 12).P(19, 12, 21, 12)
                                  .P(5.6f, 5.6f, 7, 7).P(17, 17, 18.4f, 18.4f).P(5.6f, 18.4f, 7, 17).P(17, 7, 18.4f, 5.6f).C(12, 12, 7),
            ["blueprint"] = () => new Shape().R(4, 3, 16, 18, 2).P(8, 8, 16, 8).P(8, 12, 16, 12).P(8, 16, 12, 16),
            ["store"]     = () => new Shape().P(3, 9, 4, 4, 20, 4, 21, 9).P(3, 9, 21, 9).P(5, 9, 5, 20, 19, 20, 19, 9).P(10, 20, 10, 14, 14, 14, 14, 20),
            ["users"]     = () => new Shape().C(9, 8, 3.5f).A(9, 21, 6, 200, 340).C(17, 9, 2.5f).A(18, 20, 4, 230, 340),
            ["pin"]       = () => new Shape().P(9, 4, 15, 4).P(10, 4, 10, 10, 7, 13, 17, 13, 14, 10, 14, 4).P(12, 13, 12, 21),
            ["search"]    = () => new Shape().C(10.5f, 10.5f, 6).P(15, 15, 20, 20),
            ["close"]     = () => new Shape().P(6, 6, 18, 18).P(18, 6, 6, 18),
            ["check"]     = () => new Shape().P(5, 12, 10, 17f, 19, 7),
            ["warning"]   = () => new Shape().P(12, 4, 21, 20, 3, 20, 12, 4).P(12, 10, 12, 14).P(12, 17, 12, 17.4f),
            ["snap"]      = () => new Shape().R(4, 4, 16, 16, 2).P(12, 4, 12, 20).P(4, 12, 20, 12),
            ["free"]      = () => new Shape().P(12, 3, 12, 21).P(3, 12, 21, 12).P(9, 6, 12, 3, 15, 6).P(9, 18, 12, 21, 15, 18).P(6, 9, 3, 12, 6, 15).P(18, 9, 21, 12, 18, 15),
            ["layers"]    = () => new Shape().P(12, 4, 21, 9, 12, 14, 3, 9, 12, 4).P(3, 13, 12, 18, 21, 13),
            ["undo"]      = () => new Shape().P(9, 5, 4, 10, 9, 15).L(4, 10, 14, 10).A(14, 15, 5, -90, 90).L(14, 20, 8, 20),
            ["trash"]     = () => new Shape().P(4, 7, 20, 7).P(9, 7, 9, 4, 15, 4, 15, 7).P(6, 7, 7, 20, 17, 20, 18, 7).P(10, 11, 10, 16).P(14, 11, 14, 16),
            ["rotate"]    = () => new Shape().A(12, 12, 7, 30, 330).P(18, 4, 19, 8.5f, 15, 9),
            ["light"]     = () => new Shape().A(12, 10, 6, -30, 210).P(9, 16, 9, 18, 15, 18, 15, 16).P(10, 21, 14, 21),
            ["lock"]      = () => new Shape().R(5, 11, 14, 10, 2).A(12, 11, 4, 180, 360).P(12, 15, 12, 17),
            ["door"]      = () => new Shape().R(6, 3, 12, 18, 1).P(15, 12, 15, 12.5f),
            ["info"]      = () => new Shape().C(12, 12, 9).P(12, 11, 12, 16).P(12, 8, 12, 8.4f),
            ["plus"]      = () => new Shape().P(12, 5, 12, 19).P(5, 12, 19, 12),
            ["minus"]     = () => new Shape().P(5, 12, 19, 12),
            ["left"]      = () => new Shape().P(15, 5, 8, 12, 15, 19),
            ["right"]     = () => new Shape().P(9, 5, 16, 12, 9, 19),
            ["copy"]      = () => new Shape().R(8, 8, 12, 12, 2).P(16, 8, 16, 4, 4, 4, 4, 16, 8, 16),
            ["paste"]     = () => new Shape().R(5, 5, 14, 16, 2).R(9, 3, 6, 4, 1).P(9, 12, 15, 12).P(9, 16, 13, 16),
            ["folder"]    = () => new Shape().P(3, 6, 3, 19, 21, 19, 21, 8, 11, 8, 9, 6, 3, 6),
            ["map"]       = () => new Shape().A(12, 10, 5, 150, 390).P(7.7f, 12.5f, 12, 20, 16.3f, 12.5f).C(12, 10, 1.5f),
            ["shovel"]    = () => new Shape().P(20, 4, 12, 12).P(17, 3, 21, 7).P(12, 12, 9, 9, 5, 13, 5, 19, 11, 19, 15, 15, 12, 12),
            ["eye"]       = () => new Shape().A(12, 18, 10, -150, -30).A(12, 6, 10, 30, 150).C(12, 12, 3),
            ["move"]      = () => new Shape().P(12, 3, 12, 21).P(3, 12, 21, 12).P(9, 6, 12, 3, 15, 6).P(9, 18, 12, 21, 15, 18).P(6, 9, 3, 12, 6, 15).P(18, 9, 21, 12, 18, 15),
            ["dropper"]   = () => new Shape().P(14, 6, 18, 10).P(16, 4, 20, 8, 17, 11, 13, 7, 16, 4).P(15, 9, 7, 17, 6, 20, 4, 18, 7, 17),
            ["keyboard"]  = () => new Shape().R(3, 6, 18, 12, 2).P(7, 10, 7, 10.4f).P(11, 10, 11, 10.4f).P(15, 10, 15, 10.4f).P(8, 14, 16, 14),
            ["truck"]     = () => new Shape().P(3, 6, 14, 6, 14, 16, 3, 16, 3, 6).P(14, 9, 18, 9, 21, 12, 21, 16, 14, 16).C(7, 17, 1.8f).C(17, 17, 1.8f),
            ["cube"]      = () => new Shape().P(12, 3, 20, 7.5f, 20, 16.5f, 12, 21, 4, 16.5f, 4, 7.5f, 12, 3).P(4, 7.5f, 12, 12, 20, 7.5f).P(12, 12, 12, 21),
            ["save"]      = () => new Shape().R(4, 4, 16, 16, 2).P(8, 4, 8, 9, 16, 9, 16, 4).R(8, 13, 8, 7, 0),
            ["share"]     = () => new Shape().C(7, 12, 2.5f).C(17, 6, 2.5f).C(17, 18, 2.5f).P(9.2f, 10.8f, 14.8f, 7.2f).P(9.2f, 13.2f, 14.8f, 16.8f)
        };

        /// <summary>
        /// Keyed by the requested name rather than the drawn shape, and filled only by Get.
        /// </summary>
        private static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>(StringComparer.Ordinal);
    }
}
