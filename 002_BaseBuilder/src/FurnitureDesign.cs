/*
 * Builds the catalogue's furnishing models out of primitive parts, finds the world box a finished
 * model fills, and generates a folded sheet mesh. Model(key) creates a fresh FurnitureKit and runs
 * the case for that key. Each case places parts directly or through the shared builders Carcass,
 * Shaker, Handle, Basin, Ring and Lounger, then returns the kit's model. The Sides pair {-1, 1}
 * mirrors most parts across x or z, and nested loops over it give four corners. DrapeMesh fills
 * position, uv and triangle lists together through Vertex, Quad and Tri, which wind each triangle
 * to match a hinted normal.
 */
using System;
using System.Collections.Generic;

namespace BaseBuilder;

// Detailed model drawings for the furnishing catalogue, built from the kit's
// primitive parts (spans, boxes, rods, cylinders, balls and drapes).
internal static class FurnitureDesign
{
    /// <summary>
    /// Every key here has a matching case in Model, so each name can be built; a name the switch
    /// lacks reaches its default and throws.
    /// </summary>
    internal static readonly string[] Keys =
    {
        "kitchencupboard", "kitchencounter", "kitchensink", "bathroomsink", "bathroomcabinet",
        "fridge", "oven", "kitchenisland", "diningstool", "bath", "shower", "mirror",
        "towelrack", "patiotable", "lounger", "pergola", "flowerbox", "birdbath",
        "gardenpath", "curtains", "blinds",
    };

    // The material table the catalogue models draw from.
    internal static readonly string[] Materials =
    {
        "cabinet", "painted", "worktop", "dark", "metal", "chrome", "brass",
        "stone", "sandstone", "gravel", "ceramic", "enamel", "tile",
        "glass", "mirror", "wood", "teak", "fabric", "fabric navy", "fabric linen",
        "leaf", "flower", "flower yellow", "flower white", "soil", "water",
    };

    /// <summary>
    /// Multiplying an offset by each entry places a part and its mirror image; a loop over Sides
    /// inside another gives the four corner combinations.
    /// </summary>
    private static readonly int[] Sides = { -1, 1 };

    // Only cabinet joinery, painted bodies, wood and fabric take a preset's tint;
    // every other material keeps its own colour.
    internal static bool Tinted(string material) =>
        material.Contains("cabinet") || material.Contains("fabric")
        || material.Contains("wood") || material.Contains("painted");

    // The world box of the model: every part's envelope turned by its rotation
    // and offset by where its group sits.
    internal static FurnBox Bounds(FurnModel m)
    {
        // The minima start at float.MaxValue and the maxima at float.MinValue, so the first corner
        // replaces them; a model with no parts comes back with these starting values, min above
        // max.
        float x0 = float.MaxValue, y0 = float.MaxValue, z0 = float.MaxValue;
        float x1 = float.MinValue, y1 = float.MinValue, z1 = float.MinValue;
        foreach (FurnPart p in m.Parts)
        {
            // Part rotations are stored in degrees and converted to radians, with RY as yaw, RX as
            // pitch and RZ as roll.
            System.Numerics.Quaternion q = System.Numerics.Quaternion.CreateFromYawPitchRoll(
                p.RY * MathF.PI / 180f, p.RX * MathF.PI / 180f, p.RZ * MathF.PI / 180f);
            (float ox, float oy, float oz) = p.Group.Length > 0 ? m.Groups[p.Group] : (0f, 0f, 0f);
            // Only Cylinder parts reach ±1 × SY vertically; every other shape reaches ±0.5 of each
            // size, so a cylinder's SY counts as a half-height here.
            float around = p.Shape == FurnShape.Cylinder ? 1f : 0.5f;
            // Bits 0, 1 and 2 of c pick the minus or plus side on x, y and z, which walks all
            // eight corners of the part's envelope before it is rotated.
            for (int c = 0; c < 8; c++)
            {
                var co = System.Numerics.Vector3.Transform(new System.Numerics.Vector3(
                    ((c & 1) == 0 ? -0.5f : 0.5f) * p.SX,
                    ((c & 2) == 0 ? -around : around) * p.SY,
                    ((c & 4) == 0 ? -0.5f : 0.5f) * p.SZ), q);
                // The rotated corner is moved by the part's own position and then by its group's
                // offset; a part with an empty Group name uses no offset.
                float x = co.X + p.X + ox, y = co.Y + p.Y + oy, z = co.Z + p.Z + oz;
                x0 = Math.Min(x0, x); x1 = Math.Max(x1, x);
                y0 = Math.Min(y0, y); y1 = Math.Max(y1, y);
                z0 = Math.Min(z0, z); z1 = Math.Max(z1, z);
            }
        }
        // The box covers every rotated corner, so a tilted part can widen it beyond its unrotated
        // size.
        return new FurnBox(x0, y0, z0, x1, y1, z1);
    }

