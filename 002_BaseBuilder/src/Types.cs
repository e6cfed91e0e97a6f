/*
 * Declares the enumerations the base builder shares: access levels, build styles, furniture and
 * wall shapes, HUD modes, paint faces and patterns, piece kinds, UI tones, and wall groups,
 * materials and sides. Every member has an explicit value, so reordering members doesn't change
 * the integer each name converts to. FurnShape, WallGroup, WallMat, WallShape and WallSide are
 * byte-backed.
 */
namespace BaseBuilder;

public enum BaseAccess
{
    Owner = 0,
    Trusted = 1,
    Everyone = 2,
}

public enum BuildStyle
{
    Timber = 0,
    Brick = 1,
    Concrete = 2,
    Metal = 3,
}

/// <summary>
/// Casting any byte to this type succeeds, but only 0 to 3 are named; other values become unnamed
/// members rather than errors.
/// </summary>
internal enum FurnShape : byte
{
    Cube = 0,
    Cylinder = 1,
    Sphere = 2,
    Drape = 3,
}

/// <summary>
/// Placing is 0, so default(HudMode) and an unset field both read as Placing.
/// </summary>
internal enum HudMode
{
    Placing = 0,
    Locked = 1,
    Moving = 2,
    Painting = 3,
    Blueprint = 4,
    Groundwork = 5,
    Capture = 6,
}

public enum PaintFace
{
    Whole = 0,
    Inside = 1,
    Outside = 2,
    Trim = 3,
}

/// <summary>
/// There are 33 patterns numbered 0 to 32 without gaps, so a single range check from 0 to 32 covers
/// every named pattern.
/// </summary>
public enum PaintPattern
{
    Natural = 0,
    Solid = 1,
    Stripes = 2,
    Checker = 3,
    Herringbone = 4,
    Pinstripe = 5,
    Dots = 6,
    Diamonds = 7,
    Deco = 8,
    Floral = 9,
    Trellis = 10,
    Panels = 11,
    BowCats = 12,
    CloudPuppies = 13,
    SweetFriends = 14,
    NeonGrid = 15,
    TagWall = 16,
    WoodlandCamo = 17,
    CarbonFibre = 18,
    PixelParty = 19,
    OuterSpace = 20,
    CountryToile = 21,
    ArtDecoFans = 22,
    GardenVines = 23,
    WoodPanelling = 24,
    FrogPond = 25,
    BunnyPatch = 26,
    SnackTime = 27,
    CloudNine = 28,
    SleepySky = 29,
    RoadSigns = 30,
    CashStack = 31,
    JungleLeaves = 32,
}

/// <summary>
/// There are 29 kinds numbered 0 to 28 without gaps. Related kinds such as the roofs (5, 10 to 14)
/// or the stairs (7, 9, 19) are not contiguous, so no numeric range selects a whole family.
/// </summary>
public enum PieceKind
{
    Floor = 0,
    Wall = 1,
    Doorway = 2,
    Window = 3,
    Ramp = 4,
    Roof = 5,
    DeliverySpot = 6,
    Stairs = 7,
    Foundation = 8,
    EntranceSteps = 9,
    FlatRoof = 10,
    SlopedRoof = 11,
    HipRoof = 12,
    RoofRidge = 13,
    RoofGable = 14,
    DoubleDoor = 15,
    GarageDoor = 16,
    LargeWindow = 17,
    LightSwitch = 18,
    NarrowStairs = 19,
    HalfWall = 20,
    Railing = 21,
    Fence = 22,
    SupportColumn = 23,
    StairRailing = 24,
    GableWall = 25,
    SlopeWall = 26,
    GardenPatch = 27,
    Driveway = 28,
}

internal enum UiTone
{
    Primary = 0,
    Secondary = 1,
    Ghost = 2,
    Danger = 3,
}

internal enum WallGroup : byte
{
    Surface = 0,
    Trim = 1,
    Fixed = 2,
}

/// <summary>
/// There are 53 materials numbered 0 to 52 without gaps; a byte above 52 casts without error to an
/// unnamed member.
/// </summary>
internal enum WallMat : byte
{
    Body = 0,
    BodyLight = 1,
    BodyDark = 2,
    Trim = 3,
    Stone = 4,
    EngBrick = 5,
    Soldier = 6,
    SmoothConcrete = 7,
    Charcoal = 8,
    TrimDark = 9,
    Cream = 10,
    Slate = 11,
    Glass = 12,
    Vent = 13,
    Bronze = 14,
    Brass = 15,
    Stainless = 16,
    Iron = 17,
    SteelDark = 18,
    Lamp = 19,
    Oak = 20,
    OakV = 21,
    Cedar = 22,
    WoodV = 23,
    Shingle = 24,
    Sheet = 25,
    SheetDark = 26,
    Liner = 27,
    Galv = 28,
    White = 29,
    Terra = 30,
    RoofShingleU = 31,
    RoofShingleV = 32,
    ClayU = 33,
    ClayV = 34,
    Zinc = 35,
    ZincSeam = 36,
    CorrU = 37,
    CorrV = 38,
    Felt = 39,
    Gravel = 40,
    Herringbone = 41,
    TreadPlate = 42,
    Polished = 43,
    FloorOak = 44,
    Enamel = 45,
    SignRed = 46,
    SignTeal = 47,
    SignYellow = 48,
    Aluminium = 49,
    BulbA = 50,
    BulbB = 51,
    Backlit = 52,
}

internal enum WallShape : byte
{
    Box = 0,
    Prism = 1,
    Cylinder = 2,
    Tri = 3,
    Ball = 4,
}

internal enum WallSide : byte
{
    Normal = 0,
    Mirrored = 1,
    Interior = 2,
}
