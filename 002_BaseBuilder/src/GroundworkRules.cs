using System;
using System.Collections.Generic;
using System.Linq;

namespace BaseBuilder;

// Pure terrain rules: shaping patches and dug-in cuts combined over the original ground height.
public static class GroundworkRules
{
    public const int MaxPatches = 1024;
    public const float MinRadius = 1f;
    public const float MaxRadius = 5f;
    public const float MaxChange = 3f;
    public const float ChangeThreshold = 0.05f;
    public const float DefaultPrice = 1f; // £1.00

    // CubicSmoothstep(k) = k^2(3-2k): zero slope at both the brush edge and
    // the blended boundary.
    public const float Sample = MinRadius / 2f;
    public const float CutSlope = 0.45f;
    public const float Reach = 9f;
    public const float FillSlope = 1.2f;
    public const float FillReach = 1.5f;
    public const float CutBlend = 3.5f;
    public const float FillBlend = 0.6f; // taper toward ordinary terrain beyond fill
    public const string CantShape = "This ground can't be shaped.";
    public const float BasementReach = 2.25f;
    public const float BasementBelow = 0.3f;
    public const float Apron = 0.6f;

    /// <summary>
    /// Fringe width grows with the step size, clamped to 1.5..6; e.g. a 1m step gives 2.5, a 0.2m
    /// step gives 1.5, and a 3m step gives 6.
    /// </summary>
    public static float Edge(float delta) => Math.Clamp(Math.Abs(delta) * 2.5f, FillReach, 6f);

    /// <summary>
    /// The 6 matches Edge's upper clamp and the 0.75 matches the Restore fringe, so the early
    /// distance check in Height never cuts off a fringe.
    /// </summary>
    public static float Influence(GroundPatch patch) =>
        patch.Radius + (patch.Restore ? 0.75f : 6f);

    // True when the circle reaches an axis-aligned rectangle.
    public static bool CircleNearBox(float x, float z, float radius,
        float minX, float minZ, float maxX, float maxZ)
    {
        // Each term is the gap to the box on that axis, zero when within its span, so a centre
        // inside the box always counts.
        float dx = Math.Max(Math.Max(minX - x, 0f), x - maxX);
        float dz = Math.Max(Math.Max(minZ - z, 0f), z - maxZ);
        return dx * dx + dz * dz <= radius * radius;
    }

    /// <summary>
    /// A patch must carry a non-empty GUID, finite values within the map bounds, a radius in range
    /// and both codes present with at most 100 characters.
    /// </summary>
    public static bool Valid(GroundPatch p) => p != null
        && Guid.TryParse(p.Id, out Guid id) && id != Guid.Empty
        && float.IsFinite(p.X) && float.IsFinite(p.Z)
        && float.IsFinite(p.Height) && float.IsFinite(p.Radius)
        && Math.Abs(p.X) <= 10000f && Math.Abs(p.Z) <= 10000f
        && Math.Abs(p.Height) <= 2000f
        && p.Radius >= MinRadius && p.Radius <= MaxRadius
        && p.OwnerCode != null && p.OwnerCode.Length <= 100
        && p.PropertyCode != null && p.PropertyCode.Length <= 100;

    public static GroundPatch Snap(GroundPatch p)
    {
        GroundPatch c = p.Copy();
        // Position snaps to 0.05, height to 0.01 and radius to 0.25 within 1..5; e.g. radius 5.3
        // becomes 5.25 and 0.6 rounds to 0.5 then clamps to 1.
        c.X = MathF.Round(c.X * 20f) / 20f;
        c.Z = MathF.Round(c.Z * 20f) / 20f;
        c.Height = MathF.Round(c.Height * 100f) / 100f;
        c.Radius = Math.Clamp(MathF.Round(c.Radius * 4f) / 4f, MinRadius, MaxRadius);
        return c;
    }

