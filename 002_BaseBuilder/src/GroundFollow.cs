/*
 * Decides whether a grid belongs to a garden patch, and lowers furniture placed on such a grid so
 * that its footprint rests on the terrain beneath. Aim casts a ray, takes the first hit that
 * counts as ground, and matches it to a cell of a garden-patch grid within a small horizontal
 * tolerance. Apply uses Drop, which probes the ground under each footprint cell, to shift an item
 * downward. Items where some cell found no ground are kept in Unsure, and Tick calls
 * RefreshTransform on them every two seconds, up to ten tries each. Clear resets that shared
 * state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Tiles;
using Il2CppScheduleOne.Vehicles;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;
using Grid = Il2CppScheduleOne.Tiles.Grid;

namespace BaseBuilder
{
    // Whether a garden patch sits on this grid, and where pieces placed on it come to rest.
    internal static class GroundFollow
    {
        // Raycast-ignoring layers, vegetation, placed pieces, tiles, people and vehicles are not ground.
        private static bool PassThrough(Collider c)
        {
            // A null collider also passes through. Aim and Ground both use this test, so they
            // agree on what counts as ground.
            return c == null
                || c.gameObject.layer == IgnoreRaycastLayer
                || VegetationClearance.IsClearable(c)
                || c.GetComponentInParent<BuildableItem>() != null
                || c.GetComponentInParent<Tile>() != null
                || c.GetComponentInParent<Player>() != null
                || c.GetComponentInParent<NPC>() != null
                || c.GetComponentInParent<LandVehicle>() != null;
        }

        internal static bool Aim(Vector3 origin, Vector3 direction, float range, out Vector3 point, out Grid grid, out Coordinate under)
        {
            point = default;
            grid = null;
            under = null;
            BuildRenderer r = BuilderMod.Instance?.Renderer;
            if (r == null) return false;

            bool hit = false;
            // All layers are hit (~0) and trigger colliders are ignored. The range is at least
            // AimRange. RaycastAll returns hits in no set order, so they are sorted by distance
            // before the first ground hit is taken.
            foreach (var h in Physics.RaycastAll(origin, direction, Mathf.Max(range, AimRange), ~0, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
            {
                if (PassThrough(h.collider)) continue;
                // The first solid hit decides the result: a collider owned by the renderer ends
                // the aim as a failure instead of being looked past.
                if (r.Hit(h.collider) != null) return false; // solid build mass comes first
                point = h.point;
                hit = true;
                break;
            }
            if (!hit) return false;

            PieceView patch = null;
            Coordinate aimedCell = null;
            // The first garden patch whose nearest cell lies within FootprintTolerance of the hit
            // point wins.
            foreach (PieceView view in r.Views.Values)
            {
                if (!Rules.IsGardenPatch(view.Data)) continue;
                if (view.Grid == null || view.Grid.Tiles == null || view.Grid.Tiles.Count == 0) continue;
                // The grid's first tile serves as the anchor, and its position is the origin for
                // the projection.
                Tile t = view.Grid.Tiles[0];
                if (t == null) continue;
                var anchor = new Coordinate(t.x, t.y);
                if (!FreeFurnishingPlacement.TryBasis(view.Grid, anchor, out Vector3 x, out Vector3 z)) continue;
                Vector3 off = point - t.transform.position;
                // Dividing the dot product by the squared length projects onto a basis vector in
                // cell units. With a basis of length 0.5, an offset of 1.3 along it gives
                // 0.65/0.25 = 2.6, which rounds to 3 cells.
                int cx = anchor.x + Mathf.RoundToInt(Vector3.Dot(off, x) / x.sqrMagnitude);
                int cy = anchor.y + Mathf.RoundToInt(Vector3.Dot(off, z) / z.sqrMagnitude);
                Tile cell = view.Grid.GetTile(new Coordinate(cx, cy));
                if (cell == null) continue;
                Vector3 c = cell.transform.position;
                // Only the horizontal distance counts, so hit height does not matter. For example,
                // an offset of (0.3, 0.2) gives 0.13, which exceeds 0.36² = 0.1296, so that patch
                // is skipped.
                var d = new Vector2(c.x - point.x, c.z - point.z);
                if (d.sqrMagnitude > FootprintTolerance * FootprintTolerance) continue;
                patch = view;
                aimedCell = new Coordinate(cx, cy);
                break;
            }
            if (patch == null) return false;

            grid = patch.Grid;
            under = aimedCell;
            return true;
        }

        private const int IgnoreRaycastLayer = 2;

        private const float AimRange = 0.5f;

        private const float GroundTop = 0.5f;

        private const float GroundProbe = 3.2f;

        private const float FootprintTolerance = 0.36f;

        internal static bool OnPatch(Grid grid)
        {
            if (grid == null) return false;
            BuildRenderer r = BuilderMod.Instance?.Renderer;
            // The support view is looked up by the grid's GUID string, and only a view marked as a
            // garden patch qualifies.
            if (r == null || !r.TryGetSupportView(grid.GUID.ToString(), out PieceView view)) return false;
            return Rules.IsGardenPatch(view.Data);
        }

        // How far the piece has to come down so that its lowest footprint cell rests on the ground under it.
        // A cell with no ground under it leaves the result incomplete.
        internal static float Drop(Grid grid, Vector2 origin, int rotation, GridItem prefab, GridItem self, out bool complete)
        {
            complete = true;
            if (!OnPatch(grid)) return 0f;
            // With a fractional origin, the probe points shift by the same offset as the item, so
            // the probes sample the ground under where the item actually sits.
            Vector3 offset = FreeFurnishingPlacement.HasFraction(origin) ? FreeFurnishingPlacement.FractionalOffset(grid, origin) : Vector3.zero;
            float drop = float.MinValue;
            // The rotation is normalized into 0–359 before the footprint is built: -90 gives ((-90
            // % 360) + 360) % 360 = 270.
            foreach (CoordinatePair pair in Coordinate.BuildCoordinateMatches(new Coordinate((int)origin.x, (int)origin.y), prefab.FootprintX, prefab.FootprintY, ((rotation % 360) + 360) % 360))
            {
                Tile t = grid.GetTile(pair.coord2);
                if (t == null) continue;
                Vector3 at = t.transform.position + offset;
                float floor;
                if (Ground(at, out floor))
                {
                    // The largest (least negative) gap wins. With floors 0.3 and 0.1 below their
                    // cells, the drop is -0.1, so the highest ground under the footprint stops the
                    // descent.
                    drop = Math.Max(drop, floor - at.y);
                }
                else
                {
                    complete = false;
                }
            }
            // If no cell found ground, the result is 0, so the item stays where it is.
            if (drop == float.MinValue) return 0f;
            // Clamping to zero means the item is only ever lowered, never raised.
            return Math.Min(0f, drop);
        }

        // Items whose ground was not found yet, with the number of refreshes tried so far.
        private static readonly Dictionary<long, int> Unsure = new();

        internal static void Apply(GridItem item, Grid grid, Vector2 origin, int rotation)
        {
            // The native object pointer serves as the key, so the same item matches across
            // separate managed wrappers.
            long id = item.Pointer.ToInt64();
            if (!OnPatch(grid))
            {
                Unsure.Remove(id);
                return;
            }
            // For a tabletop whose Lift succeeds and reports obstructions, the ground drop is
            // skipped and the item is no longer retried.
            if (Tabletop.IsTabletop(Tabletop.Id(item)) && Tabletop.Lift(grid, origin, rotation, item, item, out _, out List<GridItem> obstructions, out _) &&
                obstructions != null && obstructions.Count > 0) { Unsure.Remove(id); return; }
            float drop = Drop(grid, origin, rotation, item, item, out bool complete);
            if (drop < 0f)
                item.transform.position += Vector3.up * drop;
            if (complete) { Unsure.Remove(id); return; }
            // The count is set only on the first miss, so repeated Apply calls do not reset the
            // tries that Tick has counted.
            if (!Unsure.ContainsKey(id)) Unsure[id] = 0;
        }

        private static float _nextCheck;

        internal static void Tick()
        {
            // The check is throttled to once every two seconds of real time, and it skips all work
            // while nothing is pending.
            if (Unsure.Count == 0 || Time.realtimeSinceStartup < _nextCheck) return;
            _nextCheck = Time.realtimeSinceStartup + 2f;
            foreach (var obj in LiveFurnishings.Items)
            {
                GridItem item = obj?.TryCast<GridItem>();
                if (item == null) continue;
                long id = item.Pointer.ToInt64();
                if (!Unsure.TryGetValue(id, out int tries)) continue;
                // After ten tries, or once the item is uninitialized, destroyed or off a grid, the
                // item is dropped from Unsure.
                if (tries >= 10 || !item.Initialized || item.IsDestroyed || item.OwnerGrid == null)
                {
                    Unsure.Remove(id);
                    continue;
                }
                Unsure[id] = tries + 1;
                item.RefreshTransform();
            }
        }

        internal static void Clear()
        {
            Unsure.Clear();
            // Resetting the timer lets the next Tick run at once after new entries appear.
            _nextCheck = 0f;
        }

        // The height of the nearest ground below this point, skipping everything that is not ground and
        // anything the build renderer owns.
        private static bool Ground(Vector3 at, out float y)
        {
            y = 0f;
            BuildRenderer r = BuilderMod.Instance?.Renderer;
            // Each probe starts GroundTop (0.5) above the cell and reaches GroundProbe (3.2) down,
            // so ground between 0.5 above and 2.7 below the cell is found.
            foreach (var hit in Physics.RaycastAll(at + Vector3.up * GroundTop, Vector3.down, GroundProbe, ~0, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
            {
                if (PassThrough(hit.collider)) continue;
                // Unlike Aim, a collider owned by the renderer is skipped here rather than ending
                // the search.
                if (r?.Hit(hit.collider) != null) continue;
                y = hit.point.y;
                return true;
            }
            return false;
        }
    }
}
