/*
 * Validates and commits build requests on the host, and keeps per-player undo history.
 * ProcessRequest returns at the first failed check: readiness, player lookup, action-specific
 * rules, then Rules.Apply to get a candidate world. It compares that world with State to find the
 * changed pieces, then checks permissions, reach, placement and kits. Only then does it push the
 * new world to the scene helpers and replace State. If that fails before commit, it rebuilds the
 * scene from the old State or disables building. Undo resubmits the newest history entry,
 * RecordClientEdit stores a guest-side history entry, and BeginMove and UpgradeHovered act on the
 * hovered piece.
 */
using HarmonyLib;
using Il2CppFishNet.Object;
using Il2CppInterop.Runtime.Injection;
using Il2CppScheduleOne.Core;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.EntityFramework.PropertyItemManagement;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.UI.Phone.Messages;
using Il2CppScheduleOne.Vehicles.Modification;
using MelonLoader;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace BaseBuilder;

public sealed partial class BuilderMod : MelonMod
{
    /// <summary>
    /// Every rejection returns the reply with Accepted still false. previewOnly stops after the kit
    /// check. ownerKitApplied means kits were already settled elsewhere, so they are neither
    /// checked nor charged. systemEdit skips the blueprint and per-piece reach checks, manual door
    /// holds and the urgent publish flag.
    /// </summary>
    internal BuildReply ProcessRequest(BuildRequest request, bool previewOnly = false,
        bool ownerKitApplied = false, bool systemEdit = false)
    {
        // Even a rejected reply tells the caller which revision the host holds; Revision is
        // refreshed after a successful commit.
        var reply = new BuildReply { Id = request.Id, PlayerCode = request.PlayerCode,
            Session = _sync?.Session ?? "", Revision = State.Revision };
        // Null lists are refused before anything reads them; later steps sort RemoveTargets and
        // count Pieces.
        if (request.Pieces == null || request.RemoveTargets == null || request.RestoreAnchors == null)
        { reply.Reason = "Invalid building transaction."; return reply; }
        if (!IsHost || !WorldReady || _readFailure || _disabled || !GameplayReady())
        { reply.Reason = "Host is not ready to build."; return reply; }
        if (SaveManager.Instance?.IsSaving == true)
        { reply.Reason = "Wait until the host finishes saving."; return reply; }
        // Reach checks below measure from this player's current position.
        var actor = Player.PlayerList.ToArray().FirstOrDefault(p =>
            p != null && p.PlayerCode == request.PlayerCode);
        if (actor == null) { reply.Reason = "Player is not loaded in this session."; return reply; }
        if (request.Action == "homeopen" &&
            !UsefulHomes.ValidateToggle(request, actor, out var toggleError)) {
            reply.Reason = toggleError; return reply;
        }
        // GroundworkAllowed fills the charge and area here, and they are billed only after the new
        // world is committed. The default reason covers a null Patch.
        var groundworkCharge = 0f; var groundworkArea = 0f;
        if (request.Action == "groundwork")
        {
            var reason = "That groundwork can't be done.";
            if (request.Patch == null || !GroundworkAllowed(request.Patch, actor, out reason, out groundworkCharge, out groundworkArea))
            { reply.Reason = reason; NotifyLocal(request, reason); return reply; }
        }
        if (request.Action == "groundrestore" &&
            !GroundRestoreAllowed(request, actor, out var restoreReason))
        { reply.Reason = restoreReason; NotifyLocal(request, restoreReason); return reply; }
        // The blueprint anchor must be within 16 units of the player; the blueprint's own extra
        // reach is added later for its pieces.
        if (request.Action == "blueprint" && request.Anchor != null && !systemEdit &&
            Vector3.Distance(actor.transform.position,
                new Vector3(request.Anchor.X, request.Anchor.Y, request.Anchor.Z)) > 16f) {
            reply.Reason = "That position is out of building reach."; NotifyLocal(request, reply.Reason);
            return reply;
        }
        // Passing IsHost above makes the local player the host, so only the host may run these two
        // actions.
        if ((request.Action is "merchant" or "creative") && !actor.IsLocalPlayer)
        { reply.Reason = request.Action == "merchant"
            ? "Only the host can move Big John's." : "Only the host can change creative mode."; return reply; }
        // Undo must match the top history entry exactly: same Expected value and the same remove
        // targets in any order, so [b, a] matches a stored [a, b]. The pieces and anchors to
        // restore then come from the host's stored entry, not from the client.
        if (request.Action == "restore")
        {
            var entry = _history.Peek(request.PlayerCode);
            if (entry == null || entry.Expected != request.Expected ||
                !entry.RemoveTargets.OrderBy(x => x).SequenceEqual(request.RemoveTargets.OrderBy(x => x)))
            { reply.Reason = "Undo is no longer available for this player."; return reply; }
            request.Pieces = entry.Pieces;
            request.RestoreAnchors = entry.RestoreAnchors;
        }

        if (request.Anchor != null)
        {
            var origin = new Vector3(request.Anchor.X, request.Anchor.Y, request.Anchor.Z);
            // The anchor is stamped with its property before Rules.Apply sees it.
            if (request.Action is "place" or "blueprint")
            {
                // A delivery spot joins the nearest anchor that holds a deck piece, if one lies
                // within 60 units; squared distances are compared, so the limit is 3600. With no
                // such deck the code is empty. Other pieces use the property at the origin, else a
                // custom code made from the anchor.
                var property = request.Piece?.Kind == PieceKind.DeliverySpot
                    ? State.Anchors.Where(a => State.Pieces.Any(p => p.AnchorId == a.Id && Rules.IsDeck(p)))
                        .OrderBy(a => (new Vector3(a.X, a.Y, a.Z) - origin).sqrMagnitude)
                        .FirstOrDefault(a => (new Vector3(a.X, a.Y, a.Z) - origin).sqrMagnitude < 60f * 60f)?.PropertyCode ?? ""
                    : FindProperty(origin)?.PropertyCode ?? CustomProperties.Code(request.Anchor);
                request.Anchor.PropertyCode = property;
                request.Anchor.OwnerCode = request.PlayerCode;
                // When the property already has an anchor, the request copies that anchor's owner
                // and access lists. Building on an existing base therefore keeps its owner instead
                // of making the requester the owner.
                var existingAnchor = State.Anchors.FirstOrDefault(a =>
                    a.PropertyCode == request.Anchor.PropertyCode);
                if (existingAnchor != null)
                {
                    request.Anchor.OwnerCode = existingAnchor.OwnerCode;
                    request.Anchor.BuildAccess = existingAnchor.BuildAccess;
                    request.Anchor.PaintAccess = existingAnchor.PaintAccess;
                    request.Anchor.RemoveAccess = existingAnchor.RemoveAccess;
                    request.Anchor.TrustedPlayers = existingAnchor.TrustedPlayers;
                }
            }
        }
        if (request.Action == "place" && request.Piece?.Kind == PieceKind.DeliverySpot)
        {
            // The dock slot is chosen from the property code, taken from the request anchor or
            // else the piece's existing anchor.
            request.Piece.DockSlot = DeliverySpots.NextSlot(State,
                request.Anchor?.PropertyCode ??
                State.Anchors.FirstOrDefault(a => a.Id == request.Piece.AnchorId)?.PropertyCode ?? "");
        }
        if (request.Action is "place" or "rename" or "blueprint") CustomProperties.GameNames();
        // The candidate world is built in next; State is only replaced at commit, so every
        // rejection below leaves State as it was.
        if (!Rules.Apply(State, request, out var next, out var error))
        { reply.Reason = error; NotifyLocal(request, error); return reply; }
        // Lamps that the light switch changes are dropped from HomeOpen in the candidate world.
        if (request.Action == "lights" && _lighting != null)
            foreach (var lamp in _lighting.LampsSwitchedBetween(State, next).ToArray())
                next.HomeOpen.Remove(lamp);
        // Door toggles skip the size limit; every other action must still fit the save encoding.
        if (request.Action != "door" && !Codec.Fits(next))
        { reply.Reason = "Your bases hold too much building data to save safely. Remove something before adding more."; NotifyLocal(request, reply.Reason); return reply; }
        // Base reach is 16 units. A pure-removal undo adds twice the group spread, and since the
        // spread is capped at 120, that adds at most 240.
        var reach = 16f;
        if (request.Action == "blueprint" && request.Blueprint != null)
            reach += Blueprints.Reach(request.Blueprint);
        if (request.Action == "restore" && request.Pieces.Count == 0)
            reach += GroupSpread(request.RemoveTargets) * 2f;
        var oldPieces = PiecesById(State);
        var newPieces = PiecesById(next);
        // Ids from both worlds are kept only when the piece differs by reference and by encoding,
        // so pieces carried over unchanged are ignored.
        var changedIds = State.Pieces.Select(p => p.Id).Union(next.Pieces.Select(p => p.Id)).Where(id =>
        {
            oldPieces.TryGetValue(id, out var x); newPieces.TryGetValue(id, out var y);
            return !ReferenceEquals(x, y) && Codec.Encode(x) != Codec.Encode(y);
        }).ToArray();
        // These are the bases touched by the change, looked up in the old world first and then in
        // next, deduplicated by id; each must grant the action.
        var targetAnchors = changedIds.SelectMany(id => new[]
            { State.Pieces.FirstOrDefault(p => p.Id == id), next.Pieces.FirstOrDefault(p => p.Id == id) })
            .Where(p => p != null).Select(p => State.Anchors.FirstOrDefault(a => a.Id == p.AnchorId) ??
                next.Anchors.FirstOrDefault(a => a.Id == p.AnchorId))
            .Where(a => a != null).DistinctBy(a => a.Id).ToList();
        // A request that changes nothing but names a target is still checked against that piece's
        // base.
        if (targetAnchors.Count == 0 && request.Target != "")
        {
            var target = State.Pieces.FirstOrDefault(p => p.Id == request.Target);
            if (target != null) targetAnchors.Add(State.Anchors.First(a => a.Id == target.AnchorId));
        }
        if (targetAnchors.Any(a => !BasePermissions.Allows(a, request.PlayerCode,
                request.Action, actor.IsLocalPlayer)))
        { reply.Reason = "The base owner has not granted permission for this action."; NotifyLocal(request, reply.Reason); return reply; }
        // Pieces that vanish as a side effect of another action need remove permission as well;
        // explicit remove and restore are already covered by the check above.
        var removedAnchors = changedIds.Where(id => oldPieces.ContainsKey(id) && !newPieces.ContainsKey(id))
            .Select(id => State.Anchors.FirstOrDefault(a => a.Id == oldPieces[id].AnchorId))
            .Where(a => a != null).DistinctBy(a => a.Id).ToList();
        if (request.Action is not ("remove" or "restore") && removedAnchors.Any(a =>
            !BasePermissions.Allows(a, request.PlayerCode, "remove", actor.IsLocalPlayer)))
        { reply.Reason = "The base owner has not granted permission to remove pieces here."; NotifyLocal(request, reply.Reason); return reply; }
        foreach (var id in changedIds)
        {
            oldPieces.TryGetValue(id, out var before);
            newPieces.TryGetValue(id, out var after);
            // A piece counts as reshaped when it appears, disappears, or changes kind, style,
            // foundation height or pose. Other field changes skip the equipment, delivery and
            // placement checks below but still face the reach check.
            var changedInPlace = before == null || after == null || before.Kind != after.Kind ||
                before.Style != after.Style || before.FoundationHeight != after.FoundationHeight ||
                !FreeStructureGeometry.SamePose(before, after);
            if (before != null)
            {
                var anchor = State.Anchors.First(a => a.Id == before.AnchorId);
                var p = Rules.Position(anchor, before);
                // Reach is measured to the piece's old position.
                if (!systemEdit && Vector3.Distance(actor.transform.position,
                        new Vector3(p.X, p.Y, p.Z)) > reach)
                { reply.Reason = "That piece is out of reach."; return reply; }
                if (changedInPlace && _renderer?.HasEquipment(id) == true)
                { reply.Reason = "Move the equipment off this floor before editing it."; NotifyLocal(request, reply.Reason); return reply; }
                if (changedInPlace && before.Kind == PieceKind.DeliverySpot && _deliveries?.IsBusy(id) == true)
                { reply.Reason = "Wait until the delivery bay and truck are empty."; return reply; }
                // When the last piece of an anchor goes and the anchor leaves next, the property
                // helper may refuse and give its reason.
                if (after == null && !next.Anchors.Any(x => x.Id == anchor.Id) &&
                    _properties?.CanRemove(anchor.Id, out var lockReason) == false)
                { reply.Reason = lockReason; return reply; }
            }
            // New or reshaped pieces are checked against their anchor in the candidate world,
            // within the same reach.
            if (after != null && changedInPlace)
            {
                var a = next.Anchors.First(a => a.Id == after.AnchorId);
                if (!CheckPlacement(a, after, actor, out var reason, reach))
                { reply.Reason = reason; NotifyLocal(request, reason); return reply; }
            }
        }
        // A no-op on a target still requires the piece to exist within 16 units; homeopen is
        // exempt.
        if (changedIds.Length == 0 && request.Target != "" && request.Action != "homeopen")
        {
            var p = State.Pieces.FirstOrDefault(x => x.Id == request.Target);
            if (p == null) { reply.Reason = "Piece not found."; return reply; }
            var pos = Rules.Position(State.Anchors.First(a => a.Id == p.AnchorId), p);
            if (Vector3.Distance(actor.transform.position, new Vector3(pos.X, pos.Y, pos.Z)) > 16f)
            { reply.Reason = "Base is out of reach."; return reply; }
        }
        // The plan lists kit changes between the two worlds. Only the local host is checked here.
        // Remote players must arrive with ownerKitApplied, and that rule is enforced after the
        // preview return, so a remote preview is accepted without a kit check.
        var plan = InventoryPlan.Between(State, next);
        var canUseNearbyStorage = OwnerKitRules.NearbyStorage(request);
        if (UsePurchasedKits && plan.Count > 0 && !ownerKitApplied && actor.IsLocalPlayer &&
            !CommerceCatalog.CanChange(plan, canUseNearbyStorage))
        { reply.Reason = CommerceCatalog.ChangeProblem(plan, canUseNearbyStorage); NotifyLocal(request, reply.Reason); return reply; }
        if (previewOnly) { reply.Accepted = true; return reply; }
        if (UsePurchasedKits && plan.Count > 0 && !actor.IsLocalPlayer && !ownerKitApplied)
        { reply.Reason = "Remote inventory authorization is required."; return reply; }
        // These two flags let the catch block choose between rollback and shutdown.
        var applied = false;
        var ownerKitChanged = false;
        try
        {
            // Door-only changes take a fast path when the renderer accepts them; anything else
            // rebuilds every scene helper from next. A grid failure throws into the catch.
            var doorOnly = request.Action is "door" or "homeopen" && _renderer != null && WorldDiff.DoorsOnly(State, next) &&
                _renderer.ApplyDoors(next);
            if (!doorOnly) {
                VegetationClearance.Apply(next);
                _properties ??= new CustomProperties(); _properties.Apply(next);
                _renderer.Apply(next); _deliveries ??= new DeliverySpots(); _deliveries.Apply(next);
                if (!_renderer.GridsReady(next, out error)) throw new InvalidOperationException(error);
            }
            // Kits are charged only after the scene shows the new world. If charging fails, the
            // scene is rebuilt from the unchanged State and nothing is charged.
            ownerKitChanged = UsePurchasedKits && plan.Count > 0 && !ownerKitApplied;
            if (ownerKitChanged && !CommerceCatalog.ChangeOwnedKit(new KitChange
            { Id = request.Id, PlayerCode = actor.PlayerCode, Session = SessionId,
                Lines = plan, NearbyStorage = canUseNearbyStorage }))
            {
                VegetationClearance.Apply(State); _properties.Apply(State);
                _renderer.Apply(State); _deliveries.Apply(State);
                reply.Reason = "Inventory changed. Build cancelled without charging kits.";
                return reply;
            }
            var gardenPatch = GardenPatchEdit(request, State);
            // History stores the old and new worlds before State is replaced; garden patch edits
            // are never recorded.
            if (request.Action is "place" or "remove" or "edit" or "paint" or "blueprint" && !gardenPatch)
                _history.Record(request.PlayerCode, State, next);
            // A processed restore consumes the entry it matched.
            if (request.Action == "restore") _history.Pop(request.PlayerCode);
            // A player closing a door adds a manual hold on it; opening the door releases the
            // hold.
            if (request.Action == "door" && !systemEdit)
            {
                var changed = next.Pieces.First(p => p.Id == request.Target);
                if (changed.DoorOpen) _manualDoorHolds.Remove(changed.Id);
                else _manualDoorHolds.Add(changed.Id);
            }
            if (groundworkCharge > 0) ChargeGroundwork(groundworkCharge, groundworkArea);
            var before = State;
            // This is the commit point. An exception after it returns the accepted reply without
            // rollback.
            State = next; applied = true; _dirty = true; reply.Accepted = true;
            reply.Revision = State.Revision;
            if (!systemEdit) _urgentPublish = true;
            if (!doorOnly) { _lighting ??= new BaseLighting(); _lighting.Refresh(_renderer, State); }
            if (request.Action == "lights" && _lighting != null) {
                // before still holds the old world, so the switch can compare old and new lamps.
                var switched = _lighting.SwitchBase(before, State);
                if (switched > 0) Note($"Base light switch set {switched} lamp(s) through the game's own switch.");
            }
            _weather ??= new BaseWeather(); _weather.Apply(State);
            // Ground edits reapply vegetation and ground shape and refresh ground navigation.
            if (request.Action is "groundwork" or "groundrestore")
                { VegetationClearance.Apply(State); GroundShaper.Apply(State); MarkGroundNavigation(before, State); }
            if (request.Action is "place" or "remove" or "edit" or "restore" or "blueprint")
                MarkNavigation(before, State, changedIds);
            // A door placed too far above the outside ground yields a rise, reported in
            // centimetres rounded to 5: a rise of 0.37 gives 37 / 5 = 7.4, which rounds to 7, so
            // 35 cm.
            var doorRise = request.Action == "place" && request.Piece != null && Rules.IsDoor(request.Piece)
                ? DoorRise(request.Piece.Id) : 0f;
            var storageUsed = ownerKitChanged && CommerceCatalog.LastStorageTaken +
                CommerceCatalog.LastStorageStored > 0;
            if (storageUsed) Note($"Kits for {request.Action}: {CommerceCatalog.LastStorageTaken} taken from storage nearby, {CommerceCatalog.LastStorageStored} put into it.");
            // Only the local player gets a confirmation; the storage note takes priority over the
            // action message.
            if (actor.IsLocalPlayer && !gardenPatch)
                NotifyLocal(request, storageUsed ? KitStorage.Note(request.Action) :
                request.Action == "restore" ? "Undo confirmed." :
                request.Action == "edit" ? "Edit confirmed." :
                doorRise > 0 ? $"Built. This door is about {Mathf.Round(doorRise * 100f / 5f) * 5f:F0} cm above the ground outside, too high to step up. Add Entrance steps in front of it so people can walk in." :
                request.Action is "place" or "blueprint" ? "Built." :
                request.Action == "remove" ? "Removed." :
                request.Action == "merchant" ? FurnitureTrader.TakeMoveBackNotice() ?? (State.Merchant == null
                    ? "Big John's is going back to his usual spot." : "Big John's is moving.") :
                request.Action == "groundwork" ? groundworkCharge > 0
                    ? "Ground levelled: " + SettingRules.Money(groundworkCharge) + " from the bank." : "Ground levelled." :
                request.Action == "groundrestore" ? "Ground restored." :
                request.Action == "creative" ? State.PurchasedKits
                    ? "Creative mode is off. Building uses kits again."
                    : "Creative mode is on. Build without kits." : "");
        }
        catch (Exception ex)
        {
            LoggerInstance.Error(ex);
            // A committed world is kept even when a later step throws.
            if (applied) return reply;
            // Rollback is tried only when no kits were charged. The scene is rebuilt from the old
            // State, and the edit is rejected cleanly if the grids come back ready or no renderer
            // exists.
            if (!ownerKitChanged)
            {
                try
                {
                    VegetationClearance.Apply(State);
                    _properties ??= new CustomProperties(); _properties.Apply(State);
                    _renderer?.Apply(State); _deliveries ??= new DeliverySpots(); _deliveries.Apply(State);
                    if (_renderer == null || _renderer.GridsReady(State, out _)) {
                        reply.Accepted = false; reply.Reason = "That edit could not be applied and was undone. Your base is unchanged.";
                        NotifyLocal(request, reply.Reason); return reply;
                    }
                }
                catch (Exception restoreEx) { LoggerInstance.Error("Restoring the base after a failed edit also failed: " + restoreEx); }
            }
            // When kits were charged, or the rollback failed, building is disabled and build mode
            // closed rather than risk saving a mismatched world.
            reply.Accepted = false;
            reply.Reason = "Build failed; saving is paused to preserve data.";
            _disabled = true;
            LeaveBuildMode();
        }
        return reply;
    }