    public static float Height(float x, float z, Func<float, float, float> original,
        IReadOnlyList<GroundPatch> patches, IReadOnlyList<GroundCut> cuts = null)
    {
        float baseHeight = original(x, z);
        float result = baseHeight;

        // Patches: each sets its level inside its radius and blends out across its fringe.
        // A Restore patch returns the ground to its original level.
        foreach (GroundPatch patch in patches)
        {
            float dx = x - patch.X;
            float dz = z - patch.Z;
            float influence = Influence(patch);
            if (dx * dx + dz * dz >= influence * influence) continue;

            float distance = MathF.Sqrt(dx * dx + dz * dz);
            float target = patch.Restore ? baseHeight : patch.Height;
            if (distance <= patch.Radius) { result = target; continue; }

            float fringe = patch.Restore ? 0.75f : Edge(target - result);
            if (distance >= patch.Radius + fringe) continue;
            // Fringe width depends on the height already built up by earlier patches at this
            // point, so list order matters; later patches override earlier ones inside their
            // radius.
            float k = (distance - patch.Radius) / fringe;
            float smooth = k * k * (3f - 2f * k);
            result = target + (result - target) * smooth;
        }

        // Cuts: fills first, then ceilings.
        if (cuts != null)
        {
            foreach (GroundCut cut in cuts)
            {
                if (!cut.Fill) continue;
                result = Fill(cut, x, z, result);
            }
            foreach (GroundCut cut in cuts)
            {
                result = Ceiling(cut, x, z, result);
            }
        }
        return result;
    }

    // Distance from the cut's rectangle, measured on the cut's local axes;
    // zero inside.
    private static float Outside(GroundCut c, float x, float z)
    {
        (float lx, float lz) = Rules.Rotate(x - c.X, z - c.Z, 4 - c.Rotation & 3);
        float outX = Math.Max(0f, Math.Abs(lx) - c.HalfX);
        float outZ = Math.Max(0f, Math.Abs(lz) - c.HalfZ);
        return MathF.Sqrt(outX * outX + outZ * outZ);
    }

    // Smoothstep feather: fully at target up to `reach - blend`, back to h at `reach`.
    private static float Feather(float h, float target, float outside, float reach, float blend)
    {
        // k stays 1 while outside <= reach - blend; e.g. the ordinary ceiling (reach 9, blend 3.5)
        // holds fully up to 5.5 and fades out by 9.
        float k = Math.Clamp((reach - outside) / blend, 0f, 1f);
        k = k * k * (3f - 2f * k);
        return h + (target - h) * k;
    }

    // Sharp: capped at the cut's top inside the rectangle only.
    // Ordinary: a slope climbing from the top, feathered back to the ground.
    public static float Ceiling(GroundCut c, float x, float z, float h)
    {
        float outside = Outside(c, x, z);
        if (c.Sharp)
        {
            // A sharp cut only lowers ground and only inside its rectangle, which gives a vertical
            // notch.
            if (outside <= 0f) return MathF.Min(h, c.Top);
            return h;
        }
        if (outside >= Reach) return h;
        // Min means a ceiling never raises the ground; the allowed height climbs 0.45 per metre
        // away from the rectangle.
        float ord = MathF.Min(h, c.Top + MathF.Max(0f, outside) * CutSlope);
        return Feather(h, ord, outside, Reach, CutBlend);
    }

    // A fill only raises: bury the lesser slope, then blend back to the shaped level
    // with the gentler FillBlend so the mound merges into the shelf it plugs.
    public static float Fill(GroundCut c, float x, float z, float h)
    {
        float outside = Outside(c, x, z);
        if (outside >= FillReach) return h;
        // Max means a fill never lowers; it holds fully up to 0.9 out (1.5 reach less 0.6 blend).
        float floor = MathF.Max(h, c.Top - outside * FillSlope);
        return Feather(h, floor, outside, FillReach, FillBlend);
    }

    // Pieces that dug into the ground: every basement deck, plus every level-0 deck,
    // after the cuts under dug non-deck pieces.
    public static List<GroundCut> Cuts(World world)
    {
        List<GroundCut> cuts = StairCuts(world);
        Dictionary<string, Anchor> anchors = world.Anchors.ToDictionary(a => a.Id);
        foreach (Piece piece in world.Pieces)
        {
            if (!Rules.IsDeck(piece) || !anchors.TryGetValue(piece.AnchorId, out Anchor anchor)) continue;
            (float x, float y, float z) = Rules.Position(anchor, piece);
            bool floor = piece.Kind == PieceKind.Floor;
            if (Rules.IsBasement(piece))
            {
                // Basement decks are sharp and cut BasementBelow deeper than a floor, whatever
                // their level.
                cuts.Add(new GroundCut(x, z, anchor.Rotation & 3,
                    BasementReach, BasementReach, y - 0.24f - BasementBelow, false, true));
                continue;
            }
            if (piece.Level != 0) continue;
            // Precedence makes this (anchor.Rotation + piece.Rotation) & 3. Only floors get the
            // Fill flag, and they sit 0.24 below y against 0.16 for other decks.
            cuts.Add(new GroundCut(x, z, anchor.Rotation + piece.Rotation & 3, 2f, 2f, y - (floor ? 0.24f : 0.16f), floor, false));
        }
        return cuts;
    }

