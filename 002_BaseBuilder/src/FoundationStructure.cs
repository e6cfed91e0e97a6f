/*
 * Builds procedural foundation meshes for a 4 by 4 footprint centred on the origin, with the deck
 * top at y = 0 and the structure reaching down to -depth. Create picks a layout from the style,
 * the depth and the pier flag, and every layout helper writes boxes, spans and piles into four
 * Body accumulators, one per Surface. Body gathers raw vertex, normal, UV and triangle lists and
 * turns them into a Unity Mesh. Add wraps each non-empty Body as a Part, so callers receive
 * between zero and four meshes, each tagged with its finish.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BaseBuilder;

internal static class FoundationStructure
{
    /// <summary>
    /// One finished mesh paired with its surface; Create returns these in Deck, Framing, Footing,
    /// ConcreteDeck order and leaves out empty ones.
    /// </summary>
    internal sealed record Part(Mesh Mesh, Surface Finish);

    internal enum Surface { Deck, Framing, Footing, ConcreteDeck }

    /// <summary>
    /// Carries style, depth and the output list into the Add extension. It is passed by value, so
    /// Add's results reach Create only through the shared List reference.
    /// </summary>
    private struct Measure
    {
        public List<Part> result;
        public BuildStyle style;
        public float depth;
    }

    /// <summary>
    /// slab and rim are the deck and rim-joist thicknesses, capped at 0.14 and 0.27 and shrunk for
    /// shallow depths. Depth 1.0 gives slab 0.14 and rim 0.27; depth 0.2 gives slab 0.084 and rim
    /// 0.086. Tall depths go to Pier when pier is set and to Stilts otherwise. Shorter ones use the
    /// Timber, Metal or solid-wall layout below. A very shallow depth can drive rim to zero or
    /// below, and Box then adds nothing for those pieces.
    /// </summary>
    internal static List<Part> Create(BuildStyle style, float depth, bool pier = false)
    {
        Measure measure;
        measure.style = style;
        measure.depth = depth;
        Body deck = new Body();
        Body frame = new Body();
        Body feet = new Body();
        Body concrete = new Body();
        float slab = Math.Min(0.14f, measure.depth * 0.42f);
        float rim = Math.Min(0.27f, measure.depth - slab - 0.03f);
        if (pier && SupportRules.Tall(measure.depth))
            Pier(measure.style, measure.depth, slab, rim, deck, frame, feet, concrete);
        else if (SupportRules.Tall(measure.depth))
            Stilts(measure.style, measure.depth, slab, rim, deck, frame, feet, concrete);
        else if (measure.style == BuildStyle.Timber)
        {
            // Timber deck: a solid sheet from -slab to -gap, then 18 boards in the top gap layer.
            // Each board is 3.82/18 ≈ 0.212 wide on a 4/18 ≈ 0.222 pitch, leaving about 0.01
            // between boards; the first board centre is at -2 + 0.111 = -1.889.
            float gap = Math.Min(0.006f, slab * 0.3f);
            deck.Box(new Vector3(0f, -(slab + gap) * 0.5f, 0f), new Vector3(4f, slab - gap, 4f));
            for (int board = 0; board < 18; board++)
                deck.Box(new Vector3(-2f + (board + 0.5f) * (4f / 18f), -gap * 0.5f, 0f), new Vector3(3.82f / 18f, gap, 4f));
            // The three inner joists at z = -1, 0, 1 are 3.6 long, so their ends meet the inner
            // face of the 0.2-wide rim at ±1.8.
            Perimeter(frame, -slab - rim * 0.5f, rim, 0.2f);
            for (int position = -1; position <= 1; position++)
                frame.Box(new Vector3(0f, -slab - rim * 0.45f, position), new Vector3(3.6f, rim * 0.7f, 0.12f));
            Supports(frame, feet, measure.depth, slab, 0.2f, false);
            // faceSlab equals the footing height Supports uses, so the lattice skirt fills the gap
            // between rim and footing, capped at 0.58. Depth 1.0: 1.0 - 0.32 - 0.14 - 0.27 + 0.02
            // = 0.29, so the skirt is drawn; depth 0.8 gives 0.154 and no skirt.
            float faceSlab = Math.Min(0.4f, measure.depth * 0.32f);
            float wainscot = Math.Min(0.58f, measure.depth - faceSlab - slab - rim + 0.02f);
            if (wainscot > 0.18f)
            {
                float wainscotTop = -slab - rim;
                float wainscotBottom = wainscotTop - wainscot;
                for (int side = 0; side < 4; side++)
                {
                    // Each side is the +z side turned by a multiple of 90° about y and set 1.9
                    // out; the 0.054-high rail sits directly under the lattice.
                    Quaternion plane = Quaternion.Euler(0f, side * 90f, 0f);
                    Vector3 rise = plane * new Vector3(0f, 0f, 1.9f);
                    Lattice(frame, rise, plane, 3.48f, wainscotBottom, wainscotTop);
                    frame.Box(rise + new Vector3(0f, wainscotBottom - 0.027f, 0f), new Vector3(3.7f, 0.054f, 0.1f), plane);
                }
            }
            // Deep timber foundations get an extra 0.12 by 0.12 tie ring 56% of the way down from
            // the slab underside.
            if (measure.depth > 1.35f)
                Perimeter(frame, -slab - (measure.depth - slab) * 0.56f, 0.12f, 0.12f);
        }
        else if (measure.style == BuildStyle.Metal)
        {
            deck.Box(new Vector3(0f, -slab * 0.5f, 0f), new Vector3(4f, slab, 4f));
            // Two flanges and a thinner web form an I-section ring beam. The top flange sits just
            // under the slab, the bottom one at the rim base, and the web is centred between them
            // with a height of at least 0.025.
            Perimeter(frame, -slab - 0.03f, 0.06f, 0.2f);
            Perimeter(frame, -slab - rim + 0.03f, 0.06f, 0.2f);
            Perimeter(frame, -slab - rim * 0.5f, Math.Max(0.025f, rim - 0.1f), 0.055f);
            for (int position = -1; position <= 1; position++)
                frame.Box(new Vector3(0f, -slab - rim * 0.5f, position), new Vector3(3.6f, rim * 0.7f, 0.085f));
            Supports(frame, feet, measure.depth, slab, 0.12f, true);
            float top = -slab - rim;
            // Bracing runs from the rim base to 0.06 above the footing top that Supports uses, and
            // is skipped when that span is 0.28 or less. The second diagonal runs the other way
            // 0.03 further out, so the pair forms an X without sharing a plane.
            float bottom = -measure.depth + Math.Min(0.4f, measure.depth * 0.32f) + 0.06f;
            if (top - bottom > 0.28f)
                for (int side = 0; side < 4; side++)
                {
                    Quaternion plane = Quaternion.Euler(0f, side * 90f, 0f);
                    frame.Span(plane * new Vector3(-1.73f, bottom, 1.85f), plane * new Vector3(1.73f, top, 1.85f), 0.045f, 0.035f, plane);
                    frame.Span(plane * new Vector3(1.73f, bottom, 1.88f), plane * new Vector3(-1.73f, top, 1.88f), 0.045f, 0.035f, plane);
                }
        }
        else
        {
            (measure.style == BuildStyle.Brick ? concrete : deck)
                .Box(new Vector3(0f, -slab * 0.5f, 0f), new Vector3(4f, slab, 4f));
            // The walls and corner piers always go to deck and their footings to feet. Walls 3.34
            // long end at ±1.67, the inner face of the 0.33 piers centred at ±1.835. At depth 1.0,
            // below is 0.86, so the wall footing is min(0.11, 0.258) = 0.11 and the pier footing
            // is min(0.2, 0.387) = 0.2.
            float below = measure.depth - slab;
            for (int side = 0; side < 4; side++)
            {
                Quaternion plane = Quaternion.Euler(0f, side * 90f, 0f);
                float footing = Math.Min(0.11f, below * 0.3f);
                deck.Box(plane * new Vector3(0f, -slab - (below - footing) * 0.5f, 1.865f), new Vector3(3.34f, below - footing, 0.23f), plane);
                feet.Box(plane * new Vector3(0f, -measure.depth + footing * 0.5f, 1.865f), new Vector3(3.34f, footing, 0.23f), plane);
            }
            for (int column = -1; column <= 1; column += 2)
                for (int row = -1; row <= 1; row += 2)
                {
                    float footing = Math.Min(0.2f, below * 0.45f);
                    deck.Box(new Vector3(column * 1.835f, -slab - (below - footing) * 0.5f, row * 1.835f), new Vector3(0.33f, below - footing, 0.33f));
                    feet.Box(new Vector3(column * 1.835f, -measure.depth + footing * 0.5f, row * 1.835f), new Vector3(0.33f, footing, 0.33f));
                }
        }
        // The list must exist before the Add calls, because each call gets a copy of measure and
        // shares only this reference.
        measure.result = new List<Part>();
        // The order of these calls sets the order of the returned parts.
        measure.Add(deck, Surface.Deck);
        measure.Add(frame, Surface.Framing);
        measure.Add(feet, Surface.Footing);
        measure.Add(concrete, Surface.ConcreteDeck);
        return measure.result;
    }

    /// <summary>
    /// footing is the y of the top of the 0.4-high footing level. Timber and Metal share a deck,
    /// rim, joists and corner posts, then X-bracing from the grillage down to 0.06 above footing.
    /// Other styles get a solid upper wall band, tall corner columns and horizontal belts.
    /// </summary>
    private static void Stilts(BuildStyle style, float depth, float slab, float rim, Body deck, Body frame, Body feet, Body concreteDeck)
    {
        float footing = -depth + 0.4f;
        if (style == BuildStyle.Timber || style == BuildStyle.Metal)
        {
            bool steel = style == BuildStyle.Metal;
            if (steel)
                deck.Box(new Vector3(0f, -slab * 0.5f, 0f), new Vector3(4f, slab, 4f));
            else
            {
                float gap = Math.Min(0.006f, slab * 0.3f);
                deck.Box(new Vector3(0f, -(slab + gap) * 0.5f, 0f), new Vector3(4f, slab - gap, 4f));
                for (int board = 0; board < 18; board++)
                    deck.Box(new Vector3(-2f + (board + 0.5f) * (4f / 18f), -gap * 0.5f, 0f), new Vector3(3.82f / 18f, gap, 4f));
            }
            Perimeter(frame, -slab - rim * 0.5f, rim, 0.2f);
            for (int position = -1; position <= 1; position++)
                frame.Box(new Vector3(0f, -slab - rim * 0.45f, position), new Vector3(3.6f, rim * 0.7f, steel ? 0.085f : 0.12f));
            float postWidth = steel ? 0.16f : 0.24f;
            Supports(frame, feet, depth, slab, postWidth, steel);
            float grillageTop = -slab - rim;
            // Timber adds a fixed 0.58 lattice skirt and lowers grillageTop to the underside of
            // its bottom rail, so the bracing starts beneath it.
            if (!steel)
            {
                float wainscotBottom = grillageTop - 0.58f;
                for (int side = 0; side < 4; side++)
                {
                    Quaternion plane = Quaternion.Euler(0f, side * 90f, 0f);
                    Vector3 rise = plane * new Vector3(0f, 0f, 1.9f);
                    Lattice(frame, rise, plane, 3.48f, wainscotBottom, grillageTop);
                    frame.Box(rise + new Vector3(0f, wainscotBottom - 0.027f, 0f), new Vector3(3.7f, 0.054f, 0.1f), plane);
                }
                grillageTop = wainscotBottom - 0.054f;
            }
            // Metal bracing is slimmer: width 0.06, thickness 0.035 and tie 0.07, against 0.1,
            // 0.05 and 0.12 for timber.
            Bracing(frame, grillageTop, footing + 0.06f, postWidth, steel ? 0.06f : 0.1f, steel ? 0.035f : 0.05f, steel ? 0.07f : 0.12f);
            return;
        }
        (style == BuildStyle.Brick ? concreteDeck : deck)
            .Box(new Vector3(0f, -slab * 0.5f, 0f), new Vector3(4f, slab, 4f));
        // The upper band is a 0.9-tall wall ring directly under the slab, always written to deck.
        float upperTop = -slab;
        float upperBottom = -slab - 0.9f;
        // faces receives the belt rings: feet for Brick, deck otherwise.
        Body faces = style == BuildStyle.Brick ? feet : deck;
        for (int side = 0; side < 4; side++)
        {
            Quaternion plane = Quaternion.Euler(0f, side * 90f, 0f);
            deck.Box(plane * new Vector3(0f, (upperTop + upperBottom) * 0.5f, 1.865f), new Vector3(3.34f, 0.9f, 0.23f), plane);
        }
        for (int column = -1; column <= 1; column += 2)
            for (int row = -1; row <= 1; row += 2)
            {
                // Columns 0.45 square centred at ±1.775 span 1.55 to 2.0, so the 3.34 band and the
                // 3.2 belts end inside them. Each column runs from the slab underside to the
                // footing level and stands on a 0.65 square, 0.4-high block.
                Vector3 lead = new Vector3(column * 1.775f, 0f, row * 1.775f);
                deck.Box(lead + new Vector3(0f, (upperTop + footing) * 0.5f, 0f), new Vector3(0.45f, upperTop - footing, 0.45f));
                feet.Box(lead + new Vector3(0f, -depth + 0.2f, 0f), new Vector3(0.65f, 0.4f, 0.65f));
            }
        // SupportRules.Bays divides the column height below the band, and belts sit only at the
        // interior divisions (belt 1 to bays - 1), so a single bay gives no belt.
        int bays = SupportRules.Bays(upperBottom - footing);
        float spacing = (upperBottom - footing) / bays;
        for (int belt = 1; belt < bays; belt++)
        {
            float belly = upperBottom - belt * spacing;
            for (int side = 0; side < 4; side++)
            {
                Quaternion plane = Quaternion.Euler(0f, side * 90f, 0f);
                faces.Box(plane * new Vector3(0f, belly, 1.865f), new Vector3(3.2f, 0.25f, 0.23f), plane);
            }
        }
    }

    /// <summary>
    /// The deck and rim/joist framing match Stilts, but eight round piles replace the corner posts.
    /// For Brick the slab and framing go to concreteDeck and the piles to feet; Timber and Metal
    /// put the piles in frame.
    /// </summary>
    private static void Pier(BuildStyle style, float depth, float slab, float rim, Body deck, Body frame, Body feet, Body concreteDeck)
    {
        bool timber = style == BuildStyle.Timber;
        bool metal = style == BuildStyle.Metal;
        if (timber)
        {
            float gap = Math.Min(0.006f, slab * 0.3f);
            deck.Box(new Vector3(0f, -(slab + gap) * 0.5f, 0f), new Vector3(4f, slab - gap, 4f));
            for (int board = 0; board < 18; board++)
                deck.Box(new Vector3(-2f + (board + 0.5f) * (4f / 18f), -gap * 0.5f, 0f), new Vector3(3.82f / 18f, gap, 4f));
        }
        else
            (style == BuildStyle.Brick ? concreteDeck : deck).Box(new Vector3(0f, -slab * 0.5f, 0f), new Vector3(4f, slab, 4f));
        Body battens = style == BuildStyle.Brick ? concreteDeck : frame;
        Perimeter(battens, -slab - rim * 0.5f, rim, 0.2f);
        for (int position = -1; position <= 1; position++)
            battens.Box(new Vector3(0f, -slab - rim * 0.45f, position), new Vector3(3.6f, rim * 0.7f, metal ? 0.085f : 0.12f));
        // width is passed to Pile as the radius. Piles start 0.1 below -depth and end 0.03 above
        // the rim base, overlapping the framing.
        float width = timber ? 0.15f : metal ? 0.11f : 0.18f;
        float top = -slab - rim + 0.03f;
        float bottom = -depth - 0.1f;
        Body piles = timber || metal ? frame : feet;
        (float x, float z)[] planted = { (-1.78f, -1.78f), (0f, -1.78f), (1.78f, -1.78f), (-1.78f, 0f), (1.78f, 0f), (-1.78f, 1.78f), (0f, 1.78f), (1.78f, 1.78f) };
        // The eight piles stand on the corners and edge midpoints at ±1.78 and leave the centre
        // open.
        foreach ((float x, float z) in planted)
            piles.Pile(new Vector3(x, bottom, z), width, top - bottom, 12);
    }

    /// <summary>
    /// Splits top to bottom into SupportRules.Bays panels and draws an X on each side per panel.
    /// reach stops each diagonal at the inner face of a post of width post centred at 1.85. A tie
    /// ring of section tie marks every panel boundary below the top one. The second diagonal is
    /// pushed out by its own thickness so it crosses the first without overlapping.
    /// </summary>
    private static void Bracing(Body frame, float top, float bottom, float post, float width, float thickness, float tie)
    {
        int panels = SupportRules.Bays(top - bottom);
        float spacing = (top - bottom) / panels;
        float reach = 1.85f - post * 0.5f;
        for (int panel = 0; panel < panels; panel++)
        {
            float high = top - panel * spacing;
            float low = high - spacing;
            if (panel > 0)
                Perimeter(frame, high, tie, tie);
            for (int side = 0; side < 4; side++)
            {
                Quaternion plane = Quaternion.Euler(0f, side * 90f, 0f);
                frame.Span(plane * new Vector3(-reach, low, 1.85f), plane * new Vector3(reach, high, 1.85f), width, thickness, plane);
                frame.Span(plane * new Vector3(reach, low, 1.85f + thickness), plane * new Vector3(-reach, high, 1.85f + thickness), width, thickness, plane);
            }
        }
    }

    /// <summary>
    /// Outer faces lie on the footprint edge at ±2. Sides 0 and 2 run the full 4 units, and sides 1
    /// and 3 are shortened by 2 × width to fit between them, so width 0.2 gives 3.6.
    /// </summary>
    private static void Perimeter(Body body, float y, float height, float width)
    {
        for (int side = 0; side < 4; side++)
        {
            Quaternion plane = Quaternion.Euler(0f, side * 90f, 0f);
            body.Box(plane * new Vector3(0f, y, 2f - width * 0.5f), new Vector3(side % 2 == 0 ? 4f : 4f - width * 2f, height, width), plane);
        }
    }

    /// <summary>
    /// Four corner posts at ±1.85 stand on 0.28-square footings of height hidden. Each post starts
    /// 20% of the way down into its footing and ends 0.025 inside the slab. Depth 1.0 gives hidden
    /// 0.32 and, with slab 0.14, a post from -0.744 to -0.115. Steel adds a 0.24-square plate
    /// resting at the footing top.
    /// </summary>
    private static void Supports(Body frame, Body feet, float depth, float slab, float width, bool steel)
    {
        float hidden = Math.Min(0.4f, depth * 0.32f);
        float endBearingTop = -depth + hidden * 0.8f;
        float framingTop = -slab + 0.025f;
        for (int column = -1; column <= 1; column += 2)
            for (int row = -1; row <= 1; row += 2)
            {
                Vector3 lead = new Vector3(column * 1.85f, 0f, row * 1.85f);
                feet.Box(lead + new Vector3(0f, -depth + hidden * 0.5f, 0f), new Vector3(0.28f, hidden, 0.28f));
                frame.Box(lead + new Vector3(0f, (framingTop + endBearingTop) * 0.5f, 0f), new Vector3(width, framingTop - endBearingTop, width));
                if (steel)
                    frame.Box(lead + new Vector3(0f, -depth + hidden + 0.015f, 0f), new Vector3(0.24f, 0.035f, 0.24f));
            }
    }

    /// <summary>
    /// Fills the rectangle between low and high with 45° strips in both directions on a 0.24 pitch.
    /// local is where a strip crosses low, and enter and leave are the 0..1 fractions of the rise
    /// where it lies within ±half. Strips under 2% of the rise are skipped. The loop starts at
    /// -half - fall and ends at half + fall so strips entering through a side edge are included.
    /// The two directions sit at z ±0.015 so they never intersect. Width 3.48 with fall 0.58 gives
    /// about 20 positions per direction.
    /// </summary>
    private static void Lattice(Body body, Vector3 origin, Quaternion rotation, float width, float low, float high)
    {
        float fall = high - low;
        float half = width * 0.5f;
        const float Pitch = 0.24f;
        for (int diagonal = -1; diagonal <= 1; diagonal += 2)
            for (float local = -half - fall; local <= half + fall; local += Pitch)
            {
                float enter = diagonal > 0 ? Math.Max(0f, (-half - local) / fall) : Math.Max(0f, (local - half) / fall);
                float leave = diagonal > 0 ? Math.Min(1f, (half - local) / fall) : Math.Min(1f, (local + half) / fall);
                if (leave - enter < 0.02f) continue;
                Vector3 a = origin + rotation * new Vector3(local + diagonal * fall * enter, low + fall * enter, diagonal * 0.015f);
                Vector3 b = origin + rotation * new Vector3(local + diagonal * fall * leave, low + fall * leave, diagonal * 0.015f);
                body.Span(a, b, 0.026f, 0.018f, rotation);
            }
    }

    /// <summary>
    /// Accumulates geometry for one Surface, with each primitive appending its own vertices. Count
    /// is the vertex count that Add checks to skip empty bodies.
    /// </summary>
    private sealed class Body
    {
        private readonly List<Vector3> _vertices = new List<Vector3>();
        private readonly List<Vector3> _normals = new List<Vector3>();
        private readonly List<Vector2> _uv = new List<Vector2>();
        private readonly List<int> _triangles = new List<int>();
        internal int Count => _vertices.Count;

        // The form runs from a to b in the local x/y plane of whatever rotation you pass.
        internal void Span(Vector3 a, Vector3 b, float width, float thickness, Quaternion plane)
        {
            // Takes the direction into the plane's frame and finds the roll about local z that
            // turns the box's length axis (y) onto it. A local direction of (1, 1) gives atan2 =
            // 45° and angle -45°, which tilts +y to (0.707, 0.707).
            Vector3 local = Quaternion.Inverse(plane) * (b - a);
            float angle = -Mathf.Atan2(local.x, local.y) * Mathf.Rad2Deg;
            Box((a + b) * 0.5f, new Vector3(width, (b - a).magnitude, thickness), plane * Quaternion.Euler(0f, 0f, angle));
        }

        /// <summary>
        /// Builds an open cylinder with no caps from segments quads, standing on bottom. Each quad
        /// has its own vertices but radial normals, so shading stays smooth round the side. The
        /// triangles are ordered so each quad faces away from the axis. u is arc length (angle ×
        /// radius) and v is half the height. Nothing is added for zero or negative height or
        /// radius.
        /// </summary>
        internal void Pile(Vector3 bottom, float radius, float height, int segments = 12)
        {
            if (height <= 0f || radius <= 0f) return;
            Vector3 axis = Vector3.up * height;
            for (int side = 0; side < segments; side++)
            {
                float a = side * Mathf.PI * 2f / segments;
                float b = (side + 1) * Mathf.PI * 2f / segments;
                Vector3 radialA = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                Vector3 radialB = new Vector3(Mathf.Cos(b), 0f, Mathf.Sin(b));
                int first = _vertices.Count;
                Vector3 footA = bottom + radialA * radius;
                Vector3 footB = bottom + radialB * radius;
                _vertices.AddRange(new[] { footA, footB, footB + axis, footA + axis });
                _normals.AddRange(new[] { radialA, radialB, radialB, radialA });
                _uv.AddRange(new[] { new Vector2(a * radius, 0f), new Vector2(b * radius, 0f), new Vector2(b * radius, height * 0.5f), new Vector2(a * radius, height * 0.5f) });
                _triangles.AddRange(new[] { first, first + 2, first + 1, first, first + 3, first + 2 });
            }
        }

        /// <summary>
        /// Each of the six faces gets four vertices of its own, so every face keeps a flat normal
        /// and edges stay hard. Any size component of zero or less adds nothing. UVs are half the
        /// face extent, so textures repeat every two units.
        /// </summary>
        internal void Box(Vector3 centre, Vector3 size, Quaternion? pose = null)
        {
            if (size.x <= 0f || size.y <= 0f || size.z <= 0f) return;
            Quaternion orientation = pose ?? Quaternion.identity;
            // normal picks the side, u and v are its in-plane axes, and thickness pushes the quad
            // half the box extent out along normal.
            void Face(Vector3 normal, Vector3 u, Vector3 v, float thickness, float horizontal, float vertical)
            {
                int first = _vertices.Count;
                Vector3 along = normal * thickness * 0.5f;
                Vector3 across = u * horizontal * 0.5f;
                Vector3 up = v * vertical * 0.5f;
                foreach (Vector3 corner in new[] { along - across - up, along + across - up, along + across + up, along - across + up })
                {
                    _vertices.Add(centre + orientation * corner);
                    _normals.Add(orientation * normal);
                }
                _uv.AddRange(new[] { Vector2.zero, new Vector2(horizontal * 0.5f, 0f), new Vector2(horizontal * 0.5f, vertical * 0.5f), new Vector2(0f, vertical * 0.5f) });
                _triangles.AddRange(new[] { first, first + 1, first + 2, first, first + 2, first + 3 });
            }
            Face(Vector3.forward, Vector3.right, Vector3.up, size.z, size.x, size.y);
            Face(Vector3.back, Vector3.left, Vector3.up, size.z, size.x, size.y);
            Face(Vector3.right, Vector3.back, Vector3.up, size.x, size.z, size.y);
            Face(Vector3.left, Vector3.forward, Vector3.up, size.x, size.z, size.y);
            Face(Vector3.up, Vector3.right, Vector3.back, size.y, size.x, size.z);
            Face(Vector3.down, Vector3.right, Vector3.forward, size.y, size.x, size.z);
        }

        /// <summary>
        /// UInt32 indices lift the 65,535-vertex limit of the default 16-bit format.
        /// DontUnloadUnusedAsset keeps Unity's unused-asset cleanup from destroying the mesh.
        /// Normals and UVs are assigned before RecalculateTangents because it reads both.
        /// </summary>
        internal Mesh Mesh(string name)
        {
            Mesh mesh = new Mesh();
            mesh.name = name;
            mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
            mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.vertices = _vertices.ToArray();
            mesh.normals = _normals.ToArray();
            mesh.uv = _uv.ToArray();
            mesh.triangles = _triangles.ToArray();
            mesh.RecalculateBounds();
            mesh.RecalculateTangents();
            return mesh;
        }
    }

    /// <summary>
    /// Turns a non-empty body into a Part and names the mesh from style, finish and depth to three
    /// decimals, for example BaseBuilder Timber foundation Deck 1.250.
    /// </summary>
    private static void Add(this Measure self, Body body, Surface finish)
    {
        if (body.Count > 0) self.result.Add(new Part(body.Mesh("BaseBuilder " + self.style + " foundation " + finish + " " + self.depth.ToString("0.000")), finish));
    }
}
