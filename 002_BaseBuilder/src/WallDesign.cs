using System.Collections.Generic;
using System.Linq;

namespace BaseBuilder
{
    // Pattern book for the wall family. Pure data: given a wall kind, a style
    // and a variant it yields the parts to render. Coordinates run along the
    // wall (x, full length 4 m), up (y, floor at 0), out from it (z).
    internal static class WallDesign
    {
        internal static List<WallPart> Parts(PieceKind kind, BuildStyle style, WallVariant variant)
        {
            var spec = SpecOf(kind);
            var k = new Kit(0);
            switch (style)
            {
                case BuildStyle.Brick: BrickKit(k, spec, variant.Upper); break;
                case BuildStyle.Concrete: ConcreteKit(k, spec); break;
                case BuildStyle.Metal: MetalKit(k, spec); break;
                default: TimberKit(k, spec); break;
            }
            var parts = k.Parts;
            // Corner posts go only on outer full-height walls. Interior, half and triangular walls
            // never get them.
            if (variant.Side != WallSide.Interior && spec.Tri is null && !spec.Half)
            {
                // Corner builds its post from x = 0 outward. Shifting it by 2 puts it at the
                // wall's right end, x = 2 to 2.21 for brick.
                if (variant.RightPost) parts.AddRange(Corner(style, variant.Upper).Select(p => p with { X = p.X + 2 }));
                if (variant.LeftPost) parts.AddRange(Corner(style, variant.Upper).Select(p => p.MirrorX(-1f)));
            }

            // The interior filter runs last, so it also sees the leaves and the opening trim.
            // Mirroring swaps the two faces of every part, including the leaves.
            if (variant.Side == WallSide.Interior)
                parts = Indoors(parts);
            else if (variant.Side == WallSide.Mirrored)
                parts = parts.Select(p => p.MirrorZ()).ToList();
            return parts;
        }

        private sealed record Opening(string Type, float X0, float X1, float Y0, float Y1);

        // kind name, outer-face rectangles (x0,x1,y0,y1), half-height, opening, triangle, triangle outline
        private sealed record Spec(
            string Name, float[][] Rects, bool Half = false, Opening? Op = null,
            string? Tri = null, float[]? Outline = null);

        private static Spec SpecOf(PieceKind kind) => kind switch
        {
            PieceKind.HalfWall => new Spec("half", new[] { new[] { -1.99f, 1.99f, 0f, 1.30f } }, Half: true),
            PieceKind.Doorway => new Spec("doorway", new[]
            {
                new[] { -1.9f, -0.8f, 0.05f, 2.95f },
                new[] { 0.8f, 1.9f, 0.05f, 2.95f },
                new[] { -0.8f, 0.8f, 2.4f, 2.95f },
            }, Op: new Opening("door", -0.8f, 0.8f, 0f, 2.4f)),
            PieceKind.Window => new Spec("window", new[]
            {
                new[] { -1.9f, -0.8f, 0.05f, 2.95f },
                new[] { 0.8f, 1.9f, 0.05f, 2.95f },
                new[] { -0.8f, 0.8f, 0.05f, 1.10f },
                new[] { -0.8f, 0.8f, 2.30f, 2.95f },
            }, Op: new Opening("window", -0.8f, 0.8f, 1.10f, 2.30f)),
            PieceKind.LargeWindow => new Spec("large", new[]
            {
                new[] { -1.95f, -1.45f, 0.05f, 2.95f },
                new[] { 1.45f, 1.95f, 0.05f, 2.95f },
                new[] { -1.45f, 1.45f, 0.05f, 0.60f },
                new[] { -1.45f, 1.45f, 2.60f, 2.95f },
            }, Op: new Opening("window", -1.45f, 1.45f, 0.60f, 2.60f)),
            PieceKind.DoubleDoor => new Spec("double", new[]
            {
                new[] { -1.95f, -1.40f, 0.05f, 2.95f },
                new[] { 1.40f, 1.95f, 0.05f, 2.95f },
                new[] { -1.40f, 1.40f, 2.40f, 2.95f },
            }, Op: new Opening("double", -1.40f, 1.40f, 0f, 2.40f)),
            PieceKind.GarageDoor => new Spec("garage", new[]
            {
                new[] { -1.95f, -1.75f, 0.05f, 2.95f },
                new[] { 1.75f, 1.95f, 0.05f, 2.95f },
                new[] { -1.75f, 1.75f, 2.60f, 2.95f },
            }, Op: new Opening("garage", -1.75f, 1.75f, 0f, 2.60f)),
            PieceKind.GableWall => new Spec("gable", System.Array.Empty<float[]>(),
                Tri: "gable", Outline: new[] { -2f, 0f, 2f, 0f, 0f, 1.25f }),
            PieceKind.SlopeWall => new Spec("slope", System.Array.Empty<float[]>(),
                Tri: "slope", Outline: new[] { -2f, 0f, 2f, 0f, 2f, 1.25f }),
            _ => new Spec("wall", new[] { new[] { -1.95f, 1.95f, 0.05f, 2.95f } }),
        };

        // Interior walls: outer-face dressing goes, inner-face dressing is
        // repeated on both faces, door leaves stay as they are.
        private static List<WallPart> Indoors(List<WallPart> parts)
        {
            var kept = new List<WallPart>();
            foreach (var p in parts)
            {
                // Door leaves are kept unchanged on interior walls, whatever their depth.
                if (p.Leaf != 0)
                {
                    kept.Add(p);
                    continue;
                }
                // The core spans z = ±0.12. Anything whose back is at 0.11 or more lies wholly on
                // the outer face and is removed. Anything whose front is at -0.11 or less is
                // inner-face dressing and is copied to both faces.
                float back = p.Z - p.HalfDepth, front = p.Z + p.HalfDepth;
                if (back >= 0.11f) continue;
                if (front <= -0.11f)
                {
                    kept.Add(p);
                    kept.Add(p.MirrorZ());
                }
                else if (p.Z <= 0.05f)
                {
                    kept.Add(p);
                }
            }
            return kept;
        }

        // Corner post for a style, built at the wall's right end.
        private static List<WallPart> Corner(BuildStyle style, bool upper = false)
        {
            // The post's z range starts at 0, so it sits in front of the wall plane and runs out
            // to the style's depth.
            var k = new Kit(0);
            switch (style)
            {
                case BuildStyle.Brick:
                    k.Bx(WallMat.Body, 0f, 0.21f, 0f, 2.60f, 0f, 0.21f);
                    // The plinth pieces on the post match BrickKit's plinth and stone band, which
                    // are also left off upper walls.
                    if (!upper)
                    {
                        k.Bx(WallMat.EngBrick, 0f, 0.23f, 0f, 0.375f, 0f, 0.23f);
                        k.Bx(WallMat.Stone, 0f, 0.245f, 0.375f, 0.425f, 0f, 0.245f);
                    }
                    k.Bx(WallMat.Stone, 0f, 0.18f, 2.60f, 2.70f, 0f, 0.18f);
                    k.Bx(WallMat.Body, 0f, 0.18f, 2.78f, 2.90f, 0f, 0.18f);
                    k.Bx(WallMat.Stone, 0f, 0.21f, 2.90f, 3.00f, 0f, 0.21f);
                    break;
                case BuildStyle.Concrete:
                    k.Bx(WallMat.Body, 0f, 0.12f, 0f, 2.94f, 0f, 0.12f);
                    k.Bx(WallMat.Charcoal, 0f, 0.155f, 2.94f, 3.00f, 0f, 0.155f);
                    k.Bx(WallMat.Charcoal, 0f, 0.155f, 2.90f, 2.94f, 0f, 0.155f);
                    k.Bx(WallMat.Charcoal, 0f, 0.132f, 0f, 0.06f, 0f, 0.132f);
                    break;
                case BuildStyle.Metal:
                    k.Bx(WallMat.TrimDark, -0.02f, 0.19f, 0f, 3f, -0.02f, 0.19f);
                    break;
                default:
                    k.Bx(WallMat.Trim, -0.02f, 0.19f, 0f, 3f, -0.02f, 0.19f);
                    break;
            }
            return k.Parts;
        }

        /// <summary>
        /// Parts are grouped as Surface (field materials), Trim, or Fixed. Fixed covers glass,
        /// timber, metals, lamps and vents, and any material not listed.
        /// </summary>
        internal static WallGroup GroupOf(WallMat m) => m switch
        {
            WallMat.Body or WallMat.BodyLight or WallMat.BodyDark or WallMat.EngBrick
                or WallMat.Soldier or WallMat.Shingle or WallMat.Sheet or WallMat.SheetDark
                or WallMat.Liner => WallGroup.Surface,
            WallMat.Trim or WallMat.Stone or WallMat.SmoothConcrete or WallMat.Charcoal
                or WallMat.TrimDark or WallMat.Galv => WallGroup.Trim,
            _ => WallGroup.Fixed,
        };

        // Splits the band x in [xa, xb], y in [y0, y1] into rectangles
        // (x0,x1,y0,y1) that keep clear of the holes.
        private static List<float[]> Cut(float y0, float y1, float xa, float xb, List<float[]> holes)
        {
            // Cut starts from one band rectangle and splits every piece by each hole in turn.
            // Holes may overlap. A hole that covers the whole band leaves nothing.
            var pieces = new List<float[]> { new[] { xa, xb, y0, y1 } };
            foreach (var h in holes)
            {
                var next = new List<float[]>();
                foreach (var r in pieces)
                {
                    float rx0 = r[0], rx1 = r[1], ry0 = r[2], ry1 = r[3];
                    // A piece that doesn't touch the hole passes through unchanged. Edges that
                    // only touch count as clear.
                    if (h[1] <= rx0 || h[0] >= rx1 || h[3] <= ry0 || h[2] >= ry1)
                    {
                        next.Add(r);
                        continue;
                    }
                    // The piece is split into up to four rectangles. The full-width strips go
                    // below and above the hole. The side strips are limited to the hole's vertical
                    // overlap (my0..my1), so no area is covered twice. Example: band
                    // (-1.88,1.88,0,0.28) with hole (-0.92,0.92,-1,2.61) gives
                    // (-1.88,-0.92,0,0.28) and (0.92,1.88,0,0.28).
                    if (h[2] > ry0) next.Add(new[] { rx0, rx1, ry0, h[2] });
                    if (h[3] < ry1) next.Add(new[] { rx0, rx1, h[3], ry1 });
                    float my0 = System.Math.Max(ry0, h[2]), my1 = System.Math.Min(ry1, h[3]);
                    if (h[0] > rx0) next.Add(new[] { rx0, h[0], my0, my1 });
                    if (h[1] < rx1) next.Add(new[] { h[1], rx1, my0, my1 });
                }
                pieces = next;
            }
            // Slivers 4 mm or less in either direction are dropped. These come from holes that
            // nearly line up with a piece's edge.
            return pieces.Where(r => r[1] - r[0] > 0.004f && r[3] - r[2] > 0.004f).ToList();
        }

        private static List<float[]> Holes(params float[][] holes) => holes.ToList();

        // Core for a style: the spec's panel rectangles, or the triangle prism.
        private static void Core(Kit b, Spec sp, WallMat m, bool ends = false)
        {
            if (sp.Tri is not null)
            {
                b.Prism(m, sp.Outline, -0.12f, 0.12f);
                return;
            }
            foreach (var r in sp.Rects)
            {
                float x0 = r[0], x1 = r[1];
                // 1.85 sits between the inner edges of the jamb rectangles (1.40 to 1.75) and
                // their outer edges (1.9 to 1.99). Only rectangles that reach an end are
                // stretched.
                if (ends && x0 < -1.85f) x0 = -2f;
                if (ends && x1 > 1.85f) x1 = 2f;
                b.Bx(m, x0, x1, r[2], r[3], -0.12f, 0.12f);
            }
        }

        // Body shade for a random course value.
        private static WallMat Tone(float t) =>
            t < 0.92f ? WallMat.BodyDark : t > 1.0f ? WallMat.BodyLight : WallMat.Body;

