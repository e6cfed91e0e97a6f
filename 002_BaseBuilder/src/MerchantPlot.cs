using System;
using System.Collections.Generic;
using System.Linq;

namespace BaseBuilder;

/// <summary>
/// Big John's yard: where he stands, the lot his stall covers, and the spare spots tried when his yard is blocked.
/// </summary>
internal static class MerchantPlot
{
    /// <summary>
    /// His usual yard; IsUsual compares X, Z and rotation against these, but not Y.
    /// </summary>
    internal const float UsualX = 122f, UsualZ = -6f;
    internal const int UsualRotation = 2;
    internal const string Reason = "That's Big John's yard. Build somewhere else, or move Big John's from F10.";
    internal const float UsualY = 2.09f;
    internal const string MovedToSpare = "Big John's usual yard is blocked, so he's set up at a spare spot instead. It's on your map, and you can move him from F10 (Settings).";
    /// <summary>
    /// Minimum ground distance Apart asks for between two spots by default, compared squared so no
    /// square root is taken.
    /// </summary>
    internal const float SpareSpacing = 60f;
    /// <summary>
    /// How far InFront steps ahead of the picker, in metres, before snapping.
    /// </summary>
    internal const float Ahead = 13f;

    /// <summary>
    /// A fresh object on every read, so callers may change it without touching the constants.
    /// </summary>
    internal static MerchantSite Usual => new MerchantSite { X = UsualX, Y = UsualY, Z = UsualZ, Rotation = UsualRotation };

    /// <summary>Where Big John's is trading: the host's choice, or his usual yard.</summary>
    internal static MerchantSite Current(World world) => world.Merchant ?? Usual;

    /// <summary>True on his usual yard.</summary>
    internal static bool IsUsual(MerchantSite site) =>
        site.X == UsualX && site.Z == UsualZ && site.Rotation == UsualRotation;

    /// <summary>Corrupt saves can put anything into one of these.</summary>
    internal static bool Valid(MerchantSite site) =>
        float.IsFinite(site.X) && float.IsFinite(site.Y) && float.IsFinite(site.Z)
        && Math.Abs(site.X) <= 5000 && Math.Abs(site.Y) <= 500f && Math.Abs(site.Z) <= 5000
        && site.Rotation is >= 0 and <= 3;

    /// <summary>
    /// True when the spare search is free to place him: he has never been placed, or he sits on one of the spare spots.
    /// </summary>
    internal static bool Automatic(World world, IReadOnlyList<MerchantSite> spares) =>
        world.Merchant == null || spares.Any(s => Same(s, world.Merchant));

    /// <summary>The first free spare spot the search has not tried yet, or null.</summary>
    internal static MerchantSite? NextSpare(World world, IReadOnlyList<MerchantSite> spares,
        IReadOnlyCollection<MerchantSite> tried) =>
        spares.FirstOrDefault(s =>
            Valid(s) && !IsUsual(s) && !tried.Any(t => Same(t, s)) && OnLot(world, s).Count == 0)?.Copy();

    /// <summary>
    /// Compares squared distances: with the default 60, spots 36 and 48 apart on X and Z give 1296
    /// + 2304 = 3600, exactly 60 squared, which counts as apart.
    /// </summary>
    internal static bool Apart(MerchantSite a, MerchantSite b, float spacing = SpareSpacing) =>
        (a.X - b.X) * (a.X - b.X) + (a.Z - b.Z) * (a.Z - b.Z) >= spacing * spacing;

    /// <summary>
    /// X, Z and rotation must match exactly, since snapped spots land on half metres; Y only within
    /// a centimetre, because saved heights are rounded to hundredths.
    /// </summary>
    internal static bool Same(MerchantSite a, MerchantSite b) =>
        a.X == b.X && a.Z == b.Z && a.Rotation == b.Rotation && Math.Abs(a.Y - b.Y) < 0.01f;

    /// <summary>
    /// The box his stall covers, turned with the stall. A build must not overlap it.
    /// </summary>
    internal static RoadGeometry.Rect Lot(MerchantSite site, float margin = 0.5f)
    {
        (float ox, float oz) = Rules.Rotate(0f, -1.25f, site.Rotation & 3);
        // Half sizes of the stall plus the margin; the centre sits 1.25 m behind the spot, turned
        // with the stall.
        float halfW = 7f + margin, halfL = 9.25f + margin;
        // On odd quarter turns the stall lies sideways, so width and length swap.
        if ((site.Rotation & 1) != 0) (halfW, halfL) = (halfL, halfW);
        // With rotation 0 and margin 0.5 the lot runs 7.5 m either side on X and from 11 m behind
        // to 8.5 m ahead on Z.
        return new RoadGeometry.Rect(site.X + ox - halfW, site.Z + oz - halfL,
            site.X + ox + halfW, site.Z + oz + halfL);
    }

    /// <summary>
    /// Strict comparisons, so boxes that only touch along an edge do not overlap.
    /// </summary>
    internal static bool Overlaps(RoadGeometry.Rect a, RoadGeometry.Rect b) =>
        a.MinX < b.MaxX && a.MaxX > b.MinX && a.MinZ < b.MaxZ && a.MaxZ > b.MinZ;

    /// <summary>True when a piece would cover any part of his lot.</summary>
    internal static bool Blocks(World world, Anchor anchor, Piece piece)
    {
        // Checks against wherever he trades now, not only his usual yard.
        var footprint = RoadGeometry.Footprint(anchor, piece);
        return Overlaps(footprint, Lot(Current(world), margin: 0.5f));
    }

    internal static IReadOnlyList<Piece> OnLot(World world, MerchantSite site)
    {
        var lot = Lot(site, margin: 0.5f);
        // Pieces whose anchor is gone are skipped rather than failing; ToDictionary throws on a
        // repeated anchor id.
        var anchors = world.Anchors.ToDictionary(a => a.Id);
        return world.Pieces
            .Where(p => anchors.TryGetValue(p.AnchorId, out var a) && Overlaps(RoadGeometry.Footprint(a, p), lot))
            .ToList();
    }

    /// <summary>A picked spot, rounded to half metres and a quarter turn.</summary>
    internal static MerchantSite Snap(float x, float y, float z, float facingDegrees)
    {
        // The double modulo keeps negative facings in range and & 3 folds 360 back to 0: -100
        // degrees gives 260, then 2.89, which rounds to turn 3.
        int rotation = ((int)MathF.Round(((facingDegrees % 360f) + 360f) % 360f / 90f)) & 3;
        return new MerchantSite { X = MathF.Round(x * 2f) / 2, Y = MathF.Round(y * 100f) / 100, Z = MathF.Round(z * 2f) / 2, Rotation = rotation };
    }

    /// <summary>
    /// A spot ahead of you along your facing, with the stall pointing the way you point.
    /// </summary>
    internal static MerchantSite InFront(float x, float y, float z, float facingDegrees)
    {
        // The rotation is taken from the snapped facing, so the step ahead follows a whole quarter
        // turn.
        int r = Snap(x, y, z, facingDegrees).Rotation;
        (float dx, float dz) = Rules.Rotate(0f, Ahead, r);
        // Snaps again so the stepped spot also lands on half metres.
        return Snap(x + dx, y, z + dz, r * 90f);
    }

    /// <summary>
    /// Spare spots, walked in order by NextSpare.
    /// </summary>
    internal static readonly MerchantSite[] Spares =
    {
        new MerchantSite { X = 74.5f, Y = 4.52f, Z = -66.67f, Rotation = 3 },
    };
}
