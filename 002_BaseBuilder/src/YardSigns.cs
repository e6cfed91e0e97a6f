using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Il2CppFishNet.Connection;
using Il2CppFishNet.Managing.Server;
using UnityEngine;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Money;

namespace BaseBuilder;

static class YardSignDesign
{
    /// <summary>A rounded rectangle outline as flat x,y pairs: four quarter
    /// arcs of <paramref name="corner"/> steps each.</summary>
    internal static float[] RoundRect(float w, float h, float r, int corner = 5)
    {
        var outline = new List<float>();
        // Arc centres sit r in from each edge, so r must not exceed half of w or h or the centres
        // cross over.
        float rx = w / 2f - r, ry = h / 2f - r;
        (float X, float Y, float Start)[] arcs =
        {
            (rx, ry, 0f), (-rx, ry, 90f), (-rx, -ry, 180f), (rx, -ry, 270f),
        };
        foreach (var a in arcs)
            for (int i = 0; i <= corner; i++)
            {
                // Each arc sweeps 90 degrees in corner steps from its start angle, so with corner
                // = 5 an arc gives 6 points and the outline 24 points, 48 floats.
                float angle = (a.Start + 90f * i / corner) * MathF.PI / 180f;
                outline.Add(a.X + MathF.Cos(angle) * r);
                outline.Add(a.Y + MathF.Sin(angle) * r);
            }
        return outline.ToArray();
    }

    /// <summary>Alternating outer/inner radii: a star outline as flat x,y
    /// pairs.</summary>
    internal static float[] Star(float rx, float ry, int points, float inner)
    {
        // Two vertices per point and two floats per vertex.
        var outline = new float[points * 4];
        for (int i = 0; i < points * 2; i++)
        {
            // Points alternate outer and inner, each a half-step of pi/points apart; 18 points
            // give 36 vertices 10 degrees apart.
            float angle = i * MathF.PI / points;
            float s = i % 2 == 0 ? 1f : inner;
            outline[i * 2] = MathF.Cos(angle) * rx * s;
            outline[i * 2 + 1] = MathF.Sin(angle) * ry * s;
        }
        return outline;
    }

    /// <summary>An arrow outline: its tip at the left edge, a square right
    /// end.</summary>
    internal static float[] Arrow(float w, float h, float point) =>
        new[]
        {
            -w / 2f, 0f,
            -w / 2f + point, -h / 2f,
            w / 2f, -h / 2f,
            w / 2f, h / 2f,
            -w / 2f + point, h / 2f,
        };

    static void Part(Sign s, WallMat m, WallShape shape,
        float x, float y, float z, float sx, float sy, float sz,
        float[] outline = null, char axis = ' ', int segments = 0) =>
        s.Parts.Add(new WallPart(m, WallGroup.Fixed, 0, shape,
            x, y, z, sx, sy, sz, 0f, 0f, outline, axis, segments));

    /// <summary>A plate whose perimeter is the outline itself.</summary>
    static void Plate(Sign s, WallMat m, float[] outline, float front, float depth)
    {
        // The plate is centred in z half its depth behind front, so its front face lies at front.
        Part(s, m, WallShape.Prism, 0f, 0f, front + depth * 0.5f, 0f, 0f, depth, outline);
    }

    static void Box(Sign s, WallMat m, float x, float y, float front, float w, float h, float depth)
    {
        Part(s, m, WallShape.Box, x, y, front + depth * 0.5f, w, h, depth);
    }

    /// <summary>One bulb: a metal holder on the board and a ball in front
    /// of it. Two materials by position make it wink.</summary>
    static void Bulb(Sign s, int i, float x, float y, float face)
    {
        // The holder sits just in front of the face and the ball further forward, so the ball is
        // drawn over its holder.
        Part(s, WallMat.Aluminium, WallShape.Cylinder, x, y, face - 0.008f,
            0.024f, 0.030f, 0f, axis: 'z', segments: 8);
        // Even and odd indices take different materials, so neighbouring bulbs alternate.
        Part(s, i % 2 == 0 ? WallMat.BulbA : WallMat.BulbB, WallShape.Ball,
            x, y, face - 0.034f, 0.040f, 0.080f, 0.08f, segments: 10);
    }

    internal sealed class Sign
    {
        internal readonly List<WallPart> Parts = new();
        internal readonly List<Label> Labels = new();
        internal readonly List<(float X, float Z, float Top)> Posts = new();
        internal readonly List<float[]> FaceOutlines = new();
        internal float FaceX0, FaceX1, FaceY0, FaceY1, FaceZ;
    }

    internal readonly record struct Label(string Key, string Text,
        float X, float Y, float Z, float W, float H,
        float MaxSize, float MinSize, string Font, string Colour, float Spacing = 0f);

    internal const float PostRadius = 0.045f;
    internal const float Embed = 0.06f;
    internal const string Title = "OpenSans-BoldItalic SDF";
    internal const string Bold = "OpenSans-Bold SDF";
    internal const string Semi = "OpenSans-SemiBold SDF";
    internal const string Red = "C8312B";
    internal const string Navy = "1E2A44";
    internal const string Cream = "F4ECD8";
    internal const string White = "FFFFFF";
    internal const string Ink = "141414";