    // The part list of the named catalogue model.
    internal static FurnModel Model(string key)
    {
        // A new kit per call means each model starts with an empty part list and no group state
        // carried over from an earlier model.
        var k = new FurnitureKit();
        switch (key)
        {
            case "kitchencupboard":
                // With half 0.675, the plinth is inset 0.015 at each end (±0.66) and runs from z
                // -0.25 to 0.305, tucked behind the carcass front at -0.3.
                Carcass(k, 0.675f, 0.885f, 0.3f, 0.325f);
                // The 1.45 wide top overhangs the 1.35 carcass by 0.05 at each end and reaches z
                // ±0.36, 0.06 past the front.
                k.Span("Countertop", -0.725f, 0.725f, 0.885f, 0.955f, -0.36f, 0.36f, "worktop");
                // front = -0.322 puts the face from -0.315 to -0.298 after the jib, touching the
                // carcass front at -0.3.
                Shaker(k, "Drawer front", -0.665f, 0.665f, 0.74f, 0.875f, -0.36f + 0.038f, 0.045f);
                // Traced through Handle: centre = -0.3845 + 0.007 = -0.3775, and posts at x ±0.128
                // run 0.0555 back to the door at -0.322.
                Handle(k, 0f, 0.8075f, 0.3f, false, -0.36f + 0.038f, -0.3845f, 0.014f);
                foreach (int side in Sides)
                {
                    // For side 1 the edges arrive as 0.665 then 0.004; Shaker swaps them, giving
                    // two 0.661 wide doors with a 0.008 gap at the centre.
                    Shaker(k, "Cupboard door", side * 0.665f, side * 0.004f,
                        0.11f, 0.728f, -0.36f + 0.038f);
                    Handle(k, side * 0.06f, 0.6f, 0.18f, true,
                        -0.36f + 0.038f, -0.3845f, 0.014f);
                }
                break;

            case "kitchencounter":
                Carcass(k, 0.675f, 0.885f, 0.3f, 0.325f);
                k.Span("Countertop", -0.725f, 0.725f, 0.885f, 0.955f, -0.36f, 0.36f, "worktop");
                foreach (int side in Sides)
                {
                    // Each tuple is one drawer's bottom, top and frame rail; the top drawer uses a
                    // thinner 0.045 rail to fit its 0.135 height.
                    foreach ((float y0, float y1, float rail) in new[]
                        { (0.74f, 0.875f, 0.045f), (0.425f, 0.73f, 0.06f), (0.11f, 0.415f, 0.06f) })
                    {
                        Shaker(k, "Drawer front", side * 0.665f, side * 0.004f,
                            y0, y1, -0.36f + 0.038f, rail);
                        // The pull sits at mid-height on a short drawer and 0.0675 below the top
                        // on a tall one: 0.875 - min(0.0675, 0.0675) = 0.8075, but 0.73 -
                        // min(0.0675, 0.1525) = 0.6625. x = ±0.3345 is the middle of each drawer.
                        Handle(k, side * 0.3345f, y1 - Math.Min(0.0675f, (y1 - y0) * 0.5f), 0.26f, false,
                            -0.36f + 0.045f, -0.355f, 0.014f);
                    }
                }
                break;

            case "kitchensink":
                // The carcass stops at 0.745 so the apron and sides can raise the front to 0.845
                // around the basin.
                Carcass(k, 0.675f, 0.745f, 0.3f, 0.325f);
                k.Span("Sink apron", -0.675f, 0.675f, 0.745f, 0.845f, -0.3f, -0.28f, "cabinet");
                foreach (int side in Sides)
                    k.Span("Sink side", side * 0.655f, side * 0.675f, 0.745f, 0.845f,
                        -0.28f, 0.325f, "cabinet");
                // The four counter strips leave an open rectangle from x -0.3 to 0.3 and z -0.27
                // to 0.27, sized for the 0.6 by 0.54 basin below.
                k.Span("Left counter", -0.7f, -0.3f, 0.845f, 0.915f, -0.36f, 0.36f, "worktop");
                k.Span("Right counter", 0.3f, 0.7f, 0.845f, 0.915f, -0.36f, 0.36f, "worktop");
                k.Span("Front counter", -0.3f, 0.3f, 0.845f, 0.915f, -0.36f, -0.27f, "worktop");
                k.Span("Back counter", -0.3f, 0.3f, 0.845f, 0.915f, 0.27f, 0.36f, "worktop");
                // Grooves start at x 0.38, 0.455, 0.53 and 0.605, each 0.012 wide, all within the
                // right counter (0.3 to 0.7).
                for (int i = 0; i < 4; i++)
                    k.Span("Drainer groove", 0.38f + i * 0.075f, 0.392f + i * 0.075f,
                        0.915f, 0.917f, -0.24f, 0.24f, "dark");
                // A height of 0.9 puts the basin rim box from 0.755 to 0.925, just above the 0.915
                // counter surface.
                Basin(k, 0.6f, 0.54f, 0.9f, "metal");
                foreach (int side in Sides)
                {
                    Shaker(k, "Cupboard door", side * 0.665f, side * 0.004f,
                        0.11f, 0.735f, -0.36f + 0.038f);
                    Handle(k, side * 0.06f, 0.6f, 0.18f, true,
                        -0.36f + 0.038f, -0.3845f, 0.014f);
                }
                break;

            case "bathroomsink":
                k.Span("Plinth", -0.425f, 0.425f, 0f, 0.1f, -0.24f, 0.28f, "dark");
                k.Span("Cabinet carcass", -0.44f, 0.44f, 0.1f, 0.755f, -0.29f, 0.3f, "cabinet");
                // The same Basin builder with a 0.96 by 0.68 bowl; nothing here cuts a hole, so
                // the bowl sits over the carcass top.
                Basin(k, 0.96f, 0.68f, 0.9f, "ceramic");
                foreach (int side in Sides)
                {
                    Shaker(k, "Cupboard door", side * 0.435f, side * 0.004f,
                        0.11f, 0.74f, -0.314f);
                    Handle(k, side * 0.05f, 0.61f, 0.18f, true,
                        -0.314f, -0.3695f, 0.014f);
                }
                break;

            case "bathroomcabinet":
                k.Span("Plinth", -0.41f, 0.41f, 0f, 0.09f, -0.14f, 0.18f, "dark");
                k.Span("Cabinet carcass", -0.425f, 0.425f, 0.09f, 1.29f, -0.18f, 0.2f, "cabinet");
                k.Span("Cornice", -0.44f, 0.44f, 1.29f, 1.31f, -0.21f, 0.21f, "cabinet");
                k.Span("Top trim", -0.455f, 0.455f, 1.31f, 1.35f, -0.225f, 0.225f, "cabinet");
                foreach (int side in Sides)
                {
                    // With panels 2, Shaker adds a middle rail at (0.1 + 1.28) / 2 = 0.69, running
                    // 0.66 to 0.72.
                    Shaker(k, "Cupboard door", side * 0.42f, side * 0.003f,
                        0.1f, 1.28f, -0.204f, 0.06f, 2);
                    Handle(k, side * 0.05f, 0.7f, 0.2f, true,
                        -0.204f, -0.2595f, 0.014f);
                }
                break;

            case "fridge":
                k.Span("Refrigerator", -0.41f, 0.41f, 0.06f, 1.86f, -0.28f, 0.3f, "painted");
                k.Span("Refrigerator back", -0.36f, 0.36f, 0.06f, 1.86f, 0.3f, 0.35f, "painted");
                // Rounded back corners at x ±0.36 fill the gap left by the narrower 0.72 back
                // block.
                foreach (int side in Sides)
                    k.Rod("Refrigerator corner", side * 0.36f, 0.96f, 0.3f, 0.1f, 1.8f, "painted");
                // Each door gets a flat front plus a rod on each edge spanning its full height,
                // centred at (c0 + c1) / 2.
                foreach ((string name, float c0, float c1) in new[]
                    { ("Freezer door", 1.375f, 1.845f), ("Fridge door", 0.075f, 1.355f) })
                {
                    k.Span(name, -0.36f, 0.36f, c0, c1, -0.38f, -0.28f, "painted");
                    foreach (int side in Sides)
                        k.Rod(name + " edge", side * 0.36f, (c0 + c1) * 0.5f, -0.33f, 0.1f, c1 - c0, "painted");
                }
                // Both pulls are vertical at x 0.27: a 0.4 long one on the fridge door at y 1 and
                // a 0.16 long one on the freezer door at 1.5; posts run 0.035 from centre -0.415
                // back to -0.38.
                Handle(k, 0.27f, 1f, 0.4f, true, -0.38f, -0.43f, 0.03f);
                Handle(k, 0.27f, 1.5f, 0.16f, true, -0.38f, -0.43f, 0.03f);
                k.Span("Badge", -0.07f, 0.07f, 1.75f, 1.77f, -0.386f, -0.38f, "chrome");
                k.Span("Kick plate", -0.38f, 0.38f, 0.02f, 0.075f, -0.26f, 0.28f, "dark");
                // Four feet at x ±0.32 and z -0.22 or 0.26, from the nested loop over Sides and
                // the two depths.
                foreach (int side in Sides)
                    foreach (float z in new[] { -0.22f, 0.26f })
                        k.Rod("Foot", side * 0.32f, 0.03f, z, 0.05f, 0.06f, "chrome");
                break;

            case "oven":
                k.Span("Plinth", -0.42f, 0.42f, 0f, 0.07f, -0.3f, 0.33f, "dark");
                k.Span("Oven body", -0.44f, 0.44f, 0.07f, 0.89f, -0.33f, 0.35f, "painted");
                k.Span("Hob", -0.46f, 0.46f, 0.89f, 0.95f, -0.37f, 0.37f, "metal");
                // The two loops give four burners at (±0.22, ±0.17); each gets a crossed pair of
                // 0.2 long pan supports centred on it.
                foreach (int side in Sides)
                    foreach (int forward in Sides)
                    {
                        float x0 = side * 0.22f, z0 = forward * 0.17f;
                        k.Rod("Burner", x0, 0.954f, z0, 0.15f, 0.008f, "dark");
                        k.Rod("Burner cap", x0, 0.9585f, z0, 0.08f, 0.005f, "metal");
                        k.Span("Pan support", x0 - 0.1f, x0 + 0.1f, 0.95f, 0.961f,
                            z0 - 0.006f, z0 + 0.006f, "dark");
                        k.Span("Pan support", x0 - 0.006f, x0 + 0.006f, 0.95f, 0.961f,
                            z0 - 0.1f, z0 + 0.1f, "dark");
                    }
                // (i - 1.5) × 0.18 spaces the four knobs evenly at x -0.27, -0.09, 0.09 and 0.27.
                for (int i = 0; i < 4; i++)
                    k.Rod("Control knob", (i - 1.5f) * 0.18f, 0.815f, -0.36f, 0.05f, 0.066f, "chrome", 'z');
                k.Span("Oven door", -0.4f, 0.4f, 0.12f, 0.71f, -0.37f, -0.33f, "painted");
                k.Span("Oven window", -0.28f, 0.28f, 0.28f, 0.6f, -0.372f, -0.369f, "dark");
                // A horizontal bar across the door top; posts span 0.045 from centre -0.43 back to
                // the door face at -0.37.
                Handle(k, 0f, 0.665f, 0.62f, false, -0.37f, -0.445f, 0.03f);
                break;

            case "kitchenisland":
                // The plinth's back edge is 0.03 inside the carcass back at 0.25.
                k.Span("Plinth", -0.9f, 0.9f, 0f, 0.1f, -0.31f, 0.25f - 0.03f, "dark");
                k.Span("Island carcass", -0.925f, 0.925f, 0.1f, 0.9f, -0.36f, 0.25f, "cabinet");
                k.Span("Back panel", -0.925f, 0.925f, 0.06f, 0.9f, 0.25f, 0.27f, "cabinet");
                foreach (int side in Sides)
                    k.Span("End panel", side * 0.925f, side * 0.965f, 0f, 0.9f, -0.4f, 0.4f, "cabinet");
                k.Span("Island counter", -0.99f, 0.99f, 0.9f, 0.98f, -0.48f, 0.48f, "worktop");
                // In these tuples x0 and x1 are x extents across the island. handleSide puts the
                // door pull on the right edge, or on the left for the last bay.
                foreach ((float x0, float x1, int handleSide) in new[]
                    { (-0.915f, -0.31f, 1), (-0.3f, 0.3f, 1), (0.31f, 0.915f, -1) })
                {
                    // Drawer fronts are single flat spans here, not Shaker panels, each using its
                    // bay's full x extent.
                    k.Span("Drawer front", x0, x1, 0.745f, 0.88f, -0.35f - 0.032f, -0.36f, "cabinet");
                    Handle(k, (x0 + x1) * 0.5f, 0.8125f, 0.26f, false,
                        -0.35f - 0.032f, -0.43f, 0.014f);
                    Shaker(k, "Cupboard door", x0, x1, 0.11f, 0.735f, -0.35f - 0.032f);
                    // The door pull goes 0.06 in from the edge that handleSide names, so the outer
                    // bays' pulls face the centre.
                    Handle(k, handleSide > 0 ? x1 - 0.06f : x0 + 0.06f, 0.6f, 0.18f, true,
                        -0.35f - 0.032f, -0.43f, 0.014f);
                }
                break;

            case "diningstool":
                // Four legs at (±0.18, ±0.18) from the two nested loops.
                foreach (int side in Sides)
                    foreach (int forward in Sides)
                        k.Rod("Leg", side * 0.18f, 0.335f, forward * 0.18f, 0.045f, 0.67f, "wood");
                foreach (int side in Sides)
                {
                    // Front and back footrests sit at 0.22 and the side ones at 0.30, so the
                    // crossing rails never meet at one height.
                    k.Span("Footrest", -0.18f, 0.18f, 0.22f, 0.245f, side * 0.168f, side * 0.192f, "wood");
                    k.Span("Footrest", side * 0.168f, side * 0.192f, 0.30f, 0.325f, -0.18f, 0.18f, "wood");
                }
                // The cushion is 0.05 narrower and sits on the seat top.
                k.Cylinder("Seat", 0f, 0.695f, 0f, 0.55f, 0.025f, 0.55f, "wood");
                k.Cylinder("Seat cushion", 0f, 0.735f, 0f, 0.5f, 0.015f, 0.5f, "fabric");
                break;

            case "bath":
                // Two Ring shells: a thin painted skirt outside and a thicker ceramic shell
                // inside, both rounded about x ±0.465.
                Ring(k, "Bath skirt", "painted", 0.475f, 0.02f, 0.14f, 0.605f);
                Ring(k, "Bath shell", "ceramic", 0.455f, 0.05f, 0.17f, 0.62f);
                // A rectangle plus a disc at each end rounds the bath floor; the discs are centred
                // on x ±0.465, where Ring rounds its ends.
                k.Span("Bath floor", -0.465f, 0.465f, 0.17f, 0.22f, -0.43f, 0.43f, "ceramic");
                foreach (int side in Sides)
                    k.Cylinder("Bath floor", side * 0.465f, 0.195f, 0f, 0.86f, 0.025f, 0.86f, "ceramic");
                k.Span("Bath base", -0.465f, 0.465f, 0.14f, 0.17f, -0.47f, 0.47f, "painted");
                foreach (int side in Sides)
                    k.Cylinder("Bath base", side * 0.465f, 0.155f, 0f, 0.94f, 0.015f, 0.94f, "painted");
                // One foot per corner at x ±0.62, z ±0.3: a rod with a ball below it.
                foreach (int end in Sides)
                    foreach (int z in Sides)
                    {
                        k.Rod("Bath foot", end * 0.62f, 0.12f, z * 0.3f, 0.05f, 0.08f, "chrome");
                        k.Ball("Bath foot", end * 0.62f, 0.045f, z * 0.3f, 0.09f, 0.09f, 0.09f, "chrome");
                    }
                // The tap stands at the left end, x -0.885, with its spout running along x towards
                // the middle.
                k.Rod("Bath tap", -0.885f, 0.74f, 0f, 0.045f, 0.24f, "chrome");
                k.Rod("Bath tap lever", -0.885f, 0.87f, 0f, 0.03f, 0.02f, "chrome");
                k.Rod("Bath spout", -0.82f, 0.8f, 0f, 0.03f, 0.13f, "chrome", 'x');
                break;

            case "shower":
                // The tray stops at z 0.41, where the tiled back wall begins, so the two parts
                // meet without overlapping.
                k.Span("Shower tray", -0.465f, 0.465f, 0f, 0.07f, -0.465f, 0.465f - 0.055f, "ceramic");
                k.Rod("Shower drain", 0f, 0.0715f, -0.03f, 0.1f, 0.003f, "chrome");
                k.Span("Shower back", -0.465f, 0.465f, 0.07f, 2.225f, 0.465f - 0.055f, 0.47f, "tile");
                // The glass ends at z 0.39, and the chrome channel covers 0.39 to 0.41 up to the
                // wall.
                k.Span("Shower screen", 0.447f, 0.455f, 0.07f, 2f, -0.32f, 0.465f - 0.075f, "glass");
                k.Span("Screen channel", 0.444f, 0.458f, 0.07f, 2f, 0.465f - 0.075f, 0.465f - 0.055f, "chrome");
                // A 1.48 long riser centred at 1.31 spans about 0.57 to 2.05, and the brackets at
                // 0.6 and 2.02 fall inside that span.
                k.Rod("Shower riser", 0f, 1.31f, 0.385f, 0.03f, 1.48f, "chrome");
                foreach (float bracket in new[] { 0.6f, 2.02f })
                    k.Rod("Riser bracket", 0f, bracket, 0.4f, 0.035f, 0.02f, "chrome", 'z');
                k.Span("Riser slider", -0.025f, 0.025f, 1.33f, 1.38f, 0.465f - 0.095f, 0.465f - 0.065f, "chrome");
                k.Rod("Hand shower", 0f, 1.42f, 0.465f - 0.112f, 0.035f, 0.22f, "chrome");
                k.Rod("Shower arm", 0f, 2.1f, 0.34f, 0.025f, 0.14f, "chrome", 'z');
                k.Cylinder("Shower head", 0f, 2.08f, 0.27f, 0.24f, 0.012f, 0.24f, "chrome");
                k.Rod("Shower valve", 0f, 1f, 0.375f, 0.05f, 0.3f, "chrome", 'x');
                foreach (int kSide in Sides)
                    k.Rod("Valve knob", kSide * 0.175f, 1f, 0.37f, 0.065f, 0.05f, "chrome", 'x');
                break;

            case "mirror":
                // The frame ends at z 0.0125, where the slips and glass begin; the moulding stands
                // proud to 0.037.
                k.Span("Mirror frame", -0.4f, 0.4f, -0.53f, 0.53f, -0.0225f, 0.0125f, "wood");
                foreach (int side in Sides)
                {
                    // The nested rectangles share edges: moulding from 0.34 to 0.41 wide, slip
                    // from 0.325 to 0.34, then glass inside 0.325 (and 0.47, 0.455 vertically).
                    k.Span("Mirror moulding", -0.41f, 0.41f, side * 0.47f, side * 0.54f, -0.0225f, 0.037f, "wood");
                    k.Span("Mirror moulding", side * 0.34f, side * 0.41f, -0.47f, 0.47f, -0.0225f, 0.037f, "wood");
                }
                foreach (int side in Sides)
                {
                    k.Span("Mirror slip", -0.34f, 0.34f, side * 0.455f, side * 0.47f, 0.0125f, 0.033f, "brass");
                    k.Span("Mirror slip", side * 0.325f, side * 0.34f, -0.455f, 0.455f, 0.0125f, 0.033f, "brass");
                }
                k.Span("Mirror glass", -0.325f, 0.325f, -0.455f, 0.455f, 0.0125f, 0.03f, "mirror");
                break;

            case "towelrack":
                // The towel rack is centred on y 0, with wall brackets at z -0.084 and arms
                // reaching forward to the rail at 0.04.
                foreach (int zSide in Sides)
                    k.Rod("Wall bracket", zSide * 0.35f, 0f, -0.084f, 0.06f, 0.012f, "chrome", 'z');
                foreach (int zSide in Sides)
                    k.Rod("Bracket arm", zSide * 0.35f, 0f, -0.019f, 0.022f, 0.118f, "chrome", 'z');
                k.Rod("Towel rail", 0f, 0f, 0.04f, 0.035f, 0.76f, "chrome", 'x');
                // The towel's y bands follow on without gaps: folded part to -0.4, navy stripe to
                // -0.43, folded part to -0.495.
                k.Span("Folded towel", -0.24f, 0.24f, -0.4f, -0.005f, 0.0675f, 0.0925f, "fabric");
                k.Span("Towel stripe", -0.24f, 0.24f, -0.43f, -0.4f, 0.0675f, 0.0925f, "fabric navy");
                k.Span("Folded towel", -0.24f, 0.24f, -0.495f, -0.43f, 0.0675f, 0.0925f, "fabric");
                k.Span("Towel back", -0.24f, 0.24f, -0.3f, -0.005f, 0.005f, 0.02f, "fabric");
                k.Rod("Towel fold", 0f, 0f, 0.04f, 0.06f, 0.48f, "fabric", 'x');
                break;

            case "patiotable":
                foreach (int side in Sides)
                    foreach (int front in Sides)
                        k.Box("Leg", side * 0.57f, 0.38f, front * 0.34f, 0.06f, 0.76f, 0.06f, "wood");
                foreach (int side in Sides)
                {
                    k.Span("Apron", -0.54f, 0.54f, 0.66f, 0.76f,
                        side * 0.325f, side * 0.355f, "wood");
                    k.Span("Apron", side * 0.555f, side * 0.585f, 0.66f, 0.76f,
                        -0.31f, 0.31f, "wood");
                }
                // Boards centred at (i - 3) × 0.19 run from -0.57 to 0.57; each is 0.17 wide, so
                // neighbours have 0.02 gaps and the outer edges reach ±0.655.
                for (int i = 0; i < 7; i++)
                    k.Span("Table board", (i - 3) * 0.19f - 0.085f, (i - 3) * 0.19f + 0.085f,
                        0.76f, 0.8f, -0.405f, 0.405f, "wood");
                // End boards of 1.32 length cover the board ends at z ±0.405 to ±0.435.
                foreach (int side in Sides)
                    k.Span("Table end", -0.66f, 0.66f, 0.76f, 0.8f,
                        side * 0.405f, side * 0.435f, "wood");
                break;

            case "lounger":
                Lounger(k);
                break;

            case "pergola":
                // Four posts at (±1.32, ±1.32), each 2.5 tall and centred at 1.25, on a stone pad.
                foreach (int side in Sides)
                    foreach (int end in Sides)
                    {
                        k.Box("Pergola post", side * 1.32f, 1.25f, end * 1.32f,
                            0.13f, 2.5f, 0.13f, "wood");
                        k.Span("Post base", side * 1.32f - 0.1f, side * 1.32f + 0.1f,
                            0f, 0.06f, end * 1.32f - 0.1f, end * 1.32f + 0.1f, "stone");
                        // Braces sit 0.24 inside each post along z and are tilted ±45° by -end, so
                        // both ends of a beam lean in towards their post.
                        k.Box("Pergola brace", side * 1.32f, 2.275f, end * 1.08f,
                            0.07f, 0.495f, 0.07f, "wood", -end * 45f, 0f, 0f);
                    }
                foreach (int side in Sides)
                    k.Box("Pergola beam", side * 1.32f, 2.55f, 0f, 0.16f, 0.2f, 3.05f, "wood");
                // Nine slats at (i - 4) × 0.36 run from z -1.44 to 1.44 across the two beams.
                for (int i = 0; i < 9; i++)
                    k.Box("Pergola roof slat", 0f, 2.69f, (i - 4) * 0.36f, 3.1f, 0.12f, 0.07f, "wood");
                break;

            case "flowerbox":
                foreach (int side in Sides)
                    foreach (int front in Sides)
                        k.Span("Planter post", side * 0.64f, side * 0.7f,
                            0f, 0.5f, front * 0.27f, front * 0.33f, "wood");
                // Two tiers of boards per side: 0.04 to 0.26 and 0.27 to 0.49.
                for (int tier = 0; tier < 2; tier++)
                    foreach (int side in Sides)
                    {
                        k.Span("Planter board", -0.64f, 0.64f,
                            0.04f + tier * 0.23f, 0.26f + tier * 0.23f,
                            side * 0.3f, side * 0.32f, "wood");
                        k.Span("Planter board", side * 0.66f, side * 0.68f,
                            0.04f + tier * 0.23f, 0.26f + tier * 0.23f, -0.27f, 0.27f, "wood");
                    }
                foreach (int side in Sides)
                {
                    k.Span("Planter cap", -0.71f, 0.71f, 0.5f, 0.54f, side * 0.27f, side * 0.34f, "wood");
                    k.Span("Planter cap", side * 0.64f, side * 0.71f, 0.5f, 0.54f, -0.27f, 0.27f, "wood");
                }
                k.Span("Planter soil", -0.64f, 0.64f, 0.38f, 0.51f, -0.27f, 0.27f, "soil");
                // Four foliage balls step 0.32 along x and alternate z ±0.08 so the row looks
                // staggered.
                for (int i = 0; i < 4; i++)
                    k.Ball("Foliage", -0.48f + i * 0.32f, 0.53f, i % 2 == 0 ? -0.08f : 0.08f,
                        0.3f, 0.14f, 0.24f, "leaf");
                for (int i = 0; i < 7; i++)
                {
                    float stemX = -0.54f + i * 0.18f, stemZ = i % 2 == 0 ? 0.07f : -0.07f;
                    // i % 3 cycles the colours over the seven flowers as flower, yellow, white,
                    // flower, yellow, white, flower.
                    string petals = (i % 3) switch
                    {
                        0 => "flower",
                        1 => "flower yellow",
                        _ => "flower white",
                    };
                    k.Rod("Stem", stemX, 0.65f, stemZ, 0.016f, 0.3f, "leaf");
                    k.Ball("Flower", stemX, 0.84f, stemZ, 0.12f, 0.12f, 0.12f, petals);
                    // Each centre is set 0.05 towards -z; yellow flowers get a soil-coloured
                    // centre so it still stands out.
                    k.Ball("Flower centre", stemX, 0.84f, stemZ - 0.05f, 0.045f, 0.045f, 0.03f,
                        petals == "flower yellow" ? "soil" : "flower yellow");
                }
                break;

            case "birdbath":
                k.Span("Bird bath base", -0.2f, 0.2f, 0f, 0.06f, -0.2f, 0.2f, "sandstone");
                k.Rod("Stone pedestal", 0f, 0.1f, 0f, 0.26f, 0.08f, "sandstone");
                k.Rod("Stone pedestal", 0f, 0.42f, 0f, 0.15f, 0.56f, "sandstone");
                k.Ball("Pedestal bulge", 0f, 0.4f, 0f, 0.21f, 0.16f, 0.21f, "sandstone");
                k.Rod("Pedestal capital", 0f, 0.74f, 0f, 0.24f, 0.08f, "sandstone");
                k.Rod("Bird bath bowl", 0f, 0.80f, 0f, 0.56f, 0.04f, "sandstone");
                k.Rod("Bird bath bowl", 0f, 0.865f, 0f, 0.78f, 0.09f, "sandstone");
                {
                    // Twelve boxes at 30° steps ring the bowl; each is 0.78 × tan(15°), about
                    // 0.209 long, the side of a twelve-sided ring around a width of 0.78, and is
                    // turned by i × 30° in step with its heading.
                    const float radius = 0.365f, taper = MathF.PI / 12f;
                    for (int i = 0; i < 12; i++)
                    {
                        float heading = i * MathF.PI / 6f;
                        k.Box("Bird bath rim", radius * MathF.Cos(heading), 0.928f,
                            radius * MathF.Sin(heading), 0.05f, 0.036f, 0.78f * MathF.Tan(taper), "sandstone",
                            0f, -i * 30f, 0f);
                    }
                }
                // The water disc sits at 0.9225, under the rim boxes centred at 0.928.
                k.Rod("Water surface", 0f, 0.9225f, 0f, 0.7f, 0.025f, "water");
                break;

            case "gardenpath":
                k.Span("Path bed", -0.415f, 0.415f, 0f, 0.015f, -0.865f, 0.865f, "gravel");
                // Slabs centred at z -0.66, -0.22, 0.22 and 0.66 are 0.4 long with 0.04 gaps,
                // alternating stone and sandstone.
                for (int i = 0; i < 4; i++)
                    k.Span("Paving slab", -0.405f, 0.405f, 0.015f, 0.05f,
                        (i - 1.5f) * 0.44f - 0.2f, (i - 1.5f) * 0.44f + 0.2f,
                        i % 2 == 0 ? "stone" : "sandstone");
                break;

            case "curtains":
                // Two gathered pieces hanging from a pole with a finial at each end.
                k.Rod("Curtain pole", 0f, 0.8f, 0.025f, 0.028f, 1.76f, "metal", 'x');
                foreach (int side in Sides)
                    k.Ball("Pole finial", side * 0.9025f, 0.8f, 0.025f,
                        0.035f, 0.035f, 0.035f, "metal");
                foreach (int side in Sides)
                {
                    // Each half gets its own named group placed at x ±0.43; Bounds adds a part's
                    // group offset when it works out the box, so the parts below use local
                    // positions.
                    k.Group(side < 0 ? "CurtainLeft" : "CurtainRight", side * 0.43f, 0f, 0f);
                    k.Drape("Fabric pleat", 0f, 0f, 0.0125f, 0.842f, 1.56f, 0.06f, "fabric linen");
                    k.Span("Curtain heading", -0.421f, 0.421f, 0.7f, 0.78f,
                        -0.0175f, 0.0425f, "fabric linen");
                    // i takes 0, 2, 4 and 6, giving four rings per half at local x -0.3675,
                    // -0.1575, 0.0525 and 0.2625.
                    for (int i = 0; i < 8; i += 2)
                        k.Rod("Curtain ring", (i - 3.5f) * 0.105f, 0.8f, 0.025f, 0.035f, 0.012f, "metal", 'x');
                    k.Root();
                }
                break;

            case "blinds":
                // A header, then fourteen slats tilted 15 degrees in their own group.
                k.Span("Blind header", -0.825f, 0.825f, 0.62f, 0.7f,
                    -0.04f, 0.04f, "enamel");
                // The group is anchored at y 0.62, level with the header's bottom edge.
                k.Group("BlindSlats", 0f, 0.62f, 0f);
                // Local slat positions step down 0.09 from the group's origin; each slat is 0.095
                // tall, so neighbours overlap by 0.005 before their tilt.
                for (int i = 0; i < 14; i++)
                    k.Box("Blind slat", 0f, -i * 0.09f, 0f, 1.6f, 0.095f,
                        0.035f, "wood", -15f, 0f, 0f);
                // Two tapes at x ±0.55, each with a strip on both faces (z ±0.031) running 1.2
                // down from the group origin.
                foreach (int side in Sides)
                    foreach (int face in Sides)
                        k.Span("Blind tape", side * 0.55f - 0.012f, side * 0.55f + 0.012f,
                            -1.2f, 0f, face * 0.031f - 0.002f, face * 0.031f + 0.002f, "fabric");
                // The bottom bar, cord and pull are placed after Root, outside the slat group.
                k.Root();
                k.Span("BlindBottom", -0.81f, 0.81f, -0.65f, -0.59f,
                    -0.0225f, 0.0225f, "enamel");
                k.Rod("Blind cord", 0.76f, 0.16f, 0.033f, 0.004f, 0.92f, "fabric");
                k.Ball("Cord pull", 0.76f, -0.31f, 0.03f, 0.02f, 0.03f, 0.02f, "wood");
                break;

            default:
                // Any key without a case ends here rather than returning an empty model.
                throw new ArgumentOutOfRangeException(nameof(key), key, "Unknown furnishing model");
        }
        // The finished model is whatever the kit has gathered for this case.
        return k.Model;
    }

