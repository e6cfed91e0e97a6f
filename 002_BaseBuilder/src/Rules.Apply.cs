/*
 * Applies one player's building request to a copy of the world and reports whether that copy may
 * replace it. Apply first rejects malformed requests and stale hash expectations. It then switches
 * on the action string and edits the copy. After that it runs steps common to every action: it
 * drops the groundwork of custom bases that vanished, guards each base's origin deck, and runs the
 * whole-save Validate from Rules.cs. The revision advances only after all of these pass. On
 * failure next still holds a partly edited copy, so callers may use it only when true is returned,
 * and reason then carries the message for the player.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BaseBuilder;

public static partial class Rules
{
    // False when the action can't be applied (race, forged id, or would break rules).
    public static bool Apply(World current, BuildRequest req, out World next, out string reason)
    {
        // All changes are made through next, while current is read for the state before the
        // change, which the hash checks, count limits and the origin-deck check compare against.
        next = current.Copy();
        reason = "";
        // These checks apply to every action. The protocol must match, the id must parse as a
        // non-empty GUID, the player code must be present and at most 100 characters, and the
        // three list fields must be non-null so the later cases can use them directly.
        if (req.Protocol != World.Protocol ||
            !Guid.TryParse(req.Id, out var transactionId) || transactionId == Guid.Empty ||
            req.PlayerCode is not { Length: <= 100 } || req.Pieces == null ||
            req.RemoveTargets == null || req.RestoreAnchors == null)
        {
            reason = "Incompatible building request.";
            return false;
        }

        // For paint and remove, a non-empty Expected must equal the hash of the live target
        // re-encoded now. An empty Expected skips the check, and a target that no longer exists
        // fails here as well.
        if (!string.IsNullOrEmpty(req.Expected) &&
            req.Action is "paint" or "remove")
        {
            var target = current.Pieces.FirstOrDefault(p => p.Id == req.Target);
            if (target == null || Codec.Hash(Codec.Encode(target)) != req.Expected)
            {
                reason = "Another player changed this piece. Try again.";
                return false;
            }
        }

        switch (req.Action)
        {
            case "place":
                // A null piece gets the same limit message. The count is taken from current, so
                // the total may reach World.Limit but not exceed it.
                if (req.Piece == null || current.Pieces.Count >= World.Limit)
                {
                    reason = "Building limit reached (512 pieces).";
                    return false;
                }
                // An anchor in the request means the piece starts a new foundation origin. The
                // anchor id must be new, the piece must be a deck or a delivery spot tied to that
                // anchor, and it must sit on square (0, 0) at level 0.
                if (req.Anchor != null)
                {
                    if (current.Anchors.Any(a => a.Id == req.Anchor.Id) ||
                        !IsDeck(req.Piece) && req.Piece.Kind != PieceKind.DeliverySpot ||
                        req.Piece.AnchorId != req.Anchor.Id || req.Piece.X != 0 ||
                        req.Piece.Z != 0 || req.Piece.Level != 0)
                    {
                        reason = "Invalid new foundation.";
                        return false;
                    }
                    var added = req.Anchor.Copy();
                    // Naming applies only when a deck starts a custom base. A blank request gets a
                    // free variant of the anchor's own name that avoids other bases and GameNames,
                    // and an explicit name is trimmed and must pass BaseNameProblem.
                    if (IsDeck(req.Piece) && IsCustomBase(added.PropertyCode))
                    {
                        if (current.Anchors.Any(a => a.PropertyCode == added.PropertyCode))
                            // Joining an existing base keeps its name.
                            added.BaseName = current.Anchors.Where(a => a.PropertyCode == added.PropertyCode)
                                .Select(a => a.BaseName).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)) ?? "";
                        else if (string.IsNullOrWhiteSpace(req.BaseName))
                            added.BaseName = PropertySaveNames.FreeBaseName(added.BaseName,
                                OtherBaseNames(current, added.PropertyCode).Concat(GameNames));
                        else
                        {
                            var proposed = req.BaseName.Trim();
                            if (BaseNameProblem(current, proposed, added.PropertyCode) is { } problem)
                            {
                                reason = problem;
                                return false;
                            }
                            added.BaseName = proposed;
                        }
                    }
                    next.Anchors.Add(added);
                }
                next.Pieces.Add(req.Piece.Copy());

                // Sunken stairs into a basement replace the floor above them; the request
                // has to aim at that floor as it was.
                var lid = Rules.StairwellLid(next, req.Piece);
                if (lid != null)
                {
                    // Here an empty hash is refused, unlike the optional check above: the target
                    // must name the lid, and the hash must match that floor.
                    if (req.Target != lid.Id || string.IsNullOrEmpty(req.Expected) ||
                        Codec.Hash(Codec.Encode(lid)) != req.Expected)
                    {
                        reason = "The floor there was changed by another player. Aim again.";
                        return false;
                    }
                    // The floor has to go because SupportIndex accepts sunken stairs only when
                    // their own square has no deck.
                    next.Pieces.Remove(lid);
                }
                // A delivery spot may carry a new name for its base.
                if (req.Piece.Kind == PieceKind.DeliverySpot &&
                    !string.IsNullOrEmpty(req.BaseName) &&
                    !Rename(next, req.Piece, req.BaseName, out reason))
                    return false;
                break;
            case "edit":
                // The id and anchor must match the target, so an edit can't move a piece to
                // another base.
                var edited = next.Pieces.FirstOrDefault(p => p.Id == req.Target);
                if (edited == null || req.Piece == null || req.Piece.Id != edited.Id ||
                    req.Piece.AnchorId != edited.AnchorId)
                {
                    reason = "That piece is no longer available.";
                    return false;
                }
                // The optional stale check here hashes the piece from next, which at this point
                // has not yet been changed.
                if (!string.IsNullOrEmpty(req.Expected) &&
                    Codec.Hash(Codec.Encode(edited)) != req.Expected)
                {
                    reason = "Another player changed this piece. Try again.";
                    return false;
                }

                // Only placement and style fields come from the request. Kind, paint finishes,
                // door state and every other field stay as edited.Copy() carries them.
                var moved = edited.Copy();
                moved.X = req.Piece.X; moved.Z = req.Piece.Z; moved.Level = req.Piece.Level;
                moved.Rotation = req.Piece.Rotation; moved.Style = req.Piece.Style;
                moved.FoundationHeight = req.Piece.FoundationHeight;
                moved.FreePlaced = req.Piece.FreePlaced; moved.OffsetX = req.Piece.OffsetX;
                moved.OffsetY = req.Piece.OffsetY; moved.OffsetZ = req.Piece.OffsetZ;
                next.Pieces[next.Pieces.IndexOf(edited)] = moved;
                break;
            case "paint":
                // Delivery spots are excluded from painting. The finish must be a defined enum
                // value and the colour six hex digits before the face is looked at.
                var target = next.Pieces.FirstOrDefault(p => p.Id == req.Target &&
                    !(p.Kind == PieceKind.DeliverySpot));
                if (target == null || !Enum.IsDefined(req.Paint) ||
                    !ValidColor(req.PaintColor))
                {
                    reason = "Choose a valid building piece and paint finish.";
                    return false;
                }
                if (!Enum.IsDefined(req.Face)) { reason = "Choose a valid surface."; return false; }
                // Colours are stored in upper case, so "ff00aa" and "FF00AA" save alike.
                switch (req.Face)
                {
                    case PaintFace.Inside:
                        target.InsidePaint = req.Paint;
                        target.InsideColor = req.PaintColor.ToUpperInvariant();
                        break;
                    case PaintFace.Outside:
                        target.OutsidePaint = req.Paint;
                        target.OutsideColor = req.PaintColor.ToUpperInvariant();
                        break;
                    case PaintFace.Trim:
                        target.TrimPaint = req.Paint;
                        target.TrimColor = req.PaintColor.ToUpperInvariant();
                        break;
                    // Any other defined face paints the whole piece. It sets the base finish and
                    // clears the three face patterns so that one finish shows everywhere.
                    default:
                        target.Paint = req.Paint;
                        target.PaintColor = req.PaintColor.ToUpperInvariant();
                        target.InsidePaint = target.OutsidePaint = target.TrimPaint = null;
                        break;
                }
                break;
            case "remove":
                // Exactly one piece must be removed; zero means it is already gone. Anchors left
                // with no pieces are dropped afterwards, since Validate rejects an anchor that has
                // none.
                if (next.Pieces.RemoveAll(p => p.Id == req.Target) != 1)
                {
                    reason = "That piece has already been removed.";
                    return false;
                }
                var remaining = next.Pieces;
                next.Anchors.RemoveAll(a => !remaining.Any(p => p.AnchorId == a.Id));

                break;
            case "door":
                var door = next.Pieces.FirstOrDefault(p => p.Id == req.Target && IsDoor(p));
                if (door == null) { reason = "Door not found."; return false; }
                // This is a toggle, not a set: the request carries no desired state, so the result
                // depends on the stored value.
                door.DoorOpen = !door.DoorOpen;
                break;
            case "homeopen":
                // Furniture state is keyed by the GUID string in Target with no piece lookup, and
                // ItemId is only checked for length. Once there are 1024 keys, new keys are
                // refused while existing ones can still change.
                if (!Guid.TryParse(req.Target, out _) || req.ItemId == null || req.ItemId.Length > 100)
                {
                    reason = "Invalid furniture interaction.";
                    return false;
                }
                if (!next.HomeOpen.ContainsKey(req.Target) &&
                    next.HomeOpen.Count >= 1024)
                {
                    reason = "Furniture interaction limit reached.";
                    return false;
                }
                // Desired sets the state outright. Without it the stored value is flipped, and a
                // missing key counts as false, so the first toggle stores true.
                next.HomeOpen[req.Target] =
                    req.Desired ?? !next.HomeOpen.GetValueOrDefault(req.Target);
                break;
            case "rename":
                var named = next.Pieces.FirstOrDefault(p => p.Id == req.Target);
                // Rename sets reason itself when it refuses the name.
                if (named != null && Rename(next, named, req.BaseName, out reason)) break;
                return false;
            case "access":
                var managed = next.Pieces.FirstOrDefault(p => p.Id == req.Target);
                if (managed == null || req.Anchor == null) { reason = "Base not found."; return false; }
                if (req.Anchor.TrustedPlayers == null)
                {
                    reason = "Enter valid trusted player IDs."; return false;
                }
                // The list is normalised before it is checked: entries are trimmed, blanks dropped
                // and duplicates removed, so " 1, 1,,2" becomes "1,2". The rejoined text must then
                // be at most 1000 characters, and each entry must be exactly 17 digits.
                req.Anchor.TrustedPlayers = string.Join(',', req.Anchor.TrustedPlayers
                    .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Distinct());
                if (req.Anchor.TrustedPlayers.Length > 1000 ||
                    req.Anchor.TrustedPlayers.Split(',', StringSplitOptions.RemoveEmptyEntries)
                        .Any(id => id.Length != 17 || !id.All(char.IsDigit)))
                {
                    reason = "Trusted players need 17-digit Steam IDs, separated by commas."; return false;
                }
                // The settings go to every anchor that shares the owner's property code, so all
                // foundations of one base agree.
                var owner = next.Anchors.First(a => a.Id == managed.AnchorId);
                foreach (var a in next.Anchors.Where(a => a.PropertyCode == owner.PropertyCode))
                {
                    a.BuildAccess = req.Anchor.BuildAccess;
                    a.PaintAccess = req.Anchor.PaintAccess;
                    a.RemoveAccess = req.Anchor.RemoveAccess;
                    a.TrustedPlayers = req.Anchor.TrustedPlayers;
                }
                break;
            case "lights":
                var lightPiece = next.Pieces.FirstOrDefault(p => p.Id == req.Target);
                if (lightPiece == null) { reason = "Base not found."; return false; }
                var lightOrigin = next.Anchors.First(a => a.Id == lightPiece.AnchorId);
                // Desired sets the lights outright. Otherwise the value is the opposite of the
                // clicked anchor's own flag, and it is written to every anchor of the base, so
                // anchors that disagreed end up equal.
                var lightValue = req.Desired ?? !lightOrigin.InteriorLightsOn;
                foreach (var a in next.Anchors.Where(a => a.PropertyCode == lightOrigin.PropertyCode))
                    a.InteriorLightsOn = lightValue;
                break;
            case "automatic":
                var automaticPiece = next.Pieces.FirstOrDefault(
                    p => p.Id == req.Target && IsDoor(p));
                if (automaticPiece == null)
                {
                    reason = "Door not found.";
                    return false;
                }
                automaticPiece.AutoDoor = !automaticPiece.AutoDoor;
                break;
            case "automaticbase":
                var origin = next.Pieces.FirstOrDefault(p => p.Id == req.Target && IsDoor(p));
                if (origin == null)
                {
                    reason = "Door not found.";
                    return false;
                }
                var owned = next.Anchors.First(a => a.Id == origin.AnchorId);
                // The new value is the opposite of the clicked door's own flag, applied to every
                // door on every anchor of the base. Clicking an automatic door makes all doors
                // manual, including ones that were already manual.
                var value = !origin.AutoDoor;
                var anchors = next.Anchors.Where(a => a.PropertyCode == owned.PropertyCode)
                    .Select(a => a.Id).ToHashSet();
                foreach (var doorway in next.Pieces.Where(
                    p => anchors.Contains(p.AnchorId) && IsDoor(p)))
                    doorway.AutoDoor = value;
                break;
            case "blueprint":
                // Here the anchor id is the blueprint's code and must be a non-empty GUID. Any
                // reason set by Blueprints.Shape is replaced by the general message.
                if (req.Blueprint == null || req.Anchor == null ||
                    !Guid.TryParse(req.Anchor.Id, out var blueprintCode) ||
                    blueprintCode == Guid.Empty ||
                    !Blueprints.Shape(req.Blueprint, out reason))
                {
                    reason = "This blueprint can't be placed.";
                    return false;
                }
                // The count is checked before expansion against current: 500 existing pieces plus
                // a 20-piece blueprint is refused when the limit is 512, while exactly 512 passes.
                if (current.Pieces.Count + req.Blueprint.Pieces.Count > World.Limit)
                {
                    reason = "Building limit reached (512 pieces).";
                    return false;
                }
                // Expansion is based on the request id. A clash between any produced anchor or
                // piece id and an existing one refuses the whole blueprint.
                var (blueprintAnchors, blueprintPieces) =
                    Blueprints.Expand(req.Blueprint, req.Id, req.Anchor);
                if (blueprintAnchors.Any(a => current.Anchors.Any(x => x.Id == a.Id)) ||
                    blueprintPieces.Any(p => current.Pieces.Any(x => x.Id == p.Id)))
                {
                    reason = "This blueprint can't be placed.";
                    return false;
                }
                var blueprintName = req.Anchor.BaseName;
                var blueprintPropertyCode = req.Anchor.PropertyCode;
                // The naming follows the same rule as a new foundation, except that a blank
                // request starts from the blueprint's name rather than the anchor's.
                if (IsCustomBase(blueprintPropertyCode))
                {
                    if (current.Anchors.Any(a => a.PropertyCode == blueprintPropertyCode))
                        blueprintName = current.Anchors.Where(a => a.PropertyCode == blueprintPropertyCode)
                            .Select(a => a.BaseName).FirstOrDefault(
                                n => !string.IsNullOrWhiteSpace(n)) ?? "";
                    else if (string.IsNullOrWhiteSpace(req.BaseName))
                        blueprintName = PropertySaveNames.FreeBaseName(
                            req.Blueprint.Name, OtherBaseNames(current, blueprintPropertyCode).Concat(GameNames));
                    else
                    {
                        var proposed = req.BaseName.Trim();
                        if (BaseNameProblem(current, proposed, blueprintPropertyCode) is { } problem)
                        {
                            reason = problem;
                            return false;
                        }
                        blueprintName = proposed;
                    }
                }
                // Every new anchor gets the one chosen name, including when the property code is
                // not custom, in which case the name is the anchor's own.
                foreach (var added in blueprintAnchors)
                {
                    added.BaseName = blueprintName;
                    next.Anchors.Add(added);
                }
                next.Pieces.AddRange(blueprintPieces);
                break;
            case "merchant":
                // A null site, or one equal to the usual plot, is stored as null, so the world
                // records a site only when it differs from the usual one. The lot is tested
                // against next.
                var proposedSite = req.Merchant == null || MerchantPlot.IsUsual(req.Merchant)
                    ? MerchantPlot.Usual
                    : req.Merchant;
                if (!MerchantPlot.Valid(proposedSite))
                {
                    reason = "Big John's can't go there.";
                    return false;
                }
                if (MerchantPlot.OnLot(next, proposedSite).Count > 0)
                {
                    reason = "A base is in the way there. Choose open ground for Big John's.";
                    return false;
                }
                next.Merchant = MerchantPlot.IsUsual(proposedSite) ? null : proposedSite.Copy();
                break;
            case "creative":
                // Desired is required here, and the value is inverted: creative true stores
                // PurchasedKits false.
                if (req.Desired is not { } creative)
                {
                    reason = "Incompatible building request.";
                    return false;
                }
                next.PurchasedKits = !creative;
                break;
            case "groundwork":
                // GroundworkRules decides validity. The 1024 cap and the duplicate-id check use
                // current.
                if (req.Patch == null || !GroundworkRules.Valid(req.Patch))
                {
                    reason = "That groundwork can't be done.";
                    return false;
                }
                if (current.Groundwork.Count >= 1024)
                {
                    reason = "Groundwork limit reached (1024 patches). Restore some first.";
                    return false;
                }
                if (current.Groundwork.Any(g => g.Id == req.Patch.Id))
                {
                    reason = "That groundwork was already done.";
                    return false;
                }
                var dug = req.Patch.Copy();
                // The owner is always the requesting player's code, replacing whatever the patch
                // carried.
                dug.OwnerCode = req.PlayerCode;
                next.Groundwork.Add(dug);
                break;
            case "groundrestore":
                // RemoveTargets must hold 1 to 1024 distinct ids, each of an existing patch. If
                // any one of them is missing, the whole restore is refused rather than partly
                // applied.
                if (req.RemoveTargets.Count == 0 || req.RemoveTargets.Count > 1024 ||
                    req.RemoveTargets.Distinct().Count() != req.RemoveTargets.Count ||
                    req.RemoveTargets.Any(id => !current.Groundwork.Any(g => g.Id == id)))
                {
                    reason = "That groundwork has already been restored.";
                    return false;
                }
                next.Groundwork.RemoveAll(g => req.RemoveTargets.Contains(g.Id));
                break;
            case "restore":
                // There may be at most 64 pieces and 16 anchors to restore, and at most 64 removal
                // targets, or 512 when no pieces are restored. For example, 100 targets with no
                // pieces passes, but 100 targets with one piece fails.
                if (req.RemoveTargets.Count > (req.Pieces.Count == 0 ? 512 : 64) ||
                    req.Pieces.Count > 64 ||
                    req.RestoreAnchors.Count > 16)
                {
                    reason = "Undo exceeds transaction limit.";
                    return false;
                }
                // Targets must be distinct GUID strings, and every restored piece's id must be
                // among them, so an undo can bring back only pieces in the set it first clears.
                if (req.RemoveTargets.Count == 0 ||
                    req.RemoveTargets.Distinct().Count() != req.RemoveTargets.Count ||
                    req.RemoveTargets.Any(id => !Guid.TryParse(id, out _)) ||
                    req.Pieces.Any(p => p == null || !req.RemoveTargets.Contains(p.Id)) ||
                    req.RestoreAnchors.Any(a => a == null))
                {
                    reason = "Invalid undo transaction.";
                    return false;
                }
                // The fingerprint of current over the target ids must equal Expected, otherwise
                // the undo is cancelled.
                if (EditHistory.Fingerprint(current, req.RemoveTargets) != req.Expected)
                {
                    reason = "The affected pieces changed. Undo was cancelled.";
                    return false;
                }
                // The order is: clear the targets, add any missing anchors while leaving existing
                // ones as they are, add the restored pieces, then drop anchors left with no
                // pieces. Adding anchors first gives the pieces their origin before Validate runs.
                next.Pieces.RemoveAll(p => req.RemoveTargets.Contains(p.Id));
                foreach (var restoredAnchor in req.RestoreAnchors)
                    if (!next.Anchors.Any(a => a.Id == restoredAnchor.Id))
                        next.Anchors.Add(restoredAnchor.Copy());
                foreach (var restored in req.Pieces)
                {
                    // If one id appears twice in Pieces, the later copy replaces the earlier one.
                    next.Pieces.RemoveAll(p => p.Id == restored.Id);
                    next.Pieces.Add(restored.Copy());
                }
                var restoredPieces = next.Pieces;
                next.Anchors.RemoveAll(a => !restoredPieces.Any(p => p.AnchorId == a.Id));
                break;
            default:
                reason = "Unknown building action.";
                return false;
        }

        // The groundwork of a custom base that is gone entirely goes with it.
        var remainingCodes = next.Anchors.Select(a => a.PropertyCode).ToHashSet();
        // Only codes that existed before this action are considered, so a code loses its
        // groundwork only when its last anchor went in this step. Codes that are not custom never
        // lose groundwork here.
        foreach (var gone in current.Anchors.Select(a => a.PropertyCode)
                     .Where(IsCustomBase).Distinct().Where(c => !remainingCodes.Contains(c)).ToList())
            next.Groundwork.RemoveAll(g => g.PropertyCode == gone);

        // This runs before Validate so that removing or moving an origin deck gets its own
        // message: an edit is told the deck stays, and other actions are told to empty the base
        // first.
        if (LosesOriginDeck(current, next))
        {
            reason = req.Action == "edit"
                ? "This is the base's first foundation, where its workers spawn and rest. It stays in place while the rest of this base is there."
                : "This is the base's first foundation, where its workers spawn and rest. Remove the rest of this base first.";
            return false;
        }

        // On a failed remove the general reason is replaced. A grid deck on the origin square gets
        // the first-foundation message. Otherwise Unsupported names what would be left hanging,
        // such as "This wall holds up 2 floors. Remove those first, ...". With free-placed pieces
        // the list stays empty and the general support message is used.
        if (!Validate(next, out reason))
        {
            if (req.Action == "remove")
            {
                var removed = current.Pieces.FirstOrDefault(p => p.Id == req.Target);
                if (removed is not null && IsDeck(removed) && !removed.FreePlaced &&
                    removed.X == 0 && removed.Z == 0 && removed.Level == 0)
                {
                    reason = "This is the base's first foundation, where its workers spawn and rest. Remove the rest of this base first.";
                    return false;
                }
                var unsupported = next.Pieces.Any(p => p.FreePlaced) ? [] : Unsupported(next);
                reason = unsupported.Count == 0
                    ? "This supports other pieces. Remove those pieces first."
                    : $"This {Name(removed?.Kind ?? PieceKind.Floor)} holds up {Describe(unsupported)}." +
                        (unsupported.Count == 1 ? " Remove that first." : " Remove those first, starting with the furthest out.");
            }
            return false;
        }
        // The revision advances only on success. checked throws on overflow instead of wrapping to
        // a negative revision, which Validate would reject.
        next.Revision = checked(current.Revision + 1);
        return true;
    }
}
