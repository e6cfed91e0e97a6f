using System;
using System.Collections.Generic;
using System.Linq;
using MelonLoader;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;

namespace BaseBuilder;

public sealed partial class BuilderMod : MelonMod
{
    /// <summary>
    /// The player is digging basement rooms: floors go one level under the ground floor.
    /// </summary>
    internal bool BasementSelected => InBasementMode;

    /// <summary>
    /// Stairs are being built down from the ground floor into the basement.
    /// </summary>
    internal bool StairsDownSelected => InStairsDownMode;

    /// <summary>
    /// Basement mode applies only to plain floor placement, with no painting, moving, locked piece
    /// or free placement.
    /// </summary>
    private bool InBasementMode
    {
        get
        {
            return !_painting && _moving == null && _lockedPiece == null
                && _kind == PieceKind.Floor && _levelOffset == -1 && !FreePlacement;
        }
    }

    private bool InStairsDownMode
    {
        get
        {
            return !_painting && _moving == null && _lockedPiece == null
                && _kind is PieceKind.Stairs or PieceKind.NarrowStairs && _levelOffset == -1 && !FreePlacement;
        }
    }

    /// <summary>
    /// Choose whether floors are laid on the ground floor or one level lower, in the basement.
    /// </summary>
    internal void SetBasement(bool on)
    {
        if (on)
        {
            // The basement is not used in free placement, so switch that off first.
            if (FreePlacement) TogglePlacementMode();
            // Setting the offset to -1 turns basement mode on for floors and stairs-down mode for
            // stairs.
            _levelOffset = -1;
            if (_kind == PieceKind.Floor)
                Notify("Basement: aim at a floor on your ground floor and click to dig a room under it.", 7f);
        }
        else if (_levelOffset == -1)
        {
            _levelOffset = 0;
        }
        UpdatePreview();
    }

    private void UpdatePreview()
    {
        _guideBoxes.Clear();
        UpdatePreviewCore();

        var guiding = Active && !_painting && _plan == null && !_capturing && !_groundwork && _moving == null
            && _kind is PieceKind.Stairs or PieceKind.NarrowStairs;
        bool down = guiding && InStairsDownMode;
        if (guiding)
        {
            var guides = StairGuides();
            foreach (var guide in guides)
                if (!_guideBoxes.Any(b => Vector3.Distance(b.Centre, guide.Centre) < 0.1f)) _guideBoxes.Add(guide);
            // The notice shows only when the stair kind or the up/down choice changes, not on
            // every preview refresh.
            if (_guideKind != _kind || _guideDown != down)
            {
                if (_stairGuidesNeeded)
                    Notify(guides.Count == 0
                        ? "Stairs down need two basement rooms side by side: one under the stairs and one to land in. Dig another room next to yours."
                        : down
                        ? "Basement stairs: aim at a green tile. The stairs replace it and lead down into the basement."
                        : "Green tiles can take stairs down into your basement. Pick Basement stairs in the build menu, or press PgDn, then aim at one.", 9f);
            }
        }
        // When stairs are not being guided, Floor is stored so that choosing stairs again counts
        // as a change and repeats the notice.
        _guideKind = guiding ? _kind : PieceKind.Floor;
        _guideDown = down;
        if (Active) _renderer?.ShowGuides(_guideBoxes); else _renderer?.HideGuides();

        // The hint is delayed until _basementHintAt, a value in realtime seconds. Zero means no
        // hint is pending, and it is cleared before the check so it fires once.
        if (_basementHintAt > 0 && Time.realtimeSinceStartup >= _basementHintAt)
        {
            _basementHintAt = 0;
            var basement = State.Anchors.FirstOrDefault(a => a.Id == _basementHintAnchor);
            if (basement != null && NeedsWayDown(basement))
            {
                bool ready = StairsFit(basement);
                // Once per dig, and once more when the second room arrives and the way down opens up.
                if (_basementHinted.Add(basement.Id + (ready ? " ready" : " more")))
                    Notify(ready
                        ? "Basement dug. To get down there, pick Basement stairs in the build menu and aim at a floor tile over it."
                        : "Basement dug. Dig the room next to it too: stairs down need one room to sit over and one to land in.", 12f);
            }
        }
    }

    private static BuildRenderer.GuideBox Room(Anchor a, int x, int z, Color colour)
    {
        var p = new Piece { Kind = PieceKind.Floor, X = x, Z = z, Level = Rules.BasementLevel };
        var (px, py, pz) = Rules.Position(a, p);
        // The box is raised 1.5 above the position of a Level -1 floor and sized just under 2 by
        // 2. It fills the basement room beneath the tile, not the tile itself.
        return new BuildRenderer.GuideBox(new Vector3(px, py + 1.5f, pz),
            new Vector3(1.94f, 1.46f, 1.94f),
            a.Rotation * 90, colour);
    }