    // A cabinet's plinth and box, shared by the cupboard/counter/sink stack.
    private static void Carcass(FurnitureKit k, float half, float top, float front, float back)
    {
        // The plinth is inset 0.015 at each end, 0.05 behind the front and 0.02 short of the back,
        // so only the carcass shows at its edges.
        k.Span("Plinth", -half + 0.015f, half - 0.015f, 0f, 0.1f, -front + 0.05f, back - 0.02f, "dark");
        k.Span("Cabinet carcass", -half, half, 0.1f, top, -front, back, "cabinet");
    }

    // A shaker panel door (or drawer front): a face proud of its rails by the
    // jib, a flush frame band and a centre rail per extra panel.
    private static void Shaker(FurnitureKit k, string name, float x0, float x1,
        float y0, float y1, float front, float rail = 0.06f, int panels = 1)
    {
        // Callers mirror doors by multiplying both edges by side; the swap keeps x0 as the smaller
        // value so the rail offsets below point inwards.
        if (x0 > x1)
            (x0, x1) = (x1, x0);
        // The face sits jib (0.007) forward of the frame band and its front is 0.024 out from
        // front.
        const float jib = 0.007f;
        k.Span(name, x0, x1, y0, y1, front + jib, front + 0.024f, "cabinet");
        // Four frame strips form a border rail wide: two full-height stiles, then top and bottom
        // rails between them.
        k.Span(name + " frame", x0, x0 + rail, y0, y1, front, front + jib, "cabinet");
        k.Span(name + " frame", x1 - rail, x1, y0, y1, front, front + jib, "cabinet");
        k.Span(name + " frame", x0 + rail, x1 - rail, y0, y0 + rail, front, front + jib, "cabinet");
        k.Span(name + " frame", x0 + rail, x1 - rail, y1 - rail, y1, front, front + jib, "cabinet");
        for (int i = 1; i < panels; i++)
        {
            // Extra panels split the height evenly: i / panels of the way up, with a rail centred
            // on each split.
            float split = y0 + (y1 - y0) * i / panels;
            k.Span(name + " frame", x0 + rail, x1 - rail, split - rail * 0.5f, split + rail * 0.5f,
                front, front + jib, "cabinet");
        }
    }

