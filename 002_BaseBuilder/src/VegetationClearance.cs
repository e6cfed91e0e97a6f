/*
 * Finds the Main scene's wild vegetation and rock groups once the game has loaded, and precomputes
 * a world-space box for each one. Each refresh then builds clearance boxes from the yard, placed
 * pieces and ground patches, and hides everything whose box touches them. All state is static and
 * shared: Discover fills the lists and sets _ready, Refresh only works once _ready is true,
 * Editable and SourceData hand terrain data to ground shaping, and Dispose puts every source back
 * and empties the lists so the next Discover rescans from scratch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Instancing;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Persistence;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace BaseBuilder;

// Hides wild trees, bushes, and rocks whose footprints overlap a saved BaseBuilder object.
// Instanced tree visibility is baked into a copy of the per-instance position texture, rock
// groups and scene trees are deactivated, and terrain trees and detail cells are cleared on
// a copy of the terrain data. Every change is reversible and undone by Dispose.
internal static class VegetationClearance {
  /// <summary>
  /// One entry per distinct pair of position texture and position offset; several instance data
  /// objects can share an entry.
  /// </summary>
  static readonly List<Baked> Textures = [];
  static readonly List<SceneTree> Trees = [];
  static readonly List<SceneRock> Rocks = [];
  /// <summary>
  /// Keyed by collider instance ID, so IsClearable can map a hit collider back to an accepted rock
  /// group.
  /// </summary>
  static readonly Dictionary<int, SceneRock> RockColliders = [];
  /// <summary>
  /// RockAreas and Areas hold the last applied clearance lists, and Refresh compares new lists
  /// against them to skip unchanged work.
  /// </summary>
  static readonly List<RockClearanceRules.Box> RockAreas = [];
  static readonly List<TerrainTrees> Terrains = [];
  static readonly List<Bounds> Areas = [];
  static World _world;
  static Bounds? _yard;
  static bool _ready;
  /// <summary>
  /// Starts at int.MinValue, and Dispose resets it to that value.
  /// </summary>
  static int _revision = int.MinValue;
  /// <summary>
  /// These counters are zeroed and summed again on each full rebuild, so they describe the latest
  /// rebuild only.
  /// </summary>
  internal static int RemovedInstancedCount { get; private set; }
  internal static int RemovedSceneCount { get; private set; }
  internal static int RemovedRockCount { get; private set; }
  internal static int RemovedTerrainCount { get; private set; }
  internal static int RemovedDetailCellCount { get; private set; }
  internal static long RemovedDetailDensity { get; private set; }
  internal static int RebuildCount { get; private set; }

  /// <summary>
  /// Forced, so the yard is reapplied even when the area lists compare equal.
  /// </summary>
  internal static void SetYard(Bounds bounds) {
    _yard = bounds;
    Refresh(true);
  }

  internal static void ClearYard() {
    _yard = null;
    Refresh(true);
  }

  internal static void RoadChanged() => Refresh(true);

  /// <summary>
  /// Skips only when it is the same world object, the revision is unchanged and discovery has
  /// finished. Otherwise it does an unforced refresh, which still returns early if the computed
  /// areas match the stored ones.
  /// </summary>
  internal static void Apply(World world) {
    var same = ReferenceEquals(_world, world) && _revision == world.Revision;
    _world = world;
    if (same && _ready) return;
    _revision = world.Revision;
    Refresh(false);
  }

  // A collider counts as a tree when it or one of its nearest ancestors is a tree, bush, or rustle node.
  internal static bool IsTree(Collider collider) =>
    collider != null && TreeRoot(collider.transform) != null;

  /// <summary>
  /// Rocks count only if TryRock accepted them during discovery, so before discovery only trees
  /// qualify.
  /// </summary>
  internal static bool IsClearable(Collider collider) =>
    IsTree(collider) || collider != null && RockColliders.ContainsKey(collider.GetInstanceID());

  /// <summary>
  /// Includes BushName, so TreeRoot also finds bushes.
  /// </summary>
  static bool TreeName(string name) => name.StartsWith("tree_Pine_", StringComparison.OrdinalIgnoreCase) ||
    name.StartsWith("FirTree", StringComparison.OrdinalIgnoreCase) ||
    name.StartsWith("PineTree", StringComparison.OrdinalIgnoreCase) || BushName(name);
  internal static bool BushName(string name) => name.StartsWith("SGS_Shrub", StringComparison.OrdinalIgnoreCase) ||
    name.StartsWith("Shrub", StringComparison.OrdinalIgnoreCase) ||
    name.StartsWith("2x2 hedge", StringComparison.OrdinalIgnoreCase) ||
    name.StartsWith("Bush Bed", StringComparison.OrdinalIgnoreCase);

  /// <summary>
  /// "Tree rustle sound" also needs a parent named "Tree rustle sounds", and both names need a
  /// FoliageRustleSound component.
  /// </summary>
  static bool RustleTree(Transform tree) =>
    ((tree.name == "Tree rustle sound" && tree.parent != null && tree.parent.name == "Tree rustle sounds") ||
     tree.name == "Bush rustle sound") && tree.GetComponent<FoliageRustleSound>() != null;

  /// <summary>
  /// Checks the node and up to four ancestors and keeps the last match, so the highest matching
  /// ancestor wins. For example, a collider on a child of a "PineTree…" object returns the PineTree
  /// transform; if nothing matches, it returns null.
  /// </summary>
  static Transform TreeRoot(Transform t) {
    Transform result = null;
    for (var i = 0; i < 5 && t != null; ++i, t = t.parent) if (TreeName(t.name) || RustleTree(t)) result = t;
    return result;
  }

  /// <summary>
  /// Passes duringLoad so discovery can run before the loader reports the game as loaded, then
  /// forces a refresh.
  /// </summary>
  internal static void PrepareDuringLoad() { Discover(true); Refresh(true); }

  // Collects the Main scene's instanced trees, scene trees and bushes, rock groups, and terrain
  // trees and details once. Instanced trees come from the instancing manager's readable position textures.
  static void Discover(bool duringLoad = false) {
    var load = Singleton<LoadManager>.Instance;
    // After a successful run _ready stops any rescan. If nothing was found, _ready stays false and
    // every later call tries again.
    if (_ready || load == null || (!duringLoad && (!load.IsGameLoaded || load.IsLoading))) return;
    if (SceneManager.GetSceneByName("Main").isLoaded == false) return;

    foreach (var manager in Resources.FindObjectsOfTypeAll<InstancingManager>()) {
      if (manager.gameObject.scene.name != "Main" || manager.BackedInstanceObjects == null) continue;
      var it = manager.BackedInstanceObjects.GetEnumerator();
      while (it.MoveNext()) {
        var data = it.Current;
        var source = data?.PositionData;
        // Pixels are read on the CPU and written to a copy later, so only readable RGBAFloat
        // position textures with this name are used.
        if (source == null || data.Mesh == null || source.name != "TreeInstanceData_Pos" || !source.isReadable ||
            source.format != TextureFormat.RGBAFloat) continue;
        // Matched by native pointer and offset; the same texture with a different offset gets its
        // own entry because its positions shift.
        var entry = Textures.FirstOrDefault(t => t.Source.Pointer == source.Pointer && t.Offset == data.PositionOffset);
        if (entry == null) {
          var pixels = source.GetPixels().ToArray();
          if (!pixels.Any(Live)) continue;
          entry = new Baked { Source = source, Pixels = pixels, Hidden = new bool[pixels.Length],
            Bounds = new Bounds[pixels.Length], Offset = data.PositionOffset };
          Textures.Add(entry);
        }
        // Every data object is recorded so that each one can be pointed at the copy and later back
        // at the source.
        entry.Data.Add(data);
      }
    }

    // Every renderer and collider under a tree calls Add with the same root, so roots are
    // deduplicated by instance ID.
    var sceneSeen = new HashSet<int>();
    var rockSeen = new HashSet<int>();
    void Add(Transform tree) {
      if (tree == null || !sceneSeen.Add(tree.gameObject.GetInstanceID())) return;
      // Cover every descendant mesh renderer and every enabled, active collider so the whole
      // footprint counts rather than only the root pivot.
      var b = new Bounds(tree.position, Vector3.zero);
      foreach (var renderer in tree.GetComponentsInChildren<MeshRenderer>(true)) b.Encapsulate(FurnitureTrader.VisibleBounds(renderer));
      foreach (var collider in tree.GetComponentsInChildren<Collider>(true))
        if (collider.enabled && collider.gameObject.activeInHierarchy) b.Encapsulate(collider.bounds);
      // Active is the activeSelf value at discovery. Refresh uses it as the baseline and Dispose
      // restores it, so objects that were already inactive stay inactive.
      Trees.Add(new SceneTree { Root = tree.gameObject, Bounds = b, Active = tree.gameObject.activeSelf, Rustle = RustleTree(tree) });
    }
    // FindObjectsOfTypeAll also returns inactive objects; the scene-name check drops anything
    // outside Main.
    foreach (var node in Resources.FindObjectsOfTypeAll<MeshRenderer>())
      if (node.gameObject.scene.name == "Main") { Add(TreeRoot(node.transform)); AddRock(node.transform); }
    foreach (var node in Resources.FindObjectsOfTypeAll<Collider>())
      if (node.gameObject.scene.name == "Main") { Add(TreeRoot(node.transform)); AddRock(node.transform); }

    // The parent of each renderer or collider is the candidate rock group. rockSeen is filled even
    // when TryRock rejects a parent, so each parent is tested once.
    void AddRock(Transform node) {
      if (node == null) return;
      var root = node.parent;
      if (root == null || !rockSeen.Add(root.gameObject.GetInstanceID()) || !TryRock(root, out var b, out var c)) return;
      var item = new SceneRock { Root = root.gameObject, Bounds = b, Collider = c,
        Active = root.gameObject.activeSelf };
      Rocks.Add(item);
      RockColliders[c.GetInstanceID()] = item;
    }

    foreach (var terrain in Terrain.activeTerrains) {
      var data = terrain.terrainData;
      if (terrain.gameObject.scene.name != "Main" || data == null) continue;
      // Detail clearing applies only when the detail map has a size and at least one layer is
      // supported over its whole extent.
      var details = data.detailWidth > 0 && data.detailHeight > 0 &&
        data.GetSupportedLayers(0, 0, data.detailWidth, data.detailHeight).Length > 0;
      if (data.treeInstanceCount == 0 && !details) continue;
      // Trees is a snapshot taken at discovery, and Refresh always rebuilds the kept list from
      // this snapshot rather than from the live data.
      var entry = new TerrainTrees { Terrain = terrain, Source = data, Trees = data.treeInstances.ToArray(),
        Hidden = new bool[data.treeInstanceCount], Positions = new Vector3[data.treeInstanceCount],
        Bounds = new Bounds[data.treeInstanceCount] };
      if (details) entry.Details = new TerrainDetailMask(terrain, data);
      BakeTerrainBounds(entry);
      Terrains.Add(entry);
    }

    // Runs after all managers are scanned, because an entry's Data list can still grow until then.
    foreach (var entry in Textures) BakeBounds(entry);
    // Must follow both BakeBounds and BakeTerrainBounds, because it reads the bounds they produce.
    ExpandColliderCanopies();
    _ready = Textures.Count > 0 || Trees.Count > 0 || Terrains.Count > 0 || Rocks.Count > 0;
  }

  // Exact pristine rock family. Any added, missing, or replaced child rejects the group.
  static bool TryRock(Transform root, out Bounds bounds, out Collider collider) {
    bounds = default; collider = null;
    // A family of 0 means the root name was not recognised.
    int family = RockClearanceRules.Family(root.name), expected;
    var area = root.parent;
    if (family == 0 || area == null || area.parent == null || area.parent.parent == null ||
        !RockClearanceRules.MapGroup(area.name, area.parent.name, area.parent.parent.name) ||
        root.childCount != 3 || root.GetComponent<LODGroup>() == null || root.GetComponent<Rigidbody>() != null)
      return false;
    // Each of the LOD indices 0 to 2 may appear once. With exactly three children and duplicates
    // rejected, all three must be present.
    var seen = new bool[3];
    var first = true;
    try {
      for (var i = 0; i < root.childCount; ++i) {
        var lod = root.GetChild(i);
        int index = -1;
        for (expected = 0; expected < 3; ++expected)
          if (RockClearanceRules.LodName(family, expected, lod.name)) index = expected;
        if (index < 0 || seen[index] || lod.childCount != 0 || lod.GetComponent<Rigidbody>() != null) return false;
        seen[index] = true;
        var renderer = lod.GetComponent<MeshRenderer>();
        var mesh = lod.GetComponent<MeshFilter>()?.sharedMesh;
        if (renderer == null || mesh == null || renderer.sharedMaterials.Length != 1 ||
            renderer.sharedMaterials[0] == null ||
            !RockClearanceRules.Material(renderer.sharedMaterials[0].name)) return false;
        var b = FurnitureTrader.VisibleBounds(renderer);
        if (!RockClearanceRules.Bounded(Box(b))) return false;
        if (first) { bounds = b; first = false; } else bounds.Encapsulate(b);
      }
      var collisions = root.GetComponentsInChildren<Collider>(true);
      // The whole group must contain exactly one collider, including inactive ones.
      if (collisions.Length != 1) return false;
      var meshCollider = collisions[0].TryCast<MeshCollider>();
      if (meshCollider == null || meshCollider.isTrigger || !meshCollider.convex || meshCollider.sharedMesh == null ||
          !RockClearanceRules.LodName(family, 0, meshCollider.name)) return false;
      // Bound the collider mesh's world-space corners and cross-check them before using them.
      var local = meshCollider.sharedMesh.bounds;
      var m = meshCollider.transform.localToWorldMatrix;
      var c = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
      for (int x = -1; x <= 1; x += 2)
        for (int y = -1; y <= 1; y += 2)
          for (int z = -1; z <= 1; z += 2)
            c.Encapsulate(m.MultiplyPoint3x4(local.center +
              Vector3.Scale(local.extents, new Vector3(x, y, z))));
      if (!RockClearanceRules.Bounded(Box(c))) return false;
      bounds.Encapsulate(c); collider = meshCollider;
      // The combined box must still pass Bounded, and its center must lie within 8 m of the root
      // (64 = 8²).
      return RockClearanceRules.Bounded(Box(bounds)) && (bounds.center - root.position).sqrMagnitude <= 64f;
    } catch (Exception) {
      return false;
    }
  }

  static RockClearanceRules.Box Box(Bounds b) => new(b.min.x, b.min.y, b.min.z, b.max.x, b.max.y, b.max.z);

  /// <summary>
  /// Alpha is used as the instance's uniform scale in BakeBounds. A live texel needs a scale of at
  /// least 0.1 and finite values in all four channels.
  /// </summary>
  static bool Live(Color p) => p.a >= 0.1f && float.IsFinite(p.a) &&
    float.IsFinite(p.r) && float.IsFinite(p.g) && float.IsFinite(p.b);

  static bool FiniteRotation(Color q) => float.IsFinite(q.r) && float.IsFinite(q.g) &&
    float.IsFinite(q.b) && float.IsFinite(q.a);

  static void BakeBounds(Baked entry) {
    // Rotation textures are cached by native pointer, so a texture shared by several data objects
    // is read once.
    var rotations = new Dictionary<long, Color[]>();
    var first = true;
    // The box for texel i is the union over all data objects that share the texture, since each
    // may draw a different mesh at the same positions.
    foreach (var data in entry.Data) {
      if (data.Mesh == null) continue;
      var local = data.Mesh.bounds;
      Color[] turns = null;
      var turn = data.RotationData;
      if (turn != null && turn.isReadable) {
        long key = turn.Pointer.ToInt64();
        if (!rotations.TryGetValue(key, out turns)) { turns = turn.GetPixels().ToArray(); rotations[key] = turns; }
      }
      for (var i = 0; i < entry.Pixels.Length; ++i) {
        var p = entry.Pixels[i];
        if (!Live(p)) continue;
        var center = new Vector3(p.r, p.g, p.b) + entry.Offset;
        Bounds b;
        if (turns != null && i < turns.Length && FiniteRotation(turns[i])) {
          var q = turns[i]; var rotation = new Quaternion(q.r, q.g, q.b, q.a);
          var firstCorner = true; b = default;
          for (int x = -1; x <= 1; x += 2) for (int y = -1; y <= 1; y += 2) for (int z = -1; z <= 1; z += 2) {
            var point = center + rotation * ((local.center +
              Vector3.Scale(local.extents, new Vector3(x, y, z))) * p.a);
            if (firstCorner) { b = new Bounds(point, Vector3.zero); firstCorner = false; } else b.Encapsulate(point);
          }
        } else {
          // Without a readable rotation, assume an upright instance and widen the
          // footprint so it covers the scaled mesh at any yaw.
          entry.RotationVerified = false;
          // Example: a local center x of 0.5 with extents of 1 in x and 2 in z gives reachX 1.5
          // and reachZ 2, so the footprint is 2.5 times the scale and the box is 5 wide.
          float reachX = Mathf.Abs(local.center.x) + local.extents.x;
          float reachZ = Mathf.Abs(local.center.z) + local.extents.z;
          float footprint = Mathf.Sqrt(reachX * reachX + reachZ * reachZ) * p.a;
          b = new Bounds(center + Vector3.up * (local.center.y * p.a),
            new Vector3(footprint * 2f, local.size.y * p.a, footprint * 2f));
        }
        // A data object with a null mesh continues past first = false, so the first data object
        // that has a mesh sets the boxes and later ones widen them.
        if (first) entry.Bounds[i] = b; else entry.Bounds[i].Encapsulate(b);
      }
      first = false;
    }
  }

  // A scene tree takes on the bounds of instanced or terrain trees standing within 0.75 m of its
  // root, so hiding it also covers the matching canopy. Positions are bucketed into 1 m cells.
  static void ExpandColliderCanopies() {
    // Keyed by the floored x and z of each position, so each cell is 1 m square.
    var grid = new Dictionary<(int, int), List<(Vector3 position, Bounds bounds)>>();
    foreach (var entry in Textures)
      for (var i = 0; i < entry.Pixels.Length; ++i) {
        var p = entry.Pixels[i]; if (!Live(p)) continue;
        var position = new Vector3(p.r, p.g, p.b) + entry.Offset;
        var key = (Mathf.FloorToInt(position.x), Mathf.FloorToInt(position.z));
        if (!grid.TryGetValue(key, out var list)) grid[key] = list = [];
        list.Add((position, entry.Bounds[i]));
      }
    foreach (var entry in Terrains)
      for (var i = 0; i < entry.Positions.Length; ++i) {
        var position = entry.Positions[i];
        var key = (Mathf.FloorToInt(position.x), Mathf.FloorToInt(position.z));
        if (!grid.TryGetValue(key, out var list)) grid[key] = list = [];
        list.Add((position, entry.Bounds[i]));
      }
    foreach (var root in Trees) {
      var p = root.Root.transform.position;
      int xx = Mathf.FloorToInt(p.x), zz = Mathf.FloorToInt(p.z);
      // The 0.75 m radius is smaller than one cell, so the 3×3 cells around the root cover every
      // possible match.
      for (int x = xx - 1; x <= xx + 1; ++x)
        for (int z = zz - 1; z <= zz + 1; ++z)
          if (grid.TryGetValue((x, z), out var list))
            foreach (var item in list) {
              // Away from the root's height, only rustle nodes whose bounds overlap vertically qualify.
              if (Mathf.Abs(item.position.y - p.y) >= 1f &&
                  (!root.Rustle || item.bounds.min.y > root.Bounds.max.y || item.bounds.max.y < root.Bounds.min.y)) continue;
              var dx = item.position.x - p.x; var dz = item.position.z - p.z;
              // 0.5625 is 0.75². For example, dx = dz = 0.5 gives 0.5, which matches, while dx =
              // dz = 0.6 gives 0.72, which does not.
              if (dx * dx + dz * dz < 0.5625f)
                root.Bounds.Encapsulate(item.bounds);
            }
    }
  }

  static void BakeTerrainBounds(TerrainTrees entry) {
    // For each prototype, this collects the eight corners of every mesh renderer's bounds in a
    // frame that drops the prefab root's position but keeps its rotation and scale.
    var prototypes = entry.Source.treePrototypes.ToArray();
    var envelopes = new Vector3[prototypes.Length][];
    for (int i = 0; i < prototypes.Length; ++i) {
      var prefab = prototypes[i]?.prefab; var points = new List<Vector3>();
      if (prefab != null) foreach (var renderer in prefab.GetComponentsInChildren<MeshRenderer>(true)) {
        var mesh = renderer.GetComponent<MeshFilter>()?.sharedMesh; if (mesh == null) continue;
        // Maps renderer space to world space, world space to prefab-root space, and then applies
        // the root's local rotation and scale.
        var basis = Matrix4x4.TRS(Vector3.zero, prefab.transform.localRotation, prefab.transform.localScale)
                    * prefab.transform.worldToLocalMatrix * renderer.localToWorldMatrix;
        var b = mesh.bounds;
        for (int x = -1; x <= 1; x += 2) for (int y = -1; y <= 1; y += 2)
          for (int z = -1; z <= 1; z += 2)
            points.Add(basis.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents, new Vector3(x, y, z))));
      }
      envelopes[i] = points.ToArray();
    }
    for (int n = 0; n < entry.Trees.Length; ++n) {
      var tree = entry.Trees[n];
      // Tree positions are normalised to 0..1 over the terrain, so scaling by the size gives
      // terrain-local coordinates.
      var local = Vector3.Scale(tree.position, entry.Source.size);
      var world = entry.Terrain.transform.TransformPoint(local);
      entry.Positions[n] = world;
      if (tree.prototypeIndex < 0 || tree.prototypeIndex >= envelopes.Length ||
          envelopes[tree.prototypeIndex].Length == 0 ||
          !float.IsFinite(tree.widthScale) || !float.IsFinite(tree.heightScale) ||
          !float.IsFinite(tree.rotation) || tree.widthScale <= 0f || tree.heightScale <= 0f) {
        entry.BoundsVerified = false;
        // The fallback box is 1.3 m wide and 30 m tall, and centered 15 m up, so it spans from the
        // ground to 30 m.
        entry.Bounds[n] = new Bounds(world + Vector3.up * 15f, new Vector3(1.3f, 30f, 1.3f));
        continue;
      }
      // Tree rotation is stored in radians and applied as yaw only.
      var rotation = Quaternion.Euler(0f, tree.rotation * Mathf.Rad2Deg, 0f);
      var scale = new Vector3(tree.widthScale, tree.heightScale, tree.widthScale);
      var init = true; var b = default(Bounds);
      foreach (var point in envelopes[tree.prototypeIndex]) {
        var worldPoint = entry.Terrain.transform.TransformPoint(
          local + rotation * Vector3.Scale(point, scale));
        if (init) { b = new Bounds(worldPoint, Vector3.zero); init = false; } else b.Encapsulate(worldPoint);
      }
      entry.Bounds[n] = b;
    }
  }

  // Recomputes the clearance areas from the yard, saved pieces, and ground work, then hides or
  // restores every discovered tree, rock, and terrain detail against them.
  static void Refresh(bool force) {
    Discover();
    if (!_ready) return;
    var sourceAreas = new List<Bounds>();
    var sourceRockAreas = new List<RockClearanceRules.Box>();
    if (_yard != null) { sourceAreas.Add(_yard.Value); sourceRockAreas.Add(Box(_yard.Value)); }
    // Anchors are deduplicated by Id with ordinal comparison, keeping the first one. Pieces whose
    // anchor is missing are skipped.
    Dictionary<string, Anchor> anchors = _world?.Anchors.GroupBy(a => a.Id, StringComparer.Ordinal)
      .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
    if (_world != null) foreach (var piece in _world.Pieces) if (anchors.TryGetValue(piece.AnchorId, out var anchor)) {
      if (Rules.IsGardenPatch(piece)) continue;
      var r = RoadGeometry.Footprint(anchor, piece);
      var (_, y, _) = Rules.Position(anchor, piece);
      // The box covers the footprint in x and z, is 3.8 m tall and centered at y + 1.3, so it
      // spans from y − 0.6 to y + 3.2.
      sourceAreas.Add(new Bounds(new Vector3((r.MinX + r.MaxX) * 0.5f, y + 1.3f, (r.MinZ + r.MaxZ) * 0.5f),
        new Vector3(r.MaxX - r.MinX, 3.8f, r.MaxZ - r.MinZ)));
      sourceRockAreas.Add(RockClearanceRules.Footprint(anchor, piece));
    }
    // Patches being restored are skipped. Each other patch is a square 2r wide spanning from its
    // height − 3.6 to its height + 6.2.
    if (_world != null && GroundShaper.Enabled) foreach (var patch in _world.Groundwork) if (!patch.Restore) sourceAreas.Add(
      new Bounds(new Vector3(patch.X, patch.Height + 1.3f, patch.Z), new Vector3(patch.Radius * 2f, 9.8f, patch.Radius * 2f)));
    // Unchanged areas need no work unless a refresh is forced.
    if (!force && sourceAreas.Count == Areas.Count && sourceAreas.SequenceEqual(Areas) &&
        sourceRockAreas.SequenceEqual(RockAreas)) return;
    Areas.Clear(); Areas.AddRange(sourceAreas);
    RockAreas.Clear(); RockAreas.AddRange(sourceRockAreas);
    RebuildCount++;
    // Each counter is zeroed here and summed again over every object below.
    RemovedRockCount = RemovedDetailCellCount = RemovedTerrainCount = RemovedSceneCount =
      RemovedInstancedCount = 0; RemovedDetailDensity = 0;
    var areas = new AreaIndex(Areas);
    // The hill road box is passed only to the detail masks; everything else asks HillRoad.Clears
    // directly.
    Bounds? hillRoad = HillRoad.Active ? HillRoad.Area : null;
    foreach (var entry in Textures) {
      var changed = false; var hidden = 0;
      for (var i = 0; i < entry.Pixels.Length; ++i) {
        var clear = Live(entry.Pixels[i]) && (areas.Intersects(entry.Bounds[i]) ||
          HillRoad.Clears(entry.Bounds[i], false));
        if (clear) ++hidden;
        // If no texel's hidden flag flipped, the texture assignment is left as it is.
        if (clear != entry.Hidden[i]) changed = true;
        entry.Hidden[i] = clear;
      }
      RemovedInstancedCount += hidden;
      if (!changed) continue;
      // With nothing hidden, point the instances back at the untouched source texture.
      if (hidden == 0) {
        foreach (var data in entry.Data) if (data != null) data.PositionData = entry.Source;
        continue;
      }
      // Hidden instances are moved far below the map and given zero scale in the copy.
      entry.Copy ??= new Texture2D(entry.Source.width, entry.Source.height, TextureFormat.RGBAFloat, false, true) {
        name = "BaseBuilder cleared tree instances", filterMode = entry.Source.filterMode, wrapMode = entry.Source.wrapMode
      };
      // Cloning the pristine pixels means instances that are no longer hidden get their original
      // values back.
      var cleared = (Color[])entry.Pixels.Clone();
      for (var i = 0; i < cleared.Length; ++i) if (entry.Hidden[i]) {
        cleared[i].g = -10000f; cleared[i].a = 0f;
      }
      entry.Copy.SetPixels(cleared); entry.Copy.Apply(false, false);
      foreach (var data in entry.Data) if (data != null) data.PositionData = entry.Copy;
    }
    foreach (var root in Trees) {
      if (root.Root == null) continue;
      var clear = areas.Intersects(root.Bounds) || HillRoad.Clears(root.Bounds, false);
      if (clear) RemovedSceneCount++;
      // The target state is the discovery state with cleared objects forced off, and SetActive
      // runs only when that state differs.
      var active = root.Active && !clear; if (root.Root.activeSelf != active) root.Root.SetActive(active);
    }
    foreach (var root in Rocks)
      if (root.Root != null) {
        // Rocks are tested against the rock-specific footprints, with hill road clearing in rock
        // mode.
        root.Hidden = RockClearanceRules.Hidden(Box(root.Bounds), RockAreas) || HillRoad.Clears(root.Bounds, true);
        if (root.Hidden) RemovedRockCount++;
        var active = RockClearanceRules.Active(root.Active, root.Hidden);
        if (root.Root.activeSelf != active) root.Root.SetActive(active);
      }
    foreach (var entry in Terrains) {
      if (entry.Terrain == null) continue;
      var kept = new List<TreeInstance>(); var changed = false;
      for (var i = 0; i < entry.Trees.Length; ++i) {
        var hidden = areas.Intersects(entry.Bounds[i]) ||
          HillRoad.Clears(entry.Bounds[i], false);
        if (hidden != entry.Hidden[i]) changed = true;
        entry.Hidden[i] = hidden;
        if (!hidden) kept.Add(entry.Trees[i]);
      }
      var removed = entry.Trees.Length - kept.Count; RemovedTerrainCount += removed;
      var detailChanged = false;
      // The first call, without data, computes changes and counts; the second applies them to the
      // copy.
      entry.Details?.Refresh(null, Areas, out detailChanged, hillRoad, HillRoad.Grass);
      RemovedDetailCellCount += entry.Details?.RemovedCells ?? 0;
      RemovedDetailDensity += entry.Details?.RemovedDensity ?? 0;
      if (changed || detailChanged) {
        // A shaped terrain keeps its copy even with nothing cleared, so ground edits survive a
        // refresh.
        var modified = removed > 0 || entry.Details?.AnyHidden == true || entry.Shaped;
        if (modified) entry.Copy ??= Object.Instantiate(entry.Source);
        if (entry.Copy != null) {
          // An existing copy is reset to the kept list even when it is not modified, which keeps
          // it in step with the snapshot.
          entry.Copy.SetTreeInstances(kept.ToArray(), false);
          entry.Details?.Refresh(entry.Copy, Areas, out _, hillRoad, HillRoad.Grass);
        }
        entry.Terrain.terrainData = modified ? entry.Copy : entry.Source;
        var col = entry.Terrain.GetComponent<TerrainCollider>();
        // Runs after the swap so the collider follows whichever data the terrain now uses.
        if (col != null) GameApi.SetTerrainCollision(col, entry.Terrain.terrainData, changed);
      }
    }
    // Flushes the activation and transform changes to the physics scene so later queries see them.
    Physics.SyncTransforms();
  }

  /// <summary>
  /// Returns the pristine data, or null for a terrain that discovery never recorded.
  /// </summary>
  internal static TerrainData SourceData(Terrain terrain) =>
    Terrains.FirstOrDefault(t => t.Terrain == terrain)?.Source;

  // The terrain's own copy of its data for ground shaping: made once and put on the terrain, and
  // from then on kept (with the trees and details it clears) until Dispose. None before discovery.
  internal static TerrainData Editable(Terrain terrain) {
    Discover();
    if (!_ready || terrain == null) return null;
    var entry = Terrains.FirstOrDefault(t => t.Terrain == terrain);
    // A terrain without trees or details gets a bare entry, so Dispose gives its data back too.
    if (entry == null) Terrains.Add(entry = new TerrainTrees { Terrain = terrain, Source = terrain.terrainData });
    if (entry.Source == null) return null;
    // Reuses a copy that Refresh may already have made, so tree clearing and shaping share one
    // data object.
    entry.Copy ??= Object.Instantiate(entry.Source);
    entry.Shaped = true;
    terrain.terrainData = entry.Copy;
    return entry.Copy;
  }

  internal static void Dispose() {
    // GroundShaper is told first, before terrain data is swapped back and the copies are
    // destroyed.
    GroundShaper.Forget();
    foreach (var entry in Textures) { foreach (var data in entry.Data) if (data != null) data.PositionData = entry.Source;
      if (entry.Copy != null) Object.Destroy(entry.Copy); }
    foreach (var root in Trees) if (root.Root != null) root.Root.SetActive(root.Active);
    foreach (var root in Rocks) if (root.Root != null) root.Root.SetActive(root.Active);
    foreach (var entry in Terrains) {
      // The terrain and its collider both get the pristine data back before the copy is destroyed.
      if (entry.Terrain != null) { entry.Terrain.terrainData = entry.Source;
        var c = entry.Terrain.GetComponent<TerrainCollider>();
        if (c != null) c.terrainData = entry.Source; }
      if (entry.Copy != null) Object.Destroy(entry.Copy);
    }
    Textures.Clear(); Trees.Clear(); Rocks.Clear(); RockColliders.Clear(); RockAreas.Clear();
    Terrains.Clear(); Areas.Clear();
    // Resetting _ready and _revision lets the next Apply or Discover start a full rescan.
    _world = null; _yard = null; _ready = false; _revision = int.MinValue; RebuildCount = RemovedRockCount =
      RemovedDetailCellCount = RemovedTerrainCount = RemovedSceneCount = RemovedInstancedCount = 0;
    RemovedDetailDensity = 0;
  }

  // Buckets areas into 8 m cells so an overlap test only checks nearby areas; non-finite bounds never overlap.
  sealed class AreaIndex {
    const float Cell = 8f;
    readonly List<Bounds> _areas;
    readonly Dictionary<long, List<int>> _cells = [];
    internal AreaIndex(List<Bounds> areas) {
      _areas = areas;
      for (var i = 0; i < areas.Count; ++i) {
        Range(areas[i], out int x0, out int x1, out int z0, out int z1);
        for (var x = x0; x <= x1; ++x) for (var z = z0; z <= z1; ++z) {
          var key = Key(x, z);
          if (!_cells.TryGetValue(key, out var list)) _cells[key] = list = new List<int>(2);
          list.Add(i);
        }
      }
    }
    /// <summary>
    /// x goes in the upper 32 bits and z as unsigned in the lower 32. For example, (1, −1) gives
    /// 0x1FFFFFFFF.
    /// </summary>
    static long Key(int x, int z) => ((long)x << 32) ^ (uint)z;
    static void Range(Bounds b, out int x0, out int x1, out int z0, out int z1) {
      if (!float.IsFinite(b.min.x) || !float.IsFinite(b.max.x) || !float.IsFinite(b.min.z) || !float.IsFinite(b.max.z)) {
        // With x0 > x1 and z0 > z1, the cell loops never run.
        x0 = z0 = 1; x1 = z1 = 0; return; // no overlap, no exception
      }
      const float extent = 100000f;
      // Clamping to ±100000 keeps the floored cell index well inside the int range.
      x0 = Mathf.FloorToInt(Mathf.Clamp(b.min.x, -extent, extent) / Cell);
      x1 = Mathf.FloorToInt(Mathf.Clamp(b.max.x, -extent, extent) / Cell);
      z0 = Mathf.FloorToInt(Mathf.Clamp(b.min.z, -extent, extent) / Cell);
      z1 = Mathf.FloorToInt(Mathf.Clamp(b.max.z, -extent, extent) / Cell);
      // The span is capped at 65 cells per axis, so one area touches at most 65 × 65 cells.
      if (x1 - x0 > 64) x1 = x0 + 64; if (z1 - z0 > 64) z1 = z0 + 64; // finite even for corrupt giant bounds
    }
    /// <summary>
    /// An area that spans several cells can be tested more than once; the first area whose bounds
    /// intersect returns true.
    /// </summary>
    internal bool Intersects(Bounds b) {
      if (_cells.Count == 0) return false;
      Range(b, out int x0, out int x1, out int z0, out int z1);
      for (var x = x0; x <= x1; ++x) for (var z = z0; z <= z1; ++z)
        if (_cells.TryGetValue(Key(x, z), out var list))
          foreach (var i in list) if (_areas[i].Intersects(b)) return true;
      return false;
    }
  }

  /// <summary>
  /// Source is the original texture, and Copy is made on the first hide. Pixels holds the pristine
  /// texels, and Hidden and Bounds run parallel to them. RotationVerified is cleared when any
  /// instance uses the upright fallback.
  /// </summary>
  sealed class Baked {
    internal Texture2D Source, Copy;
    internal Vector3 Offset;
    internal Color[] Pixels = [];
    internal bool[] Hidden = [];
    internal Bounds[] Bounds = [];
    internal bool RotationVerified = true;
    internal readonly List<InstanceObjectData> Data = [];
  }

  sealed class SceneTree {
    internal GameObject Root;
    internal Bounds Bounds;
    internal bool Active;
    internal bool Rustle;
  }

  /// <summary>
  /// Collider is the single convex mesh collider that TryRock found, and it is also the key in
  /// RockColliders.
  /// </summary>
  sealed class SceneRock {
    internal GameObject Root;
    internal Bounds Bounds;
    internal bool Active, Hidden;
    internal Collider Collider;
  }

  /// <summary>
  /// Positions, Bounds and Hidden run parallel to the Trees snapshot. Shaped is set by Editable,
  /// and BoundsVerified is cleared when any tree uses the fallback box.
  /// </summary>
  sealed class TerrainTrees {
    internal Terrain Terrain;
    internal TerrainData Source, Copy;
    internal TreeInstance[] Trees = [];
    internal bool[] Hidden = [];
    internal Vector3[] Positions = [];
    internal Bounds[] Bounds = [];
    internal TerrainDetailMask Details;
    internal bool Shaped, BoundsVerified = true;
  }
}