        // --- Timber -------------------------------------------------------
        // Lap boards in random shades between corner boards, a base board
        // with a drip rail, a frieze and cornice; boarded interior with a
        // skirting; cased windows with sashes (shutters on the small one),
        // cased doors, glazed double doors and a sectional garage door.
        private static void TimberKit(Kit b, Spec sp)
        {
            // The seed depends only on the name's length. Kinds whose names have the same length
            // get the same shade sequence. For example "window", "double" and "garage" all give 11
            // + 6·13 = 89, and "wall" gives 63.
            var rng = new Rng(11 + sp.Name.Length * 13);
            Core(b, sp, WallMat.Body);
            if (sp.Tri is not null) { TimberTri(b, sp); return; }
            var op = sp.Op;
            bool half = sp.Half;
            bool win = op?.Type == "window";

            // areas the outer and the inner cladding keep clear of
            var voids = new List<float[]>();
            var merged = new List<float[]>();
            if (op is not null)
            {
                if (win)
                {
                    // The outer void covers the casing, 0.10 to each side, and the sill, head cap
                    // and apron, which reach 0.16 below and 0.16 above. The cladding then stops at
                    // the trim rather than running behind it.
                    voids.Add(new[] { op.X0 - 0.10f, op.X1 + 0.10f, op.Y0 - 0.17f, op.Y1 + 0.17f }); // outer casing
                    // The inner void stops at the inner casing (0.08) and the apron (0.11 below
                    // y0). The interior boards then butt against the trim.
                    merged.Add(new[] { op.X0 - 0.08f, op.X1 + 0.08f, op.Y0 - 0.11f, op.Y1 + 0.08f }); // inner casing
                }
                else
                {
                    // rk matches jamb further down, 0.13 for the garage and 0.12 otherwise. The
                    // cladding void and the casing must keep this same width, or a gap or overlap
                    // shows. The garage void top of 2.70 matches its casing head further down. A
                    // door's y1 + 0.21 clears the two-step head, which reaches y1 + 0.20.
                    float rk = op.Type == "garage" ? 0.13f : 0.12f;            // casing face
                    // The void's bottom is -1 so it cuts every band from the floor up, including
                    // the base board at y = 0.
                    voids.Add(new[] { op.X0 - rk, op.X1 + rk, -1f, op.Type == "garage" ? 2.70f : op.Y1 + 0.21f });
                    merged.Add(new[] { op.X0 - 0.09f, op.X1 + 0.09f, -1f, op.Y1 + 0.09f }); // inner casing
                }
            }

            // corner boards
            foreach (int sg in new[] { -1, 1 })
            {
                if (half)
                {
                    // Half-wall corner boards are set back 5 mm (to 1.995) and get a cap. Half
                    // walls never receive corner posts, because Parts skips them.
                    b.Bx(WallMat.Trim, sg * 1.875f, sg * 1.995f, 0f, 1.46f, -0.15f, 0.165f);
                    b.Bx(WallMat.Trim, sg * 1.862f, sg * 1.998f, 1.46f, 1.50f, -0.165f, 0.18f); // cap
                }
                else
                {
                    b.Bx(WallMat.Trim, sg * 1.88f, sg * 2f, 0f, 3f, -0.15f, 0.165f);
                }
            }
            // Cladding runs from just above the drip rail (0.29) to the frieze board, or to under
            // the cap on a half wall.
            float cl = 0.29f, ct = half ? 1.26f : 2.70f;
            // The course count is rounded from a nominal 172 mm board. The lap height ch is then
            // stretched so the courses exactly fill cl..ct. Full wall: (2.70-0.29)/0.172 ≈ 14.01,
            // so 14 courses of ≈172.1 mm. Half wall: 0.97/0.172 ≈ 5.64, so 6 of ≈161.7 mm. Max(1,
            // …) keeps at least one course if the band gets shorter than half a board.
            int cn = System.Math.Max(1, (int)System.MathF.Round((ct - cl) / 0.172f));
            float ch = (ct - cl) / cn;
            for (int i = 0; i < cn; i++)
            {
                // h falls in [0.86, 1.05). Tone makes about 32% of courses dark (h < 0.92) and
                // about 26% light (h > 1.0). The rest get the base body shade.
                float h = 0.86f + rng.Next() * 0.19f;
                float y = cl + i * ch;
                // Each course is cut 20 mm taller than its pitch, so it overlaps the one above, as
                // lap boards do. Together with the -4.2 tilt about x this gives the lapped look.
                foreach (var s in Cut(y, y + ch + 0.02f, -1.88f, 1.88f, voids))
                    b.Bx(Tone(h), s[0], s[1], s[2], s[3], 0.118f, 0.14f, -4.2f);
            }

            // base board and a projecting drip rail above it
            foreach (var s in Cut(0, 0.28f, -1.88f, 1.88f, voids))
                b.Bx(WallMat.Trim, s[0], s[1], s[2], s[3], 0.12f, 0.155f);
            foreach (var s in Cut(0.28f, 0.305f, -1.88f, 1.88f, voids))
                b.Bx(WallMat.Trim, s[0], s[1], s[2], s[3], 0.12f, 0.168f);

            if (half)
            {
                // cap of the half wall
                b.Bx(WallMat.Trim, -1.875f, 1.875f, 1.26f, 1.32f, -0.165f, 0.18f);
                b.Bx(WallMat.Trim, -1.875f, 1.875f, 1.32f, 1.355f, -0.14f, 0.155f);
            }
            else
            {
                // The frieze board is cut around the void. A door head rising to 2.81 would
                // otherwise be hidden inside it.
                foreach (var s in Cut(2.70f, 2.88f, -1.88f, 1.88f, voids))
                    b.Bx(WallMat.Trim, s[0], s[1], s[2], s[3], 0.12f, 0.150f);
                b.Bx(WallMat.Trim, -1.88f, 1.88f, 2.86f, 2.95f, 0.12f, 0.172f); // frieze
                // The cornice spans the full 4 m and both faces (±0.17). Corner boards stop at
                // 1.88, so the cornice is the only piece that closes the top at the ends.
                b.Bx(WallMat.Trim, -2f, 2f, 2.95f, 3, -0.17f, 0.17f);           // cornice
            }

            // interior boards with narrow gaps between them
            float il = 0.22f, it = half ? 1.26f : 2.86f;
            // Interior boards use a nominal 200 mm pitch, with a 3 mm gap shaved from each edge.
            // Full wall: 2.64/0.20 = 13.2, so 13 boards at ≈203 mm. Half wall: 1.04/0.20 = 5.2, so
            // 5 boards at 208 mm.
            int inn = System.Math.Max(1, (int)System.MathF.Round((it - il) / 0.20f));
            float ih = (it - il) / inn;
            for (int i = 0; i < inn; i++)
            {
                rng.Next();
                foreach (var s in Cut(il + i * ih + 0.003f, il + (i + 1) * ih - 0.003f,
                                      -1.88f, 1.88f, merged))
                    b.Bx(WallMat.BodyLight, s[0], s[1], s[2], s[3], -0.134f, -0.120f);
            }
            foreach (var s in Cut(0, 0.2f, -1.88f, 1.88f, merged))
                b.Bx(WallMat.Trim, s[0], s[1], s[2], s[3], -0.142f, -0.120f);
            foreach (var s in Cut(0.2f, 0.222f, -1.88f, 1.88f, merged))
                b.Bx(WallMat.Trim, s[0], s[1], s[2], s[3], -0.136f, -0.120f);
            if (!half)
                b.Bx(WallMat.Trim, -1.88f, 1.88f, 2.86f, 2.95f, -0.165f, -0.120f);

            // --- openings ---------------------------------------------------
            if (op is null) return;
            // The opening trim below assumes y0 = 0 for doors. Casings start at the floor no
            // matter what Y0 is.
            float x0 = op.X0, x1 = op.X1, y0 = op.Y0, y1 = op.Y1;
            if (win)
            {
                // outer casing with a head cap, sloped sill and apron; inner
                // casing with a stool and apron; liners, then the sashes
                b.Bx(WallMat.Trim, x0 - 0.1f, x0, y0, y1, 0.12f, 0.150f);
                b.Bx(WallMat.Trim, x1, x1 + 0.1f, y0, y1, 0.12f, 0.150f);
                b.Bx(WallMat.Trim, x0 - 0.1f, x1 + 0.1f, y1, y1 + 0.12f, 0.12f, 0.150f);
                b.Bx(WallMat.Trim, x0 - 0.13f, x1 + 0.13f, y1 + 0.12f, y1 + 0.16f, 0.12f, 0.175f);
                // The outer sill spans from inside the wall (-0.04) to 0.20 in front. It is tilted
                // 4° about x as a weathered slope. It is 0.28 wide on top of the opening width.
                b.Bx(WallMat.Trim, x0 - 0.14f, x1 + 0.14f, y0 - 0.05f, y0, -0.04f, 0.200f, 4f); // sill
                b.Bx(WallMat.Trim, x0 - 0.08f, x1 + 0.08f, y0 - 0.16f, y0 - 0.05f, 0.12f, 0.145f);
                b.Bx(WallMat.Trim, x0 - 0.08f, x0, y0, y1, -0.14f, -0.12f);
                b.Bx(WallMat.Trim, x1, x1 + 0.08f, y0, y1, -0.14f, -0.12f);
                b.Bx(WallMat.Trim, x0 - 0.08f, x1 + 0.08f, y1, y1 + 0.08f, -0.14f, -0.12f);
                b.Bx(WallMat.Trim, x0 - 0.12f, x1 + 0.12f, y0 - 0.03f, y0, -0.135f, -0.040f); // stool
                b.Bx(WallMat.Trim, x0 - 0.06f, x1 + 0.06f, y0 - 0.11f, y0 - 0.03f, -0.135f, -0.12f); // apron
                // The liners are 45 mm wide and centred on the wall plane (z = 0). The sash inset
                // of 0.045 from each side below lines up with them.
                b.Liners(WallMat.Cream, op, 0.045f, 0, 0.09f);
                if (sp.Name == "window")
                {
                    // double-hung sash with shutters
                    b.SashPair(WallMat.Cream, x0 + 0.045f, x1 - 0.045f, y0 + 0.005f, y1 - 0.045f, 0f, 2, 2, horns: false);
                    Shutters(b, op);
                }
                else
                {
                    // central mullion, a transom rail and glazing bars in the upper lights
                    float fl0 = x0 + 0.045f, fl1 = x1 - 0.045f, fb = y0 + 0.005f, ft = y1 - 0.045f;
                    // The transom rail sits 0.42 below the frame top. With the large window's
                    // opening of 0.60 to 2.60 that puts the rail at 2.135.
                    float railY = ft - 0.42f;
                    b.Bx(WallMat.Cream, -0.04f, 0.04f, fb, ft, -0.07f, 0.07f);            // mullion
                    b.Bx(WallMat.Cream, fl0, fl1, railY - 0.03f, railY + 0.03f, -0.06f, 0.06f); // rail
                    b.Bx(WallMat.Cream, fl0, fl1, fb, fb + 0.06f, -0.07f, 0.07f);         // sill
                    // Each tuple is an x span (start, end) of one half-light either side of the
                    // ±0.04 mullion.
                    foreach (var side in new[] { (start: fl0, end: -0.04f), (start: 0.04f, end: fl1) })
                    {
                        b.Bx(WallMat.Glass, side.start, side.end, fb + 0.06f, railY - 0.03f, -0.003f, 0.003f);
                        b.Bx(WallMat.Glass, side.start, side.end, railY + 0.03f, ft, -0.003f, 0.003f);
                        for (int t = 1; t < 3; t++) // two glazing bars per upper light
                        {
                            // Two bars split each upper light into thirds. Example, left light
                            // -1.405..-0.04: bars at ≈-0.95 and ≈-0.50.
                            float barX = side.start + (side.end - side.start) * t / 3f;
                            b.Bx(WallMat.Cream, barX - 0.012f, barX + 0.012f, railY + 0.03f, ft, -0.035f, 0.035f);
                        }
                    }
                }
                return;
            }
            bool garage = op.Type == "garage";
            float jamb = garage ? 0.13f : 0.12f; // casing width
            // Door casings run from the floor to y1 regardless of the opening's y0.
            b.Bx(WallMat.Trim, x0 - jamb, x0, 0, y1, 0.12f, 0.155f);
            b.Bx(WallMat.Trim, x1, x1 + jamb, 0, y1, 0.12f, 0.155f);
            if (garage)
            {
                b.Bx(WallMat.Trim, x0 - jamb, x1 + jamb, y1, 2.70f, 0.12f, 0.155f);
            }
            else
            {
                // door casing: plinth blocks and a two-step head
                b.Bx(WallMat.Trim, x0 - jamb - 0.01f, x0, 0, 0.26f, 0.12f, 0.165f);
                b.Bx(WallMat.Trim, x1, x1 + jamb + 0.01f, 0, 0.26f, 0.12f, 0.165f);
                b.Bx(WallMat.Trim, x0 - 0.14f, x1 + 0.14f, y1, y1 + 0.16f, 0.12f, 0.160f);
                b.Bx(WallMat.Trim, x0 - 0.17f, x1 + 0.17f, y1 + 0.16f, y1 + 0.20f, 0.12f, 0.185f);
            }
            b.Bx(WallMat.Trim, x0 - 0.09f, x0, 0, y1, -0.14f, -0.12f); // inner casing
            b.Bx(WallMat.Trim, x1, x1 + 0.09f, 0, y1, -0.14f, -0.12f);
            b.Bx(WallMat.Trim, x0 - 0.09f, x1 + 0.09f, y1, y1 + 0.09f, -0.14f, -0.12f); // inner head
            // Any opening type other than "door" and "double" falls to the garage leaf.
            switch (op.Type)
            {
                case "door":
                    TimberDoor(b.Leaf(1)); break;
                case "double":
                {
                    // glazed double doors
                    FrenchLeaf(b.Leaf(2), 1, WallMat.Cream);
                    FrenchLeaf(b.Leaf(3), -1, WallMat.Cream);
                    break;
                }
                default: // garage, sectional panels with a glazed top section
                    PanelGarage(b.Leaf(4)); break;
            }
        }

