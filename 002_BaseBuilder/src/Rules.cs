/*
 * Holds the geometric and structural rules for building on an anchored grid. Pieces sit on 4 m
 * squares and 3 m levels relative to an anchor turned in quarter steps. Helpers classify piece
 * kinds, map grid positions to world space, and key each piece to a slot that no other piece may
 * share. Validate checks a whole world for limits, ids, ranges and placement rules, and for grid
 * saves it ends with Unsupported. Unsupported grows a SupportIndex outwards from each base's
 * origin deck until nothing more is held up. Base-name helpers keep custom bases named uniquely
 * against each other and GameNames.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BaseBuilder;

public static partial class Rules
{
    public const float RoofRise = 1.25f;
    public const int BasementLevel = -1;
    public const string BasementUnderFoundation =
        "Basements go under floors, not foundations: a foundation is solid all the way down.";
    /// <summary>
    /// These are JoinableBase's default search limits, horizontal and vertical, in metres.
    /// JoinTiles bounds the grid extent there to 60 squares of 4 m in each direction.
    /// </summary>
    public const float JoinReach = 8f;
    public const float JoinHeight = 6f;
    public const float AskReach = 60f;
    public const float AskHeight = 30f;
    public const int JoinTiles = 60;
    /// <summary>
    /// A driveway whose FoundationHeight is above the short rise counts as long and runs 8 m.
    /// </summary>
    public const float DrivewayShortRise = 0.75f;
    public const float DrivewayLongRise = 1.5f;
    /// <summary>
    /// GardenReach is the furthest a garden patch may be from a deck of its base, and SwitchReach
    /// is the furthest a switch may be shifted along its wall, both in metres.
    /// </summary>
    public const float GardenReach = 20f;
    public const float SwitchReach = 1.75f;

    /// <summary>
    /// Names that new and tidied base names must avoid. The list stays empty until it is set.
    /// </summary>
    public static IReadOnlyCollection<string> GameNames { get; set; } = [];

    /// <summary>
    /// Requires exactly six hex digits in either case, with no leading '#'.
    /// </summary>
    public static bool ValidColor(string? color) =>
        color is { Length: 6 } && color.All(Uri.IsHexDigit);

    /// <summary>
    /// The name must already be trimmed and at most 32 characters. The empty string passes here,
    /// which is why callers also test for blank.
    /// </summary>
    public static bool ValidName(string? name) =>
        name is { Length: <= 32 } && name == name.Trim() &&
        name.All(c => char.IsLetterOrDigit(c) || c is ' ' or '\'' or '-' or '.' or '_');

    /// <summary>
    /// Edge pieces stand on a grid line between two squares rather than inside one, which decides
    /// their Slot and how they are supported.
    /// </summary>
    public static bool IsEdge(Piece p) =>
        p.Kind is PieceKind.Wall or PieceKind.Window or PieceKind.LargeWindow
            or PieceKind.HalfWall or PieceKind.Railing or PieceKind.Fence ||
        IsDoor(p) || IsRoofInfill(p);

    /// <summary>
    /// Full walls leave out low barriers and roof infill. Only full walls seal rooms, hold up the
    /// level above, and host switches.
    /// </summary>
    public static bool IsFullWall(Piece p) =>
        IsEdge(p) && p.Kind is not (PieceKind.HalfWall or PieceKind.Railing or PieceKind.Fence) &&
        !IsRoofInfill(p);

    public static bool IsRoofInfill(Piece p) =>
        p.Kind is PieceKind.GableWall or PieceKind.SlopeWall;

    /// <summary>
    /// A door seals only while it is shut.
    /// </summary>
    public static bool SealsRoom(Piece p) => IsFullWall(p) && (!IsDoor(p) || !p.DoorOpen);
    public static bool IsDoor(Piece p) => p.Kind is PieceKind.Doorway or PieceKind.GarageDoor or PieceKind.DoubleDoor;
    public static bool IsRoof(Piece p) => p.Kind is PieceKind.Roof or PieceKind.FlatRoof or PieceKind.SlopedRoof or PieceKind.HipRoof or PieceKind.RoofRidge or PieceKind.RoofGable;
    public static bool IsClimb(Piece p) => p.Kind is PieceKind.Ramp or PieceKind.Stairs or PieceKind.NarrowStairs;
    public static bool IsStairs(Piece p) => p.Kind is PieceKind.Stairs or PieceKind.NarrowStairs;
    public static bool IsDeck(Piece p) => p.Kind is PieceKind.Floor or PieceKind.Foundation;
    /// <summary>
    /// These are the only kinds Validate allows at BasementLevel on the grid; every other kind must
    /// be at level 0 or above.
    /// </summary>
    public static bool BasementKind(PieceKind kind) =>
        kind switch
        {
            PieceKind.Floor or PieceKind.Wall or PieceKind.Doorway or
                PieceKind.DoubleDoor or PieceKind.LightSwitch or PieceKind.HalfWall or
                PieceKind.Railing or PieceKind.SupportColumn => true,
            _ => false
        };

    // Sunken stairs lead down into a basement deck on the square behind them.
    public static bool IntoBasement(Piece stairs, IEnumerable<Piece> pieces)
    {
        if (!IsSunkenStairs(stairs))
            return false;
        // "Behind" means one square against the facing: stairs at (3, 2) with rotation 0 (forward
        // +z) need a basement deck at (3, 1).
        var (cx, cz) = Forward(stairs.Rotation);
        return pieces.Any(b => b.AnchorId == stairs.AnchorId && IsDeck(b) && IsBasement(b) &&
                               b.X == stairs.X - cx && b.Z == stairs.Z - cz);
    }

    public static bool IsBasement(Piece p) => p.Level == BasementLevel;

    /// <summary>
    /// Finds the grid floor at level 0 on the stairs' own square that has a grid basement deck
    /// directly below it, the floor Apply removes when the stairs go in.
    /// </summary>
    public static Piece? StairwellLid(World world, Piece stairs)
    {
        if (!IsSunkenStairs(stairs) || !IntoBasement(stairs, world.Pieces))
            return null;
        return world.Pieces.FirstOrDefault(p =>
            p.AnchorId == stairs.AnchorId && p.Kind == PieceKind.Floor && p.Level == 0 &&
            !p.FreePlaced && p.X == stairs.X && p.Z == stairs.Z &&
            world.Pieces.Any(b => b.AnchorId == p.AnchorId && IsDeck(b) && IsBasement(b) &&
                                  !b.FreePlaced && b.X == p.X && b.Z == p.Z));
    }
    /// <summary>
    /// This is an ordinal prefix test, and a null code does not count as custom.
    /// </summary>
    public static bool IsCustomBase(string code) => code != null && code.StartsWith("bb_", StringComparison.Ordinal);

    /// <summary>
    /// Returns the first non-blank name among the base's anchors, or "Unnamed Base" when none has
    /// one.
    /// </summary>
    public static string BaseNameOf(World w, string code) =>
        w.Anchors.Where(a => a.PropertyCode == code).Select(a => a.BaseName)
            .FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)) ?? "Unnamed Base";

    /// <summary>
    /// Gives one name per other custom base, where the name is the one BaseNameOf reports.
    /// </summary>
    public static IEnumerable<string> OtherBaseNames(World w, string ownCode) =>
        w.Anchors.Where(a => IsCustomBase(a.PropertyCode) && a.PropertyCode != ownCode)
            .Select(a => a.PropertyCode).Distinct().Select(code => BaseNameOf(w, code)).ToList();

    /// <summary>
    /// The format is checked first, then clashes with other custom bases and GameNames through
    /// PropertySaveNames. Null means the name is acceptable.
    /// </summary>
    public static string? BaseNameProblem(World w, string name, string ownCode) =>
        !ValidName(name) || string.IsNullOrWhiteSpace(name)
            ? "Use 1-32 letters, numbers, spaces or simple punctuation for the base name."
            : PropertySaveNames.NameProblem(name, OtherBaseNames(w, ownCode), GameNames);

    /// <summary>
    /// Walks custom bases in ordinal code order so the outcome can be repeated. Each base keeps its
    /// name if it is free, or else takes a free variant, and its final name joins the taken set
    /// before the next base is handled. Anchors in w are changed, and each (old, new) pair is
    /// returned. A variant that fails ValidName is not applied, and the old name is counted as
    /// taken.
    /// </summary>
    public static List<(string From, string To)> TidyBaseNames(World w, IEnumerable<string> gameNames)
    {
        var renamed = new List<(string From, string To)>();
        var taken = gameNames.Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n).ToList();
        foreach (var code in w.Anchors.Where(a => IsCustomBase(a.PropertyCode)).Select(a => a.PropertyCode)
                     .Distinct().OrderBy(c => c, StringComparer.Ordinal).ToList())
        {
            var current = BaseNameOf(w, code);
            var next = PropertySaveNames.FreeBaseName(current, taken);
            if (next != current && ValidName(next))
            {
                foreach (var anchor in w.Anchors.Where(a => a.PropertyCode == code))
                    anchor.BaseName = next;
                renamed.Add((current, next));
                current = next;
            }
            taken.Add(current);
        }
        return renamed;
    }

    // The base with a deck nearest to (x, y, z) within reach and height, optionally
    // restricted to one base.
    public static Anchor? JoinableBase(World w, float x, float y, float z,
                                       float reach = JoinReach, float height = JoinHeight,
                                       string? onlyCode = null)
    {
        // ToDictionary throws if two anchors share an id.
        var anchorById = w.Anchors.ToDictionary(a => a.Id);
        Anchor? found = null;
        // Distances are compared squared. On a tie the later deck wins, because only a strictly
        // larger distance is skipped.
        var best = reach * reach;
        foreach (var f in w.Pieces)
        {
            if (!IsDeck(f) || !anchorById.TryGetValue(f.AnchorId, out var a))
                continue;
            if (onlyCode != null && a.PropertyCode != onlyCode)
                continue;
            var (fx, fy, fz) = Position(a, f);
            // Decks at least height away vertically are ignored, so the limit is exclusive.
            if (Math.Abs(fy - y) >= height)
                continue;
            var dd = (fx - x) * (fx - x) + (fz - z) * (fz - z);
            if (dd > best)
                continue;
            // The point is turned into the anchor's frame by the inverse quarter turn, (4 -
            // rotation) & 3, and must lie within JoinTiles squares, 240 m, on both axes.
            var local = Rotate(x - a.X, z - a.Z, 4 - a.Rotation & 3);
            if (Math.Abs(local.x) > JoinTiles * 4f || Math.Abs(local.z) > JoinTiles * 4f)
                continue;
            best = dd;
            found = a;
        }
        return found;
    }

    /// <summary>
    /// These rest on the ground, so Validate holds them to level 0.
    /// </summary>
    public static bool IsGroundSupport(Piece p) =>
        p.Kind is PieceKind.Foundation or PieceKind.EntranceSteps or PieceKind.Driveway;

    public static bool IsEntrance(Piece p) => p.Kind is PieceKind.EntranceSteps or PieceKind.Driveway;

    // A driveway that rises more than the short stop runs two squares long.
    public static float DrivewayLength(float rise) => rise > DrivewayShortRise ? 8f : 4f;

    public static bool IsLongDriveway(Piece p) =>
        p.Kind == PieceKind.Driveway && p.FoundationHeight > DrivewayShortRise;

    /// <summary>
    /// Every ground support is one 4 m square long, except a long driveway.
    /// </summary>
    public static float SupportLength(Piece p) =>
        p.Kind == PieceKind.Driveway ? DrivewayLength(p.FoundationHeight) : 4f;

    // Where a ground support sits, measured from the square's centre towards its
    // entrance - 0 for a 4 m one, -2 for an 8 m one.
    public static float SupportCentre(Piece p) => 2f - SupportLength(p) * 0.5f;
    /// <summary>
    /// Sunken stairs are grid stairs at level 0, lowered by exactly one level height (3 m) and not
    /// shifted sideways.
    /// </summary>
    public static bool IsSunkenStairs(Piece p) =>
        IsStairs(p) && !p.FreePlaced &&
        p.Level == 0 && p.OffsetX == 0f && p.OffsetZ == 0f && p.OffsetY == -3f;

    public static bool IsGardenPatch(Piece p) => p.Kind == PieceKind.GardenPatch;

    public static bool HasFloorGrid(Piece p) => IsDeck(p) || IsGardenPatch(p);

    public static bool HasKit(PieceKind kind) => kind is not PieceKind.GardenPatch;

    /// <summary>
    /// A snapped patch sits at the centre of its square at level 0, moved vertically by between -6
    /// m and 3 m.
    /// </summary>
    public static bool IsSnappedGardenPatch(Piece p) =>
        IsGardenPatch(p) && !p.FreePlaced && p.Level == 0 &&
        p.OffsetX == 0f && p.OffsetZ == 0f &&
        float.IsFinite(p.OffsetY) && p.OffsetY is >= -6f and <= 3f;

    // Measured in whole squares, compared against the reach in metres.
    public static bool WithinGardenReach(Piece patch, int deckX, int deckZ)
    {
        // A deck 3 squares across and 4 along is 5 squares, or 20 m, away, so it counts. At 4 and
        // 4 the check gives 32 × 16 = 512, which is over 400, so it does not.
        int dx = deckX - patch.X, dz = deckZ - patch.Z;
        return (dx * dx + dz * dz) * 4f * 4f <= GardenReach * GardenReach;
    }

    // The shift along the wall, whichever way the panel faces.
    public static float SwitchShift(Piece p) =>
        Rotate(p.OffsetX, p.OffsetZ, 4 - p.Rotation & 3).x;

    /// <summary>
    /// A snapped switch sits at floor level on its wall, shifted along it by at most SwitchReach.
    /// The 0.0001 margins absorb float rounding.
    /// </summary>
    public static bool IsSnappedSwitch(Piece p) =>
        p.Kind == PieceKind.LightSwitch && !p.FreePlaced && p.OffsetY == 0 &&
        float.IsFinite(p.OffsetX) && float.IsFinite(p.OffsetZ) &&
        // It sits on its wall: no offset across it, and no further along it than the reach.
        Math.Abs(Rotate(p.OffsetX, p.OffsetZ, 4 - p.Rotation & 3).z) < 0.0001f &&
        Math.Abs(SwitchShift(p)) <= SwitchReach + 0.0001f;

    /// <summary>
    /// Gives the distance along the wall from which the wall is solid. A shift of zero is always
    /// accepted by SwitchFits. On a doorway a shift of 0.5 is refused and 1.0 fits. On a garage
    /// door no shift within SwitchReach reaches the threshold, so only zero fits.
    /// </summary>
    public static float SwitchSolidFrom(PieceKind wall) => wall switch
    {
        PieceKind.Doorway or PieceKind.Window => 0.92f,
        PieceKind.DoubleDoor => 1.53f,
        PieceKind.GarageDoor => 99f,
        PieceKind.LargeWindow => 1.57f,
        _ => 0f
    };

    public static bool SwitchFits(PieceKind wall, float shift) =>
        Math.Abs(shift) < 0.0001f || Math.Abs(shift) >= SwitchSolidFrom(wall) - 0.0001f;

    /// <summary>
    /// A corner column is a grid column moved exactly 2 m along both axes, onto a corner of its
    /// square.
    /// </summary>
    public static bool IsCornerColumn(Piece p) =>
        p.Kind == PieceKind.SupportColumn && !p.FreePlaced && p.OffsetY == 0f &&
        Math.Abs(p.OffsetX) == 2f && Math.Abs(p.OffsetZ) == 2f;

    public static float ClimbHalfWidth(Piece climb) =>
        climb.Kind == PieceKind.NarrowStairs ? 1f : 2f;

    // A stair railing runs along either side of a climb with the same facing.
    public static bool RailingFits(Piece rail, Piece climb)
    {
        // The rail must share the climb's anchor and rotation, match its height within 0.025 m,
        // and sit half the climb's width to one side with no offset along it. Beside narrow
        // stairs, that sideways distance must be 1 m.
        if (rail.Kind != PieceKind.StairRailing || !IsClimb(climb) ||
            climb.AnchorId != rail.AnchorId || climb.Rotation != rail.Rotation)
            return false;
        var (rx, ry, rz) = LocalPosition(rail);
        var (cx, cy, cz) = LocalPosition(climb);
        if (Math.Abs(ry - cy) > 0.025f)
            return false;
        var d = Rotate(rx - cx, rz - cz, 4 - climb.Rotation & 3);
        return Math.Abs(Math.Abs(d.x) - ClimbHalfWidth(climb)) <= 0.025f &&
               Math.Abs(d.z) <= 0.025f;
    }

    /// <summary>
    /// A snapped stair railing is offset 1 or 2 m along exactly one axis, either at level height or
    /// sunk by 3 m.
    /// </summary>
    public static bool IsSnappedStairRailing(Piece p) =>
        p.Kind == PieceKind.StairRailing && !p.FreePlaced &&
        (p.OffsetY == 0f || p.OffsetY == -3f) &&
        ((Side(p.OffsetX) && p.OffsetZ == 0f) || (p.OffsetX == 0f && Side(p.OffsetZ)));

    private static bool Side(float offset)
    {
        var a = Math.Abs(offset);
        return a == 1f || a == 2f;
    }

    // Which face of a piece a decorator clicked - the surface normal's sign when the face
    // is clearly axis-aligned, otherwise the viewer's side. Pieces other than edges, decks
    // and roofs paint as a whole.
    public static PaintFace ClickedPaintFace(Piece p, (float x, float y, float z) normal,
                                             (float x, float y, float z) viewer)
    {
        // A normal component above 0.65 in magnitude decides the face. Otherwise an edge compares
        // viewer.z with 2, and decks and roofs use the sign of viewer.y.
        if (IsEdge(p))
        {
            var zSign = Math.Abs(normal.z) > .65f ? normal.z : viewer.z - 2f;
            return zSign < 0 ? PaintFace.Inside : PaintFace.Outside;
        }
        if (IsDeck(p))
        {
            // A deck counts its top as inside, while a roof counts its underside as inside.
            var ySign = Math.Abs(normal.y) > .65f ? normal.y : viewer.y;
            return ySign > 0 ? PaintFace.Inside : PaintFace.Outside;
        }

        if (IsRoof(p))
        {
            var ySign = Math.Abs(normal.y) > .65f ? normal.y : viewer.y;
            return ySign < 0 ? PaintFace.Inside : PaintFace.Outside;
        }
        return PaintFace.Whole;
    }

    /// <summary>
    /// Adds the direction and wraps the result to 0..3, so Turn(0, -1) = 3 and Turn(3, 1) = 0.
    /// </summary>
    public static int Turn(int rotation, int direction) => rotation + direction + 4 & 3;
    /// <summary>
    /// Rotation 0 faces +z, 1 faces +x, 2 faces -z and 3 faces -x. Only the low two bits count.
    /// </summary>
    public static (int dx, int dz) Forward(int rotation) => (rotation & 3) switch
    {
        0 => (0, 1),
        1 => (1, 0),
        2 => (0, -1),
        _ => (-1, 0)
    };

    // Quarter-turn transform: the game rotates positions about Y and yaws the piece the same way.
    public static (float x, float z) Rotate(float x, float z, int r) => (r & 3) switch
    {
        0 => (x, z),
        1 => (z, -x),
        2 => (-x, -z),
        _ => (-z, x)
    };

    /// <summary>
    /// The grid position is scaled to metres, turned by the anchor's rotation, then moved by the
    /// anchor's world position. A piece at X=1, Z=0 on an anchor with rotation 1 lands 4 m along -z
    /// from the anchor.
    /// </summary>
    public static (float X, float Y, float Z) Position(Anchor a, Piece p)
    {
        var (lx, ly, lz) = LocalPosition(p);
        var (rx, rz) = Rotate(lx, lz, a.Rotation);
        return (a.X + rx, a.Y + ly, a.Z + rz);
    }

    /// <summary>
    /// A square is 4 m and a level is 3 m; offsets are added in metres.
    /// </summary>
    public static (float X, float Y, float Z) LocalPosition(Piece p) =>
        (p.X * 4f + p.OffsetX, p.Level * 3f + p.OffsetY, p.Z * 4f + p.OffsetZ);

    // Canonical slot: one building occupies one facing at a grid cell and height.
    // Corner columns are keyed by the corner they stand on, not by their square.
    public static string Slot(Piece p)
    {
        // Free-placed pieces take their slot from FreeStructureGeometry.
        if (p.FreePlaced)
            return FreeStructureGeometry.Slot(p);
        // Doubling the square index and adding the offset's sign gives a corner key shared by
        // neighbours. A column at (0,0) with offset (+2,+2) and one at (1,1) with offset (-2,-2)
        // both key corner 1/1.
        if (IsCornerColumn(p))
            return $"{p.AnchorId}/corner/{2 * p.X + Math.Sign(p.OffsetX)}/{p.Level}/{2 * p.Z + Math.Sign(p.OffsetZ)}";

        // Railings on the sides of one square get separate slots from the signs of their offsets.
        if (p.Kind == PieceKind.StairRailing)
            return $"{p.AnchorId}/{p.X}/{p.Level}/{p.Z}/StairRailing/{Math.Sign(p.OffsetX)}/{Math.Sign(p.OffsetZ)}";
        // Switches on one wall are keyed by their shift along it.
        if (p.Kind == PieceKind.LightSwitch)
            return $"{p.AnchorId}/{p.X}/{p.Level}/{p.Z}/LightSwitch/{p.Rotation}/" +
                   $"{(int)MathF.Round(SwitchShift(p) * 20)}";

        // Other kinds share slots by category: decks, climbs with entrances, and roofs, with every
        // other kind keyed by its own kind. A floor and a foundation therefore can't share a
        // square and level.
        if (!IsEdge(p))
            return $"{p.AnchorId}/{p.X}/{p.Level}/{p.Z}/" +
                   $"{(IsDeck(p) ? "Floor" : IsClimb(p) || IsEntrance(p) ? "Climb" : IsRoof(p) ? "Roof" : p.Kind.ToString())}";

        // An edge piece is keyed by the grid line it stands on, so both sides of one
        // edge share a slot and may not coexist.
        int ax = p.X, az = p.Z, axis = p.Rotation & 1;
        // Rotation 1 keys on the line at x+1 and rotation 0 on the line at z+1. A rotation 1 edge
        // at x and a rotation 3 edge at x+1 share a line, and axis keeps lines across x apart from
        // lines across z.
        if (p.Rotation == 1)
            ax++;
        if (p.Rotation == 0)
            az++;

        return $"{p.AnchorId}/edge/{ax}/{p.Level}/{az}/{axis}";
    }

    // Whole-save structural integrity. Runs on receipt and before every atomic commit;
    // the client remains untrusted and cannot make the reload path touch arbitrary
    // saved pieces or unbounded geometry.
    public static bool Validate(World world, out string reason)
    {
        reason = "";
        if (world == null || world.Schema != World.SaveSchema)
        {
            reason = "Unsupported building save version.";
            return false;
        }
        // Home-open keys must number at most 1024, each must be a non-empty GUID, and no two may
        // parse to the same GUID, such as two spellings that differ only in case.
        if (world.Anchors is null ||
            world.Pieces is null || world.HomeOpen is null ||
            world.HomeOpen.Count > 1024 ||
            world.HomeOpen.Keys.Any(k => !Guid.TryParse(k, out var id) || id == Guid.Empty) ||
            world.HomeOpen.Keys.Select(Guid.Parse).Distinct().Count() != world.HomeOpen.Count ||
            world.Pieces.Count > World.Limit ||
            world.Anchors.Count > 512 ||
            world.Revision < 0)
        {
            reason = "Invalid building save size.";
            return false;
        }

        if (world.Merchant != null && !MerchantPlot.Valid(world.Merchant))
        {
            reason = "Invalid Big John's location.";
            return false;
        }
        // Every patch must pass GroundworkRules, and patch ids must be distinct as GUIDs.
        if (world.Groundwork == null ||
            world.Groundwork.Count > 1024 ||
            world.Groundwork.Any(g => !GroundworkRules.Valid(g)) ||
            world.Groundwork.Select(g => Guid.Parse(g.Id)).Distinct().Count() !=
            world.Groundwork.Count)
        {
            reason = "Invalid groundwork.";
            return false;
        }

        // codes holds anchor ids exactly as written, which each piece's AnchorId must match, while
        // anchorIds catches one GUID written two ways.
        var codes = new HashSet<string>();
        var anchorIds = new HashSet<Guid>();
        // Anchors must lie within 10000 m horizontally and 2000 m vertically, with rotation 0..3,
        // valid names, bounded text fields and defined access values.
        foreach (var a in world.Anchors)
            if (a == null || !Guid.TryParse(a.Id, out var aid) || aid == Guid.Empty ||
                !anchorIds.Add(aid) || !codes.Add(a.Id) ||
                !Finite(a.X) || !Finite(a.Y) || !Finite(a.Z) ||
                Math.Abs(a.X) > 10000f || Math.Abs(a.Z) > 10000f ||
                Math.Abs(a.Y) > 2000f ||
                a.Rotation is < 0 or > 3 || a.PropertyCode is null or { Length: > 100 } ||
                !ValidName(a.BaseName) || a.OwnerCode is null or { Length: > 100 } ||
                a.TrustedPlayers is null or { Length: > 1000 } ||
                !Enum.IsDefined(a.BuildAccess) || !Enum.IsDefined(a.PaintAccess) ||
                !Enum.IsDefined(a.RemoveAccess))
            {
                reason = "Invalid foundation origin.";
                return false;
            }

        var pieceIds = new HashSet<Guid>();
        var slots = new HashSet<string>();
        var spotBays = new HashSet<string>();
        foreach (var p in world.Pieces)
        {
            // Includes a grid range of ±64 squares, with the cast to long keeping Math.Abs from
            // throwing on int.MinValue. The level runs from -1 for basement kinds on the grid, or
            // 0 otherwise, up to 8, and the slot must be unique.
            if (p == null || !Guid.TryParse(p.Id, out var pid) || pid == Guid.Empty ||
                !pieceIds.Add(pid) || !codes.Contains(p.AnchorId) ||
                !Enum.IsDefined(typeof(PieceKind), p.Kind) ||
                !Enum.IsDefined(typeof(BuildStyle), p.Style) || !Enum.IsDefined(p.Paint) ||
                !ValidColor(p.PaintColor) ||
                Math.Abs((long)p.X) > 64 || Math.Abs((long)p.Z) > 64 ||
                p.Level < (BasementKind(p.Kind) && !p.FreePlaced ? BasementLevel : 0) || p.Level > 8 ||
                p.Rotation is < 0 or > 3 || !FreeStructureGeometry.ValidOffsets(p) ||
                !Finite(p.FoundationHeight) ||
                p.FoundationHeight < 0.25f ||
                p.FoundationHeight > SupportRules.SavedMax(p.Kind) ||
                (IsGroundSupport(p) && p.Level != 0) ||
                !ValidFinish(p.InsidePaint, p.InsideColor) ||
                !ValidFinish(p.OutsidePaint, p.OutsideColor) ||
                !ValidFinish(p.TrimPaint, p.TrimColor) ||
                !slots.Add(Slot(p)))
            {
                reason = "Duplicate or invalid building piece.";
                return false;
            }

            // A delivery spot must be at level 0, with a bay number 0..15 that is unique within
            // its property code.
            if (p.Kind == PieceKind.DeliverySpot)
            {
                var owner = world.Anchors.First(a => a.Id == p.AnchorId);
                if (p.Level != 0 || p.DockSlot is < 0 or >= 16 ||
                    string.IsNullOrEmpty(owner.PropertyCode) ||
                    !spotBays.Add(owner.PropertyCode + "/" + p.DockSlot))
                {
                    reason = "A delivery spot needs a unique bay near an owned property.";
                    return false;
                }
                // A base keeps its delivery bays only while it still has a deck.
                if (!world.Anchors.Any(a => a.PropertyCode == owner.PropertyCode &&
                        world.Pieces.Any(floor => floor.AnchorId == a.Id && IsDeck(floor))))
                {
                    reason = "Remove the base's delivery bays before its last foundation.";
                    return false;
                }
            }
        }

        // Garden patches only snap to the grid, and never onto a square that has a deck.
        if (world.Pieces.Any(p => IsGardenPatch(p) && !IsSnappedGardenPatch(p)))
        {
            reason = "Duplicate or invalid building piece.";
            return false;
        }

        // Only decks of the same anchor count.
        if (world.Pieces.Any(patch => IsGardenPatch(patch) &&
            world.Pieces.Any(deck => IsDeck(deck) && !deck.FreePlaced &&
                deck.AnchorId == patch.AnchorId && deck.Level == 0 &&
                deck.X == patch.X && deck.Z == patch.Z)))
        {
            reason = "A garden patch can't share its square with a floor or foundation.";
            return false;
        }

        // Switches on the same wall need some space between them.
        if (world.Pieces.Where(p => p.Kind == PieceKind.LightSwitch && !p.FreePlaced)
            .GroupBy(p => (p.AnchorId, p.X, p.Level, p.Z, p.Rotation))
            .Any(g =>
            {
                // Sorting the shifts means checking neighbours finds any pair closer than 0.3 m,
                // so shifts of 0, 0.2 and 1 fail on the first pair.
                var xs = g.Select(SwitchShift).OrderBy(v => v).ToArray();
                for (var i = 1; i < xs.Length; i++)
                    if (xs[i] - xs[i - 1] < 0.3f) return true;
                return false;
            }))
        {
            reason = "Leave a little space between light switches.";
            return false;
        }

        // A basement deck is refused under any level-0 foundation on the same square of the same
        // anchor.
        if (world.Pieces.Any(b => IsDeck(b) && IsBasement(b) &&
            world.Pieces.Any(f => f.Kind == PieceKind.Foundation && f.Level == 0 &&
                f.AnchorId == b.AnchorId && f.X == b.X && f.Z == b.Z)))
        {
            reason = BasementUnderFoundation;
            return false;
        }

        // A save with free-placed pieces skips the grid checks below and is checked by
        // the free geometry rules instead.
        var free = world.Pieces.Any(p => p.FreePlaced);
        // Regular stairs need the square above their own to stay open, because their top lands on
        // the square ahead, where SupportIndex records ramp tops.
        if (!free && world.Pieces.Any(stair =>
            IsStairs(stair) && !IsSunkenStairs(stair) &&
            world.Pieces.Any(p => p.AnchorId == stair.AnchorId && p.X == stair.X &&
                p.Z == stair.Z && p.Level == stair.Level + 1 && (IsDeck(p) || IsRoof(p)))))
        {
            reason = "Leave the stairwell open; place the upper landing beside the top step.";
            return false;
        }

        // A column may not share its square with a ramp or stairs, corner columns aside.
        if (!free && world.Pieces.Any(column =>
            column.Kind == PieceKind.SupportColumn && !IsCornerColumn(column) &&
            world.Pieces.Any(p => p.AnchorId == column.AnchorId && p.X == column.X &&
                p.Z == column.Z && p.Level == column.Level && IsClimb(p))))
        {
            reason = "Keep columns out of stairs and ramps.";
            return false;
        }

        // A long driveway also covers the square behind it, so nothing on the ground may sit
        // there. A driveway at (0,-2) facing +z keeps (0,-3) clear.
        if (!free && world.Pieces.Any(d => IsLongDriveway(d) && world.Pieces.Any(p =>
            p.Id != d.Id && p.AnchorId == d.AnchorId && p.Level == 0 &&
            (IsDeck(p) || IsEntrance(p) || IsClimb(p) || IsGardenPatch(p) || p.Kind == PieceKind.SupportColumn) &&
            p.X == d.X - Forward(d.Rotation).dx && p.Z == d.Z - Forward(d.Rotation).dz)))
        {
            reason = "Keep the lower half of a long driveway clear.";
            return false;
        }

        // Every anchor needs at least one piece.
        if (world.Anchors.Any(a => world.Pieces.All(p => p.AnchorId != a.Id)))
        {
            reason = "Empty foundation origin.";
            return false;
        }

        // Saves with free-placed pieces are handed to FreeStructureGeometry and skip the support
        // walk.
        if (free)
            return FreeStructureGeometry.Validate(world, out reason);

        if (Unsupported(world).Count > 0)
        {
            reason = "This needs a connected floor, wall or ramp underneath.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Splits camel case into lower-case words, so LargeWindow becomes "large window".
    /// </summary>
    static string Name(PieceKind kind) => kind == PieceKind.GardenPatch
        ? "outdoor furniture spot"
        : System.Text.RegularExpressions.Regex.Replace(kind.ToString(), "(?<=[a-z])(?=[A-Z])", " ").ToLowerInvariant();

    /// <summary>
    /// Groups pieces by kind, most numerous first. A single piece gets "a" or "an" by its first
    /// letter, and several get a count and a plural "s" unless the name already ends in s. Three
    /// floors and one large window read "3 floors and a large window".
    /// </summary>
    static string Describe(List<Piece> pieces) => string.Join(" and ",
        pieces.GroupBy(p => p.Kind).OrderByDescending(g => g.Count()).Select(g =>
            $"{(g.Count() == 1 ? ("aeiou".Contains(Name(g.Key)[0]) ? "an " : "a ") : g.Count() + " ")}{Name(g.Key)}{(g.Count() == 1 || Name(g.Key).EndsWith("s") ? "" : "s")}"));

    public static List<Piece> Unsupported(World world)
    {
        // Keeps adding whatever the pieces added so far support; what is left over
        // stands on nothing.
        var index = new SupportIndex(world);
        // placed holds the pieces not yet shown to be supported. Each pass moves the ones that now
        // are into the index, and the loop ends when a pass adds nothing or nothing is left.
        var placed = world.Pieces.ToList();
        bool progress;
        do
        {
            progress = false;
            for (var i = 0; i < placed.Count;)
            {
                var p = placed[i];
                if (!index.Supports(p))
                {
                    i++;
                    continue;
                }
                index.Add(p);
                placed.RemoveAt(i);
                progress = true;
            }
        }
        while (progress && placed.Count > 0);
        return placed;
    }

    /// <summary>
    /// Collects what supported pieces provide, keyed by anchor, square and level: decks, the tops
    /// of full walls and columns one level up, ramp tops, roofs, full-wall slots with their kind,
    /// and climbs.
    /// </summary>
    private sealed class SupportIndex
    {
        readonly HashSet<(string anchor, int x, int level, int z)> _floors = [];
        readonly HashSet<(string anchor, int x, int level, int z)> _wallTops = [];
        readonly HashSet<(string anchor, int x, int level, int z)> _rampTops = [];
        readonly HashSet<(string anchor, int x, int level, int z)> _roofs = [];
        readonly Dictionary<string, PieceKind> _wallSides = [];
        readonly List<Piece> _climbs = [];
        readonly HashSet<(string anchor, int x, int z)> _covers = [];

        public SupportIndex(World world)
        {
            // Covers are taken from every piece up front, supported or not, so a basement deck
            // depends only on what sits over its square.
            foreach (var p in world.Pieces)
                if ((p.Kind == PieceKind.Floor && p.Level == 0 && !p.FreePlaced) ||
                    IsSunkenStairs(p))
                    _covers.Add((p.AnchorId, p.X, p.Z));
        }

        // A corner column stands where four squares meet and can hold up any of them.
        static IEnumerable<(int x, int z)> CornerCells(Piece column)
        {
            var sx = Math.Sign(column.OffsetX);
            var sz = Math.Sign(column.OffsetZ);
            yield return (column.X, column.Z);
            yield return (column.X + sx, column.Z);
            yield return (column.X, column.Z + sz);
            yield return (column.X + sx, column.Z + sz);
        }

        public void Add(Piece p)
        {
            if (IsDeck(p))
                _floors.Add((p.AnchorId, p.X, p.Level, p.Z));
            if (IsRoof(p))
                _roofs.Add((p.AnchorId, p.X, p.Level, p.Z));
            if (IsClimb(p))
                _climbs.Add(p);
            // A full wall holds up the level above on both squares it borders, its own and the one
            // ahead.
            var (forwardX, forwardZ) = Forward(p.Rotation);
            if (IsFullWall(p))
            {
                _wallSides[Slot(p)] = p.Kind;
                _wallTops.Add((p.AnchorId, p.X, p.Level + 1, p.Z));
                _wallTops.Add((p.AnchorId, p.X + forwardX, p.Level + 1, p.Z + forwardZ));
            }
            if (IsCornerColumn(p))
                foreach (var (cx, cz) in CornerCells(p))
                    _wallTops.Add((p.AnchorId, cx, p.Level + 1, cz));
            else if (p.Kind == PieceKind.SupportColumn)
                _wallTops.Add((p.AnchorId, p.X, p.Level + 1, p.Z));
            // A sunken staircase ends at the ground it starts from, not on a landing above.
            if (IsClimb(p) && !IsSunkenStairs(p))
                _rampTops.Add((p.AnchorId, p.X + forwardX, p.Level + 1, p.Z + forwardZ));
        }
        public bool Supports(Piece p)
        {
            // Delivery spots stand on their own at level 0, and a grid deck on the origin square
            // at level 0 starts the walk for its anchor.
            if (p.Kind == PieceKind.DeliverySpot)
                return p.Level == 0;
            if (IsDeck(p) && p.X == 0 && p.Z == 0 && p.Level == 0)
                return true;
            var key = (p.AnchorId, p.X, p.Level, p.Z);
            // Basement decks need only a cover on the square above them.
            if (IsDeck(p) && IsBasement(p))
                return _covers.Contains((p.AnchorId, p.X, p.Z));
            // Other decks need a deck next to them on the same level, or a wall, column or ramp
            // top on their square.
            if (IsDeck(p))
                return _floors.Contains((p.AnchorId, p.X + 1, p.Level, p.Z)) ||
                       _floors.Contains((p.AnchorId, p.X - 1, p.Level, p.Z)) ||
                       _floors.Contains((p.AnchorId, p.X, p.Level, p.Z + 1)) ||
                       _floors.Contains((p.AnchorId, p.X, p.Level, p.Z - 1)) ||
                       _wallTops.Contains(key) || _rampTops.Contains(key);
            var (forwardX, forwardZ) = Forward(p.Rotation);
            // An entrance needs a deck on the square ahead and none on its own square, at level 0.
            if (IsEntrance(p))
                return p.Level == 0 && _floors.Contains((p.AnchorId, p.X + forwardX, p.Level, p.Z + forwardZ)) &&
                       !_floors.Contains((p.AnchorId, p.X, p.Level, p.Z)) &&
                       // A long driveway also needs its lower square free of decks.
                       (!IsLongDriveway(p) || !_floors.Contains((p.AnchorId, p.X - forwardX, p.Level, p.Z - forwardZ)));
            if (IsEdge(p))
            {
                // An edge needs a deck on one side of its line: its own square or the one ahead.
                if (_floors.Contains((p.AnchorId, p.X, p.Level, p.Z)) ||
                    _floors.Contains((p.AnchorId, p.X + forwardX, p.Level, p.Z + forwardZ)))
                    return true;
                // Above the ground level an edge piece may also stand on the full wall
                // below it.
                if (p.Level == 0)
                    return false;
                // The slot one level down is found by copying the piece and lowering the copy.
                // Only full walls were recorded in _wallSides.
                var below = p.Copy();
                below.Level--;
                return _wallSides.ContainsKey(Slot(below));
            }
            // Sunken stairs need a deck ahead and none on their own square.
            if (IsSunkenStairs(p))
                return _floors.Contains((p.AnchorId, p.X + forwardX, p.Level, p.Z + forwardZ)) &&
                       !_floors.Contains((p.AnchorId, p.X, p.Level, p.Z));
            if (IsClimb(p))
                return _floors.Contains((p.AnchorId, p.X, p.Level, p.Z));
            if (IsCornerColumn(p))
                return CornerCells(p).Any(c => _floors.Contains((p.AnchorId, c.x, p.Level, c.z)));
            if (p.Kind == PieceKind.SupportColumn)
                return _floors.Contains((p.AnchorId, p.X, p.Level, p.Z));
            // A rail belongs to the step it was framed on - an unrelated ramp next
            // door mustn't seat one (RailingFits).
            if (p.Kind == PieceKind.StairRailing)
                return _climbs.Any(c => RailingFits(p, c));
            // A garden patch needs a deck of its base within the garden reach.
            if (IsGardenPatch(p))
                return _floors.Any(f => f.anchor == p.AnchorId && WithinGardenReach(p, f.x, f.z));
            if (p.Kind == PieceKind.LightSwitch)
            {
                // A switch needs a deck under it and a full wall behind it that leaves
                // room at its shift.
                var host = p.Copy();
                // The host wall's slot is found by posing the switch as a centred wall with the
                // same square, level and rotation.
                host.Kind = PieceKind.Wall;
                host.OffsetX = host.OffsetZ = 0f;
                return _floors.Contains((p.AnchorId, p.X, p.Level, p.Z)) && _wallSides.TryGetValue(Slot(host), out var wall) &&
                       Rules.SwitchFits(wall, SwitchShift(p));
            }
            // Everything else needs a wall or column top on its square. A roof can instead hang
            // from a supported roof next to it on the same level, so roofs can spread sideways one
            // square at a time.
            return _wallTops.Contains(key) || IsRoof(p) && new[] { (1, 0), (-1, 0), (0, 1), (0, -1) }.Any(f => _roofs.Contains((p.AnchorId, p.X + f.Item1, p.Level, p.Z + f.Item2)));
        }
    }

    /// <summary>
    /// Matches a deck at level 0 whose centre lies within 2.025 m of the anchor on both axes, which
    /// is the origin square, whether the deck is on the grid or free-placed.
    /// </summary>
    static bool CoversOrigin(Piece p) =>
        IsDeck(p) &&
        p.Level == 0 &&
        Math.Abs(LocalPosition(p).X) <= 2.025f &&
        Math.Abs(LocalPosition(p).Z) <= 2.025f;

    // An edit may not take away the last deck over a base's origin square while the
    // base still has other pieces.
    static bool LosesOriginDeck(World current, World next) =>
        next.Anchors.Any(a =>
            next.Pieces.Any(p => p.AnchorId == a.Id && p.Kind != PieceKind.DeliverySpot) &&
            current.Pieces.Any(p => p.AnchorId == a.Id && CoversOrigin(p)) &&
            !next.Pieces.Any(p => p.AnchorId == a.Id && CoversOrigin(p)));

    /// <summary>
    /// Checks the name, then writes it to every anchor of the piece's base; only codes with the bb_
    /// prefix can be renamed. It changes the world passed in, which in Apply is next.
    /// </summary>
    static bool Rename(World world, Piece piece, string name, out string reason)
    {
        reason = "";
        if (!ValidName(name) || string.IsNullOrWhiteSpace(name))
        {
            reason = "Use 1-32 letters, numbers, spaces or simple punctuation for the base name.";
            return false;
        }
        var anchor = world.Anchors.First(a => a.Id == piece.AnchorId);
        if (!anchor.PropertyCode.StartsWith("bb_", StringComparison.Ordinal))
        {
            reason = "Only custom bases can be renamed.";
            return false;
        }
        if (BaseNameProblem(world, name, anchor.PropertyCode) is { } problem)
        {
            reason = problem;
            return false;
        }
        foreach (var a in world.Anchors.Where(a => a.PropertyCode == anchor.PropertyCode))
            a.BaseName = name;
        return true;
    }

    /// <summary>
    /// Rejects NaN and both infinities.
    /// </summary>
    static bool Finite(float f) => !float.IsNaN(f) && !float.IsInfinity(f);
    /// <summary>
    /// The colour is always checked, and a null pattern means that face has no override.
    /// </summary>
    static bool ValidFinish(PaintPattern? pattern, string color) =>
        ValidColor(color) && (pattern is null || Enum.IsDefined(pattern.Value));
}