    // A bar pull: a grip rod and a post at each end reaching back to the door.
    private static void Handle(FurnitureKit k, float x, float y, float length, bool vertical,
        float door, float front, float d = 0.014f)
    {
        // The grip rod is centred half its diameter forward of front.
        float centre = front + d * 0.5f;
        // Posts stand 0.022 in from each end of the grip; with length 0.3 they sit at ±0.128.
        float reach = length * 0.5f - 0.022f;
        k.Rod("Handle", x, y, centre, d, length, "chrome", vertical ? 'y' : 'x');
        // Each post is centred halfway between door and grip and is door - centre long, so it
        // bridges exactly that gap.
        foreach (int end in Sides)
            k.Rod("Handle post", vertical ? x : x + end * reach, vertical ? y + end * reach : y,
                (door + centre) * 0.5f, d * 0.8f, door - centre, "chrome", 'z');
    }

    // An inset basin - floor, walls, drain - with the tap rising from its back edge.
    private static void Basin(FurnitureKit k, float width, float depth, float height, string m)
    {
        // wall is half the 0.05 thickness given to the side and rim boxes, so offsetting them by
        // width / 2 - wall keeps their outer faces at ±width / 2.
        const float wall = 0.025f;
        // The floor is 0.08 smaller than the bowl on each axis and sits 0.1625 to 0.1175 below
        // height.
        k.Span("Basin floor", -(width - 0.08f) * 0.5f, (width - 0.08f) * 0.5f,
            height - 0.1625f, height - 0.1175f, -(depth - 0.08f) * 0.5f, (depth - 0.08f) * 0.5f, m);
        foreach (int side in Sides)
        {
            // Sides and rims are 0.17 tall, centred 0.06 below height; the rims take the full
            // width, the sides the full depth.
            k.Box("Basin side", side * (width * 0.5f - wall), height - 0.06f,
                0f, 0.05f, 0.17f, depth, m);
            k.Box("Basin rim", 0f, height - 0.06f, side * (depth * 0.5f - wall),
                width, 0.17f, 0.05f, m);
        }
        // The tap mount, stem and spout all sit near z = depth / 2, the basin's back edge.
        k.Span("Tap mount", -0.035f, 0.035f, height - 0.04f, height + 0.03f,
            depth * 0.5f - 0.01f, depth * 0.5f + 0.0575f, "chrome");
        k.Cylinder("Tap stem", 0f, height + 0.13f, depth * 0.5f + 0.04f, 0.035f, 0.13f, 0.035f, "chrome");
        k.Box("Tap spout", 0f, height + 0.25f, depth * 0.5f - 0.065f,
            0.05f, 0.04f, 0.23f, "chrome");
        // The drain disc lies 0.0045 above the floor top (height - 0.1175).
        k.Cylinder("Drain", 0f, height - 0.113f, 0f, 0.055f, 0.003f, 0.055f, "chrome");
    }

