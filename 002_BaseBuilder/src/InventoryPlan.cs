using System.Collections.Generic;
using System.Linq;

namespace BaseBuilder;

// The pieces a change to a base uses from or returns to the player's kit.
public static class InventoryPlan
{
    // What a build spends: how many of each piece, tallied before/after so a piece
    // swapped in place nets to nothing — the same accounting a demolition refunds.
    public static List<KitDelta> Between(World before, World after)
    {
        var totals = new Dictionary<(PieceKind Kind, BuildStyle Style), int>();
        void Add(Piece p, int delta)
        {
            if (!Rules.HasKit(p.Kind)) return;
            // Delivery spots are always counted as Timber, so a style change on one never shows as
            // a kit difference.
            var key = (p.Kind, p.Kind == PieceKind.DeliverySpot ? BuildStyle.Timber : p.Style);
            totals[key] = totals.GetValueOrDefault(key) + delta;
        }
        foreach (Piece p in before.Pieces) Add(p, 1);
        foreach (Piece p in after.Pieces) Add(p, -1);
        // A positive value means the piece goes back to the kit and a negative value means it is
        // spent. Zero totals are dropped, so an unchanged base gives an empty list.
        return totals.Where(k => k.Value != 0).OrderBy(k => (int)k.Key.Kind).ThenBy(k => (int)k.Key.Style)
            .Select(k => new KitDelta(k.Key.Kind, k.Key.Style, k.Value)).ToList();
    }

    /// <summary>
    /// A change with no itemised lines is treated as a single line built from its own kind, style
    /// and delta.
    /// </summary>
    public static List<KitDelta> Lines(KitChange change) => change.Lines.Count > 0
        ? change.Lines : [new KitDelta(change.Kind, change.Style, change.Delta)];

    public static KitChange Reverse(KitChange change)
        => new() { Id = change.Id, Session = change.Session, PlayerCode = change.PlayerCode,
            Kind = change.Kind, Style = change.Style, Delta = -change.Delta,
            Lines = change.Lines.Select(l => new KitDelta(l.Kind, l.Style, -l.Delta)).ToList(), NearbyStorage = change.NearbyStorage };
}
