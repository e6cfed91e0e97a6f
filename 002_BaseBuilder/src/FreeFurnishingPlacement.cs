/*
 * Moves the build ghost for grid, surface, tabletop and outdoor furnishings, letting a placement
 * land between tiles in free mode or on snapped spots in snap mode, with G toggling the mode in
 * Tick. The preview routines move the ghost, work out a grid origin (possibly fractional) and a
 * rotation, and set the handler's validity. They store the result in one shared Preview tied to a
 * handler pointer. Around creation, BeginPlace turns a valid stored preview into a thread-local
 * Scope that CreationCoordinates substitutes into the creation arguments, and EndPlace restores
 * the earlier scope. RestoreTransform later reapplies the fractional, tabletop and ground offsets
 * to a placed item.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Tiles;
using Grid = Il2CppScheduleOne.Tiles.Grid;

namespace BaseBuilder
{
    internal static partial class FreeFurnishingPlacement
    {
        /// <summary>
        /// Origin is in grid units and may be fractional. Rotation is in whole degrees and is set
        /// to 1 when no quarter turn could be found, which CoordinatesValid rejects. Handler is
        /// matched by its native Pointer.
        /// </summary>
        private sealed record Preview(BuildUpdate_Grid Handler, Grid Grid, Vector2 Origin, int Rotation,
            Vector3 OriginPoint, bool Tabletop = false);
        /// <summary>
        /// A default Scope has a null Grid, which CreationCoordinates treats as no override.
        /// </summary>
        internal readonly record struct Scope(Grid Grid, Vector2 Origin, int Rotation);

        /// <summary>
        /// One slot shared by all handlers; only the handler whose pointer matches can read it back
        /// through TryPlacement.
        /// </summary>
        private static Preview? _preview;
        /// <summary>
        /// ThreadStatic, so an override armed by BeginPlace only affects creation on the same
        /// thread; nested BeginPlace/EndPlace pairs restore the outer value.
        /// </summary>
        [ThreadStatic] private static Scope _placing;
        /// <summary>
        /// Native pointer of the single handler whose ghost mesh LowerModel has dropped, or 0 for
        /// none, so a later call can undo the drop for that handler only.
        /// </summary>
        private static long _lowered;

        /// <summary>
        /// Accepts finite origins within ±2048 on both axes and rotations that are whole quarter
        /// turns within ±3600 degrees; for example (10.5, -3.25) at 270 passes, while rotation 1 or
        /// 45 fails.
        /// </summary>
        internal static bool CoordinatesValid(Vector2 origin, int rotation)
        {
            return float.IsFinite(origin.x) && float.IsFinite(origin.y) &&
                Math.Abs(origin.x) <= 2048f && Math.Abs(origin.y) <= 2048f &&
                rotation is >= -3600 and <= 3600 && rotation % 90 == 0;
        }

        /// <summary>
        /// Compares each axis with its truncation toward zero using a 0.00001 tolerance; (4, 7) is
        /// whole, while (-2.5, 7) leaves -0.5 on x and returns true.
        /// </summary>
        internal static bool HasFraction(Vector2 origin)
        {
            return Math.Abs(origin.x - (int)origin.x) > 0.00001f || Math.Abs(origin.y - (int)origin.y) > 0.00001f;
        }

        /// <summary>
        /// A missing mod instance counts as snap mode.
        /// </summary>
        private static bool Enabled => BuilderMod.Instance?.FreePlacement == true;

        internal static void Clear()
        {
            _preview = null;
            _placing = default;
        }

        internal static void Tick()
        {
            var mod = BuilderMod.Instance;
            var bm = NetworkSingleton<BuildManager>.Instance;
            // Leaving build mode or losing the handler discards the preview, so a stale spot
            // cannot be reused by the next handler.
            if (bm == null || !bm.isBuilding || bm.currentBuildHandler == null)
            {
                _preview = null;
                return;
            }
            // A null mod also returns here because ControlsAvailable != true, which keeps the
            // later uses of mod from running on null.
            if (mod?.Active == true || mod?.ControlsAvailable != true || mod.InputBlocked) return;
            if (bm.currentBuildHandler.GetComponent<BuildUpdate_Grid>() == null &&
                bm.currentBuildHandler.GetComponent<BuildUpdate_Surface>() == null) return;
            if (Input.GetKeyDown(KeyCode.G))
            {
                mod.TogglePlacementMode();
                // Clearing the preview makes the next pass compute the spot under the new mode
                // instead of reusing the old one.
                _preview = null;
                mod.Notify(mod.FreePlacement ? "Free placement · G: Snap · Q/E: Rotate" : "Snap placement · G: Free · Q/E: Rotate",
                    4f);
            }
        }

        /// <summary>
        /// Finds the world-space step from the origin tile to its +x and +y neighbours. It prefers
        /// the forward neighbour, then the one behind, and otherwise falls back to the grid's own
        /// axis scaled by TileSize. On a wall grid, where the grid's up is nearly horizontal, the y
        /// fallback uses up instead of forward. It succeeds only when the tile exists, TileSize is
        /// finite and within (0, 4], and both steps are non-zero and nearly perpendicular, so
        /// callers can divide by their squared lengths.
        /// </summary>
        internal static bool TryBasis(Grid grid, Coordinate origin, out Vector3 x, out Vector3 y)
        {
            x = y = Vector3.zero;
            var tile = grid.GetTile(origin);
            if (tile == null) return false;
            var xForward = grid.GetTile(new Coordinate(origin.x + 1, origin.y));
            var xBehind = grid.GetTile(new Coordinate(origin.x - 1, origin.y));
            var yForward = grid.GetTile(new Coordinate(origin.x, origin.y + 1));
            var yBehind = grid.GetTile(new Coordinate(origin.x, origin.y - 1));
            var size = Grid.TileSize;
            if (!float.IsFinite(size) || size <= 0f || size > 4f) return false;
            var wall = Math.Abs(grid.transform.up.y) < 0.5f;
            x = xForward != null ? xForward.transform.position - tile.transform.position :
                xBehind != null ? tile.transform.position - xBehind.transform.position :
                grid.transform.right * size;
            y = yForward != null ? yForward.transform.position - tile.transform.position :
                yBehind != null ? tile.transform.position - yBehind.transform.position :
                (wall ? grid.transform.up : grid.transform.forward) * size;
            // A |dot| below 0.01 on the normalized steps keeps them within about 0.6 degrees of a
            // right angle; skewed neighbours fail here.
            return x.sqrMagnitude > 0.0001f && y.sqrMagnitude > 0.0001f && Math.Abs(Vector3.Dot(x.normalized, y.normalized)) < 0.01f;
        }

        /// <summary>
        /// Turns the fractional part of an origin into a world offset from its truncated tile. For
        /// example, origin (3.25, 5.5) with steps x = (0.5,0,0) and y = (0,0,0.5) gives 0.25·x +
        /// 0.5·y = (0.125, 0, 0.25). The result is zero when no basis exists at that tile.
        /// </summary>
        internal static Vector3 FractionalOffset(Grid grid, Vector2 origin)
        {
            return TryBasis(grid, new Coordinate((int)origin.x, (int)origin.y), out var x, out var y) ?
                x * (origin.x - (int)origin.x) + y * (origin.y - (int)origin.y) : Vector3.zero;
        }

        internal static bool TryOrigin(BuildUpdate_Grid handler, out Vector2 origin)
        {
            // Any exception from GetOriginCoordinate becomes a false result with a zero origin, so
            // callers can bail out.
            try { origin = handler.GetOriginCoordinate(); return true; }
            catch { origin = Vector2.zero; return false; }
        }

        /// <summary>
        /// Tabletop and outdoor items first try their own previews, which return true once they
        /// have decided the spot. In snap mode this method only adjusts the native ghost's height.
        /// In free mode it casts the camera ray onto the plane of the tile under the handler's
        /// origin, converts the hit into a fractional grid origin, moves the ghost there and stores
        /// the result for TryPlacement.
        /// </summary>
        internal static void PreviewGrid(BuildUpdate_Grid handler)
        {
            var isTabletop = Tabletop.IsTabletop(handler.ItemInstance?.ID ?? "");
            if (isTabletop)
            {
                // Resets lift left from a previous pass before the tabletop preview decides a new
                // one, so a failed tabletop aim doesn't leave the mesh raised.
                LiftModel(handler, 0f);
                if (TabletopPreview(handler)) return;
            }
            else if (BuilderMod.IsOutdoorFurniture(handler.ItemInstance?.ID ?? "") && PatchPreview(handler))
            {
                return;
            }
            if (!Enabled)
            {
                // Only this handler's preview is dropped; TryPlacement then returns false, and no
                // creation override is armed for it.
                if (_preview?.Handler.Pointer == handler.Pointer) _preview = null;
                if (isTabletop) LiftNativeGhost(handler);
                else LowerNativeGhost(handler);
                return;
            }
            var tile = handler.closestIntersection?.tile;
            var model = handler.GhostModel;
            var item = handler.BuildableItemClass;
            var footprint = item?.OriginFootprint;
            if (tile?.OwnerGrid == null || model == null || item == null || footprint == null)
            {
                _preview = null;
                return;
            }
            if (!TryOrigin(handler, out var origin))
            {
                _preview = null;
                // The ghost is shown invalid rather than keeping native validity for a spot this
                // method cannot compute.
                handler._validPosition = false;
                return;
            }
            var grid = tile.OwnerGrid;
            var coordinate = new Coordinate((int)origin.x, (int)origin.y);
            var tileAtOrigin = grid.GetTile(coordinate);
            if (tileAtOrigin == null)
            {
                _preview = null;
                handler._validPosition = false;
                return;
            }
            if (!TryBasis(grid, coordinate, out var xAxis, out var yAxis))
            {
                _preview = null;
                handler._validPosition = false;
                return;
            }
            var camera = PlayerSingleton<PlayerCamera>.Instance?.Camera;
            if (camera == null)
            {
                _preview = null;
                return;
            }
            // The plane normal comes from the two tile steps, so the plane follows the grid even
            // when it is tilted or on a wall.
            var normalV = Vector3.Cross(yAxis, xAxis);
            var normal = normalV.normalized;
            var plane = new Plane(normal, tileAtOrigin.transform.position);
            var ray = new Ray(camera.transform.position, camera.transform.forward);
            // A miss, a hit behind the camera or a hit beyond the handler's detection range all
            // mark the ghost invalid.
            if (!plane.Raycast(ray, out var distance) || distance < 0f || distance > handler.detectionRange)
            {
                _preview = null;
                handler._validPosition = false;
                return;
            }
            var point = ray.GetPoint(distance);
            var local = point - tileAtOrigin.transform.position;
            // Projects the hit onto each step and divides by the step's squared length to get tile
            // units. With x = (0.5,0,0) and local = (0.3,0,0.1), the x part is 0.15 / 0.25 = 0.6,
            // so origin column 4 becomes 4.6.
            var off = new Vector2((int)origin.x + Vector3.Dot(local, xAxis) / xAxis.sqrMagnitude,
                (int)origin.y + Vector3.Dot(local, yAxis) / yAxis.sqrMagnitude);
            // Shifts the whole ghost so its origin footprint sits exactly on the hit point rather
            // than on a tile centre.
            model.transform.position += point - footprint.transform.position;
            var buildPoint = item.BuildPoint;
            // Signed angle in whole degrees from the tile's forward to the build point's forward,
            // measured about the tile's up; without a build point it is 1, which CoordinatesValid
            // rejects.
            var rotation = buildPoint != null ? Mathf.RoundToInt(
                Vector3.SignedAngle(tile.transform.forward, buildPoint.forward, tile.transform.up)) : 1;
            List<GridItem>? shelves;
            string message;
            // Tabletop items rise only for quarter-turn rotations with a successful, non-zero
            // lift; other items may drop to follow lower ground.
            if (isTabletop && rotation % 90 == 0 && Tabletop.Lift(grid, off, rotation, item, null,
                out var lift, out shelves, out message) && lift != 0f)
            {
                LiftModel(handler, lift);
            }
            else if (!isTabletop)
            {
                LowerModel(handler, grid, off, rotation);
            }
            // The preview is stored before validity is decided, so TryPlacement can still return
            // the spot and explain why it fails.
            _preview = new Preview(handler, grid, off, rotation, footprint.transform.position, isTabletop);
            handler._validPosition = CoordinatesValid(off, rotation) &&
                NativeFurnishingAuthority.ValidateGrid(handler.ItemInstance, grid, off, rotation, null, out message, true);
            handler.UpdateMaterials();
        }

        /// <summary>
        /// The spot this class's preview chose for the handler, when it chose one: true then,
        /// with the reason empty only while the spot is still valid.
        /// </summary>
        internal static bool TryPlacement(BuildUpdate_Grid handler, out Grid? grid, out Vector2 origin, out int rotation,
            out string message)
        {
            grid = null;
            origin = Vector2.zero;
            rotation = 0;
            message = "";
            var preview = _preview;
            // The pointer comparison ties the stored spot to the exact native handler; any other
            // handler gets false.
            if (preview == null || preview.Handler.Pointer != handler.Pointer) return false;
            grid = preview.Grid;
            origin = preview.Origin;
            rotation = preview.Rotation;
            // Checked in order: out-of-range origin or non-quarter rotation first, then the native
            // validator's reason, with fallback text when it rejects without giving one.
            if (!CoordinatesValid(origin, rotation))
                message = "Aim the furnishing where it fits on the floor.";
            else if (!NativeFurnishingAuthority.ValidateGrid(handler.ItemInstance, grid, origin, rotation, null, out message, true) &&
                message.Length == 0)
                message = "The furniture doesn't fit here.";
            return true;
        }

        /// <summary>
        /// Arms this thread's creation override with the stored spot only when TryPlacement finds
        /// it valid (empty message), and clears it otherwise. The returned previous scope must go
        /// back to EndPlace after creation, so a finished or failed placement leaves no override
        /// behind.
        /// </summary>
        internal static Scope BeginPlace(BuildUpdate_Grid handler)
        {
            var old = _placing;
            if (TryPlacement(handler, out var grid, out var off, out var rotation, out var message) &&
                grid != null && message.Length == 0)
            {
                _placing = new Scope(grid, off, rotation);
            }
            else _placing = default;
            return old;
        }

        internal static void EndPlace(Scope old) => _placing = old;

        /// <summary>
        /// While a scope with a grid is armed, its values replace the caller's; otherwise the
        /// arguments pass through unchanged.
        /// </summary>
        internal static void CreationCoordinates(ref Grid? grid, ref Vector2 origin, ref int rotation)
        {
            if (_placing.Grid != null)
            {
                grid = _placing.Grid;
                origin = _placing.Origin;
                rotation = _placing.Rotation;
            }
        }

        /// <summary>
        /// Rebuilds a placed item's position from its stored origin. The fractional offset is added
        /// to the current position only for a fractional, valid origin, and then the tabletop and
        /// ground adjustments run in that order. An item with no owner grid is left untouched.
        /// </summary>
        internal static void RestoreTransform(GridItem item)
        {
            var grid = item.OwnerGrid;
            var origin = item._originCoordinate;
            if (grid == null) return;
            if (HasFraction(origin) && CoordinatesValid(origin, item._rotation))
                item.transform.position += FractionalOffset(grid, origin);
            Tabletop.Apply(item, grid, origin, item._rotation);
            GroundFollow.Apply(item, grid, origin, item._rotation);
        }

        /// <summary>
        /// Snaps a tabletop item to the best whole tile on the aimed surface. It returns false when
        /// no surface or tile is found, so PreviewGrid falls back to its other paths, and true once
        /// it has decided, even if the spot is invalid. A valid spot needs the blocker check on the
        /// same grid, at least one support from Tabletop.Lift and the native validator.
        /// </summary>
        private static bool TabletopPreview(BuildUpdate_Grid handler)
        {
            var model = handler.GhostModel;
            var item = handler.BuildableItemClass;
            var footprint = item?.OriginFootprint;
            var camera = PlayerSingleton<PlayerCamera>.Instance?.Camera;
            if (model == null || item == null || footprint == null || camera == null) return false;
            if (!Tabletop.Aim(camera.transform.position, camera.transform.forward, handler.detectionRange,
                model.transform, out var surface, out var hit)) return false;
            var grid = surface.OwnerGrid;
            if (grid == null || !Tabletop.TileUnder(surface, hit, out var start)) return false;
            var tile = grid.GetTile(start);
            var buildPoint = item.BuildPoint;
            if (tile == null || buildPoint == null) return false;
            var rotation = Mathf.RoundToInt(Vector3.SignedAngle(tile.transform.forward, buildPoint.forward,
                tile.transform.up));
            // A rotation that is not a quarter turn cannot be placed; returning true keeps the
            // generic path from retrying it.
            if (rotation % 90 != 0)
            {
                handler._validPosition = false;
                handler.UpdateMaterials();
                _preview = null;
                return true;
            }
            if (!Tabletop.BestOrigin(grid, start, hit, item, rotation, out var bestTile))
            {
                handler._validPosition = false;
                handler.UpdateMaterials();
                _preview = null;
                return true;
            }
            var off = new Vector2(bestTile.x, bestTile.y);
            var tileAtOrigin = grid.GetTile(bestTile);
            model.transform.position += tileAtOrigin.transform.position - footprint.transform.position;
            var blockerCheckFinished = false;
            // An exception in these checks is reported once and leaves blockerCheckFinished false,
            // so the spot shows as invalid.
            try
            {
                // Footprint detectors, including inactive ones, are refreshed first so the
                // handler's own check sees the ghost at its new spot.
                foreach (var footprintTile in item.GetComponentsInChildren<FootprintTile>(true))
                    footprintTile.tileDetector?.CheckIntersections(true);
                handler.CheckIntersections();
                // Repeating the relative move does nothing if the ghost stayed put and realigns it
                // if the handler's check moved it.
                model.transform.position += tileAtOrigin.transform.position - footprint.transform.position;
                blockerCheckFinished = handler.closestIntersection?.tile?.OwnerGrid?.Pointer ==
                    grid.Pointer;
            }
            catch (Exception ex) { QuietFailure.Once("Finding the floor under a table top", ex); }
            float lift;
            List<GridItem>? shelves;
            string message;
            // A failed lift leaves the mesh at its native height, since lift is 0.
            lift = Tabletop.Lift(grid, off, rotation, item, null, out var tableLift, out shelves,
                out message) ? tableLift : 0f;
            var valid = blockerCheckFinished && shelves != null && shelves.Count > 0 &&
                NativeFurnishingAuthority.ValidateGrid(handler.ItemInstance, grid, off, rotation, null,
                out message, true);
            // LiftModel moves only the inner mesh, so the ghost position stored in the preview
            // stays tile-aligned.
            LiftModel(handler, lift);
            _preview = new Preview(handler, grid, off, rotation, model.transform.position, true);
            handler._validPosition = valid;
            handler.UpdateMaterials();
            return true;
        }

        /// <summary>
        /// In snap mode, raises the native tabletop ghost to the height Tabletop.Lift gives for the
        /// handler's own origin and rotation, and leaves validity to native code. A missing piece
        /// or a non-quarter rotation keeps the zero lift that PreviewGrid already set.
        /// </summary>
        private static void LiftNativeGhost(BuildUpdate_Grid handler)
        {
            var tile = handler.closestIntersection?.tile;
            var model = handler.GhostModel;
            var item = handler.BuildableItemClass;
            var buildPoint = item?.BuildPoint;
            if (tile?.OwnerGrid == null || model == null || item == null || buildPoint == null ||
                !TryOrigin(handler, out var origin)) return;
            var rotation = Mathf.RoundToInt(Vector3.SignedAngle(tile.transform.forward, buildPoint.forward,
                tile.transform.up));
            if (rotation % 90 != 0) return;
            if (Tabletop.Lift(tile.OwnerGrid, origin, rotation, item, null, out var lift,
                out _, out _) && lift != 0f)
                LiftModel(handler, lift);
        }

        /// <summary>
        /// Places outdoor furniture on ground found by GroundFollow.Aim. Free mode projects the hit
        /// onto the tile steps for a fractional origin, while snap mode takes Tabletop.BestOrigin's
        /// whole tile. If either fails, rotation becomes 1 so the spot is rejected. True is
        /// returned whenever a ground tile was found.
        /// </summary>
        private static bool PatchPreview(BuildUpdate_Grid handler)
        {
            var model = handler.GhostModel;
            var item = handler.BuildableItemClass;
            var footprint = item?.OriginFootprint;
            var camera = PlayerSingleton<PlayerCamera>.Instance?.Camera;
            var buildPoint = item?.BuildPoint;
            if (model == null || item == null || footprint == null || camera == null || buildPoint == null) return false;
            if (!GroundFollow.Aim(camera.transform.position, camera.transform.forward,
                handler.detectionRange, out var hit, out var surface, out var start)) return false;
            var tile = surface.GetTile(start);
            if (tile == null) return false;
            var rotation = Mathf.RoundToInt(Vector3.SignedAngle(tile.transform.forward, buildPoint.forward,
                tile.transform.up));
            var off = new Vector2(start.x, start.y);
            if (rotation % 90 == 0 && Enabled)
            {
                if (!TryBasis(surface, start, out var xAxis, out var yAxis)) rotation = 1;
                else
                {
                    // Uses the hit's x and z at the tile's height, so slope under the hit does not
                    // shift the origin along the grid.
                    var relative = new Vector3(hit.x, tile.transform.position.y, hit.z) - tile.transform.position;
                    off = new Vector2(
                        start.x + Vector3.Dot(relative, xAxis) / xAxis.sqrMagnitude,
                        start.y + Vector3.Dot(relative, yAxis) / yAxis.sqrMagnitude);
                }
            }
            else if (rotation % 90 == 0)
            {
                if (!Tabletop.BestOrigin(surface, start, hit, item, rotation, out var bestPatch)) rotation = 1;
                else off = new Vector2(bestPatch.x, bestPatch.y);
            }
            // A non-quarter rotation skips the tile lookup, which sends it to the invalid branch
            // below.
            var baseTile = rotation % 90 == 0
                ? surface.GetTile(new Coordinate((int)off.x, (int)off.y)) : null;
            if (baseTile == null || !CoordinatesValid(off, rotation))
            {
                handler._validPosition = false;
                handler.UpdateMaterials();
                _preview = null;
                return true;
            }
            // Target is the whole tile's position plus the world offset of any fraction; for
            // example, off (2.5, 3) sits half a step along x from tile (2, 3).
            var supportedPoint = baseTile.transform.position +
                (HasFraction(off) ? FractionalOffset(surface, off) : Vector3.zero);
            model.transform.position += supportedPoint - footprint.transform.position;
            // Same refresh-and-realign sequence as the tabletop preview; here the handler's
            // closest hit must be on the ground grid.
            var blockerCheckFinished = false;
            try
            {
                foreach (var footprintTile in item.GetComponentsInChildren<FootprintTile>(true))
                    footprintTile.tileDetector?.CheckIntersections(true);
                handler.CheckIntersections();
                model.transform.position += supportedPoint - footprint.transform.position;
                blockerCheckFinished = handler.closestIntersection?.tile?.OwnerGrid?.Pointer ==
                    surface.Pointer;
            }
            catch (Exception ex) { QuietFailure.Once("Finding a garden patch's squares above uneven ground", ex); }
            var valid = blockerCheckFinished && NativeFurnishingAuthority.ValidateGrid(handler.ItemInstance,
                surface, off, rotation, null, out _, true);
            // Runs for valid and invalid spots alike, so the mesh follows the ground either way.
            LowerModel(handler, surface, off, rotation);
            _preview = new Preview(handler, surface, off, rotation, model.transform.position);
            handler._validPosition = valid;
            handler.UpdateMaterials();
            return true;
        }

        /// <summary>
        /// Snap-mode ground following for the native ghost. Without a usable hit, it only undoes a
        /// drop this handler made earlier, passing a null grid so LowerModel computes lift 0.
        /// </summary>
        private static void LowerNativeGhost(BuildUpdate_Grid handler)
        {
            var tile = handler.closestIntersection?.tile;
            var buildPoint = handler.BuildableItemClass?.BuildPoint;
            if (tile?.OwnerGrid == null || buildPoint == null || !TryOrigin(handler, out var origin))
            {
                if (_lowered == handler.Pointer.ToInt64())
                    LowerModel(handler, null!, Vector2.zero, 0);
                return;
            }
            LowerModel(handler, tile.OwnerGrid, origin, Mathf.RoundToInt(Vector3.SignedAngle(
                tile.transform.forward, buildPoint.forward, tile.transform.up)));
        }

        /// <summary>
        /// Only downward corrections apply: a negative GroundFollow.Drop value lowers the mesh and
        /// records the handler in _lowered. Zero or positive resets the mesh only if this handler
        /// was the one lowered. Because only one pointer is tracked, lowering a second handler
        /// replaces the first.
        /// </summary>
        private static void LowerModel(BuildUpdate_Grid handler, Grid? grid, Vector2 origin, int rotation)
        {
            var lift = grid != null && handler.BuildableItemClass != null && rotation % 90 == 0
                ? GroundFollow.Drop(grid, origin, rotation, handler.BuildableItemClass, null, out _) : 0f;
            var pointer = handler.Pointer.ToInt64();
            if (lift < 0f)
            {
                LiftModel(handler, lift);
                _lowered = pointer;
            }
            else if (_lowered == pointer)
            {
                LiftModel(handler, 0f);
                _lowered = 0;
            }
        }

        /// <summary>
        /// Sets the ghost's "Furniture model" child to the built prefab's own local offset plus
        /// lift world units of up, converted into ghost-local space so the ghost's rotation and
        /// scale are honoured. A lift of 0 restores the prefab offset, and nothing happens unless
        /// both children exist.
        /// </summary>
        private static void LiftModel(BuildUpdate_Grid handler, float lift)
        {
            var ghost = handler.GhostModel?.transform;
            var mesh = ghost?.Find("Furniture model");
            var definition = handler.ItemInstance?.Definition?.TryCast<BuildableItemDefinition>();
            var native = definition?.BuiltItem?.transform.Find("Furniture model");
            if (mesh == null || native == null) return;
            var offset = native.localPosition + ghost.InverseTransformVector(Vector3.up * lift);
            // Skips writes within 0.0001 units of the current offset, since a squared distance of
            // 1e-8 is a distance of 1e-4.
            if ((mesh.localPosition - offset).sqrMagnitude > 0.00000001f) mesh.localPosition = offset;
        }

        /// <summary>
        /// Ceiling items go to CeilingPlacement with a snap flag of !Enabled. For other items, snap
        /// mode rounds the ghost's position relative to the surface along the ghost's own right and
        /// up axes with PlacementGeometry.Snap at 0.25, and both modes then let
        /// WallItemDepth.Settle set the depth.
        /// </summary>
        internal static void PreviewSurface(BuildUpdate_Surface handler)
        {
            if (FurnitureCatalog.IsCeiling(handler.ItemInstance?.ID ?? ""))
            {
                CeilingPlacement.Preview(handler, !Enabled);
                return;
            }
            // Only ghosts that the native handler already marks valid on a hovered surface are
            // adjusted; otherwise the native state stands.
            if (!handler.validPosition || handler.hoveredValidSurface == null || handler.GhostModel == null) return;
            var surface = handler.hoveredValidSurface;
            var transform = handler.GhostModel.transform;
            var oldPosition = transform.position;
            if (!Enabled)
            {
                var right = transform.right;
                var up = transform.up;
                var local = transform.position - surface.transform.position;
                var x = Vector3.Dot(local, right);
                var y = Vector3.Dot(local, up);
                transform.position += right * (PlacementGeometry.Snap(x, 0.25f) - x) +
                    up * (PlacementGeometry.Snap(y, 0.25f) - y);
            }
            var definition = handler.ItemInstance?.Definition?.TryCast<BuildableItemDefinition>();
            transform.position = WallItemDepth.Settle(surface,
                definition?.BuiltItem?.TryCast<SurfaceItem>(), transform.position, transform.rotation);
            var delta = transform.position - oldPosition;
            // In free mode, a ghost that did not move keeps its native validity.
            if (Enabled && delta.sqrMagnitude < 0.0000000001f) return;
            // Snap mode validates at the position before snapping and settling, while free mode
            // validates where the ghost ended up; both are converted into surface-local position
            // and rotation.
            var validityPosition = Enabled ? transform.position : oldPosition;
            handler.validPosition = NativeFurnishingAuthority.ValidateSurface(handler.ItemInstance,
                surface, surface.transform.InverseTransformPoint(validityPosition),
                Quaternion.Inverse(surface.transform.rotation) * transform.rotation,
                null, out _, true);
            handler.UpdateMaterials();
        }
    }
}
