/*
 * Runs the builder's tools other than building: the paint palette and paint clicks, door and light
 * controls, host-side automatic doors, and groundwork mode, which flattens or restores terrain in
 * circular patches. In groundwork mode GroundworkInput runs each frame. It aims with Look, builds
 * a snapped patch at the hit, validates a copy through GroundworkAllowed at most every 0.2 s and
 * draws the ring. Left clicks go through Stamp, which checks again before sending a "groundwork"
 * request. Right-click twice within 2.5 s, Ctrl+Z and RestoreGroundwork each send a
 * "groundrestore" request listing patch ids, and the automatic-door list is cached against the
 * State object and its Revision.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelonLoader;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;
using UnityEngine.EventSystems;
using Object = UnityEngine.Object;

namespace BaseBuilder;

public sealed partial class BuilderMod : MelonMod
{
  /// <summary>
  /// Build mode is entered first if needed, and the palette is skipped when that fails. The
  /// callback applies the whole selection at once and first stops any blueprint, capture or
  /// groundwork, so only the newly chosen tool stays active; the false passed to StopGroundwork
  /// keeps its finished notice quiet.
  /// </summary>
  internal void OpenPalette()
  {
    UnlockPreview();
    if (!Active) EnterBuildMode();
    if (!Active) return;
    _renderer?.HidePreview();
    _menu ??= new BuilderMenu();
    _menu.Palette(_kind, _style, _paint, _paintColor, _painting, _foundationHeight, (kind, style, pattern, color, painting, height) =>
    {
      CancelBlueprint(false);
      StopCapture(false);
      StopGroundwork(false);
      _foundationHeight = height;
      _kind = kind; _style = style; _paint = pattern; _paintColor = color; _painting = painting;
      UpdatePreview();
    });
  }

  private void PaintHovered()
  {
    // The hover is refreshed first so the paint goes to the piece under the crosshair now.
    UpdatePreview();
    // Delivery spots are turned away with the same hint as aiming at nothing.
    if (_hover is null || _hover.Data.Kind == PieceKind.DeliverySpot)
    {
      Notify("Aim at a placed piece to paint it.", 4);
      return;
    }
    // The hover is whatever the crosshair has passed over since it was last
    // aimed; the face is only meaningful under the cursor itself.
    if (Look(out var hit) && _renderer?.Hit(hit.collider)?.Data.Id == _hover.Data.Id)
    {
      // The hit normal and the camera position are both taken into the piece's local space, so the
      // chosen face does not depend on how the piece is rotated in the world.
      var n = _hover.Root.transform.InverseTransformDirection(hit.normal);
      // The camera's position in the piece's own space tells which side of it the player is on.
      var camera = _hover.Root.transform.InverseTransformPoint(
        PlayerSingleton<PlayerCamera>.Instance.Camera.transform.position);
      var request = NewRequest("paint", _hover.Data.Id);
      // Expected holds the hash of the piece's encoded data as this client saw it when the paint
      // was asked for.
      request.Expected = Codec.Hash(Codec.Encode(_hover.Data));
      request.Paint = _paint;
      request.PaintColor = _paintColor;
      // With trim chosen the trim is painted; otherwise the face clicked decides.
      request.Face = SelectedFace == PaintFace.Trim
        ? PaintFace.Trim
        : Rules.ClickedPaintFace(_hover.Data, (n.x, n.y, n.z), (camera.x, camera.y, camera.z));
      _sync?.Submit(request);
    }
    else Notify("Aim at the surface you want to paint.", 4);
  }

  internal void UseDoor(string id)
  {
    // Door and light controls are refused during build mode, while the builder menu is open, or
    // when controls are unavailable.
    if (Active) return;
    if (_menu?.Open == true || !CanUseControls()) return;
    Submit("door", id);
  }

  internal void ToggleLights(string id)
  {
    if (Active) return;
    if (_menu?.Open == true || !CanUseControls()) return;
    var request = NewRequest("lights", id);
    // The request carries the wanted light state worked out here rather than a bare toggle.
    request.Desired = LightsDesired(id);
    _sync?.Submit(request);
  }

  private void TickAutomaticDoors()
  {
    // Only the host drives automatic doors, never during a save, and at most every 0.25 s of real
    // time.
    if (!IsHost || SaveManager.Instance?.IsSaving == true || Time.realtimeSinceStartup < _nextDoorCheck) return;
    _nextDoorCheck = Time.realtimeSinceStartup + 0.25f;
    // The door list is rebuilt only when the State object is replaced or its Revision changes;
    // otherwise the cached centres are reused.
    if (!ReferenceEquals(_doorWorld, State) || _doorRevision != State.Revision)
    {
      _doorWorld = State;
      _doorRevision = State.Revision;
      _doors.Clear();
      var anchors = new Dictionary<string, Anchor>(StringComparer.Ordinal);
      // TryAdd keeps the first anchor listed for any repeated id.
      foreach (var anchor in State.Anchors) anchors.TryAdd(anchor.Id, anchor);
      foreach (var piece in State.Pieces)
      {
        if (!Rules.IsDoor(piece) || !piece.AutoDoor || !anchors.TryGetValue(piece.AnchorId, out var anchor)) continue;
        var (x, y, z) = Rules.Position(anchor, piece);
        // The anchor's turn (its low two bits) and the piece's turn add modulo 4; for example
        // anchor 3 and piece 2 give (3+2)&3 = 1. The centre checked is 2 m out along that facing
        // and 1 m above the door's position.
        var rotation = ((anchor.Rotation & 3) + piece.Rotation) & 3;
        var (forwardX, forwardZ) = Rules.Forward(rotation);
        _doors.Add((piece, anchor.Id, new Vector3(x + forwardX * 2, y + 1, z + forwardZ * 2)));
      }
    }
    if (_doors.Count == 0) return;
    // The loop walks a snapshot array of the cached list.
    foreach (var entry in _doors.ToArray())
    {
      var piece = entry.Door;
      var property = _properties?.Properties.GetValueOrDefault(entry.AnchorId);
      var occupied = false;
      var employees = property?.Employees;
      if (employees is not null)
        for (var i = 0; i < employees.Count && !occupied; i++)
        {
          var employee = employees[i];
          // 10 is a squared distance, so an employee within about 3.16 m counts as occupying the
          // doorway.
          occupied = employee != null && (employee.transform.position - entry.Centre).sqrMagnitude < 10f;
        }
      // A manually held door is left alone while an employee is near; once none is near, the hold
      // is dropped and automatic handling resumes in the same tick.
      if (_manualDoorHolds.Contains(piece.Id))
      {
        if (occupied) continue;
        _manualDoorHolds.Remove(piece.Id);
      }
      if (occupied)
      {
        // The time is refreshed on every occupied tick, so the 3 s delay below counts from the
        // last tick an employee was near.
        _autoDoors[piece.Id] = Time.realtimeSinceStartup;
        if (!piece.DoorOpen)
        {
          // The same "door" action opens here and closes below, so it is applied only when the
          // door's state differs from the one wanted, and the host applies it directly.
          var request = NewRequest("door", piece.Id);
          ProcessRequest(request, false, false, true);
        }
      }
      else if (piece.DoorOpen && _autoDoors.TryGetValue(piece.Id, out var opened)
          && Time.realtimeSinceStartup - opened > 3 && !PlayerNear(entry.Centre, 36))
      {
        _autoDoors.Remove(piece.Id);
        ProcessRequest(NewRequest("door", piece.Id), false, false, true);
      }
    }
  }

  private static bool PlayerNear(Vector3 centre, float sqrDistance)
  {
    // Distances are compared squared, so a sqrDistance of 36 means a radius of 6 m.
    var players = Il2CppScheduleOne.PlayerScripts.Player.PlayerList;
    for (int i = 0; i < players.Count; i++)
    {
      var player = players[i];
      if (player != null && (player.transform.position - centre).sqrMagnitude < sqrDistance) return true;
    }
    return false;
  }

  public override void OnDeinitializeMelon()
  {
    // When _wrongEdition is set none of the teardown runs.
    if (_wrongEdition) return;
    ClearScene();
    _sync?.Dispose();
    FurnitureCatalog.DisposeNetworkTemplates();
    Instance = null;
  }

  // ---- Groundwork ---------------------------------------------------------

  internal bool UsingGroundwork => _groundwork;

  internal void BeginGroundwork()
  {
    // Groundwork needs ground shaping switched on and build mode active. Starting it ends
    // blueprint, capture, moving and painting, and resets restore mode, the drag height and the
    // armed undo patch.
    if (!GroundShaper.Enabled)
    {
      Notify("Groundwork is off in this game. The host can switch on Ground shaping in Settings, Game.", 4);
      return;
    }
    if (!Active) EnterBuildMode();
    if (!Active) return;
    CancelBlueprint(false);
    StopCapture(false);
    UnlockPreview();
    _renderer?.HidePreview();
    _moving = null;
    _painting = false;
    _groundwork = true;
    _groundRestoreMode = false;
    _dragHeight = null;
    _groundArmed = "";
    Notify("Groundwork: click to flatten the ground to where you aim. Wheel sets the size, T switches to restoring, Esc finishes.", 8);
  }

  private void StopGroundwork(bool tell)
  {
    // Nothing happens outside groundwork. The patch outline rings are children of _groundRing, so
    // destroying it removes them and the list only needs clearing.
    if (!_groundwork) return;
    _groundwork = false;
    _dragHeight = null;
    if (_groundRing != null) Object.Destroy(_groundRing);
    _groundRing = null;
    _ring = null;
    _patchRings.Clear();
    if (tell) Notify("Groundwork finished.", 4);
  }

  private void GroundworkInput()
  {
    // Esc ends the mode and Ctrl+Z undoes the local player's latest patch; both return before the
    // aim is handled that frame.
    if (UnityEngine.Input.GetKeyDown(KeyCode.Escape)) { StopGroundwork(true); return; }
    if (CtrlHeld && UnityEngine.Input.GetKeyDown(KeyCode.Z)) { UndoGroundwork(); return; }
    if (UnityEngine.Input.GetKeyDown(KeyCode.T))
    {
      _groundRestoreMode = !_groundRestoreMode;
      Notify(_groundRestoreMode ? "Restoring: clicks put the original ground back." : "Flattening.", 4);
    }
    var wheel = UnityEngine.Input.GetAxis("Mouse ScrollWheel");
    // Each wheel step moves the radius by 0.5 m within 1 to 5 m; for example 4.5 scrolled up gives
    // 5, and scrolling up again stays at 5.
    if (Math.Abs(wheel) > 0.01f) _groundRadius = Math.Clamp(_groundRadius + (wheel > 0 ? 0.5f : -0.5f), 1f, 5f);
    // A click on a UI button must not also stamp the ground behind it.
    bool overUi = EventSystem.current?.IsPointerOverGameObject() == true;
    if (UnityEngine.Input.GetMouseButtonUp(0)) _dragHeight = null;

    // Groundwork aims up to 24 m, twice Look's default range.
    if (!Look(out var hit, 24))
    {
      HideGroundRing();
      _groundValid = false;
      _reason = "Aim at the ground.";
      return;
    }
    // By default the patch takes the height of the aimed point. Holding shift levels
    // the new ground with the floor of the base nearby instead.
    var matchBase = UnityEngine.Input.GetKey(KeyCode.LeftShift)
      || UnityEngine.Input.GetKey(KeyCode.RightShift);
    // While dragging, _dragHeight keeps the height of the first click, so the whole stroke is
    // levelled to one height. With shift held but no base nearby, the aimed height is used.
    var level = _dragHeight ?? (matchBase ? BaseFloorHeight(hit.point) ?? hit.point.y : hit.point.y);
    // A fresh id is made every frame, and only a patch that is stamped keeps its id.
    var patch = GroundworkRules.Snap(new GroundPatch
    {
      Id = Guid.NewGuid().ToString(),
      X = hit.point.x,
      Z = hit.point.z,
      Radius = _groundRadius,
      Height = level,
      Restore = _groundRestoreMode,
      OwnerCode = Il2CppScheduleOne.PlayerScripts.Player.Local.PlayerCode
    });
    // Full validation runs at most every 0.2 s, but at once when the radius or the restore mode
    // changes; moving the aim alone waits for the timer. A copy is checked because
    // GroundworkAllowed writes PropertyCode onto the patch it is given.
    if (_groundPreview is null || Time.realtimeSinceStartup >= _nextGroundCheck
        || _groundPreview.Radius != patch.Radius || _groundPreview.Restore != patch.Restore)
    {
      _nextGroundCheck = Time.realtimeSinceStartup + 0.2f;
      var probe = patch.Copy();
      _groundValid = GroundworkAllowed(probe, Il2CppScheduleOne.PlayerScripts.Player.Local,
        out var refusal, out var charge, out var earth);
      _groundPreview = patch;
      // With a charge the text shows the price and the area; with area but no charge it reads
      // "free"; with no area it reads "already flat". The width is twice the radius, so a radius
      // of 2.5 reads "5 m wide".
      _reason = _groundValid
        ? (patch.Restore ? "Restore the original ground here" : "Flatten here")
          + (charge > 0 ? $" · {SettingRules.Money(charge)} for {earth:0} m²" : earth > 0 ? " · free" : " · already flat")
          + $" · {patch.Radius * 2:0.#} m wide"
        : refusal;
    }
    _valid = _groundValid;
    // The ring is redrawn at most every 0.1 s, using the last validation result.
    if (Time.realtimeSinceStartup >= _nextGroundRing)
    {
      _nextGroundRing = Time.realtimeSinceStartup + 0.1f;
      DrawGroundRing(patch, _groundValid);
    }

    // The target is the latest patch in the list whose circle contains the aim point, comparing
    // squared XZ distances.
    var undoTarget = State.Groundwork.LastOrDefault(g =>
      (g.X - hit.point.x) * (g.X - hit.point.x) + (g.Z - hit.point.z) * (g.Z - hit.point.z) <= g.Radius * g.Radius);
    // Undoing by right-click takes two clicks on the same patch within 2.5 s. The first click only
    // arms the patch, which DrawGroundRing then shows in the refusal colour.
    if (Input.GetMouseButtonDown(1) && undoTarget != null)
    {
      if (_groundArmed == undoTarget.Id && Time.realtimeSinceStartup < _groundArmedUntil)
      {
        _groundArmed = "";
        Send(new BuildRequest { Action = "groundrestore", RemoveTargets = [undoTarget.Id] });
      }
      else
      {
        _groundArmed = undoTarget.Id;
        _groundArmedUntil = Time.realtimeSinceStartup + 2.5f;
        Notify("Right-click again to undo that groundwork patch and bring back the ground under it.", 4);
      }
    }
    // Stamping is skipped while the pointer is over UI.
    if (overUi) return;
    if (Input.GetMouseButtonDown(0))
    {
      // Pressing stamps once and fixes the stroke height. Holding stamps again each time the aim
      // has moved at least the larger of 1.5 m and the radius from the last stamp; for example a
      // radius of 3 gives 3 m spacing and a radius of 1 gives 1.5 m.
      _dragHeight = patch.Height;
      Stamp(patch);
    }
    else if (Input.GetMouseButton(0) && _dragHeight.HasValue
        && Vector3.Distance(_lastStamp, new Vector3(patch.X, 0, patch.Z)) >= Math.Max(1.5f, patch.Radius))
      Stamp(patch);
    if (Input.GetMouseButtonUp(0)) _dragHeight = null;
  }

  private void Stamp(GroundPatch patch)
  {
    // The check is repeated here without throttling, because the preview result may be up to 0.2 s
    // old. A refusal also ends the drag.
    if (!GroundworkAllowed(patch.Copy(), Il2CppScheduleOne.PlayerScripts.Player.Local, out var refusal, out _, out _))
    {
      Notify(refusal, 4);
      _dragHeight = null;
      return;
    }
    _lastStamp = new Vector3(patch.X, 0, patch.Z);
    Send(new BuildRequest { Action = "groundwork", Patch = patch });
    // Clearing the preview makes the next frame validate again at once.
    _groundPreview = null;
  }

  private void UndoGroundwork()
  {
    // Only patches whose OwnerCode matches the local player are undone, latest first, one per
    // call.
    var last = State.Groundwork.LastOrDefault(g => g.OwnerCode == Il2CppScheduleOne.PlayerScripts.Player.Local.PlayerCode);
    if (last is null) { Notify("You have no groundwork to undo.", 4); return; }
    Send(new BuildRequest { Action = "groundrestore", RemoveTargets = [last.Id] });
  }

  internal void RestoreGroundwork(string propertyCode)
  {
    // Every patch inside the property goes into one request; an empty result sends nothing.
    var ids = GroundworkRules.Inside(State, propertyCode).Select(g => g.Id).ToList();
    if (ids.Count == 0)
    {
      Notify("This base has no groundwork.", 4);
      return;
    }
    Send(new BuildRequest { Action = "groundrestore", RemoveTargets = ids });
  }

  private bool TerrainUnder(float x, float y, float z)
  {
    // The first solid hit below that is not one of the mod's pieces, a player or
    // clearable vegetation decides whether the ground here can be shaped.
    foreach (var hit in Physics.RaycastAll(new Vector3(x, y + 6, z), Vector3.down, 14,
      ~0, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
    {
      // Hits are taken nearest first from a ray that starts 6 m above the point and reaches 8 m
      // below it. The first hit that is not skipped decides; if every hit is skipped, the ground
      // counts as not shapeable.
      if (hit.collider == null || hit.collider.gameObject.layer == 2
          || VegetationClearance.IsClearable(hit.collider)
          || _renderer?.Hit(hit.collider) != null
          || hit.collider.GetComponentInParent<Il2CppScheduleOne.PlayerScripts.Player>() != null) continue;
      return GroundShaper.Shapeable(hit.collider);
    }
    return false;
  }

  /// The floor height of the nearest ground-level deck of a base near a point, so new
  /// ground can be levelled with it.
  private float? BaseFloorHeight(Vector3 point)
  {
    // The nearest level-0 deck is picked by squared XZ distance to the point, and 0.24 m is taken
    // off its height. With no joinable base or no such deck, the result is null and the caller
    // falls back to the aimed height.
    var near = Rules.JoinableBase(State, point.x, point.y, point.z, Rules.JoinReach, Rules.JoinHeight);
    if (near is null) return null;
    var deck = State.Pieces
      .Where(p => p.AnchorId == near.Id && p.Level == 0 && Rules.IsDeck(p))
      .Select(p => Rules.Position(near, p)).OrderBy(q => (q.X - point.x) * (q.X - point.x) + (q.Z - point.z) * (q.Z - point.z)).FirstOrDefault();
    return deck != default ? deck.Y - 0.24f : null;
  }

  private static bool OwnedAt(Vector3 point)
  {
    // The point counts as owned if any owned property's bounds contain it.
    var owned = Il2CppScheduleOne.Property.Property.OwnedProperties;
    for (int i = 0; i < owned.Count; i++)
    {
      var property = owned[i];
      if (property != null && property.DoBoundsContainPoint(point)) return true;
    }
    return false;
  }

  /// <summary>
  /// Checks run in a fixed order, and the first failure sets the reason and returns. cost and area
  /// are set only once every check has passed, so a refusal leaves both at 0. The patch's
  /// PropertyCode is written here, which is why callers pass copies.
  /// </summary>
  private bool GroundworkAllowed(GroundPatch patch, Il2CppScheduleOne.PlayerScripts.Player actor,
    out string reason, out float cost, out float area)
  {
    reason = "";
    cost = 0;
    area = 0;
    if (!GroundShaper.Enabled)
    {
      reason = "Groundwork is off in this game. The host can switch on Ground shaping in Settings, Game.";
      return false;
    }
    if (!GroundworkRules.Valid(patch)) { reason = "That groundwork can't be done."; return false; }
    // Reach is measured from the actor to the patch centre at the patch height; a 2 m radius
    // allows up to 18 m.
    if (Vector3.Distance(actor.transform.position, new Vector3(patch.X, patch.Height, patch.Z)) > 16 + patch.Radius)
    { reason = "That spot is out of reach."; return false; }
    // Refused outright where the original ground is not known.
    foreach (var (x, z) in GroundworkRules.Grid(patch.X, patch.Z, patch.Radius))
    {
      // Every grid sample of the circle must have a recorded original height.
      if (GroundShaper.Original(x, z) == null)
      {
        reason = "This ground can't be shaped.";
        return false;
      }
    }
    if (!TerrainUnder(patch.X, patch.Height, patch.Z)) { reason = "This ground can't be shaped."; return false; }

    // Heights are measured against the original ground, falling back to the patch's own height.
    var original = new Func<float, float, float>((x, z) =>
      GroundShaper.OriginalOr(x, z, patch.Height));
    // Measure works against the original ground and takes existing groundwork and the cuts from
    // State into account. Its Extent, Deepest, Low, High and Area drive the checks below.
    var impact = GroundworkRules.Measure(patch, original, State.Groundwork, GroundworkRules.Cuts(State));
    // The survey covers the wider of the circle and the ground the change reaches.
    float survey = Math.Max(patch.Radius, impact.Extent);
    // Half a metre is kept clear around the survey when looking for roads.
    var grade = new RoadGeometry.Rect(
      patch.X - survey - 0.5f, patch.Z - survey - 0.5f,
      patch.X + survey + 0.5f, patch.Z + survey + 0.5f);
    // For example, a radius of 2 and an extent of 3.5 give a survey of 3.5, so roads are checked
    // over an 8 m square centred on the patch.
    if (_roads.BlocksArea(grade))
    { reason = "Roads must stay as they are. Keep Groundwork off the street."; return false; }
    // The limit of 3.01 leaves a small tolerance over 3 m.
    if (impact.Deepest > 3.01f)
    { reason = "That's more than 3 m of digging or filling. Click nearer the ground's own height, or use a smaller circle on steep ground."; return false; }

    if (MerchantPlot.Overlaps(grade, MerchantPlot.Lot(MerchantPlot.Current(State), 0.5f)))
    { reason = "That's Big John's yard."; return false; }

    if (!BuilderBalance.AllowAnywhere)
    {
      // Every point the survey covers must lie on a property the players own.
      foreach (var (sampleX, sampleZ) in GroundworkRules.Grid(patch.X, patch.Z, survey))
        if (!OwnedAt(new Vector3(sampleX, patch.Height, sampleZ)))
        {
          reason = "Building outside your properties is switched off, so Groundwork stays on property you own.";
          return false;
        }
    }

    var anchors = State.Anchors.ToDictionary(a => a.Id);
    string used = "";
    float nearestBase = float.MaxValue;
    // Every base with a piece within 3 m of the survey must let the actor build there,
    // and the nearest custom base among them is remembered.
    foreach (var piece in State.Pieces)
    {
      // Pieces whose anchor is missing are ignored.
      if (!anchors.TryGetValue(piece.AnchorId, out var anchor)) continue;
      var (x, _, z) = Rules.Position(anchor, piece);
      var distance = MathF.Sqrt((x - patch.X) * (x - patch.X) + (z - patch.Z) * (z - patch.Z));
      if (distance > survey + 3f) continue;
      // The local host is always allowed; any other player needs "place" permission on every such
      // base.
      if (!BasePermissions.Allows(anchor, actor.PlayerCode, "place", actor.IsLocalPlayer && IsHost))
      { reason = "That's next to someone else's base. Ask them for building access."; return false; }
      // For example, with a radius of 2 the patch goes to the nearest custom base if one of its
      // pieces is within 10 m; if the nearest is 11 m away, PropertyCode stays empty.
      if (Rules.IsCustomBase(anchor.PropertyCode) && distance < nearestBase)
      { nearestBase = distance; used = anchor.PropertyCode; }
    }
    // The patch belongs to the nearest custom base if it lies within 8 m beyond its radius.
    patch.PropertyCode = nearestBase <= 8f + patch.Radius ? used : "";
    // Only a patch that moves ground is checked for things standing in its way.
    if (impact.Area > 0)
    {
      // The box spans from 0.2 m below the lowest changed ground to 3 m above the higher of the
      // highest ground and the patch height, and is 2×survey across. For example, Low 1, High 2
      // and Height 2.5 give lo 0.8 and hi 5.5.
      float lo = impact.Low - 0.2f;
      float hi = Math.Max(impact.High, patch.Height) + 3;
      foreach (var collider in Physics.OverlapBox(new Vector3(patch.X, (lo + hi) * 0.5f, patch.Z),
        new Vector3(survey, (hi - lo) * 0.5f, survey), Quaternion.identity, -1, QueryTriggerInteraction.Ignore))
      {
        // Ground itself, the ignore-raycast layer, clearable vegetation, the mod's own
        // pieces and players do not block groundwork.
        if (collider == null || collider.gameObject.layer == 2
            || GroundShaper.Shapeable(collider)
            || VegetationClearance.IsClearable(collider)) continue;
        if (_renderer?.Hit(collider) is not null
            || collider.GetComponentInParent<Il2CppScheduleOne.PlayerScripts.Player>() != null) continue;
        // The first collider that is not skipped refuses the patch, with BlockerReason's text.
        reason = BlockerReason(collider);
        return false;
      }
    }

    area = impact.Area;
    // Groundwork is free unless purchased kits are in use; a charge also needs the bank to be
    // present and enough online balance.
    cost = UsePurchasedKits ? GroundworkRules.Cost(area, BuilderBalance.GroundPrice) : 0;
    if (cost > 0 && NetworkSingleton<MoneyManager>.Instance == null)
    { reason = "The bank isn't ready yet. Try again in a moment."; return false; }
    if (cost > 0 && NetworkSingleton<MoneyManager>.Instance.onlineBalance < cost)
    { reason = $"This groundwork costs {SettingRules.Money(cost)}, more than the bank balance."; return false; }
    return true;
  }

  /// <summary>
  /// Patches that are not found and the actor's own patches pass, and the local host passes
  /// everything. Any other patch needs an anchor for the patch's property code and "remove"
  /// permission on it; a patch with no property code has no such anchor and is refused.
  /// </summary>
  private bool GroundRestoreAllowed(BuildRequest request, Il2CppScheduleOne.PlayerScripts.Player actor, out string reason)
  {
    reason = "";
    // Nothing can be restored while ground shaping is off.
    if (!GroundShaper.Enabled)
    {
      reason = "Groundwork is off in this game. The host can switch on Ground shaping in Settings, Game.";
      return false;
    }
    foreach (var id in request.RemoveTargets)
    {
      var patch = State.Groundwork.FirstOrDefault(g => g.Id == id);
      if (patch is null || patch.OwnerCode == actor.PlayerCode) continue;
      if (actor.IsLocalPlayer && IsHost) continue;
      var anchor = State.Anchors.FirstOrDefault(a => a.PropertyCode == patch.PropertyCode && patch.PropertyCode.Length > 0);
      if (anchor == null || !BasePermissions.Allows(anchor, actor.PlayerCode, "remove", false))
      { reason = "Only the player who did that groundwork, or the base owner, can undo it."; return false; }
    }
    return true;
  }

  private void ChargeGroundwork(float cost, float area)
  {
    // The negative amount takes the cost from the online balance; with no bank the call throws
    // instead.
    var money = NetworkSingleton<MoneyManager>.Instance ?? throw new InvalidOperationException("The bank isn't ready.");
    money.CreateOnlineTransaction("Groundwork", -cost, 1, $"Build-A-Base: {area:0} m² of ground");
  }

  private void DrawGroundRing(GroundPatch patch, bool valid)
  {
    // The ring object is made once and reused. It sits on layer 2, so Look and TerrainUnder pass
    // over it.
    if (_groundRing == null)
    {
      _groundRing = new GameObject("BaseBuilder groundwork ring") { layer = 2 };
      _ring = _groundRing.AddComponent<LineRenderer>();
      _ring.useWorldSpace = true;
      _ring.loop = true;
      _ring.positionCount = 48;
      _ring.startWidth = _ring.endWidth = 0.06f;
      _ring.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
      _ring.receiveShadows = false;
    }
    _groundRing.SetActive(true);
    var material = _renderer?.PreviewMaterial(valid);
    if (material != null && _ring != null) _ring.sharedMaterial = material;

    for (int i = 0; i < 48 && _ring != null; i++)
    {
      var angle = i / 48f * MathF.PI * 2;
      var x = patch.X + MathF.Cos(angle) * patch.Radius;
      var z = patch.Z + MathF.Sin(angle) * patch.Radius;
      float y;
      // ~4 casts against every layer but 2. Each point sits 0.06 m above the higher of the ground
      // found and the patch height; with no ground within 6 m below the patch height, the patch
      // height is used.
      if (Physics.Raycast(new Vector3(x, patch.Height + 6, z), Vector3.down, out var below, 12,
        ~4, QueryTriggerInteraction.Ignore)) y = below.point.y;
      else y = patch.Height;
      _ring.SetPosition(i, new Vector3(x, Math.Max(y, patch.Height) + 0.06f, z));
    }
    // Outlines of the last saved patches within 30 m.
    var nearby = State.Groundwork
      .Where(g => (g.X - patch.X) * (g.X - patch.X) + (g.Z - patch.Z) * (g.Z - patch.Z) < 900f)
      .TakeLast(24).ToList();
    // Outlines go to at most 24 of the latest patches within 30 m, since 900 is 30 squared.
    // Outline renderers are pooled: new ones are added when more are needed, and spare ones are
    // hidden.
    while (_patchRings.Count < nearby.Count)
    {
      var go = new GameObject("Groundwork patch outline") { layer = 2 };
      go.transform.SetParent(_groundRing.transform, false);
      var ring = go.AddComponent<LineRenderer>();
      ring.useWorldSpace = true;
      ring.loop = true;
      ring.positionCount = 24;
      ring.startWidth = ring.endWidth = 0.025f;
      ring.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
      _patchRings.Add(ring);
    }
    for (int i = 0; i < _patchRings.Count; i++)
    {
      var ring = _patchRings[i];
      ring.gameObject.SetActive(i < nearby.Count);
      if (i >= nearby.Count) continue;
      var far = nearby[i];
      // The patch armed for undo is drawn in the refusal colour.
      var patchMaterial = _renderer?.PreviewMaterial(far.Id != _groundArmed);
      if (patchMaterial != null) ring.sharedMaterial = patchMaterial;
      for (int point = 0; point < 24; point++)
      {
        var angle = point / 24f * MathF.PI * 2;
        ring.SetPosition(point, new Vector3(far.X + MathF.Cos(angle) * far.Radius,
          far.Height + 0.05f, far.Z + MathF.Sin(angle) * far.Radius));
      }
    }
  }

  private void HideGroundRing()
  {
    if (_groundRing != null) _groundRing.SetActive(false);
  }

  // ---- Look ---------------------------------------------------------------

  private bool Look(out RaycastHit hit, float range = 12)
  {
    // Look returns the first qualifying hit nearest the camera within range, 12 m by default. With
    // no camera, or when nothing qualifies, it returns false and a default hit. Triggers are
    // included in the cast so that delivery spots can be aimed at, and any other trigger is then
    // dropped.
    var camera = PlayerSingleton<PlayerCamera>.Instance?.Camera;
    hit = default;
    if (camera == null) return false;
    // Hits are taken nearest first, passing over the ignore-raycast layer,
    // clearable vegetation and the local player.
    foreach (var candidate in Physics.RaycastAll(camera.transform.position,
      camera.transform.forward, range, ~0, QueryTriggerInteraction.Collide).OrderBy(h => h.distance))
    {
      if (candidate.collider == null || candidate.collider.gameObject.layer == 2) continue;
      if (VegetationClearance.IsClearable(candidate.collider)) continue;
      if (candidate.collider.transform.IsChildOf(Il2CppScheduleOne.PlayerScripts.Player.Local.transform)) continue;
      // Of the trigger colliders only a delivery spot can be aimed at.
      if (candidate.collider.isTrigger && _renderer?.Hit(candidate.collider)?.Data.Kind
        != PieceKind.DeliverySpot) continue;
      hit = candidate; return true;
    }
    return false;
  }
}
