/*
 * Keeps the renderer's paint resources and the native furnishing grids that sit behind custom
 * floors. Paint meshes are cached per source mesh and paint materials per pattern and colour key,
 * and ReleaseUnusedPaint destroys the entries the world no longer uses. EnsureGrids finds the game
 * Property for each floor that lacks a grid and builds an 8 by 8 Grid from a tile cloned off an
 * existing scene grid, backing off after a failure. GridsReady, RestoreGridRegistration and
 * RemoveView keep the GUID registrations of those grids and surfaces in step. Item visibility,
 * collider toggling and hit tests map native objects back to piece views through caches keyed by
 * pointer, GUID or GameObject name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Il2Cpp;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Tiles;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using IGUIDRegisterable = Il2CppScheduleOne.IGUIDRegisterable;
using Object = UnityEngine.Object;

namespace BaseBuilder
{
    // ── Renderer ─────────────────────────────────────────────────────────
    internal sealed partial class BuildRenderer : IDisposable
    {
        /// <summary>Copy of a mesh with world-planar UVs. Each copy maps back
        /// to its source mesh.</summary>
        private Mesh PaintMesh(Mesh source)
        {
            // A cache hit returns the same copy, so each source mesh is copied and remapped only
            // once.
            if (_paintMeshes.TryGetValue(source, out Mesh mesh)) return mesh;
            mesh = Object.Instantiate(source);
            mesh.name = source.name + " paint mapping";
            mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Il2CppStructArray<Vector3> vertices = mesh.vertices;
            Il2CppStructArray<Vector3> normals = mesh.normals;
            Vector2[] uv = new Vector2[vertices.Length];
            for (int index = 0; index < uv.Length; index++)
            {
                Vector3 vertex = vertices[index], normal = normals[index];
                // Each vertex is projected along its dominant normal axis in mesh space, scaled by
                // .5. For example, a top-facing vertex at (2, 0, 4) gets UV (1, 2), so the texture
                // repeats every 2 mesh units before any material tiling.
                uv[index] = Math.Abs(normal.y) > .7f ? new Vector2(vertex.x, vertex.z) * .5f
                    : Math.Abs(normal.x) > .7f ? new Vector2(vertex.z, vertex.y) * .5f
                    : new Vector2(vertex.x, vertex.y) * .5f;
            }
            mesh.uv = uv;
            // Tangents depend on the UVs, and the normal map set in PaintMaterial needs tangents
            // that match the new mapping.
            mesh.RecalculateTangents();
            _paintMeshes[source] = mesh;
            // Reverse entry from copy to source, so a painted mesh can be mapped back to the mesh
            // it replaced.
            _originalMeshes[mesh] = source;
            return mesh;
        }
        private Material PaintMaterial(PaintPattern pattern, string hex)
        {
            // One material per pattern and colour pair. The same key indexes _paintTextures, which
            // lets ReleaseUnusedPaint drop both together.
            var key = PaintResourceKeys.Key(pattern, hex);
            if (_paintMaterials.TryGetValue(key, out Material cached)) return cached;
            ColorUtility.TryParseHtmlString("#" + hex, out Color colour);
            // Falls back to the built-in Standard shader when the URP Lit shader cannot be found.
            var mat = MakeMaterial(Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard"),
                "BaseBuilder paint " + pattern + " " + hex, Color.white);
            // Artwork patterns use the shared wallpaper texture and their own scale. The texture
            // is not put in _paintTextures, so releasing the material never destroys the shared
            // art.
            if (WallpaperAssets.IsArtwork(pattern))
            {
                Texture2D art = WallpaperAssets.Get(pattern);
                float scale = Wallpapers.TextureScale(pattern);
                mat.mainTexture = art;
                if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", art);
                mat.mainTextureScale = new(scale, scale);
                // The scale is set both on the generic main texture and on _BaseMap, which the URP
                // Lit shader reads, when the shader has that property.
                if (mat.HasProperty("_BaseMap")) mat.SetTextureScale("_BaseMap", new(scale, scale));
                _paintMaterials[key] = mat;
                return mat;
            }
            // Trim is the paint colour moved 65% of the way toward cream. Black (0, 0, 0) gives
            // (.624, .598, .52).
            Color trim = Color.Lerp(colour, new(.96f, .92f, .8f), .65f);
            SurfaceTextures.Image image = SurfaceTextures.Finish(pattern,
                (colour.r, colour.g, colour.b), (trim.r, trim.g, trim.b));
            // Each pattern and colour pair gets its own colour texture. The grain below is
            // uploaded from the same image with both flags set.
            Texture2D texture = Upload(image, false, false);
            texture.name = "BaseBuilder " + pattern;
            // Grain is cached by pattern alone, so every colour of a pattern shares one normal
            // map, and ReleaseUnusedPaint does not release it.
            if (!_paintGrains.TryGetValue(pattern, out Texture2D grain))
            {
                grain = Upload(image, true, true);
                grain.name = "BaseBuilder " + pattern + " grain";
                _paintGrains[pattern] = grain;
            }
            mat.mainTexture = texture;
            if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", texture);
            if (mat.HasProperty("_BumpMap"))
            {
                mat.SetTexture("_BumpMap", grain); mat.SetFloat("_BumpScale", 1); mat.EnableKeyword("_NORMALMAP");
            }
            // Only the solid pattern gets this lower smoothness. Other patterns keep the shader's
            // value.
            if (pattern == PaintPattern.Solid && mat.HasProperty("_Smoothness"))
                mat.SetFloat("_Smoothness", .22f);
            // Generated patterns tile four times across the planar UVs from PaintMesh.
            mat.mainTextureScale = new(4, 4);
            if (mat.HasProperty("_BaseMap")) mat.SetTextureScale("_BaseMap", new(4, 4));
            // Stored so ReleaseUnusedPaint can destroy the texture together with its material.
            _paintTextures[key] = texture;
            _paintMaterials[key] = mat;
            return mat;
        }
        private void ReleaseUnusedPaint(World world)
        {
            // UnusedToRelease compares the cached keys with the keys still painted somewhere in
            // the world.
            foreach ((PaintPattern pattern, string hex) in PaintResourceKeys.UnusedToRelease(_paintMaterials.Keys, PaintResourceKeys.Live(world)))
            {
                if (_paintMaterials.Remove((pattern, hex), out Material mat))
                {
                    // The material and texture are taken out of the renderer's general collections
                    // before they are destroyed, so those collections hold no destroyed object.
                    _materials.Remove(mat);
                    Object.Destroy(mat);
                }
                if (_paintTextures.Remove((pattern, hex), out Texture2D tex))
                {
                    _textures.Remove(tex);
                    Object.Destroy(tex);
                }
            }
        }

        // ── Model / material access for the design panel ──────────────────
        /// <summary>A complete visual model of a kind/style. Caller owns the
        /// instance and disposes it when done. The driveway is built at half
        /// size.</summary>
        internal GameObject Model(PieceKind kind, BuildStyle style)
        {
            // Initialize runs first, as in Design, so the resources Create relies on are in place.
            Initialize();
            // The driveway model is made at .5 scale. Every other kind is made at full size.
            return Create(kind, style, true,
                kind == PieceKind.Driveway ? .5f : 1f, null, false);
        }

        /// <summary>The exact material the design panel renders a swatch of.</summary>
        internal Material Design(WallMat mat, BuildStyle style)
        {
            Initialize();
            return DesignMaterial(mat, style);
        }

        /// <summary>Gives floors that need one a registered furnishing grid, then
        /// rebuilds the continuous floor grid.</summary>
        public void EnsureGrids(World world)
        {
            // The whole pass, including the continuous floor rebuild, is skipped while furnishing
            // is off or a failure backoff has not run out.
            if (!FurnishingEnabled || Time.realtimeSinceStartup < _gridRetryAt)
                return;
            Dictionary<string, Property> properties = null;
            Grid donor = null;
            bool donorSelected = false;
            // Copied to an array first, because the loop assigns view.Grid on the very views this
            // query filters.
            PieceView[] forRetry = Views.Values.Where(v => Rules.HasFloorGrid(v.Data) && v.Grid == null).ToArray();
            for (int viewIndex = 0; viewIndex < forRetry.Length; viewIndex++)
            {
                PieceView view = forRetry[viewIndex];
                Anchor a = world.Anchors.FirstOrDefault(x => x.Id == view.Data.AnchorId);
                if (a == null || string.IsNullOrEmpty(a.PropertyCode)) continue;
                // Property lookup is built lazily, at most once per call. Only valid scene
                // properties with a code are included, and the first property of each duplicate
                // code wins.
                properties ??= Resources.FindObjectsOfTypeAll<Property>()
                    .Where(p => p != null && p.gameObject.scene.IsValid() && !string.IsNullOrEmpty(p.PropertyCode))
                    .GroupBy(p => p.PropertyCode).ToDictionary(g => g.Key, g => g.First());
                if (!properties.TryGetValue(a.PropertyCode, out Property property)) continue;
                // The donor search runs at most once per call. With no donor, no floor can get a
                // grid, so the loop stops.
                if (!donorSelected)
                {
                    donor = GridDonor();
                    donorSelected = true;
                }
                if (donor == null) break;
                try
                {
                    view.Grid = CreateGrid(view, property, donor);
                    if (view.Grid != null)
                        view.GridColliders = view.Grid.GetComponentsInChildren<Collider>(true);
                }
                catch (Exception e)
                {
                    NativeGridFailed = true;
                    // Backoff doubles from 5 seconds up to 60: 5, 10, 20, 40, 60, 60 and so on.
                    _gridBackoff = _gridBackoff <= 0 ? 5 : Math.Min(60, _gridBackoff * 2);
                    _gridRetryAt = Time.realtimeSinceStartup + _gridBackoff;
                    MelonLogger.Warning($"Build-A-Base: native furnishing grid unavailable; retrying in {_gridBackoff:0} s: {e.Message}");
                    // One failure ends this pass. The remaining floors wait for the retry time.
                    break;
                }
            }
            // The failure state clears only when no backoff is pending and no floor that needs a
            // grid still lacks one.
            if (Time.realtimeSinceStartup >= _gridRetryAt &&
                !Views.Values.Any(v => Rules.HasFloorGrid(v.Data) && v.Grid == null))
            {
                NativeGridFailed = false;
                _gridBackoff = 0;
            }
            ContinuousFloorGrid.Rebuild(this, world);
        }

        /// <summary>
        /// Maps a ceiling surface id to the piece that owns it. TryGetSupportView falls back to
        /// this map.
        /// </summary>
        internal void NoteCeiling(string surfaceId, string pieceId) => _ceilings[surfaceId] = pieceId;

        /// <summary>Reports whether support is a designed wall face and exposes its saved build parameters.</summary>
        internal bool WallFace(string support, out PieceKind kind, out BuildStyle style, out WallVariant variant)
        {
            // The out values get defaults because they must be assigned even when false is
            // returned.
            kind = PieceKind.Floor; style = BuildStyle.Timber; variant = WallVariant.Plain;
            // A designed wall face needs a live root, a kind that WallLayout designs, and a child
            // named "Structure surface".
            if (support == null || !Views.TryGetValue(support, out PieceView view) || view.Root == null ||
                !WallLayout.Designed(view.Data.Kind) || view.Root.transform.Find("Structure surface") == null) return false;
            kind = view.Data.Kind;
            style = view.Data.Style;
            variant = view.Variant;
            return true;
        }
        internal bool TryGetSupportView(string support, out PieceView view)
        {
            view = null;
            if (support == null) return false;
            if (Views.TryGetValue(support, out view)) return true;
            // Ceiling surface ids are not view keys, so they resolve through _ceilings to the
            // owning piece's view.
            return _ceilings.TryGetValue(support, out string piece) && Views.TryGetValue(piece, out view);
        }

        /// <summary>Re-registers piece surfaces and grids that are missing from the GUID registry.</summary>
        internal void RestoreGridRegistration()
        {
            foreach (var view in Views.Values)
            {
                // A surface is registered against the piece root, while a grid is registered
                // against its own GameObject.
                if (view.Surface != null && !GUIDManager.IsGUIDAlreadyRegistered(view.Surface.GUID))
                    GUIDManager.RegisterObject(view.Surface.Cast<IGUIDRegisterable>(), view.Root);
                if (view.Grid != null && !GUIDManager.IsGUIDAlreadyRegistered(view.Grid.GUID))
                    GUIDManager.RegisterObject(view.Grid.Cast<IGUIDRegisterable>(), view.Grid.gameObject);
            }
        }
        /// <summary>True when every floor of the world has its registered furnishing grid, so
        /// the furniture standing on it can be saved.</summary>
        internal bool GridsReady(World world, out string problem)
        {
            problem = "";
            // With furnishing off, saving never waits on grids, and problem stays empty.
            if (!FurnishingEnabled) return true;
            foreach (Piece piece in world.Pieces.Where(Rules.HasFloorGrid))
            {
                // The first floor with a missing or unregistered grid ends the check, and its
                // message becomes the problem.
                if (!Views.TryGetValue(piece.Id, out PieceView view) || view.Grid == null)
                    problem = NativeGridFailed ? "the game's furnishing grid could not be copied" : $"a {piece.Kind} has no furnishing grid yet";
                else if (!GUIDManager.IsGUIDAlreadyRegistered(view.Grid.GUID))
                    problem = $"a {piece.Kind}'s furnishing grid is not registered";
                if (problem.Length > 0) return false;
            }
            return true;
        }

        /// <summary>A custom floor's tile colliders are on only while the game is placing
        /// furniture, so the invisible tiles block nothing else.</summary>
        internal void RefreshFurnishingColliders(Grid grid)
        {
            if (grid == null) return;
            // Whether the game is placing furniture, and the lookup from grid to view, are checked
            // once a frame; the lookup is rebuilt when the number of floors with a grid changed.
            if (_gridFrame != Time.frameCount)
            {
                _gridFrame = Time.frameCount;
                _gridBuilding = Il2CppScheduleOne.DevUtilities.NetworkSingleton<BuildManager>.Instance?.isBuilding == true;
                int count = Views.Values.Count(v => v.Grid != null);
                if (count != _gridViewCount)
                {
                    _gridViewCount = count;
                    _gridViews.Clear();
                    // Keyed by native pointer, because grids arrive here as fresh managed
                    // wrappers.
                    foreach (PieceView v in Views.Values) if (v.Grid != null) _gridViews[v.Grid.Pointer] = v;
                }
            }
            if (!_gridViews.TryGetValue(grid.Pointer, out PieceView view)) return;
            // The colliders are touched only when this grid's recorded state differs from the
            // current building state.
            if (_gridCollidersOn.TryGetValue(grid.Pointer, out bool was) && was == _gridBuilding) return;
            _gridCollidersOn[grid.Pointer] = _gridBuilding;
            foreach (Collider c in view.GridColliders) if (c != null) c.enabled = _gridBuilding;
        }

        private static Grid GridDonor()
        {
            // The first scene grid that has tiles and is not one of the BB grids made here becomes
            // the donor. Excluding the BB grids means clones copy a game grid.
            foreach (Grid g in Resources.FindObjectsOfTypeAll<Grid>())
                if (g != null && g.gameObject.scene.IsValid() && g.Tiles != null && g.Tiles.Count > 0 &&
                    !g.gameObject.name.StartsWith("BB grid")) return g;
            return null;
        }
        private static Grid CreateGrid(PieceView view, Property property, Grid sample)
        {
            // Only the donor's first tile is used, as a template that is cloned 64 times.
            Tile tile = sample.Tiles[0];
            GameObject go = new("BB grid " + view.Data.Id);
            // Kept inactive while the Grid component is added and its fields are set. Unity delays
            // Awake on an inactive object until it is activated.
            go.SetActive(false);
            go.transform.SetParent(property.Container != null ? property.Container.transform : sample.transform.parent, false);
            // A donor whose up axis is not vertical lays its tiles in its local XY plane. The new
            // grid is rolled ±90° about X to match, with the sign taken from the donor's forward
            // direction. Otherwise the tiles use the XZ plane.
            bool floor = Math.Abs(sample.transform.up.y) < .5f;
            float wallRoll = sample.transform.forward.y < 0 ? 90f : -90f;
            go.transform.rotation = view.Root.transform.rotation *
                (floor ? Quaternion.Euler(wallRoll, 0, 0) : Quaternion.identity);
            Vector3 normal = floor ? go.transform.up : go.transform.forward;
            // Tile centres span 0 to 3.5 in steps of .5, so subtracting 1.75 along both tile axes
            // centres the 8 by 8 grid on the piece root.
            go.transform.position = view.Root.transform.position - go.transform.right * 1.75f - normal * 1.75f;
            Grid grid = null;
            try
            {
                grid = go.AddComponent<Grid>();
                // The grid GUID is the piece id, which lets SupportRoot and Hit map the grid back
                // to its view. An id that cannot parse as a Guid throws and takes the catch path.
                grid._guid = view.Data.Id;
                grid._parentProperty = property;
                go.SetActive(true);
                grid.SetGUID(new Il2CppSystem.Guid(view.Data.Id));
                if (!property.Grids.Contains(grid)) property.Grids.Add(grid);
                if (!GUIDManager.IsGUIDAlreadyRegistered(grid.GUID))
                    GUIDManager.RegisterObject(grid.Cast<IGUIDRegisterable>(), go);
                // Deactivated again while the tiles are cloned and initialised.
                go.SetActive(false);
                for (int y = 0; y < 8; y++)
                    for (int x = 0; x < 8; x++)
                {
                    // The clone starts inactive. Its occupant lists and events are reset so it
                    // shares nothing with the donor tile.
                    GameObject cg = Object.Instantiate(tile.gameObject, go.transform, false);
                    cg.SetActive(false);
                    cg.name = $"Tile {x} {y}";
                    cg.transform.SetParent(go.transform, false);
                    Tile ct = cg.GetComponent<Tile>();
                    ct.OwnerGrid = grid;
                    ct.BuildableOccupants = new();
                    ct.OccupantTiles = new();
                    ct.onTileChanged = null;
                    ct.onTileTemperatureChanged = null;
                    // Gives the tile its x, y coordinate on this grid.
                    ct.InitializePropertyTile(x, y, 0, grid);
                    cg.transform.localPosition = floor
                        ? new Vector3(x * .5f, y * .5f, 0)
                        : new Vector3(x * .5f, 0, y * .5f);
                    cg.transform.localRotation = Quaternion.identity;
                    cg.transform.localScale = tile.transform.localScale;
                    cg.SetActive(true);
                    // RegisterTile is skipped for any tile the grid already lists, so no tile is
                    // registered twice.
                    if (!grid.Tiles.Contains(ct)) grid.RegisterTile(ct);
                }
                // Coordinate pairs are rebuilt from every registered tile, and the coordinate map
                // is cleared and reprocessed so lookups by coordinate cover the 64 new tiles.
                grid.CoordinateTilePairs = new();
                foreach (Tile ct in grid.Tiles)
                    grid.CoordinateTilePairs.Add(new CoordinateTilePair { coord = new(ct.x, ct.y), tile = ct });
                grid._coordinateToTile.Clear();
                grid.ProcessCoordinateDataPairs();
                go.SetActive(true);
                grid.SetGridSize();
                return grid;
            }
            catch
            {
                // Cleanup undoes the property and GUID registration. It then destroys the object
                // and rethrows, so EnsureGrids applies its backoff.
                if (grid != null)
                {
                    property.Grids.Remove(grid);
                    try { GUIDManager.DeregisterObject(grid.Cast<IGUIDRegisterable>()); } catch { /* partially constructed; local GameObject is destroyed next */ }
                }
                Object.Destroy(go); throw;
            }
        }

        /// <summary>True when items are placed on the piece's surface or on
        /// its furnishing grid.</summary>
        public bool HasEquipment(string id)
        {
            // An occupied wall surface counts first. Then any live grid item the continuous floor
            // grid places on this grid counts.
            if (Views.TryGetValue(id, out PieceView v) && WallSurfaces.Occupied(v.Surface)) return true;
            if (!Views.TryGetValue(id, out v) || v.Grid == null) return false;
            Property p = v.Grid.ParentProperty;
            if (p != null) foreach (BuildableItem b in p.BuildableItems)
            {
                GridItem g = b?.TryCast<GridItem>();
                if (g != null && !g.IsDestroyed && ContinuousFloorGrid.Covers(g, v.Grid)) return true;
            }
            // Tiles are checked last, for occupants recorded directly on them.
            foreach (Tile t in v.Grid.Tiles)
                if (t.BuildableOccupants != null && t.BuildableOccupants.Count > 0) return true;
            return false;
        }

        public bool KeepItemVisible(BuildableItem item, Vector3 playerPosition)
        {
            // The cached support roots are reset whenever the views or the
            // furnishings change.
            if (Views.Count != _keepViews || LiveFurnishings.Revision != _keepRevision)
            {
                _keepVisible.Clear();
                _keepViews = Views.Count; _keepRevision = LiveFurnishings.Revision;
            }
            // Null roots are cached too, so unsupported items are not looked up again until the
            // cache resets.
            if (!_keepVisible.TryGetValue(item.Pointer, out GameObject root))
                _keepVisible[item.Pointer] = root = SupportRoot(item);
            // Compares squared distances: within 35 units means below 1225.
            return root != null && (root.transform.position - playerPosition).sqrMagnitude < 35f * 35f;
        }
        private GameObject SupportRoot(BuildableItem item)
        {
            SurfaceItem surface = item.TryCast<SurfaceItem>();
            // Surface items resolve through their surface GUID, which may be a ceiling id handled
            // by TryGetSupportView.
            if (surface?.ParentSurface != null && TryGetSupportView(surface.ParentSurface.GUID.ToString(), out PieceView sv))
                return sv.Root;
            GridItem grid = item.TryCast<GridItem>();
            if (grid == null || grid.OwnerGrid == null) return null;
            Grid g = grid.OwnerGrid;
            // The pointer check makes sure the item's grid is the view's current grid and not
            // merely one with the same GUID.
            return Views.TryGetValue(g.GUID.ToString(), out PieceView v) && v.Grid != null &&
                v.Grid.Pointer == g.Pointer ? v.Root : null;
        }
        public void RefreshItemVisibility(Vector3 playerPosition)
        {
            // Properties are visited once each, even when several floors share one.
            var properties = new HashSet<long>();
            foreach (PieceView view in Views.Values)
            {
                if (view.Grid == null) continue;
                Property p = view.Grid.ParentProperty;
                if (p == null || !properties.Add(p.Pointer.ToInt64())) continue;
                foreach (BuildableItem b in p.BuildableItems)
                {
                    if (b == null || b.IsDestroyed) continue;
                    GridItem g = b.TryCast<GridItem>();
                    SurfaceItem s = b.TryCast<SurfaceItem>();
                    string supportId = g?.OwnerGrid?.GUID.ToString() ?? s?.ParentSurface?.GUID.ToString();
                    if (supportId == null || !TryGetSupportView(supportId, out PieceView supporter)) continue;
                    // An item is culled only when its property culls content and its supporting
                    // piece is at least 35 units from the player. Items near a custom piece stay
                    // visible.
                    bool cull = p.IsContentCulled && (supporter.Root.transform.position - playerPosition).sqrMagnitude >= 35f * 35f;
                    // SetCulled is called only when the state actually changes.
                    if (b.IsCulled != cull) b.SetCulled(cull);
                }
            }
        }
        private void RemoveView(string id)
        {
            // The surface is deregistered before the view is removed. Failures are ignored so
            // removal continues.
            if (Views.TryGetValue(id, out PieceView view) && view.Surface != null)
                try { GUIDManager.DeregisterObject(view.Surface.Cast<IGUIDRegisterable>()); } catch { }
            // The ceiling mapping goes with its piece, so TryGetSupportView cannot resolve to a
            // removed view.
            if (view != null && CeilingSurfaces.Has(view.Data)) _ceilings.Remove(CeilingSurfaces.Id(id));
            if (!Views.Remove(id, out PieceView removed)) return;
            _doorViewsDirty = true;
            MarkPatch(removed.Root);
            if (removed.Root != null) removed.Root.SetActive(false);
            if (removed.Grid != null)
            {
                // The grid leaves its property's list and the GUID registry. Errors are swallowed
                // so the grid object is still destroyed.
                try { removed.Grid.ParentProperty?.Grids.Remove(removed.Grid); GUIDManager.DeregisterObject(removed.Grid.Cast<IGUIDRegisterable>()); }
                catch { }
                Object.Destroy(removed.Grid.gameObject);
            }
            removed.OriginalMaterials.Clear();
            ReleaseFoundation(removed.Root);
            Object.Destroy(removed.Root);
        }
        /// <summary>Finds the piece view a collider belongs to; colliders of
        /// placed furnishing items give none.</summary>
        public PieceView Hit(Collider collider)
        {
            if (collider == null) return null;
            // Anything under a placed GridItem gives no view, even when that item sits inside a
            // piece hierarchy.
            if (collider.GetComponentInParent<GridItem>() != null) return null;
            for (Transform t = collider.transform; t != null; t = t.parent)
            {
                // Walks up the parents. "BB_" is 3 characters and "BB grid " is 8, so "BB grid
                // abc" yields the view id "abc".
                if (t.name.StartsWith("BB_") && Views.TryGetValue(t.name.Substring(3), out PieceView v)) return v;
                if (t.name.StartsWith("BB grid ") && Views.TryGetValue(t.name.Substring(8), out v)) return v;
            }
            return null;
        }

    }
}
