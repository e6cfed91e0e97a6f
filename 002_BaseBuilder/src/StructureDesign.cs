/*
 * Builds the visible geometry of building pieces as lists of WallPart primitives. Parts makes a
 * fresh Kit, picks a builder by PieceKind, and each builder switches on BuildStyle to choose
 * materials and details. The last, default branch of each style switch draws whatever style the
 * earlier cases do not name. Kit turns every box, beam, prism, cylinder, ball or triangle into a
 * WallPart tagged with its group from GroupOf. Turn and Bounds work the other way: they rotate a
 * finished part's outline points and return its world-space box. Most pieces sit on a 4 x 4
 * footprint centred at the origin, so X and Z mostly run from -2 to 2.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BaseBuilder;

internal static class StructureDesign
{
    /// <summary>
    /// Degrees per radian. Angles from Atan2 are multiplied by it because Kit and WallPart take
    /// rotations in degrees, and Turn divides by it to get back to radians.
    /// </summary>
    private const float Rad = 57.295776f;
    /// <summary>
    /// Step height. Sixteen risers of 0.1875 climb exactly 3, the same height the ramp rises.
    /// </summary>
    private const float Rise = 0.1875f;
    /// <summary>
    /// Step depth. Sixteen treads of 0.25 cover exactly 4, so a full flight starting at z = -2 ends
    /// at the +Z edge.
    /// </summary>
    private const float Run = 0.25f;
    /// <summary>
    /// Slope of each half of the gabled roof: a rise of 1.25 over a half-width of 2, about 32
    /// degrees, kept in radians.
    /// </summary>
    private static readonly float Pitch = MathF.Atan2(1.25f, 2f);

    // the kinds whose look is built here from parts
    internal static bool Designed(PieceKind kind) => kind is
        PieceKind.Floor or PieceKind.Ramp or PieceKind.Roof or PieceKind.Stairs or PieceKind.EntranceSteps or
        PieceKind.FlatRoof or PieceKind.SlopedRoof or PieceKind.HipRoof or
        PieceKind.RoofRidge or PieceKind.RoofGable or PieceKind.NarrowStairs or
        PieceKind.Railing or PieceKind.Fence or PieceKind.SupportColumn or PieceKind.StairRailing or PieceKind.Driveway;

    // which group a material belongs to
    internal static WallGroup GroupOf(WallMat m) => m switch
    {
        WallMat.Glass or WallMat.Vent or WallMat.Bronze or WallMat.Brass or WallMat.Lamp => WallGroup.Fixed,
        WallMat.Trim or WallMat.Stone or WallMat.Charcoal or WallMat.TrimDark or WallMat.Cream
            or WallMat.Stainless or WallMat.Iron or WallMat.SteelDark or WallMat.Galv or WallMat.White
            or WallMat.Terra => WallGroup.Trim,
        _ => WallGroup.Surface,
    };

    // the parts that make up one piece of the given kind and style
    internal static List<WallPart> Parts(PieceKind kind, BuildStyle style, float depth = 1f)
    {
        // A new Kit for each call, so parts from one piece never leak into the next.
        var k = new Kit();
        // The cases cover the same sixteen kinds that Designed accepts. Any other kind falls
        // through and returns an empty list.
        switch (kind)
        {
            case PieceKind.Floor: Floor(k, style); break;
            case PieceKind.FlatRoof: Flat(k, style); break;
            // All three roof kinds share one builder, which reads the kind only to decide how many
            // gable ends to draw.
            case PieceKind.Roof: case PieceKind.RoofRidge: case PieceKind.RoofGable: Gabled(k, style, kind); break;
            case PieceKind.SlopedRoof: Sloped(k, style); break;
            case PieceKind.HipRoof: Hip(k, style); break;
            // Full-width flight: 16 risers of Rise over runs of Run, starting at z = -2 and y = 0,
            // so it ends at height 3 on z = 2.
            case PieceKind.Stairs: Flight(k, style, 4f, 16, Rise, Run, -2f, 0, true); break;
            // Same flight as Stairs at half the width.
            case PieceKind.NarrowStairs: Flight(k, style, 2f, 16, Rise, Run, -2f, 0, true); break;
            case PieceKind.Ramp: Ramp(k, style); break;
            case PieceKind.EntranceSteps:
                // a short flight down by this piece's depth: as many risers as that needs, no feet
                {
                    // A non-finite depth falls back to 1 before clamping. The floor of 0.05 keeps
                    // the riser count and the riser height above zero.
                    var d = Math.Clamp(float.IsFinite(depth) ? depth : 1f, 0.05f, SupportRules.SavedMax(PieceKind.EntranceSteps));
                    // Enough risers that none is taller than Rise, and never fewer than 2. Depth 1
                    // gives 1 / 0.1875 = 5.33, rounded up to 6 risers of 0.167. Depth 0.05 gives
                    // 1, raised to 2.
                    int n = Math.Max(2, (int)MathF.Ceiling(d / Rise));
                    // Starting at y0 = -d makes the top tread land at 0. A run of 4 / n keeps the
                    // flight spanning z -2 to 2 whatever n is; for n = 6 that is 0.667 per tread.
                    Flight(k, style, 2.4f, n, d / n, 4f / n, -2f, -d, false);
                }
                break;
            case PieceKind.Railing: Rail(k, style, 1.05f, false); break;
            case PieceKind.Fence: Rail(k, style, 1.6f, true); break;
            case PieceKind.StairRailing: StairRail(k, style); break;
            case PieceKind.SupportColumn: Column(k, style); break;
            // Driveway does its own clamping of depth.
            case PieceKind.Driveway: Driveway(k, style, depth); break;
        }
        return k.Parts;
    }

    // ---- covering runs across the slope / along the ridge ----
    private static WallMat Cover(BuildStyle s, bool across) => s switch
    {
        BuildStyle.Timber => across ? WallMat.RoofShingleU : WallMat.RoofShingleV,
        BuildStyle.Brick => across ? WallMat.ClayU : WallMat.ClayV,
        BuildStyle.Concrete => WallMat.Zinc,
        _ => across ? WallMat.CorrV : WallMat.CorrU,
    };
    /// <summary>
    /// Edge-board material for each style, used by Sloped and Hip.
    /// </summary>
    private static WallMat Fascia(BuildStyle s) => s switch
    {
        BuildStyle.Timber => WallMat.Trim,
        BuildStyle.Brick => WallMat.White,
        BuildStyle.Concrete => WallMat.Charcoal,
        _ => WallMat.Galv,
    };
    /// <summary>
    /// Infill for the gable triangles. Brick and Concrete both fall to Body.
    /// </summary>
    private static WallMat Gable(BuildStyle s) => s switch
    {
        BuildStyle.Timber => WallMat.Shingle,
        BuildStyle.Metal => WallMat.Sheet,
        _ => WallMat.Body,
    };

    // ---- a pitched roof over 4 x 4, with none, one or two gable ends ----
    private static void Gabled(Kit k, BuildStyle style, PieceKind kind)
    {
        // The covering is turned in degrees, so the radian Pitch is converted once here.
        var cover = Cover(style, true); float pitch = Pitch * Rad;
        foreach (int e in new[] { -1, 1 })                                    // e -1 left, +1 right
        {
            // One slope slab centred at x = ±1 and half the rise, 0.625. It is 2.35 long, just
            // under the 2.36 slope length, and 4.06 deep for a small overhang at both gable ends.
            // Rotating about Z by -e * pitch tips each slab down toward its own eave.
            k.Cs(cover, e, 0.625f, 0, 2.35f, 0.18f, 4.06f, 0f, -e * pitch);
            // side puts eave boards just outside the 4-wide frame. against drops them slightly
            // below the eave line.
            float side = e * 2.02f, against = -0.03f;
            if (style == BuildStyle.Timber) k.Cs(WallMat.Trim, side, against, 0, 0.035f, 0.22f, 4.06f);
            if (style == BuildStyle.Brick) k.Cs(WallMat.White, side, against, 0, 0.035f, 0.20f, 4.06f);
            if (style == BuildStyle.Concrete)
            {
                k.Cs(WallMat.Charcoal, side, against, 0, 0.04f, 0.20f, 4.06f);
                // standing-seam ribs down each slope
                k.Cs(WallMat.Charcoal, e * 2.1f, -0.10f, 0, 0.14f, 0.10f, 4.10f);
                // Nine ribs, from -1.8 to 1.8 in steps of 0.45. The 1.81 limit lets the last rib
                // survive float error in the running sum. Each rib is pushed 0.102 along the
                // slope's normal, (e·sin, cos) of Pitch: that is half the 0.18 covering plus half
                // the 0.024 rib, so the rib rests on top of the covering.
                for (float acrossSlope = -1.8f; acrossSlope <= 1.81f; acrossSlope += 0.45f)
                    k.Cs(WallMat.ZincSeam, e + e * 0.102f * MathF.Sin(Pitch), 0.625f + 0.102f * MathF.Cos(Pitch), acrossSlope,
                         2.33f, 0.024f, 0.026f, 0, -e * pitch);
            }
            if (style == BuildStyle.Metal)
            {
                // Metal eave board. The next line adds a lip just below and outside it.
                k.Cs(WallMat.Galv, side, against, 0, 0.03f, 0.18f, 4.06f);
                k.Cs(WallMat.Galv, e * 2.08f, -0.10f, 0, 0.12f, 0.09f, 4.10f);        // eave drip lip
            }
        }
        // Two ridge boards, each tilted with its own slope, meeting near the top at about 1.24.
        if (style == BuildStyle.Timber)
            foreach (int e in new[] { -1, 1 })
                k.Cs(WallMat.Trim, e * 0.11f, 1.24f, 0, 0.26f, 0.035f, 4.08f, 0f, -e * pitch);
        if (style == BuildStyle.Brick)
        {
            // A horizontal cylinder laid along Z over the ridge line.
            k.Cyl(WallMat.Terra, 0, 1.255f, 0, 0.11f, 4.08f, 'z', 14);    // clay ridge pipe
            // Thin stone discs closing both ends of the ridge pipe, just past the ±2 gable faces.
            foreach (float f in new[] { -2.04f, 2.04f })
                k.Cyl(WallMat.Stone, 0, 1.255f, f, 0.112f, 0.020f, 'z', 14);
        }
        // Concrete ridge flashing: one strip per side, tilted with its slope.
        if (style == BuildStyle.Concrete)
            foreach (int e in new[] { -1, 1 }) k.Cs(WallMat.Charcoal, e * 0.14f, 1.23f, 0, 0.32f, 0.025f, 4.08f, 0, -e * pitch);
        // Metal ridge cap: one strip per side, tilted with its slope.
        if (style == BuildStyle.Metal)
            foreach (int e in new[] { -1, 1 })
                k.Cs(WallMat.Galv, e * 0.16f, 1.23f, 0, 0.36f, 0.02f, 4.08f, 0f, -e * pitch);       // ridge cap

        // Roof draws both ends, RoofGable only the +Z end, and RoofRidge none.
        foreach (int e in new[] { -1, 1 })                            // gable ends, a triangle each
        {
            // A ridge piece has open ends.
            if (kind == PieceKind.RoofRidge) continue;
            if (kind == PieceKind.RoofGable && e == -1) continue;     // only one end
            // Each gable sits on the frame edge at z = ±2.
            float z = e * 2f;
            // Triangle with points (-2,0), (0,1.25), (2,0), extruded 0.04 thick across the gable
            // face.
            k.Prism(Gable(style), new[] { -2, 0, 0, 1.25f, 2, 0 }, z - 0.02f, z + 0.02f);

            // barge boards along the gable edges
            WallMat finish = style switch { BuildStyle.Timber => WallMat.Trim, BuildStyle.Brick => WallMat.Stone, BuildStyle.Concrete => WallMat.Charcoal, _ => WallMat.Galv };
            // post and beam are the barge board's width and height. Brick gets a chunkier 0.16 ×
            // 0.12 board in place of the thin 0.20 × 0.04 one.
            float post = style == BuildStyle.Brick ? 0.16f : 0.20f, beam = style == BuildStyle.Brick ? 0.12f : 0.04f;
            // Each board runs from an eave corner just outside the frame, (±2.08, -0.06), up to
            // the apex at 1.29. The e * 0.04 shift sets it just proud of the gable face.
            foreach (int sx in new[] { -1, 1 })
                k.Beam(finish, (sx * 2.08f, -0.06f, z + e * 0.04f), (0, 1.29f, z + e * 0.04f), post, beam);

            // per-style extras on the gable end
            if (style == BuildStyle.Timber)
                k.Cyl(WallMat.Trim, 0f, 0.62f, z + e * 0.03f, 0.11f, 0.04f, 'z', 6);           // wheel window
            // A disc lying along Z, its face set just outside the gable.
            if (style == BuildStyle.Brick)
                k.Cyl(WallMat.Stone, 0f, 0.60f, z + e * 0.03f, 0.12f, 0.05f, 'z', 18);      // round window frame
            // Thin box just outside the gable face, centred at x 0 and between 0.55 and 0.62 high.
            if (style == BuildStyle.Concrete)
                k.Bx(WallMat.Charcoal, -0.3f, 0.3f, 0.55f, 0.62f, z + e * 0.025f - 0.02f, z + e * 0.025f + 0.02f);  // header
            // Four thin strips stacked 0.07 apart, from 0.42 up to 0.66.
            if (style == BuildStyle.Metal)
                for (int b = 0; b < 4; b++) k.Bx(WallMat.TrimDark, -0.28f, 0.28f, 0.42f + b * 0.07f, 0.45f + b * 0.07f, z + e * 0.03f - 0.015f, z + e * 0.03f + 0.015f);    // folds
        }
    }

    // ---- a single slope across 4 x 4 ----
    private static void Sloped(Kit k, BuildStyle style)
    {
        // The single slope rises 1.25 over the full 4, about 17 degrees. L = sqrt(4² + 1.25²) =
        // sqrt(17.5625) ≈ 4.19 is its length along the slope.
        float ang = MathF.Atan2(1.25f, 4f), L = MathF.Sqrt(17.5625f);
        var fascia = Fascia(style);
        // Rotated about X by -ang, so the slab rises toward +Z: low eave at z = -2, high edge at z
        // = 2. The extra 0.04 gives a slight overhang.
        k.Cs(Cover(style, false), 0, 0.625f, 0f, 4.06f, 0.18f, L + 0.04f, -ang * Rad, 0f, 0f);
        // Fascia along the low eave at z ≈ -2.
        k.Bx(fascia, -2.03f, 2.03f, -0.23f, -0.01f, -2.05f, -2.01f);
        // Rake boards up both side edges, following the slope from about -0.12 at the low end to
        // 1.13 at the high end.
        foreach (int e in new[] { -1, 1 }) k.Beam(fascia, (e * 2.03f, -0.12f, -2), (e * 2.03f, 1.13f, 2), 0.035f, 0.22f);
        k.Bx(fascia, -2.04f, 2.04f, 1.17f, 1.30f, 1.98f, 2.03f);                    // fascia at the high edge
        if (style == BuildStyle.Concrete)
        {
            // standing-seam ribs up the slope
            for (float across = -1.8f; across <= 1.81f; across += 0.45f)
                k.Beam(WallMat.ZincSeam, (across, 0.10f, -2f), (across, 1.35f, 2f), 0.026f, 0.024f);
            k.Bx(WallMat.Charcoal, -2.05f, 2.05f, -0.25f, -0.15f, -2.16f, -2.02f);  // folded drip at the low eave
        }
        // The metal drip sits at the low eave, the same place as the concrete one.
        if (style == BuildStyle.Metal)
            k.Bx(WallMat.Galv, -2.05f, 2.05f, -0.24f, -0.15f, -2.14f, -2.02f);      // sheet drip at the low eave
    }

    // ---- a four-way roof off a 4 x 4 frame: four planes, four hips, no gable ends ----
    private static void Hip(Kit k, BuildStyle style)
    {
        (float x, float y, float z)[] eave = { (-2.04f, -0.02f, -2.04f), (-2.04f, -0.02f, 2.04f), (2.04f, -0.02f, 2.04f), (2.04f, -0.02f, -2.04f) };
        // The underside faces meet at hem, slightly below apex, so the underside stays inside the
        // outer skin.
        var apex = (0f, 1.27f, 0f); var hem = (0f, 1.22f, 0f);
        // Each face spans one eave edge, from corner i to the next corner, and rises to the shared
        // apex.
        for (int i = 0; i < 4; i++)
        {
            // Consecutive eave edges alternate between the X sides and the Z sides. Switching the
            // across flag on i % 2 gives each opposite pair of faces one of the two covering
            // orientations.
            var cover = Cover(style, i % 2 == 0);
            (float x, float y, float z) a = eave[i], b = eave[(i + 1) % 4];
            k.Tri(cover, a, b, apex);                                       // face skin
            // Corners listed in the opposite order and dropped 0.04, so this triangle faces the
            // other way and forms the visible soffit.
            k.Tri(cover, (a.x, a.y - 0.04f, a.z), hem, (b.x, b.y - 0.04f, b.z));   // underside, inset
        }
        WallMat trim = style switch { BuildStyle.Timber => WallMat.Trim, BuildStyle.Brick => WallMat.Terra, BuildStyle.Concrete => WallMat.Charcoal, _ => WallMat.Galv };
        // One hip beam from each eave corner to just above the apex. Brick pulls its corners 2%
        // inward and uses a thicker, squarer beam.
        foreach (var q in eave)
            if (style == BuildStyle.Brick) k.Beam(trim, (q.x * 0.98f, q.y + 0.04f, q.z * 0.98f), (0, 1.3f, 0), 0.14f, 0.10f);
            else k.Beam(trim, (q.x, q.y + 0.03f, q.z), (0, 1.3f, 0), style == BuildStyle.Timber ? 0.16f : 0.20f, 0.035f);
        if (style == BuildStyle.Brick) { k.Ball(WallMat.Terra, 0, 1.33f, 0, 0.10f); }   // clay finial at the apex
        var fascia = Fascia(style);
        // Two boards along X at both Z ends. They run to ±2.06, so they cover the corners.
        k.Bx(fascia, -2.06f, 2.06f, -0.22f, -0.02f, -2.06f, -2.03f); k.Bx(fascia, -2.06f, 2.06f, -0.22f, -0.02f, 2.03f, 2.06f);
        // Two boards along Z at both X ends. They stop at ±2.03, so they do not overlap the corner
        // pieces.
        k.Bx(fascia, -2.06f, -2.03f, -0.22f, -0.02f, -2.03f, 2.03f); k.Bx(fascia, 2.03f, 2.06f, -0.22f, -0.02f, -2.03f, 2.03f);
    }

    // ---- a flat roof, 4 x 4, with edge trim ----
    private static void Flat(Kit k, BuildStyle style)
    {
        // Half the 4-wide footprint.
        const float e = 2f;
        switch (style)
        {
            case BuildStyle.Timber:
                // Felt deck 0.18 thick, with its top at 0.11.
                k.Bx(WallMat.Felt, -2f, 2f, -0.07f, 0.11f, -2f, 2f);
                // Thin trim boards on all four edges, extending slightly above and below the deck.
                foreach (int s in new[] { -1, 1 }) { k.Bx(WallMat.Trim, -2.03f, 2.03f, -0.12f, 0.13f, s * e - 0.015f, s * e + 0.015f); k.Bx(WallMat.Trim, s * e - 0.015f, s * e + 0.015f, -0.12f, 0.13f, -e, e); }
                // A dark strip along the -Z edge only, sitting on the deck top.
                k.Bx(WallMat.Charcoal, -2.04f, 2.04f, 0.11f, 0.14f, -2.04f, -1.98f);
                break;
            case BuildStyle.Brick:
                k.Bx(WallMat.Felt, -2f, 2f, -0.07f, 0.11f, -2f, 2f);
                // Stone coping 0.16 wide, centred 1.92 from the middle. The Z-running strips stop
                // at ±1.84, where the X-running strips begin, so the corners are not doubled.
                foreach (int s in new[] { -1, 1 }) { k.Bx(WallMat.Stone, -2.02f, 2.02f, 0.11f, 0.20f, s * 1.92f - 0.08f, s * 1.92f + 0.08f); k.Bx(WallMat.Stone, s * 1.92f - 0.08f, s * 1.92f + 0.08f, 0.11f, 0.20f, -1.84f, 1.84f); }
                break;
            case BuildStyle.Concrete:
                // Top at 0.06. The gravel covers it, inset 0.1 from every edge.
                k.Bx(WallMat.SmoothConcrete, -2f, 2f, -0.07f, 0.06f, -2f, 2f);              // concrete deck under the gravel
                k.Bx(WallMat.Gravel, -1.9f, 1.9f, 0.06f, 0.11f, -1.9f, 1.9f);
                // Same border layout as Brick, with the edge strips centred at 1.95.
                foreach (int s in new[] { -1, 1 }) { k.Bx(WallMat.Charcoal, -2.03f, 2.03f, 0.06f, 0.16f, s * 1.95f - 0.08f, s * 1.95f + 0.08f); k.Bx(WallMat.Charcoal, s * 1.95f - 0.08f, s * 1.95f + 0.08f, 0.06f, 0.16f, -1.87f, 1.87f); }
                break;
            default:
                // Metal deck: a corrugated sheet edged with thin galvanised trim.
                k.Bx(WallMat.CorrU, -2f, 2f, -0.07f, 0.11f, -2f, 2f);
                foreach (int s in new[] { -1, 1 }) { k.Bx(WallMat.Galv, -2.03f, 2.03f, -0.10f, 0.14f, s * e - 0.015f, s * e + 0.015f); k.Bx(WallMat.Galv, s * e - 0.015f, s * e + 0.015f, -0.10f, 0.14f, -e, e); }
                break;
        }
    }

    // ---- a 4 x 4 floor slab ----
    private static void Floor(Kit k, BuildStyle style)
    {
        // Every floor's walking surface is at y = 0, and the slab hangs down to -0.22.
        const float e = 2f;
        switch (style)
        {
            case BuildStyle.Timber:
                // Solid oak deck, the full 4 × 4 and the full 0.22 thick.
                k.Bx(WallMat.FloorOak, -e, e, -0.22f, 0.00f, -e, e);                          // main deck, wide boards
                // Trim boards only 0.03 thick, stopping just under the deck top.
                foreach (int s in new[] { -1, 1 })                                            // fascia on the edges
                { k.Bx(WallMat.Trim, -2.015f, 2.015f, -0.22f, -0.025f, s * e - 0.015f, s * e + 0.015f); k.Bx(WallMat.Trim, s * e - 0.015f, s * e + 0.015f, -0.22f, -0.025f, -e, e); }
                break;
            case BuildStyle.Brick:
                // Concrete base up to -0.05. The top 0.05 is made of the inset and the border.
                k.Bx(WallMat.SmoothConcrete, -e, e, -0.22f, -0.05f, -e, e);
                k.Bx(WallMat.Herringbone, -1.88f, 1.88f, -0.05f, 0.00f, -1.88f, 1.88f);       // herringbone inset on a slab
                // The X-running strips span the full width. The Z-running strips fill only between
                // them, to ±1.88.
                foreach (int s in new[] { -1, 1 })                                            // brick soldier border
                { k.Bx(WallMat.EngBrick, -e, e, -0.05f, 0.00f, s * 1.94f - 0.06f, s * 1.94f + 0.06f); k.Bx(WallMat.EngBrick, s * 1.94f - 0.06f, s * 1.94f + 0.06f, -0.05f, 0.00f, -1.88f, 1.88f); }
                break;
            case BuildStyle.Concrete:
                // One polished slab the full 0.22 thick.
                k.Bx(WallMat.Polished, -e, e, -0.22f, 0.00f, -e, e);                          // one slab
                break;
            default:                                                                          // sheet plate with folded edges
                // Dark sheet body up to -0.012. The last 0.012 is the tread-plate skin above it.
                k.Bx(WallMat.SheetDark, -e, e, -0.22f, -0.012f, -e, e);
                k.Bx(WallMat.TreadPlate, -e, e, -0.012f, 0.00f, -e, e);                       // tread plate on top
                foreach (int s in new[] { -1, 1 })
                { k.Bx(WallMat.TrimDark, -2.01f, 2.01f, -0.22f, -0.012f, s * e - 0.01f, s * e + 0.01f); k.Bx(WallMat.TrimDark, s * e - 0.01f, s * e + 0.01f, -0.22f, -0.012f, -e, e); }
                break;
        }
    }

    // the steps themselves, viewed along X: a foot at (z0, y0 - 0.18) and, for each
    // tread, a riser up then its top.
    internal static List<(float z, float y)> StairOutline(int n, float rise, float run, float z0, float y0)
    {
        // The outline drops 0.18 below y0, so the solid reaches under the floor it starts from.
        const float foot = 0.18f;
        var o = new List<(float z, float y)> { (z0, y0 - foot) };
        // For each tread, a vertical riser at the tread's front, then its flat top to the next
        // front. n = 2 with Rise, Run, z0 = -2 and y0 = 0 gives (-2,-0.18), (-2,0.1875),
        // (-1.75,0.1875), (-1.75,0.375), (-1.5,0.375), and then the closing point (-1.5,-0.18).
        // That is 2n + 2 points.
        for (int i = 0; i < n; i++) { o.Add((z0 + i * run, y0 + (i + 1) * rise)); o.Add((z0 + (i + 1) * run, y0 + (i + 1) * rise)); }
        o.Add((z0 + n * run, y0 - foot));                                                // back down, under the whole flight
        return o;
    }

    // a flight rising toward +Z from its foot at z0 to n * rise + y0
    private static void Flight(Kit k, BuildStyle style, float w, int n, float rise, float run, float z0, float y0, bool feet)
    {
        // The flight is centred on x = 0, so its sides are at ±half.
        float half = w / 2f;
        switch (style)
        {
            case BuildStyle.Timber:
                // Oak treads 0.035 thick, starting 0.025 before the riser for a small nosing.
                // Below each one is a thin white riser board filling the rest of the rise.
                for (int i = 0; i < n; i++)
                { float top = y0 + (i + 1) * rise, z = z0 + i * run; k.Bx(WallMat.Oak, -half + 0.04f, half - 0.04f, top - 0.035f, top, z - 0.025f, z + run); k.Bx(WallMat.White, -half + 0.04f, half - 0.04f, top - rise, top - 0.035f, z - 0.005f, z + 0.018f); }
                // A 0.04-thick stepped stringer on each outer edge, cut from the same outline as
                // the steps.
                foreach (int s in new[] { -1, 1 }) k.ProfileX(WallMat.Trim, StairOutline(n, rise, run, z0, y0), s > 0 ? half - 0.04f : -half, s > 0 ? half : -half + 0.04f);
                // The rails start 0.05 before the foot and end 0.10 above the top tread. They sit
                // just inside each edge.
                foreach (int s in new[] { -1, 1 }) k.Beam(WallMat.Trim, (s * (half - 0.02f), y0 + rise * 0.6f, z0 - 0.05f), (s * (half - 0.02f), y0 + n * rise + 0.10f, z0 + n * run), 0.05f, 0.12f);   // handrail beams
                break;
            case BuildStyle.Brick:
                // Stone treads and brick risers are inset 0.22 per side, leaving room for the side
                // walls.
                for (int i = 0; i < n; i++)
                { float top = y0 + (i + 1) * rise, z = z0 + i * run; k.Bx(WallMat.Stone, -half + 0.22f, half - 0.22f, top - 0.045f, top, z - 0.03f, z + run); k.Bx(WallMat.Body, -half + 0.22f, half - 0.22f, top - rise, top - 0.045f, z, z + 0.11f); }
                foreach (int s in new[] { -1, 1 })                                            // a stone side wall on each side
                {
                    // lo and hi bound the 0.22-wide wall on side s.
                    float lo = s > 0 ? half - 0.22f : -half, hi = s > 0 ? half : -half + 0.22f;
                    // A sloped wall: up to 0.3 above the first tread at the foot, up to 0.3 above
                    // the top tread at the back, and down into the floor at both ends.
                    k.ProfileX(WallMat.Stone, new List<(float z, float y)> { (z0, y0 - 0.18f), (z0, y0 + rise + 0.3f), (z0 + n * run, y0 + n * rise + 0.3f), (z0 + n * run, y0 - 0.18f) }, lo, hi);
                    // A 0.26-wide coping laid along the wall top, centred on the wall.
                    k.Beam(WallMat.Stone, ((lo + hi) * 0.5f, y0 + rise + 0.33f, z0 - 0.03f), ((lo + hi) * 0.5f, y0 + n * rise + 0.33f, z0 + n * run), 0.26f, 0.06f);   // cap coping
                }
                k.ProfileX(WallMat.SmoothConcrete, StairOutline(n, rise, run, z0, y0), -half + 0.22f, half - 0.22f);   // the pour, under every tread
                break;
            case BuildStyle.Concrete:
                // Concrete is one solid stepped pour across the full width.
                k.ProfileX(WallMat.SmoothConcrete, StairOutline(n, rise, run, z0, y0), -half, half);
                // A thin dark strip at each tread's front edge, straddling the tread top.
                for (int i = 0; i < n; i++) { float top = y0 + (i + 1) * rise, z = z0 + i * run; k.Bx(WallMat.Charcoal, -half + 0.06f, half - 0.06f, top - 0.006f, top + 0.004f, z - 0.004f, z + 0.035f); }   // nosing lines
                // A 0.30-deep dark band on each outer face, following the slope from mid first
                // rise to the top.
                foreach (int s in new[] { -1, 1 }) k.Beam(WallMat.Charcoal, (s * (half + 0.012f), y0 + rise * 0.5f, z0), (s * (half + 0.012f), y0 + n * rise + 0.02f, z0 + n * run), 0.024f, 0.30f);   // thin line, not a rail
                break;
            default:
                // Each tread plate stops 0.01 short of both tread edges. A dark lip sits under its
                // back edge.
                for (int i = 0; i < n; i++)
                { float top = y0 + (i + 1) * rise, z = z0 + i * run; k.Bx(WallMat.TreadPlate, -half + 0.08f, half - 0.08f, top - 0.02f, top, z + 0.01f, z + run - 0.01f); k.Bx(WallMat.TrimDark, -half + 0.08f, half - 0.08f, top - 0.06f, top - 0.02f, z + run - 0.04f, z + run - 0.01f); }
                // Heavy stringers just inside each edge, from slightly before the foot to just
                // under the top tread.
                foreach (int s in new[] { -1, 1 }) k.Beam(WallMat.TrimDark, (s * (half - 0.05f), y0 + rise * 0.2f, z0 - 0.08f), (s * (half - 0.05f), y0 + n * rise - 0.05f, z0 + n * run), 0.08f, 0.26f);
                // Only this style reads feet. EntranceSteps passes false, and the other styles
                // draw no feet.
                if (feet)
                    foreach (int s in new[] { -1, 1 })
                        k.Bx(WallMat.TrimDark, s * (half - 0.05f) - 0.04f, s * (half - 0.05f) + 0.04f, -0.18f, y0 + rise * 0.2f, z0 - 0.12f, z0 - 0.04f);
                break;
        }
    }

    // a 4 x 4 ramp rising 3, one look per style
    private static void Ramp(Kit k, BuildStyle style)
    {
        // Rises 3 over 4, about 36.9 degrees. The slope length is exactly 5.
        float ang = MathF.Atan2(3f, 4f), len = 5f;
        // Lays a deck slab on the slope. Its centre is at mid-height 1.5, lowered by half its
        // thickness measured vertically (th/2/cos ang), so its top face lies on the slope line,
        // with 0.004 to spare. inset narrows it on each side.
        void Top(WallMat m, float th, float inset)
            => k.Cs(m, 0, 1.5f - th / 2 / MathF.Cos(ang) + 0.004f, 0, 4 - inset * 2, th, len, -ang * Rad, 0f);
        // Side profile: floor-deep base from z -2 to 2, up to 3 at the +Z end, back down to 0 at
        // the -Z end.
        var outline = new List<(float z, float y)> { (-2, -0.18f), (2, -0.18f), (2, 3), (-2, 0f) };
        switch (style)
        {
            case BuildStyle.Timber:
                k.ProfileX(WallMat.White, outline, -2, 2);                                  // pale side profile
                Top(WallMat.Oak, 0.04f, 0.02f);
                // Fifteen cleats at the middle of fifteen equal lengths, t = (i + 0.5) / 15, so
                // the first is at t = 1/30. Each sits 0.03 above the slope line at that point.
                for (int i = 0; i < 15; i++) { float t = (i + 0.5f) / 15f; k.Cs(WallMat.Trim, 0, 3 * t + 0.03f, -2 + 4 * t, 3.9f, 0.025f, 0.04f, -ang * Rad, 0f); }   // cleats
                break;
            case BuildStyle.Brick:
                k.ProfileX(WallMat.Body, outline, -2, 2);                                   // brick body
                // Narrow herringbone deck, inset 0.2 per side between the stone edge beams.
                Top(WallMat.Herringbone, 0.03f, 0.20f);
                // Stone edges along both sides, from the foot to the top.
                foreach (int s in new[] { -1, 1 }) k.Beam(WallMat.Stone, (s * 1.9f, 0.02f, -2), (s * 1.9f, 3.02f, 2), 0.20f, 0.08f);
                break;
            case BuildStyle.Concrete:
                k.ProfileX(WallMat.SmoothConcrete, outline, -2, 2);
                // Twenty-six thin seams placed the same way as the cleats, with t = (i + 0.5) /
                // 26.
                for (int i = 0; i < 26; i++) { float t = (i + 0.5f) / 26f; k.Cs(WallMat.Charcoal, 0, 3 * t + 0.002f, -2 + 4 * t, 3.7f, 0.008f, 0.03f, -ang * Rad, 0f); }  // float seams
                // A dark edge line down each side face.
                foreach (int s in new[] { -1, 1 }) k.Beam(WallMat.Charcoal, (s * 1.99f, -0.05f, -2f), (s * 1.99f, 3f, 2f), 0.03f, 0.10f);
                break;
            default:
                Top(WallMat.TreadPlate, 0.02f, 0f);
                // Two 0.06-thick plates, one on each outer edge. The ramp between them shows only
                // the tread-plate deck.
                foreach (int s in new[] { -1, 1 }) k.ProfileX(WallMat.SheetDark, outline, s > 0 ? 1.94f : -2f, s > 0 ? 2f : -1.94f); // plate sides
                k.Bx(WallMat.TrimDark, -1.94f, 1.94f, -0.18f, -0.10f, 1.9f, 2f);                                  // front lip
                break;
        }
    }

    // a 4 m railing or fence along the +Z edge
    private static void Rail(Kit k, BuildStyle style, float h, bool fence)
    {
        // Every variant sits on the z = 2 line; h is the top height passed in by Parts.
        switch (style)
        {
            case BuildStyle.Timber:
                if (!fence)
                {
                    // Square posts at x = ±1.93, each with a wider cap.
                    foreach (int end in new[] { -1, 1 })
                    {
                        k.Bx(WallMat.White, end * 1.93f - 0.055f, end * 1.93f + 0.055f, 0, h, 1.945f, 2.055f);
                        k.Bx(WallMat.White, end * 1.93f - 0.075f, end * 1.93f + 0.075f, h, h + 0.04f, 1.925f, 2.075f);   // newel caps
                    }
                    // Square rail and a round rail on top of it.
                    k.Bx(WallMat.Oak, -1.9f, 1.9f, h - 0.07f, h, 1.955f, 2.045f);                 // handrail
                    k.Cyl(WallMat.Oak, 0f, h + 0.005f, 2f, 0.035f, 3.8f, 'x', 12);
                    // Low rail that the balusters rise from.
                    k.Bx(WallMat.White, -1.88f, 1.88f, 0.08f, 0.14f, 1.97f, 2.03f);               // baluster rail
                    // Twenty-two balusters from -1.76 to 1.76, spaced 3.52 / 21 ≈ 0.168 apart,
                    // running from the baluster rail up to the handrail.
                    for (int b = 0; b < 22; b++) { float x = -1.76f + b * 3.52f / 21; k.Bx(WallMat.White, x - 0.018f, x + 0.018f, 0.14f, h - 0.07f, 1.982f, 2.018f); }   // balusters
                }
                else { foreach (int x in new[] { -1, 1, 0 }) k.Bx(WallMat.Trim, x * 1.93f - 0.05f, x * 1.93f + 0.05f, 0, h, 2.02f, 2.12f); k.Bx(WallMat.SmoothConcrete, -2, 2, 0, 0.15f, 1.97f, 2f); for (int b = 0; b < 40; b++) { float x = -2f + (b + 0.5f) * 0.1f, jig = (b & 1) != 0 ? 0.012f : 0f; k.Bx(WallMat.WoodV, x - 0.055f, x + 0.055f, 0.15f, h - 0.06f, 1.975f + jig, 1.995f + jig); }  // staggered pickets
                    // Top rail across the picket heads.
                    k.Bx(WallMat.Trim, -2, 2, h - 0.06f, h, 1.96f, 2.03f); }
                break;
            case BuildStyle.Brick:
                {
                    // Pier width. Fence piers are a little wider.
                    float pw = fence ? 0.35f : 0.3f;
                    foreach (int end in new[] { -1, 1 })                                    // brick piers with stone caps
                    {
                        // The pier is centred so its outer face is flush with x = ±2.
                        float px = end * (2f - pw / 2f);
                        k.Bx(WallMat.Body, px - pw / 2f, px + pw / 2f, 0, h, 2f - pw / 2f, 2f + pw / 2f);
                        k.Bx(WallMat.Stone, px - pw / 2f - 0.03f, px + pw / 2f + 0.03f, h, h + 0.07f, 2f - pw / 2f - 0.03f, 2f + pw / 2f + 0.03f);
                    }
                    // The rails and balusters span only the gap between the piers.
                    float lo = -2f + pw, hi = 2f - pw;
                    // gap sets the height of the lower iron rail. For a fence it sits above the
                    // 0.6 stub wall, and for a railing it sits near the floor.
                    float gap = fence ? 0.6f : 0.08f;
                    if (fence) { k.Bx(WallMat.Body, lo, hi, 0, 0.6f, 1.89f, 2.11f); k.Bx(WallMat.Stone, lo, hi, 0.6f, 0.66f, 1.86f, 2.14f); }   // low stub wall, stone cap
                    k.Bx(WallMat.Iron, lo, hi, h - 0.10f, h - 0.07f, 1.985f, 2.015f);       // top iron rail
                    k.Bx(WallMat.Iron, lo, hi, gap + 0.06f, gap + 0.09f, 1.985f, 2.015f);
                    // Number of intervals between balusters. A railing's span of 3.4 gives 3.4 /
                    // 0.12 = 28.3, which rounds to 28.
                    const float step = 0.12f; int n = (int)MathF.Round((hi - lo) / step);
                    // b runs from 0 to n inclusive, so n intervals give n + 1 balusters, 29 in the
                    // railing example.
                    for (int b = 0; b <= n; b++)
                    {
                        // Spread evenly from 0.06 inside lo to 0.06 inside hi.
                        float x = lo + 0.06f + b * (hi - lo - 0.12f) / n;
                        // Each baluster is centred between the top of the lower rail and h - 0.04,
                        // and is exactly as long as that gap.
                        k.Cyl(WallMat.Iron, x, (gap + 0.06f + h - 0.04f) * 0.5f, 2f, 0.011f, h - 0.04f - gap - 0.06f, 'y', 8);   // round iron balusters
                        // A small triangle peaking 0.035 above h.
                        if (fence) k.Prism(WallMat.Iron, new[] { x - 0.022f, h - 0.045f, x, h + 0.035f, x + 0.022f, h - 0.045f }, 1.99f, 2.01f);   // shallow finials
                    }
                }
                break;
            case BuildStyle.Concrete:
                if (!fence)
                {
                    // Dark plinth from the floor to 0.10.
                    k.Bx(WallMat.Charcoal, -2, 2, 0f, 0.10f, 1.96f, 2.04f);                 // low plinth it stands on
                    // The panel starts inside the plinth and stops 0.04 below h, under the
                    // stainless line.
                    k.Bx(WallMat.Glass, -1.98f, 1.98f, 0.08f, h - 0.04f, 1.992f, 2.008f);     // glass panel
                    k.Cyl(WallMat.Stainless, 0f, h, 2f, 0.022f, 4f, 'x', 14);                // one thin stainless line on top
                    foreach (int s in new[] { -1, 1 }) k.Cyl(WallMat.Stainless, s * 1.96f, h / 2f, 2f, 0.020f, h, 'y', 10);     // slim posts
                }
                else
                {
                    // Three posts: both ends and the middle.
                    foreach (int x in new[] { -1, 1, 0 }) k.Bx(WallMat.Charcoal, x * 1.95f - 0.04f, x * 1.95f + 0.04f, 0f, h, 1.96f, 2.04f);   // dark posts
                    // Thirteen boards 0.10 high at a 0.12 pitch. The top board ends at 0.05 + 12 ×
                    // 0.12 + 0.10 = 1.59, just under the 1.6 fence height.
                    for (int s = 0; s < 13; s++) { float y = 0.05f + s * 0.120f; k.Bx(WallMat.Cedar, -1.91f, 1.91f, y, y + 0.10f, 1.975f, 2.025f); }
                }
                break;
            default:                                                                            // metal
                if (!fence)
                {
                    // Three upright posts at the ends and the middle.
                    foreach (float x in new[] { -1.96f, 0f, 1.96f }) k.Cyl(WallMat.Galv, x, h / 2f, 2f, 0.024f, h, 'y', 12);  // round posts
                    // Top rail at h, full 4 m long.
                    k.Cyl(WallMat.Galv, 0f, h, 2f, 0.026f, 4f, 'x', 12);
                    // Two intermediate rails at about one-third and two-thirds of h.
                    foreach (float y in new[] { h * 0.36f, h * 0.68f }) k.Cyl(WallMat.Galv, 0f, y, 2f, 0.018f, 3.92f, 'x', 10);
                    k.Bx(WallMat.Galv, -1.98f, 1.98f, 0.01f, 0.12f, 1.995f, 2.005f);          // toe kick
                }
                else
                {
                    // Three posts, set behind the line at z 2.04–2.10.
                    foreach (int x in new[] { -1, 1, 0 }) k.Bx(WallMat.TrimDark, x * 1.95f - 0.03f, x * 1.95f + 0.03f, 0, h, 2.04f, 2.10f);
                    foreach (float y in new[] { 0.3f, h - 0.3f }) k.Bx(WallMat.TrimDark, -2, 2, y, y + 0.05f, 2.02f, 2.04f);   // top and bottom rails
                    // Twenty-two pickets from -1.89 to 1.89, spaced 3.78 / 21 = 0.18 apart. Each
                    // is a flat bar topped by a seven-point prism that comes to a point at h.
                    for (int b = 0; b < 22; b++)                                                // pickets with pointed tops
                    { float x = -1.89f + b * 3.78f / 21; k.Bx(WallMat.Galv, x - 0.03f, x + 0.03f, 0, h - 0.09f, 1.99f, 2.01f); k.Prism(WallMat.Galv, new[] { x - 0.03f, h - 0.09f, x - 0.03f, h - 0.04f, x - 0.015f, h - 0.02f, x, h, x + 0.015f, h - 0.02f, x + 0.03f, h - 0.04f, x + 0.03f, h - 0.09f }, 1.99f, 2.01f); }
                }
                break;
        }
    }

    // the height of the stair line at a position along the flight
    private static float RailLine(float along) => Rise + 0.75f * (along + 2f);

    // a balustrade along a flight of stairs, one branch per style
    private static void StairRail(Kit k, BuildStyle style)
    {
        // Rails run slightly past the ±2 flight ends. RailLine follows the tread nosings: Rise at
        // z = -2, climbing 0.75 per unit, up to 3.1875 at z = 2.
        const float e = 2.2f;
        // A beam laid parallel to the stair line at height y above it, from z = -2.2 to 2.2.
        void Along(WallMat m, float y, float w, float hh)
            => k.Beam(m, (0, RailLine(-e) + y, -e), (0, RailLine(e) + y, e), w, hh);
        // The same 3-over-4 slope as the stairs, used to tilt the glass panel.
        float ang = MathF.Atan2(0.75f, 1f);
        switch (style)
        {
            // The rail runs along x = 0 toward +Z.
            case BuildStyle.Timber:
                foreach (float end in new[] { -1.9f, 1.9f })                                          // newel posts at both ends
                {
                    // The low post stands on the floor and the high post on the flight's top
                    // landing at 3. Each reaches 0.95 above the stair line, plus 0.12 for the cap
                    // block.
                    float bottom = end < 0f ? 0f : 3f, top = RailLine(end) + 0.95f + 0.12f;           // up to the top with a cap
                    k.Bx(WallMat.White, -0.06f, 0.06f, bottom, top, end - 0.06f, end + 0.06f);
                    k.Bx(WallMat.White, -0.08f, 0.08f, top, top + 0.04f, end - 0.08f, end + 0.08f);   // newel cap
                }
                Along(WallMat.Oak, 0.95f, 0.07f, 0.07f);
                // Fourteen balusters 0.26 apart from z = -1.7. Each stands on the tread under it,
                // whose top is (floor((z + 2) / Run) + 1) × Rise: for z = -1.7 that is (1 + 1) ×
                // 0.1875 = 0.375. It reaches up to just below the handrail.
                for (int b = 0; b < 14; b++)
                { float z = -1.7f + b * 0.26f, step = (MathF.Floor((z + 2f) / Run) + 1f) * Rise; k.Bx(WallMat.White, -0.018f, 0.018f, step, RailLine(z) + 0.95f - 0.03f, z - 0.018f, z + 0.018f); }
                break;
            case BuildStyle.Brick:
                foreach (float end in new[] { -1.9f, 1.9f })
                {
                    float bottom = end < 0 ? 0f : 3f, top = RailLine(end) + 0.95f;
                    // Iron posts: upright cylinders centred between bottom and top.
                    k.Cyl(WallMat.Iron, 0f, (bottom + top) * 0.5f, end, 0.025f, top - bottom, 'y', 10);
                    k.Ball(WallMat.Iron, 0f, top + 0.03f, end, 0.04f);                                // round cap
                }
                Along(WallMat.Iron, 0.95f, 0.035f, 0.04f);
                // Bottom rail 0.15 above the stair line.
                Along(WallMat.Iron, 0.15f, 0.03f, 0.03f);
                // round balusters between the rails
                for (int b = 0; b < 20; b++)
                { float z = -1.75f + b * 0.185f; k.Cyl(WallMat.Iron, 0f, RailLine(z) + 0.55f, z, 0.010f, 0.95f - 0.15f, 'y', 6); }
                break;
            case BuildStyle.Concrete:
                {
                    // one glass panel along the whole flight
                    k.Cs(WallMat.Glass, 0, RailLine(0f) + 0.05f + (0.9f - 0.05f) / 2, 0f, 0.016f, 0.9f - 0.05f, 4.2f, -ang * Rad, 0f);
                    Along(WallMat.Stainless, 0.95f, 0.04f, 0.04f);
                    // A rail just above the stair line, under the glass panel.
                    Along(WallMat.Charcoal, 0.02f, 0.05f, 0.08f);                         // base rail
                    break;
                }
            default:
                // Three posts, each reaching from 0.1 below the stair line to the top rail.
                foreach (float end in new[] { -1.9f, 0f, 1.9f })
                { float bot = RailLine(end) - 0.1f, top = RailLine(end) + 0.95f; k.Cyl(WallMat.Galv, 0f, (bot + top) * 0.5f, end, 0.022f, top - bot, 'y', 10); }
                Along(WallMat.Galv, 0.95f, 0.05f, 0.05f);
                Along(WallMat.Galv, 0.95f * 0.5f, 0.035f, 0.035f);                                // mid rail
                break;
        }
    }

    // a 3 m support column
    private static void Column(Kit k, BuildStyle style)
    {
        // Every variant ends at height 3.
        switch (style)
        {
            // The post is centred at 1.6 and is 2.76 long, so it spans 0.22 to 2.98, from the
            // footing top to inside the cap.
            case BuildStyle.Timber:                                                         // stone footing, round post, cap
                k.Bx(WallMat.Stone, -0.2f, 0.2f, 0f, 0.22f, -0.2f, 0.2f);
                k.Cyl(WallMat.OakV, 0f, 1.6f, 0f, 0.13f, 2.76f, 'y', 8);
                k.Bx(WallMat.Oak, -0.18f, 0.18f, 2.86f, 3f, -0.18f, 0.18f);
                k.Bx(WallMat.Oak, -0.14f, 0.14f, 2.80f, 2.86f, -0.14f, 0.14f);
                break;
            // Stone base to 0.15, brick shaft to 2.82, then two stone courses to 3.
            case BuildStyle.Brick:                                                          // brick stack: course steps at top and bottom
                k.Bx(WallMat.Stone, -0.28f, 0.28f, 0f, 0.15f, -0.28f, 0.28f);
                k.Bx(WallMat.Body, -0.22f, 0.22f, 0.15f, 2.82f, -0.22f, 0.22f);
                k.Bx(WallMat.Stone, -0.28f, 0.28f, 2.82f, 2.92f, -0.28f, 0.28f);
                k.Bx(WallMat.Stone, -0.24f, 0.24f, 2.92f, 3f, -0.24f, 0.24f);
                break;
            case BuildStyle.Concrete:
                k.Bx(WallMat.Charcoal, -0.2f, 0.2f, 0f, 0.02f, -0.2f, 0.2f);                // base plate
                // Centred at 1.51 and 2.98 long, the pier spans 0.02 to 3.0, standing on the base
                // plate.
                k.Cyl(WallMat.SmoothConcrete, 0f, 1.51f, 0f, 0.17f, 2.98f, 'y', 28);    // round pier
                break;
            default:                                                                        // a steel I-section
                // Flanges at z ±0.10–0.12 and a 0.024 web between them, all between 0.025-thick
                // end plates.
                k.Bx(WallMat.TrimDark, -0.18f, 0.18f, 0f, 0.025f, -0.18f, 0.18f);
                k.Bx(WallMat.Slate, -0.12f, 0.12f, 0.025f, 2.975f, -0.12f, -0.10f);
                k.Bx(WallMat.Slate, -0.12f, 0.12f, 0.025f, 2.975f, 0.10f, 0.12f);
                k.Bx(WallMat.Slate, -0.012f, 0.012f, 0.025f, 2.975f, -0.10f, 0.10f);
                k.Bx(WallMat.TrimDark, -0.18f, 0.18f, 2.975f, 3f, -0.18f, 0.18f);
                // Four bolt heads on the base plate, one at each corner.
                foreach (float x in new[] { -0.13f, 0.13f }) foreach (float z in new[] { -0.13f, 0.13f }) k.Cyl(WallMat.SteelDark, x, 0.035f, z, 0.014f, 0.03f, 'y', 6);  // bolts
                break;
        }
    }

    /// <summary>
    /// Slopes down toward -Z from floor level at z = 2, dropping by the piece's depth. The default
    /// branch is the style the other cases do not name.
    /// </summary>
    private static void Driveway(Kit k, BuildStyle style, float depth)
    {
        const float e = 2f;
        // A non-finite depth falls back to 0.5. The drop is clamped to at least Run and at most
        // Rules.DrivewayLongRise.
        var d = Math.Clamp(float.IsFinite(depth) ? depth : 0.5f, Run, Rules.DrivewayLongRise);
        float length = Rules.DrivewayLength(d);
        // z0 = 2 - length keeps the high end at z = 2, with y = 0 there and y = -d at the low end.
        // len is the surface length along the slope, and ang is its angle.
        float z0 = e - length, len = MathF.Sqrt(length * length + d * d); float ang = MathF.Atan2(d, length);
        // Side profile of the base: flat bottom 0.18 below the low end, rising to -drp at z = 2
        // and to -d - drp at z0. drp lowers the top, leaving room for lanes laid over it.
        List<(float z, float y)> strip(float drp) => new() { (z0, -d - 0.18f), (e, -d - 0.18f), (e, -drp), (z0, -d - drp) };
        // a strip laid on the slope between fractions from..to of its length, raised by lift
        void Lane(WallMat m, float th, float x0, float x1, float from = 0f, float to = 1f, float lift = 0f)
        {
            // zm is the distance along the slope to the strip's centre. yl sets its centre half
            // its thickness below lift, so the strip's top lies lift above the surface.
            float zm = (from + to) * 0.5f * len, yl = lift - th * 0.5f;
            // Centre = low end (z0, -d), plus zm along the slope direction (cos, sin), plus yl
            // along the normal (-sin, cos). The strip is tilted by -ang to lie flat on the slope.
            k.Cs(m, (x0 + x1) * 0.5f, -d + MathF.Sin(ang) * zm + MathF.Cos(ang) * yl, z0 + MathF.Cos(ang) * zm - MathF.Sin(ang) * yl, x1 - x0, th, (to - from) * len, -ang * Rad, 0f);
        }
        // How many pieces of roughly the given spacing fit along the slope, never fewer than 2. A
        // 3 m slope with spacing 0.3 gives 10.
        int Lengths(float spacing) => Math.Max(2, (int)MathF.Round(len / spacing));
        switch (style)
        {
            case BuildStyle.Concrete:
                k.ProfileX(WallMat.SmoothConcrete, strip(0f), -e, e);
                {
                    int seams = Lengths(0.3f);
                    // Starting at 1 puts seams only between poured lengths, none at the two ends.
                    for (int i = 1; i < seams; i++)
                    { float t = (float)i / seams;                                   // soft groove between poured lengths
                        Lane(WallMat.Charcoal, 0.004f, -1.86f, 1.86f, t - 0.0025f, t + 0.0025f, 0.003f); }
                    Lane(WallMat.Charcoal, 0.006f, -1.88f, 1.88f, 0.497f, 0.503f, 0.004f);   // one center crease
                }
                // Kerbs on both edges, raised 0.05 over the full length.
                foreach (int s in new[] { -1, 1 }) Lane(WallMat.TreadPlate, 0.11f, s > 0 ? 1.88f : -e, s > 0 ? e : -1.88f, 0f, 1f, 0.05f); // kerbs
                break;
            case BuildStyle.Brick:
                // Brick side borders 0.15 wide. The concrete below the lane is lowered 0.05 to
                // make room for the herringbone.
                k.ProfileX(WallMat.Body, strip(0f), -e, -1.85f); k.ProfileX(WallMat.Body, strip(0f), 1.85f, e);       // brick borders
                k.ProfileX(WallMat.SmoothConcrete, strip(0.05f), -1.85f, 1.85f);
                Lane(WallMat.Herringbone, 0.05f, -1.85f, 1.85f);         // herringbone centre lane on the pour below
                // Engineering-brick edges over the borders, raised 0.02.
                foreach (int s in new[] { -1, 1 }) Lane(WallMat.EngBrick, 0.08f, s > 0 ? 1.85f : -e, s > 0 ? e : -1.85f, 0f, 1f, 0.02f);
                break;
            case BuildStyle.Timber:
                k.ProfileX(WallMat.Trim, strip(0f), -e, -1.96f); k.ProfileX(WallMat.Trim, strip(0f), 1.96f, e);        // edge fascia
                k.ProfileX(WallMat.SmoothConcrete, strip(0.06f), -1.96f, 1.96f);
                {
                    // Boards about 0.2 long along the slope.
                    int boards = Lengths(0.2f);
                    for (int i = 0; i < boards; i++)
                    { float t = (float)i / boards, gap = (i + 1f) / boards - 0.02f / len; Lane(WallMat.Oak, 0.045f, -1.96f, 1.96f, t, Math.Max(t + 0.01f, gap)); }                  // laid boards with a small gap
                }
                // Raised timber edges just inside the fascia on both sides.
                foreach (int s in new[] { -1, 1 }) Lane(WallMat.WoodV, 0.07f, s > 0 ? 1.86f : -1.94f, s > 0 ? 1.94f : -1.86f, 0f, 1f, 0.07f);
                break;
            default:
                // The centre base is lowered 0.02 for the tread-plate skin. The sheet sides stay
                // at full height.
                k.ProfileX(WallMat.TrimDark, strip(0.02f), -1.96f, 1.96f);
                foreach (int s in new[] { -1, 1 }) k.ProfileX(WallMat.SheetDark, strip(0f), s > 0 ? 1.96f : -e, s > 0 ? e : -1.96f);
                Lane(WallMat.TreadPlate, 0.02f, -1.96f, 1.96f);                 // checker-plate surface
                // Dark edge strips on both sides, over the checker plate.
                foreach (int s in new[] { -1, 1 }) Lane(WallMat.Slate, 0.06f, s > 0 ? 1.90f : -1.95f, s > 0 ? 1.95f : -1.90f, 0f, 1f, 0.06f);
                k.Bx(WallMat.TrimDark, -e, e, -d - 0.18f, -d - 0.02f, z0, z0 + 0.04f);                                    // stop edge at the low end
                break;
        }
    }

    // rotate by rz, then rx, then ry (degrees)
    internal static (float x, float y, float z) Turn(float rx, float ry, float rz, (float x, float y, float z) v)
    {
        // Angles arrive in degrees and are converted to radians by dividing by Rad.
        float cz = MathF.Cos(rz / Rad), sz = MathF.Sin(rz / Rad);
        float cx = MathF.Cos(rx / Rad), sx = MathF.Sin(rx / Rad);
        float cy = MathF.Cos(ry / Rad), sy = MathF.Sin(ry / Rad);
        // First about Z.
        float x1 = v.x * cz - v.y * sz, y1 = v.x * sz + v.y * cz, z1 = v.z;
        // Then about X, applied to the Z-turned point.
        float y2 = y1 * cx - z1 * sx, z2 = y1 * sx + z1 * cx;
        // Last about Y. Turn(0, 90, 0, (0, 0, 1)) returns (1, 0, 0), so a positive Y turn swings
        // +Z toward +X; Beam relies on this when it aims along Atan2(dx, dz).
        return (x1 * cy + z2 * sy, y2, -x1 * sy + z2 * cy);
    }

    // bounds of a part from its turned outline
    internal static ((float x, float y, float z) min, (float x, float y, float z) max) Bounds(WallPart p)
    {
        var pts = new List<(float x, float y, float z)>();
        switch (p.Shape)
        {
            case WallShape.Box:
                // The eight corners of a box, picked by the three low bits of i.
                for (int i = 0; i < 8; i++) pts.Add(((i & 1) != 0 ? p.SX : -p.SX, (i & 2) != 0 ? p.SY : -p.SY, (i & 4) != 0 ? p.SZ : -p.SZ));
                // SX, SY and SZ are full sizes, so the corners are halved to half-extents.
                pts = pts.Select(q => (q.x * 0.5f, q.y * 0.5f, q.z * 0.5f)).ToList();
                break;
            case WallShape.Prism:
                // Each x,y outline point is taken at both faces of the extrusion, whose depth is
                // SZ. For a ProfileX part, the -90 Y turn later maps the first coordinate onto
                // world Z.
                for (int i = 0; i < p.Outline.Length / 2; i++)
                    foreach (float hz in new[] { -p.SZ * 0.5f, p.SZ * 0.5f })
                        pts.Add((p.Outline[i * 2], p.Outline[i * 2 + 1], hz));
                break;
            case WallShape.Cylinder:
                {
                    // Radius SX and length SY. An 'x' cylinder is stored as 'y' with a Z turn, so
                    // only a 'z' cylinder takes the second branch.
                    float r = p.SX, half = p.SY * 0.5f; bool y = p.Axis == 'y';
                    // Sixteen points, 22.5 degrees apart, around each end. The samples include 0,
                    // 90, 180 and 270 degrees, so an axis-aligned cylinder's extremes are exact.
                    for (int i = 0; i < 16; i++) { float a = i * MathF.PI / 8f; foreach (float t in new[] { -half, half }) pts.Add(y ? (MathF.Cos(a) * r, t, MathF.Sin(a) * r) : (MathF.Cos(a) * r, MathF.Sin(a) * r, t)); }
                    break;
                }
            case WallShape.Tri:
                // A triangle's three corners are already world positions.
                for (int i = 0; i < 3; i++) pts.Add((p.Outline[i * 3], p.Outline[i * 3 + 1], p.Outline[i * 3 + 2]));
                break;
            case WallShape.Ball:
                // The eight corners of the cube that encloses the ball.
                foreach (float xx in new[] { -p.SX, p.SX }) foreach (float yy in new[] { -p.SX, p.SX }) foreach (float zz in new[] { -p.SX, p.SX }) pts.Add((xx, yy, zz));
                break;
        }
        // If no points were added, these start values come back as they are, with min above max.
        float minx = float.MaxValue, miny = float.MaxValue, minz = float.MaxValue, maxx = float.MinValue, maxy = float.MinValue, maxz = float.MinValue;
        foreach (var q in pts)
        {
            // Triangles are not turned; every other shape is rotated with its stored angles.
            var w = p.Shape == WallShape.Tri ? q : Turn(p.RX, p.RY, p.RZ, q);
            // Then moved to the part's position.
            float fx = w.x + p.X, fy = w.y + p.Y, fz = w.z + p.Z;
            minx = MathF.Min(minx, fx); miny = MathF.Min(miny, fy); minz = MathF.Min(minz, fz);
            maxx = MathF.Max(maxx, fx); maxy = MathF.Max(maxy, fy); maxz = MathF.Max(maxz, fz);
        }
        return ((minx, miny, minz), (maxx, maxy, maxz));
    }

    /// <summary>
    /// Collects parts for one piece. Each method translates a convenient description into WallPart
    /// fields.
    /// </summary>
    private sealed class Kit
    {
        /// <summary>
        /// Filled in the order the builders call the Kit; Parts returns this list itself.
        /// </summary>
        internal readonly List<WallPart> Parts = new();

        // a box centred at (cx, cy, cz), turned by rx, rz and ry
        internal void Cs(WallMat m, float cx, float cy, float cz, float sx, float sy, float sz, float rx = 0f, float rz = 0f, float ry = 0f)
        {
            // A zero or negative size skips the box. For example, Bx with two equal x values or a
            // Beam with a zero width adds nothing.
            if (sx <= 0 || sy <= 0 || sz <= 0) return; // an empty box is skipped
            // The material group comes from GroupOf. The two angles are written in the order rx
            // then rz, with ry at the end.
            Parts.Add(new WallPart(m, GroupOf(m), 0, WallShape.Box, cx, cy, cz, sx, sy, sz, rx, rz, null, ' ', 0, 0f, 0f, ry));
        }
        // a box between two corners, given in any order
        internal void Bx(WallMat m, float x0, float x1, float y0, float y1, float z0, float z1)
        {
            // Sorting each pair means callers can give corners in either order.
            if (x0 > x1) { (x0, x1) = (x1, x0); } if (y0 > y1) { (y0, y1) = (y1, y0); } if (z0 > z1) { (z0, z1) = (z1, z0); }
            // A corner box becomes an unrotated centred box.
            Cs(m, (x0 + x1) * 0.5f, (y0 + y1) * 0.5f, (z0 + z1) * 0.5f, x1 - x0, y1 - y0, z1 - z0);
        }

        // a beam of given width and height between two points
        internal void Beam(WallMat m, (float x, float y, float z) a, (float x, float y, float z) b, float w, float h)
        {
            // The beam's length is the distance between its ends.
            float dx = b.x - a.x, dy = b.y - a.y, dz = b.z - a.z, len = MathF.Sqrt(dx * dx + dy * dy + dz * dz);
            // With coincident ends there is no direction to aim along.
            if (len <= 0) return;                                            // a coincident end is not a beam
            // The box's long axis is local Z. It is yawed by Atan2(dx, dz) about Y and pitched by
            // minus the elevation about X. From (0,0,0) to (0,1,1) that is yaw 0 and rx = -45,
            // which Turn tips upward.
            Cs(m, (a.x + b.x) * 0.5f, (a.y + b.y) * 0.5f, (a.z + b.z) * 0.5f, w, h, len,
                -MathF.Atan2(dy, MathF.Sqrt(dx * dx + dz * dz)) * Rad, 0f, MathF.Atan2(dx, dz) * Rad);
        }

        // a linear z-extrusion of an x-y outline, from z0 to z1
        internal void Prism(WallMat m, float[] outline, float z0, float z1)
        {
            // The outline keeps its x,y values. Only the z centre and the depth z1 - z0 are set.
            Parts.Add(new WallPart(m, GroupOf(m), 0, WallShape.Prism, 0, 0, (z0 + z1) * 0.5f, 0, 0, z1 - z0, 0, 0, outline, ' ', 0, 0f, 0f, 0f));
        }
        // an extrusion across X of a side profile (z along, y up), turned -90 about Y
        internal void ProfileX(WallMat m, IReadOnlyList<(float z, float y)> outline, float x0, float x1)
        {
            // Swapped so the extrusion depth is positive.
            if (x0 > x1) (x0, x1) = (x1, x0);
            var flat = new float[outline.Count * 2];
            // Flattened to z,y pairs, the same layout Prism uses for x,y.
            for (int i = 0; i < outline.Count; i++) { flat[i * 2] = outline[i].z; flat[i * 2 + 1] = outline[i].y; }
            // Centred between x0 and x1, and turned -90 about Y. Turn(0, -90, 0, (1, 0, 0)) gives
            // (0, 0, 1), so the profile's first coordinate lands on world Z and the extrusion runs
            // across X.
            Parts.Add(new WallPart(m, GroupOf(m), 0, WallShape.Prism, (x0 + x1) * 0.5f, 0f, 0f, 0f, 0f, x1 - x0, 0f, 0f, flat, ' ', 0, 0f, 0f, -90f));
        }

        // a round part ('y' = upright, 'x' = lying along X, 'z' = along Z)
        internal void Cyl(WallMat m, float cx, float cy, float cz, float r, float len, char axis, int segments)
        {
            // A cylinder along X is stored as upright with a 90-degree Z turn, which takes the
            // upright axis onto X.
            if (axis == 'x') Parts.Add(new WallPart(m, GroupOf(m), 0, WallShape.Cylinder, cx, cy, cz, r, len, 0, 0, 90f, null, 'y', segments, 0f, 0f, 0f));
            else Parts.Add(new WallPart(m, GroupOf(m), 0, WallShape.Cylinder, cx, cy, cz, r, len, 0, 0, 0, null, axis, segments, 0f, 0f, 0f));
        }
        // a ball of radius r
        internal void Ball(WallMat m, float x, float y, float z, float r)
            => Parts.Add(new WallPart(m, GroupOf(m), 0, WallShape.Ball, x, y, z, r, r * 2, r * 2, 0f, 0f, null, ' ', 12, 0f, 0f, 0f));
        // a triangular face from three corners, wound for the outside
        internal void Tri(WallMat m, (float x, float y, float z) a, (float x, float y, float z) b, (float x, float y, float z) c)
        {
            // Corners are stored directly in world coordinates, so position and rotation stay zero
            // and Bounds reads them unturned.
            Parts.Add(new WallPart(m, GroupOf(m), 0, WallShape.Tri, 0, 0, 0, 0, 0, 0, 0, 0,
                new[] { a.x, a.y, a.z, b.x, b.y, b.z, c.x, c.y, c.z }, ' ', 0, 0f, 0f, 0f));
        }
    }
}