        private static void Shutters(Kit b, Opening op)
        {
            // louvred shutters fixed open beside the window: a stile and rail
            // frame with angled slats in an upper and a lower panel
            float sw = (op.X1 - op.X0) * 0.5f, y0 = op.Y0, y1 = op.Y1, ym = (y0 + y1) * 0.5f;
            foreach (int f in new[] { -1, 1 })
            {
                // Each shutter is half the opening wide and hangs 0.11 outside the casing edge.
                // For the small window (x -0.8..0.8, sw 0.8) the shutters span -1.71..-0.91 and
                // 0.91..1.71. That keeps them inside the 1.88 corner boards.
                float o0 = f < 0 ? op.X0 - 0.11f - sw : op.X1 + 0.11f, o1 = o0 + sw;
                b.Bx(WallMat.OakV, o0, o0 + 0.05f, y0, y1, 0.15f, 0.185f);                    // outer stile
                b.Bx(WallMat.OakV, o1 - 0.05f, o1, y0, y1, 0.15f, 0.185f);                    // inner stile
                b.Bx(WallMat.Oak, o0 + 0.05f, o1 - 0.05f, y0, y0 + 0.090f, 0.15f, 0.185f);    // bottom rail
                b.Bx(WallMat.Oak, o0 + 0.05f, o1 - 0.05f, y1 - 0.070f, y1, 0.15f, 0.185f);    // top rail
                b.Bx(WallMat.Oak, o0 + 0.05f, o1 - 0.05f, ym - 0.035f, ym + 0.035f, 0.15f, 0.185f); // middle rail
                b.Bx(WallMat.Vent, o0 + 0.05f, o1 - 0.05f, y0 + 0.090f, y1 - 0.070f, 0.15f, 0.153f); // backing
                foreach (var (p0, p1) in new[] { (y0 + 0.090f, ym - 0.035f), (ym + 0.035f, y1 - 0.070f) })
                {
                    // The slat count fits a 45 mm pitch into each panel, keeping 10 mm clear. The
                    // pitch h is then stretched to fill the panel. For the small window the lower
                    // panel has 0.475 of height, giving floor(0.465/0.045) = 10. The upper has
                    // 0.495, also 10. When a panel is too short n is 0, h divides by zero, and the
                    // loop simply adds nothing.
                    int n = (int)System.MathF.Floor((p1 - p0 - 0.01f) / 0.045f);
                    float h = (p1 - p0) / n;
                    for (int i = 0; i < n; i++)
                        b.Cs(WallMat.Oak, (o0 + o1) * 0.5f, p0 + h * (i + 0.5f), 0.168f, sw - 0.100f, 0.056f, 0.008f, -38f);
                }
            }
        }

        private static void TimberDoor(Kit L)
        {
            L.Bx(WallMat.OakV, 0, 0.13f, 0, 2.384f, -0.05f, 0.05f);       // stiles
            L.Bx(WallMat.OakV, 1.454f, 1.584f, 0, 2.384f, -0.05f, 0.05f);
            // The leaf is 1.584 wide and 2.384 tall inside a 1.6 × 2.4 opening, so each side has
            // roughly 8 mm of clearance. The rails leave bays for the two lower panels, a frieze
            // panel and the glazed top.
            foreach (var (r0, r1) in new[] { (0f, 0.26f), (1.02f, 1.22f), (1.50f, 1.58f), (2.254f, 2.384f) })
                L.Bx(WallMat.Oak, 0.13f, 1.454f, r0, r1, -0.05f, 0.05f);   // rails
            L.Bx(WallMat.OakV, 0.732f, 0.852f, 0.26f, 1.02f, -0.05f, 0.05f);
            L.Raised(WallMat.OakV, 0.13f, 0.732f, 0.26f, 1.02f);          // fielded panels
            L.Raised(WallMat.OakV, 0.852f, 1.454f, 0.26f, 1.02f);
            L.Raised(WallMat.Oak, 0.13f, 1.454f, 1.22f, 1.50f);
            L.Bx(WallMat.Glass, 0.13f, 1.454f, 1.58f, 2.254f, -0.003f, 0.003f);
            for (int i = 1; i < 3; i++)
            {
                // These are two bars at thirds of the 1.324 glazed width: x ≈ 0.571 and ≈ 1.013.
                float m = 0.13f + 1.324f * i / 3f;
                L.Bx(WallMat.OakV, m - 0.022f, m + 0.022f, 1.58f, 2.254f, -0.035f, 0.035f);
            }
            L.Bx(WallMat.Oak, 0.100f, 1.484f, 1.535f, 1.575f, 0.05f, 0.085f); // shelf rail
            for (int i = 0; i < 6; i++)
            {
                // Six brackets are spread evenly from 0.22 to 1.364, 0.2288 apart, under the shelf
                // rail.
                float x = 0.22f + i * 1.144f / 5f;
                L.Bx(WallMat.OakV, x - 0.030f, x + 0.030f, 1.48f, 1.535f, 0.05f, 0.075f);
            }
            foreach (int f in new[] { -1, 1 })
            {
                // Fittings are mirrored onto both faces through FaceBox, with the leaf face at
                // ±0.05.
                L.FaceBox(WallMat.Bronze, f, 0.05f, 1.379f, 1.429f, 0.92f, 1.20f, 0f, 0.008f);        // fingerplate
                L.FaceBox(WallMat.Bronze, f, 0.05f, 1.254f, 1.424f, 1.055f, 1.085f, 0.008f, 0.035f); // handle
            }
        }

        // Fully glazed door leaf: frame, one vertical and four horizontal
        // glazing bars, bronze strips on both faces. sg -1 mirrors the leaf in x.
        private static void FrenchLeaf(Kit L, int sg, WallMat m)
        {
            // All leaf x values are multiplied by sg. With sg = -1 the leaf is built from x = 0
            // towards -x, so the two leaves of a double door meet from opposite hinges. Bx
            // reorders the reversed extents.
            void Bx(float a0, float a1, float y0, float y1, float z0, float z1, WallMat? mm = null)
                => L.Bx(mm ?? m, sg * a0, sg * a1, y0, y1, z0, z1);
            (float, float) Hand(float d0, float d1, int f) => f < 0
                ? (-0.05f - d1, -0.05f - d0) : (0.05f + d0, 0.05f + d1);

            Bx(0, 0.100f, 0, 2.382f, -0.05f, 0.05f);                      // hanging stile
            Bx(1.291f, 1.391f, 0, 2.382f, -0.05f, 0.05f);                 // meeting stile
            Bx(0.100f, 1.291f, 0, 0.24f, -0.05f, 0.05f);                  // bottom rail
            Bx(0.100f, 1.291f, 2.282f, 2.382f, -0.05f, 0.05f);            // top rail
            Bx(0.100f, 1.291f, 0.24f, 2.282f, -0.003f, 0.003f, WallMat.Glass);
            // mw and ms are the glazed width and height between the stiles and rails: 1.291 -
            // 0.100 and 2.282 - 0.24. Four bars split the height into fifths, ≈0.408 apart.
            float mw = 1.191f, ms = 2.042f;
            Bx(0.100f + mw / 2 - 0.011f, 0.100f + mw / 2 + 0.011f,
               0.24f, 2.282f, -0.032f, 0.032f);                           // muntin
            for (int i = 1; i < 5; i++)
            {
                float y = 0.24f + ms * i / 5f;
                Bx(0.100f, 1.291f, y - 0.011f, y + 0.011f, -0.032f, 0.032f);
            }
            foreach (int f in new[] { -1, 1 })
            {
                var (f0, f1) = Hand(0, 0.008f, f);                        // meeting-stile strips
                Bx(1.276f, 1.316f, 0.95f, 1.17f, f0, f1, WallMat.Bronze);
                (f0, f1) = Hand(0.008f, 0.035f, f);                       // handle
                Bx(1.141f, 1.301f, 1.045f, 1.075f, f0, f1, WallMat.Bronze);
            }
        }

        // Sectional garage door: four sections, the lower three with raised
        // panels, the top one glazed, and an iron handle.
        private static void PanelGarage(Kit L)
        {
            // Garage leaves are built hanging below their own y = 0 and span -2.582..0. That is
            // four sections of 0.6455 inside the 2.60 opening. This backing covers only the lower
            // three sections. The glazed top section closes itself with its own filler pieces.
            L.Bx(WallMat.Cream, -1.741f, 1.741f, -2.582f, -0.6455f, -0.045f, -0.036f); // backing
            for (int i = 0; i < 4; i++)
            {
                // Each section is inset 6 mm at both ends. That leaves a 12 mm joint, which is
                // filled by the charcoal strip for every section but the first.
                float y0 = -2.582f + i * 0.6455f + 0.006f, y1 = y0 + 0.6455f - 0.012f;
                if (i > 0) L.Bx(WallMat.Charcoal, -1.741f, 1.741f, y0 - 0.012f, y0, -0.045f, 0.012f);
                if (i < 3)
                {
                    L.Bx(WallMat.Cream, -1.741f, 1.741f, y0, y1, -0.036f, 0.025f);            // section
                    for (int j = 0; j < 4; j++)
                    {
                        // There are four panels 0.7405 wide on a 0.8405 pitch. They span
                        // -1.631..1.631, so the 0.11 margins at each end are equal.
                        float x = -1.631f + j * 0.8405f;
                        L.Bx(WallMat.Cream, x, x + 0.7405f, y0 + 0.1f, y1 - 0.1f, 0.025f, 0.04f); // raised panel
                        L.Bx(WallMat.Cream, x + 0.045f, x + 0.7405f - 0.045f, y0 + 0.145f, y1 - 0.145f, 0.04f, 0.055f);
                    }
                }
                else                                                      // glazed top section
                {
                    float gy0 = y0 + 0.12f, gy1 = y1 - 0.12f;
                    // gx0 follows the right edge of the last light. The filler pieces then close
                    // exactly the frame between lights, and the one after the loop closes the
                    // right end.
                    float gx0 = -1.741f;
                    L.Bx(WallMat.Cream, -1.741f, 1.741f, y0, gy0, -0.045f, 0.025f);
                    L.Bx(WallMat.Cream, -1.741f, 1.741f, gy1, y1, -0.045f, 0.025f);
                    for (int j = 0; j < 4; j++)
                    {
                        float x = -1.631f + j * 0.8405f;
                        L.Bx(WallMat.Cream, gx0, x, gy0, gy1, -0.045f, 0.025f);
                        gx0 = x + 0.7405f;
                        L.Bx(WallMat.Glass, x, x + 0.7405f, gy0, gy1, -0.003f, 0.003f);
                        L.Bx(WallMat.Cream, x - 0.035f, x + 0.7405f + 0.035f, gy0 - 0.035f, gy0, 0.025f, 0.045f); // frame
                        L.Bx(WallMat.Cream, x - 0.035f, x + 0.7405f + 0.035f, gy1, gy1 + 0.035f, 0.025f, 0.045f);
                        L.Bx(WallMat.Cream, x - 0.035f, x, gy0, gy1, 0.025f, 0.045f);
                        L.Bx(WallMat.Cream, x + 0.7405f, x + 0.7405f + 0.035f, gy0, gy1, 0.025f, 0.045f);
                    }
                    L.Bx(WallMat.Cream, gx0, 1.741f, gy0, gy1, -0.045f, 0.025f);
                }
            }
            L.Bx(WallMat.Iron, -0.16f, 0.16f, -2.300f, -2.260f, 0.067f, 0.080f);       // handle
            foreach (float kx in new[] { -0.14f, 0.14f })
                L.Bx(WallMat.Iron, kx - 0.012f, kx + 0.012f, -2.300f, -2.260f, 0.055f, 0.067f);
        }

