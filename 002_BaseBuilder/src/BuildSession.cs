using System;
using System.Collections.Generic;
using System.Linq;

namespace BaseBuilder;

public static class LocalEditRules
{
    // A client sees its own construction at once. Unanchored placements other
    // than delivery spots, removals, edits, paint, and open/light toggles with a
    // desired state predict locally; everything else waits for the host.
    public static bool ShowsAtOnce(BuildRequest request) => request.Action switch
    {
        "place" when request.Anchor == null && request.Piece != null => request.Piece.Kind != PieceKind.DeliverySpot,
        "remove" or "edit" or "paint" => true,
        "homeopen" or "lights" => request.Desired.HasValue,
        _ => false,
    };

    // Unconfirmed edits in request order, layered over the host's world.
    public static World Layer(World host, IEnumerable<BuildRequest> local)
    {
        // Requests that fail to apply are skipped, and later ones still layer on the last good
        // world.
        World visible = host;
        foreach (var request in local)
            if (ShowsAtOnce(request) && Rules.Apply(visible, request, out var next, out _))
                visible = next;
        return visible;
    }
}

public sealed class OwedKit
{
    public string Host { get; set; } = "";
    public KitChange Change { get; set; } = new();
}

// Which refunds stay owed when the server changes, how a request will move
// the kit, and how a rejected build comes back out of the inventory.
public static class OwnerKitRules
{
    /// <summary>
    /// Replaces every entry for this host with the new owed list, leaving other hosts' entries
    /// untouched.
    /// </summary>
    public static List<OwedKit> KeepOwed(IEnumerable<OwedKit> all, string host, IEnumerable<KitChange> owed) =>
        all.Where(e => e.Host != host)
            .Concat(owed.Select(c => new OwedKit { Host = host, Change = c })).ToList();

    public static List<KitChange> OwedTo(IEnumerable<OwedKit> all, string host, string player) =>
        all.Where(e => e.Host == host && e.Change.PlayerCode == player).Select(e => e.Change).ToList();

    public static bool TryPlan(World current, BuildRequest request, out List<KitDelta> plan, out string reason)
    {
        // The plan is left empty when the request does not apply.
        plan = new List<KitDelta>();
        if (!Rules.Apply(current, request, out var after, out reason)) return false;
        plan = InventoryPlan.Between(current, after);
        return true;
    }

    // Did the build this request asked for land in the world?
    public static bool Placed(World now, BuildRequest request) =>
        request.Action == "place" && request.Piece != null
            && now.Pieces.Any(p => p.Id == request.Piece.Id)
        || request.Action == "blueprint" && request.Blueprint != null && request.Anchor != null
            && Blueprints.Shape(request.Blueprint, out _)
            && Blueprints.Expand(request.Blueprint, request.Id, request.Anchor).Pieces
                .All(p => now.Pieces.Any(x => x.Id == p.Id));

    // Has every piece this request touched moved to what it would have made,
    // on top of `before`. Kind+style, not positions. A spot counts as timber.
    public static bool Landed(World before, World now, BuildRequest request)
    {
        if (request.Action == "place" && request.Piece != null || request.Action == "blueprint")
            return Placed(now, request);
        if (!Rules.Apply(before, request, out var expected, out _)) return false;
        // Ids compare ordinally, so case differences count as distinct pieces.
        var ids = new HashSet<string>(request.RemoveTargets ?? new List<string>(), StringComparer.Ordinal);
        if (request.Piece != null) ids.Add(request.Piece.Id);
        // An empty Target is skipped so no blank id is checked.
        if (request.Target.Length != 0) ids.Add(request.Target);
        foreach (var p in request.Pieces ?? new List<Piece>()) ids.Add(p.Id);
        static string Shape(World world, string id)
        {
            var p = world.Pieces.FirstOrDefault(x => x.Id == id);
            // Missing pieces read as "none", so a removal lands when the piece is gone in both
            // worlds.
            return p == null ? "none" : p.Kind + "/" + (p.Kind == PieceKind.DeliverySpot ? BuildStyle.Timber : p.Style);
        }
        // With no ids collected this is vacuously true once the request applies to before.
        return ids.All(id => Shape(now, id) == Shape(expected, id));
    }

    // The reliable channel gave up. Removals never count as landed here;
    // anything else landed if it was seen applied or can be read off the
    // host's current world.
    public static bool TimedOutLanded(bool seenLanded, World before, World host, BuildRequest request) =>
        request.Action != "remove" && (seenLanded || host != null && Landed(before, host, request));

    // Past the timeout, only a removal is still reconsidered, re-asked at most
    // every ten seconds within the overall bound.
    public static bool AskAgainLate(BuildRequest request, float sinceTimeout, float sinceAsked) =>
        request.Action == "remove" && sinceTimeout < 240f && sinceAsked >= 10f;

    // This edit spent nearby storage at least once on the way here.
    public static bool NearbyStorage(BuildRequest request) => request.Action is "blueprint" or "restore";

    // Everything a rejected edit took, paid back to the same builder.
    public static KitChange Refund(KitChange applied) => InventoryPlan.Reverse(applied);

    // The refund's positive lines and its negative lines; either is null when empty.
    public static (KitChange payment, KitChange receipt) Split(KitChange refund)
    {
        var lines = InventoryPlan.Lines(refund);
        KitChange Half(bool positive)
        {
            // Zero-delta lines fall in neither half and are dropped.
            var part = lines.Where(l => positive ? l.Delta > 0 : l.Delta < 0).ToList();
            // Each half carries the refund's id, session, player and storage flag so it settles
            // against the same edit.
            return part.Count == 0 ? null
                : new KitChange { Id = refund.Id, Session = refund.Session, PlayerCode = refund.PlayerCode, Lines = part, NearbyStorage = refund.NearbyStorage };
        }
        return (Half(true), Half(false));
    }
}