    /// <summary>Ground floor tiles near the player that can take stairs down into a basement with no way in yet.</summary>
    private List<BuildRenderer.GuideBox> StairGuides()
    {
        // The result is cached per world object, revision and piece kind, so other state changes
        // do not refresh it. That covers the player walking past the 60 unit radius, a change of
        // permissions or a change of host.
        if (ReferenceEquals(_stairGuideWorld, State) && _stairGuideRevision == State.Revision && _stairGuideKind == _kind)
            return _stairGuides;
        _stairGuideWorld = State;
        _stairGuideRevision = State.Revision;
        _stairGuideKind = _kind;
        _stairGuides.Clear();
        // This flag is set even when no tile qualifies. UpdatePreview uses it to tell "dig another
        // room" apart from "nothing to guide".
        _stairGuidesNeeded = false;
        var here = Player.Local != null ? Player.Local.transform.position : Vector3.zero;
        foreach (var a in State.Anchors)
        {
            // Distance is measured to the anchor origin, not to each tile. A large base can
            // therefore show guides on tiles further than 60 units away, or hide them when the
            // origin is too far.
            if (Vector3.Distance(new Vector3(a.X, a.Y, a.Z), here) > 60f || !NeedsWayDown(a)) continue;
            _stairGuidesNeeded = true;
            var floors = State.Pieces.Where(p => p.AnchorId == a.Id && p.Kind == PieceKind.Floor && p.Level == 0 && !p.FreePlaced).ToList();
            foreach (var floor in floors)
                if (StairsDown(a, floor.X, floor.Z, 0, out _) >= 0)
                    _stairGuides.Add(Room(a, floor.X, floor.Z, GuideGood));
        }
        return _stairGuides;
    }

    private bool Cellar(string anchorId, int x, int z) => State.Pieces.Any(p =>
        p.AnchorId == anchorId && Rules.IsDeck(p) && Rules.IsBasement(p) && !p.FreePlaced && p.X == x && p.Z == z);

    /// <summary>A basement room with no stairs into it leaves whatever is underneath stranded.</summary>
    private bool NeedsWayDown(Anchor a)
    {
        var pieces = State.Pieces.Where(p => p.AnchorId == a.Id).ToList();
        return pieces.Any(p => Rules.IsDeck(p) && Rules.IsBasement(p) && !p.FreePlaced)
            && !pieces.Any(p => Rules.IntoBasement(p, pieces));
    }

    /// <summary>
    /// Finds the rotation that lets stairs at (x, z) lead down into the basement, trying the preferred
    /// one first. Returns -1 when none does, with the reason why.
    /// </summary>
    private int StairsDown(Anchor a, int x, int z, int prefer, out string reason)
    {
        reason = "Stairs down need another basement room beside this one to land in.";
        if (!Cellar(a.Id, x, z)) return -1;
        bool exposed = false, refused = false;
        // Distinct keeps the preferred rotation first and drops its repeat, so each of the four
        // rotations is tried once. "& 3" folds any prefer value into 0..3, so prefer 5 tries 1
        // first and then 0, 2, 3.
        foreach (int rotation in Enumerable.Distinct([prefer & 3, 0, 1, 2, 3]))
        {
            var (fx, fz) = Rules.Forward(rotation);
            // The basement room the stairs land in sits behind the tile, at (x - fx, z - fz). With
            // no room there this rotation cannot work, so the reason stays at the one set before
            // the loop.
            if (!Cellar(a.Id, x - fx, z - fz)) continue;
            // Only the first rotation that has a landing room sets this reason. A later reason
            // from the permission check or from Rules.Apply replaces it.
            if (!exposed)
            {
                exposed = true;
                reason = "Stairs down start from the floor on the far side of this tile, opposite the room they land in. Put a floor there first.";
            }
            // Stairs step down in the direction they face, so they need a ground floor on the far side
            // of the tile, opposite the room they land in.
            if (!State.Pieces.Any(p => p.AnchorId == a.Id && Rules.IsDeck(p) && p.Level == 0 && !p.FreePlaced
                && p.X == x + fx && p.Z == z + fz)) continue;
            // The stair build replaces a floor tile, which asks the owner the same way tearing one down
            // would. Say so here rather than just not building.
            if (Player.Local != null && !BasePermissions.Allows(a, Player.Local.PlayerCode, "remove", IsHost))
            {
                reason = "Stairs down replace a floor tile, and the base owner hasn't given you permission to remove pieces here.";
                return -1;
            }
            var stairs = new Piece {
                Id = Guid.NewGuid().ToString(), AnchorId = a.Id, Kind = _kind == PieceKind.NarrowStairs ? PieceKind.NarrowStairs : PieceKind.Stairs,
                X = x, Z = z, Level = 0, Rotation = rotation, OffsetY = -3f };
            // The request is only checked against State, so a rotation that passes here is a
            // prediction. The real build still goes through the same rules later.
            if (Rules.Apply(State, PlaceRequest(stairs, null), out _, out var why)) return rotation;
            // The first refusal from Rules.Apply is kept as the reason, so the message matches the
            // preferred rotation whenever that one got this far.
            if (!refused)
            {
                refused = true;
                reason = why;
            }
        }
        return -1;
    }

    private BuildRequest PlaceRequest(Piece piece, Anchor? anchor)
    {
        var request = NewRequest("place", "", piece, anchor);
        // When the new stairs cut through a floor piece, the request targets it with a hash of its
        // encoding. The placement then depends on that piece still being unchanged.
        var lid = Rules.StairwellLid(State, piece);
        if (lid != null)
        {
            request.Target = lid.Id;
            request.Expected = Codec.Hash(Codec.Encode(lid));
        }
        return request;
    }

    /// <summary>True when some ground floor tile of the base can take stairs down into the basement.</summary>
    private bool StairsFit(Anchor a)
    {
        var floors = State.Pieces.Where(p => p.AnchorId == a.Id && p.Kind == PieceKind.Floor && p.Level == 0 && !p.FreePlaced).ToList();
        return floors.Any(d => StairsDown(a, d.X, d.Z, 0, out _) >= 0);
    }
}