    /// <summary>
    /// Returns the largest distance from the centroid of the chosen pieces, capped at 120. Two
    /// pieces 10 units apart give 5. Fewer than two located pieces give 0.
    /// </summary>
    float GroupSpread(IEnumerable<string> ids)
    {
        var anchors = State.Anchors.ToDictionary(a => a.Id);
        var chosen = new HashSet<string>(ids);
        var positions = State.Pieces.Where(p => chosen.Contains(p.Id) && anchors.ContainsKey(p.AnchorId))
            .Select(p => { var pos = Rules.Position(anchors[p.AnchorId], p);
                return new Vector3(pos.X, pos.Y, pos.Z); }).ToList();
        if (positions.Count < 2) return 0f;
        var centre = positions.Aggregate(Vector3.zero, (sum, v) => sum + v) / positions.Count;
        return Math.Min(120f, positions.Max(v => Vector3.Distance(v, centre)));
    }

    /// <summary>
    /// The newest entry is resubmitted with a fresh id and the current session. It stays in history
    /// until a restore is processed; ProcessRequest and RecordClientEdit then pop it.
    /// </summary>
    internal void Undo()
    {
        var entry = _history.Peek(Player.Local.PlayerCode);
        if (entry == null) { Notify("Nothing to undo in this session.", 4f); return; }
        entry.Id = Guid.NewGuid().ToString(); entry.Session = SessionId;
        _sync?.Submit(entry);
    }

