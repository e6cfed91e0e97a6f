/*
 * Builds and keeps scene objects in step with a World's pieces, and animates their doors. Apply
 * removes views whose piece is gone and rebuilds those whose kind, style, pose or height changed.
 * It updates the rest in place and creates new ones with door or light-switch interactions. It
 * then refreshes grids, wall surfaces and paint, and clears the townspeople's route caches once if
 * any ground-level piece changed. TickDoors runs every frame over the door views that Apply marks
 * for relisting through _doorViewsDirty. ApplyFinish swaps meshes and materials for paint, using
 * FaceMesh to split a surface into three submeshes; the procedural infill and hip meshes are
 * cached in _boxMeshes under fixed keys.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using Il2CppScheduleOne.Audio;
using Il2CppScheduleOne.Construction;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Interaction;

namespace BaseBuilder;

internal sealed partial class BuildRenderer : System.IDisposable
{
    /// <summary>
    /// Builds a double-sided prism 0.24 thick from a 4 m wide, 1.25 high triangle: a gable peaks at
    /// the centre, any other kind rises to a vertical side at x = 2. It is cached under
    /// Vector3(997, kind, 0), whose first component keeps it apart from the hip mesh key 999.
    /// </summary>
    private Mesh InfillMesh(PieceKind kind)
    {
        var key = new Vector3(997f, (int)kind, 0f);
        // A destroyed Unity mesh compares equal to null, so a stale cache entry is rebuilt and
        // overwritten below.
        if (_boxMeshes.TryGetValue(key, out var cached) && cached != null) return cached;
        var outline = kind == PieceKind.GableWall
            ? new Vector2[] { new(-2f, 0f), new(2f, 0f), new(0f, 1.25f) }
            : new Vector2[] { new(-2f, 0f), new(2f, 0f), new(2f, 1.25f) };
        var vertices = new System.Collections.Generic.List<Vector3>();
        var uv = new System.Collections.Generic.List<Vector2>();
        var triangles = new System.Collections.Generic.List<int>();
        // Adds the polygon twice, the second time with reversed winding, so it shows from both
        // sides. Each side is fan-triangulated from its first corner: a triangle gives one
        // triangle per side, and a quad gives (0,1,2) and (0,2,3).
        void Face(Vector3[] corners, Vector2[] coords)
        {
            for (var side = 0; side < 2; side++)
            {
                var first = vertices.Count;
                vertices.AddRange(corners);
                uv.AddRange(coords);
                for (var i = 1; i < corners.Length - 1; i++)
                {
                    if (side == 0) { triangles.Add(first); triangles.Add(first + i); triangles.Add(first + i + 1); }
                    else { triangles.Add(first); triangles.Add(first + i + 1); triangles.Add(first + i); }
                }
            }
        }
        // Front and back caps sit at z = ±0.12, with UVs of half the outline, so the 4 m base
        // spans 2 UV units.
        foreach (var z in new[] { -0.12f, 0.12f })
            Face(outline.Select(p => new Vector3(p.x, p.y, z)).ToArray(), outline.Select(p => p * 0.5f).ToArray());
        // One quad per outline edge, and the modulo closes the last edge back to the first. For
        // the gable's edge from (-2,0) to (0,1.25), the length is √5.5625 ≈ 2.36, so along ≈ 1.18.
        for (var i = 0; i < outline.Length; i++)
        {
            var a = outline[i]; var b = outline[(i + 1) % outline.Length];
            var along = (b - a).magnitude * 0.5f;
            Face(new[] {
                new Vector3(a.x, a.y, -0.12f), new Vector3(b.x, b.y, -0.12f),
                new Vector3(b.x, b.y, 0.12f), new Vector3(a.x, a.y, 0.12f) },
                new[] { Vector2.zero, new Vector2(along, 0f), new Vector2(along, 0.12f), new Vector2(0f, 0.12f) });
        }
        // The casts turn managed arrays into IL2CPP arrays for Unity's setters.
        // DontUnloadUnusedAsset keeps the cached mesh alive through unused-asset unloading.
        var mesh = new Mesh { name = $"BaseBuilder {kind}", hideFlags = HideFlags.DontUnloadUnusedAsset,
            vertices = (Il2CppStructArray<Vector3>)vertices.ToArray(),
            uv = (Il2CppStructArray<Vector2>)uv.ToArray(),
            triangles = (Il2CppStructArray<int>)triangles.ToArray()
        };
        // Every face adds its own vertex copies, so recalculated normals stay flat per face and
        // the two sides of a face don't cancel.
        mesh.RecalculateNormals(); mesh.RecalculateBounds();
        _boxMeshes[key] = mesh;
        return mesh;
    }

    // Four slabs meeting at a common top. Built like the gable infill, once, and cached.
    private Mesh HipMesh()
    {
        // Keyed apart from the infill meshes (997) in the same cache.
        var key = new Vector3(999f, 0f, 0f);
        if (_boxMeshes.TryGetValue(key, out var cached) && cached != null) return cached;
        var footprint = new[] { new Vector3(-2f, 0f, -2f), new Vector3(-2f, 0f, 2f), new Vector3(2f, 0f, 2f), new Vector3(2f, 0f, -2f) };
        var vertices = new System.Collections.Generic.List<Vector3>();
        var triangles = new System.Collections.Generic.List<int>();
        var uv = new System.Collections.Generic.List<Vector2>();
        // Each footprint edge gives an upper triangle to the apex at 1.25 and an oppositely wound
        // triangle to a point at 1.2. The roof is therefore seen from below just under its top.
        // UVs project x and z at half scale, so the 4 m footprint spans 2 UV units.
        for (var side = 0; side < 4; side++)
        {
            var first = vertices.Count;
            var a = footprint[side]; var b = footprint[(side + 1) % 4];
            vertices.AddRange(new[] { a, new Vector3(0f, 1.25f, 0f), b, a, b, new Vector3(0f, 1.2f, 0f) });
            for (var i = 0; i < 6; i++) { triangles.Add(first + i); uv.Add(new Vector2(vertices[first + i].x, vertices[first + i].z) * 0.5f); }
        }
        var mesh = new Mesh { name = "BaseBuilder hip corner", hideFlags = HideFlags.DontUnloadUnusedAsset,
            vertices = (Il2CppStructArray<Vector3>)vertices.ToArray(),
            triangles = (Il2CppStructArray<int>)triangles.ToArray(),
            uv = (Il2CppStructArray<Vector2>)uv.ToArray()
        };
        mesh.RecalculateNormals(); mesh.RecalculateBounds();
        _boxMeshes[key] = mesh;
        return mesh;
    }

    /// <summary>
    /// Sets the colour both as the main colour and as _BaseColor where the shader has that
    /// property. Every material is recorded in _materials with the others this class creates.
    /// </summary>
    private Material MakeMaterial(Shader shader, string name, Color color)
    {
        var material = new Material(shader) { name = name, color = color, hideFlags = HideFlags.DontUnloadUnusedAsset };
        if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
        if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 0.12f);
        _materials.Add(material);
        return material;
    }

    // A copy of a vanilla material found by one of the given names, or a plain
    // lit fallback when none of them is loaded.
    private Material WorldMaterial(
        Shader fallback,
        string name,
        string[] names,
        Color defaultColor)
    {
        // Includes materials that are loaded but not in the scene; entries without a shader are
        // dropped before matching.
        var candidates = Resources.FindObjectsOfTypeAll<Material>()
            .Where(m => m != null && m.shader != null)
            .ToArray();
        Material source = null!;
        foreach (var candidate in names)
        {
            // Names are tried in the given order, so an earlier name wins. Within one name, an
            // exact match beats an " (Instance)" copy, and ordering by shader name makes the
            // choice independent of the order FindObjectsOfTypeAll returns.
            source = candidates.Where(m => m.name == candidate)
                .OrderBy(m => m.shader.name, System.StringComparer.Ordinal)
                .FirstOrDefault();
            // Instanced copies carry an " (Instance)" suffix.
            source ??= candidates.Where(m => m.name.Replace(" (Instance)", "") == candidate)
                .OrderBy(m => m.shader.name, System.StringComparer.Ordinal)
                .FirstOrDefault();
            if (source != null) break;
        }
        // With no match, a plain material in defaultColor is made on the fallback shader.
        if (source == null)
        {
            MelonLoader.MelonLogger.Warning(
                $"{name}: vanilla surface unavailable; using the plain lit fallback.");
            return MakeMaterial(fallback, name, defaultColor);
        }

        Material material;
        // A source with _Mat1_BaseTexture is not copied. Its texture is put on a fallback-shader
        // material as _BaseMap and as the main texture, tinted with defaultColor.
        if (source.HasProperty("_Mat1_BaseTexture"))
        {
            material = MakeMaterial(fallback, name, defaultColor);
            var baseTexture = source.GetTexture("_Mat1_BaseTexture");
            material.SetTexture("_BaseMap", baseTexture);
            material.mainTexture = baseTexture;
        }
        else
        {
            // Any other source is copied with all its properties and tracked like materials made
            // here.
            material = new Material(source) { name = name, hideFlags = HideFlags.DontUnloadUnusedAsset };
            _materials.Add(material);
        }
        // Both paths end with shadows received and emission off, whatever the source had.
        if (material.HasProperty("_ReceiveShadows")) material.SetFloat("_ReceiveShadows", 1f);
        material.DisableKeyword("_RECEIVE_SHADOWS_OFF");
        material.DisableKeyword("_EMISSION");
        if (material.HasProperty("_EmissionColor"))
            material.SetColor("_EmissionColor", Color.black);
        // Logs which vanilla material and shader were chosen, keyed by the material name.
        BuilderMod.Instance?.NoteOnce($"material {name}",
            $"{name}: {source.name}, shader {material.shader.name}");
        return material;
    }

    /// <summary>
    /// Emission is 1.4 times the colour, so (0.5, 0.5, 0.5) glows at (0.7, 0.7, 0.7), brighter than
    /// the surface itself.
    /// </summary>
    private Material OutlineMaterial(Shader shader, string name, Color color)
    {
        var material = MakeMaterial(shader, name, color);
        if (material.HasProperty("_EmissionColor"))
        {
            material.EnableKeyword("_EMISSION");
            material.SetColor("_EmissionColor", color * 1.4f);
        }
        return material;
    }

    public void Apply(World world)
    {
        Initialize();
        var desired = new System.Collections.Generic.HashSet<string>(world.Pieces.Select(p => p.Id));
        var touchedTown = false;   // ground-level changes invalidate the townspeople's routes
        // ToArray snapshots the ids because RemoveView changes Views during the loop.
        foreach (var id in Views.Keys.Where(id => !desired.Contains(id)).ToArray())
        {
            touchedTown |= Views[id].Data.Level == 0;
            RemoveView(id);
        }
        // Wall analysis runs only when a designed wall exists; otherwise every piece gets
        // WallVariant.Plain.
        var variants = world.Pieces.Any(p => WallLayout.Designed(p.Kind))
            ? WallLayout.Analyze(world)
            : new System.Collections.Generic.Dictionary<string, WallVariant>();

        foreach (var piece in world.Pieces)
        {
            // First throws when no anchor has the piece's AnchorId, so every piece must name an
            // existing anchor.
            var anchor = world.Anchors.First(x => x.Id == piece.AnchorId);
            var variant = variants.GetValueOrDefault(piece.Id, WallVariant.Plain);
            if (Views.TryGetValue(piece.Id, out var existing))
            {
                // A changed kind, style, pose or height rebuilds the view.
                // Everything else, including opened doors, keeps its object identity.
                var old = existing.Data;
                // Any of these differences removes the view, and control falls through to build a
                // new one below.
                if (old.Kind != piece.Kind || old.Style != piece.Style ||
                    !FreeStructureGeometry.SamePose(old, piece) ||
                    old.FoundationHeight != piece.FoundationHeight)
                {
                    touchedTown |= old.Level == 0;
                    RemoveView(piece.Id);
                }
                else
                {
                    // In place, only the data, pose, design variant and finish change. ApplyFinish
                    // does nothing unless the finish key moved, and continue skips creation.
                    existing.Data = piece;
                    SetPose(existing.Root, anchor, piece);
                    if (WallLayout.Designed(piece.Kind) && existing.Variant != variant)
                        ReplaceDesign(existing, variant);
                    ApplyFinish(existing);
                    continue;
                }
            }

            // World coordinates are needed here only for the pier test.
            var (pieceX, pieceY, pieceZ) = Rules.Position(anchor, piece);
            // A foundation standing over water is built as a pier.
            var pierLevel = piece.Kind == PieceKind.Foundation
                && SeaLevel.Pier(pieceX, pieceY, pieceZ, piece.FoundationHeight);
            var root = Create(piece.Kind, piece.Style, true, piece.FoundationHeight, variant, pierLevel);
            root.name = "BB_" + piece.Id;
            // With worldPositionStays false, the local pose set next is relative to the container.
            root.transform.SetParent(_container.transform, false);
            SetPose(root, anchor, piece);
            // Ground-level pieces take part in the townspeople's walking.
            if (piece.Level == 0) { TownWalkingBlock(root, piece.Kind, piece.FoundationHeight); touchedTown = true; }

            var view = new PieceView
            {
                Data = piece,
                Root = root,
                // Even a missing part must not stop the model from building,
                // saving or rollback: the view simply has no door to react.
                Door = root.transform.Find("Door pivot"),
                RightDoor = root.transform.Find("Right door pivot"),
                Variant = variant
            };
            // Shared materials are recorded before ApplyFinish so that an unpainted renderer can
            // get its material back.
            foreach (var r in root.GetComponentsInChildren<MeshRenderer>())
                view.OriginalMaterials[r] = r.sharedMaterial;
            // Obstacles are gathered from both leaves, including inactive ones, so TickDoors can
            // switch them without searching again.
            if (view.Door != null)
            {
                // The leaves carry nav obstacles; they are collected once so
                // they can be switched later.
                view.DoorObstacles = view.Door.GetComponentsInChildren<UnityEngine.AI.NavMeshObstacle>(true)
                    .Concat(view.RightDoor != null
                        ? view.RightDoor.GetComponentsInChildren<UnityEngine.AI.NavMeshObstacle>(true)
                        : System.Array.Empty<UnityEngine.AI.NavMeshObstacle>())
                    .ToArray();
                // Posing at once makes a door saved open appear open instead of swinging from
                // closed.
                view.DoorAngle = piece.DoorOpen ? -100f : 0f;
                PoseDoor(view);
                var handle = view.Door.Find("Door").gameObject;
                // The interaction sits on the door pivot and is shown at the handle.
                var interaction = view.Door.gameObject.AddComponent<InteractableObject>();
                interaction.onHovered = new UnityEngine.Events.UnityEvent();
                interaction.onInteractStart = new UnityEngine.Events.UnityEvent();
                interaction.onInteractEnd = new UnityEngine.Events.UnityEvent();
                interaction.SetInteractionType(InteractableObject.EInteractionType.Key_Press);
                interaction.MaxInteractionRange = 3f;
                interaction.displayLocationPoint = view.Door.Find("Handle");
                interaction.displayLocationCollider = handle.GetComponent<UnityEngine.Collider>();
                interaction.LimitInteractionAngle = false;
                // The action captures only the piece id, so later data updates reach it through
                // UseDoor.
                view.DoorAction = (UnityEngine.Events.UnityAction)new System.Action(() => BuilderMod.Instance?.UseDoor(piece.Id));
                interaction.onInteractStart.AddListener(view.DoorAction);
                view.Interaction = interaction;
            }
            ApplyFinish(view);

            // A light switch reuses the DoorAction and Interaction fields. Having no Door, it is
            // not in TickDoors' list, so its "Toggle lights" message is never overwritten.
            if (piece.Kind == PieceKind.LightSwitch)
            {
                var interaction = root.AddComponent<InteractableObject>();
                interaction.onHovered = new UnityEngine.Events.UnityEvent();
                interaction.onInteractStart = new UnityEngine.Events.UnityEvent();
                interaction.onInteractEnd = new UnityEngine.Events.UnityEvent();
                interaction.SetInteractionType(InteractableObject.EInteractionType.Key_Press);
                interaction.MaxInteractionRange = 3f;
                interaction.displayLocationPoint = root.transform;
                interaction.displayLocationCollider = root.GetComponentInChildren<UnityEngine.Collider>();
                interaction.SetMessage("Toggle lights");
                view.DoorAction = (UnityEngine.Events.UnityAction)new System.Action(() => BuilderMod.Instance?.ToggleLights(piece.Id));
                interaction.onInteractStart.AddListener(view.DoorAction);
                view.Interaction = interaction;
            }
            // The visual numbers its slots from 1.
            if (piece.Kind == PieceKind.DeliverySpot) BayVisual.SetSlot(root.transform, piece.DockSlot + 1);
            Views[piece.Id] = view;
        }

        // These run after the loop so they see every view of this world.
        EnsureGrids(world);
        WallSurfaces.Ensure(this, world);
        ReleaseUnusedPaint(world);
        // TickDoors relists door views on its next call.
        _doorViewsDirty = true;
        // The route reset runs at most once per Apply, however many ground-level pieces changed.
        if (touchedTown) ForgetTownRoutes();
    }

    // Townspeople follow cached navmesh routes. A ground-level rebuild can make
    // one of those routes cross a new wall, so the caches are cleared and the
    // routes are searched again.
    internal static int TownRoutesForgotten { get; private set; }

    /// <summary>
    /// Clears the shared navmesh cache, NPCMovement's static closest-point caches and each NPC's
    /// own route cache. An exception is reported once and leaves the counter unchanged.
    /// </summary>
    private static void ForgetTownRoutes()
    {
        try
        {
            Il2CppScheduleOne.DevUtilities.NavMeshUtility.ClearCache();
            Il2CppScheduleOne.NPCs.NPCMovement.cachedClosestReachablePoints?.Clear();
            Il2CppScheduleOne.NPCs.NPCMovement.cachedClosestPointKeys?.Clear();
            foreach (var npc in Il2CppScheduleOne.NPCs.NPCManager.NPCRegistry)
            {
                var movement = npc != null ? npc.Movement : null;
                if (movement == null) continue;
                GameApi.RouteCacheOf(movement)?.Paths?.Clear();
            }
            TownRoutesForgotten++;
        }
        catch (System.Exception exception)
        { QuietFailure.Once("Forgetting townspeople's routes after building", exception); }
    }

    // Door poses follow the saved world without remaking any visual. Returns false
    // when an expected object is missing.
    internal bool ApplyDoors(World world)
    {
        // Only the data is swapped; TickDoors then moves the leaves toward the new DoorOpen. A
        // missing view returns false after earlier pieces were already updated.
        if (!_initialized) return false;
        foreach (var piece in world.Pieces)
        {
            if (!Views.TryGetValue(piece.Id, out var view)) return false;
            view.Data = piece;
        }
        return true;
    }

    // Called once a frame. The views with doors are listed again after each rebuild.
    internal void TickDoors()
    {
        // The list is rebuilt only after Apply, not every frame.
        if (_doorViewsDirty)
        {
            _doorViews.Clear();
            foreach (var v in Views.Values)
                if (v.Door != null) _doorViews.Add(v);
            _doorViewsDirty = false;
        }
        foreach (var view in _doorViews)
        {
            if (view.Door == null || view.Root == null) continue;
            var got = view.Data.DoorOpen ? -100f : 0f;
            if (view.DoorAngle != got)
            {
                // At 240° a second, opening from 0 to -100 takes about 0.42 s. The last step lands
                // exactly on the target, so the inequality stops further posing.
                view.DoorAngle = Mathf.MoveTowardsAngle(view.DoorAngle, got, 240f * Time.deltaTime);
                PoseDoor(view);
            }
            // Automatic doors let the townspeople walk through; others block them.
            var walkable = !view.Data.AutoDoor;
            foreach (var obstacle in view.DoorObstacles)
                if (obstacle != null && obstacle.enabled != walkable) obstacle.enabled = walkable;
            if (view.Interaction != null)
            {
                var message = view.Data.DoorOpen ? "Close" : "Open";
                if (view.Interaction.message != message) view.Interaction.SetMessage(message);
                // While the mod blocks input, every door interaction is disabled; otherwise it is
                // back to the default state.
                var blocked = BuilderMod.Instance?.InputBlocked == true
                    ? InteractableObject.EInteractableState.Disabled
                    : InteractableObject.EInteractableState.Default;
                if (view.Interaction.interactionState != blocked)
                    view.Interaction.SetInteractableState(blocked);
            }
        }
    }

    /// <summary>
    /// A garage door is pinned at (0, 2.6, 2) and tilts about x by 0.9 × angle, so fully open
    /// (-100) is a 90° tilt. Other doors turn about y, the right leaf mirrored, so open is -100°
    /// left and +100° right.
    /// </summary>
    private static void PoseDoor(PieceView view)
    {
        if (view.Door == null) return;
        if (view.Data.Kind == PieceKind.GarageDoor)
        {
            view.Door.localPosition = new Vector3(0f, 2.6f, 2f);
            view.Door.localRotation = Quaternion.Euler(-view.DoorAngle * 0.9f, 0f, 0f);
        }
        else
        {
            view.Door.localRotation = Quaternion.Euler(0f, view.DoorAngle, 0f);
            // The right leaf swings the opposite way.
            if (view.RightDoor != null)
                view.RightDoor.localRotation = Quaternion.Euler(0f, -view.DoorAngle, 0f);
        }
    }

    // Paint swaps the shared meshes and materials of a view's renderers; an
    // unpainted surface gets its original mesh and material back. Nothing is
    // done while the finish key is unchanged.
    private void ApplyFinish(PieceView view)
    {
        // The finish key is stored before any renderer is touched; skipped kinds still record it
        // and return early next time.
        var key = WorldDiff.FinishKey(view.Data);
        if (view.FinishKey == key) return;
        view.FinishKey = key;
        MarkPatch(view.Root);
        view.Finish = view.Data.Paint; view.FinishColor = view.Data.PaintColor;
        var scope = new FinishScope { view = view };
        foreach (var renderer in view.Root.GetComponentsInChildren<MeshRenderer>())
        {
            var part = new PartScope { renderer = renderer };
            Material SideMaterial(PaintPattern? finish, string colour) => Finish(finish, colour, ref scope, ref part);
            Material Original(MeshRenderer r) => OriginalMaterial(r, ref scope);
            // Disabled renderers, "Protected surface", door leaves and all delivery-spot and
            // light-switch renderers keep their own look.
            if (!renderer.enabled || renderer.name == "Protected surface" ||
                (view.Door != null && renderer.transform.IsChildOf(view.Door)) ||
                (view.RightDoor != null && renderer.transform.IsChildOf(view.RightDoor)) ||
                view.Data.Kind == PieceKind.DeliverySpot || view.Data.Kind == PieceKind.LightSwitch)
                continue;
            var filter = renderer.GetComponent<MeshFilter>();
            var original = filter.sharedMesh;
            // A mesh derived here is mapped back to its base, so PaintMesh and FaceMesh never
            // derive from a derived mesh.
            if (_originalMeshes.TryGetValue(original, out var baseMesh)) original = baseMesh;
            // Edges, decks and roofs get three submeshes: sides in the main colour, then the
            // inside and outside finishes. For a deck, faces pointing up take the inside finish
            // and faces pointing down the outside. For a roof it is the reverse, and for an edge,
            // faces toward -z take the inside finish.
            if ((Rules.IsEdge(view.Data) || Rules.IsDeck(view.Data) || Rules.IsRoof(view.Data)) &&
                renderer.name == "Structure surface")
            {
                var direct = PaintMesh(original);
                filter.sharedMesh = FaceMesh(direct, Rules.IsEdge(view.Data) ? 0 :
                    Rules.IsDeck(view.Data) ? 1 : 2);
                renderer.sharedMaterials = new Material[] {
                    SideMaterial(null, view.Data.PaintColor),
                    SideMaterial(view.Data.InsidePaint, view.Data.InsideColor),
                    SideMaterial(view.Data.OutsidePaint, view.Data.OutsideColor)
                };
                continue;
            }
            // Trim falls back to the main paint, and it takes TrimColor only when a trim paint is
            // set.
            var paint = renderer.name == "Structure trim"
                ? view.Data.TrimPaint ?? view.Data.Paint
                : view.Data.Paint;
            var colour = renderer.name == "Structure trim" && view.Data.TrimPaint.HasValue ? view.Data.TrimColor
                : view.Data.PaintColor;
            // A paint of 0 restores the recorded mesh and material; only "Structure surface"
            // renderers get the paint mesh.
            if (paint != 0)
            {
                if (renderer.name == "Structure surface") filter.sharedMesh = PaintMesh(original);
                renderer.sharedMaterial = PaintMaterial(paint, colour);
            }
            else
            {
                filter.sharedMesh = original;
                renderer.sharedMaterial = Original(renderer);
            }
        }
    }

    /// <summary>
    /// Copies the mesh once per source and sorts its triangles into submeshes by the averaged
    /// normal along the chosen axis.
    /// </summary>
    private Mesh FaceMesh(Mesh source, int axis)
    {
        if (_faceMeshes.TryGetValue(source, out var cached)) return cached;
        var result = UnityEngine.Object.Instantiate(source);
        result.name = source.name + " inside outside";
        var triangles = source.triangles;
        var normals = source.normals;
        var faces = new[] { new System.Collections.Generic.List<int>(), new System.Collections.Generic.List<int>(), new System.Collections.Generic.List<int>() };
        for (var i = 0; i < triangles.Length; i += 3)
        {
            var normal = (normals[triangles[i]] + normals[triangles[i + 1]] + normals[triangles[i + 2]]) / 3f;
            var direction = axis == 1 ? -normal.y : axis == 0 ? normal.z : normal.y;
            // Beyond ±0.65 a face is inside (1) or outside (2), otherwise side (0). A normal with
            // z = 0.707 on axis 0 goes to 2; one with z = 0.5 goes to 0.
            var face = direction < -0.65f ? 1 : direction > 0.65f ? 2 : 0;
            faces[face].AddRange(new[] { triangles[i], triangles[i + 1], triangles[i + 2] });
        }
        result.subMeshCount = 3;
        for (var i = 0; i < 3; i++) result.SetTriangles(faces[i].ToArray(), i);
        _faceMeshes[source] = result;
        // Records the root base mesh, following the chain if the source is itself derived, so
        // ApplyFinish can recover it.
        _originalMeshes[result] = _originalMeshes.GetValueOrDefault(source, source);
        return result;
    }
}
