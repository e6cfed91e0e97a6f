/*
 * Grafts a working copy of one of the game's native water taps onto a buildable sink prefab, then
 * tracks live sinks so the game's own fill interaction can run on them under this code's rules.
 * ConfigurePrefab picks a self-contained donor Tap, clones it under the sink, and rebuilds its
 * visuals and events. It then aligns the clone to the bowl and appends it to the sink's
 * NetworkObject behaviours. Register links each live sink's GUID and tap pointer to one Sink
 * record, and Begin seats the equipped container and starts the tap while thread-static fields
 * mark that start as authorized. Interact, Hover, PlayerUser and Held let other taps through
 * unchanged, while Remove, Cancel, Tick and Dispose stop an active fill and drop the records.
 */
using Il2CppFishNet.Object;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.PlayerTasks;
using Il2CppScheduleOne.Property;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Events;
using Object = UnityEngine.Object;

namespace BaseBuilder;

internal static partial class NativeSinkTaps
{
    private const string TapName = "BaseBuilder native sink tap";
    internal const string BasinMarker = "Basin floor point";
    /// <summary>
    /// Native pointers of the tap and container that Begin is starting, and of the tap that Cancel
    /// is tearing down. Each is zero when idle and is restored in a finally block, so a nested call
    /// sees the outer value again afterwards.
    /// </summary>
    [ThreadStatic] private static long _authorizedStart, _authorizedContainer, _cleanup;
    /// <summary>
    /// Found once by ConfigurePrefab and reused for every later sink prefab; Dispose clears it so
    /// the next configuration searches again.
    /// </summary>
    private static Tap _donor;
    /// <summary>
    /// Destroyed is the exact listener Register added, kept so Remove and Dispose can detach that
    /// same instance.
    /// </summary>
    private sealed record Sink(BuildableItem Item, Tap Tap, UnityAction Destroyed);
    /// <summary>
    /// Keyed by the item GUID string. ByTap holds the same record under the tap's native pointer,
    /// and the two are always filled and emptied together.
    /// </summary>
    private static readonly Dictionary<string, Sink> Sinks = new(StringComparer.Ordinal);
    private static readonly Dictionary<long, Sink> ByTap = new();

