/*
 * Handles the builder's ground-facing logic: automatic garden patches under outdoor furniture, the
 * host's clean-up of unused patches, choosing tiles for stairs down, height keys, cached preview
 * validation, the new-base prompt, and raycast ground checks for foundations, driveways and
 * basements. The yard path runs from TickYardPatches, which aims from the camera, to YardPatchAt,
 * which builds a candidate patch on the nearest deck's anchor, and then to Submit. Everything
 * reads the shared State pieces and anchors. Every ground probe uses the same hit filter: it skips
 * layer 2 (Unity's Ignore Raycast), clearable vegetation, colliders the renderer maps to built
 * pieces, and the acting player's own colliders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Property;
using MelonLoader;
using UnityEngine;

namespace BaseBuilder
{
    public sealed partial class BuilderMod : MelonMod
    {
        /// <summary>
        /// While the build manager's grid handler is placing outdoor furniture, asks for a garden
        /// patch at the camera's aim point, throttled to one try every 0.15 s of real time.
        /// </summary>
        void TickYardPatches()
        {
            if (Time.realtimeSinceStartup < _nextYardAim || !WorldReady || Player.Local == null) return;
            _nextYardAim = Time.realtimeSinceStartup + 0.15f;
            var manager = NetworkSingleton<BuildManager>.Instance;
            var grid = manager != null && manager.isBuilding ? manager.currentBuildHandler?.GetComponent<BuildUpdate_Grid>() : null;
            if (grid == null || !IsOutdoorFurniture(grid.ItemInstance?.ID ?? "")) return;
            var camera = PlayerSingleton<PlayerCamera>.Instance?.Camera;
            if (camera == null) return;
            // RaycastAll returns hits in no set order, so they are sorted by distance before
            // taking the first usable one. When none qualifies, FirstOrDefault yields a default
            // RaycastHit with a null collider, which the next check catches.
            RaycastHit hit = Physics.RaycastAll(camera.transform.position, camera.transform.forward, 8f, -1,
                QueryTriggerInteraction.Ignore).OrderBy(h => h.distance)
                .FirstOrDefault(h => h.collider != null && h.collider.gameObject.layer != 2 &&
                    !h.collider.transform.IsChildOf(Player.Local.transform) && !VegetationClearance.IsClearable(h.collider));
            // Stops on empty aim, on an existing built piece (the renderer recognises its
            // collider), and on ground that isn't foundation soil.
            if (hit.collider == null || _renderer?.Hit(hit.collider) != null || !FoundationSoil(hit.collider)) return;
            // A false result with an empty reason means no patch and nothing to tell the player,
            // for example when no deck lies within 40 m.
            if (!YardPatchAt(hit.point, out var piece, out var reason))
            {
                if (reason.Length > 0) YardNotice(reason);
                return;
            }
            // A true result with no piece means a ground-level floor already covers that tile, so
            // no patch is needed.
            if (piece == null) return;
            var yardAnchor = State.Anchors.FirstOrDefault(a => a.Id == piece.AnchorId);
            if (yardAnchor != null && !CheckPlacement(yardAnchor, piece, Player.Local, out var blocked, 16f)) { YardNotice(blocked); return; }
            // Keyed by anchor and tile, so a steady aim at one tile sends at most one request
            // every 5 s rather than one per 0.15 s tick.
            string key = piece.AnchorId + "/" + piece.X + "/" + piece.Z;
            if (key == _yardRequested && Time.realtimeSinceStartup - _yardRequestedAt < 5f) return;
            _yardRequested = key; _yardRequestedAt = Time.realtimeSinceStartup;
            Submit("place", "", piece);
        }
        /// <summary>
        /// The same reason is shown at most once per 6 s. A different reason shows at once and
        /// restarts the window.
        /// </summary>
        void YardNotice(string reason)
        {
            if (reason == _yardNotice && Time.realtimeSinceStartup < _nextYardNotice) return;
            _yardNotice = reason; _nextYardNotice = Time.realtimeSinceStartup + 6f;
            Notify(reason, 4f);
        }
        // A patch belongs to the nearest built deck but lives on the grass, so it gets its own reach test.
        internal bool YardPatchAt(Vector3 point, out Piece piece, out string reason)
        {
            piece = null; reason = "";
            Anchor anchor = null;
            float best = float.MaxValue;
            // Picks the deck whose centre is nearest in squared horizontal distance. On a tie the
            // first deck found wins, because the comparison is strict.
            foreach (var deck in State.Pieces.Where(Rules.IsDeck))
            {
                var d = State.Anchors.FirstOrDefault(a => a.Id == deck.AnchorId);
                if (d == null) continue;
                var (centreX, _, centreZ) = Rules.Position(d, deck);
                float gap = (centreX - point.x) * (centreX - point.x) + (centreZ - point.z) * (centreZ - point.z);
                if (gap < best) { best = gap; anchor = d; }
            }
            // The gap is squared, so this is a 40 m limit on the nearest deck's centre.
            if (anchor == null || best > 40f * 40f) return false;
            // Turns the world offset into anchor-local axes by rotating with the inverse
            // quarter-turn: (4 - r) & 3 maps 1 to 3, 3 to 1, and 0 to 0. Tiles are 4 m, so lx =
            // 9.5 gives X = round(2.375) = 2. Mathf.RoundToInt rounds exact halves to even, so lx
            // = 10 gives 2.5, which becomes 2.
            var (lx, lz) = Rules.Rotate(point.x - anchor.X, point.z - anchor.Z, (4 - anchor.Rotation) & 3);
            var patch = new Piece { Id = Guid.NewGuid().ToString(), Kind = PieceKind.GardenPatch,
                Style = BuildStyle.Timber, AnchorId = anchor.Id,
                X = Mathf.RoundToInt(lx / 4f), Z = Mathf.RoundToInt(lz / 4f),
                Paint = PaintPattern.Natural, PaintColor = "D6D0C4" };
            // Returns true with piece left null, matching the early exit the caller takes for an
            // already covered tile.
            if (State.Pieces.Any(p => p.AnchorId == anchor.Id && p.Level == 0 && !p.FreePlaced
                && p.X == patch.X && p.Z == patch.Z && Rules.HasFloorGrid(p))) return true;
            // Reach is measured from the decks of the chosen anchor only, not from other bases.
            if (!State.Pieces.Any(p => p.AnchorId == anchor.Id && Rules.IsDeck(p)
                && Rules.WithinGardenReach(patch, p.X, p.Z)))
            { reason = "Outdoor furniture goes on the ground within 20 m of your base."; return false; }
            if (Player.Local != null && !BasePermissions.Allows(anchor, Player.Local.PlayerCode, "place", IsHost))
            { reason = "The base owner has not granted permission to place furniture here."; return false; }
            // GardenGround supplies both the vertical offset and the support height. Its reason
            // passes straight through on failure.
            if (!GardenGround(anchor, patch, Player.Local, out float offset, out float height, out reason)) return false;
            patch.OffsetY = offset; patch.FoundationHeight = height;
            piece = patch;
            return true;
        }
        // Host only: forget records for patches that are gone, and take back any patch
        // that has stood empty for a while with nobody nearby.
        void SweepYardPatches()
        {
            // Runs only on the host, once the world and renderer exist, and at most every 5 s.
            if (!IsHost || !WorldReady || _renderer == null || Time.realtimeSinceStartup < _nextYardSweep) return;
            _nextYardSweep = Time.realtimeSinceStartup + 5f;
            var patches = State.Pieces.Where(Rules.IsGardenPatch).ToArray();
            // The keys are copied with ToArray first, because removing from a Dictionary while
            // enumerating its Keys throws.
            foreach (var gone in _yardSeen.Keys.Where(k => !patches.Any(p => p.Id == k)).ToArray()) _yardSeen.Remove(gone);
            foreach (var patch in patches)
            {
                // The first sweep that sees a patch only starts its clock. A patch first seen at t
                // = 100 can be removed no earlier than the first sweep at t ≥ 145.
                if (!_yardSeen.TryGetValue(patch.Id, out float first)) { _yardSeen[patch.Id] = Time.realtimeSinceStartup; continue; }
                // A patch keeps its place while the renderer reports equipment on it.
                if (Time.realtimeSinceStartup - first < 45f || _renderer.HasEquipment(patch.Id)) continue;
                var anchor = State.Anchors.FirstOrDefault(a => a.Id == patch.AnchorId);
                if (anchor == null) continue;
                var (x, y, z) = Rules.Position(anchor, patch);
                var centre = new Vector3(x, y, z);
                // Checks every player in PlayerList, not just the local one. Any player within 12
                // m (compared squared) keeps the patch.
                if (Il2CppScheduleOne.PlayerScripts.Player.PlayerList.ToArray().Any(p => p != null &&
                    (p.transform.position - centre).sqrMagnitude < 12f * 12f)) continue;
                // The removal carries a hash of the patch's encoding as Expected. If the request
                // is refused, the clock restarts, so the next attempt waits another 45 s.
                var req = NewRequest("remove", patch.Id); req.Expected = Codec.Hash(Codec.Encode(patch));
                if (!ProcessRequest(req, false, false, true).Accepted) _yardSeen[patch.Id] = Time.realtimeSinceStartup;
            }
        }
        // Which tile stairs down go on and which way they run: in place of a hovered ground
        // floor, beside a hovered deck facing it, or on open ground facing a built neighbour.
        bool TrySunkenStairs(Anchor anchor, float localX, float localY, float localZ, Vector3 aimNormal, out int x, out int z, out int rotation)
        {
            // A rotation of -1 means no direction was found.
            x = z = 0; rotation = -1;
            // Maps a unit step to the rotation index whose Rules.Forward equals it, or -1 when
            // none does.
            int RotationOf(int fx, int fz)
            {
                for (int r = 0; r < 4; r++) { var (a, b) = Rules.Forward(r); if (a == fx && b == fz) return r; }
                return -1;
            }
            // A tile counts as built when the base has a ground floor or deck on it.
            bool Occupied(int cx, int cz) => State.Pieces.Any(p => p.AnchorId == anchor.Id && Rules.IsDeck(p)
                && p.Level == 0 && !p.FreePlaced && p.X == cx && p.Z == cz);
            // In stairs-down mode, hovering this base's own ground foundation keeps its tile, and
            // StairsDown chooses the run from the current rotation.
            if (InStairsDownMode && _hover != null && _hover.Data.Kind == PieceKind.Foundation && _hover.Data.Level == 0
                && !_hover.Data.FreePlaced && _hover.Data.AnchorId == anchor.Id)
            {
                var floor = _hover.Data;
                x = floor.X; z = floor.Z;
                rotation = StairsDown(anchor, x, z, _rotation, out _);
                return rotation >= 0;
            }
            // A hovered deck accepts only aim at its sides. A normal with y > 0.5 means its top
            // face is being aimed at, and that is rejected.
            if (_hover != null && Rules.IsDeck(_hover.Data))
            {
                var floor = _hover.Data;
                if (floor.FreePlaced || floor.Level != 0 || aimNormal.y > 0.5f) return false;
                float tx = localX - floor.X * 4f, tz = localZ - floor.Z * 4f;
                // The larger component of the aim offset from the tile centre picks the side. tx =
                // 1.9, tz = -0.4 gives dx = 1, dz = 0, so the stairs go on tile X+1 and face back
                // along (-1, 0).
                int dx = Math.Abs(tx) >= Math.Abs(tz) ? Math.Sign(tx) : 0;
                int dz = Math.Abs(tx) >= Math.Abs(tz) ? 0 : Math.Sign(tz);
                if (dx == 0 && dz == 0 || Occupied(floor.X + dx, floor.Z + dz)) return false;
                x = floor.X + dx; z = floor.Z + dz;
                rotation = RotationOf(-dx, -dz);
                return rotation >= 0;
            }
            // Any other hovered piece fails. So does a point that is not at least 0.05 m below the
            // anchor's local zero.
            if (_hover != null || localY > -0.05f) return false;
            int cx = Mathf.RoundToInt(localX / 4f), cz = Mathf.RoundToInt(localZ / 4f);
            if (Occupied(cx, cz)) return false;
            var (fwdX, fwdZ) = Rules.Forward(_rotation);
            // The current rotation is kept when the tile ahead of it is built.
            if (Occupied(cx + fwdX, cz + fwdZ)) { x = cx; z = cz; rotation = _rotation; return true; }
            // Otherwise face whichever built neighbour lies nearest the cursor.
            float best = float.MaxValue;
            for (int candidate = 0; candidate < 4; candidate++)
            {
                var (offX, offZ) = Rules.Forward(candidate);
                if (!Occupied(cx + offX, cz + offZ)) continue;
                // Measures to the midpoint of the shared edge, 2 m from the tile centre. For cx =
                // 0 and forward (1, 0), that midpoint is at px = 2, pz = 0.
                float px = cx * 4f + offX * 4f * 0.5f, pz = cz * 4f + offZ * 4f * 0.5f;
                float distance = (px - localX) * (px - localX) + (pz - localZ) * (pz - localZ);
                if (distance < best) { best = distance; rotation = candidate; }
            }
            if (rotation < 0) return false;
            x = cx; z = cz; return true;
        }
        /// <summary>
        /// Clears all three lock fields together, so no locked piece or anchor is left over without
        /// the others.
        /// </summary>
        void UnlockPreview() { _lockedPiece = null; _lockedAnchor = null; _lockedNew = false; }
        /// <summary>
        /// Math.Sign ignores the size of direction, and zero changes nothing. Branches are tried in
        /// order: a locked new anchor, then a locked piece, then the unlocked settings.
        /// </summary>
        void AdjustPlacementHeight(int direction, bool fine)
        {
            // The fine 0.05 m step applies here only to foundations. The free-placement branches
            // below choose their own fine step for any kind.
            float step = _kind == PieceKind.Foundation && fine ? 0.05f : 0.25f;
            if (_lockedNew) { _lockedAnchor.Y += Math.Sign(direction) * step; return; }
            if (_lockedPiece != null)
            {
                if (FreePlacement)
                {
                    var (localX, localY, localZ) = Rules.LocalPosition(_lockedPiece);
                    FreeStructureGeometry.SetLocalPosition(_lockedPiece, localX, localY + Math.Sign(direction) * (fine ? 0.05f : 0.25f), localZ);
                    return;
                }
                // Ground-supporting pieces refuse height changes while locked, and the notice
                // tells the player about the Alt key.
                if (Rules.IsGroundSupport(_lockedPiece))
                { Notify("Connected foundations keep the base's floor height. Hold Alt to start a separate base.", 4f); return; }
                // Non-free pieces move whole storeys, clamped to levels 0–8.
                _lockedPiece.Level = Math.Clamp(_lockedPiece.Level + Math.Sign(direction), 0, 8);
                return;
            }
            // Each setting has its own range. For example, _foundationHeight at 0.1 stepped down
            // by 0.25 gives -0.15, which is clamped to 0.05.
            if (_kind == PieceKind.Foundation && FreePlacement && _candidateAnchor != null && _newAnchor == null)
                _freeHeightOffset = Math.Clamp(_freeHeightOffset + Math.Sign(direction) * step, -1.5f, 8f);
            else if (_kind == PieceKind.Foundation) _foundationHeight = Math.Clamp(_foundationHeight + Math.Sign(direction) * step, 0.05f, 8f);
            else if (FreePlacement) _freeHeightOffset = Math.Clamp(_freeHeightOffset + Math.Sign(direction) * (fine ? 0.05f : 0.25f), -1.5f, 24f);
            else _levelOffset = Math.Clamp(_levelOffset + Math.Sign(direction), -8, 8);
        }
        // Validate and render the preview, running the rules again only when the
        // request or the world has changed.
        void ValidatePreview()
        {
            var piece = _candidate;
            var anchor = _candidateAnchor;
            var request = _moving == null
                ? PlaceRequest(piece, _newAnchor)
                : NewRequest("edit", _moving.Id, piece, _newAnchor);
            // Generated ids change between previews of the same placement. Clearing them, along
            // with a property code derived from a Guid anchor id, lets identical requests produce
            // identical keys.
            var normalizedPiece = piece.Copy();
            if (_moving == null) normalizedPiece.Id = "";
            var normalizedAnchor = _newAnchor?.Copy();
            if (normalizedAnchor != null)
            {
                // Remove transient identity before comparing.
                if (normalizedPiece.AnchorId == normalizedAnchor.Id) normalizedPiece.AnchorId = "";
                if (Guid.TryParse(normalizedAnchor.Id, out _) && normalizedAnchor.PropertyCode == CustomProperties.Code(normalizedAnchor))
                    normalizedAnchor.PropertyCode = "";
                normalizedAnchor.Id = "";
            }
            string key = request.Action + "|" + request.Target + "|" + Codec.Encode(normalizedPiece) + "|" + (normalizedAnchor == null ? "" : Codec.Encode(normalizedAnchor));
            // Rules.Apply runs again only when the State object is replaced, its revision changes,
            // or the normalised request differs.
            if (!ReferenceEquals(_previewWorld, State) || _previewRevision != State.Revision || _previewKey != key)
            { _previewRules = Rules.Apply(State, request, out _, out _previewRulesReason); _previewWorld = State; _previewRevision = State.Revision; _previewKey = key; }
            _reason = _previewRulesReason;
            // CheckPlacement is not cached and runs on every call.
            _valid = _previewRules && CheckPlacement(anchor, piece, Player.Local, out _reason, 16f);
            // The kit count is checked only for new placements, never for moves.
            if (_valid && UsePurchasedKits && _moving == null && CommerceCatalog.Count(_kind, _style, false) == 0)
            { _valid = false; _reason = "Out of " + CommerceCatalog.Label(_kind, _style) + ". Order more on your phone from Big John's, or visit his yard (on your map)."; }
            // A valid result replaces the rules' text with a height readout, a join notice, or
            // nothing.
            if (_valid) _reason = _kind == PieceKind.Foundation && _moving == null && _lockedPiece == null && !FreePlacement
                ? (_newAnchor != null ? $"Deck {_foundationHeight:0.00} m up" : "Joins your base")
                : "";
            _renderer?.Preview(anchor, piece, _valid);
            // A basement floor already at this tile overrides the result and explains why.
            if (InBasementMode && Rules.IsDeck(piece) && piece.Level == Rules.BasementLevel)
            {
                if (State.Pieces.Any(p => p.AnchorId == anchor.Id && Rules.IsDeck(p)
                    && Rules.IsBasement(p) && p.X == piece.X && p.Z == piece.Z))
                { _valid = false; _reason = "There's already a basement room under this floor."; }
                else if (_valid) _reason = "A basement fits under this floor. Click to dig it.";
                _guideBoxes.Add(Room(anchor, piece.X, piece.Z, _valid ? GuideGood : GuideBad));
            }
            if (InStairsDownMode && Rules.IsSunkenStairs(piece))
            {
                if (_valid) _reason = "Stairs down fit here. Click to swap this floor tile for them.";
                _guideBoxes.Add(Room(anchor, piece.X, piece.Z, _valid ? GuideGood : GuideBad));
            }
        }
        /// <summary>
        /// Draws a preview marked invalid at a temporary unrotated anchor 0.25 m above the point.
        /// </summary>
        void ShowInvalidGuide(Vector3 point)
        {
            var anchor = new Anchor { X = point.x, Y = point.y + 0.25f, Z = point.z, Rotation = 0 };
            _renderer?.Preview(anchor, new Piece { Kind = _kind, Style = _style, Rotation = _rotation }, false);
        }
        void AskNewBase(BuildRequest request)
        {
            var first = request.Anchor;
            // The names of other bases and the game's own property names are all excluded when
            // suggesting a free default name.
            var taken = Rules.OtherBaseNames(State, first.PropertyCode)
                .Concat(CustomProperties.GameNames()).ToList();
            // A nearby custom base this player may build on is offered to join instead.
            var near = Rules.JoinableBase(State, first.X, first.Y, first.Z, Rules.AskReach, Rules.AskHeight, null);
            // A nearby base is offered only if it is a custom base and the local player may place
            // on it.
            if (near != null && (!Rules.IsCustomBase(near.PropertyCode)
                || !BasePermissions.Allows(near, Player.Local.PlayerCode, "place", IsHost)))
                near = null;
            string nearName = near == null ? null : Rules.BaseNameOf(State, near.PropertyCode);
            string nearCode = near?.PropertyCode ?? "";
            if (_menu == null) _menu = new BuilderMenu();
            _renderer?.HidePreview();
            _menu.NewBase(PropertySaveNames.FreeBaseName("My Base", taken),
                name => Rules.BaseNameProblem(State, name, first.PropertyCode),
                name => { request.BaseName = name; first.BaseName = name; _joinBase = ""; _sync?.Submit(request); }, nearName,
                near == null ? null : () =>
                {
                    // Joining submits nothing. It only sets _joinBase, so the player's next click
                    // places the piece into that base.
                    _joinBase = nearCode;
                    Notify("Adding to " + nearName + ". Aim where the piece should go and click again.", 4f);
                });
        }
        /// <summary>
        /// Returns the first owned property that should save and whose bounds contain the point, or
        /// null when none does.
        /// </summary>
        Property FindProperty(Vector3 position)
        {
            foreach (var property in Property.OwnedProperties)
            {
                if (property == null || !property.ShouldSave() || !property.DoBoundsContainPoint(position)) continue;
                return property;
            }
            return null;
        }
        bool FoundationGround(Anchor anchor, Piece p, Player actor, out float depth, out string reason)
        {
            depth = 1f; reason = "";
            var (x, top, z) = Rules.Position(anchor, p);
            float lowest = top;
            // A connected foundation may sit below surrounding soil, so probes hitting soil above
            // its top are skipped rather than rejected.
            bool connected = AttachedToBase(anchor, p);
            if (p.Kind == PieceKind.Foundation)
            {
                // Casts a 3×3 grid of probes at ±1.85 m, rotated by the anchor and piece rotations
                // combined. Each starts 3.25 m above the top and reaches 11.5 m, down to 8.25 m
                // below it.
                for (int ox = -1; ox <= 1; ox++) for (int oz = -1; oz <= 1; oz++)
                {
                    var (dx, dz) = Rules.Rotate(ox * 1.85f, oz * 1.85f, (anchor.Rotation + p.Rotation) & 3);
                    var hit = Physics.RaycastAll(new Vector3(x + dx, top + 3.25f, z + dz), Vector3.down,
                        11.5f, -1, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance)
                        .FirstOrDefault(h => h.collider != null && h.collider.gameObject.layer != 2 && !VegetationClearance.IsClearable(h.collider) && _renderer?.Hit(h.collider) == null && !h.collider.transform.IsChildOf(actor.transform));
                    if (connected && hit.collider != null && FoundationSoil(hit.collider) && hit.point.y > top - 0.02f) continue;
                    // Every other probe has to hit foundation soil with a normal.y of at least
                    // 0.6, lying between 0.02 m and 8 m below the top.
                    if (hit.collider == null || !FoundationSoil(hit.collider) || hit.normal.y < 0.6f || hit.point.y > top - 0.02f || hit.point.y < top - 8f)
                    { reason = "Keep the foundation deck above clear ground, with its supports reaching no more than 8 m. PgUp/PgDn adjusts height; Shift makes smaller steps."; return false; }
                    lowest = Math.Min(lowest, hit.point.y);
                }
                // Support depth is at least 0.25 m. For example, top 10 with the lowest hit at 7.5
                // gives 2.58.
                depth = Math.Max(0.25f, top - lowest + 0.08f);
                return depth <= 8.08f;
            }
            if (p.Kind == PieceKind.Driveway) return DrivewayGround(anchor, p, actor, top, out depth, out reason);
            // Other kinds use four corner probes. Entrance steps skip the oz > 0 pair and use a
            // narrower 1.05 m width, so they get two probes.
            for (int ox = -1; ox <= 1; ox += 2) for (int oz = -1; oz <= 1; oz += 2)
            {
                if (p.Kind == PieceKind.EntranceSteps && oz > 0) continue;
                var (dx, dz) = Rules.Rotate(ox * (p.Kind == PieceKind.EntranceSteps ? 1.05f : 1.85f),
                    oz * 1.85f, (anchor.Rotation + p.Rotation) & 3);
                RaycastHit[] hits = Physics.RaycastAll(new Vector3(x + dx, top + 1f, z + dz),
                    Vector3.down, 5f, -1, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance).ToArray();
                var hit = hits.FirstOrDefault(h => h.collider != null && h.collider.gameObject.layer != 2 && !VegetationClearance.IsClearable(h.collider) && _renderer?.Hit(h.collider) == null && !h.collider.transform.IsChildOf(actor.transform));
                // Each hit has to lie 0.17–3 m below the top on ground with a normal.y of at least
                // 0.65.
                if (hit.collider == null || hit.normal.y < 0.65f || hit.point.y > top - 0.17f || hit.point.y < top - 3f)
                { reason = "Choose clear ground with the foundation top 0.25–3 m above it. Attached pieces keep the base's height."; return false; }
                lowest = Math.Min(lowest, hit.point.y);
            }
            depth = top - lowest + (p.Kind == PieceKind.Foundation ? 0.08f : 0f);
            // A depth outside 0.25–3.08 returns false with reason left empty.
            return depth >= 0.25f && depth <= 3.08f;
        }
        // A driveway is checked on the ground just in front first, and further out when the
        // floor stands higher; either way the floor has to stay within 1.5 m of the ground.
        bool DrivewayGround(Anchor anchor, Piece p, Player actor, float top, out float depth, out string reason)
        {
            depth = 1f;
            // The reason is set in advance, so every failure without its own text reports this
            // one. It also stays set on success, so callers must go by the return value.
            reason = "A driveway needs clear ground in front of a ground floor, with the floor no more than 1.5 m above it.";
            var (x, _, z) = Rules.Position(anchor, p);
            int rotation = (anchor.Rotation + p.Rotation) & 3;
            float? Probe(float local)
            {
                // Probes along the piece's local X axis, turned by the combined rotation, so a
                // negative offset means in front.
                var (dx, dz) = Rules.Rotate(local, 0f, rotation);
                RaycastHit[] hits = Physics.RaycastAll(new Vector3(x + dx, top + 1f, z + dz),
                    Vector3.down, 5f, -1, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance).ToArray();
                var hit = hits.FirstOrDefault(h => h.collider != null && h.collider.gameObject.layer != 2
                    && !VegetationClearance.IsClearable(h.collider)
                    && _renderer?.Hit(h.collider) == null && !h.collider.transform.IsChildOf(actor.transform));
                return hit.collider != null && hit.normal.y >= 0.65f ? new float?(hit.point.y) : null;
            }
            float? near = Probe(-1.85f);
            if (near == null) return false;
            // With top 10 and near ground at 9.6, depth is 0.4, which is accepted as a short
            // driveway.
            depth = Math.Max(0.25f, top - near.Value);
            if (depth <= 0.75f) return true;
            float? far = Probe(-5.85f);
            if (far == null) { reason = "This floor is too high for a short driveway, and the ground for a long one isn't clear."; return false; }
            // With top 10, near ground at 9.0 (depth 1.0) and far ground at 8.7, depth is 1.3,
            // which is accepted. Anything over 1.5 is refused.
            depth = Math.Max(0.76f, top - far.Value);
            if (depth > 1.5f)
            {
                reason = "Too high for a driveway: keep the floor within 1.5 m of the ground" + (GroundShaper.Enabled ? ", or raise the ground with Groundwork." : ".");
                return false;
            }
            return true;
        }
        // Whether a basement can be dug here: the original ground has to rise above the
        // floor's top, and the first thing below it has to be diggable ground or a basement wall.
        bool BasementGround(Anchor anchor, Piece p, Player actor, out string reason)
        {
            reason = "";
            if (!Rules.BasementKind(p.Kind) || p.Level != Rules.BasementLevel)
            { reason = "Basements go one storey down, with floors, walls, doors, railings, columns and light switches."; return false; }
            // Basement pieces that are not decks pass without any ground checks.
            if (!Rules.IsDeck(p)) return true;
            if (State.Pieces.Any(f => f.AnchorId == p.AnchorId && f.Kind == PieceKind.Foundation
                && f.Level == 0 && f.X == p.X && f.Z == p.Z))
            { reason = Rules.BasementUnderFoundation; return false; }
            var (x, top, z) = Rules.Position(anchor, p);
            // GroundShaper.Original gives the ground height at this spot; when it has none, the
            // spot can't be dug.
            float? cap = GroundShaper.Original(x, z);
            if (!cap.HasValue) { reason = "This ground can't be dug."; return false; }
            // The ground must stand at least 1.5 m above the floor's top.
            if (cap.Value < top + 1.5f)
            { reason = "A basement has to be underground, and the ground here is too low. Build it under a floor that sits on the ground."; return false; }
            // The ray starts 20 m above that ground height and reaches 40 m. The first hit that
            // passes the filter decides the result.
            foreach (var h in Physics.RaycastAll(new Vector3(x, cap.Value + 20f, z), Vector3.down, 40f, -1, QueryTriggerInteraction.Ignore)
                .OrderBy(h => h.distance))
            {
                if (h.collider == null || h.collider.gameObject.layer == 2 || VegetationClearance.IsClearable(h.collider)) continue;
                if (_renderer?.Hit(h.collider) != null || h.collider.transform.IsChildOf(actor.transform)) continue;
                if (GroundShaper.Shapeable(h.collider) || GroundShaper.IsApron(h.collider) || BasementWalls.Is(h.collider)) return true;
                reason = "This ground can't be dug: there's paving or a building in the way."; return false;
            }
            reason = "This ground can't be dug."; return false;
        }
        // The ground under a point: the first hit that is neither a built piece nor the player.
        float? GroundUnder(Vector3 point, Player actor)
        {
            // Starts 1 m above the point so a surface exactly at it is still hit, and reaches 24 m
            // below it.
            foreach (var h in Physics.RaycastAll(point + Vector3.up, Vector3.down, 25f, -1,
                QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
            {
                if (h.collider == null || h.collider.gameObject.layer == 2 || VegetationClearance.IsClearable(h.collider))
                    continue;
                if (_renderer?.Hit(h.collider) != null || h.collider.transform.IsChildOf(actor.transform))
                    continue;
                return h.point.y;
            }
            return null;
        }
    }
}
