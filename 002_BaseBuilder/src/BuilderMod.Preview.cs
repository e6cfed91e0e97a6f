/*
 * Builds the placement preview for each frame. It reads where the player is aiming, picks the base
 * anchor the new piece should join or makes a fresh anchor, and turns the aim point into a
 * candidate piece's grid cell, level, rotation and offsets. Most exits set `_reason` and either
 * hide the preview or show an invalid guide. A pass that reaches the end leaves `_candidate`,
 * `_candidateAnchor` and `_newAnchor` set and calls `ValidatePreview`. `GardenGround` sets resting
 * height and depth from a 3×3 grid of ground rays, and `IsOutdoorFurniture` sorts decor ids by
 * family.
 */
using MelonLoader;
using HarmonyLib;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.DevUtilities;
using Il2CppFishNet.Managing;
using UnityEngine;
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace BaseBuilder;

public sealed partial class BuilderMod : MelonMod
{
    /// <summary>
    /// Runs one preview pass. The order of checks matters: early-return modes come first, then
    /// anchor choice, then positioning, then ground checks, so later steps can rely on `joinable`
    /// being non-null.
    /// </summary>
    private void UpdatePreviewCore()
    {
        // These early returns happen before the candidate fields are reset, so the fields keep
        // whatever the previous pass left in them.
        if (_plan != null) return;
        if (_capturing || _groundwork) return;
        if (_renderer != null) _renderer.ShowPlacementGuides = BuilderUiScale.Guides;

        // Keep the locked piece at the spot it was first aimed at.
        if (_lockedPiece != null && _lockedAnchor != null && !_painting)
        {
            // The candidate is rebuilt from the locked piece on every frame, and the current
            // `_style` is applied on top, so a style change shows up while the spot stays fixed.
            _candidate = _lockedPiece.Copy();
            _candidate.Style = _style;
            _candidateAnchor = _lockedAnchor;
            // `_newAnchor` is only set when the locked anchor was itself new, so locking onto an
            // existing base does not mark that base as new.
            _newAnchor = _lockedNew ? _lockedAnchor : null;
            _hover = null;
            if (Rules.IsGroundSupport(_candidate))
            {
                // When the ground check fails, the preview is drawn as invalid at the locked spot.
                // `_reason` has already been filled by the out parameter.
                if (!FoundationGround(_lockedAnchor, _candidate, Il2CppScheduleOne.PlayerScripts.Player.Local, out var h, out _reason))
                {
                    _valid = false; _renderer?.Preview(_lockedAnchor, _candidate, false); return;
                }
                _candidate.FoundationHeight = h;
            }
            ValidatePreview(); return;
        }

        // Clears the last frame's result. The default `_reason` stands if a later branch returns
        // without setting its own.
        _candidate = null;
        _candidateAnchor = null;
        _newAnchor = null;
        _valid = false;
        _hover = null;
        _reason = "Aim at the ground to place a foundation.";
        // The `12f` reach matches the 12 m mentioned in the fallback message further down.
        bool aiming = Look(out var aimed, 12f);
        // Non-paint modes bow out until a kit is owned — see UsePurchasedKits.
        if (!_painting && _moving == null && !ShowAllBuildPieces && UsePurchasedKits && _visibleBuildShapes.Length == 0)
        {
            // `_hover` is still set here even though placement is blocked, so the aimed-at piece
            // can be highlighted.
            _hover = aiming ? _renderer?.Hit(aimed.collider) : null;
            _reason = "No building kits. Order them on your phone from Big John's, or visit his yard (on your map). Tab shows all pieces.";
            _renderer?.HidePreview();
            return;
        }
        if (InBasementMode)
        {
            var view = aiming ? _renderer?.Hit(aimed.collider) : null;
            // Basement digging needs a gridded deck on level 0. When that holds, the pass falls
            // through to normal placement instead of returning.
            if (view == null || !Rules.IsDeck(view.Data) || view.Data.Level != 0 || view.Data.FreePlaced)
            {
                _hover = view;
                _reason = "Aim at a floor on your ground floor to dig a basement under it.";
                _renderer?.HidePreview();
                return;
            }
        }
        if (InStairsDownMode)
        {
            var aimedView = aiming ? _renderer?.Hit(aimed.collider) : null;
            var a = aimedView == null ? null : State.Anchors.FirstOrDefault(x => x.Id == aimedView.Data.AnchorId);
            // Stairs down need a gridded level-0 floor tile whose cell `Cellar` reports as lying
            // over a basement.
            if (aimedView == null || a == null || aimedView.Data.Kind != PieceKind.Floor || aimedView.Data.Level != 0 ||
                aimedView.Data.FreePlaced || !Cellar(a.Id, aimedView.Data.X, aimedView.Data.Z))
            {
                _hover = aimedView;
                _reason = "Aim at a floor tile over your basement to put stairs down into it.";
                _renderer?.HidePreview();
                return;
            }
            // A negative result from `StairsDown` means the stairs are blocked. Its out reason is
            // shown, and the room box is drawn in the bad-guide colour.
            if (StairsDown(a, aimedView.Data.X, aimedView.Data.Z, _rotation, out var reason) < 0)
            {
                _hover = aimedView;
                _reason = reason;
                _renderer?.HidePreview();
                _guideBoxes.Add(Room(a, aimedView.Data.X, aimedView.Data.Z, GuideBad));
                return;
            }
        }
        Vector3 aimPoint = aimed.point;
        Vector3 aimNormal = aimed.normal;
        // With no ray hit, the view ray is projected onto a horizontal plane. The plane's height
        // is that of the deck piece nearest the player, or the player's own height when no deck
        // exists.
        if (!aiming)
        {
            var cam = Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerCamera>.Instance.Camera;
            // `FirstOrDefault` yields a default tuple when there are no decks. That tuple is never
            // read, because `preferred` only uses `support` when a deck exists.
            var support = State.Pieces.Where(Rules.IsDeck)
                .Select(p => new { Piece = p, Anchor = State.Anchors.First(a => a.Id == p.AnchorId) })
                .Select(x => Rules.Position(x.Anchor, x.Piece))
                .OrderBy(p => (new Vector3(p.Item1, p.Item2, p.Item3) - Il2CppScheduleOne.PlayerScripts.Player.Local.transform.position).sqrMagnitude)
                .FirstOrDefault();
            var origin = cam.transform.position;
            var forward = cam.transform.forward;
            float preferred = State.Pieces.Any(Rules.IsDeck) ? support.Item2 : Il2CppScheduleOne.PlayerScripts.Player.Local.transform.position.y;
            // Painting and a world with no decks skip the projection entirely. A projection that
            // misses within 12 also fails here.
            if (!State.Pieces.Any(Rules.IsDeck) || _painting ||
                !PlacementGeometry.TryPlane((origin.x, origin.y, origin.z), (forward.x, forward.y, forward.z), preferred, 12, out var projected))
            {
                _reason = "Look down at clear ground or a building piece within 12 m.";
                ShowInvalidGuide(origin + forward * 6f - Vector3.up * 0.5f);
                return;
            }
            aimPoint = new Vector3(projected.Item1, projected.Item2, projected.Item3);
            // A projected point is treated as resting on flat ground.
            aimNormal = Vector3.up;
        }
        // `_hover` comes only from a real ray hit and never from a projected point.
        _hover = aiming ? _renderer?.Hit(aimed.collider) : null;
        // Over water, aim at the seabed; aimed-at pieces keep precedence.
        float seabed = 0f, seaDepth = 0f;
        // The flood test is skipped when a piece is under the crosshair. Lowering `aimPoint.y` to
        // the seabed moves all later placement onto the sea floor.
        bool flooded = aiming && _hover == null &&
            SeaLevel.At(aimPoint.x, aimPoint.z, out seabed, out seaDepth) &&
            SeaRules.Flooded(aimPoint.y, seabed);
        if (flooded) aimPoint.y = seabed;
        // This is the second step of a two-click remove. It only applies while the armed id
        // matches the hovered piece and the arming time has not run out.
        if (!_painting && _moving == null && _removeArmed.Length > 0 && Time.realtimeSinceStartup < _removeArmedUntil
            && _hover != null && _hover.Data.Id == _removeArmed)
        {
            _valid = false; _reason = "Right-click again to remove the piece outlined in red.";
            _renderer?.Preview(State.Anchors.FirstOrDefault(a => a.Id == _hover.Data.AnchorId), _hover.Data, false);
            return;
        }
        if (_painting)
        {
            // Any hovered piece can be painted except a delivery spot.
            _valid = _hover != null && _hover.Data.Kind != PieceKind.DeliverySpot;
            _reason = _valid ? "" : "Aim at a placed building piece to paint.";
            var anchor = _hover == null ? null : State.Anchors.First(a => a.Id == _hover.Data.AnchorId);
            _renderer?.Preview(anchor, _hover?.Data, _valid);
            return;
        }
        // A garden patch kind falls back to a foundation here, and a move of a garden patch is
        // dropped.
        if (_kind == PieceKind.GardenPatch || _moving?.Kind == PieceKind.GardenPatch)
        {
            _kind = PieceKind.Foundation;
            _moving = null;
        }

        // Anchor priority runs in this order: the hovered piece's base, then the moved piece's own
        // base, then no base when hovering a delivery spot (unless moving), then the nearest base
        // within join reach.
        Anchor joinable = _hover == null ? null : State.Anchors.FirstOrDefault(a => a.Id == _hover.Data.AnchorId);
        if (_moving != null) joinable = State.Anchors.FirstOrDefault(a => a.Id == _moving.AnchorId);
        if (_moving == null && _hover?.Data.Kind == PieceKind.DeliverySpot) joinable = null;
        if (joinable == null) joinable = Rules.JoinableBase(State, aimPoint.x, aimPoint.y, aimPoint.z, Rules.JoinReach, Rules.JoinHeight);
        // A chosen base takes a new foundation or floor even from a distance.
        if (joinable == null && _joinBase.Length > 0 &&
            _kind is PieceKind.Floor or PieceKind.Foundation)
        {
            // The wider ask-reach search is limited to the chosen base id in `_joinBase`, and only
            // applies to foundations and floors.
            joinable = Rules.JoinableBase(State, aimPoint.x, aimPoint.y, aimPoint.z, Rules.AskReach, Rules.AskHeight, _joinBase);
        }
        // Alt starts a separate base instead of joining the nearest one.
        if (_moving == null && _kind is PieceKind.Floor or PieceKind.Foundation &&
            (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)))
        {
            joinable = null;
        }
        // `freeOrigin` decides whether a new anchor's X and Z are snapped, and it is used only in
        // the new-base branch below.
        bool freeOrigin = PlacementGeometry.UsesFreeOrigin(FreeBasePosition, _kind, _moving != null);
        // The fresh Guid is replaced by the moved piece's id further down when moving.
        var p = new Piece { Id = Guid.NewGuid().ToString(), Kind = _kind, Style = _style };