        // Gable: a tie board, raking mouldings and a louvred vent panel;
        // shed: a raking moulding and an end board.
        private static void TimberTri(Kit b, Spec sp)
        {
            bool gable = sp.Tri == "gable";
            b.Prism(WallMat.Shingle,
                gable ? new[] { -1.525f, 0.120f, 1.525f, 0.120f, 0f, 1.073f }
                      : new[] { -1.114f, 0.120f, 1.88f, 0.120f, 1.88f, 1.055f },
                0.12f, 0.138f);
            b.Prism(WallMat.BodyLight, // back lining
                gable ? new[] { -1.96f, 0, 1.96f, 0, 0f, 1.226f }
                      : new[] { -1.933f, 0, 1.98f, 0, 1.98f, 1.223f },
                -0.134f, -0.12f);
            if (gable)
            {
                b.Bx(WallMat.Trim, -1.8f, 1.8f, 0f, 0.12f, 0.12f, 0.15f); // tie board
                b.Along(WallMat.Trim, -2f, 0f, 0f, 1.25f, 0.15f, 0.120f, 0.158f, 0.03f);
                b.Along(WallMat.Trim, 0f, 1.25f, 2f, 0f, 0.15f, 0.120f, 0.158f, 0.03f);
                // vent frame
                b.Bx(WallMat.Trim, -0.24f, 0.24f, 0.40f, 0.44f, 0.12f, 0.165f);
                b.Bx(WallMat.Trim, -0.24f, 0.24f, 0.76f, 0.80f, 0.12f, 0.165f);
                b.Bx(WallMat.Trim, -0.24f, -0.2f, 0.44f, 0.76f, 0.12f, 0.165f);
                b.Bx(WallMat.Trim, 0.2f, 0.24f, 0.44f, 0.76f, 0.12f, 0.165f);
                b.Bx(WallMat.Vent, -0.2f, 0.2f, 0.44f, 0.76f, 0.12f, 0.142f); // vent backing
                // The blades step 60 mm from 0.475, which gives five blades (0.475 to 0.715)
                // before the 0.75 limit.
                for (float ry = 0.475f; ry < 0.75f; ry += 0.06f) // louvre blades
                    b.Cs(WallMat.Trim, 0f, ry, 0.152f, 0.40f, 0.05f, 0.008f, -38f);
            }
            else
            {
                b.Bx(WallMat.Trim, -1.6f, 1.88f, 0f, 0.12f, 0.12f, 0.15f);
                b.Along(WallMat.Trim, -2f, 0f, 2f, 1.25f, 0.15f, 0.120f, 0.158f, 0.03f);
                b.Bx(WallMat.Trim, 1.88f, 2f, 0f, 1.20f, -0.15f, 0.165f);
            }
        }

        // --- Brick --------------------------------------------------------
        // Engineering-brick plinth under a stone band (ground floor only),
        // brick piers at the ends, a stone string course, a dentil row, a
        // brick frieze and a stone coping; windows on stone sills with sashes,
        // doors in stone surrounds with a keystone, a panelled single door,
        // half-glazed double doors and a sectional garage door.
        private static void BrickKit(Kit b, Spec sp, bool upper = false)
        {
            Core(b, sp, WallMat.Body);
            if (sp.Tri is not null) { BrickTri(b, sp); return; }
            // Half walls in brick always become the garden wall. Timber and the other styles
            // instead add the spec's opening and trim logic.
            if (sp.Half) { GardenWall(b); return; }

            var op = sp.Op;
            var voids = new List<float[]>();
            var trimM = new List<float[]>();
            // Windows add no voids because their sills sit above the 0.425 stone band. Only doors
            // break the plinth and skirting.
            if (op is not null && op.Type != "window")
            {
                // plinth and skirting stop at the door surround
                float rk = op.Type == "garage" ? 0f : op.Type == "double" ? 0.12f : 0.14f; // surround width
                voids.Add(new[] { op.X0 - rk, op.X1 + rk, -1f, op.Y1 });
                trimM.Add(new[] { op.X0 - 0.085f, op.X1 + 0.085f, -1f, op.Y1 });
            }

            // engineering-brick plinth and stone band outside, cream skirting inside
            if (!upper)
                foreach (var s in Cut(0f, 0.375f, -2f, 2f, voids))
                    b.Bx(WallMat.EngBrick, s[0], s[1], s[2], s[3], 0.12f, 0.140f);
            // The plinth and stone band are left off upper-storey walls. The same upper flag drops
            // them from the corner posts built by Corner.
            if (!upper)
                foreach (var s in Cut(0.375f, 0.425f, -2f, 2f, voids))
                    b.Bx(WallMat.Stone, s[0], s[1], s[2], s[3], 0.12f, 0.155f);
            foreach (var s in Cut(0f, 0.16f, -1.95f, 1.95f, trimM))
                b.Bx(WallMat.Cream, s[0], s[1], s[2], s[3], -0.14f, -0.120f);
            foreach (int sg in new[] { -1, 1 })
            {
                b.Bx(WallMat.Body, sg * 1.82f, sg * 2f, 0f, 2.60f, -0.12f, 0.170f);
                if (!upper)
                {
                    b.Bx(WallMat.EngBrick, sg * 1.80f, sg * 2f, 0, 0.375f, 0.12f, 0.190f); // pier plinth
                    b.Bx(WallMat.Stone, sg * 1.79f, sg * 2f, 0.375f, 0.425f, 0.12f, 0.205f);
                }
            }

            // upper string course, dentils, frieze and coping; cream fascia inside
            b.Bx(WallMat.Stone, -2f, 2f, 2.60f, 2.70f, 0.12f, 0.180f);
            // dentil — a single row of expressed brick headers at the front face
            for (int i = 0; i < 20; i++)
            {
                // Twenty dentils on a 0.20 pitch, centred from -1.90 to 1.90. Each is 0.10 wide,
                // with 0.10 gaps. The block's lower-left corner is passed as u0, v0.
                float d = -1.90f + i * 0.20f;
                b.Bx(WallMat.Body, d - 0.05f, d + 0.05f, 2.70f, 2.78f, 0.12f, 0.165f, 0f,
                     d - 0.05f, 2.70f);
            }
            b.Bx(WallMat.Body, -2f, 2f, 2.78f, 2.90f, 0.12f, 0.180f);   // brick frieze
            b.Bx(WallMat.Stone, -2f, 2f, 2.90f, 3.00f, -0.15f, 0.210f); // coping
            b.Bx(WallMat.Trim, -1.95f, 1.95f, 2.78f, 2.90f, -0.17f, -0.12f); // cream fascia

            if (op is null) return;
            float x0 = op.X0, x1 = op.X1, y0 = op.Y0, y1 = op.Y1;
            if (op.Type == "window")
            {
                // stone sill and liners; a soldier-course head over the small window
                b.Bx(WallMat.Stone, x0 - 0.1f, x1 + 0.1f, y0 - 0.070f, y0, -0.03f, 0.200f, 5f);
                b.Liners(WallMat.Cream, op, 0.06f, -0.02f, 0.08f);
                if (sp.Name == "window")
                {
                    b.Bx(WallMat.Soldier, x0 - 0.06f, x1 + 0.06f, y1, y1 + 0.225f, 0.12f, 0.132f, 0f, x0 - 0.06f, y1);
                    b.SashPair(WallMat.Cream, x0 + 0.06f, x1 - 0.06f, y0 + 0.005f, y1 - 0.06f, -0.02f, 3, 2, horns: true);
                }
                else
                {
                    // a wide central sash between two narrow side sashes
                    float wl0 = x0 + 0.06f, wl1 = x1 - 0.06f;
                    // The side sashes are each 0.62 wide, with 0.08 mullions. The central sash
                    // takes what is left. For the large window (wl0 -1.39, wl1 1.39) the central
                    // sash spans -0.69..0.69.
                    float w1 = wl0 + 0.62f, w2 = w1 + 0.08f, w3 = wl1 - 0.62f, w4 = w3 - 0.08f;
                    b.Bx(WallMat.Cream, w1, w2, y0, y1, -0.10f, 0.060f, 0, 0, 0); // mullions
                    b.Bx(WallMat.Cream, w4, w3, y0, y1, -0.10f, 0.060f, 0, 0, 0);
                    b.SashPair(WallMat.Cream, wl0, w1, y0 + 0.005f, y1 - 0.06f, -0.02f, 1, 1, horns: true);
                    b.SashPair(WallMat.Cream, w2, w4, y0 + 0.005f, y1 - 0.06f, -0.02f, 2, 1, horns: true);
                    b.SashPair(WallMat.Cream, w3, wl1, y0 + 0.005f, y1 - 0.06f, -0.02f, 1, 1, horns: true);
                }
                b.Bx(WallMat.Cream, x0 - 0.085f, x0, y0, y1, -0.14f, -0.120f); // inner casing
                b.Bx(WallMat.Cream, x1, x1 + 0.085f, y0, y1, -0.14f, -0.120f);
                b.Bx(WallMat.Cream, x0 - 0.085f, x1 + 0.085f, y1, y1 + 0.085f, -0.14f, -0.120f);
                b.Bx(WallMat.Cream, x0 - 0.1f, x1 + 0.1f, y0 - 0.030f, y0, -0.135f, -0.030f); // inner sill
                return;
            }

            if (op.Type == "garage") { PanelGarage(b.Leaf(4)); }
            else
            {
                float jamb = op.Type == "double" ? 0.12f : 0.14f; // surround width
                b.Bx(WallMat.Stone, x0 - jamb, x0, 0, y1, 0.12f, 0.155f); // stone surround
                b.Bx(WallMat.Stone, x1, x1 + jamb, 0, y1, 0.12f, 0.155f);
                // The head block rises to the 2.60 string course, so for every brick door height
                // the surround meets it.
                b.Bx(WallMat.Stone, x0 - jamb - 0.06f, x1 + jamb + 0.06f, y1, 2.60f, 0.12f, 0.165f);
                // keystone over the head
                b.Prism(WallMat.Stone,
                    new[] { -0.075f, y1 - 0.03f, 0.075f, y1 - 0.03f, 0.10f, 2.63f, -0.10f, 2.63f },
                    0.12f, 0.190f);
                b.Bx(WallMat.Cream, x0 - 0.085f, x0, 0, y1, -0.14f, -0.120f); // inner casing
                b.Bx(WallMat.Cream, x1, x1 + 0.085f, 0, y1, -0.14f, -0.120f);
                b.Bx(WallMat.Cream, x0 - 0.085f, x1 + 0.085f, y1, y1 + 0.085f, -0.14f, -0.120f);
                if (op.Type == "door")
                    Georgian(b.Leaf(1));
                else
                {
                    Glazed(b.Leaf(2), 1, WallMat.Cream);
                    Glazed(b.Leaf(3), -1, WallMat.Cream);
                }
            }
        }

