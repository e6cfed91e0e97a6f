/*
 * Builds procedural material textures as paired RGBA colour and normal maps, all seeded so the
 * same arguments always give the same pixels. Each material builder sets up a small shade object
 * with noise closures from Noise and Fbm, then hands that object's Sample method to Draw. Draw
 * calls Sample once per pixel centre to get a colour and a height, and Normals turns the height
 * field into a normal map, wrapping at the borders so the result tiles. Painted finishes take a
 * separate path: Layers computes coverage, light and a grain normal map once per PaintPattern and
 * caches them in FinishLayers, and Finish only recolours them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BaseBuilder;

/// <summary>
/// Procedural architecture surfaces: every material gets a colour map and a normal map, drawn from smooth tiling noise and FBM (several octaves of it added together).
/// </summary>
internal static class SurfaceTextures
{
    /// <summary>
    /// The edge length in pixels of the square paint layers, which Layers and Finish both assume.
    /// Several builders also use it as an image side or as a noise cell count.
    /// </summary>
    internal const int FinishSize = 256;

    /// <summary>A pure integer hash: deterministic per cell and seed.</summary>
    internal static float Hash(int x, int y, int s)
    {
        // Mixes the three integers with multiplications that wrap around in C#'s default unchecked
        // arithmetic, so neighbouring cells get unrelated values while equal inputs always give
        // equal output.
        var n = x * 374761393 + y * 668265263 + s * 982451653;
        // The unsigned shift folds high bits down without dragging the sign bit in; the cast back
        // to int keeps the XOR in signed space.
        n = (n ^ (int)((uint)n >> 13)) * 1274126177;
        // A final fold, then the 32-bit unsigned result is divided by the largest uint, which puts
        // the returned value in [0, 1].
        return (float)((uint)(n ^ (int)((uint)n >> 16))) / 4294967295f;
    }

    /// <summary>Tiling value noise for one cell count across the unit square (the grid wraps, so octaves tile too).</summary>
    private static Func<float, float, float> Noise(int px, int py, int seed) => (u, v) =>
    {
        // Scales the unit square up to px by py lattice cells. For example, u = 0.3 with px = 4
        // gives gu = 1.2, so cell 1 and fraction 0.2.
        var gu = u * px;
        var gv = v * py;
        var iu = (int)Math.Floor(gu);
        var iv = (int)Math.Floor(gv);
        var fu = gu - iu;
        var fv = gv - iv;
        // The smoothstep weight 3f² − 2f³ has zero slope at the cell edges, so the interpolation
        // leaves no creases at lattice lines. For fu = 0.2 the weight su is 0.104.
        var su = fu * fu * (3 - 2 * fu);
        var sv = fv * fv * (3 - 2 * fv);
        // Wraps lattice indices into [0, px) and [0, py), negative floors included. The right edge
        // of the last cell then reuses column 0's values, which makes the noise tile across the
        // unit square.
        var x0 = ((iu % px) + px) % px;
        var x1 = (x0 + 1) % px;
        var y0 = ((iv % py) + py) % py;
        var y1 = (y0 + 1) % py;
        // Corner values depend only on the wrapped indices and the seed, so the returned closure
        // is a pure function of (u, v).
        var n00 = Hash(x0, y0, seed);
        var n10 = Hash(x1, y0, seed);
        var n01 = Hash(x0, y1, seed);
        var n11 = Hash(x1, y1, seed);
        // This is bilinear interpolation in expanded form. It gives n00 at su = sv = 0 and n11 at
        // su = sv = 1, and it never leaves the range of the four corners, so the output stays in
        // [0, 1].
        return n00 + (n10 - n00) * su + (n01 - n00) * sv + (n00 - n10 - n01 + n11) * su * sv;
    };

    /// <summary>Octaves of noise at doubling frequency, amplitude halving.</summary>
    private static Func<float, float, float> Fbm(int px, int py, int seed, int octaves)
    {
        // Each octave doubles both cell counts through the shift and moves the seed by 31. With px
        // = 4, py = 16 and three octaves the layers are 4×16, 8×32 and 16×64. These stay integers,
        // so every layer still tiles. The closures are built once here, not on every sample.
        var layers = Enumerable.Range(0, octaves).Select(i => Noise(px << i, py << i, seed + i * 31)).ToArray();
        return (u, v) =>
        {
            var a = 0f;
            // The weights start at 0.5 and halve each octave: 0.5, 0.25 and 0.125 for three
            // octaves.
            var w = 0.5f;
            var total = 0f;
            foreach (var layer in layers)
            {
                a += layer(u, v) * w;
                total += w;
                w *= 0.5f;
            }
            // Dividing by the weight sum keeps the result in [0, 1] for any octave count; with
            // three octaves the total is 0.875. Every call in this class passes two or more
            // octaves, so the total is never zero.
            return a / total;
        };
    }

    /// <summary>One described image: the colour map and the normal map that gives it its surface.</summary>
    internal sealed record Image(int Width, int Height, byte[] Color, byte[] Normal);

    /// <summary>
    /// Clamps to [0, 1] and truncates to a byte. For example, 0.5 becomes 127, and anything at or
    /// above 1 becomes 255.
    /// </summary>
    private static byte Byte(float v) => v <= 0f ? (byte)0 : v >= 1f ? (byte)255 : (byte)(v * 255f);

    /// <summary>
    /// The per-pixel contract that every shade class's Sample method matches. It takes texture
    /// coordinates in (0, 1) and returns colour channels nominally in [0, 1], plus a height that
    /// Draw uses only to build the normal map.
    /// </summary>
    private delegate void Shade(float u, float v, out float r, out float g, out float b, out float h);

    /// <summary>
    /// Colour is laid out as RGBA rows from top to bottom with opaque alpha. The float height array
    /// lives only until Normals has consumed it.
    /// </summary>
    private static Image Draw(int w, int h, Shade shade, float strength)
    {
        var color = new byte[w * h * 4];
        var height = new float[w * h];
        for (var y = 0; y < h; y++)
        {
            for (var x = 0; x < w; x++)
            {
                // Samples at pixel centres and flips v so that row 0 is the top of the image. For
                // h = 128, row 0 samples v = 1 − 0.5/128 ≈ 0.996, and v never reaches exactly 0 or
                // 1.
                shade((x + 0.5f) / w, 1f - (y + 0.5f) / h, out var r, out var g, out var b, out var t);
                var index = y * w + x;
                color[index * 4] = Byte(r);
                color[index * 4 + 1] = Byte(g);
                color[index * 4 + 2] = Byte(b);
                color[index * 4 + 3] = 255;
                height[index] = t;
            }
        }
        // strength multiplies height differences into slope, so it controls how deep the relief
        // looks. Each builder chooses its own value, from 0.8 for polished concrete up to 6 for
        // brick.
        return new Image(w, h, color, Normals(height, w, h, strength));
    }

    /// <summary>Central-difference normals from a tiling height field.</summary>
    private static byte[] Normals(float[] height, int w, int h, float strength)
    {
        var normal = new byte[w * h * 4];
        for (var y = 0; y < h; y++)
        {
            for (var x = 0; x < w; x++)
            {
                // The modulo wraps the neighbour lookups, so the pixel left of column 0 is column
                // w − 1 and the row above row 0 is row h − 1. This is what lets the normal map
                // tile like the colour map.
                var l = height[y * w + (x + w - 1) % w];
                var r = height[y * w + (x + 1) % w];
                var d = height[((y + h - 1) % h) * w + x];
                var u = height[((y + 1) % h) * w + x];
                // Slope comes from central differences across two pixels, scaled by strength. A
                // flat field gives nx = ny = 0.
                var nx = (l - r) * strength;
                var ny = (d - u) * strength;
                // Normalises the vector (nx, ny, 1). For nx = 0.6 and ny = 0 the length is about
                // 1.166, so inv is about 0.857.
                var inv = 1f / MathF.Sqrt(nx * nx + ny * ny + 1f);
                var o = (y * w + x) * 4;
                // Each component is remapped from [−1, 1] to [0, 1] before packing. A flat pixel
                // therefore stores (127, 127, 255).
                normal[o] = Byte(nx * inv * 0.5f + 0.5f);
                normal[o + 1] = Byte(ny * inv * 0.5f + 0.5f);
                normal[o + 2] = Byte(inv * 0.5f + 0.5f);
                normal[o + 3] = 255;
            }
        }
        return normal;
    }

    /// <summary>The wood: rings running across the grain, the grain meandering along it.</summary>
    internal static Image Wood(float r, float g, float b, int seed, bool vertical, int rings)
    {
        // The noise is always sampled as (along, across), so each closure's first cell count runs
        // along the grain. N1 is coarse along and finer across, and Fine adds 128 by 32 cells of
        // detail.
        var shade = new WoodShade(vertical, rings, r, g, b)
        {
            N1 = Fbm(4, 16, seed, 3),
            N2 = Fbm(2, 4, seed + 7, 2),
            Fine = Noise(128, 32, seed + 3),
        };
        // The image is four times longer along the grain than across it; vertical puts the long
        // side on v.
        return Draw(
            vertical ? 128 : 512,
            vertical ? 512 : 128,
            new Shade(shade.Sample),
            1.6f);
    }

    /// <summary>The brick: mortar joints, every brick a palette colour of its own, a blotch and a speckle on top.</summary>
    internal static Image Brick(int seed, (float, float, float)[] palette, (float, float, float) mortar)
    {
        // Sp has 512 by FinishSize cells, one per pixel of the 512 by FinishSize image, and Nm has
        // one cell per two pixels. That keeps the speckle and the mortar grit at pixel scale.
        var shade = new BrickShade(mortar, palette, seed)
        {
            Nb = Fbm(32, 16, seed, 3),
            Sp = Noise(512, FinishSize, seed + 11),
            Nm = Noise(FinishSize, 128, seed + 5),
        };
        // With eight bricks across and twelve courses, each brick comes to about 64 by 21 pixels.
        return Draw(512, FinishSize, new Shade(shade.Sample), 6f);
    }

    /// <summary>Soldiered brick: twelve bricks across, the mortar between them.</summary>
    internal static Image Soldier(int seed, (float, float, float)[] palette, (float, float, float) mortar)
    {
        // Nb has 8 cells in v because the image is only 128 pixels high.
        var shade = new SoldierShade(mortar, palette, seed)
        {
            Nb = Fbm(32, 8, seed, 3),
            Nm = Noise(FinishSize, 64, seed + 5),
        };
        // Twelve bricks across 512 pixels makes each brick about 42.7 pixels wide, spanning the
        // full 128-pixel height.
        return Draw(512, 128, new Shade(shade.Sample), 6f);
    }

    /// <summary>Cut block: a tinted aggregate, tiling noise and a tiling overall speckle.</summary>
    internal static Image Stone(float r, float g, float b, int seed)
    {
        // Five octaves of broad noise give the block its aggregate, and M adds a speckle of 128 by
        // 128 cells.
        var shade = new StoneShade(r, g, b)
        {
            N = Fbm(4, 4, seed, 5),
            M = Noise(128, 128, seed + 2),
        };
        // A square FinishSize image with gentle relief strength 2.
        return Draw(FinishSize, FinishSize, new Shade(shade.Sample), 2f);
    }

    /// <summary>Board-formed concrete: horizontal bands, fine grain along the course, seams between the bands.</summary>
    internal static Image BoardConcrete(float r, float g, float b, int seed)
    {
        // Gr has 2 cells along u and 16 along v, which makes it vary mostly across the bands;
        // BoardShade uses it to bend the grain lines.
        var shade = new BoardShade(r, g, b, seed)
        {
            Mot = Fbm(6, 6, seed, 5),
            Gr = Fbm(2, 16, seed + 4, 3),
            Fine = Noise(FinishSize, FinishSize, seed + 8),
        };
        // A 512 by 512 image, which gives 64 pixels per band in BoardShade.
        return Draw(512, 512, new Shade(shade.Sample), 3f);
    }

    /// <summary>Drywall: a fine speckle with taped seams.</summary>
    internal static Image Sheet(int seed)
    {
        // N gives the close speckle at 64 by 64 cells, and St gives a softer variation that
        // changes faster in v.
        var shade = new SheetShade
        {
            N = Noise(64, 64, seed),
            St = Fbm(2, 8, seed + 2, 3),
        };
        // Relief strength 4 makes the taped seams in SheetShade show as raised swathes.
        return Draw(FinishSize, FinishSize, new Shade(shade.Sample), 4f);
    }

    /// <summary>
    /// The shingle courses: every row offset by its own amount, every shingle a width and a tone of its own, every row's layout fixed from the seed alone.
    /// </summary>
    private static (float[] edges, float offset, float[] colour)[] ShingleRows(int seed, int rows)
    {
        // A fresh Rng is created on every call, so a seed always reproduces the same courses.
        // Shingle and RoofShingles each rebuild the table from their seed.
        var rng = new Rng(seed);
        var courses = new (float[] edges, float offset, float[] colour)[rows];
        for (var r = 0; r < rows; r++)
        {
            var widths = new List<float>();
            var acc = 0f;
            // Draws widths in [0.08, 0.22) until their sum reaches 1.2, so a course gets between
            // six and fifteen shingles.
            while (acc < 1.2f)
            {
                var w = 0.08f + rng.Next() * 0.14f;
                widths.Add(w);
                acc += w;
            }
            // Scales the widths so the edges run from 0 to 1. A course whose widths sum to 1.25
            // has each width multiplied by 0.8, and the last edge lands at 1 up to float rounding.
            var total = widths.Sum();
            var t = 0f;
            var edges = new List<float> { 0f };
            foreach (var w in widths)
            {
                t += w / total;
                edges.Add(t);
            }
            // Tuple elements are evaluated left to right, so the offset is drawn after the widths
            // and then one tone per shingle. Changing the number of draws anywhere shifts every
            // later course for the same seed.
            courses[r] = (edges.ToArray(), rng.Next(), widths.Select(_ => rng.Next()).ToArray());
        }
        return courses;
    }

    /// <summary>Shingle cladding.</summary>
    internal static Image Shingle(int seed) { var shade = new ShingleShade { Data = ShingleRows(seed, 8), Grain = Fbm(64, 4, seed + 3, 3) }; return Draw(512, 512, new Shade(shade.Sample), 2.2f); }

    /// <summary>Ceramic tile: staggered cells with a narrow recessed grout line.</summary>
    internal static Image Tiles(int seed) { var shade = new TileShade { Seed = seed }; return Draw(512, FinishSize, new Shade(shade.Sample), 4f); }

    /// <summary>Roof shingles: the same course table, the direction it runs turned when laid across.</summary>
    internal static Image RoofShingles(int seed, bool across) { var shade = new RoofShingleShade { Across = across, Data = ShingleRows(seed, 8), Grain = Fbm(64, 4, seed + 3, 3) }; return Draw(512, 512, new Shade(shade.Sample), 2.2f); }

    /// <summary>Clay tiles: rounded tiles in staggered rows, each its own tone.</summary>
    internal static Image ClayTiles(int seed, bool across) { var shade = new ClayShade { Across = across, Seed = seed, N = Fbm(4, 8, seed, 3), Sp = Noise(FinishSize, FinishSize, seed + 5) }; return Draw(512, 512, new Shade(shade.Sample), 3f); }

    /// <summary>The corrugated sheet: ridges and valleys with patches of rust.</summary>
    internal static Image Corrugated((float, float, float) tint, int seed, bool across)
    {
        var shade = new CorrugatedShade(across, tint) { St = Fbm(2, 16, seed, 3), Rust = Fbm(8, 8, seed + 9, 4) };
        return Draw(FinishSize, FinishSize, new Shade(shade.Sample), 5f);
    }

    /// <summary>The felt: a close speckle with a course line.</summary>
    internal static Image Felt(int seed)
    {
        var shade = new FeltShade { N = Fbm(8, 8, seed, 4), Grit = Noise(FinishSize, FinishSize, seed + 1) };
        return Draw(256, FinishSize, new Shade(shade.Sample), 2f);
    }

    /// <summary>The gravel: aggregate and loose flecks.</summary>
    internal static Image Gravel(int seed)
    {
        var shade = new GravelShade
        {
            N = Noise(96, 96, seed),
            M = Noise(48, 48, seed + 2),
            F = Fbm(4, 4, seed + 3, 3),
        };
        return Draw(FinishSize, FinishSize, new Shade(shade.Sample), 5f);
    }

    /// <summary>The herringbone: the staggered bond paving with grout at every joint.</summary>
    internal static Image Herringbone(int seed, (float, float, float)[] palette, (float, float, float) mortar)
    {
        var shade = new HerringboneShade(mortar, palette, seed)
        {
            Nb = Fbm(16, 16, seed, 3),
            Nm = Noise(FinishSize, FinishSize, seed + 5),
        };
        return Draw(512, 512, new Shade(shade.Sample), 5f);
    }

    /// <summary>The floor plating: the pressed pattern stamped into the steel.</summary>
    internal static Image TreadPlate(int seed)
    {
        var shade = new TreadShade { N = Fbm(4, 4, seed, 3), F = Noise(FinishSize, FinishSize, seed + 2) };
        return Draw(512, 512, new Shade(shade.Sample), 4f);
    }

    /// <summary>Polished concrete: a broad gentle mottle, speckles on top, and dark parting lines at the middle and the edges.</summary>
    internal static Image Polished((float, float, float) tint, int seed)
    {
        var shade = new PolishedShade
        {
            Tint = tint,
            Mot = Fbm(4, 4, seed, 5),
            Agg = Noise(384, 384, seed + 3),
            Agg2 = Noise(192, 192, seed + 7),
        };
        return Draw(512, 512, new Shade(shade.Sample), 0.8f);
    }

    /// <summary>
    /// The planking: boards in rows along <c>u</c>, narrow seams, a grain, and every board a tone of its own.
    /// </summary>
    internal static Image Planks((float, float, float) tint, int seed)
    {
        var shade = new PlankShade(tint, seed) { N1 = Fbm(4, 32, seed, 3), N2 = Fbm(2, 8, seed + 5, 2) };
        return Draw(512, 512, new Shade(shade.Sample), 3f);
    }

    /// <summary>
    /// A cache keyed by pattern, filled by Layers on first use and never cleared. Its normal array
    /// is handed as-is to every Image from Finish and is also what FinishGrain returns, so writing
    /// into it changes the cache.
    /// </summary>
    private static readonly Dictionary<PaintPattern, (float[] Cov, float[] Lit, byte[] Normal)> FinishLayers = new();

    /// <summary>
    /// One pattern's painted detail extracted once, at the finish resolution and tiling edge to edge: the coverage, the light of each pixel, and the normal map of the paint's tooth.
    /// </summary>
    private static (float[] Cov, float[] Lit, byte[] Normal) Layers(PaintPattern pattern)
    {
        // Every noise seed below is fixed, so a pattern's layers depend on the pattern alone and
        // can be cached.
        if (FinishLayers.TryGetValue(pattern, out var cached)) return cached;
        var striped = pattern != PaintPattern.Solid;
        // Streak is stretched along u (192 by 6 cells) and across is stretched the other way.
        // Averaging the two gives a criss-cross weave.
        var streak = Noise(192, 6, 71);
        var across = Noise(6, 192, 73);
        var wear = Fbm(4, 4, 75, 3);
        var warp = Noise(48, 48, 77);
        var fabric = Noise(128, 128, 79);
        var n = FinishSize * FinishSize;
        var cov = new float[n];
        var lit = new float[n];
        var grain = new float[n];
        for (var y = 0; y < FinishSize; y++)
        {
            for (var x = 0; x < FinishSize; x++)
            {
                var u = (x + 0.5f) / FinishSize;
                var v = (y + 0.5f) / FinishSize;
                var i = y * FinishSize + x;
                if (striped)
                {
                    // PaintDesign.Coverage receives one pixel's size as its last argument. The
                    // coverage c it returns is used below as the weight toward the accent colour.
                    var c = PaintDesign.Coverage(pattern, u, v, 1f / FinishSize);
                    var weave = (streak(u, v) + across(u, v)) * 0.5f;
                    // Warp scales coverage by a factor from 0.93 to 1.02, and Math.Min caps the
                    // product at 1 so the accent blend in Finish never overshoots.
                    cov[i] = Math.Min(1f, c * (0.93f + 0.09f * warp(u, v)));
                    // Light stays close to 1: 0.97, plus or minus 0.02 from the weave and 0.015
                    // from wear, so roughly 0.935 to 1.005.
                    lit[i] = 0.97f + 0.04f * (weave - 0.5f) + 0.03f * (wear(u, v) - 0.5f);
                    // The height used for the grain mixes in some coverage, so covered areas sit
                    // slightly higher than uncovered ones in the normal map.
                    grain[i] = weave * 0.7f + c * 0.2f;
                }
                else
                {
                    // A smooth finish: a broad mottle keeps it from going flat, and fine wear keeps it from going glassy.
                    var mottle = fabric(u, v);
                    // cov[i] is never written on this path and stays 0, so Finish returns the base
                    // colour scaled by light and never uses the accent. Light here ranges from
                    // about 0.9665 to 1.0035.
                    lit[i] = 0.985f + 0.025f * (mottle - 0.5f) + 0.012f * (wear(u, v) - 0.5f);
                    grain[i] = mottle * 0.35f;
                }
            }
        }
        // Stores the layers and returns them in one expression. The striped grain gets a stronger
        // normal scale (1.1) than the smooth finish (0.7).
        return FinishLayers[pattern] = (cov, lit, Normals(grain, FinishSize, FinishSize, striped ? 1.1f : 0.7f));
    }

    /// <summary>The painted detail's normal map on its own.</summary>
    internal static byte[] FinishGrain(PaintPattern pattern) => Layers(pattern).Normal;

    /// <summary>
    /// A painted finish banded from a pattern's layers: the colour blended toward the accent by the coverage and scaled by the light.
    /// </summary>
    internal static Image Finish(PaintPattern pattern, (float, float, float) colour, (float, float, float) accent)
    {
        // Only the colour array is allocated per call; the coverage, light and normals come from
        // the cache.
        var (cov, lit, grain) = Layers(pattern);
        var color = new byte[cov.Length * 4];
        for (var i = 0; i < cov.Length; i++)
        {
            var c = cov[i];
            var l = lit[i];
            // Blends linearly from colour toward accent by coverage, then multiplies by light. For
            // example, colour 0.8, accent 0.2, c = 0.5 and l = 1 give 0.5, which is stored as 127.
            color[i * 4] = Byte((colour.Item1 + (accent.Item1 - colour.Item1) * c) * l);
            color[i * 4 + 1] = Byte((colour.Item2 + (accent.Item2 - colour.Item2) * c) * l);
            color[i * 4 + 2] = Byte((colour.Item3 + (accent.Item3 - colour.Item3) * c) * l);
            color[i * 4 + 3] = 255;
        }
        // The normal array here is the cached one, shared with every other call for the same
        // pattern.
        return new Image(FinishSize, FinishSize, color, grain);
    }

    /// <summary>Plain paint: a soft, faint mottle.</summary>
    internal static Image Paint(int seed)
    {
        // N gives a soft mottle at 32 by 32 cells, and M a finer one that also drives the height.
        var shade = new PaintShade { N = Noise(32, 32, seed), M = Noise(128, 128, seed + 1) };
        // A small 128 by 128 image with unit relief strength.
        return Draw(128, 128, new Shade(shade.Sample), 1f);
    }

    /// <summary>A small seeded random generator, so the course layouts repeat for a seed.</summary>
    private sealed class Rng
    {
        /// <summary>
        /// The only state of the generator. Each Next advances it by a fixed odd step and scrambles
        /// a copy, so the whole sequence is set by the seed.
        /// </summary>
        private uint _a;

        /// <summary>
        /// A negative seed reinterprets as a large unsigned value, which is still deterministic.
        /// </summary>
        internal Rng(int seed) => _a = (uint)seed;

        internal float Next()
        {
            // uint addition wraps on overflow, so the state cycles without error.
            _a += 0x6D2B79F5u;
            var t = (_a ^ (_a >> 15)) * (1u | _a);
            t = (t + ((t ^ (t >> 7)) * (61u | t))) ^ t;
            // Divides by the largest uint, which gives a value in [0, 1].
            return (float)(t ^ (t >> 14)) / 4294967295f;
        }
    }

    /// <summary>
    /// The fractional part, kept in [0, 1) for negative inputs as well; Frac(−0.25) is 0.75.
    /// </summary>
    private static float Frac(float x) => x - MathF.Floor(x);

    /// <summary>Wood: rings across the grain, distorted by noise.</summary>
    private sealed class WoodShade
    {
        public bool vertical;
        public int rings;
        public float r;
        public float g;
        public float b;
        /// <summary>
        /// Unlike the other builders, WoodShade samples these with (along, across) rather than (u,
        /// v), so the grain follows the orientation.
        /// </summary>
        public Func<float, float, float> N1;
        public Func<float, float, float> N2;
        public Func<float, float, float> Fine;

        public WoodShade(bool vertical, int rings, float r, float g, float b)
        {
            this.vertical = vertical;
            this.rings = rings;
            this.r = r;
            this.g = g;
            this.b = b;
        }

        internal void Sample(float u, float v, out float cr, out float cg, out float cb, out float h)
        {
            // Swapping the axes by orientation lets one formula serve both cases; vertical runs
            // the grain along v.
            var along = vertical ? v : u;
            var across = vertical ? u : v;
            // The warp shifts the ring phase by up to 1.95 rings, enough to bend straight rings
            // into a wandering figure.
            var warp = (N2(along, across) * 1.6f) + (N1(along, across) * 0.35f);
            // Without warp, rings = 10 would put a ring boundary every 0.1 across the grain.
            var ring = Frac((across * rings) + warp);
            // The ring line peaks at 1 in the middle of each ring (ring = 0.5) and falls off
            // steeply. At ring = 0.4 it is 0.8^10 ≈ 0.107.
            var line = MathF.Pow(1f - (MathF.Abs(ring - 0.5f) * 2f), 10f);
            // The brightness factor ranges from about 0.80 to 1.04, and the ring line takes off up
            // to 0.08.
            var k = 0.9f + (0.12f * N1(along, across)) + ((Fine(along, across) - 0.5f) * 0.04f) - (line * 0.08f);
            cr = r * k;
            cg = g * k;
            cb = b * k;
            // Subtracting the line from the height makes the rings show as grooves in the normal
            // map.
            h = 0.5f + (0.25f * N1(along, across)) - (line * 0.3f);
        }
    }

    /// <summary>Brick: twelve rows, eight bricks a row, half bond.</summary>
    private sealed class BrickShade
    {
        public Func<float, float, float> Nm;
        public (float, float, float) mortar;
        public (float, float, float)[] palette;
        public int seed;
        public Func<float, float, float> Nb;
        public Func<float, float, float> Sp;

        public BrickShade((float, float, float) mortar, (float, float, float)[] palette, int seed)
        {
            this.mortar = mortar;
            this.palette = palette;
            this.seed = seed;
        }

        internal void Sample(float u, float v, out float cr, out float cg, out float cb, out float h)
        {
            // Twelve courses run up v, and odd courses shift half a brick to make the running
            // bond.
            var row = (int)MathF.Floor(v * 12f);
            var fv = (v * 12f) - row;
            // For example, u = 0.3 on row 1 gives fu = 2.4 + 0.5 = 2.9, so column 2 with r = 0.9.
            var fu = (u * 8f) + ((row & 1) * 0.5f);
            var col = (int)MathF.Floor(fu);
            var r = fu - col;
            // Wraps the column into 0–7. On odd rows the half brick at the right edge (column 8)
            // hashes like column 0, so the brick that straddles the edge keeps one colour when
            // tiled.
            var c2 = ((col % 8) + 8) % 8;
            // The two scale factors make both joints about 1.4 pixels wide on each side at 512 by
            // 256. Mortar appears where r < 0.022 of a 64-pixel brick or fv < 0.067 of a
            // 21.3-pixel course.
            var join = Math.Min(Math.Min(r, 1f - r) * 0.225f, Math.Min(fv, 1f - fv) * 0.075f);
            if (join < 0.005f)
            {
                // Mortar brightness varies from 0.88 to 1.10 of the mortar colour, and its height
                // stays low at 0.12 to 0.22.
                var s = 0.88f + (Nm(u, v) * 0.22f);
                cr = mortar.Item1 * s;
                cg = mortar.Item2 * s;
                cb = mortar.Item3 * s;
                h = 0.12f + (Nm(u, v) * 0.1f);
                return;
            }
            // The palette entry and tint are hashed from (wrapped column, row), so every pixel of
            // one brick gets the same colour.
            var tone = palette[(int)MathF.Floor(Hash(c2, row, seed) * palette.Length)];
            var tint = 0.9f + (Hash(c2, row, seed + 3) * 0.16f);
            var surface = Nb(u, v);
            var sparkle = Sp(u, v);
            // rim ramps from 0 at the mortar edge to 1 about 0.006 units further in, which bevels
            // the brick edge in both shade and height.
            var rim = Math.Min(1f, (join - 0.005f) / 0.006f);
            // Speckle values above 0.86 darken to 0.84, and rim darkens edge pixels down to 0.86.
            var k = tint * (0.9f + (0.16f * surface)) * (sparkle > 0.86f ? 0.84f : 1f) * (0.86f + (0.14f * rim));
            cr = tone.Item1 * k;
            cg = tone.Item2 * k;
            cb = tone.Item3 * k;
            h = 0.55f + (0.4f * rim) + (0.08f * surface);
        }
    }

    /// <summary>Soldier course: twelve bricks across, mortar between them and along the edges.</summary>
    private sealed class SoldierShade
    {
        public Func<float, float, float> Nm;
        public (float, float, float) mortar;
        public (float, float, float)[] palette;
        public int seed;
        public Func<float, float, float> Nb;

        public SoldierShade((float, float, float) mortar, (float, float, float)[] palette, int seed)
        {
            this.mortar = mortar;
            this.palette = palette;
            this.seed = seed;
        }

        internal void Sample(float u, float v, out float cr, out float cg, out float cb, out float h)
        {
            // Twelve columns across and no rows: each brick spans the full height, with mortar
            // along the top and bottom.
            var col = (int)MathF.Floor(u * 12f);
            var fu = (u * 12f) - col;
            // The factors are swapped compared with BrickShade, which makes the joints about 2.8
            // pixels per side both across (fu < 0.067 of 42.7 pixels) and along (v < 0.022 of 128
            // pixels).
            var join = Math.Min(Math.Min(fu, 1f - fu) * 0.075f, Math.Min(v, 1f - v) * 0.225f);
            if (join < 0.005f)
            {
                var s = 0.88f + (Nm(u, v) * 0.22f);
                cr = mortar.Item1 * s;
                cg = mortar.Item2 * s;
                cb = mortar.Item3 * s;
                h = 0.12f;
                return;
            }
            // The fixed second hash arguments make the palette choice and the tint independent
            // values that depend only on the column.
            var tone = palette[(int)MathF.Floor(Hash(col, 4, seed) * palette.Length)];
            var tint = 0.9f + (Hash(col, 9, seed) * 0.16f);
            var rim = Math.Min(1f, (join - 0.005f) / 0.006f);
            var k = tint * (0.9f + (0.16f * Nb(u, v))) * (0.86f + (0.14f * rim));
            cr = tone.Item1 * k;
            cg = tone.Item2 * k;
            cb = tone.Item3 * k;
            h = 0.55f + (0.4f * rim);
        }
    }

    /// <summary>Cut block: a tinted aggregate and a speckle.</summary>
    private sealed class StoneShade
    {
        public Func<float, float, float> M;
        public float r;
        public float g;
        public float b;
        public Func<float, float, float> N;

        public StoneShade(float r, float g, float b)
        {
            this.r = r;
            this.g = g;
            this.b = b;
        }

        internal void Sample(float u, float v, out float cr, out float cg, out float cb, out float h)
        {
            var n = N(u, v);
            var m = M(u, v);
            // k ranges from 0.87 to 1.06: broad noise adds up to 0.13 and the speckle adds or
            // removes up to 0.03.
            var k = 0.9f + (0.13f * n) + ((m - 0.5f) * 0.06f);
            cr = r * k;
            cg = g * k;
            cb = b * k;
            // The height follows mostly the broad noise, so the normal map shows aggregate lumps
            // more than speckle.
            h = (n * 0.6f) + (m * 0.25f);
        }
    }

    /// <summary>Board-formed concrete: eight horizontal bands each its own tone, a fine grain, and a seam where the bands meet.</summary>
    private sealed class BoardShade
    {
        public Func<float, float, float> Fine;
        public Func<float, float, float> Gr;
        public int seed;
        public float r;
        public float g;
        public float b;
        public Func<float, float, float> Mot;

        public BoardShade(float r, float g, float b, int seed)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.seed = seed;
        }

        internal void Sample(float u, float v, out float cr, out float cg, out float cb, out float h)
        {
            // Eight bands up v, each 64 pixels tall in the 512-pixel image.
            var band = (int)MathF.Floor(v * 8f);
            var fv = (v * 8f) - band;
            // Each band gets a constant tone between 0.965 and 1.025, hashed from the band index.
            var bandTone = 0.965f + (Hash(band, 3, seed) * 0.06f);
            var nick = Gr(u, v) * 1.4f;
            // 96 grain lines across v, twelve per band, bent by up to 1.4 lines of Gr noise.
            var grain = Frac((v * 96f) + nick);
            // The groove peaks mid-line. It darkens colour by up to 0.02 and lowers height by up
            // to 0.04.
            var groove = MathF.Pow(1f - (Math.Abs(grain - 0.5f) * 2f), 8f);
            var mottle = Mot(u, v);
            var k = (bandTone * (0.86f + (0.2f * mottle))) - (groove * 0.02f) + ((Fine(u, v) - 0.5f) * 0.05f);
            h = 0.5f + (mottle * 0.3f) - (groove * 0.04f);
            // The seam covers fv or 1 − fv below 0.0093, about 0.6 pixels each side of a band
            // boundary. There it lightens the colour by 2.5% and replaces the height with 0.7, so
            // it stands out as a ridge.
            if (Math.Min(fv, 1f - fv) * 0.15f < 0.0014f)
            {
                k *= 1.025f;
                h = 0.7f;
            }
            cr = r * k;
            cg = g * k;
            cb = b * k;
        }
    }

    /// <summary>Drywall: a fine speckle with a taped seam every tenth of the width.</summary>
    private sealed class SheetShade
    {
        public Func<float, float, float> N;
        public Func<float, float, float> St;

        internal void Sample(float u, float v, out float cr, out float cg, out float cb, out float h)
        {
            var seam = MathF.Exp(-MathF.Pow((Frac(u * 10f) - 0.5f) / 0.07f, 2f)); // joint compound: the seam is a swathe, not a line
            // Brightness stays between about 0.90 and 0.98, and the seam takes off up to 0.03.
            var k = 0.95f + (0.04f * (St(u, v) - 0.5f)) + ((N(u, v) - 0.5f) * 0.02f) - (seam * 0.03f);
            // Drywall is grey, so all three channels share k.
            cr = cg = cb = k;
            h = 0.5f + (seam * 0.35f) + ((N(u, v) - 0.5f) * 0.04f);
        }
    }

    /// <summary>Shingle cladding: eight courses with staggered joints, each shingle a width of its own, darker toward the bottom edge.</summary>
    private sealed class ShingleShade
    {
        public Func<float, float, float> Grain;
        public (float[], float, float[])[] Data;

        internal void Sample(float u, float v, out float cr, out float cg, out float cb, out float h)
        {
            // The clamp keeps v = 1 on the last of the eight rows in Data.
            var rowIdx = Math.Min(7, (int)MathF.Floor(v * 8f));
            var fv = (v * 8f) - rowIdx;
            var (edges, offset, tones) = Data[rowIdx];
            // The course's own offset shifts where its joints fall, and Frac wraps the shifted
            // coordinate back into [0, 1).
            var fu = Frac(u + offset);
            var i = 0;
            // A linear search for the shingle that contains fu. Stopping at Length − 2 keeps i + 1
            // in range, so fu values at or past the last interior edge fall into the last shingle.
            while (i < edges.Length - 2 && edges[i + 1] <= fu) { i++; }
            // A joint is drawn where the distance to the nearer edge is under 0.0035 / 1.2 ≈
            // 0.0029 of the width, about 1.5 pixels at 512.
            var join = Math.Min(fu - edges[i], edges[i + 1] - fu) * 1.2f;
            var tone = tones[i];
            // Tones above 0.95, about one shingle in twenty, get a fixed, greyer colour instead of
            // the tone ramp.
            var plain = tone > 0.95f;
            var rr = plain ? 0.52f : 0.5f + (0.14f * tone);
            var gg = plain ? 0.44f : 0.33f + (0.12f * tone);
            var bb = plain ? 0.36f : 0.21f + (0.08f * tone);
            var k = 0.88f + (0.2f * Grain(fu, v));
            // Height rises linearly from 0.25 at the bottom of a course to 0.85 at its top.
            h = 0.25f + (0.6f * fv);
            // The bottom 13% of a course ramps from 0.66 up to full brightness (fv = 0.065 gives
            // 0.83), and the top 3.5% is dimmed to 0.85.
            if (fv < 0.13f) { k *= 0.66f + (0.34f * fv / 0.13f); }
            else if (fv > 0.965f) { k *= 0.85f; }
            // Joints override both colour and height, so they read as dark recessed gaps.
            if (join < 0.0035f) { k *= 0.35f; h = 0.04f; }
            cr = rr * k;
            cg = gg * k;
            cb = bb * k;
        }
    }

    /// <summary>Roof shingles: the cladding's courses with the relief turned over, optionally laid across.</summary>
    private sealed class RoofShingleShade
    {
        public bool Across;
        public Func<float, float, float> Grain;
        public (float[], float, float[])[] Data;

        internal void Sample(float u, float v, out float cr, out float cg, out float cb, out float h)
        {
            // When Across is set, swapping u and v transposes the whole pattern, and the row logic
            // below runs unchanged.
            if (Across) { (v, u) = (u, v); }
            var rowIdx = Math.Min(7, (int)MathF.Floor(v * 8f));
            var fv = (v * 8f) - rowIdx;
            var (edges, offset, tones) = Data[rowIdx];
            var fu = Frac(u + offset);
            var i = 0;
            while (i < edges.Length - 2 && edges[i + 1] <= fu) { i++; }
            var join = Math.Min(fu - edges[i], edges[i + 1] - fu) * 1.2f;
            var tone = tones[i];
            // A slightly lower threshold than ShingleShade, so about one shingle in fourteen gets
            // the plain colour.
            var plain = tone > 0.93f;
            var rr = plain ? 0.46f : 0.48f + (0.13f * tone);
            var gg = plain ? 0.40f : 0.32f + (0.11f * tone);
            var bb = plain ? 0.34f : 0.21f + (0.07f * tone);
            var k = 0.88f + (0.2f * Grain(fu, v));
            // The height runs the opposite way from the cladding: 0.85 at the bottom of a course
            // down to 0.25 at the top.
            h = 0.25f + (0.6f * (1f - fv));
            // The darkening ramp moves to the top 13% of the course, reaching 0.66 at fv = 1, and
            // the bottom 3.5% is dimmed instead.
            if (fv > 0.87f) { k *= 0.66f + (0.34f * (1f - fv) / 0.13f); }
            if (fv < 0.035f) { k *= 0.85f; }
            if (join < 0.0035f) { k *= 0.35f; h = 0.04f; }
            cr = rr * k;
            cg = gg * k;
            cb = bb * k;
        }
    }

    /// <summary>Ceramic tile: twelve staggered rows of eight, light grout between.</summary>
    private sealed class TileShade
    {
        public int Seed;

        internal void Sample(float u, float v, out float cr, out float cg, out float cb, out float h)
        {
            // The same staggered twelve-row, eight-column layout as BrickShade.
            var row = (int)MathF.Floor(v * 12f);
            var fv = (v * 12f) - row;
            var fu = (u * 8f) + ((row & 1) * 0.5f);
            var col = (int)MathF.Floor(fu);
            var r = fu - col;
            var c2 = ((col % 8) + 8) % 8;
            // The grout comes out about 1.3 pixels per side across u (r < 0.02 of 64 pixels) and
            // about 0.85 pixels along v (fv < 0.04 of 21.3 pixels).
            var join = Math.Min(Math.Min(r, 1f - r) * 0.15f, Math.Min(fv, 1f - fv) * 0.075f);
            if (join < 0.003f)
            {
                cr = 0.66f;
                cg = 0.67f;
                cb = 0.66f;
                h = 0.05f;
                return;
            }
            // Each tile varies only between 0.955 and 0.995, a very even glaze.
            var tint = 0.955f + (Hash(c2, row, Seed) * 0.04f);
            // The rim raises the height from 0.45 at the grout edge to 0.95 inside, bevelling each
            // tile.
            var rim = Math.Min(1f, (join - 0.003f) / 0.006f);
            cr = 0.93f * tint;
            cg = 0.945f * tint;
            cb = 0.935f * tint;
            h = 0.45f + (0.5f * rim);
        }
    }

    /// <summary>Clay tiles: rounded tiles in staggered rows, the lower edge of each shaded.</summary>
    private sealed class ClayShade
    {
        public bool Across;
        public int Seed;
        public Func<float, float, float> N;
        public Func<float, float, float> Sp;

        internal void Sample(float u, float v, out float cr, out float cg, out float cb, out float h)
        {
            if (Across) { (v, u) = (u, v); }
            var row = (int)MathF.Floor(v * 8f);
            var fv = (v * 8f) - row;
            // Odd rows shift half a tile. The Frac over eight columns wraps the column back into
            // 0–7, so the tone hash tiles across the edge.
            var fu = Frac(((u * 8f) + ((row & 1) * 0.5f)) / 8f) * 8f;
            var col = (int)MathF.Floor(fu);
            var r = fu - col;
            var tone = 0.84f + (Hash(col, row, Seed) * 0.24f);
            // The sine across each tile is 1 at its middle (r = 0.5) and 0 at its sides, which
            // gives the rounded barrel profile.
            var bellies = MathF.Sin(r * MathF.PI);
            // The last 18% of each row fades to 0.6 at fv = 1; fv = 0.91 gives 0.8.
            var eaves = fv > 0.82f ? 0.6f + (0.4f * (1f - fv) / 0.18f) : 1f;
            var k = tone * (0.78f + (0.28f * bellies)) * eaves * (0.92f + (0.12f * N(u, v))) * (Sp(u, v) > 0.9f ? 0.9f : 1f);
            // The height follows the barrel and falls to zero over that same last 18% of the row.
            h = 0.2f + (0.6f * bellies * Math.Min(1f, (1f - fv) / 0.18f));
            // The gap between tiles is r within 0.025 of an edge, about 1.6 pixels at 64 pixels
            // per tile.
            if (Math.Min(r, 1f - r) < 0.025f)
            {
                k *= 0.62f;
                h = 0.05f;
            }
            cr = 0.70f * k;
            cg = 0.36f * k;
            cb = 0.23f * k;
        }
    }

    /// <summary>Corrugated sheet: sixteen ridges across, with patches of rust.</summary>
    private sealed class CorrugatedShade
    {
        public bool Across;
        public Func<float, float, float> Rust;
        public Func<float, float, float> St;
        public (float, float, float) tint;

        public CorrugatedShade(bool across, (float, float, float) tint)
        {
            Across = across;
            this.tint = tint;
        }

        internal void Sample(float u, float v, out float cr, out float cg, out float cb, out float h)
        {
            if (Across) { (v, u) = (u, v); }
            // Sixteen full sine periods across u, so both edges sit at sin 0 and the sheet tiles.
            var wave = MathF.Sin(u * MathF.PI * 16f);
            var k = 0.86f + (0.1f * wave) + ((St(u, v) - 0.5f) * 0.1f);
            // Noise above 0.74 marks rust, which shifts each channel by a slightly different
            // factor and warms the colour.
            var rust = Rust(u, v) > 0.74f;
            cr = tint.Item1 * k * (rust ? 0.9f : 1f);
            cg = tint.Item2 * k * (rust ? 0.93f : 1f);
            cb = tint.Item3 * k * (rust ? 0.88f : 1f);
            // Height follows the wave directly, so ridges and valleys show in the normal map.
            h = 0.5f + (0.5f * wave);
        }
    }

    /// <summary>The felt: a close speckle with a darker course line twice across.</summary>
    private sealed class FeltShade
    {
        public Func<float, float, float> Grit;
        public Func<float, float, float> N;

        internal void Sample(float u, float v, out float cr, out float cg, out float cb, out float h)
        {
            // Two course lines, each covering 0.0125 of v, about 3 pixels at 256.
            var course = Frac(v * 2f) < 0.025f;
            var n = N(u, v);
            var k = (0.9f + (0.12f * n) + ((Grit(u, v) - 0.5f) * 0.1f)) * (course ? 0.8f : 1f);
            cr = 0.20f * k;
            cg = 0.21f * k;
            cb = 0.225f * k;
            // Course lines drop the height by 0.3 so they read as recessed.
            h = 0.4f + (0.3f * n) - (course ? 0.3f : 0);
        }
    }

    /// <summary>Gravel: never black; brighter and darker flecks with fine noise over it.</summary>
    private sealed class GravelShade
    {
        public Func<float, float, float> F;
        public Func<float, float, float> M;
        public Func<float, float, float> N;

        internal void Sample(float u, float v, out float cr, out float cg, out float cb, out float h)
        {
            var n = N(u, v);
            var m = M(u, v);
            // Light never falls below 0.58, which keeps the gravel from going black; its top is
            // 1.02.
            var lit = 0.58f + (0.34f * n) + (0.1f * m);
            var f = F(u, v);
            // F shifts the channels unevenly, giving a slight warm or cool cast per area.
            cr = lit * (0.8f + (0.07f * f));
            cg = lit * (0.77f + (0.06f * f));
            cb = lit * (0.72f + (0.05f * f));
            h = (n * 0.75f) + (m * 0.25f);
        }
    }

    /// <summary>Herringbone: a sixteen-cell grid whose cells alternate direction, grout at the joints, each brick its own tone.</summary>
    private sealed class HerringboneShade
    {
        public Func<float, float, float> Nm;
        public (float, float, float) mortar;
        public (float, float, float)[] palette;
        public int seed;
        public Func<float, float, float> Nb;

        public HerringboneShade((float, float, float) mortar, (float, float, float)[] palette, int seed)
        {
            this.mortar = mortar;
            this.palette = palette;
            this.seed = seed;
        }

        internal void Sample(float u, float v, out float cr, out float cg, out float cb, out float h)
        {
            var a = u * 16f;
            var b = v * 16f;
            var iu = (int)MathF.Floor(a); var iv = (int)MathF.Floor(b);
            var fu = a - iu; var fv = b - iv;
            float join; int sx, sy;
            // (iu − iv) mod 4 gives each cell one of four roles. Roles 0 and 1 are the halves of a
            // brick along u: role 1 points back to its left neighbour with sx = iu − 1. Roles 2
            // and 3 are the halves of a brick along v: role 3 points up with sy = iv + 1. Both
            // halves of a brick therefore share one (sx, sy), and the shared inner edge is left
            // out of the join.
            switch (((iu - iv) % 4 + 4) % 4)
            {
                case 0:
                    join = Math.Min(fu, Math.Min(fv, 1f - fv)); sx = iu; sy = iv; break;
                case 1:
                    join = Math.Min(1f - fu, Math.Min(fv, 1f - fv)); sx = iu - 1; sy = iv; break;
                case 2:
                    join = Math.Min(1f - fv, Math.Min(fu, 1f - fu)); sx = iu; sy = iv; break;
                default:
                    join = Math.Min(fv, Math.Min(fu, 1f - fu)); sx = iu; sy = iv + 1; break;
            }
            // Grout covers 0.07 of a cell on each side, about 2.2 pixels at 32 pixels per cell.
            if (join < 0.07f)
            {
                var s = 0.88f + (Nm(u, v) * 0.2f);
                cr = mortar.Item1 * s;
                cg = mortar.Item2 * s;
                cb = mortar.Item3 * s;
                h = 0.1f;
                return;
            }
            // The palette index wraps sx and sy into 0–15 so that both halves of a brick hash the
            // same way.
            var tone = palette[(int)MathF.Floor(Hash(((sx % 16) + 16) % 16, ((sy % 16) + 16) % 16, seed) * palette.Length)];
            var tint = 0.9f + (Hash(sx, sy, seed + 3) * 0.14f);
            // rim ramps to 1 over 0.08 of a cell inside the grout.
            var rim = Math.Min(1f, (join - 0.07f) / 0.08f);
            var k = tint * (0.9f + (0.14f * Nb(u, v))) * (0.86f + (0.14f * rim));
            cr = tone.Item1 * k;
            cg = tone.Item2 * k;
            cb = tone.Item3 * k;
            h = 0.5f + (0.4f * rim);
        }
    }

    /// <summary>The floor plating: raised bars on the diagonals, alternating direction cell by cell, with the flats between.</summary>
    private sealed class TreadShade
    {
        public Func<float, float, float> F;
        public Func<float, float, float> N;

        internal void Sample(float u, float v, out float cr, out float cg, out float cb, out float h)
        {
            // Eight cells each way, 64 pixels per cell at 512.
            var a = u * 8f;
            var b = v * 8f;
            var i = (int)MathF.Floor(a);
            var j = (int)MathF.Floor(b);
            var fu = a - i - 0.5f;
            var fv = b - j - 0.5f;
            // parity flips with the sum of the cell indices, so the bar direction alternates like
            // a checkerboard.
            var parity = ((i + j) & 1) != 0 ? 1 : -1;
            // Rotates the cell-centred coordinates by 45 degrees: ra runs along the bar and rb
            // across it.
            var ra = (fu + (parity * fv)) * 0.7071f;
            var rb = (fu - (parity * fv)) * 0.7071f;
            // A bar is 0.3 of a cell in half-length and 0.065 in half-width.
            var onBar = MathF.Abs(ra) < 0.3f && MathF.Abs(rb) < 0.065f;
            // strut is 1 at the bar centre and falls to 0.5 at its edge, rounding the bar's top.
            var strut = onBar ? 1f - (Math.Max(MathF.Abs(ra) / 0.3f, MathF.Abs(rb) / 0.065f) * 0.5f) : 0f;
            var k = 0.78f + (0.1f * N(u, v)) + ((F(u, v) - 0.5f) * 0.06f);
            if (onBar)
            {
                k += 0.12f * strut;
            }
            cr = 0.62f * k;
            cg = 0.64f * k;
            cb = 0.66f * k;
            h = onBar ? 0.55f + (0.4f * strut) : 0.25f;
        }
    }

    /// <summary>Polished concrete: a broad gentle mottle, speckles on top, and dark parting lines.</summary>
    private sealed class PolishedShade
    {
        public Func<float, float, float> Agg;
        public Func<float, float, float> Agg2;
        public Func<float, float, float> Mot;
        public (float, float, float) Tint;

        internal void Sample(float u, float v, out float cr, out float cg, out float cb, out float h)
        {
            var k = 0.92f + (0.1f * Mot(u, v));
            if (Agg(u, v) > 0.86f)
            {
                k *= 0.84f;
            }
            else if (Agg2(u, v) > 0.9f)
            {
                k *= 1.06f;
            }
            h = 0.5f;
            // du and dv are the distances to the nearest of the lines at 0, 0.5 and 1.
            var du = Math.Min(Math.Abs(u - 0.5f), Math.Min(u, 1f - u));
            var dv = Math.Min(Math.Abs(v - 0.5f), Math.Min(v, 1f - v));
            // The parting lines are under 0.0018 wide on each side, about 0.9 pixels at 512. They
            // darken colour to 0.55 and set height 0.
            if (Math.Min(du, dv) < 0.0018f)
            {
                k *= 0.55f;
                h = 0f;
            }
            cr = Tint.Item1 * k;
            cg = Tint.Item2 * k;
            cb = Tint.Item3 * k;
        }
    }

    /// <summary>Planking: eight rows of boards, each row offset, narrow seams, a grain and a tone per board.</summary>
    private sealed class PlankShade
    {
        public Func<float, float, float> N1;
        public Func<float, float, float> N2;
        public int seed;
        public (float, float, float) tint;

        public PlankShade((float, float, float) tint, int seed)
        {
            this.tint = tint;
            this.seed = seed;
        }

        internal void Sample(float u, float v, out float cr, out float cg, out float cb, out float h)
        {
            var row = (int)MathF.Floor(v * 8f);
            var fv = (v * 8f) - row;
            // Each row gets its own hashed offset, so the board ends do not line up from row to
            // row.
            var fu = Frac(u + Hash(row, 1, seed));
            // Two boards per row, each 256 pixels long.
            var col = (int)MathF.Floor(fu * 2f);
            var r = (fu * 2f) - col;
            var tone = 0.86f + (Hash(row, col, seed + 1) * 0.22f);
            var grain = (N2(fu, v) * 1.5f) + (N1(fu, v) * 0.3f);
            // 48 grain lines across v, bent by the noise and darkening colour by up to 0.12.
            var streak = MathF.Pow(1f - (Math.Abs(Frac((v * 48f) + grain) - 0.5f) * 2f), 10f);
            var k = (tone * (0.9f + (0.1f * N1(fu, v)))) - (streak * 0.12f);
            h = 0.6f;
            // Both seams come out about 1 pixel per side: fv < 0.016 of a 64-pixel row and r <
            // 0.004 of a 256-pixel board.
            if (Math.Min(fv, 1f - fv) * 0.25f < 0.004f || Math.Min(r, 1f - r) < 0.004f)
            {
                k *= 0.45f;
                h = 0.1f;
            }
            cr = tint.Item1 * k;
            cg = tint.Item2 * k;
            cb = tint.Item3 * k;
        }
    }

    /// <summary>Plain paint: a soft, faint mottle.</summary>
    private sealed class PaintShade
    {
        public Func<float, float, float> M;
        public Func<float, float, float> N;

        internal void Sample(float u, float v, out float cr, out float cg, out float cb, out float h)
        {
            // Brightness stays between 0.95 and 1.0, so the mottle is barely visible.
            var k = 0.975f + ((N(u, v) - 0.5f) * 0.03f) + ((M(u, v) - 0.5f) * 0.02f);
            cr = cg = cb = k;
            // Only the finer noise M drives the height, capped at 0.25.
            h = M(u, v) * 0.25f;
        }
    }
}