        if (_kind == PieceKind.DeliverySpot)
        {
            // Park on the base nearest to the aimed point, within 60 m.
            var target = State.Anchors.Where(a => State.Pieces.Any(p => p.AnchorId == a.Id && Rules.IsDeck(p)))
                .OrderBy(a => (new Vector3(a.X, a.Y, a.Z) - aimPoint).sqrMagnitude)
                .FirstOrDefault(a => (new Vector3(a.X, a.Y, a.Z) - aimPoint).sqrMagnitude < 60f * 60f);
            // Holding Shift gives finer 0.1 snapping instead of 0.5.
            float step = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) ? 0.1f : 0.5f;
            float x = PlacementGeometry.OriginCoordinate(aimPoint.x, step, FreePlacement);
            float z = PlacementGeometry.OriginCoordinate(aimPoint.z, step, FreePlacement);
            if (_moving != null && joinable != null)
            {
                // `4 - r & 3` parses as `(4 - r) & 3`, which gives the rotation count that undoes
                // the anchor's rotation. For example, r = 1 gives 3, and r = 0 gives 4 & 3 = 0.
                // The world offset is turned into the anchor's local frame this way.
                var l = Rules.Rotate(x - joinable.X, z - joinable.Z, 4 - joinable.Rotation & 3);
                FreeStructureGeometry.SetLocalPosition(p, l.Item1, aimPoint.y + 0.02f - joinable.Y, l.Item2);
                p.Rotation = _rotation;
            }
            else
            {
                // When not moving, a delivery spot gets its own anchor 0.02 above the aim point,
                // and the spot's offsets stay relative to that anchor.
                joinable = new Anchor
                {
                    Id = Guid.NewGuid().ToString(), X = x, Y = aimPoint.y + 0.02f, Z = z,
                    Rotation = _rotation, PropertyCode = target?.PropertyCode ?? ""
                };
                _newAnchor = joinable;
            }
            // The dock slot is numbered per property code. A moved spot later gets its old slot
            // back.
            p.DockSlot = DeliverySpots.NextSlot(State, joinable.PropertyCode);
        }
        // Starting a new base requires a real hit, a foundation or floor, and ground that faces up
        // enough. Foundations accept a normal.y of 0.65 or more, while floors need 0.85 or more.
        if (joinable == null)
        {
            if (!aiming)
            {
                _reason = "Aim at solid ground to start a separate base.";
                ShowInvalidGuide(aimPoint);
                return;
            }
            if (_kind is not (PieceKind.Foundation or PieceKind.Floor))
            {
                _reason = "Start with a foundation or floor, then attach other pieces.";
                ShowInvalidGuide(aimPoint);
                return;
            }
            if (aimNormal.y < (_kind == PieceKind.Foundation ? 0.65f : 0.85f))
            {
                _reason = "Choose upward-facing ground beneath the foundation.";
                ShowInvalidGuide(aimPoint);
                return;
            }
            if (flooded && _kind == PieceKind.Floor)
            {
                _reason = SeaRules.FloorAtSea;
                ShowInvalidGuide(aimPoint);
                return;
            }
            // This step value is passed on to OriginCoordinate along with freeOrigin.
            float step = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) ? 0.1f : 0.5f;
            // The new anchor sits on the aim point, raised by the foundation height or by 0.25 for
            // a floor. The grid fields of `p` are not set in this branch, so the first piece keeps
            // `Piece`'s defaults relative to this anchor.
            joinable = new Anchor
            {
                Id = Guid.NewGuid().ToString(),
                X = PlacementGeometry.OriginCoordinate(aimPoint.x, step, freeOrigin),
                Y = aimPoint.y + (_kind == PieceKind.Foundation ? _foundationHeight : 0.25f),
                Z = PlacementGeometry.OriginCoordinate(aimPoint.z, step, freeOrigin),
                Rotation = _rotation
            };
            // At sea, the deck height from `SeaRules.StartDeck` overrides the normal lift.
            if (flooded) joinable.Y = SeaRules.StartDeck(_foundationHeight, seabed, seaDepth);
            // The nearest known property's code is used when one exists. Otherwise
            // `CustomProperties.Code` derives a code from the anchor.
            joinable.PropertyCode = FindProperty(new Vector3(joinable.X, joinable.Y, joinable.Z))?.PropertyCode
                ?? CustomProperties.Code(joinable);
            _newAnchor = joinable;
        }
        else if (_kind != PieceKind.DeliverySpot && FreePlacement)
        {
            p.Rotation = _rotation;
            // Free placement works in the anchor's local frame, using the same inverse-rotation
            // trick as the delivery spot branch.
            var origin = Rules.Rotate(aimPoint.x - joinable.X, aimPoint.z - joinable.Z, 4 - joinable.Rotation & 3);
            float localY = aimPoint.y - joinable.Y;
            // For edge pieces and light switches, the aim point marks a face. The stored position
            // is pulled back 2 (or 1.8 for a switch) along the piece's rotation.
            var edgeOffset = Rules.Rotate(0, Rules.IsEdge(p) ? 2 :
                p.Kind == PieceKind.LightSwitch ? 1.8f : 0, p.Rotation);
            // Pieces that attach to something take the hovered piece's local height instead of the
            // raw hit height.
            if (Rules.IsEdge(p) || Rules.IsClimb(p) || p.Kind is PieceKind.EntranceSteps or PieceKind.SupportColumn or PieceKind.Driveway)
                localY = _hover != null ? Rules.LocalPosition(_hover.Data).Item2 : localY;
            // A roof goes one 3-unit level above a hovered non-roof piece, or stays level with a
            // hovered roof.
            if (Rules.IsRoof(p)) localY = _hover != null ? Rules.LocalPosition(_hover.Data).Item2 + (Rules.IsRoof(_hover.Data) ? 0 : 3) : localY;
            if (p.Kind == PieceKind.Floor && _hover != null && (Rules.IsFullWall(_hover.Data) || Rules.IsClimb(_hover.Data)))
                localY = Rules.LocalPosition(_hover.Data).Item2 + 3;
            // A light switch's height is lowered by the `GardenUneven` constant.
            if (p.Kind == PieceKind.LightSwitch) localY -= GardenUneven;
            // Aimed at bare ground, lift a foundation or floor by its resting height.
            if (aiming && _hover == null && (Rules.IsGroundSupport(p) || p.Kind == PieceKind.Floor))
                localY += p.Kind == PieceKind.Foundation ? _foundationHeight : 0.25f;
            // A flooded foundation is raised to at least the sea minimum deck height.
            if (flooded && p.Kind == PieceKind.Foundation)
                localY = Math.Max(localY,
                    SeaRules.MinDeck(seabed, seaDepth) - joinable.Y);
            // `_levelOffset` counts whole 3-unit levels on top of the fine `_freeHeightOffset`.
            FreeStructureGeometry.SetLocalPosition(p, origin.Item1 - edgeOffset.Item1, localY + _freeHeightOffset + _levelOffset * 3, origin.Item2 - edgeOffset.Item2);
        }
        else if (_kind != PieceKind.DeliverySpot)
        {
            // Without a hover, the host is the deck on this base that scores lowest on squared
            // horizontal distance plus four times the height gap. For example, a deck 1 m away but
            // 2 m below scores 1 + 8 = 9, so it loses to a deck 2 m away at the same height, which
            // scores 4.
            var host = _hover?.Data ?? State.Pieces.Where(x => x.AnchorId == joinable.Id && Rules.IsDeck(x)).OrderBy(x =>
            {
                var p = Rules.Position(joinable, x);
                return (p.Item1 - aimPoint.x) * (p.Item1 - aimPoint.x) + (p.Item3 - aimPoint.z) * (p.Item3 - aimPoint.z) + Math.Abs(p.Item2 - aimPoint.y) * 4;
            }).FirstOrDefault();
            float hostX = host?.OffsetX ?? 0f;
            float hostY = host?.OffsetY ?? 0f;
            float hostZ = host?.OffsetZ ?? 0f;
            var local = Rules.Rotate(aimPoint.x - joinable.X, aimPoint.z - joinable.Z, 4 - joinable.Rotation & 3);
            // Host offsets are removed so that cells are counted from a free-placed host's shifted
            // origin.
            local.Item1 -= hostX;
            local.Item2 -= hostZ;
            // Cells are 4 units wide. For example, local (9.5, -2.1) gives X = 2 and Z = -1, which
            // leaves fx = 1.5 and fz = 1.9.
            p.X = Mathf.RoundToInt(local.Item1 / 4);
            p.Z = Mathf.RoundToInt(local.Item2 / 4);
            p.Level = _hover?.Data.Level ?? Mathf.RoundToInt((aimPoint.y - joinable.Y - hostY) / 3);
            float fx = local.Item1 - p.X * 4, fz = local.Item2 - p.Z * 4;
            // The larger remainder picks the cell side nearest the aim. In the example above, |fz|
            // > |fx| and fz > 0, so edge 0 is chosen. Edge 1 is +x, 3 is -x and 2 is -z.
            int forwardEdge = Math.Abs(fx) > Math.Abs(fz) ? (fx > 0 ? 1 : 3) : (fz > 0 ? 0 : 2);
            // Aiming at an edge piece reuses that piece's cell and its facing.
            if (_hover != null && Rules.IsEdge(_hover.Data)) { p.X = _hover.Data.X; p.Z = _hover.Data.Z; forwardEdge = _hover.Data.Rotation; }
            if (Rules.IsDeck(p) && _hover != null)
            {
                // Shift, or a hovered edge, stacks the deck on the hovered cell one level up. A
                // hovered climb puts it in the cell the climb leads into. A hovered deck in the
                // same cell steps it to the neighbour on the aimed side.
                if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) || Rules.IsEdge(_hover.Data))
                { p.X = _hover.Data.X; p.Z = _hover.Data.Z; p.Level = _hover.Data.Level + 1; }
                else if (Rules.IsClimb(_hover.Data))
                {
                    var f = Rules.Forward(_hover.Data.Rotation);
                    p.X = _hover.Data.X + f.Item1; p.Z = _hover.Data.Z + f.Item2; p.Level = _hover.Data.Level + 1;
                }
                else if (Rules.IsDeck(_hover.Data) && p.X == _hover.Data.X && p.Z == _hover.Data.Z)
                {
                    var f = Rules.Forward(forwardEdge);
                    p.X += f.Item1; p.Z += f.Item2;
                }
            }
            int sunkenRotation = -1;
            // Sunken stairs are not tried while moving. On success, the cell comes from
            // `TrySunkenStairs`, and the level and offset are fixed further down.
            if (p.Kind is PieceKind.Stairs or PieceKind.NarrowStairs && _moving == null &&
                TrySunkenStairs(joinable, local.Item1 + hostX, aimPoint.y - joinable.Y, local.Item2 + hostZ, aimNormal,
                    out var stepX, out var stepZ, out sunkenRotation))
            {
                p.X = stepX;
                p.Z = stepZ;
                p.Level = 0;
            }
            else if (Rules.IsClimb(p))
            {
                // A climb placed on a deck takes that deck's cell. Aimed at open air, it looks for
                // a supporting deck, which then becomes the host so that the host's free-placed
                // offsets carry over.
                if (_hover != null && Rules.IsDeck(_hover.Data))
                { p.X = _hover.Data.X; p.Z = _hover.Data.Z; p.Level = _hover.Data.Level; }
                else if (_hover == null && PlacementGeometry.TryClimbSupport(
                    State, joinable.Id, local.Item1 + hostX, aimPoint.y - joinable.Y, local.Item2 + hostZ, out var climbSupport))
                {
                    p.X = climbSupport.X; p.Z = climbSupport.Z; p.Level = climbSupport.Level;
                    host = climbSupport;
                    hostX = climbSupport.OffsetX;
                    hostY = climbSupport.OffsetY;
                    hostZ = climbSupport.OffsetZ;
                }
            }
            if (Rules.IsEdge(p))
                p.Rotation = forwardEdge + _rotation & 3;
            else
                p.Rotation = _rotation;
            // An edge aimed at the top of a gridded full wall, or with rotation 0, stacks on that
            // wall one level up. Rotation 2 instead puts it on the same face, seen from the
            // neighbouring cell, and turns it 180°.
            if (Rules.IsEdge(p) && _hover != null && Rules.IsFullWall(_hover.Data) && !_hover.Data.FreePlaced)
            {
                if (aimNormal.y > 0.5f || (_rotation & 3) == 0)
                {
                    var w = _hover.Data;
                    p.X = w.X;
                    p.Z = w.Z;
                    p.Rotation = w.Rotation;
                    p.Level = w.Level + 1;
                    if ((_rotation & 3) == 2)
                    {
                        var f = Rules.Forward(w.Rotation);
                        p.X += f.Item1;
                        p.Z += f.Item2;
                        p.Rotation = w.Rotation + 2 & 3;
                    }
                }
            }
            // A column on a gridded edge goes to one end of that edge. The sign of the aim's
            // projection along the edge, measured from the edge centre at cell·4 + forward·2,
            // picks the end. The offset is half a cell toward the face plus half a cell along the
            // side.
            if (p.Kind == PieceKind.SupportColumn && _hover != null && Rules.IsEdge(_hover.Data) && !_hover.Data.FreePlaced)
            {
                var w = _hover.Data;
                var f = Rules.Forward(w.Rotation);
                var side = Rules.Rotate(1f, 0f, w.Rotation);
                int sign = (local.Item1 + hostX - w.X * 4f - f.Item1 * 2) * side.Item1 +
                           (local.Item2 + hostZ - w.Z * 4f - f.Item2 * 2) * side.Item2 >= 0f ? 1 : -1;
                p.X = w.X; p.Z = w.Z; p.Level = w.Level;
                p.OffsetX = (f.Item1 + sign * side.Item1) * 4f * 0.5f;
                p.OffsetZ = (f.Item2 + sign * side.Item2) * 4f * 0.5f;
            }
            if (p.Kind == PieceKind.LightSwitch && _hover != null && Rules.IsFullWall(_hover.Data) && !_hover.Data.FreePlaced)
            {
                var w = _hover.Data;
                var forward = Rules.Forward(w.Rotation);
                var across = Rules.Rotate(1f, 0f, w.Rotation);
                float lx = local.Item1 + hostX - w.X * 4f - forward.Item1 * 2;
                float lz = local.Item2 + hostZ - w.Z * 4f - forward.Item2 * 2;
                // A positive projection on the wall's forward axis means the switch is on the far
                // face. It then belongs to the neighbouring cell and faces back.
                bool inside = lx * forward.Item1 + lz * forward.Item2 > 0f;
                float offset = lx * across.Item1 + lz * across.Item2;
                p.X = w.X + (inside ? forward.Item1 : 0);
                p.Z = w.Z + (inside ? forward.Item2 : 0);
                p.Level = w.Level;
                p.Rotation = inside ? w.Rotation + 2 & 3 : w.Rotation;
                // The position along the wall is snapped to 0.05 steps and clamped to ±1.75. For
                // example, 0.83 becomes 0.85.
                float along = Mathf.Clamp(Mathf.Round((inside ? -offset : offset) / 0.05f) * 0.05f, -1.75f, 1.75f);
                float solidNeed = Rules.SwitchSolidFrom(w.Kind);
                // A spot that `SwitchFits` rejects is moved to ±`solidNeed` on the same side. If
                // `solidNeed` is over 1.75, it is moved to the centre instead.
                if (!Rules.SwitchFits(w.Kind, along))
                    along = solidNeed > 1.75f ? 0f : Math.Sign(along) * solidNeed;
                var slide = Rules.Rotate(along, 0f, p.Rotation);
                p.OffsetX = slide.Item1;
                p.OffsetZ = slide.Item2;
            }
            // A roof stays on a hovered roof's level. Otherwise it goes one level above the
            // computed level.
            if (Rules.IsRoof(p)) p.Level = _hover != null && Rules.IsRoof(_hover.Data) ? _hover.Data.Level : p.Level + 1;
            // Foundations ignore `_levelOffset`, so they stay on the ground level.
            p.Level += _kind == PieceKind.Foundation ? 0 : _levelOffset;
            // Pushing a deck below level 0 while aiming at a gridded ground-floor deck places it
            // on the basement level under that cell.
            if (Rules.IsDeck(p) && p.Level < 0 && _hover != null && Rules.IsDeck(_hover.Data) && !_hover.Data.FreePlaced && _hover.Data.Level == 0)
            { p.X = _hover.Data.X; p.Z = _hover.Data.Z; p.Level = Rules.BasementLevel; }
            // Sunken stairs sit on level 0 with a 3-unit downward offset, which is one level below
            // the floor.
            if (sunkenRotation >= 0)
            {
                p.Rotation = sunkenRotation;
                p.Level = 0;
                p.OffsetY = -3f;
            }
            else if (host?.FreePlaced == true) { p.FreePlaced = true; p.OffsetX = hostX; p.OffsetY = hostY; p.OffsetZ = hostZ; }
            if (p.Kind == PieceKind.SlopeWall && !p.FreePlaced)
            {
                var heading = Rules.Forward(p.Rotation);
                var wall = p;
                // This looks for a gridded sloped roof on the same level, turned 90° from the wall
                // (odd rotation XOR), in the wall's cell or the cell ahead.
                var roof = State.Pieces.FirstOrDefault(r => r.AnchorId == joinable.Id && r.Kind == PieceKind.SlopedRoof && !r.FreePlaced &&
                    r.Level == wall.Level && ((r.Rotation ^ wall.Rotation) & 1) == 1 &&
                    (r.X == wall.X && r.Z == wall.Z || r.X == wall.X + heading.Item1 && r.Z == wall.Z + heading.Item2));
                // If the wall is not facing the roof's rotation minus one (`roof + 3 & 3`), it is
                // moved into the next cell and turned around so that it faces the roof.
                if (roof != null && p.Rotation != (roof.Rotation + 3 & 3))
                {
                    p.X += heading.Item1;
                    p.Z += heading.Item2;
                    p.Rotation = p.Rotation + 2 & 3;
                }
            }
        }
        // Every piece on a brand-new anchor is flagged free-placed while free placement is on.
        if (FreePlacement && _newAnchor != null) p.FreePlaced = true;

        // A railing mounts on the aimed-at side of stairs or a ramp.
        if (p.Kind == PieceKind.StairRailing)
        {
            Piece climb = _hover != null && Rules.IsClimb(_hover.Data) ? _hover.Data : null;
            if (climb == null)
            {
                _reason = "Aim at stairs or a ramp to add a railing up its side.";
                ShowInvalidGuide(aimPoint);
                return;
            }
            // The aim point is taken into the anchor frame and then into the climb's frame. The
            // sign of the result's first coordinate chooses the railing side.
            var localPoint = Rules.Rotate(aimPoint.x - joinable.X, aimPoint.z - joinable.Z, 4 - joinable.Rotation & 3);
            var stair = Rules.LocalPosition(climb);
            float side = Rules.Rotate(localPoint.Item1 - stair.Item1, localPoint.Item2 - stair.Item3, 4 - climb.Rotation & 3).Item1 >= 0f ? 1f : -1f;
            var offset = Rules.Rotate(side * Rules.ClimbHalfWidth(climb), 0f, climb.Rotation);
            // The railing copies the climb's cell, level, rotation, free flag and offsets, shifted
            // sideways by half the climb's width.
            p.X = climb.X; p.Z = climb.Z; p.Level = climb.Level; p.Rotation = climb.Rotation;
            p.FreePlaced = climb.FreePlaced;
            p.OffsetX = climb.OffsetX + offset.Item1;
            p.OffsetY = climb.OffsetY;
            p.OffsetZ = climb.OffsetZ + offset.Item2;
            if (p.FreePlaced)
            {
                // A free-placed railing has its computed local position passed back through
                // `SetLocalPosition` after the offsets change.
                var localPosition = Rules.LocalPosition(p);
                FreeStructureGeometry.SetLocalPosition(p, localPosition.Item1, localPosition.Item2, localPosition.Item3);
            }
        }

        // `joinable` is non-null here, because every branch above either finds a base, creates
        // one, or returns.
        p.AnchorId = joinable.Id;
        if (Rules.IsGroundSupport(p))
        {
            // On failure, `_reason` comes from `FoundationGround`, and the guide is shown as
            // invalid. On success, the measured height is stored on the piece.
            if (!FoundationGround(joinable, p, Il2CppScheduleOne.PlayerScripts.Player.Local, out var h, out _reason))
            { ShowInvalidGuide(aimPoint); return; }
            p.FoundationHeight = h;
        }
        // New pieces start with the natural paint and a fixed colour. A move replaces these with
        // the moved piece's own values.
        p.Paint = PaintPattern.Natural; p.PaintColor = "D6D0C4";
        _candidateAnchor = joinable; _candidate = p;
        if (_moving != null)
        {
            // Keeping the moved piece's id, paints, dock slot and door state lets the candidate
            // stand in for that same piece.
            p.Id = _moving.Id; p.Paint = _moving.Paint; p.PaintColor = _moving.PaintColor;
            p.InsidePaint = _moving.InsidePaint; p.InsideColor = _moving.InsideColor;
            p.OutsidePaint = _moving.OutsidePaint; p.OutsideColor = _moving.OutsideColor;
            p.TrimPaint = _moving.TrimPaint; p.TrimColor = _moving.TrimColor;
            p.DockSlot = _moving.DockSlot;
            p.AutoDoor = _moving.AutoDoor;
            p.DoorOpen = _moving.DoorOpen;
        }
        ValidatePreview();
    }

    // Outdoor furniture stands on open, fairly level ground. offsetY: its height above the base,
    // depth: how far it reaches down to the lowest ground under it.
    private bool GardenGround(
        Anchor anchor,
        Piece p,
        Il2CppScheduleOne.PlayerScripts.Player actor,
        out float offsetY,
        out float depth,
        out string reason)
    {
        // These defaults are the values the out parameters carry when the method returns false.
        offsetY = 0f;
        depth = 0.25f;
        reason = "";
        var sample = p.Copy();
        // `OffsetY` is zeroed so that the samples are measured independently of any earlier
        // resting offset.
        sample.OffsetY = 0f;
        var local = Rules.Position(anchor, sample);
        float highest = float.MinValue;
        float lowest = float.MaxValue;
        for (int xi = -1; xi <= 1; xi++)
        for (int zi = -1; zi <= 1; zi++)
        {
            // Nine sample points sit at -1.85, 0 and +1.85 on each axis, turned by the combined
            // anchor and piece rotation.
            var o = Rules.Rotate(xi * 1.85f, zi * 1.85f, anchor.Rotation + p.Rotation & 3);
            // Each ray starts 8 above the piece and runs 20 down. It ignores triggers, layer 2
            // (Unity's Ignore Raycast layer), clearable vegetation, build pieces and the player's
            // own colliders.
            var hit = Physics.RaycastAll(new Vector3(local.Item1 + o.Item1, local.Item2 + 8, local.Item3 + o.Item2),
                    Vector3.down, 20f, ~0, QueryTriggerInteraction.Ignore)
                .OrderBy(h => h.distance).FirstOrDefault(h => h.collider != null &&
                    h.collider.gameObject.layer != 2 &&
                    !VegetationClearance.IsClearable(h.collider) &&
                    _renderer?.Hit(h.collider) == null &&
                    !h.collider.transform.IsChildOf(actor.transform));
            // With no usable hit, `FirstOrDefault` returns a default hit whose collider is null,
            // so that case fails here together with non-soil ground and slopes whose normal.y is
            // below 0.6.
            if (hit.collider == null || !FoundationSoil(hit.collider) || hit.normal.y < 0.6f)
            {
                reason = "Outdoor furniture goes on open ground: grass, dirt or pavement.";
                return false;
            }
            highest = Math.Max(highest, hit.point.y);
            lowest = Math.Min(lowest, hit.point.y);
        }
        // If any sample differs from another by more than `GardenUneven` in height, the piece is
        // rejected.
        if (highest - lowest > GardenUneven)
        {
            reason = "This ground is too uneven for outdoor furniture. Try flatter ground.";
            return false;
        }
        // The resting offset comes from the highest ground under the piece; depth covers the drop
        // to the lowest.
        offsetY = MathF.Round((highest + 0.03f - anchor.Y) * 100f) / 100f;
        depth = Math.Max(0.25f, MathF.Round((highest + 0.03f - lowest + 0.05f) * 20f) / 20f);
        // The piece is rejected when the resting offset is more than 6 below or 3 above the
        // anchor.
        if (offsetY < -6 || offsetY > 3)
        {
            reason = "That ground is too far above or below your base for outdoor furniture.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// `id` must be non-null, because `StartsWith` is called on it. After the prefix, a trailing
    /// `_suffix` is cut at the last underscore. For example, "bb_decor_bench_2" becomes "bench".
    /// The family set is checked first, and the catalog is consulted when the family is not found.
    /// </summary>
    internal static bool IsOutdoorFurniture(string id)
    {
        if (!id.StartsWith("bb_decor_", StringComparison.Ordinal)) return false;
        string rest = id.Substring("bb_decor_".Length);
        int cut = rest.LastIndexOf('_');
        // `cut > 0` leaves the rest unchanged when there is no underscore or when the underscore
        // is the first character.
        if (cut > 0) rest = rest.Substring(0, cut);
        return OutdoorFamilies.Contains(rest) || FurnitureCatalog.IsOutdoorProp(id);
    }
}