        // Six-panel door: stiles, four rails, three pairs of raised panels,
        // brass knobs on both faces, a letter plate, a knocker and a small
        // brass rosette.
        private static void Georgian(Kit L)
        {
            L.Bx(WallMat.OakV, 0, 0.13f, 0, 2.384f, -0.05f, 0.05f);       // stiles
            L.Bx(WallMat.OakV, 1.454f, 1.584f, 0, 2.384f, -0.05f, 0.05f);
            foreach (var (r0, r1) in new[] { (0f, 0.24f), (0.98f, 1.16f), (1.80f, 1.92f), (2.254f, 2.384f) })
                L.Bx(WallMat.Oak, 0.13f, 1.454f, r0, r1, -0.05f, 0.05f);
            foreach (var (p0, p1) in new[] { (0.24f, 0.98f), (1.16f, 1.80f), (1.92f, 2.254f) })
            {
                L.Bx(WallMat.OakV, 0.737f, 0.847f, p0, p1, -0.05f, 0.05f);    // muntin
                L.Raised(WallMat.OakV, 0.13f, 0.737f, p0, p1);                // left panel
                L.Raised(WallMat.OakV, 0.847f, 1.454f, p0, p1);               // right panel
            }
            foreach (int f in new[] { -1, 1 })
            {
                L.Cyl(WallMat.Brass, 1.414f, 1.070f, f * 0.056f, 0.045f, 0.012f, 'z', 20); // rose
                L.Cyl(WallMat.Brass, 1.414f, 1.070f, f * 0.085f, 0.030f, 0.050f, 'z', 16); // knob
            }
            L.Bx(WallMat.Brass, 0.622f, 0.962f, 1.04f, 1.10f, 0.05f, 0.057f);  // letter plate
            L.Bx(WallMat.Brass, 0.762f, 0.822f, 1.83f, 1.89f, 0.05f, 0.060f); // knocker
            for (int i = 0; i < 12; i++)        // rosette of twelve small bars
            {
                // There are twelve bars at 30° steps on a 55 mm radius around (0.792, 1.77), each
                // turned to lie tangent to the ring.
                float a = i * System.MathF.PI / 6f;
                L.Cs(WallMat.Brass, 0.792f + System.MathF.Cos(a) * 0.055f, 1.77f + System.MathF.Sin(a) * 0.055f,
                     0.070f, 0.030f, 0.018f, 0.018f, 0f, a * 180f / System.MathF.PI + 90f);
            }
        }

        // half-glazed door leaf: raised lower panel, six lights above, a brass
        // edge strip and pulls on both faces
        private static void Glazed(Kit L, int sg, WallMat m)
        {
            void Bx(float a0, float a1, float y0, float y1, float z0, float z1, WallMat? mm = null)
                => L.Bx(mm ?? m, sg * a0, sg * a1, y0, y1, z0, z1);
            (float, float) Hand(float d0, float d1, int f) => f < 0
                ? (-0.05f - d1, -0.05f - d0) : (0.05f + d0, 0.05f + d1);

            Bx(0f, 0.11f, 0f, 2.382f, -0.05f, 0.05f);                     // hanging stile
            Bx(1.281f, 1.391f, 0f, 2.382f, -0.05f, 0.05f);                // opening stile
            Bx(0.11f, 1.281f, 0f, 0.22f, -0.05f, 0.05f);                  // bottom rail
            Bx(0.11f, 1.281f, 0.92f, 1.08f, -0.05f, 0.05f);               // middle rail
            Bx(0.11f, 1.281f, 2.272f, 2.382f, -0.05f, 0.05f);             // top rail
            L.Raised(m, sg * 0.11f, sg * 1.281f, 0.22f, 0.92f);           // lower fielded panel
            Bx(0.110f, 1.281f, 1.08f, 2.272f, -0.003f, 0.003f, WallMat.Glass);
            // The glazed area is 1.171 × 1.192, from the stiles and the middle and top rails. Two
            // transoms split it into thirds, ≈0.397 apart.
            float mw = 1.171f, ms = 1.192f;
            Bx(0.110f + mw / 2 - 0.012f, 0.110f + mw / 2 + 0.012f,
               1.08f, 2.272f, -0.030f, 0.030f);                           // muntin
            for (int i = 1; i < 3; i++)                                   // transoms
            {
                float y = 1.08f + ms * i / 3f;
                Bx(0.110f, 1.281f, y - 0.012f, y + 0.012f, -0.030f, 0.030f);
            }
            foreach (int f in new[] { -1, 1 })
            {
                var (f0, f1) = Hand(0.030f, 0.045f, f);                   // edge strip
                Bx(1.306f, 1.331f, 0.85f, 1.30f, f0, f1, WallMat.Brass);
                (f0, f1) = Hand(0, 0.03f, f);
                foreach (var py in new[] { 0.88f, 1.25f })                // pulls
                    Bx(1.311f, 1.326f, py, py + 0.02f, f0, f1, WallMat.Brass);
            }
        }

        // Low garden wall — brick on a stone plinth with a stepped stone
        // coping and capped brick piers at the ends.
        private static void GardenWall(Kit b)
        {
            foreach (int f in new[] { -1, 1 })            // stone plinth on both faces
                b.Bx(WallMat.Stone, -1.83f, 1.83f, 0, 0.30f, f > 0 ? 0.12f : -0.14f, f > 0 ? 0.14f : -0.12f);
            b.Bx(WallMat.Stone, -1.83f, 1.83f, 1.30f, 1.36f, -0.18f, 0.18f);   // coping
            b.Bx(WallMat.Stone, -1.83f, 1.83f, 1.36f, 1.40f, -0.12f, 0.12f);
            b.Bx(WallMat.Stone, -1.83f, 1.83f, 1.40f, 1.43f, -0.06f, 0.06f);
            foreach (int f in new[] { -1, 1 })            // brick piers
            {
                b.Bx(WallMat.Body, f * 1.83f, f * 1.995f, 0f, 1.52f, -0.17f, 0.17f);
                b.Bx(WallMat.EngBrick, f * 1.82f, f * 1.995f, 0, 0.30f, -0.19f, 0.19f);
                b.Bx(WallMat.Stone, f * 1.80f, f * 1.997f, 1.52f, 1.58f, -0.20f, 0.20f);
                b.Bx(WallMat.Stone, f * 1.83f, f * 1.99f, 1.58f, 1.63f, -0.16f, 0.16f);
            }
        }

        // Gable: stone raking copings, a stone base course and a round vent
        // in a stone ring; shed: a raking coping, base course and end pier.
        private static void BrickTri(Kit b, Spec sp)
        {
            if (sp.Tri == "gable")
            {
                b.Along(WallMat.Stone, -2f, 0f, 0f, 1.25f, 0.140f, 0.12f, 0.170f, 0.04f);
                b.Along(WallMat.Stone, 0f, 1.25f, 2f, 0f, 0.140f, 0.12f, 0.170f, 0.04f);
                foreach (int f in new[] { -1, 1 })        // stone corner blocks
                    b.Bx(WallMat.Stone, f * 1.7f, f * 2f, 0f, 0.1f, 0.12f, 0.18f);
                b.Bx(WallMat.Stone, -1.7f, 1.7f, 0f, 0.070f, 0.12f, 0.160f);
                b.Cyl(WallMat.Vent, 0f, 0.58f, 0.125f, 0.15f, 0.012f, 'z', 28);  // round vent with bars
                foreach (var dy in new[] { -0.07f, 0f, 0.07f })
                {
                    // The bar half-lengths are chords of the 0.15-radius vent (0.0225 = 0.15²). At
                    // dy = ±0.07 that is √0.0176 ≈ 0.133, so the bars end on the vent's edge.
                    float hh = System.MathF.Sqrt(0.0225f - dy * dy);
                    b.Bx(WallMat.TrimDark, -hh, hh, 0.58f + dy - 0.012f, 0.58f + dy + 0.012f, 0.125f, 0.14f);
                }
                // stone ring round the vent
                for (int i = 0; i < 12; i++)
                {
                    // There are twelve stones at 30° on a 0.195 radius, each turned so its long
                    // side faces the vent centre.
                    float a = i * System.MathF.PI / 6f;
                    b.Cs(WallMat.Stone, System.MathF.Cos(a) * 0.195f, 0.58f + System.MathF.Sin(a) * 0.195f,
                         0.1425f, 0.098f, 0.085f, 0.045f, 0f, a * 180f / System.MathF.PI - 90f);
                }
            }
            else
            {
                b.Along(WallMat.Stone, -2f, 0f, 2f, 1.25f, 0.140f, 0.12f, 0.170f, 0.04f);
                b.Bx(WallMat.Stone, -2f, -1.55f, 0f, 0.090f, 0.12f, 0.18f);
                b.Bx(WallMat.Stone, -1.55f, 1.82f, 0f, 0.070f, 0.12f, 0.16f);
                b.Bx(WallMat.Body, 1.82f, 2f, 0f, 1.20f, -0.12f, 0.17f);
            }
        }