    // Sharp basement notches only.
    public static List<GroundCut> BasementCuts(World world)
        => Cuts(world).Where(c => c.Sharp).ToList();

    // Shared by StairCuts and Aprons: basement decks and pieces leading into a basement.
    public static IEnumerable<(Anchor Anchor, Piece Piece)> Dug(World world)
    {
        Dictionary<string, Anchor> anchors = world.Anchors.ToDictionary(a => a.Id);
        foreach (Piece piece in world.Pieces)
        {
            // Pieces whose anchor is not in the world are skipped.
            if (!anchors.TryGetValue(piece.AnchorId, out Anchor anchor)) continue;
            if ((Rules.IsDeck(piece) && Rules.IsBasement(piece))
                || Rules.IntoBasement(piece, world.Pieces))
                yield return (anchor, piece);
        }
    }

    // Sharp cuts under the dug pieces that are not decks.
    public static List<GroundCut> StairCuts(World world)
    {
        var cuts = new List<GroundCut>();
        foreach (var (anchor, piece) in Dug(world))
        {
            if (Rules.IsDeck(piece)) continue;
            (float x, float y, float z) = Rules.Position(anchor, piece);
            cuts.Add(new GroundCut(x, z, anchor.Rotation & 3,
                BasementReach, BasementReach, y - 0.24f - BasementBelow, false, true));
        }
        return cuts;
    }

    // Edge strips around dug cells, wherever the neighbouring cell is neither dug
    // nor a fixed level-0 deck.
    public static List<ApronPart> Aprons(World world)
    {
        var parts = new List<ApronPart>();
        // Grouping per anchor keeps cell coordinates in that anchor's own grid.
        foreach (var group in Dug(world).GroupBy(d => d.Anchor.Id))
        {
            Anchor anchor = group.First().Anchor;
            var dug = new HashSet<(int X, int Z)>(group.Select(d => (d.Piece.X, d.Piece.Z)));
            var decks = new HashSet<(int X, int Z)>(world.Pieces
                .Where(p => p.AnchorId == anchor.Id && Rules.IsDeck(p) && p.Level == 0 && !p.FreePlaced)
                .Select(p => (p.X, p.Z)));
            bool Open(int x, int z) => !dug.Contains((x, z)) && !decks.Contains((x, z));
            void Run(float x0, float z0, float x1, float z1)
            {
                (float ax, float az) = Rules.Rotate(x0, z0, anchor.Rotation);
                (float bx, float bz) = Rules.Rotate(x1, z1, anchor.Rotation);
                // Rotating can swap or flip the corners, so min/max rebuild an axis-aligned box in
                // world space.
                parts.Add(new ApronPart(anchor.X + MathF.Min(ax, bx), anchor.Z + MathF.Min(az, bz),
                    anchor.X + MathF.Max(ax, bx), anchor.Z + MathF.Max(az, bz)));
            }
            foreach ((int cx, int cz) in dug)
            {
                // Cells are 4m squares centred on index*4, so edges are at ±2 and each strip is
                // Apron wide.
                float px = cx * 4f, pz = cz * 4f;
                bool e = Open(cx + 1, cz), w = Open(cx - 1, cz), n = Open(cx, cz + 1), s = Open(cx, cz - 1);
                if (e) Run(px + 2f, pz - 2f, px + 2f + Apron, pz + 2f);
                if (w) Run(px - 2f - Apron, pz - 2f, px - 2f, pz + 2f);
                if (n) Run(px - 2f, pz + 2f, px + 2f, pz + 2f + Apron);
                if (s) Run(px - 2f, pz - 2f - Apron, px + 2f, pz - 2f);
                // A corner square is added only when both sides and the diagonal are open, so
                // strips along an L-shaped run meet without a gap.
                if (e && n && Open(cx + 1, cz + 1)) Run(px + 2f, pz + 2f, px + 2f + Apron, pz + 2f + Apron);
                if (e && s && Open(cx + 1, cz - 1)) Run(px + 2f, pz - 2f - Apron, px + 2f + Apron, pz - 2f);
                if (w && n && Open(cx - 1, cz + 1)) Run(px - 2f - Apron, pz + 2f, px - 2f, pz + 2f + Apron);
                if (w && s && Open(cx - 1, cz - 1)) Run(px - 2f - Apron, pz - 2f - Apron, px - 2f, pz - 2f);
            }
        }
        return parts;
    }