    // One of the bath's shells: straight long sides and a rounded end at each
    // side drawn as nine facet boxes.
    private static void Ring(FurnitureKit k, string name, string m, float r, float t, float y0, float y1)
    {
        // Facets step by 2 × π/16 = 22.5°, so i = -4 to 4 gives nine facets covering a half turn
        // at each end.
        float corner = MathF.PI / 16f;
        float tan = MathF.Tan(corner);
        float inner = r - t * 0.5f;
        // The straight sides stop where the end facets begin: for r 0.475, tan(11.25°) ≈ 0.199 and
        // reach = 0.465 - 0.0945 ≈ 0.3705.
        float reach = 0.465f - r * tan;
        // Straight sides run along x at z ±r to ±(r - t); for the skirt that is 0.475 to 0.455.
        foreach (int end in Sides)
            k.Span(name, -reach, reach, y0, y1, end * r, end * (r - t), m);
        foreach (int end in Sides)
            for (int i = -4; i <= 4; i++)
            {
                // Each facet's centre is inner (r - t/2) from the end's centre at x ±0.465, it is
                // 2r·tan(11.25°) long so neighbours meet, and it turns by i × 22.5° to follow its
                // heading.
                float heading = i * 2 * corner;
                k.Box(name, end * (0.465f + inner * MathF.Cos(heading)), (y0 + y1) * 0.5f,
                    inner * MathF.Sin(heading), t, y1 - y0, 2 * r * tan, m,
                    0f, -end * i * 90f / 4f, 0f);
            }
    }