        // --- Concrete -----------------------------------------------------
        // Full-width concrete panels with a charcoal base strip on both
        // faces and a charcoal cap; windows in a deep smooth-concrete frame
        // with steel glazing and a timber inner sill; a flush door under a
        // canopy with a light, steel-framed glazed double doors and a slatted
        // timber garage door.
        private static void ConcreteKit(Kit b, Spec sp)
        {
            // ends: true stretches any rectangle reaching past ±1.85 out to ±2. Concrete panels
            // therefore run the full 4 m, while other styles stop at their corner trims. The
            // default wall's -1.95..1.95 becomes -2..2.
            Core(b, sp, WallMat.Body, ends: true);
            if (sp.Tri is not null)
            {
                if (sp.Tri == "gable")
                {
                    b.Along(WallMat.Charcoal, -2f, 0f, 0f, 1.25f, 0.10f, 0.12f, 0.136f, 0.02f);
                    b.Along(WallMat.Charcoal, 0f, 1.25f, 2f, 0f, 0.10f, 0.12f, 0.136f, 0.02f);
                    b.Bx(WallMat.Charcoal, -0.45f, 0.45f, 0.42f, 0.50f, 0.12f, 0.125f);
                    return;
                }
                b.Along(WallMat.Charcoal, -2f, 0f, 2f, 1.25f, 0.10f, 0.12f, 0.136f, 0.02f);
                return;
            }
            var op = sp.Op;
            bool half = sp.Half;
            float top = half ? 1.30f : 2.94f;

            // Only a double door widens the hole by 0.10 each side, matching its smooth-concrete
            // frame. A single door or garage hole is just the opening.
            var jv = op is not null && op.Type != "window"
                ? Holes(new[] { new[] { op.X0 - (op.Type == "double" ? 0.10f : 0f),
                                        op.X1 + (op.Type == "double" ? 0.10f : 0f), -1f, op.Y1 + 0f } })
                : new List<float[]>();
            foreach (int sg in new[] { -1, 1 }) // base strip on each face
                foreach (var s in Cut(0f, 0.06f, -2f, 2f, jv))
                    b.Bx(WallMat.Charcoal, s[0], s[1], s[2], s[3],
                         sg > 0 ? 0.12f : -0.132f, sg > 0 ? 0.132f : -0.12f);

            // cap and a strip under it on the outer face
            b.Bx(WallMat.Charcoal, -2.002f, 2.002f, top, top + 0.06f, -0.155f, 0.155f);
            if (!half)
                b.Bx(WallMat.Charcoal, -2.002f, 2.002f, top - 0.04f, top, 0.12f, 0.155f);

            if (op is null) return;
            float x0 = op.X0, x1 = op.X1, y0 = op.Y0, y1 = op.Y1;
            if (op.Type == "window")
            {
                // deep smooth-concrete frame round the opening
                float o = sp.Name == "window" ? 0.120f : 0.100f;
                b.Bx(WallMat.SmoothConcrete, x0 - o, x1 + o, y1 - 0.005f, y1 + o, -0.100f, 0.280f); // head
                b.Bx(WallMat.SmoothConcrete, x0 - o, x1 + o, y0 - o, y0 + 0.005f, -0.100f, 0.280f); // sill
                b.Bx(WallMat.SmoothConcrete, x0 - o, x0 + 0.005f, y0, y1, -0.100f, 0.280f); // cheeks
                b.Bx(WallMat.SmoothConcrete, x1 - 0.005f, x1 + o, y0, y1, -0.100f, 0.280f);
                float gx0 = x0 + 0.005f, gx1 = x1 - 0.005f, gy0 = y0 + 0.005f, gy1 = y1 - 0.005f;
                b.Bx(WallMat.Charcoal, gx0, gx0 + 0.04f, gy0, gy1, -0.01f, 0.06f); // steel frame
                b.Bx(WallMat.Charcoal, gx1 - 0.04f, gx1, gy0, gy1, -0.01f, 0.06f);
                b.Bx(WallMat.Charcoal, gx0, gx1, gy0, gy0 + 0.04f, -0.01f, 0.06f);
                b.Bx(WallMat.Charcoal, gx0, gx1, gy1 - 0.04f, gy1, -0.01f, 0.06f);
                // The small window's mullion is 0.47 in from its right edge (x = 0.33). The large
                // window's mullion is centred.
                float mullionX = sp.Name == "window" ? x1 - 0.470f : 0f;      // mullion
                b.Bx(WallMat.Charcoal, mullionX - 0.022f, mullionX + 0.022f, gy0, gy1, -0.01f, 0.06f);
                b.Bx(WallMat.Glass, gx0 + 0.040f, gx1 - 0.040f, gy0 + 0.040f, gy1 - 0.040f, 0.022f, 0.028f);
                b.Bx(WallMat.Oak, x0 - 0.05f, x1 + 0.05f, y0 - 0.03f, y0 + 0.012f, -0.135f, -0.085f); // inner sill
                return;
            }
            if (op.Type == "door")
            {
                // concrete canopy with a light under it
                b.Bx(WallMat.SmoothConcrete, -1.10f, 1.10f, 2.56f, 2.64f, 0.12f, 0.84f);
                // The lamp hangs below the canopy: the canopy underside is 2.56, and the 14 mm
                // cylinder along y is centred at 2.553.
                b.Cyl(WallMat.Lamp, 0f, 2.553f, 0.62f, 0.05f, 0.014f, 'y', 20);
                FlushOak(b.Leaf(1));
            }
            else if (op.Type == "double")
            {
                // smooth-concrete frame round the double doors
                b.Bx(WallMat.SmoothConcrete, x0 - 0.10f, x0 + 0.005f, 0, y1 + 0, -0.100f, 0.240f);
                b.Bx(WallMat.SmoothConcrete, x1 - 0.005f, x1 + 0.10f, 0, y1 + 0, -0.100f, 0.24f);
                b.Bx(WallMat.SmoothConcrete, x0 - 0.10f, x1 + 0.10f, y1 - 0.005f, y1 + 0.100f, -0.100f, 0.240f);
                Crittall(b.Leaf(2), 1);
                Crittall(b.Leaf(3), -1);
            }
            else
            {
                Slatted(b.Leaf(4));
            }
        }

        // Flush door leaf: a bar handle on two standoffs, a round rose and a
        // pull on the back face.
        private static void FlushOak(Kit L)
        {
            L.Bx(WallMat.OakV, 0, 1.584f, 0, 2.384f, -0.05f, 0.05f);
            L.Cyl(WallMat.SteelDark, 1.424f, 1.15f, 0.11f, 0.017f, 1.20f, 'y', 14); // bar handle
            foreach (var hy in new[] { 0.62f, 1.68f })
                L.Bx(WallMat.SteelDark, 1.412f, 1.436f, hy - 0.012f, hy + 0.012f, 0.05f, 0.110f);
            L.Cyl(WallMat.SteelDark, 1.414f, 1.05f, -0.056f, 0.03f, 0.012f, 'z', 16);
            L.Bx(WallMat.SteelDark, 1.274f, 1.424f, 1.04f, 1.065f, -0.09f, -0.062f); // pull
        }

        // Steel-framed glazed door leaf: slim charcoal frame, one vertical
        // and three horizontal glazing bars, handle strips on both faces.
        private static void Crittall(Kit L, int sg)
        {
            void Bx(float a0, float a1, float y0, float y1, float z0, float z1, WallMat? m = null)
                => L.Bx(m ?? WallMat.Charcoal, sg * a0, sg * a1, y0, y1, z0, z1);
            // frame
            Bx(0, 0.055f, 0, 2.382f, -0.035f, 0.035f);
            Bx(1.336f, 1.391f, 0, 2.382f, -0.035f, 0.035f);
            Bx(0.055f, 1.336f, 0, 0.14f, -0.035f, 0.035f);
            Bx(0.055f, 1.336f, 2.327f, 2.382f, -0.035f, 0.035f);
            Bx(0.055f, 1.336f, 0.14f, 2.327f, -0.003f, 0.003f, WallMat.Glass);
            // mw and ms are the glazed width and height inside the frame: 1.336 - 0.055 and 2.327
            // - 0.14. Three bars split the height into quarters, ≈0.547 apart.
            float mw = 1.281f, ms = 2.187f;
            Bx(0.055f + mw / 2 - 0.011f, 0.055f + mw / 2 + 0.011f, 0.14f, 2.327f, -0.022f, 0.022f);
            for (int i = 1; i < 4; i++)
            {
                float y = 0.14f + ms * i / 4f;
                Bx(0.055f, 1.336f, y - 0.011f, y + 0.011f, -0.022f, 0.022f);
            }
            foreach (int f in new[] { -1, 1 })          // handle strips on each face
            {
                var (f0, f1) = f > 0 ? (0.035f, 0.065f) : (-0.065f, -0.035f);
                var (s0, s1) = f > 0 ? (0.035f, 0.043f) : (-0.043f, -0.035f);
                Bx(1.339f, 1.381f, 0.97f, 1.14f, s0, s1);
                Bx(1.191f, 1.361f, 1.045f, 1.068f, f0, f1);
            }
        }

        // Slatted timber garage door: 24 cedar slats in a charcoal frame.
        private static void Slatted(Kit L)
        {
            L.Bx(WallMat.Charcoal, -1.741f, 1.741f, -2.582f, 0f, -0.055f, -0.030f); // backing behind the slats
            for (int i = 0; i < 24; i++)                // slats with narrow gaps
            {
                // Twenty-four slats share the 2.582 height, so the pitch is ≈0.1076. Each slat is
                // ≈0.0956 tall, leaving a 12 mm gap in which the charcoal backing shows.
                float y0 = -2.582f + i * (2.582f / 24f) + 0.006f;
                L.Bx(WallMat.Cedar, -1.721f, 1.721f, y0, y0 + (2.582f / 24f) - 0.012f,
                     -0.030f, 0.050f);
            }
            L.Bx(WallMat.Charcoal, -1.741f, -1.721f, -2.582f, 0f, -0.055f, 0.055f); // jambs run the full leaf
            L.Bx(WallMat.Charcoal, 1.721f, 1.741f, -2.582f, 0f, -0.055f, 0.055f);
            L.Bx(WallMat.Charcoal, -1.741f, 1.741f, -0.020f, 0f, -0.055f, 0.055f);
            L.Bx(WallMat.Charcoal, -1.741f, 1.741f, -2.582f, -2.562f, -0.055f, 0.055f);
        }

        // --- Metal --------------------------------------------------------
        // Corrugated sheeting in two tones over a base rail, a coping and
        // steel corner posts; liner and galvanised skirting inside; steel
        // windows on a sloped sill, a steel door with a bulkhead light,
        // steel double doors and a sectional garage door.
        private static void MetalKit(Kit b, Spec sp)
        {
            Core(b, sp, WallMat.TrimDark);
            if (sp.Tri is not null) { MetalTri(b, sp); return; }

            var op = sp.Op;
            bool half = sp.Half;
            bool win = op?.Type == "window";

            // outer sheeting keeps clear of the opening and its trim
            var holes = op is not null
                ? Holes(new[] { new[] { op.X0 - 0.045f, op.X1 + 0.045f,
                                        win ? op.Y0 - 0.045f : -1f, op.Y1 + 0.05f } })
                : new List<float[]>();

            void Band(float y0, float y1, WallMat m)
            {
                foreach (var s in Cut(y0, y1, -1.88f, 1.88f, holes))
                {
                    b.Bx(m, s[0], s[1], s[2], s[3], 0.12f, 0.126f);
                    for (int j = 0; j < 19; j++) // corrugation ribs
                    {
                        float cx = -1.8f + j * 0.2f;
                        // A rib is dropped unless its full 72 mm base fits inside the cut piece.
                        // No rib then overhangs an opening or an end.
                        if (cx - 0.036f < s[0] || cx + 0.036f > s[1]) continue;
                        b.Bx(m, cx - 0.019f, cx + 0.019f, s[2], s[3], 0.126f, 0.147f);
                        b.Bx(m, cx - 0.036f, cx + 0.036f, s[2], s[3], 0.126f, 0.136f);
                    }
                }
            }

            // inner lining keeps clear of the opening
            var hole = op is not null
                ? Holes(new[] { new[] { op.X0 - 0.02f, op.X1 + 0.02f,
                                        win ? op.Y0 - 0.02f : -1f, op.Y1 + 0.02f } })
                : new List<float[]>();

            float topM = half ? 1.25f : 2.90f, panelM = half ? 1.33f : 3.00f;
            // On a half wall only this dark band is drawn, and it runs all the way to topM.
            Band(0.1f, half ? topM : 1.0f, WallMat.SheetDark);   // low band at a different tone
            if (!half)
            {
                Band(1.05f, topM, WallMat.Sheet);                 // main sheet
                foreach (var s in Cut(1.00f, 1.05f, -1.88f, 1.88f, holes))
                    b.Bx(WallMat.TrimDark, s[0], s[1], s[2], s[3], 0.12f, 0.158f); // rail between the bands
            }
            foreach (var s in Cut(0, 0.1f, -1.88f, 1.88f, holes)) // base rail
                b.Bx(WallMat.TrimDark, s[0], s[1], s[2], s[3], 0.12f, 0.155f);

            // coping and corner posts
            b.Bx(WallMat.TrimDark, -1.88f, 1.88f, topM, panelM, -0.16f, 0.165f);
            // The posts run to panelM so they meet the coping. Half walls stop at 1.995, 5 mm
            // short of the wall end.
            foreach (int sg in new[] { -1, 1 })
                b.Bx(WallMat.SteelDark, sg * 1.88f, sg * (half ? 1.995f : 2f), 0f, panelM, -0.16f, 0.17f);

            // interior liner over a galvanised skirting
            foreach (var s in Cut(0.25f, topM, -1.88f, 1.88f, hole))
                b.Bx(WallMat.Liner, s[0], s[1], s[2], s[3], -0.126f, -0.120f);
            foreach (var s in Cut(0, 0.25f, -1.88f, 1.88f, hole))
                b.Bx(WallMat.Galv, s[0], s[1], s[2], s[3], -0.130f, -0.120f);

            if (op is null) return;
            float x0 = op.X0, x1 = op.X1, y0 = op.Y0, y1 = op.Y1;

            // side trims and a head flashing
            b.Bx(WallMat.SteelDark, x0 - 0.045f, x0, win ? y0 : 0f, y1, 0.12f, 0.158f);
            b.Bx(WallMat.SteelDark, x1, x1 + 0.045f, win ? y0 : 0f, y1, 0.12f, 0.158f);
            b.Bx(WallMat.TrimDark, x0 - 0.090f, x1 + 0.090f, y1, y1 + 0.050f, 0.12f, 0.178f); // head flashing

            if (win)
            {
                b.Bx(WallMat.TrimDark, x0 - 0.090f, x1 + 0.090f, y0 - 0.045f, y0, -0.02f, 0.19f, 6f); // sill
                // The small window has a 4 × 3 grid and the large one 8 × 5.
                Factory(b, op, sp.Name == "window" ? 4 : 8, sp.Name == "window" ? 3 : 5,
                       heavy: sp.Name == "large");
            }
            else if (op.Type == "door")
            {
                // steel door with a vision panel and a push bar, a light above
                SteelLeaf(b.Leaf(1), 1, 1.584f, 2.384f, true);
                Bulkhead(b, 0f, 2.64f);
                b.Bx(WallMat.TrimDark, -0.740f, -0.340f, 2.430f, 2.510f, -0.190f, -0.120f); // sign
            }
            else if (op.Type == "double")
            {
                SteelLeaf(b.Leaf(2), 1, 1.391f, 2.382f, single: false);
                SteelLeaf(b.Leaf(3), -1, 1.391f, 2.382f, single: false);
            }
            else // sectional garage door
            {
                Sectional(b.Leaf(4));
            }
        }