    // The half-metre grid points within reach of a centre.
    public static IEnumerable<(float X, float Z)> Grid(float cx, float cz, float reach)
    {
        // Starting points snap down to a multiple of Sample, so every call samples the same world
        // grid whatever the centre.
        for (float x = MathF.Floor((cx - reach) / Sample) * Sample; x <= cx + reach; x += Sample)
        for (float z = MathF.Floor((cz - reach) / Sample) * Sample; z <= cz + reach; z += Sample)
            if ((x - cx) * (x - cx) + (z - cz) * (z - cz) <= reach * reach) yield return (x, z);
    }

    public static GroundChange Measure(GroundPatch patch, Func<float, float, float> original,
        IReadOnlyList<GroundPatch> existing, IReadOnlyList<GroundCut> cuts = null)
    {
        var all = existing.Append(patch).ToList();
        int cells = 0;
        float greatest = 0f;
        float distance = 0f;
        float lowest = float.MaxValue;
        float highest = float.MinValue;
        foreach ((float x, float z) in Grid(patch.X, patch.Z, Influence(patch)))
        {
            // Before and after differ only in the new patch, so the difference isolates its effect
            // over the cuts and existing patches.
            float before = Height(x, z, original, existing, cuts);
            float after = Height(x, z, original, all, cuts);
            float change = MathF.Abs(after - before);
            // Changes of 0.05 or less are ignored and count toward neither area nor depth.
            if (change <= ChangeThreshold) continue;
            cells++;
            greatest = MathF.Max(greatest, change);
            distance = MathF.Max(distance, MathF.Sqrt((x - patch.X) * (x - patch.X) + (z - patch.Z) * (z - patch.Z)));
            lowest = MathF.Min(lowest, MathF.Min(before, after));
            highest = MathF.Max(highest, MathF.Max(before, after));
        }
        // With nothing changed, the height range collapses to the patch's own height.
        if (cells == 0) return new GroundChange(0f, 0f, 0f, patch.Height, patch.Height);
        // Each point stands for a 0.5 by 0.5 cell, so 40 points give 10 m²; adding Sample covers
        // the half cell beyond the farthest point.
        return new GroundChange(cells * Sample * Sample, greatest, distance + Sample, lowest, highest);
    }

    // Square metres the shaping actually changes, counted on the 0.5m grid: the raise plus
    // the slope that conforms to it, combined if two nearby patches overlap.
    public static float ChangedArea(GroundPatch patch, Func<float, float, float> original,
        IReadOnlyList<GroundPatch> existing, IReadOnlyList<GroundCut> cuts = null)
        => Measure(patch, original, existing, cuts).Area;

    public static float Cost(float area, float pricePerSquareMetre)
    {
        // Non-finite or non-positive input prices to 0 rather than failing.
        if (!float.IsFinite(area) || !float.IsFinite(pricePerSquareMetre)
            || area <= 0f || pricePerSquareMetre <= 0f) return 0f;
        // MathF.Round rounds halves to even, so 2.5 m² at 1 per m² costs 2.
        return MathF.Round(area * pricePerSquareMetre);
    }

    // The most the ground moves anywhere inside the patch's influence.
    public static float DeepestChange(GroundPatch patch, Func<float, float, float> original,
        IReadOnlyList<GroundPatch> existing, IReadOnlyList<GroundCut> cuts = null)
        => Measure(patch, original, existing, cuts).Deepest;

    public static IEnumerable<GroundPatch> Inside(World world, string propertyCode) =>
        world.Groundwork.Where(p => p.PropertyCode == propertyCode && propertyCode.Length > 0);
}