    /// <summary>The banner: a red rounded board, the enamel panel, a row of
    /// bulbs along its top and bottom edges and two at each end, the title
    /// with its shadow, the subtitle and two posts.</summary>
    internal static Sign Banner()
    {
        var s = new Sign();
        Plate(s, WallMat.SignRed, RoundRect(7.2f, 1.30f, 0.25f), -0.04f, 0.08f);
        var panel = RoundRect(6.96f, 1.06f, 0.16f);
        Plate(s, WallMat.Enamel, panel, -0.06f, 0.025f);
        s.FaceOutlines.Add(panel);
        (s.FaceX0, s.FaceX1, s.FaceY0, s.FaceY1, s.FaceZ) = (-3.48f, 3.48f, -0.53f, 0.53f, -0.06f);
        // i runs on across every loop so the alternating materials continue around the whole sign.
        int i = 0;
        for (int k = 0; k <= 22; k++)
        {
            // 23 bulbs per row, evenly spaced from -3.36 to 3.36, a step of about 0.305.
            float x = -3.36f + 6.72f * k / 22f;
            Bulb(s, i++, x, 0.430f, -0.06f);
            Bulb(s, i++, x, -0.430f, -0.06f);
        }
        foreach (float x in new[] { -0.143f, 0.143f })
        {
            Bulb(s, i++, -3.36f, x, -0.06f);
            Bulb(s, i++, 3.36f, x, -0.06f);
        }
        // The shadow is offset right and down and sits slightly behind the title in z, so the
        // title draws over it.
        s.Labels.Add(new Label("title shadow", "BIG JOHN'S",
            0.025f, 0.065f, -0.062f, 5.8f, 0.52f, 0.50f, 0.30f,
            Title, Navy, Spacing: 0.02f));
        s.Labels.Add(new Label("title", "BIG JOHN'S",
            0f, 0.09f, -0.066f, 5.8f, 0.52f, 0.50f, 0.30f, Title, Red, Spacing: 0.02f));
        s.Labels.Add(new Label("subtitle", "JUNK  •  FURNITURE  •  KITS",
            0f, -0.29f, -0.066f, 5.0f, 0.15f, 0.13f, 0.08f, Bold, Navy, Spacing: 0.12f));
        foreach (float x in new[] { -3f, 3f })
        {
            s.Posts.Add((x, 0.32f, -0.26f));
            Box(s, WallMat.White, x, -0.30f, 0.02f, 0.07f, 0.07f, 0.34f);
        }
        return s;
    }

    /// <summary>The second design: an arrow board, teal over enamel, with a
    /// row of bulbs along its top, the sale title and subtitle.</summary>
    internal static Sign Jumble()
    {
        var s = new Sign();
        Plate(s, WallMat.Enamel, Arrow(3.08f, 0.98f, 0.44f), -0.03f, Embed);
        var panel = Arrow(3.0f, 0.9f, 0.4f);
        Plate(s, WallMat.SignTeal, panel, -0.05f, 0.025f);
        s.FaceOutlines.Add(panel);
        (s.FaceX0, s.FaceX1, s.FaceY0, s.FaceY1, s.FaceZ) = (-1.1f, 1.5f, -0.45f, 0.45f, -0.05f);
        int i = 0;
        for (int k = 0; k <= 9; k++)
            Bulb(s, i++, -1.02f + 2.4f * k / 9f, 0.355f, -0.05f);
        s.Labels.Add(new Label("title", "JUMBLE SALE",
            0.2f, 0.065f, -0.056f, 2.2f, 0.30f, 0.28f, 0.16f, Bold, Cream, Spacing: 0.04f));
        s.Labels.Add(new Label("subtitle", "Furniture  •  Homewares  •  Building kits",
            0.2f, -0.245f, -0.056f, 2.3f, 0.13f, 0.11f, 0.07f, Semi, Cream));
        foreach (float x in new[] { -0.6f, 1.0f })
            s.Posts.Add((x, 0.07f, 0.20f));
        return s;
    }

    /// <summary>The third design: an 18-point star, yellow over red, with
    /// the title only and one post.</summary>
    internal static Sign Bargains()
    {
        var s = new Sign();
        Plate(s, WallMat.SignRed, Star(1.04f, 0.74f, 18, 0.8f), -0.03f, Embed);
        var panel = Star(1.00f, 0.70f, 18, 0.8f);
        Plate(s, WallMat.SignYellow, panel, -0.05f, 0.025f);
        s.FaceOutlines.Add(panel);
        (s.FaceX0, s.FaceX1, s.FaceY0, s.FaceY1, s.FaceZ) = (-0.8f, 0.8f, -0.56f, 0.56f, -0.05f);
        s.Labels.Add(new Label("title", "BARGAINS!", 0f, 0f, -0.056f,
            1.2f, 0.36f, 0.30f, 0.14f, Title, Red, Spacing: 0.02f));
        s.Posts.Add((0f, 0.07f, 0.20f));
        return s;
    }