    // A slatted deck lounger: side rails on four legs, a seat cushion, and a
    // backrest tilted by 50 degrees on props.
    private static void Lounger(FurnitureKit k)
    {
        // rake is -50° in radians; (byC, bzC) = (sin 50°, cos 50°) ≈ (0.766, 0.643) runs along the
        // tilted back, and (byF, bzF) ≈ (-0.643, 0.766) is the perpendicular used to shift the
        // backrest rails.
        const float rake = -50f * MathF.PI / 180f;
        (float byC, float bzC) = (-MathF.Sin(rake), MathF.Cos(rake));
        (float byF, float bzF) = (-MathF.Cos(rake), -MathF.Sin(rake));
        foreach (int end in Sides)
        {
            // Side rails at x ±0.37 run 1.81 along z, with legs under them near each end.
            k.Box("Lounger side rail", end * 0.37f, 0.3f, -0.025f, 0.06f, 0.1f, 1.81f, "teak");
            foreach (float z in new[] { -0.86f, 0.81f })
                k.Box("Lounger leg", end * 0.37f, 0.125f, z, 0.06f, 0.25f, 0.06f, "teak");
            // The props stand at x ±0.32, under the tilted backrest.
            k.Box("Backrest prop", end * 0.32f, 0.595f, 0.78f,
                0.04f, 0.49f, 0.04f, "teak");
            // The rail is nudged 0.015 along the perpendicular: y 0.73 - 0.0096 ≈ 0.7204, z 0.61 +
            // 0.0115 ≈ 0.6215.
            k.Box("Backrest rail", end * 0.385f, 0.73f + byF * 0.015f, 0.61f + bzF * 0.015f,
                0.03f, 0.06f, 0.82f, "teak", -50f);
        }
        foreach (float z in new[] { -0.9f, 0.34f, 0.85f })
            k.Box("Lounger cross rail", 0f, 0.3f, z, 0.68f, 0.1f, 0.06f, "teak");
        // The seat cushion covers z -0.905 to 0.345 at height 0.39.
        k.Box("Seat cushion", 0f, 0.39f, -0.28f, 0.72f, 0.09f, 1.25f, "fabric navy");
        // Seven stripes at 0.16 steps; each is 0.004 wider and taller than the cushion so it shows
        // on the surface.
        for (int i = -3; i <= 3; i++)
            k.Box("Seat cushion stripe", 0f, 0.39f, -0.28f + i * 0.16f,
                0.724f, 0.094f, 0.08f, "fabric");
        // The back cushion tilts by the same -50° as its rails.
        k.Box("Back cushion", 0f, 0.73f, 0.61f, 0.74f, 0.09f, 0.83f, "fabric navy", -50f);
        // Stripes are stepped along (byC, bzC) so they follow the tilted cushion: i = 1 sits at y
        // ≈ 0.8526, z ≈ 0.7128.
        for (int i = -2; i <= 2; i++)
            k.Box("Back cushion stripe", 0f, 0.73f + byC * i * 0.16f, 0.61f + bzC * i * 0.16f,
                0.744f, 0.094f, 0.08f, "fabric", -50f);
    }

