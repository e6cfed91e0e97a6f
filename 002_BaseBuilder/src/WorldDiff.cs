/*
 * Decides whether two world snapshots differ only in door open state. Anchors and pieces are
 * compared index by index and field by field, so reordering counts as a change, and the ids of
 * doors whose state changed are collected. FinishKey builds a string key from a piece's paint and
 * colour settings.
 */
namespace BaseBuilder;

public static class WorldDiff
{
    public static bool DoorsOnly(World? before, World? after, System.Collections.Generic.List<string>? changedDoors = null, bool allowCoverings = true)
    {
        // The list is cleared first. A false result can still leave ids added before the mismatch
        // was found.
        changedDoors?.Clear();
        // The cheap checks run first: nulls, schema, kits and counts. Merchant and groundwork are
        // compared by their encoded form.
        if (before == null || after == null || before.Schema != after.Schema || before.PurchasedKits != after.PurchasedKits ||
            before.Anchors.Count != after.Anchors.Count || before.Pieces.Count != after.Pieces.Count || before.Groundwork.Count != after.Groundwork.Count ||
            Codec.Encode(before.Merchant) != Codec.Encode(after.Merchant) ||
            Codec.Encode(before.Groundwork) != Codec.Encode(after.Groundwork)) return false;
        for (int i = 0; i < before.Anchors.Count; i++) if (!SameAnchor(before.Anchors[i], after.Anchors[i])) return false;
        // HomeOpen is compared only when coverings are not allowed; otherwise any difference in it
        // is tolerated.
        if (!allowCoverings)
        {
            if (before.HomeOpen.Count != after.HomeOpen.Count) return false;
            foreach (var pair in before.HomeOpen)
                if (!after.HomeOpen.TryGetValue(pair.Key, out var value) || value != pair.Value) return false;
        }
        for (int i = 0; i < before.Pieces.Count; i++)
        {
            var a = before.Pieces[i]; var b = after.Pieces[i];
            if (!SameExceptDoor(a, b)) return false;
            if (a.DoorOpen != b.DoorOpen)
            {
                // A change in open state on a piece that is not a door makes the whole diff fail.
                if (!Rules.IsDoor(a)) return false;
                changedDoors?.Add(a.Id);
            }
        }
        return true;
    }

    public static bool SameAnchor(Anchor? a, Anchor? b) => a != null && b != null && a.Id == b.Id && a.X == b.X && a.Y == b.Y && a.Z == b.Z && a.Rotation == b.Rotation &&
        a.PropertyCode == b.PropertyCode && a.NetworkId == b.NetworkId && a.BaseName == b.BaseName && a.OwnerCode == b.OwnerCode && a.TrustedPlayers == b.TrustedPlayers &&
        a.BuildAccess == b.BuildAccess && a.PaintAccess == b.PaintAccess && a.RemoveAccess == b.RemoveAccess && a.InteriorLightsOn == b.InteriorLightsOn;

    /// <summary>
    /// Every listed field must match; DoorOpen is the field left out.
    /// </summary>
    public static bool SameExceptDoor(Piece? a, Piece? b) => a != null && b != null && a.Id == b.Id && a.AnchorId == b.AnchorId && a.Kind == b.Kind && a.Style == b.Style &&
        a.X == b.X && a.Level == b.Level && a.Z == b.Z && a.Rotation == b.Rotation && a.FreePlaced == b.FreePlaced && a.OffsetX == b.OffsetX && a.OffsetY == b.OffsetY &&
        a.OffsetZ == b.OffsetZ && a.DockSlot == b.DockSlot && a.Paint == b.Paint && a.PaintColor == b.PaintColor && a.InsidePaint == b.InsidePaint &&
        a.InsideColor == b.InsideColor && a.OutsidePaint == b.OutsidePaint && a.OutsideColor == b.OutsideColor && a.TrimPaint == b.TrimPaint &&
        a.TrimColor == b.TrimColor && a.FoundationHeight == b.FoundationHeight && a.AutoDoor == b.AutoDoor;

    /// <summary>
    /// An unset optional paint is written as "-", so it never matches a set paint value.
    /// </summary>
    public static string FinishKey(Piece p) => (int)p.Paint + "|" + p.PaintColor + "|" + (p.InsidePaint.HasValue ? ((int)p.InsidePaint.Value).ToString() : "-") + "|" + p.InsideColor +
        "|" + (p.OutsidePaint.HasValue ? ((int)p.OutsidePaint.Value).ToString() : "-") + "|" + p.OutsideColor + "|" + (p.TrimPaint.HasValue ? ((int)p.TrimPaint.Value).ToString() : "-") + "|" + p.TrimColor;
}
