/*
 * Keeps the mod's shared state and runs two blueprint flows: placing a saved blueprint, and
 * capturing part or all of a base as a new one. For placement, BeginBlueprint clears the other
 * modes and gives the session a fresh key and anchor id. Each frame BlueprintInput adjusts turn
 * and lift, and UpdateBlueprintPreview snaps the aim point into an anchor and runs CheckBlueprint
 * at a limited rate. PlaceBlueprint sends only a result checked for the current pose, after a
 * naming menu when the base is custom. For capture, CaptureInput records two corners on one
 * anchor, CaptureIds and CapturePose build the preview, and AskBlueprintName validates the name
 * before saving. The helpers at the end handle one-time logging, capped notes, counting failures
 * with a 30 s warning limit, and marking navigation areas stale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelonLoader;
using UnityEngine;
using UnityEngine.EventSystems;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;

[assembly: MelonInfo(typeof(BaseBuilder.BuilderMod), "Build-A-Base", "0.5.0", null)]
[assembly: MelonGame(null, null)]

namespace BaseBuilder
{
    public sealed partial class BuilderMod : MelonMod
    {
        internal static BuilderMod Instance;

        /// <summary>
        /// BeginBlueprint and BeginCapture test Active right after calling EnterBuildMode; if it is
        /// still false they return without arming anything.
        /// </summary>
        internal bool WorldReady, Active;
        private bool _main, _readFailure, _disabled, _dirty;
        private bool _wrongEdition;
        private float _noticeUntil, _nextPreview, _nextGridCheck, _nextPrefabCheck, _nextPropertyCheck, _nextHud;
        private World _maintainedWorld;
        private BuildRenderer _renderer;
        private LobbySync _sync;

        private PieceKind _kind = PieceKind.Floor;
        private BuildStyle _style = BuildStyle.Concrete;
        private bool _buildStockKnown, _knownShowAll, _knownUnlimited;
        private float _nextBuildStock;
        private int _rotation, _levelOffset;
        private float _freeHeightOffset;
        private Anchor _candidateAnchor;      // base that would be edited
        private Anchor _newAnchor;            // new parcel that would be created
        private Piece _candidate;              // nearest relevant existing piece under the cursor
        private Piece _lockedPiece;
        private Anchor _lockedAnchor;
        private bool _lockedNew;
        private PieceView _hover;
        /// <summary>
        /// Written by whichever preview ran last, either the blueprint check or the capture aim;
        /// PlaceBlueprint won't send while it is false.
        /// </summary>
        private bool _valid;

        private MelonPreferences_Entry<KeyCode> _toggle, _screenshotKey;
        private MelonPreferences_Entry<bool> _furnish;
        private MelonPreferences_Entry<bool> _creative;
        private MelonPreferences_Entry<bool> _suppliesTip;
        private DeliverySpots _deliveries;
        private CustomProperties _properties;
        private BaseLighting _lighting;
        private BaseWeather _weather;
        private bool _navigationReady, _controlsPaused;
        private bool? _shapingSeen;
        private float _navigationRetryAt, _navigationBackoff;
        private Equippable _hiddenEquip;
        private bool _equipWasActive;
        private BuilderHud _hud;
        private BuilderMenu _menu;
        private bool _painting;                     // resurface mode is on
        private PaintPattern _paint;                // what the wall face looks like
        internal PaintFace SelectedFace;            // custom face the player will paint with
        private Piece _moving;                      // existing piece being repositioned

        private SaveManager _saveManager;
        private UnityEngine.Events.UnityAction _saveComplete, _saveStart;
        private World _queuedSave;
        private string _queuedPrevious, _queuedBackup;
        private bool _saveStarted;
        private float _saveStartCheck;
        private float _nextSaveBlockLog;
        private float _nextSaveBlockCheck;
        private int _hudFailures;
        private float _hudRetryAt;
        private KeyCode _toggleShown;         // the toggle key as of the current HUD hints
        private float _joinDiagnosticsStarted;
        private float _nextJoinDiagnostic;
        private float _nextDoorCheck;
        private World _doorWorld;

        private bool _groundwork, _groundRestoreMode;
        private float _nextGroundCheck, _nextGroundRing;
        private float? _dragHeight;
        private Vector3 _lastStamp;
        private float _groundArmedUntil;
        private GroundPatch _groundPreview;
        private bool _groundValid;
        private GameObject _groundRing;
        private LineRenderer _ring;

        private World _stairGuideWorld;
        private PieceKind _stairGuideKind;
        private bool _stairGuidesNeeded;
        private PieceKind _guideKind;
        private bool _guideDown;
        private float _basementHintAt;

        internal const float GardenUneven = 1.2f;
        private float _nextYardAim;                 // rate-limit for the "aim at the ground" line
        private float _nextYardNotice;              // rate-limit for telling the host where to click
        private float _yardRequestedAt;
        private float _nextYardSweep;

        private float _removeArmedUntil;

        // ----- build preview shown to the host before confirming -----
        private World _previewWorld;
        private int _previewRevision;
        private bool _previewRules;
        private HotbarSlot _clipboardReturn;
        private bool _clipboardLent;
        private PropertyLoadGuard _propertyFiles;

        // ----- multi-piece blueprints and whole-base saving -------------------

        /// <summary>A blueprint being carried into place.</summary>
        private Blueprint _plan;
        private Blueprint _planReady;               // last blueprint that genuinely passed all checks for this pose
        private Anchor _planAnchor;                 // its anchor, used only by that same ready result
        private int _planRotation;                  // quarter turns as the host turns it
        private float _planLift;                     // how high above the hit point it hangs
        /// <summary>
        /// Earliest realtime at which an unchanged pose is checked again; BeginBlueprint resets it
        /// to 0 so the first aimed frame checks at once.
        /// </summary>
        private float _nextPlanCheck;

        /// <summary>True while the host is placing a saved blueprint.</summary>
        internal bool PlacingBlueprint => _plan != null;

        internal bool CapturingBlueprint => _capturing;

        /// <summary>Bind a loaded blueprint to a fresh base anchor and enter placement.</summary>
        internal void BeginBlueprint(Blueprint blueprint, string key)
        {
            // EnterBuildMode may leave Active false, so the second test stops a blueprint from
            // being armed outside build mode.
            if (!Active) EnterBuildMode();
            if (!Active) return;
            // Every other mode is shut first (capture, groundwork, locked preview, moving,
            // painting), so only the blueprint ghost drives input.
            StopCapture(false);
            StopGroundwork(false);
            UnlockPreview();
            _renderer?.HidePreview();
            _moving = null;
            _painting = false;
            _plan = blueprint;
            // The GUID suffix gives each placement session its own renderer key, even when the
            // same blueprint is loaded twice.
            _planKey = key + "|" + Guid.NewGuid().ToString("N");
            _planRotation = 0;
            _planLift = blueprint.Lift;
            // One anchor id per session; every preview anchor built in UpdateBlueprintPreview
            // reuses it.
            _planAnchorId = Guid.NewGuid().ToString();
            _planReady = null;
            _planAnchor = null;
            _planBad.Clear();
            _nextPlanCheck = 0f;
            // NaN never compares equal, so the stored pose can't match any real pose and the first
            // preview is forced to run a check.
            _planPose = (float.NaN, 0, 0, 0);
            Notify($"Placing \"{blueprint.Name}\". Q / E turn it, PgUp / PgDn raise or lower it, click to build. Esc or right-click cancels.", 8f);
        }

        private void CancelBlueprint(bool tell)
        {
            // Does nothing when no blueprint is active, so callers can call it without testing
            // first.
            if (_plan == null) return;
            _plan = null;
            _planReady = null;
            _planAnchor = null;
            _planBad.Clear();
            _renderer?.HideBlueprint();
            if (tell) Notify("Blueprint cancelled.", 4f);
        }

        /// <summary>Input while a blueprint is being placed. Moves the ghost with the aim line,
        /// turns it with Q or E, raises or lowers it, and places it with left click.</summary>
        private void BlueprintInput()
        {
            // Cancel is tested first and returns, so Q, E or a click in the same frame are
            // ignored.
            if (Input.GetKeyDown(KeyCode.Escape) || Input.GetMouseButtonDown(1)) { CancelBlueprint(true); return; }
            if (CtrlHeld && Input.GetKeyDown(KeyCode.Z)) { Undo(); return; }
            bool fine = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            // Quarter turns stay in 0..3 through & 3; adding 3 is one turn back, e.g. 0 → 3, while
            // E or R steps 3 → 0.
            if (Input.GetKeyDown(KeyCode.Q)) _planRotation = (_planRotation + 3) & 3;
            if (Input.GetKeyDown(KeyCode.E) || Input.GetKeyDown(KeyCode.R)) _planRotation = (_planRotation + 1) & 3;
            // Lift moves 0.25 m, or 0.05 m with Shift, clamped to 0.05..8 m; e.g. 7.9 + 0.25 gives
            // 8. Home below returns it to the blueprint's own Lift.
            if (Input.GetKeyDown(KeyCode.PageUp)) _planLift = Math.Clamp(_planLift + (fine ? 0.05f : 0.25f), 0.05f, 8f);
            if (Input.GetKeyDown(KeyCode.PageDown)) _planLift = Math.Clamp(_planLift - (fine ? 0.05f : 0.25f), 0.05f, 8f);
            if (Input.GetKeyDown(KeyCode.Home) && _plan != null) _planLift = _plan.Lift;

            // A click over a UI element doesn't count as placing.
            bool place = Input.GetMouseButtonDown(0)
                && !(EventSystem.current?.IsPointerOverGameObject() ?? false);

            // The preview is told about the click so it forces a check this frame, and
            // PlaceBlueprint then sees a result for the current pose.
            UpdateBlueprintPreview(place);

            if (place) PlaceBlueprint();
        }

        private void UpdateBlueprintPreview(bool now)
        {
            var plan = _plan;
            if (plan == null || _renderer == null || Player.Local == null) return;
            // Aim range is 20 m. With no hit the ghost is parked and any ready result is dropped,
            // so a click can't place at a stale spot.
            if (!Look(out var hit, 20f))
            {
                _renderer.ParkBlueprint();
                _planReady = null; _planAnchor = null; _valid = false;
                _reason = "Aim at the ground where the blueprint should go.";
                return;
            }
            bool fine = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            // The horizontal snap grid is 0.5 m, or 0.1 m with Shift held.
            float grid = fine ? 0.1f : 0.5f;
            // X and Z are snapped to the grid; Y is the hit height plus lift rounded to
            // centimetres, e.g. 3.127 + 0.25 = 3.377 → 3.38.
            var anchor = new Anchor
            {
                Id = _planAnchorId,
                X = PlacementGeometry.Snap(hit.point.x, grid),
                Y = Mathf.Round((hit.point.y + _planLift) * 100f) / 100f,
                Z = PlacementGeometry.Snap(hit.point.z, grid),
                Rotation = _planRotation,
                OwnerCode = Player.Local.PlayerCode,
            };
            // The property is the one containing the point if there is one; otherwise a code
            // derived from the anchor itself is used.
            anchor.PropertyCode = FindProperty(new Vector3(anchor.X, anchor.Y, anchor.Z))?.PropertyCode ?? CustomProperties.Code(anchor);
            // The ghost moves to the new pose at once, still colored with the last bad-piece set,
            // even when the check below is skipped by the rate limit.
            _renderer.ShowBlueprint(plan, _planKey, new Vector3(anchor.X, anchor.Y, anchor.Z), anchor.Rotation, _planBad);

            var pose = (anchor.X, anchor.Y, anchor.Z, anchor.Rotation);
            // With an unchanged pose, a ready result and no click, the check is skipped until 1 s
            // past the normal deadline, so a valid spot is rechecked about every 1.3 s.
            if (pose == _planPose && _planAnchor != null && !now
                && Time.realtimeSinceStartup < _nextPlanCheck + 1f) return;
            // Any change of pose drops the ready result at once, so a click before the next check
            // can't place the previous pose's result.
            if (pose != _planPose) { _planReady = null; _planAnchor = null; }
            // Otherwise checks run at most every 0.3 s, unless a click forces one.
            if (!now && Time.realtimeSinceStartup < _nextPlanCheck) return;
            _nextPlanCheck = Time.realtimeSinceStartup + 0.3f;
            _planPose = pose;

            try
            {
                _valid = CheckBlueprint(plan, anchor, out var ready, out var reason);
                _planReady = _valid ? ready : null;
                _planAnchor = _valid ? anchor : null;
                _reason = _valid ? $"{plan.Name} · {plan.Pieces.Count} pieces" : reason;
            }
            catch (Exception e)
            {
                // Any exception counts as an invalid spot; the note key includes the exception
                // type, so each type is noted once.
                _valid = false; _planReady = null; _planAnchor = null;
                _reason = "This blueprint can't go here.";
                NoteOnce("blueprint check " + e.GetType().Name, "Blueprint placement check failed: " + e);
            }

            // The ghost shows red pieces wherever something can't be built there, so the
            // host can see at once whether this spot works and which pieces are in the way.
            _renderer.ShowBlueprint(plan, _planKey, new Vector3(anchor.X, anchor.Y, anchor.Z), anchor.Rotation, _planBad);
        }

        /// <summary>Work out whether every piece of the blueprint fits at the spot it's
        /// about to be dropped: reach, ground support, the building rules, each piece's
        /// placement and, with purchased kits, what the whole blueprint would cost.</summary>
        private bool CheckBlueprint(Blueprint plan, Anchor anchor, out Blueprint ready, out string reason)
        {
            // Indexes into the expanded list are used directly on ready.Pieces below, so the code
            // relies on Expand keeping the pieces in the same order.
            _planBad.Clear();
            // The check works on a copy, so the foundation heights written below don't touch the
            // blueprint being carried.
            ready = plan.Copy();
            reason = "";
            var local = Player.Local;
            // Reach is measured from the player to the anchor point only, with a 16 m limit; the
            // later per-piece checks widen it.
            if (Vector3.Distance(local.transform.position, new Vector3(anchor.X, anchor.Y, anchor.Z)) > 16f)
            {
                reason = "That's out of building reach. Move closer to where the blueprint starts.";
                return false;
            }
            string grounding = null;
            // Expand gives the virtual anchors and pieces as they would stand at this anchor; the
            // lookup by id finds each piece's anchor.
            var (virtualAnchors, expanded) = Blueprints.Expand(ready, "check", anchor);
            var virtualById = virtualAnchors.ToDictionary(a => a.Id);
            for (int index = 0; index < expanded.Count; index++)
            {
                var piece = expanded[index];
                // Only ground-support pieces need ground. Each height found is stored both on the
                // copy (H) and on the expanded piece used by the placement checks.
                if (!Rules.IsGroundSupport(piece)) continue;
                if (!FoundationGround(virtualById[piece.AnchorId], piece, local, out var height, out var groundReason))
                {
                    _planBad.Add(index);
                    // Only the first failing reason is kept; an empty reason falls back to the 8 m
                    // message.
                    grounding ??= groundReason.Length > 0 ? groundReason : "Some supports would reach more than 8 m down. Lower it with PgDn or find flatter ground.";
                    continue;
                }
                ready.Pieces[index].H = height;
                piece.FoundationHeight = height;
            }
            // The building rules and placement checks run only once every support has found
            // ground.
            if (_planBad.Count == 0)
            {
                var request = new BuildRequest
                {
                    Id = Guid.NewGuid().ToString(),
                    PlayerCode = local.PlayerCode,
                    Action = "blueprint",
                    Blueprint = ready,
                    Anchor = anchor.Copy(),
                };
                // Rules.Apply tries the whole blueprint request against State; its outcome is
                // reused below for the kit cost.
                if (!Rules.Apply(State, request, out var outcome, out var refusal))
                {
                    reason = refusal;
                    return false;
                }
                // Reach for each piece is widened by the blueprint's own extent, so far pieces of
                // a large design aren't refused for their distance from the player.
                float reach = 16f + Blueprints.Reach(ready);
                for (int index = 0; index < expanded.Count; index++)
                   {
                       // A piece that fails is marked bad, and the first reason found is kept for
                       // the message.
                       if (!CheckPlacement(virtualById[expanded[index].AnchorId], expanded[index], local, out string pieceReason, reach))
                       {
                           _planBad.Add(index);
                           grounding ??= pieceReason;
                       }
                   }
                // A blueprint is one purchase: check the kit it adds up to as a whole, so
                // a big design can't pass as twenty small uses it couldn't afford together.
                if (_planBad.Count == 0 && UsePurchasedKits)
                {
                    // The kit change is the difference between the current State and the outcome
                    // Rules.Apply produced for the whole blueprint.
                    var changes = InventoryPlan.Between(State, outcome);
                    if (!CommerceCatalog.CanChange(changes, true))
                    {
                        reason = CommerceCatalog.ChangeProblem(changes, true);
                        return false;
                    }
                }
            }
            // The message is the first reason plus a count when more than one piece fails, e.g. 3
            // bad pieces add " (3 pieces can't go here.)".
            if (_planBad.Count > 0)
            {
                reason = (grounding ?? "This blueprint can't go here.")
                    + (_planBad.Count > 1 ? $" ({_planBad.Count} pieces can't go here.)" : "");
                return false;
            }
            return true;
        }

        /// <summary>Send the checked blueprint to the host to build.</summary>
        private void PlaceBlueprint()
        {
            var plan = _plan;
            if (plan == null) return;
            // A result must exist for this exact pose, because _planReady and _planAnchor are
            // cleared whenever the pose changes.
            if (!_valid || _planReady == null || _planAnchor == null)
            {
                Notify(_reason.Length > 0 ? _reason : "This blueprint can't go here.", 4f);
                return;
            }
            // The request carries copies of the checked blueprint and anchor, not the ones still
            // being aimed.
            var request = new BuildRequest
            {
                Action = "blueprint",
                Blueprint = _planReady.Copy(),
                Anchor = _planAnchor.Copy(),
            };
            // A custom base needs a name first. The menu opens with a free name built from the
            // blueprint name that avoids other bases' and the game's names, and the request is
            // sent from the menu's callback.
            if (Rules.IsCustomBase(request.Anchor.PropertyCode))
            {
                var taken = Rules.OtherBaseNames(State, request.Anchor.PropertyCode).Concat(CustomProperties.GameNames()).ToList();
                _menu ??= new BuilderMenu();
                // The ghost is parked while the naming menu is open.
                _renderer?.ParkBlueprint();
                _menu.NewBase(PropertySaveNames.FreeBaseName(plan.Name, taken), NameBase, AskJoin, null, null);
                return;
            }
            // Any other property is sent at once with an empty name.
            AskJoin("");

            // Validates a typed name against the other bases, excluding this property.
            string NameBase(string name) => Rules.BaseNameProblem(State, name, request.Anchor.PropertyCode);
            // An empty name leaves the host to pick a free one.
            void AskJoin(string name) { request.BaseName = name; Send(request); }
        }

        /// <summary>Save what's on screen right now as a new blueprint. Click one corner of
        /// the area, then the opposite corner — everything between them on whatever base
        /// owns the first corner, at every level, becomes the blueprint.</summary>
        internal void BeginCapture()
        {
            // Same as BeginBlueprint: the capture starts only if build mode is really active.
            if (!Active) EnterBuildMode();
            if (!Active) return;
            CancelBlueprint(false);
            StopGroundwork(false);
            UnlockPreview();
            _renderer?.HidePreview();
            _moving = null;
            _painting = false;
            _capturing = true;
            _captureAnchor = "";
            // The default of a nullable tuple is null, meaning no first corner has been picked
            // yet.
            _captureStart = default;
            _captureShown = "";
            _captureBlueprint = null;
            _capturePose = null;
            Notify("Saving a blueprint: click one corner of the area on a base, then the opposite corner. Esc cancels.", 8f);
        }

        private void StopCapture(bool tell)
        {
            // Does nothing unless a capture is running.
            if (!_capturing) return;
            _capturing = false;
            _captureStart = default;
            _captureBlueprint = null;
            _capturePose = null;
            _captureShown = "";
            _renderer?.HideBlueprint();
            if (tell) Notify("Blueprint saving cancelled.", 4f);
        }

        private bool _capturing;
        /// <summary>
        /// Corners are piece grid X/Z on the first corner's anchor; null means the first click
        /// hasn't happened.
        /// </summary>
        private (int X, int Z)? _captureStart;
        private (int X, int Z) _captureEnd;
        private Blueprint _captureBlueprint;
        private Anchor _capturePose;

        private void CaptureInput()
        {
            if (Input.GetKeyDown(KeyCode.Escape) || Input.GetMouseButtonDown(1)) { StopCapture(true); return; }
            // Capture uses a 30 m aim range, and the renderer maps the hit collider back to its
            // piece data.
            bool aimed = Look(out var hit, 30f);
            var over = aimed ? _renderer?.Hit(hit.collider)?.Data : null;

            // Only pieces of the base being saved can be clicked — setting the second
            // corner somewhere else would silently save a different base.
            if (over != null && _captureStart != null && over.AnchorId != _captureAnchor) over = null;

            // Without a valid piece under the aim, the status line says which click is expected
            // next.
            if (over == null)
            {
                _valid = false;
                _reason = _captureStart == null
                    ? "Aim at a piece of the base you want to save, then click."
                    : "Aim at the same base and click the opposite corner.";
            }
            else if (_captureStart == null)
            {
                _valid = true;
                _reason = "First corner";
            }
            else
            {
                // Before the second click, the far corner follows the aim every frame.
                _captureEnd = (over.X, over.Z);
                // The key joins the anchor and both corners; the selection is captured again only
                // when the key changes, not every frame.
                string shown = $"{_captureAnchor}|{_captureStart}|{_captureEnd}";
                if (shown != _captureShown)
                {
                    _captureShown = shown;
                    _captureBlueprint = null;
                    _capturePose = null;
                    var ids = CaptureIds();
                    // The preview capture uses the fixed name "Preview"; on failure its reason is
                    // shown and the ghost is hidden.
                    if (Blueprints.Capture(State, ids, "Preview", out var snapshot, out var why))
                    {
                        _captureBlueprint = snapshot;
                        _capturePose = CapturePose(ids);
                        _valid = true;
                        _reason = $"{snapshot.Pieces.Count} pieces selected";
                    }
                    else { _valid = false; _reason = why; _renderer?.HideBlueprint(); }
                }
                // The captured preview is redrawn every frame at its pose with no pieces marked
                // bad.
                if (_captureBlueprint != null && _capturePose != null)
                    _renderer?.ShowBlueprint(_captureBlueprint, "capture|" + shown,
                        new Vector3(_capturePose.X, _capturePose.Y, _capturePose.Z), _capturePose.Rotation, []);
            }

            // Only a left click on a piece, not over UI, moves the capture forward.
            if (!Input.GetMouseButtonDown(0) || EventSystem.current?.IsPointerOverGameObject() == true || over == null) return;
            if (_captureStart == null)
            {
                _captureAnchor = over.AnchorId;
                _captureStart = (over.X, over.Z);
                // The end starts equal to the start, so the selection is a single tile until the
                // aim moves.
                _captureEnd = _captureStart.Value;
                _captureShown = "";
                Notify("Now click the opposite corner. Everything between them, on every floor, goes in the blueprint.", 4f);
                return;
            }

            // Second click: the ids are collected now, and the suggested name is the base's name,
            // or "My blueprint" if the anchor no longer exists.
            var pieceIds = CaptureIds();
            var anchor = State.Anchors.FirstOrDefault(a => a.Id == _captureAnchor);
            string suggestion = anchor == null ? "My blueprint" : Rules.BaseNameOf(State, anchor.PropertyCode);
            AskBlueprintName(pieceIds, suggestion);
        }

        private List<string> CaptureIds()
        {
            // Corners may come in either order and the range is inclusive, e.g. (3,1) and (0,2)
            // give X 0..3 and Z 1..2; excluded kinds are left out.
            if (_captureStart == null) return [];
            int minX = Math.Min(_captureStart.Value.X, _captureEnd.X), maxX = Math.Max(_captureStart.Value.X, _captureEnd.X);
            int minZ = Math.Min(_captureStart.Value.Z, _captureEnd.Z), maxZ = Math.Max(_captureStart.Value.Z, _captureEnd.Z);
            return State.Pieces
                .Where(p => p.AnchorId == _captureAnchor && p.X >= minX && p.X <= maxX && p.Z >= minZ && p.Z <= maxZ
                    && !Blueprints.Excluded(p.Kind))
                .Select(p => p.Id)
                .ToList();
        }

        /// <summary>Where the saved base sits: the anchor of the captured pieces, moved to
        /// the origin tile of their footprint.</summary>
        private Anchor CapturePose(IEnumerable<string> ids)
        {
            var chosen = new HashSet<string>(ids);
            var pieces = State.Pieces.Where(p => chosen.Contains(p.Id)).ToList();
            // Returns null when none of the ids still exist in State.
            if (pieces.Count == 0) return null;
            var anchorsById = State.Anchors.ToDictionary(a => a.Id);
            // Heavily-used anchors act as tie-breakers only.
            var group = pieces.GroupBy(p => p.AnchorId)
                .OrderByDescending(g => g.Any(p => Rules.IsDeck(p) && p.Level == 0 && !p.FreePlaced && p.X == 0 && p.Z == 0))
                .ThenByDescending(g => g.Count())
                .First();
            // With no origin deck there is no pose, and the preview isn't drawn.
            var deck = Blueprints.Origin(group);
            if (deck == null) return null;
            var origin = Blueprints.OriginTile(deck);
            int tx = origin.Item1, tz = origin.Item2;
            var anchor = anchorsById[group.Key].Copy();
            // The origin tile is turned by the anchor's rotation at 4 m per tile, e.g. tile (1,0)
            // adds 4 m along the anchor's turned X axis.
            var (ox, oz) = Rules.Rotate(tx * 4f, tz * 4f, anchor.Rotation);
            anchor.X += ox; anchor.Z += oz;
            return anchor;
        }

        /// <summary>Save the complete base the host is standing on — every piece of every
        /// level — and name it.</summary>
        internal void SaveWholeBase(Anchor anchor)
        {
            // Every piece of a kind that isn't excluded, on any anchor sharing the property code,
            // so all anchors and levels of that property are included.
            var ids = State.Pieces.Where(p => State.Anchors.Any(a => a.Id == p.AnchorId && a.PropertyCode == anchor.PropertyCode)
                && !Blueprints.Excluded(p.Kind))
                .Select(p => p.Id).ToList();
            AskBlueprintName(ids, Rules.BaseNameOf(State, anchor.PropertyCode));
        }

        private void AskBlueprintName(List<string> ids, string suggestion)
        {
            // A pre-check with the trimmed suggestion, or "My blueprint" if that is not a valid
            // name, reports an empty or invalid selection before the menu opens; its result is not
            // used.
            if (!Blueprints.Capture(State, ids, Blueprints.NameProblem(suggestion.Trim()) == null
                    ? suggestion.Trim() : "My blueprint", out var preview, out var why))
            { Notify(why, 4f); return; }
            _menu ??= new BuilderMenu();
            _renderer?.HideBlueprint();
            // The validator returns null when a capture with the typed name succeeds, or the
            // problem otherwise. The confirm callback captures again from the current State at
            // save time.
            _menu.NameBlueprint(suggestion,
                name => Blueprints.Capture(State, ids, name, out _, out var problem) ? null : problem,
                name =>
                {
                    if (!Blueprints.Capture(State, ids, name, out var blueprint, out var problem))
                    { Notify(problem, 4f); return; }
                    try
                    {
                        // The returned id is treated as a file path; only its file name is logged.
                        string id = BlueprintStore.Save(blueprint);
                        StopCapture(false);
                        Notify($"Saved blueprint \"{blueprint.Name}\" ({blueprint.Pieces.Count} pieces). Find it in the build menu under Blueprints.", 6f);
                        LoggerInstance.Msg($"Saved blueprint to {System.IO.Path.GetFileName(id)}.");
                    }
                    catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException)
                    { Notify("The blueprint couldn't be saved: " + e.Message, 4f); }
                });
        }

        internal bool ShowAllBuildPieces { get; set; }
        internal int BuildStockVersion { get; private set; }
        internal PieceKind[] VisibleBuildShapes => _visibleBuildShapes;

        internal bool FreeBasePosition { get; private set; }

        internal bool FreePlacement => FreeBasePosition;
        internal IReadOnlyDictionary<string, int> SubsystemFailureCounts => _subsystemFailureCounts;
        internal LobbySync Sync => _sync;
        private static bool CtrlHeld => Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        /// <summary>
        /// Without bound preferences, the defaults are F7 to toggle and F11 for screenshots.
        /// </summary>
        internal KeyCode ToggleKey => _toggle?.Value ?? KeyCode.F7;
        internal KeyCode ScreenshotKey => _screenshotKey?.Value ?? KeyCode.F11;

        /// <summary>Rebind one of the two keys and save the setting straight away.</summary>
        internal void SetKey(bool screenshot, KeyCode key)
        {
            var entry = screenshot ? _screenshotKey : _toggle;
            if (entry == null) return;
            entry.Value = key;
            BuilderBalance.Save();
        }
        /// <summary>
        /// A negative start time means saving isn't blocked; otherwise this gives the seconds
        /// elapsed since blocking began.
        /// </summary>
        internal float SaveBlockedSeconds => _saveBlockedSince < 0 ? 0 : Time.realtimeSinceStartup - _saveBlockedSince;
        internal string SaveBlockShown => _saveBlockLast;
        internal void LogOnce(string key, string message)
        {
            // A message is logged only when its key is newly added, so each key logs once.
            if (LoggedOnce.Add(key)) LoggerInstance.Msg(message);
        }

        internal void Note(string message)
        {
            // Notes are guarded by a lock on the list and capped at 600 by dropping the oldest;
            // each note is stamped with local time to the millisecond.
            lock (Notes)
            {
                if (Notes.Count >= 600) Notes.RemoveAt(0);
                Notes.Add(DateTime.Now.ToString("HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture) + " " + message);
            }
        }
        internal void NoteOnce(string key, string message)
        {
            if (LoggedOnce.Add(key)) Note(message);
        }

        private void SubsystemFailed(string name, Exception e)
        {
            // Every failure is counted, but a warning is logged at most once per subsystem every
            // 30 s; e.g. failures at 0 s, 10 s and 31 s log at 0 s and 31 s.
            _subsystemFailureCounts.TryGetValue(name, out int total);
            _subsystemFailureCounts[name] = total + 1;
            if (_subsystemWarnings.TryGetValue(name, out float last)
                && Time.realtimeSinceStartup - last < 30f) return;
            _subsystemWarnings[name] = Time.realtimeSinceStartup;
            LoggerInstance.Error($"Build-A-Base {name} failed and will retry; building data is unaffected: {e}");
        }

        private void MarkNavigation(World before, World after, IEnumerable<string> pieceIds)
        {
            // Navigation is marked stale with an immediate retry; when everything is already due
            // for a rebuild, no areas are tracked.
            _navigationReady = false;
            _navigationRetryAt = 0;
            if (_navigationAll) return;
            var oldPieces = before.Pieces.ToDictionary(p => p.Id, StringComparer.Ordinal);
            var newPieces = after.Pieces.ToDictionary(p => p.Id, StringComparer.Ordinal);
            foreach (string id in pieceIds)
            foreach (var pair in new[] { (before, oldPieces), (after, newPieces) })
            {
                if (!pair.Item2.TryGetValue(id, out var piece)) continue;
                var host = pair.Item1.Anchors.FirstOrDefault(a => a.Id == piece.AnchorId);
                if (host == null) continue;
                _navigationDirty.Add(host.Id);
                _navigationCodes.Add(host.PropertyCode);
                var (x, y, z) = Rules.Position(host, piece);
                _navigationPoints.Add(new Vector3(x, y, z));
            }
        }
    }
}