        // Steel-framed window: one glass pane behind a grid of glazing bars,
        // the centre bar heavier on the large window.
        private static void Factory(Kit b, Opening op, int cols, int rows, bool heavy)
        {
            float fx0 = op.X0, fx1 = op.X1, fy0 = op.Y0, fy1 = op.Y1;
            b.Bx(WallMat.TrimDark, fx0, fx0 + 0.060f, fy0, fy1, -0.04f, 0.04f);    // outer frame
            b.Bx(WallMat.TrimDark, fx1 - 0.060f, fx1, fy0, fy1, -0.04f, 0.04f);
            b.Bx(WallMat.TrimDark, fx0 + 0.060f, fx1 - 0.060f, fy0, fy0 + 0.060f, -0.04f, 0.04f);
            b.Bx(WallMat.TrimDark, fx0 + 0.060f, fx1 - 0.060f, fy1 - 0.060f, fy1, -0.04f, 0.04f);
            float gx0 = fx0 + 0.06f, gx1 = fx1 - 0.06f;
            float gy0 = fy0 + 0.06f, gy1 = fy1 - 0.06f;
            b.Bx(WallMat.Glass, gx0, gx1, gy0, gy1, -0.003f, 0.003f);
            for (int i = 1; i < cols; i++)
            {
                float xx = gx0 + (gx1 - gx0) * i / cols;
                // The heavier bar only appears when cols is even and heavy is set. With 8 columns
                // that is bar i = 4, in the middle.
                float w = heavy && i * 2 == cols ? 0.05f : 0.024f; // heavier centre bar
                b.Bx(WallMat.TrimDark, xx - w / 2, xx + w / 2, gy0, gy1, -0.025f, 0.025f); // vertical bars
            }
            for (int j = 1; j < rows; j++)
            {
                float yy = gy0 + (gy1 - gy0) * j / rows;
                b.Bx(WallMat.TrimDark, gx0, gx1, yy - 0.012f, yy + 0.012f, -0.025f, 0.025f); // transoms
            }
        }

        // Steel door leaf with a vision panel and its bead, a kick plate on
        // both faces; the single leaf gets a knob and a pull, the double
        // leaves a vertical handle on the front and a push bar on the back.
        private static void SteelLeaf(Kit L, int sg, float w, float H, bool single)
        {
            void Bx(float a0, float a1, float y0, float y1, float z0, float z1, WallMat? mm = null)
                => L.Bx(mm ?? WallMat.SteelDark, sg * a0, sg * a1, y0, y1, z0, z1);
            (float, float) Hand(float d0, float d1, int f) => f <= 0
                ? (-0.05f - d1, -0.05f - d0) : (0.05f + d0, 0.05f + d1);
            // The single leaf's vision panel sits at fixed x 1.02..1.34. A double leaf's panel
            // sits 0.15 to 0.45 in from its meeting edge w.
            float v0 = single ? 1.02f : w - 0.45f, v1 = single ? 1.34f : w - 0.15f; // vision panel
            float g0 = single ? 1.45f : 1.4f, g1 = single ? 2.1f : 2.05f;

            Bx(0, v0, 0f, H, -0.05f, 0.05f);
            Bx(v1, w, 0f, H, -0.05f, 0.05f);
            Bx(v0, v1, 0f, g0, -0.05f, 0.05f);
            Bx(v0, v1, g1, H, -0.05f, 0.05f);
            Bx(v0, v1, g0, g1, -0.003f, 0.003f, WallMat.Glass);
            foreach (int f in new[] { -1, 1 })
            {
                var (b0, b1) = Hand(0, 0.012f, f);    // vision panel bead
                var (k0, k1) = Hand(0, 0.003f, f);    // kick plate
                Bx(v0 - 0.02f, v1 + 0.02f, g0 - 0.02f, g0, b0, b1, WallMat.Charcoal);
                Bx(v0 - 0.02f, v1 + 0.02f, g1, g1 + 0.02f, b0, b1, WallMat.Charcoal);
                Bx(v0 - 0.02f, v0, g0, g1, b0, b1, WallMat.Charcoal);
                Bx(v1, v1 + 0.02f, g0, g1, b0, b1, WallMat.Charcoal);
                Bx(0.05f, w - 0.05f, 0.04f, 0.30f, k0, k1, WallMat.Galv);
                if (single)
                {
                    // The knob is mirrored in x with the leaf and placed on the face chosen by f,
                    // 55 mm from the leaf centre.
                    L.Cyl(WallMat.Stainless, sg * (w - 0.18f), 1.05f, f * 0.055f, 0.032f, 0.010f, 'z', 18); // knob
                    var (p0, p1) = Hand(0.01f, 0.04f, f);
                    Bx(w - 0.32f, w - 0.17f, 1.038f, 1.062f, p0, p1, WallMat.Galv); // pull
                }
                else if (f > 0)
                {
                    var (h0, h1) = Hand(0.035f, 0.05f, f);                          // vertical handle
                    Bx(w - 0.1f, w - 0.075f, 0.80f, 1.35f, h0, h1, WallMat.Galv);
                    var (s0, s1) = Hand(0, 0.035f, f);
                    foreach (var hy in new[] { 0.820f, 1.310f })
                        Bx(w - 0.095f, w - 0.08f, hy, hy + 0.020f, s0, s1, WallMat.Galv);
                }
                else
                {
                    var (r0, r1) = Hand(0.035f, 0.06f, f);                          // push bar
                    Bx(0.12f, w - 0.1f, 1.00f, 1.05f, r0, r1, WallMat.Galv);
                    var (s0, s1) = Hand(0, 0.04f, f);                               // bar brackets
                    Bx(0.10f, 0.16f, 0.97f, 1.08f, s0, s1, WallMat.Charcoal);
                    Bx(w - 0.14f, w - 0.08f, 0.97f, 1.08f, s0, s1, WallMat.Charcoal);
                }
            }
        }

        // Bulkhead light: a dark backplate, a round lamp and a cross guard.
        private static void Bulkhead(Kit b, float x, float y)
        {
            b.Bx(WallMat.TrimDark, x - 0.08f, x + 0.08f, y - 0.10f, y + 0.10f, 0.12f, 0.150f); // backplate
            b.Cyl(WallMat.Lamp, x, y, 0.200f, 0.060f, 0.10f, 'z', 18);                    // lamp
            b.Bx(WallMat.TrimDark, x - 0.006f, x + 0.006f, y - 0.066f, y + 0.066f, 0.248f, 0.256f); // guard
            b.Bx(WallMat.TrimDark, x - 0.066f, x + 0.066f, y - 0.006f, y + 0.006f, 0.248f, 0.256f);
        }

        // Sectional steel garage door: four galvanised sections with pressed
        // ribs, the third a row of framed windows, and a pull slot.
        private static void Sectional(Kit L)
        {
            L.Bx(WallMat.TrimDark, -1.741f, 1.741f, -2.582f, 0f, -0.045f, -0.036f); // backing

            for (int i = 0; i < 4; i++)
            {
                float y0 = -2.582f + i * 0.6455f + 0.006f, y1 = y0 + 0.6455f - 0.012f;
                if (i == 2)
                {
                    // Only the third section from the bottom gets the window row. The glass band
                    // is inset 0.17 from the section's top and bottom.
                    float gy0 = y0 + 0.17f, gy1 = y1 - 0.17f;
                    float x0 = -1.741f; // section with a row of windows
                    L.Bx(WallMat.Galv, -1.741f, 1.741f, y0, gy0, -0.036f, 0.040f);
                    L.Bx(WallMat.Galv, -1.741f, 1.741f, gy1, y1, -0.036f, 0.040f);
                    foreach (float x in new[] { -1.40f, -0.70f, 0f, 0.70f, 1.40f })
                    {
                        // x0 follows the right edge of the previous window. Each galvanised filler
                        // closes the gap before the next 0.50-wide light, and the piece after the
                        // loop closes the right end.
                        L.Bx(WallMat.Galv, x0, x - 0.25f, gy0, gy1, -0.036f, 0.040f);
                        x0 = x + 0.25f;
                        L.Bx(WallMat.Glass, x - 0.25f, x + 0.25f, gy0, gy1, -0.003f, 0.003f);
                        L.Bx(WallMat.Charcoal, x - 0.27f, x + 0.27f, gy0 - 0.02f, gy0, 0.04f, 0.05f);
                        L.Bx(WallMat.Charcoal, x - 0.27f, x + 0.27f, gy1, gy1 + 0.02f, 0.04f, 0.05f);
                        L.Bx(WallMat.Charcoal, x - 0.27f, x - 0.25f, gy0, gy1, 0.04f, 0.05f);
                        L.Bx(WallMat.Charcoal, x + 0.25f, x + 0.27f, gy0, gy1, 0.04f, 0.05f);
                    }
                    L.Bx(WallMat.Galv, x0, 1.741f, gy0, gy1, -0.036f, 0.040f);
                }
                else
                {
                    L.Bx(WallMat.Galv, -1.741f, 1.741f, y0, y1, -0.036f, 0.040f);
                    foreach (float m in new[] { 0.33f, 0.67f }) // pressed ribs
                    {
                        // Two ribs at one and two thirds of each plain section's height.
                        float my = y0 + (y1 - y0) * m;
                        L.Bx(WallMat.Galv, -1.741f + 0.05f, 1.741f - 0.05f, my - 0.03f, my + 0.03f, 0.04f, 0.052f);
                    }
                }
            }
            L.Bx(WallMat.TrimDark, -0.13f, 0.13f, -2.420f, -2.390f, 0.04f, 0.070f); // pull slot
        }