    /// <summary>The fourth design: a letter board with an aluminium frame,
    /// a backlit panel, a red header strip, two rules and two centred rows
    /// of letters.</summary>
    internal static Sign LetterBoard()
    {
        var s = new Sign();
        Plate(s, WallMat.Aluminium, RoundRect(3.20f, 1.15f, Embed), -0.05f, 0.10f);
        var panel = RoundRect(3.04f, 0.99f, 0.02f);
        Plate(s, WallMat.Backlit, panel, -0.06f, 0.015f);
        s.FaceOutlines.Add(panel);
        (s.FaceX0, s.FaceX1, s.FaceY0, s.FaceY1, s.FaceZ) = (-1.52f, 1.52f, -0.495f, 0.495f, -0.07f);
        Box(s, WallMat.SignRed, 0f, 0.375f, -0.07f, 3.0f, 0.24f, 0.012f);
        foreach (float y in new[] { -0.07f, -0.39f })
            Box(s, WallMat.Aluminium, 0f, y, -0.08f, 2.96f, 0.014f, 0.022f);
        s.Labels.Add(new Label("header", "ITEM OF THE DAY", 0f, 0.375f, -0.074f,
            2.8f, 0.17f, 0.15f, 0.09f, Bold, White, Spacing: 0.08f));
        // Embed is reused here as a y position and as letter spacing, so changing it moves these
        // rows as well as burying posts.
        s.Labels.Add(new Label("row 1", "NEW BARGAINS", 0f, Embed, -0.074f,
            2.9f, 0.20f, 0.17f, 0.09f, Bold, Ink, Spacing: Embed));
        s.Labels.Add(new Label("row 2", "EVERY MORNING", 0f, -0.26f, -0.074f,
            2.9f, 0.19f, 0.16f, 0.09f, Bold, Ink, Spacing: Embed));
        foreach (float x in new[] { -1.2f, 1.2f })
            s.Posts.Add((x, 0.085f, 0.20f));
        return s;
    }

    /// <summary>A post from Embed below the ground up to its top.</summary>
    internal static void AddPost(Sign s, float x, float z, float top, float bottom)
    {
        // The post starts Embed below bottom so it reads as sunk into the ground.
        float bury = bottom - Embed;
        float height = top - bury;
        // Nothing is added when the top is at or below the buried end.
        if (height <= 0f) return;
        Part(s, WallMat.White, WallShape.Cylinder, x, bury + height * 0.5f, z,
            PostRadius, height, 0f, axis: 'y', segments: 12);
    }

    /// <summary>The letter board's two rows for an offer, or its default
    /// text when there is none.</summary>
    internal static (string, string) OfferRows(string item, string rare)
    {
        if (string.IsNullOrWhiteSpace(item)) return ("NEW BARGAINS", "EVERY MORNING");
        // "25% OFF" is appended before upper-casing, and surrounding whitespace is trimmed from
        // both names.
        return ((item.Trim() + "  25% OFF").ToUpperInvariant(),
            string.IsNullOrWhiteSpace(rare)
                ? "NEW BARGAINS EVERY MORNING"
                : ("RARE FIND: " + rare.Trim()).ToUpperInvariant());
    }
}

/// <summary>A delay taken from the median of recent samples, switched on
/// above On ms and off below Off ms.</summary>
internal sealed class LipSync
{
    internal const int On = 45;
    internal const int Off = 35;
    internal const int Max = 400;
    internal const int Step = 15;
    internal const int Window = 60;

    internal static bool Enabled { get; set; } = true;

    readonly Queue<double> _samples = new();

    internal int Applied { get; private set; }
    internal double Measured { get; private set; }

    internal void Add(double milliseconds)
    {
        // Non-finite, negative or over-2000 ms samples are dropped so a single outlier cannot
        // enter the window.
        if (!double.IsFinite(milliseconds) || milliseconds < 0d || milliseconds > 2000d) return;
        _samples.Enqueue(milliseconds);
        while (_samples.Count > Window) _samples.Dequeue();
    }

    internal void Stop()
    {
        // Only the applied value is reset; the samples stay, so the next Next() may switch
        // straight back on.
        Applied = 0;
    }

    internal int? Next()
    {
        // No decision is made until at least 30 of the 60-sample window are filled.
        if (_samples.Count < 30) return null;
        double[] sorted = _samples.OrderBy(x => x).ToArray();
        // Upper median: with 30 samples this is the 16th smallest.
        Measured = sorted[sorted.Length / 2];
        // The delay is capped at 400 ms even when the median is higher.
        int delay = (int)Math.Round(Math.Min(Measured, Max));
        // Hysteresis: an applied delay stays on until the median falls below 35 ms, and starts
        // only above 45 ms, so a median of 40 never toggles it.
        int target = Applied > 0
            ? (Measured < Off ? 0 : delay)
            : (Measured > On ? delay : 0);
        // Changes under 15 ms between two non-zero delays are ignored; switching on or off always
        // goes through. For example, 120 applied and 130 measured returns null.
        if (target == Applied || (target != 0 && Applied != 0 && Math.Abs(target - Applied) < Step))
            return null;
        Applied = target;
        return target;
    }
}