    // The folded curtain mesh: a front and a back face of uneven folds, joined
    // by side and top/bottom edges.
    internal static FurnMesh DrapeMesh(int folds = 6, float thickness = 0.2f)
    {
        // bounds holds each fold's starting edge; every fold adds 1 + 0.45·sin(...), at least
        // 0.55, so the edges always increase.
        float[] bounds = new float[folds + 1];
        var depths = new float[folds];
        for (int f = 0; f < folds; f++)
        {
            bounds[f + 1] = bounds[f] + 1 + 0.45f * MathF.Sin(f * 2.3f + 0.7f);
            // The middle fold (folds / 2) gets the full depth 1; the others range from 0.6 to 1.
            depths[f] = f == folds / 2 ? 1f : 0.6f + 0.4f * MathF.Abs(MathF.Sin(f * 1.7f + 0.4f));
        }
        // Dividing by the last edge maps the folds onto 0 to 1 across; bounds[0] stays 0.
        for (int f = 1; f <= folds; f++)
            bounds[f] /= bounds[folds];

        // Each fold is sampled at ten points; Phase is the position within its fold, from 0 to
        // 0.9.
        var across = new List<(float Across, int Fold, float Phase)>();
        for (int f = 0; f < folds; f++)
            for (int s = 0; s < 10; s++)
                across.Add((bounds[f] + (bounds[f + 1] - bounds[f]) * s / 10f, f, s / 10f));
        // A closing sample at 1 ends the last fold, so the default six folds give 61 columns.
        across.Add((1f, folds - 1, 1f));
        int columns = across.Count;

        var v = new List<float>();
        var uv = new List<float>();
        var tris = new List<int>();

        // Builds a 9-row grid for one face, rows at t = j / 8 from top to bottom, and returns the
        // vertex index of each cell.
        int[,] BuildFace(bool front)
        {
            int[,] indices = new int[columns, 9];
            for (int i = 0; i < columns; i++)
                for (int j = 0; j < 9; j++)
                {
                    float a = across[i].Across;
                    float t = j / 8f;
                    // The back face is the front pushed thickness further towards -z, keeping the
                    // two faces parallel.
                    float sag = Sag(i, t, across, depths, thickness) - (front ? 0f : thickness);
                    // x runs -0.5 to 0.5, y from 0.5 at the top row down to -0.5, and uv maps
                    // across to u and top to bottom to v from 1 to 0.
                    indices[i, j] = Vertex(a - 0.5f, 0.5f - t, sag, a, 1f - t, v, uv);
                }
            // Neighbouring columns and rows form quads; the hint (0, 0, ±1) makes the front face
            // +z and the back face -z.
            for (int i = 0; i + 1 < columns; i++)
                for (int j = 0; j + 1 < 9; j++)
                    Quad(indices[i, j], indices[i + 1, j], indices[i + 1, j + 1], indices[i, j + 1],
                        0f, 0f, front ? 1f : -1f, v, tris);
            return indices;
        }

        // The front face must be built first and the back second, because the edge quads below
        // index both grids.
        int[,] front = BuildFace(true);
        int[,] back = BuildFace(false);

        // The side edges (first and last column), with outward normals.
        for (int j = 0; j + 1 < 9; j++)
            foreach ((int column, float normal) in new[] { (0, -1f), (columns - 1, 1f) })
            {
                // Overlay copies each face vertex, so the side strips get their own vertices
                // instead of sharing the faces'; column 0 faces -x and the last column +x.
                Quad(Overlay(front[column, j], v, uv), Overlay(front[column, j + 1], v, uv),
                    Overlay(back[column, j + 1], v, uv), Overlay(back[column, j], v, uv),
                    normal, 0f, 0f, v, tris);
            }

        // The top and bottom edges.
        for (int i = 0; i + 1 < columns; i++)
            foreach ((int row, float end) in new[] { (0, 1f), (8, -1f) })
            {
                // Row 0 is the top (y 0.5) with an upward hint, row 8 the bottom with a downward
                // one.
                int a0 = Overlay(front[i, row], v, uv), a1 = Overlay(front[i + 1, row], v, uv);
                int b0 = Overlay(back[i + 1, row], v, uv), b1 = Overlay(back[i, row], v, uv);
                Quad(a0, a1, b0, b1, 0f, end, 0f, v, tris);
            }

        // Positions are flat x, y, z triples, uvs u, v pairs and triangles index triples.
        return new FurnMesh(v.ToArray(), tris.ToArray(), uv.ToArray());
    }

