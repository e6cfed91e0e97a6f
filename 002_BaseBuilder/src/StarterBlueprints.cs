namespace BaseBuilder;

// Ready made bases the player can place instead of planning one from nothing:
// a timber cabin, a concrete garage, a brick workshop and a fenced yard.
//
// The anchor and piece ids are derived from fixed values and a running count,
// so every build of these blueprints comes out the same.
public static class StarterBlueprints
{
    public const string Prefix = "starter:";
    // No piece: what an edge returns to leave its spot open.
    private const PieceKind Empty = (PieceKind)(-1);

    /// <summary>
    /// Create runs once on first use. A starter that fails to capture throws from here on that
    /// first access.
    /// </summary>
    public static IReadOnlyList<(string Key, Blueprint Blueprint)> All => Built.Value;

    private static readonly Lazy<IReadOnlyList<(string, Blueprint)>> Built =
        new(Create);

    private static IReadOnlyList<(string, Blueprint)> Create()
    {
        var made = new List<(string, Blueprint)>();
        void Keep(string key, string name, Plan plan)
        {
            // Every piece in the plan is captured, so each plan holds one base on its own anchor.
            if (!Blueprints.Capture(plan.World, plan.World.Pieces.Select(p => p.Id), name,
                    out var blueprint, out var problem))
                throw new InvalidOperationException(
                    $"Starter blueprint {name} is not valid: {problem}");
            made.Add((Prefix + key, blueprint));
        }

        // A closed cabin: a door on the south side, large windows on the east
        // and west sides, and walls everywhere else.
        var cabin = new Plan();
        // Rotation 1 and 3 are the east and west edges. The doorway goes only on the x == 0 cell
        // of the south edge, and the other south cell gets a wall.
        cabin.Room(2, 2, BuildStyle.Timber, (x, z, rotation) =>
            rotation == 2 && x == 0 ? PieceKind.Doorway
            : rotation is 1 or 3 ? PieceKind.LargeWindow : PieceKind.Wall);
        Keep("cabin", "Starter cabin", cabin);

        // A garage: the garage door at the south, a side door at the back of
        // the east side, a low concrete foundation and a roof.
        var garage = new Plan();
        // On a 1x2 room the side door sits at z == 1 on the east edge, which is the back cell.
        garage.Room(1, 2, BuildStyle.Concrete, (x, z, rotation) =>
            rotation == 2 ? PieceKind.GarageDoor
            : rotation == 1 && z == 1 ? PieceKind.Doorway : PieceKind.Wall,
            height: 0.3f);
        Keep("garage", "Starter garage", garage);

        // Three pieces wide and deep, brick with a roof: a double door in the
        // middle of the south side, a large window in the middle of the north
        // side and one in the middle of each other side.
        var workshop = new Plan();
        workshop.Room(3, 3, BuildStyle.Brick, (x, z, rotation) =>
            rotation == 2 && x == 1 ? PieceKind.DoubleDoor
            : rotation == 0 && x == 1 ? PieceKind.LargeWindow
            : rotation is 1 or 3 && z == 1 ? PieceKind.LargeWindow : PieceKind.Wall);
        Keep("workshop", "Starter brick workshop", workshop);

        // A yard without a roof: floors inside, fence along every edge except
        // the middle of the south side, which is left open as the way in.
        var yard = new Plan();
        yard.Room(3, 2, BuildStyle.Timber,
            (x, z, rotation) =>
                rotation == 2 && x == 1 ? Empty : PieceKind.Fence,
            PieceKind.Floor, 0.5f, roof: false);
        Keep("yard", "Starter fenced yard", yard);

        return made;
    }

    // Building a plan lays the same derived anchor and piece Ids into every
    // copy.
    private sealed class Plan
    {
        internal readonly World World;
        /// <summary>
        /// Ids are numbered in the order pieces are added, so reordering the Room loops or the Add
        /// calls changes every id.
        /// </summary>
        private int _next;
        private readonly Anchor _anchor = new()
            { Id = Blueprints.Derived("starter", "anchor", 0), PropertyCode = "starter" };

        internal Plan() =>
            World = new World { Anchors = new List<Anchor> { _anchor } };

        internal Piece Add(PieceKind kind, int x, int z, int rotation = 0,
                           int level = 0, BuildStyle style = BuildStyle.Timber,
                           float height = 1f)
        {
            var piece = new Piece
            {
                Id = Blueprints.Derived("starter", "piece", _next++),
                AnchorId = _anchor.Id, Kind = kind, X = x, Z = z,
                Rotation = rotation, Level = level, Style = style,
                FoundationHeight = height
            };
            World.Pieces.Add(piece);
            return piece;
        }

        // A width x depth room: a ground piece under every cell (foundations
        // are concrete at the given height), walls chosen by each edge's
        // rotation (2 = the south edge), and a flat roof one level up unless
        // the room has none.
        internal void Room(int width, int depth, BuildStyle style,
                           Func<int, int, int, PieceKind> edge,
                           PieceKind ground = PieceKind.Foundation,
                           float height = 0.5f, bool roof = true)
        {
            void Wall(int x, int z, int rotation)
            {
                var kind = edge(x, z, rotation);
                // An edge that returns Empty leaves that spot open, and no id is used for it.
                if (kind != Empty)
                    Add(kind, x, z, rotation, 0, style);
            }

            for (var x = 0; x < width; x++)
                for (var z = 0; z < depth; z++)
                {
                    Add(ground, x, z, 0, 0,
                        ground == PieceKind.Foundation
                            ? BuildStyle.Concrete : style,
                        ground == PieceKind.Foundation ? height : 1);
                    if (roof)
                        Add(PieceKind.FlatRoof, x, z, 0, 1, style);
                }
            for (var x = 0; x < width; x++)
            {
                // The south row is z 0 with rotation 2 and the north row is the last z with
                // rotation 0. A room one cell deep gets both on the same cells.
                Wall(x, 0, 2);
                Wall(x, depth - 1, 0);
            }
            for (var z = 0; z < depth; z++)
            {
                Wall(0, z, 3);
                Wall(width - 1, z, 1);
            }
        }
    }
}
