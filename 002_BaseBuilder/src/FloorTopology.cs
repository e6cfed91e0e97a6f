using System;
using System.Collections.Generic;
using System.Linq;

namespace BaseBuilder
{
    internal static class FloorTopology
    {
        internal static Dictionary<string, string> Components(IEnumerable<Piece> pieces)
        {
            var floors = pieces.Where(Rules.IsDeck).ToArray();
            // A free base is one rigid physical body even when its decks drift freely or tilt.
            // Grid identity remains the ownership of the legacy grid mode; it is not adjacency.
            if (floors.Any(p => p.FreePlaced)) return PhysicalComponents(floors);
            var result = new Dictionary<string, string>();
            // Grouping by anchor as well as level keeps floors on different anchors at the same
            // level from landing in the same grid and fusing two properties' decks.
            foreach (var grid in floors.GroupBy(p => (p.AnchorId, p.Level)))
            {
                // Two decks sharing a cell under the same anchor and level make ToDictionary
                // throw.
                var cells = grid.ToDictionary(p => (p.X, p.Z));
                var unassigned = cells.Keys.ToHashSet();
                while (unassigned.Count > 0)
                {
                    // Huge post-delete states are legitimate; recursive flood fill kills Unity's stack.
                    var first = unassigned.OrderBy(c => c.Item1).ThenBy(c => c.Item2).First();
                    // The component is named after its lowest cell by X, then Z, so ids are stable
                    // between calls.
                    var component = cells[first].Id;
                    var queue = new Queue<(int,int)>(); unassigned.Remove(first); queue.Enqueue(first);
                    while (queue.Count > 0)
                    {
                        var c = queue.Dequeue(); result[cells[c].Id] = component;
                        // Only the four edge neighbours connect; diagonal decks form separate
                        // components.
                        foreach (var n in new[] { (c.Item1 + 1, c.Item2), (c.Item1 - 1, c.Item2), (c.Item1, c.Item2 + 1), (c.Item1, c.Item2 - 1) })
                            if (unassigned.Remove(n)) queue.Enqueue(n);
                    }
                }
            }
            return result;
        }

        private static Dictionary<string, string> PhysicalComponents(Piece[] floors)
        {
            var result = new Dictionary<string, string>();
            // Ordinal order makes each component's id the ordinally smallest id in it.
            var unassigned = floors.OrderBy(p => p.Id, StringComparer.Ordinal).ToList();
            while (unassigned.Count > 0)
            {
                var first = unassigned[0];
                unassigned.RemoveAt(0);
                var queue = new Queue<Piece>();
                queue.Enqueue(first);
                while (queue.Count > 0)
                {
                    var current = queue.Dequeue();
                    result[current.Id] = first.Id;
                    // The index only advances when nothing is removed, so the shifted next element
                    // is not skipped.
                    for (int i = 0; i < unassigned.Count;)
                        if (FreeStructureGeometry.AdjacentDecks(current, unassigned[i]))
                        {
                            queue.Enqueue(unassigned[i]);
                            unassigned.RemoveAt(i);
                        }
                        else i++;
                }
            }
            return result;
        }
    }
}