    /// <summary>
    /// Stop uses this to invoke the StopTask method looked up on the base task class, passing no
    /// arguments.
    /// </summary>
    [DllImport("GameAssembly", EntryPoint = "il2cpp_runtime_invoke", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr RuntimeInvoke(IntPtr method, IntPtr instance, IntPtr arguments,
        out IntPtr exception);

    /// <summary>
    /// A null reference counts as outside, so a missing required part makes Complete fail.
    /// IsChildOf is also true for the root itself.
    /// </summary>
    private static bool Inside(Transform root, Component reference) =>
        reference != null && reference.transform.IsChildOf(root);

    /// <summary>
    /// A tap qualifies as donor only when every part it references lives in its own hierarchy, so a
    /// clone's references land inside the clone. Optional parts may be null instead.
    /// </summary>
    private static bool Complete(Tap tap)
    {
        var root = tap.transform;
        return Inside(root, tap._interactable) && Inside(root, tap._handleClickable) &&
               Inside(root, tap._handleTransform) && Inside(root, tap.CameraPos) &&
               Inside(root, tap.FillableModelContainer) && Inside(root, tap._waterParticles) &&
               Inside(root, tap._waterRunningSound) && Inside(root, tap._squeakSound) &&
               Inside(root, tap._handlePromptAnchor) && tap._handlePromptData != null &&
               (tap._interactable.displayLocationCollider == null ||
                Inside(root, tap._interactable.displayLocationCollider)) &&
               (tap._interactable.displayLocationPoint == null ||
                Inside(root, tap._interactable.displayLocationPoint)) &&
               (tap._handleClickable._gamepadLureLocationOverride == null ||
                Inside(root, tap._handleClickable._gamepadLureLocationOverride)) &&
               (tap._waterRunningSound._audioSource == null ||
                Inside(root, tap._waterRunningSound._audioSource)) &&
               (tap._squeakSound._audioSource == null || Inside(root, tap._squeakSound._audioSource));
    }

    internal static void ConfigurePrefab(BuildableItem item, bool facesPlusZ = false)
    {
        // Resources.FindObjectsOfTypeAll also returns inactive objects. Ordering complete taps by
        // full hierarchy path with ordinal comparison makes the choice repeatable between runs.
        if (_donor == null)
            _donor = Resources.FindObjectsOfTypeAll<Tap>().Where(t => t != null && t.gameObject.scene.name == "Main"
                    && Complete(t))
                .OrderBy(t => Path(t.transform), StringComparer.Ordinal).FirstOrDefault();
        if (_donor == null) throw new InvalidOperationException("A complete native tap prefab is required for working sinks.");
        var network = item.GetComponent<NetworkObject>() ?? throw new InvalidOperationException("Working sink has no native network prefab.");
        // The clone is parented under the sink and kept inactive while it is rebuilt. It is only
        // activated at the very end, after it has joined the sink's network behaviours.
        var clone = Object.Instantiate(_donor.gameObject, item.transform);
        clone.name = TapName;
        clone.SetActive(false);
        var tap = clone.GetComponent<Tap>() ?? throw new InvalidOperationException("Native tap source lost its Tap component.");
        // Re-checking the clone confirms that instantiation remapped every reference into the
        // copy.
        if (!Complete(tap)) throw new InvalidOperationException("Native tap clone retains an external scene reference.");
        // Nested NetworkObjects are removed so the tap is networked only through the sink's own
        // NetworkObject. The next check then requires the Tap itself to be the only
        // NetworkBehaviour left.
        foreach (var child in clone.GetComponentsInChildren<NetworkObject>(true)) Object.DestroyImmediate(child);
        if (clone.GetComponentsInChildren<NetworkBehaviour>(true).Any(b =>
                b.Pointer != tap.Pointer)) throw new InvalidOperationException("Native tap source contains unsupported extra network behaviors.");
        // Fresh events drop any listeners carried over from the donor, so hovering or clicking the
        // clone triggers nothing wired to the original tap.
        tap._interactable.onHovered = new UnityEvent();
        tap._interactable.onInteractStart = new UnityEvent();
        tap._interactable.onInteractEnd = new UnityEvent();
        tap._interactable.MaxInteractionRange = 3f; tap._interactable.LimitInteractionAngle = false;
        tap._interactable.RequiresUniqueClick = true;
        tap._handleClickable.onClickStart = new UnityEvent<RaycastHit>();
        tap._handleClickable.onClickEnd = new UnityEvent();
        tap._handleClickable.ClickableEnabled = false;
        // Held, user, flow and flag state are reset so the clone starts closed and unused,
        // whatever state the donor was in when copied.
        tap._handleClickable._IsHeld_k__BackingField = false;
        tap._IsHeldOpen_k__BackingField = false; tap._PlayerUserObject_k__BackingField = tap._NPCUserObject_k__BackingField = null;
        tap._normalizedTapFlow = 0f; tap.field_Private_Boolean_0 = tap.field_Private_Boolean_1 = false;
        // Only the highest detail level of the donor's LOD groups is copied as visible geometry.
        var included = new HashSet<long>(); var excluded = new HashSet<long>();
        // A renderer listed in LOD0 and also in a lower level lands in both sets. ExceptWith below
        // removes it from excluded, so it is still copied.
        foreach (var group in _donor.GetComponentsInChildren<LODGroup>(true))
        {
            var lods = group.GetLODs();
            if (lods.Length > 0)
                foreach (var renderer in lods[0].renderers)
                    if (renderer != null) included.Add(renderer.Pointer.ToInt64());
            for (var level = 1; level < lods.Length; level++)
                foreach (var renderer in lods[level].renderers)
                    if (renderer != null) excluded.Add(renderer.Pointer.ToInt64());
        }
        excluded.ExceptWith(included);
        // A renderer is copied when it is enabled or listed in LOD0, unless it appears only in
        // lower detail levels.
        foreach (var source in _donor.GetComponentsInChildren<MeshRenderer>(true).Where(r =>
                     (r.enabled || included.Contains(r.Pointer.ToInt64())) && !excluded.Contains(r.Pointer.ToInt64())))
        {
            // Because the clone mirrors the donor's hierarchy, the donor-relative path finds the
            // matching transform in the clone. An empty path means the tap root itself.
            var relative = Relative(_donor.transform, source.transform);
            var parent = relative.Length == 0 ? clone.transform : clone.transform.Find(relative);
            if (parent == null) throw new InvalidOperationException("Native tap geometry has an unmatched clone transform.");
            var visible = SceneModels.Copy(source.transform, source);
            if (visible == null) throw new InvalidOperationException("Native tap has unreadable visible geometry.");
            foreach (var renderer in visible.GetComponentsInChildren<MeshRenderer>(true))
            {
                var materials = renderer.sharedMaterials.ToArray();
                var changed = false;
                for (var index = 0; index < materials.Length; index++)
                {
                    var materialName = materials[index]?.name ?? "";
                    // The test is on the source renderer's name, so every material slot of the
                    // Black, Handle and Drain parts keeps the donor's material.
                    if (source.name is "Black" or "Handle" or "Drain") continue;
                    // Any other slot whose material name contains steel, copper or brown, in any
                    // letter case, gets the shared fitting finish. The array is written back only
                    // when a slot changed.
                    if (materialName.Contains("steel", StringComparison.OrdinalIgnoreCase) ||
                        materialName.Contains("copper", StringComparison.OrdinalIgnoreCase) ||
                        materialName.Contains("brown", StringComparison.OrdinalIgnoreCase))
                    {
                        materials[index] = HomeFurnitureModels.FittingMetalFinish;
                        changed = true;
                    }
                }
                if (changed) renderer.sharedMaterials = new Il2CppReferenceArray<Material>(materials);
            }
            visible.transform.SetParent(parent, false);
            visible.name = "Native tap visible " + source.name;
            visible.SetActive(true);
        }
        // Once the visible copies are in place, the LODGroups are removed and so is every original
        // renderer and its MeshFilter. The only renderers kept are those whose parent's name
        // carries the visible-copy prefix.
        foreach (var group in clone.GetComponentsInChildren<LODGroup>(true)) Object.DestroyImmediate(group);
        foreach (var renderer in clone.GetComponentsInChildren<MeshRenderer>(true).Where(r =>
                     !r.transform.parent.name.StartsWith("Native tap visible ", StringComparison.Ordinal)))
        {
            Object.DestroyImmediate(renderer.GetComponent<MeshFilter>());
            Object.DestroyImmediate(renderer);
        }
        var bowl = item.transform.Find("Furniture model") ?? throw new InvalidOperationException("Working sink has no bowl model.");
        // These defaults point the faucet along local -Z, put the container anchor at height 1.03
        // and place the camera at (0, 1.6, -1.05). With facesPlusZ, values come from the measured
        // rim instead: a rim at 0.9 gives a surface of 0.95 and a camera at (0, 1.55, 0.7).
        var surface = 1.03f; var faucetDirection = Vector3.back;
        var camera = new Vector3(0f, 1.6f, -1.05f);
        if (facesPlusZ)
        {
            var rim = SceneModels.TopSurface(bowl.gameObject, item.transform) ?? throw new InvalidOperationException("Working sink has no measurable rim.");
            surface = rim + .05f; faucetDirection = Vector3.forward;
            camera = new Vector3(0f, rim + .65f, .7f);
            // The bowl's inner marker can sit above/outside the actual concave
            // floor, so spot placement samples the model triangles instead.
            var marker = new GameObject(BasinMarker);
            marker.transform.SetParent(item.transform, false);
            // The marker's height is the median floor height found by BowlFloor, and it sits on
            // the sink's vertical axis.
            marker.transform.localPosition = new Vector3(0f, BowlFloor(bowl.gameObject, item.transform, rim), 0f);
        }
        // ToArray takes a snapshot before anything is destroyed. Each renderer is also dropped
        // from MeshesToCull, so the list holds no destroyed renderers.
        foreach (var child in bowl.GetComponentsInChildren<Transform>(true).Where(t => t.name is "Tap stem" or "Tap spout").ToArray())
        {
            foreach (var renderer in child.GetComponentsInChildren<MeshRenderer>(true)) item.MeshesToCull?.Remove(renderer);
            Object.DestroyImmediate(child.gameObject);
        }
        // The single solid collider is replaced by per-renderer colliders on layer 0. These are
        // concave mesh colliders for +Z sinks, so the bowl's hollow stays open, and boxes sized
        // from mesh bounds otherwise.
        var collision = item.transform.Find("Furniture solid collision")?.GetComponent<Collider>();
        if (collision != null) collision.enabled = false;
        var pivot = new Vector3(0f, surface, 0f);
        foreach (var r in bowl.GetComponentsInChildren<MeshRenderer>(true).Where(r => r.enabled))
        {
            var mesh = r.GetComponent<MeshFilter>()?.sharedMesh;
            if (mesh == null) continue;
            if (facesPlusZ)
            {
                var collider = r.GetComponent<MeshCollider>() ?? r.gameObject.AddComponent<MeshCollider>();
                collider.convex = false; collider.sharedMesh = mesh;
                collider.enabled = true; collider.isTrigger = false; r.gameObject.layer = 0;
            }
            else
            {
                var box = r.GetComponent<BoxCollider>() ?? r.gameObject.AddComponent<BoxCollider>();
                box.center = mesh.bounds.center; box.size = mesh.bounds.size;
                box.enabled = true; box.isTrigger = false; r.gameObject.layer = 0;
            }
        }
        // The donor's world scale and rotation are set as the clone's local values relative to the
        // sink. The clone is then turned and shifted from there.
        clone.transform.localScale = _donor.transform.lossyScale;
        clone.transform.localRotation = _donor.transform.rotation;
        clone.transform.localPosition = Vector3.zero;
        // The horizontal item-space direction from the container anchor to the donor's camera
        // serves as the tap's facing. For example, a facing of +X turned toward Vector3.back gives
        // a signed angle of 90 degrees about up. A facing shorter than 0.1 is rejected.
        var initial = item.transform.InverseTransformDirection(tap.CameraPos.position - tap.FillableModelContainer.position);
        initial.y = 0f;
        if (initial.sqrMagnitude < .01f) throw new InvalidOperationException("Native tap has no usable close-up camera approach.");
        clone.transform.localRotation = Quaternion.AngleAxis(
                               Vector3.SignedAngle(initial, faucetDirection, Vector3.up), Vector3.up) *
                           clone.transform.localRotation;
        // After the rotation, the clone is shifted so its container anchor lands exactly on the
        // pivot (0, surface, 0) in item space.
        var prefabUpLocal = item.transform.InverseTransformPoint(tap.FillableModelContainer.position);
        clone.transform.localPosition += pivot - prefabUpLocal;
        // Recompute the presentation camera for the sink and its container anchor.
        tap.CameraPos.position = item.transform.TransformPoint(camera);
        // The camera aims at the point midway between the handle and the container anchor, raised
        // 0.08 along the sink's up axis.
        var spout = (tap._handleTransform.position + tap.FillableModelContainer.position) * .5f +
                    item.transform.up * .08f;
        tap.CameraPos.rotation = Quaternion.LookRotation(spout - tap.CameraPos.position, item.transform.up);
        // The tap becomes the last behaviour, so its index equals the existing count. That index
        // is passed as a byte, so at most 254 earlier behaviours are allowed. The initialized flag
        // is reset so the enlarged list is set up again before the clone activates.
        var behaviors = network.NetworkBehaviours.ToArray();
        if (behaviors.Length >= 255) throw new InvalidOperationException(
            "Native sink behavior limit exceeded.");
        tap.SerializeComponents(network, (byte)behaviors.Length);
        network._networkBehaviours = new Il2CppReferenceArray<NetworkBehaviour>(behaviors.Append(tap).ToArray());
        network._disabledNetworkBehavioursInitialized = false;
        network.InitializeNetworkBehavioursIfDisabled();
        clone.SetActive(true);
    }

    /// <summary>
    /// Lowers the container onto the basin floor while keeping its horizontal position, then
    /// re-aims the close-up camera at it.
    /// </summary>
    private static void SeatContainer(Tap tap, WaterContainerInstance water)
    {
        var item = Item(tap);
        var prefab = water.WaterContainerDefinition.FillablePrefab;
        // The eight corners of the prefab's local bounds go through its local position, rotation
        // and scale. The result is an axis-aligned box in the space of the container anchor.
        var matrix = Matrix4x4.TRS(prefab.transform.localPosition, prefab.transform.localRotation,
            prefab.transform.localScale);
        var bounds = SceneModels.LocalBounds(prefab.gameObject);
        var local = new Bounds(matrix.MultiplyPoint3x4(bounds.center), Vector3.zero);
        for (var x = -1; x <= 1; x += 2) for (var y = -1; y <= 1; y += 2) for (var z = -1; z <= 1; z += 2)
            local.Encapsulate(matrix.MultiplyPoint3x4(
                bounds.center + Vector3.Scale(bounds.extents, new Vector3(x, y, z))));
        // Prefer the visible basin floor geometry; the marker is only a fallback.
        var floor = item.GetComponentsInChildren<MeshRenderer>(true)
            .FirstOrDefault(r => r.name == "Basin floor");
        // The marker is looked up only when no Basin floor renderer exists, so a sink with that
        // renderer needs no marker.
        var marker = floor == null
            ? (item.transform.Find(BasinMarker) ?? throw new InvalidOperationException(
                "Working sink has no basin floor."))
            : null;
        var bowl = floor != null
            ? item.transform.InverseTransformPoint(floor.transform.TransformPoint(new Vector3(0f, .5f, 0f)))
            : item.transform.InverseTransformPoint(marker.position);
        // Keep the container's horizontal position and seat its lowest point on the basin floor.
        var target = item.transform.InverseTransformPoint(
            tap.FillableModelContainer.position);
        // Example: a floor at y 0.40 and a box bottom of -0.05 give target.y = 0.40 + 0.012 + 0.05
        // = 0.462. That leaves the container's lowest point 0.012 above the floor.
        target.y = bowl.y + .012f - local.min.y;
        tap.FillableModelContainer.position = item.transform.TransformPoint(target);
        var waterCenter = tap.FillableModelContainer.TransformPoint(local.center);
        // The camera is re-aimed midway between the handle and the seated container's centre.
        var issueAt = (tap._handleTransform.position + waterCenter) * .5f;
        tap.CameraPos.rotation = Quaternion.LookRotation(issueAt - tap.CameraPos.position,
            item.transform.up);
    }

    // Classic concave bowl: project sparse floor samples onto the native
    // model's interior surface and use their median height.
    private static float BowlFloor(GameObject model, Transform frame, float rim)
    {
        // Five sample points in the frame's XZ plane: the centre and 0.08 either side on X and Z.
        // Vector2.y holds the Z coordinate here.
        var samples = new[]
        {
            Vector2.zero, new(.08f, 0), new(-.08f, 0), new(0, .08f), new(0, -.08f)
        };
        // float.MinValue marks a sample that no triangle has covered yet. For each sample, the
        // highest triangle height at least 0.02 below the rim wins.
        var heights = Enumerable.Repeat(float.MinValue, samples.Length).ToArray();
        foreach (var filter in model.GetComponentsInChildren<MeshFilter>(true))
        {
            var mesh = filter.sharedMesh;
            // Meshes without CPU-readable data are skipped. If every mesh is skipped, no heights
            // are found and the method throws.
            if (mesh == null || !mesh.isReadable) continue;
            var vertices = mesh.vertices.Select(v =>
                frame.InverseTransformPoint(filter.transform.TransformPoint(v))).ToArray();
            var triangles = mesh.triangles.ToArray();
            for (var i = 0; i + 2 < triangles.Length; i += 3)
                for (var j = 0; j < samples.Length; j++)
                    if (HeightAt(vertices[triangles[i]], vertices[triangles[i + 1]], vertices[triangles[i + 2]],
                            samples[j], out var y) && y < rim - .02f && y > heights[j]) heights[j] = y;
        }
        var found = heights.Where(y => y > float.MinValue).OrderBy(y => y).ToArray();
        if (found.Length == 0) throw new InvalidOperationException("Working sink has no basin floor under its tap.");
        // Median of the samples that found a floor. For example, heights 0.30, 0.31, 0.31 and 0.33
        // give index 2, which is 0.31. With all five found, the middle one is taken.
        return found[found.Length / 2];
    }

    /// <summary>
    /// Barycentric test in the XZ plane, with p.y standing for Z. Example: a=(0,1,0), b=(1,1,0),
    /// c=(0,1,1) and p=(0.25,0.25) give a denominator of 1 and weights 0.5, 0.25 and 0.25, so y is
    /// 1.
    /// </summary>
    private static bool HeightAt(Vector3 a, Vector3 b, Vector3 c, Vector2 p, out float y)
    {
        y = 0;
        var denominator = (b.z - c.z) * (a.x - c.x) + (c.x - b.x) * (a.z - c.z);
        // A near-zero denominator means the triangle has no area seen from above, such as a
        // vertical wall, so it cannot give a height.
        if (Math.Abs(denominator) < 1e-9f) return false;
        var wa = ((b.z - c.z) * (p.x - c.x) + (c.x - b.x) * (p.y - c.z)) / denominator;
        var wb = ((c.z - a.z) * (p.x - c.x) + (a.x - c.x) * (p.y - c.z)) / denominator;
        var wc = 1 - wa - wb;
        // The small negative tolerance still counts points lying on an edge as inside.
        if (wa < -1e-5f || wb < -1e-5f || wc < -1e-5f) return false;
        y = wa * a.y + wb * b.y + wc * c.y;
        return true;
    }

    /// <summary>
    /// Lists names from the root down to the transform, joined by '/', and stops after 40 levels.
    /// It serves only as the sort key for choosing the donor.
    /// </summary>
    private static string Path(Transform transform)
    {
        var parts = new List<string>();
        for (var i = 0; i < 40 && transform != null; i++, transform = transform.parent) parts.Add(transform.name);
        parts.Reverse();
        return string.Join('/', parts);
    }

    // The path from root down to a transform beneath it, as Transform.Find takes it; empty for root.
    private static string Relative(Transform root, Transform transform)
    {
        var parts = new List<string>();
        for (; transform != null && transform != root; transform = transform.parent) parts.Add(transform.name);
        // Reaching null means root was never an ancestor, so the geometry could not be matched in
        // the clone.
        if (transform == null) throw new InvalidOperationException("Native tap geometry lies outside its tap.");
        parts.Reverse();
        return string.Join('/', parts);
    }

    // Takes on the tap that ConfigurePrefab put in this sink; the sink is let go when it is destroyed.
    internal static Tap Register(BuildableItem item)
    {
        var guid = item.GUID.ToString();
        var tap = item.transform.Find(TapName)?.GetComponent<Tap>() ?? throw new InvalidOperationException("Working sink has no native tap.");
        // Clearing any earlier record first cancels its fill and detaches its listener, so
        // registering the same GUID again leaves no stale entry or duplicate listener.
        Remove(guid);
        UnityAction destroyed = new Action(() => Remove(guid));
        item.onDestroyed.AddListener(destroyed);
        Sinks[guid] = ByTap[tap.Pointer.ToInt64()] = new Sink(item, tap, destroyed);
        return tap;
    }

    // Starts the game's own fill at this sink's tap for the container validated for it: the container
    // is seated in the basin first, then the native interaction runs with this start authorized.
    internal static bool Begin(string guid, WaterContainerInstance container, out string reason)
    {
        reason = "";
        var tap = Get(guid);
        // A container with no definition or fillable prefab fails here, so SeatContainer always
        // has a prefab to measure.
        if (tap == null || Item(tap) == null || container?.WaterContainerDefinition?.FillablePrefab == null)
        { reason = "This sink isn't ready yet."; return false; }
        // The previous authorization is saved and restored in the finally block. The marks
        // therefore hold only while Tap.Interacted runs, including if it throws.
        var (start, held) = (_authorizedStart, _authorizedContainer);
        try
        {
            _authorizedStart = tap.Pointer.ToInt64(); _authorizedContainer = container.Pointer.ToInt64();
            SeatContainer(tap, container);
            tap.Interacted();
        }
        finally { (_authorizedStart, _authorizedContainer) = (start, held); }
        return true;
    }

    /// <summary>
    /// Returns null for an unknown GUID or for a tap Unity has already destroyed.
    /// </summary>
    internal static Tap Get(string guid) => Sinks.TryGetValue(guid, out var sink) && sink.Tap != null ? sink.Tap : null;
    internal static BuildableItem Item(Tap tap) => tap != null && ByTap.TryGetValue(tap.Pointer.ToInt64(), out var sink) ? sink.Item : null;
    /// <summary>
    /// Registered taps match by pointer. An unregistered tap also counts when it carries the tap
    /// name and sits under an item that UsefulHomes.IsSink accepts.
    /// </summary>
    internal static bool IsOurs(Tap tap) => tap != null && (ByTap.ContainsKey(tap.Pointer.ToInt64()) ||
        tap.name == TapName && UsefulHomes.IsSink(tap.GetComponentInParent<BuildableItem>()?.ItemInstance?.ID ?? ""));

    internal static bool Interact(Tap tap)
    {
        _ = IsOurs(tap);
        // A start that Begin authorized for this tap and the container in hand passes through to
        // the game's own handler; any other press on one of these taps is blocked here and routed
        // through refill validation and Begin instead.
        if (!IsOurs(tap) || _authorizedStart == tap.Pointer.ToInt64() &&
            _authorizedContainer == (PlayerSingleton<PlayerInventory>.Instance?.EquippedItem?.Pointer.ToInt64() ?? 0)) return true;
        var item = Item(tap); var facade = BuilderMod.Instance;
        if (item == null || facade == null) return false;
        var container = PlayerSingleton<PlayerInventory>.Instance?.EquippedItem?.TryCast<WaterContainerInstance>();
        // Failures from refill validation or from Begin show their reason for 4 seconds. Either
        // way the press itself returns false.
        if (!UsefulHomes.ValidateRefill(item.GUID.ToString(), Player.Local, out var reason) ||
            !Begin(item.GUID.ToString(), container, out reason)) facade.Notify(reason, 4f);
        return false;
    }

    internal static void Hover(Tap tap, ref bool result, ref string reason)
    {
        // This only narrows a result that is already true; taps on other objects are left
        // untouched.
        if (!result || !IsOurs(tap)) return; var item = Item(tap); var facade = BuilderMod.Instance;
        // A missing mod instance also counts as blocked, since null is not false. An active task
        // hides the prompt with an empty reason.
        if (facade?.InputBlocked != false || Singleton<TaskManager>.Instance?.IsTaskActive == true)
        { result = false; reason = ""; return; }
        if (!UsefulHomes.ValidateUse(item, Player.Local, out reason)) result = false;
    }

    internal static bool PlayerUser(Tap tap, NetworkObject requested)
    {
        if (!IsOurs(tap)) return true;
        // While Cancel is tearing this tap down, only clearing the user is accepted.
        if (_cleanup == tap.Pointer.ToInt64()) return requested == null;
        // Clearing the user while the tap is held open also closes it. A server-initialized tap
        // uses the RPC logic method, and any other tap uses SetHeldOpen.
        if (requested == null && tap.IsHeldOpen)
        {
            if (tap.IsServerInitialized) tap.RpcLogic___SetHeldOpen_1140765316(false);
            else tap.SetHeldOpen(false);
        }
        return true;
    }

    /// <summary>
    /// During this tap's cleanup only closing is permitted; every other case passes.
    /// </summary>
    internal static bool Held(Tap tap, bool open) => !IsOurs(tap) || _cleanup != tap.Pointer.ToInt64() || !open;

    internal static void Remove(string guid)
    {
        if (!Sinks.Remove(guid, out var sink)) return;
        // The fill is cancelled before the listener and pointer entry are removed, while the
        // record still links tap and item.
        Cancel(sink.Tap); if (sink.Item != null) sink.Item.onDestroyed.RemoveListener(sink.Destroyed);
        ByTap.Remove(sink.Tap.Pointer.ToInt64());
    }

    private static void Stop(FillWaterContainer task, Tap tap)
    {
        // The task's own CancelTask is tried first when the tap and fillable are still present. If
        // it throws or they are missing, the manual teardown below runs instead.
        try { if (tap != null && task._tap != null && task._fillable != null) { task.CancelTask(); return; } }
        catch (Exception exception) { BuilderMod.Instance?.LoggerInstance.Warning("Completing interrupted native sink cleanup: " + exception.Message); }
        if (tap != null) tap.SetHandleEnabled(false);
        var fillable = task._fillable;
        if (fillable != null)
        {
            if (fillable.Visuals != null) fillable.Visuals.UnassignWaterContainer();
            Object.Destroy(fillable.gameObject);
        }
        // Camera transform and field-of-view overrides are released over 0.15 seconds before the
        // base StopTask runs. Any native exception from that call is raised as a managed one.
        PlayerSingleton<PlayerCamera>.Instance?.StopTransformOverride(.15f, true, true);
        PlayerSingleton<PlayerCamera>.Instance?.StopFOVOverride(.15f);
        var stop = IL2CPP.il2cpp_class_get_method_from_name(Il2CppClassPointerStore<Il2CppScheduleOne.PlayerTasks.Task>.NativeClassPtr, "StopTask", 0);
        if (stop == IntPtr.Zero) throw new InvalidOperationException("Native task base cleanup metadata is unavailable.");
        RuntimeInvoke(stop, task.Pointer, IntPtr.Zero, out var nativeException); Il2CppException.RaiseExceptionIfNecessary(nativeException);
    }
    private static void Cancel(Tap tap)
    {
        // Only a current fill task on this very tap is stopped. The old cleanup value is restored
        // afterwards.
        var task = Singleton<TaskManager>.Instance?.CurrentTask?.TryCast<FillWaterContainer>(); var old = _cleanup;
        try
        {
            // Setting _cleanup first lets PlayerUser and Held accept only release calls while this
            // tap is reset.
            _cleanup = tap.Pointer.ToInt64();
            if (task?.TaskActive == true && task._tap?.Pointer == tap.Pointer) Stop(task, tap);
            if (tap != null && tap.IsServerInitialized)
            {
                tap.RpcLogic___SetHeldOpen_1140765316(false);
                tap.RpcLogic___SetPlayerUser_3323014238(null);
            }
        }
        finally { _cleanup = old; }
    }
    internal static void Tick()
    {
        var task = Singleton<TaskManager>.Instance?.CurrentTask?.TryCast<FillWaterContainer>();
        // Called repeatedly; an active fill on one of these taps is cancelled as soon as
        // ValidateUse fails for the local player.
        if (task?.TaskActive == true && IsOurs(task._tap) && !UsefulHomes.ValidateUse(Item(task._tap), Player.Local, out _)) Cancel(task._tap);
    }
    internal static void Dispose()
    {
        // Each sink's fill is cancelled and its listener detached. Clearing the donor makes the
        // next ConfigurePrefab search again.
        foreach (var sink in Sinks.Values)
        { Cancel(sink.Tap); if (sink.Item != null) sink.Item.onDestroyed.RemoveListener(sink.Destroyed); }
        Sinks.Clear(); ByTap.Clear(); _donor = null;
    }
}