        private static void MetalTri(Kit b, Spec sp)
        {
            bool gable = sp.Tri == "gable";
            // This is the height of the slope's inner edge at x. For the gable it is 1.12 at the
            // ridge and falls to -0.005 at x = ±1.8. For the shed it rises from -0.0575 at x =
            // -1.8 to ≈1.0675 at x = 1.8.
            float TopAt(float x) => gable
                ? 1.25f * (1 - System.MathF.Abs(x) / 2) - 0.13f // to the inner edge of the coping
                : (x + 2) * 1.25f / 4f - 0.12f;

            b.Prism(WallMat.Sheet,
                gable ? new[] { -1.678f, 0.06f, 1.678f, 0.06f, 0f, 1.108f }
                      : new[] { -1.405f, 0.06f, 1.88f, 0.06f, 1.88f, 1.087f },
                0.12f, 0.126f);
            b.Prism(WallMat.Liner,
                gable ? new[] { -1.96f, 0, 1.96f, 0, 0f, 1.226f }
                      : new[] { -1.933f, 0, 1.98f, 0, 1.98f, 1.223f },
                -0.126f, -0.12f);
            for (int i = 0; i < 19; i++) // corrugation ribs up to the slope
            {
                float x = -1.8f + i * 0.2f;
                float ytop = TopAt(x);
                // Ribs where the slope leaves less than 0.14 are skipped altogether. That drops
                // the outer ribs of both shapes.
                if (ytop < 0.14f) continue;
                // Ribs within ±0.31 of the gable centre are split around the louvre frame, which
                // spans 0.27..0.77.
                var spans = gable && x > -0.31f && x < 0.31f
                    ? new[] { (0.06f, 0.27f), (0.77f, ytop) } // gap for the louvre
                    : new[] { (0.06f, ytop) };
                foreach (var (a0, a1) in spans)
                {
                    // Spans shorter than 40 mm are skipped, so no stubs appear under the coping.
                    if (a1 - a0 < 0.04f) continue;
                    b.Bx(WallMat.Sheet, x - 0.019f, x + 0.019f, a0, a1, 0.126f, 0.147f);
                    b.Bx(WallMat.Sheet, x - 0.036f, x + 0.036f, a0, a1, 0.126f, 0.136f);
                }
            }

            // raking copings and a base rail
            if (gable)
            {
                b.Along(WallMat.TrimDark, -2f, 0f, 0f, 1.25f, 0.120f, 0.12f, 0.160f, 0.03f);
                b.Along(WallMat.TrimDark, 0f, 1.25f, 2f, 0f, 0.120f, 0.12f, 0.160f, 0.03f);
                b.Bx(WallMat.TrimDark, -1.750f, 1.750f, 0f, 0.060f, 0.12f, 0.155f);
                // louvre vent
                b.Bx(WallMat.Vent, -0.27f, 0.27f, 0.30f, 0.74f, 0.12f, 0.130f);
                b.Bx(WallMat.TrimDark, -0.30f, 0.30f, 0.27f, 0.30f, 0.12f, 0.165f);
                b.Bx(WallMat.TrimDark, -0.30f, 0.30f, 0.74f, 0.77f, 0.12f, 0.165f);
                b.Bx(WallMat.TrimDark, -0.30f, -0.27f, 0.30f, 0.74f, 0.12f, 0.165f);
                b.Bx(WallMat.TrimDark, 0.27f, 0.30f, 0.30f, 0.74f, 0.12f, 0.165f);
                // Seven blades at 60 mm from 0.345 (0.345 to 0.705), each turned -40° about x.
                for (float ry = 0.345f; ry < 0.72f; ry += 0.06f) // louvre blades
                    b.Cs(WallMat.TrimDark, 0f, ry, 0.145f, 0.54f, 0.05f, 0.006f, -40f);
            }
            else
            {
                b.Along(WallMat.TrimDark, -2f, 0f, 2f, 1.25f, 0.120f, 0.12f, 0.160f, 0.03f);
                b.Bx(WallMat.TrimDark, -1.750f, 1.880f, 0f, 0.060f, 0.12f, 0.155f);
                b.Bx(WallMat.TrimDark, 1.880f, 2f, 0f, 1.21f, -0.160f, 0.17f);
            }
        }

        // Collects parts; a leaf kit writes door-leaf parts into the same list.
        private sealed class Kit
        {
            internal readonly List<WallPart> Parts;
            private readonly int _leaf;

            /// <summary>
            /// A null list starts a fresh one. A non-null list is shared, not copied.
            /// </summary>
            internal Kit(int leaf, List<WallPart>? parts = null)
            {
                _leaf = leaf;
                Parts = parts ?? new List<WallPart>();
            }

            /// <summary>
            /// The leaf kit shares this kit's Parts list and only changes the leaf id stamped on
            /// each part. Door-leaf parts therefore land in the same output list. Leaf ids here are
            /// 1 for a single door, 2 and 3 for the two halves of a double door, and 4 for a garage
            /// door. 0 is the fixed wall.
            /// </summary>
            internal Kit Leaf(int leaf) => new Kit(leaf, Parts);

            // box by centre and size, skipped when empty
            internal void Cs(WallMat m, float cx, float cy, float cz, float sx, float sy, float sz,
                             float rx = 0f, float rz = 0f, float u0 = 0f, float v0 = 0f)
            {
                // A part is added only when all three sizes are positive. Zero-width boxes from
                // Cut edges or flush helpers are dropped silently, never stored.
                if (sx > 0f && sy > 0f && sz > 0f)
                    Parts.Add(new WallPart(m, GroupOf(m), _leaf, WallShape.Box, cx, cy, cz, sx, sy, sz,
                                           rx, rz, null, ' ', 0, u0, v0, 0f));
            }

            // box by its extents, in any order
            internal void Bx(WallMat m, float x0, float x1, float y0, float y1, float z0, float z1,
                             float rx = 0f, float u0 = 0f, float v0 = 0f)
            {
                // The swaps let callers pass extents in either order. The leaf helpers multiply x
                // by sg = -1, which gives reversed pairs, and those still become a positive-size
                // box.
                if (x0 > x1) (x0, x1) = (x1, x0);
                if (y0 > y1) (y0, y1) = (y1, y0);
                if (z0 > z1) (z0, z1) = (z1, z0);
                Cs(m, (x0 + x1) * 0.5f, (y0 + y1) * 0.5f, (z0 + z1) * 0.5f, x1 - x0, y1 - y0, z1 - z0,
                   rx, 0f, u0, v0);
            }

            internal void Prism(WallMat m, float[] outline, float z0, float z1)
            {
                Parts.Add(new WallPart(m, GroupOf(m), _leaf, WallShape.Prism, 0f, 0f, (z0 + z1) * 0.5f,
                                       0f, 0f, z1 - z0, 0f, 0f, outline, ' ', 0, 0f, 0f, 0f));
            }

            internal void Cyl(WallMat m, float cx, float cy, float cz, float r, float len, char axis, int segments)
            {
                Parts.Add(new WallPart(m, GroupOf(m), _leaf, WallShape.Cylinder, cx, cy, cz, r, len, 0f,
                                       0f, 0f, null, axis, segments, 0f, 0f, 0f));
            }

            // a strip of height h laid along the line a-b, on its left side
            internal void Along(WallMat m, float ax, float ay, float bx, float by, float h, float z0, float z1, float ext)
            {
                // A zero-length line makes len 0, so the normal and the size turn into NaN or
                // infinity. Callers must pass distinct end points.
                float dx = bx - ax, dy = by - ay;
                float len = System.MathF.Sqrt(dx * dx + dy * dy);
                // This is the unit normal (dy, -dx)/len. The strip is shifted half its height
                // along it. For the raking lines used here, (-2,0)→(0,1.25) and (0,1.25)→(2,0), it
                // points down into the triangle, so the coping hangs inside the slope. Example:
                // for the first line len = √(4+1.5625) ≈ 2.358, so n ≈ (0.53, -0.85).
                float nx = dy / len, ny = -dx / len;
                // The strip is lengthened by ext so neighbouring strips overlap at the ridge. It
                // is turned about z by the line's angle in degrees, from Atan2.
                Cs(m, (ax + bx) * 0.5f + nx * h * 0.5f, (ay + by) * 0.5f + ny * h * 0.5f, (z0 + z1) * 0.5f,
                   len + ext, h, z1 - z0, 0f, System.MathF.Atan2(dy, dx) * 180f / System.MathF.PI);
            }

            // fielded panel: three stepped boxes
            internal void Raised(WallMat m, float x0, float x1, float y0, float y1)
            {
                // Only x is swapped because mirrored leaves reverse x. y is always passed in
                // ascending order.
                if (x0 > x1) (x0, x1) = (x1, x0);
                // Three steps, each 35 mm and then 60 mm further in and thicker (±22, ±30, ±38
                // mm). Together they read as a bevelled field. A panel narrower than 120 mm loses
                // its inner steps, because Cs drops the non-positive boxes.
                Bx(m, x0, x1, y0, y1, -0.022f, 0.022f);
                Bx(m, x0 + 0.035f, x1 - 0.035f, y0 + 0.035f, y1 - 0.035f, -0.03f, 0.03f);
                Bx(m, x0 + 0.06f, x1 - 0.06f, y0 + 0.06f, y1 - 0.06f, -0.038f, 0.038f);
            }

            // box standing d0..d1 proud of the leaf face at z on side f
            internal void FaceBox(WallMat m, int f, float z, float a0, float a1, float y0, float y1, float d0, float d1)
            {
                // On the back face (f ≤ 0) the depths are mirrored about z = 0. The same d0..d1
                // then stands proud of -z instead of +z.
                Bx(m, a0, a1, y0, y1, f > 0 ? z + d0 : -z - d1, f > 0 ? z + d1 : -z - d0);
            }

            internal void Sash(WallMat m, float x0, float x1, float y0, float y1, float z0, float z1, int cols, int rows,
                               float st = 0.045f, float rt = 0.05f, float rb = 0.07f, float mw = 0.018f)
            {
                Bx(m, x0, x0 + st, y0, y1, z0, z1);
                Bx(m, x1 - st, x1, y0, y1, z0, z1);
                Bx(m, x0 + st, x1 - st, y0, y0 + rb, z0, z1);
                Bx(m, x0 + st, x1 - st, y1 - rt, y1, z0, z1);
                float gx0 = x0 + st, gx1 = x1 - st, gy0 = y0 + rb, gy1 = y1 - rt;
                // Bars sit inset by 20% of the sash depth on each face, so they stay inside the
                // frame thickness. The glass is a 6 mm slab at the sash's mid-depth.
                float zc = (z0 + z1) * 0.5f, inset = (z1 - z0) * 0.2f;
                Bx(WallMat.Glass, gx0, gx1, gy0, gy1, zc - 0.003f, zc + 0.003f);
                for (int i = 1; i < cols; i++)
                {
                    float x = gx0 + (gx1 - gx0) * i / cols;
                    Bx(m, x - mw * 0.5f, x + mw * 0.5f, gy0, gy1, z0 + inset, z1 - inset);
                }
                for (int j = 1; j < rows; j++)
                {
                    float y = gy0 + (gy1 - gy0) * j / rows;
                    Bx(m, gx0, gx1, y - mw * 0.5f, y + mw * 0.5f, z0 + inset, z1 - inset);
                }
            }

            // double-hung pair: lower sash behind, upper sash in front, optional horns
            internal void SashPair(WallMat m, float xa, float xb, float ya, float yb, float z, int cols, int rows, bool horns)
            {
                float mid = (ya + yb) * 0.5f;
                // The lower sash runs to mid + 0.02 and the upper starts at mid - 0.02. That gives
                // a 40 mm overlap at the meeting rails. The lower sash sits behind, from z-0.045
                // to z-0.01, and the upper in front, from z to z+0.035, so the two never
                // intersect.
                Sash(m, xa, xb, ya, mid + 0.02f, z - 0.045f, z - 0.01f, cols, rows, 0.045f, 0.035f, 0.07f, 0.018f);
                Sash(m, xa, xb, mid - 0.02f, yb, z, z + 0.035f, cols, rows, 0.045f, 0.05f, 0.035f, 0.018f);
                if (horns)
                {
                    // Horns hang 65 mm below the upper sash's bottom rail, flush with each stile
                    // (0.045 wide), on the upper sash's depth.
                    foreach (float hx in new[] { xa + 0.0225f, xb - 0.0225f })
                        Bx(m, hx - 0.0225f, hx + 0.0225f, mid - 0.085f, mid - 0.02f, z, z + 0.035f);
                }
            }

            // side and head liners of an opening
            internal void Liners(WallMat m, Opening op, float w, float z, float d)
            {
                // Liners run inside the opening edges, w wide and 2·d deep, centred at z. There is
                // no bottom liner, because the sill covers that edge.
                Bx(m, op.X0, op.X0 + w, op.Y0, op.Y1, z - d, z + d);
                Bx(m, op.X1 - w, op.X1, op.Y0, op.Y1, z - d, z + d);
                Bx(m, op.X0 + w, op.X1 - w, op.Y1 - w, op.Y1, z - d, z + d);
            }
        }

        // Small seeded generator for repeatable shade variation.
        private sealed class Rng
        {
            private uint _state;

            internal Rng(int seed)
            {
                _state = (uint)seed;
            }

            internal float Next()
            {
                // Each call advances the state and mixes it into a float in [0, 1). The division
                // by 2^32 keeps 1 out of range. The same seed always yields the same sequence, so
                // shades repeat between builds.
                _state += 0x6D2B79F5u;
                uint t = (_state ^ _state >> 15) * (1u | _state);
                t = (t + (t ^ t >> 7) * (61u | t)) ^ t;
                return (t ^ t >> 14) / 4294967296f;
            }
        }
    }
}