    // A request that places or targets a garden patch; neither the host nor a guest records it for undo.
    private static bool GardenPatchEdit(BuildRequest request, World world) =>
        request.Piece?.Kind == PieceKind.GardenPatch ||
        world.Pieces.Any(p => p.Id == request.Target && p.Kind == PieceKind.GardenPatch);

    /// <summary>
    /// Builds the guest's history entry from before plus only this request's pieces, so other
    /// changes that show up in after are not captured for undo.
    /// </summary>
    internal void RecordClientEdit(BuildRequest request, World before, World after)
    {
        if (request.Action == "restore") { _history.Pop(request.PlayerCode); return; }
        if (request.Action == "blueprint" && request.Blueprint != null && request.Anchor != null)
        {
            // The piece ids a blueprint creates come from expanding it with the request id and
            // anchor. Only those pieces are copied from after, and only new anchors that those
            // pieces use.
            var (_, expected) = Blueprints.Expand(request.Blueprint, request.Id, request.Anchor);
            var ids = expected.Select(p => p.Id).ToHashSet();
            var updated = before.Copy();
            updated.Pieces.RemoveAll(p => ids.Contains(p.Id));
            updated.Pieces.AddRange(after.Pieces.Where(p => ids.Contains(p.Id)).Select(p => p.Copy()));
            foreach (var anchor in after.Anchors.Where(a => !updated.Anchors.Any(x => x.Id == a.Id) && updated.Pieces.Any(p => p.AnchorId == a.Id)))
                updated.Anchors.Add(anchor.Copy());
            _history.Record(request.PlayerCode, before, updated);
            return;
        }
        if (request.Action is not ("place" or "remove" or "edit" or "paint")) return;
        if (GardenPatchEdit(request, before)) return;
        // A single-piece edit targets the new piece's id or the request target. If that piece is
        // absent from after, as on remove, it stays removed in the entry.
        var id = request.Piece?.Id ?? request.Target;
        var updatedState = before.Copy();
        updatedState.Pieces.RemoveAll(p => p.Id == id);
        var changed = after.Pieces.FirstOrDefault(p => p.Id == id);
        if (changed != null) updatedState.Pieces.Add(changed.Copy());
        // Every anchor that exists only in after is copied, whether or not this piece uses it.
        foreach (var anchor in after.Anchors.Where(a => !updatedState.Anchors.Any(x => x.Id == a.Id)))
            updatedState.Anchors.Add(anchor.Copy());
        _history.Record(request.PlayerCode, before, updatedState);
    }

    /// <summary>
    /// The preview is refreshed first so that _hover reflects the current aim. The hovered piece is
    /// copied into _moving, and the builder adopts its kind, style and rotation with paint mode
    /// off.
    /// </summary>
    void BeginMove()
    {
        UnlockPreview(); UpdatePreview();
        if (_hover == null) { Notify("Aim at a placed piece, then press M.", 4f); return; }
        if (_renderer?.HasEquipment(_hover.Data.Id) == true)
        { Notify("Move its equipment first.", 4f); return; }
        _moving = _hover.Data.Copy();
        _kind = _moving.Kind; _style = _moving.Style; _rotation = _moving.Rotation; _painting = false;
    }

    /// <summary>
    /// Sends an edit that gives the hovered piece the currently selected style. Expected carries
    /// the hash of the piece as it looked when the request was made.
    /// </summary>
    void UpgradeHovered()
    {
        UpdatePreview();
        if (_hover == null) { Notify("Aim at a placed piece to change its material.", 4f); return; }
        var updated = _hover.Data.Copy();
        updated.Style = _style;
        var request = NewRequest("edit", updated.Id, updated, null);
        request.Expected = Codec.Hash(Codec.Encode(_hover.Data));
        _sync?.Submit(request);
    }
}
