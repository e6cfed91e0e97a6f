/*
 * Finds enclosed rooms as groups of roof pieces. In grid mode it flood-fills roof cells per anchor
 * and level, with sealing pieces one level below acting as barriers, and keeps a region only if no
 * unblocked step leads off the roof. Once any piece is free-placed, it instead groups roofs by
 * physical adjacency and keeps a group only if every roof has all four boundaries covered.
 */
using static BaseBuilder.Rules;

namespace BaseBuilder;

// Room topology. Full cells bounded by walls/doors/windows form rooms; when
// any piece is free-placed, rooms are found from the physical roof boundaries
// instead.
public static class RoomLayout
{
    // Each enclosed roof region, as the roof pieces that cover it.
    public static List<List<Piece>> Enclosed(World world)
    {
        if (world.Pieces.Any(p => p.FreePlaced)) return PhysicalEnclosed(world);
        var regions = new List<List<Piece>>();
        // Gables are left out, and each anchor and level forms its own grid. ToDictionary below
        // needs at most one roof per (X, Z) in a group and throws on a duplicate.
        var levels = world.Pieces.Where(p => IsRoof(p) && p.Kind != PieceKind.RoofGable).GroupBy(p => (p.AnchorId, p.Level));
        foreach (var group in levels)
        {
            // The seal lives on the floor directly below THIS roof.
            var cells = group.ToDictionary(p => (p.X, p.Z));
            var left = cells.Keys.ToHashSet();
            var seals = world.Pieces
                .Where(p => SealsRoom(p) && p.AnchorId == group.Key.AnchorId && p.Level == group.Key.Level - 1)
                .Select(Slot)
                .ToHashSet();
            while (left.Count > 0)
            {
                var queue = new Queue<(int x, int z)>();
                var room = new List<Piece>();
                bool enclosed = true;
                var start = left.First();
                left.Remove(start);
                queue.Enqueue(start);
                while (queue.Count > 0)
                {
                    var (x, z) = queue.Dequeue();
                    room.Add(cells[(x, z)]);
                    for (int r = 0; r < 4; r++)
                    {
                        // A direction is blocked when a wall probe at this cell, one level down
                        // and facing r, has the same Slot key as a sealing piece there.
                        if (seals.Contains(Slot(new Piece
                        {
                            AnchorId = group.Key.AnchorId, X = x, Z = z,
                            Level = group.Key.Level - 1, Rotation = r, Kind = PieceKind.Wall,
                        }))) continue;
                        var (dx, dz) = Forward(r);
                        var next = (x + dx, z + dz);
                        // An unblocked step off the roof marks the region open. The fill still
                        // continues, so all of that region's cells leave left and are not tried
                        // again.
                        if (!cells.ContainsKey(next)) enclosed = false;
                        else if (left.Remove(next)) queue.Enqueue(next);
                    }
                }
                if (enclosed) regions.Add(room);
            }
        }
        return regions;
    }

    private static List<List<Piece>> PhysicalEnclosed(World world)
    {
        var walls = world.Pieces.Where(SealsRoom).ToArray();
        var regions = new List<List<Piece>>();
        var unvisited = world.Pieces
            .Where(p => IsRoof(p) && p.Kind != PieceKind.RoofGable)
            .ToList();
        while (unvisited.Count > 0)
        {
            var queue = new Queue<Piece>();
            var room = new List<Piece>();
            queue.Enqueue(unvisited[0]);
            unvisited.RemoveAt(0);
            while (queue.Count > 0)
            {
                var roof = queue.Dequeue();
                room.Add(roof);
                // i advances only when nothing is removed, because RemoveAt shifts the next piece
                // into index i.
                for (int i = 0; i < unvisited.Count;)
                    if (Adjacent(roof, unvisited[i]))
                    {
                        queue.Enqueue(unvisited[i]);
                        unvisited.RemoveAt(i);
                    }
                    else i++;
            }
            // Each roof is checked on all four sides against this group and every sealing piece. A
            // group with any uncovered side is dropped.
            if (room.All(roof => Enumerable.Range(0, 4).All(direction =>
                FreeStructureGeometry.RoofBoundaryCovered(roof, direction, room, walls))))
                regions.Add(room);
        }
        return regions;

        bool Adjacent(Piece roof, Piece neighbour)
        {
            if (!FreeStructureGeometry.AdjacentDecks(roof, neighbour)) return false;
            var left = LocalPosition(roof);
            var right = LocalPosition(neighbour);
            // Picks the side facing the neighbour from the larger offset component. An offset of
            // (4, 0, 1) gives 1, and the neighbour is then tested on side (1+2)%4 = 3.
            int direction = Math.Abs(right.Item1 - left.Item1) > Math.Abs(right.Item3 - left.Item3)
                ? right.Item1 > left.Item1 ? 1 : 3
                : right.Item3 > left.Item3 ? 0 : 2;
            // With an empty roof list, only sealing pieces count here. Two decks join only when
            // their shared boundary is uncovered from both sides, so a wall on either face splits
            // them into separate groups.
            return !FreeStructureGeometry.RoofBoundaryCovered(roof, direction, Array.Empty<Piece>(), walls) &&
                !FreeStructureGeometry.RoofBoundaryCovered(neighbour, (direction + 2) % 4, Array.Empty<Piece>(), walls);
        }
    }
}