    // The drape's depth at a column and height: each fold bulges by its own
    // depth, deepening towards the bottom.
    private static float Sag(int column, float t, List<(float Across, int Fold, float Phase)> across,
        float[] depths, float thickness)
    {
        (float a, int fold, float phase) = across[column];
        // At a fold edge (phase 0 or 1) z is 0.5; it dips most at phase 0.5, half as deep at the
        // top as at the bottom. With thickness 0.2 and depth 1, the bottom middle is 0.5 - 0.8 =
        // -0.3 and the back face sits at -0.5.
        return 0.5f - (1f - thickness) * depths[fold] * (0.5f + 0.5f * t)
            * (1 - MathF.Cos(MathF.PI * 2 * phase)) * 0.5f;
    }

    /// <summary>
    /// Appends one position and its uv in step, so a vertex's index is the same in both lists: the
    /// new position count / 3 - 1.
    /// </summary>
    private static int Vertex(float x, float y, float z, float u, float v, List<float> positions, List<float> uvs)
    {
        positions.Add(x);
        positions.Add(y);
        positions.Add(z);
        uvs.Add(u);
        uvs.Add(v);
        return positions.Count / 3 - 1;
    }

    /// <summary>
    /// Splits quad a, b, c, d into triangles a, b, c and a, c, d, both oriented against the same
    /// hinted normal.
    /// </summary>
    private static void Quad(int a, int b, int c, int d, float nx, float ny, float nz,
        List<float> v, List<int> tris)
    {
        Tri(a, b, c, nx, ny, nz, v, tris);
        Tri(a, c, d, nx, ny, nz, v, tris);
    }

    /// <summary>
    /// The cross product of the two edges from a gives the triangle's normal from its current
    /// winding.
    /// </summary>
    private static void Tri(int a, int b, int c, float nx, float ny, float nz, List<float> v, List<int> tris)
    {
        float e1x = v[b * 3] - v[a * 3], e1y = v[b * 3 + 1] - v[a * 3 + 1], e1z = v[b * 3 + 2] - v[a * 3 + 2];
        float e2x = v[c * 3] - v[a * 3], e2y = v[c * 3 + 1] - v[a * 3 + 1], e2z = v[c * 3 + 2] - v[a * 3 + 2];
        float gx = e1y * e2z - e1z * e2y, gy = e1z * e2x - e1x * e2z, gz = e1x * e2y - e1y * e2x;
        // When that normal points against the hint, swapping b and c reverses the winding; a zero
        // dot product leaves the order as given.
        if (gx * nx + gy * ny + gz * nz < 0)
            (b, c) = (c, b);
        tris.Add(a);
        tris.Add(b);
        tris.Add(c);
    }

    /// <summary>
    /// Appends a copy of an existing vertex with its uv and returns the new index.
    /// </summary>
    private static int Overlay(int index, List<float> v, List<float> uv) =>
        Vertex(v[index * 3], v[index * 3 + 1], v[index * 3 + 2],
            uv[index * 2], uv[index * 2 + 1], v, uv);
}
