/*
 * Makes curtains, blinds, sinks and cupboards usable inside owned or custom homes. ConfigurePrefab
 * adjusts a furnishing's prefab by kind, and the Validate methods check a player's toggle or
 * refill request before it is applied. Tick runs each frame: it runs the helper ticks, then every
 * half second drops entries whose items were destroyed and discovers new furnishings from
 * LiveFurnishings. It then animates every registered cover toward the open state stored in
 * world.HomeOpen. The static dictionaries, keyed by GUID string, are the shared state. Dispose
 * removes the added components and resets that state, and Tick calls it whenever the world is not
 * ready.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppFishNet;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Core;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.ItemFramework;
using UnityEngine;
using UnityEngine.Events;

namespace BaseBuilder;

static class UsefulHomes
{
    /// <summary>
    /// Runtime state for one curtain or blind. The rest poses are captured once in AddCover.
    /// Openness runs from 0 (closed) to 1 (open). MessageOpen and Blocked cache what was last
    /// pushed to the interaction, so the interaction is only updated when a value changes.
    /// </summary>
    sealed class Cover
    {
        public BuildableItem Item;
        public InteractableObject Interaction;
        public UnityAction Action;
        public Transform Left, Right, Slats, Bottom;
        public Vector3 LeftPosition, RightPosition, LeftScale, RightScale, BottomPosition;
        public float Openness, LeftWidth, RightWidth, SlatsTop;
        public bool Initialized, MessageOpen;
        /// <summary>
        /// Null until the first tick, so the first comparison with the current blocked flag always
        /// differs and sets the interactable state.
        /// </summary>
        public bool? Blocked;
        public Transform Model;
        public Vector3 ModelPosition, ModelScale = Vector3.one;
        /// <summary>
        /// FittedAt starts with a NaN x, which never compares equal to a real position, so the
        /// first tick always runs Fit.
        /// </summary>
        public Transform[] SlatPieces = Array.Empty<Transform>(); public Vector3[] SlatPositions = Array.Empty<Vector3>(), SlatScales = Array.Empty<Vector3>(); public Vector3 FittedAt = new(float.NaN, 0, 0);
    }
    sealed record Sink(BuildableItem Item, Tap Tap);
    /// <summary>
    /// These three maps are keyed by the item's GUID string, the same key used by world.HomeOpen
    /// and by toggle requests.
    /// </summary>
    static readonly Dictionary<string, Cover> Covers = new(StringComparer.Ordinal);
    static readonly Dictionary<string, Sink> Sinks = new(StringComparer.Ordinal);
    static readonly Dictionary<string, StorageEntityInteractable> Cupboards = new(StringComparer.Ordinal);
    /// <summary>
    /// Realtime at which the next prune and discovery pass may run; 0 makes the next tick scan at
    /// once.
    /// </summary>
    static float _nextScan;
    /// <summary>
    /// Revision of LiveFurnishings seen by the last discovery pass; -1 after a reset.
    /// </summary>
    static int _discoveryRevision = -1;
    static bool _pendingDiscovery;
    /// <summary>
    /// Scratch list of keys to remove, so no dictionary is changed while it is being enumerated.
    /// </summary>
    static readonly List<string> Stale = new();
    /// <summary>
    /// GUIDs whose setup threw; they are skipped on every pass until Dispose clears the set.
    /// </summary>
    static readonly HashSet<string> Unusable = new(StringComparer.Ordinal);
    /// <summary>
    /// A furnishing counts as a cupboard by either id prefix or by having a catalog storage entry.
    /// </summary>
    internal static bool IsCupboard(string id) => id.StartsWith("bb_decor_kitchencupboard_", StringComparison.Ordinal) || id.StartsWith("bb_decor_bathroomcabinet_", StringComparison.Ordinal) || FurnitureCatalog.PropStorage(id) != null;
    internal static bool IsSink(string id) => id.StartsWith("bb_decor_kitchensink_", StringComparison.Ordinal) || id.StartsWith("bb_decor_bathroomsink_", StringComparison.Ordinal) || id == "bb_decor_utilitysink_original";
    internal static bool IsCover(string id) => id.StartsWith("bb_decor_curtains_", StringComparison.Ordinal) || id.StartsWith("bb_decor_blinds_", StringComparison.Ordinal);
    /// <summary>
    /// Only furnishings in a custom property or an owned property get working interactions.
    /// </summary>
    static bool WorkingProperty(BuildableItem item) => item.ParentProperty != null && (CustomProperties.IsCustom(item.ParentProperty) || item.ParentProperty.IsOwned);

    /// <summary>
    /// Only one branch applies per id: covers first, then sinks, then cupboards. Ids of any other
    /// kind are left unchanged.
    /// </summary>
    internal static void ConfigurePrefab(BuildableItem item, string id)
    {
        if (IsCover(id)) { ConfigureCoverColliders(item); return; }
        if (IsSink(id)) { NativeSinkTaps.ConfigurePrefab(item, FurnitureCatalog.FacesPlusZ(id)); return; }
        if (!IsCupboard(id)) return;
        // A cupboard id on a prefab without the native placeable storage throws here rather than
        // producing a cupboard that cannot store anything.
        var storage = item.TryCast<PlaceableStorageEntity>()?.StorageEntity
            ?? throw new InvalidOperationException("Cupboard requires the native placeable-storage prefab.");
        var prop = FurnitureCatalog.PropStorage(id);
        // Uses the catalog's slot count if there is one, otherwise two slots.
        storage.SlotCount = prop?.Slots ?? 2;
        storage.DisplayRowCount = 1;
        storage.EmptyOnSleep = false;
        storage.StorageEntityName = prop?.Name ?? (id.Contains("kitchen") ? "Kitchen Cupboard" : "Bathroom Cabinet");
        // For example, 2 slots gives "Two storage slots" and 4 gives "4 storage slots".
        storage.StorageEntitySubtitle = storage.SlotCount == 2 ? "Two storage slots" : storage.SlotCount + " storage slots";
        // Disables the prefab's own interactions so that only the interactable added later by
        // AddCupboard responds.
        foreach (var interaction in item.GetComponentsInChildren<InteractableObject>(true)) interaction.enabled = false;
        foreach (var visualizer in item.GetComponentsInChildren<StorageVisualizer>(true)) HideStoredDisplay(item, visualizer);
    }

    /// <summary>
    /// Returns true only when the visualizer's container was hidden. It refuses when the container
    /// is missing, is the item's root, or is an ancestor of the item, because hiding it would hide
    /// the whole furnishing.
    /// </summary>
    internal static bool HideStoredDisplay(BuildableItem item, StorageVisualizer visualizer)
    {
        var container = visualizer.ItemContainer;
        if (container == null || container == item.transform || item.transform.IsChildOf(container)) return false;
        // A renderer or collider that does not belong to a StoredItem means the container also
        // holds real geometry. The method reports this once and keeps the display visible.
        if (container.GetComponentsInChildren<Renderer>(true).Any(r => r.GetComponentInParent<StoredItem>() == null) ||
            container.GetComponentsInChildren<Collider>(true).Any(c => c.GetComponentInParent<StoredItem>() == null))
        { QuietFailure.Once("Hiding a cupboard's borrowed shelf display", new InvalidOperationException("its container " + container.name + " holds other parts")); return false; }
        if (container.gameObject.activeSelf) container.gameObject.SetActive(false);
        var stored = container.GetComponentsInChildren<StoredItem>(true);
        if (stored.Length > 0)
        {
            // Destroys the stored item objects and clears the visualizer's list so it does not
            // keep references to them.
            foreach (var part in stored) if (part != null) UnityEngine.Object.Destroy(part.gameObject);
            visualizer.activeStoredItems?.Clear();
        }
        return true;
    }

    /// <summary>
    /// Runs on cover prefabs. It disables the broad prop collider and re-centres the two curtain
    /// halves. It then gives each visible mesh a solid box collider matching its mesh bounds.
    /// </summary>
    static void ConfigureCoverColliders(BuildableItem item)
    {
        // The broad prop collider contains the model and the hidden window wall.
        var broad = item.transform.Find("Furniture solid collision")?.GetComponent<Collider>();
        if (broad != null) broad.enabled = false;
        var left = Named(item, "CurtainLeft");
        var right = Named(item, "CurtainRight");
        if (left != null && right != null)
        {
            // Account for any accepted mesh scale.
            float width = SceneModels.LocalBounds(left.gameObject).size.x * left.localScale.x;
            // The halves meet at the centre with a 5 mm inset. For a half 1.2 m wide, left x
            // becomes -0.595 and right x becomes 0.595.
            var p = left.localPosition; p.x = -width * 0.5f + 0.005f; left.localPosition = p;
            p = right.localPosition; p.x = width * 0.5f - 0.005f; right.localPosition = p;
        }
        foreach (var renderer in (item.transform.Find("Furniture model") ?? throw new InvalidOperationException("Window covering has no visible model.")).GetComponentsInChildren<MeshRenderer>(true))
        {
            var mesh = renderer.GetComponent<MeshFilter>()?.sharedMesh;
            if (mesh == null) continue;
            // Reuses an existing BoxCollider instead of stacking a second one.
            var box = renderer.GetComponent<BoxCollider>() ?? renderer.gameObject.AddComponent<BoxCollider>();
            box.center = mesh.bounds.center;
            box.size = mesh.bounds.size;
            box.enabled = true;
            box.isTrigger = false;
            // Important prefab geometry must remain on the ordinary world layer.
            renderer.gameObject.layer = 0;
        }
    }

    /// <summary>
    /// Returns null for a malformed GUID, an unknown GUID, a non-BuildableItem, or an item that is
    /// uninitialized, destroyed or inactive.
    /// </summary>
    internal static BuildableItem Find(string guid)
    {
        // Parsing first keeps malformed strings away from the Il2Cpp Guid constructor.
        if (!Guid.TryParse(guid, out _)) return null;
        if (!Il2Cpp.GUIDManager.guidToObject.TryGetValue(new Il2CppSystem.Guid(guid), out var raw)) return null;
        var item = raw.TryCast<BuildableItem>();
        return item != null && item.Initialized && !item.IsDestroyed && item.gameObject.activeInHierarchy ? item : null;
    }

    /// <summary>
    /// Checks run in order and the first failure sets the reason: game loading, availability,
    /// distance, then permission.
    /// </summary>
    internal static bool ValidateUse(BuildableItem item, Player actor, out string reason)
    {
        reason = "";
        var mod = BuilderMod.Instance;
        var load = Singleton<LoadManager>.Instance;
        if (load == null || !load.IsGameLoaded || load.IsLoading) { reason = "Wait until the home finishes loading."; return false; }
        if (mod?.WorldReady != true || item == null || !item.Initialized || item.IsDestroyed || !item.gameObject.activeInHierarchy || !WorkingProperty(item)) { reason = "That furnishing is no longer available in an owned home."; return false; }
        // The 3.5 m limit is slightly larger than the 3 m interaction range, which leaves some
        // margin between what the client offers and what validation accepts.
        if (actor == null || actor.IsArrested || Reach(actor.transform.position, item) > 3.5f) { reason = "Move closer to the furnishing."; return false; }
        // The permission anchor comes from the piece supporting the furnishing. In a custom
        // property with no supporting piece, the property's own anchor is used.
        string support = FurnishingPermissions.Support(item); var piece = mod.State.Pieces.FirstOrDefault(p => p.Id == support);
        var anchor = piece == null ? null : mod.State.Anchors.FirstOrDefault(a => a.Id == piece.AnchorId);
        if (anchor == null && CustomProperties.IsCustom(item.ParentProperty)) anchor = mod.State.Anchors.FirstOrDefault(a => a.PropertyCode == item.ParentProperty.PropertyCode);
        // && binds tighter than ||, so access is denied when a custom property has no anchor at
        // all, or when an anchor exists and does not allow "homeopen".
        if (CustomProperties.IsCustom(item.ParentProperty) && anchor == null || anchor != null && !BasePermissions.Allows(anchor, actor.PlayerCode, "homeopen", actor.IsLocalPlayer && mod.IsHost)) { reason = "The base owner has not granted access to this furnishing."; return false; }
        return true;
    }
    /// <summary>
    /// Distance to the nearer of the item's pivot and its bounding collider. For a large item whose
    /// pivot is 4 m away but whose bounds edge is 1 m away, the result is 1 m.
    /// </summary>
    static float Reach(Vector3 from, BuildableItem item)
    {
        float reach = Vector3.Distance(from, item.transform.position);
        var collider = item.BoundingCollider;
        if (collider != null && collider.enabled && collider.gameObject.activeInHierarchy)
            reach = Math.Min(reach, Vector3.Distance(from, collider.bounds.ClosestPoint(from)));
        return reach;
    }

    /// <summary>
    /// Toggling applies to window coverings and lamp props; every other furnishing is refused.
    /// </summary>
    internal static bool ValidateToggle(BuildRequest request, Player actor, out string reason)
    {
        var item = Find(request.Target);
        if (!ValidateUse(item, actor, out reason)) return false;
        string id = item.ItemInstance?.ID ?? "";
        if (!IsCover(id) && !FurnitureCatalog.IsLampProp(id))
        { reason = "That furnishing cannot be opened, closed or switched."; return false; }
        return true;
    }

    /// <summary>
    /// The player must hold a water container with positive capacity that is below 99.9% full.
    /// </summary>
    internal static bool ValidateRefill(string sinkId, Player actor, out string reason)
    {
        var item = Find(sinkId);
        if (!ValidateUse(item, actor, out reason)) return false;
        if (!IsSink(item.ItemInstance?.ID ?? "")) { reason = "This is not a working sink."; return false; }
        var container = actor.GetEquippedItem()?.TryCast<WaterContainerInstance>();
        if (container?.WaterContainerDefinition == null || container.WaterContainerDefinition.Capacity <= 0) { reason = "Equip a watering can or spray bottle first."; return false; }
        if (container.NormalizedFillAmount >= 0.999f) { reason = "This container is already full."; return false; }
        return true;
    }

    internal static void Tick(World world)
    {
        var mod = BuilderMod.Instance;
        // With no ready world, all state is torn down on every tick until the world becomes ready
        // again.
        if (mod?.WorldReady != true) { Dispose(); return; }
        NativeSinkTaps.Tick();
        LiveFurnishings.Refresh();
        Tabletop.Tick();
        GroundFollow.Tick();
        if (Time.realtimeSinceStartup >= _nextScan)
        {
            // Uses realtime, so scanning continues at two passes per second even when game time is
            // paused or scaled.
            _nextScan = Time.realtimeSinceStartup + 0.5f;
            Stale.Clear();
            foreach (var pair in Covers) if (pair.Value.Item == null || pair.Value.Item.IsDestroyed) Stale.Add(pair.Key);
            foreach (var id in Stale)
            {
                // Removing the listener and destroying the added interaction leaves no component
                // behind on an item that still exists as a Unity object.
                var cover = Covers[id]; if (cover.Interaction != null) { cover.Interaction.onInteractStart.RemoveListener(cover.Action); UnityEngine.Object.Destroy(cover.Interaction); }
                Covers.Remove(id);
            }
            Stale.Clear();
            foreach (var pair in Sinks) if (pair.Value.Item == null || pair.Value.Item.IsDestroyed) Stale.Add(pair.Key);
            foreach (var id in Stale) { NativeSinkTaps.Remove(id); Sinks.Remove(id); }
            // A cupboard is stale when its interactable is gone or its parent item is destroyed.
            // If no parent BuildableItem is found, the entry is kept.
            Stale.Clear(); foreach (var pair in Cupboards) if (pair.Value == null || (pair.Value.GetComponentInParent<BuildableItem>()?.IsDestroyed ?? false)) Stale.Add(pair.Key);
            foreach (var id in Stale) { var old = Cupboards[id]; if (old != null) UnityEngine.Object.Destroy(old); Cupboards.Remove(id); }
            // A furnishing's GameObject can still be inactive just after it is created or moved.
            // The revision alone is therefore insufficient: keep retrying while a managed,
            // still-inactive fixture awaits discovery.
            if (_pendingDiscovery || _discoveryRevision != LiveFurnishings.Revision)
            {
                _pendingDiscovery = false;
                foreach (var item in LiveFurnishings.Items)
                {
                    if (item == null || !item.Initialized || item.IsDestroyed || !WorkingProperty(item)) continue;
                    var id = item.ItemInstance?.ID ?? "";
                    if (!IsCover(id) && !IsSink(id) && !IsCupboard(id) && !NativeSaveStations.IsButton(id)) continue;
                    // Do not record a permanent unusable failure just because this fixture
                    // is still inactive.
                    if (!item.gameObject.activeInHierarchy) { _pendingDiscovery = true; continue; }
                    // Stable key shared with the dictionaries and with world.HomeOpen.
                    string guid = item.GUID.ToString();
                    if (Unusable.Contains(guid)) continue;
                    // Any exception marks the GUID unusable. The warning is then logged once
                    // instead of on every discovery pass.
                    try
                    {
                        if (IsCover(id) && !Covers.ContainsKey(guid)) AddCover(item, guid);
                        else if (IsSink(id) && !Sinks.ContainsKey(guid)) AddSink(item, guid);
                        else if (IsCupboard(id) && !Cupboards.ContainsKey(guid)) AddCupboard(item, guid);
                        else if (NativeSaveStations.IsButton(id)) NativeSaveStations.Register(item);
                    }
                    catch (Exception ex) { Unusable.Add(guid); mod.LoggerInstance.Warning($"Furnishing {id} ({guid}) interaction is unavailable: {ex.Message}"); }
                }
                // The revision is recorded only after the whole pass, so a later change triggers
                // another pass.
                _discoveryRevision = LiveFurnishings.Revision;
            }
        }
        // Read once so every cover in this frame uses the same blocked state.
        bool blocked = mod.InputBlocked;
        foreach (var (guid, cover) in Covers)
        {
            if (cover.Item == null || cover.Item.IsDestroyed || !cover.Item.gameObject.activeInHierarchy) continue;
            // Refits only when the item has moved since the last fit.
            if (cover.Item.transform.position != cover.FittedAt) Fit(cover);
            // A GUID missing from HomeOpen counts as closed.
            bool open = world.HomeOpen.TryGetValue(guid, out var wanted) && wanted;
            // This is computed before Openness moves. The frame that reaches 0 or 1 therefore
            // still writes the final pose, and once settled no transforms are written.
            bool animate = !cover.Initialized || cover.Openness != (open ? 1 : 0);
            // On first registration the cover snaps to its saved state instead of animating from
            // closed.
            if (!cover.Initialized) cover.Openness = open ? 1 : 0;
            // A rate of 2.5 per second means a full open or close takes 0.4 s of real time.
            cover.Openness = Mathf.MoveTowards(cover.Openness, open ? 1 : 0, Time.unscaledDeltaTime * 2.5f);
            if (animate)
            {
                // Smoothstep easing. For example, openness 0.25 gives t = 0.15625, and 0.5 gives t
                // = 0.5.
                float t = cover.Openness * cover.Openness * (3 - 2 * cover.Openness);
                if (cover.Left != null)
                {
                    // Each curtain narrows to 17% of its width. It also slides outward by up to
                    // 41.5% of its width; a 0.9 m half moves about 0.37 m when fully open.
                    cover.Left.localScale = Vector3.Scale(cover.LeftScale, new(Mathf.Lerp(1f, 0.17f, t), 1, 1));
                    cover.Left.localPosition = cover.LeftPosition + Vector3.left * (cover.LeftWidth * 0.415f * t);
                }
                if (cover.Right != null)
                {
                    cover.Right.localScale = Vector3.Scale(cover.RightScale, new(Mathf.Lerp(1f, 0.17f, t), 1, 1));
                    cover.Right.localPosition = cover.RightPosition + Vector3.right * (cover.RightWidth * 0.415f * t);
                }
                if (cover.Slats != null)
                {
                    // Blinds fold to 6% of their height. Each slat's y offset and y scale are
                    // multiplied by the same factor, so the stack collapses toward the Slats
                    // origin.
                    float folded = Mathf.Lerp(1f, 0.06f, t);
                    for (int i = 0; i < cover.SlatPieces.Length; i++)
                    {
                        var p = cover.SlatPositions[i];
                        cover.SlatPieces[i].localPosition = new(p.x, p.y * folded, p.z);
                        cover.SlatPieces[i].localScale = Vector3.Scale(cover.SlatScales[i], new(1, folded, 1));
                    }
                }
                // The bottom rail rises from its rest height to 8 cm below the slats' top.
                if (cover.Bottom != null) cover.Bottom.localPosition = new(cover.BottomPosition.x, Mathf.Lerp(cover.BottomPosition.y, cover.SlatsTop - 0.08f, t), cover.BottomPosition.z);
            }
            // The prompt names the action the player would take, so an open cover reads "Close".
            if (!cover.Initialized || cover.MessageOpen != open) { cover.Interaction.SetMessage(open ? "Close" : "Open"); cover.MessageOpen = open; }
            if (cover.Blocked != blocked)
            {
                cover.Interaction.SetInteractableState(blocked ? InteractableObject.EInteractableState.Disabled : InteractableObject.EInteractableState.Default);
                cover.Blocked = blocked;
            }
            cover.Initialized = true;
        }
        // Cupboard interactions are switched only when they differ from the wanted state, which is
        // enabled whenever input is not blocked.
        foreach (var interaction in Cupboards.Values) if (interaction != null && interaction.enabled == blocked) interaction.enabled = !blocked;
        NativeSaveStations.Tick();
    }

    /// <summary>
    /// Uses the given collider, or else the first enabled solid collider not on layer 19. The
    /// component can be hosted on a different object than the collider, which then only serves as
    /// the display location.
    /// </summary>
    static InteractableObject Interaction(BuildableItem item, UnityAction action, Collider target = null, GameObject host = null)
    {
        var collider = target ?? item.GetComponentsInChildren<Collider>(true).FirstOrDefault(c => c.enabled && !c.isTrigger && c.gameObject.layer != 19)
            ?? throw new InvalidOperationException("Working furnishing has no visible interaction collider.");
        var result = (host ?? collider.gameObject).AddComponent<InteractableObject>();
        // Fresh event objects are assigned so that the listener added below is attached to this
        // component's own event.
        result.onHovered = new();
        result.onInteractStart = new();
        result.onInteractEnd = new();
        result.SetInteractionType(InteractableObject.EInteractionType.Key_Press);
        result.SetInteractableState(InteractableObject.EInteractableState.Default);
        result.MaxInteractionRange = 3f;
        result.RequiresUniqueClick = true;
        result.LimitInteractionAngle = false;
        result.displayLocationCollider = collider;
        result.displayLocationPoint = collider.transform;
        result.onInteractStart.AddListener(action);
        return result;
    }

    /// <summary>
    /// Searches the item itself and all descendants, including inactive ones, and returns the first
    /// exact name match.
    /// </summary>
    static Transform Named(BuildableItem item, string name)
        => item.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);

    /// <summary>
    /// Captures the rest pose of every animated part, so the Tick animation can always work from
    /// those originals.
    /// </summary>
    static void AddCover(BuildableItem item, string guid)
    {
        var cover = new Cover
        {
            Item = item,
            Left = Named(item, "CurtainLeft"),
            Right = Named(item, "CurtainRight"),
            Slats = Named(item, "BlindSlats"),
            Bottom = Named(item, "BlindBottom"),
        };
        // With neither curtains nor slats there is nothing to animate. The item is not registered
        // and not marked unusable, so a later discovery pass reaches it again.
        if (cover.Left == null && cover.Slats == null)
        {
            BuilderMod.Instance?.LoggerInstance.Warning("Window covering has no animated geometry: " + item.ItemInstance.ID);
            return;
        }
        if (cover.Left != null)
        {
            cover.LeftPosition = cover.Left.localPosition;
            cover.LeftScale = cover.Left.localScale;
            cover.LeftWidth = SceneModels.LocalBounds(cover.Left.gameObject).size.x * cover.LeftScale.x;
        }
        if (cover.Right != null) { cover.RightPosition = cover.Right.localPosition; cover.RightScale = cover.Right.localScale; cover.RightWidth = SceneModels.LocalBounds(cover.Right.gameObject).size.x * cover.RightScale.x; }
        if (cover.Slats != null)
        {
            cover.SlatsTop = cover.Slats.localPosition.y;
            // Only children named exactly "Blind slat" or "Blind tape" fold; the positions and
            // scales at matching indexes are their rest poses.
            cover.SlatPieces = cover.Slats.GetComponentsInChildren<Transform>(true).Where(t => t.name is "Blind slat" or "Blind tape").ToArray();
            cover.SlatPositions = cover.SlatPieces.Select(t => t.localPosition).ToArray(); cover.SlatScales = cover.SlatPieces.Select(t => t.localScale).ToArray();
        }
        if (cover.Bottom != null) cover.BottomPosition = cover.Bottom.localPosition;
        // The action does not change the cover directly. It sends a toggle request by GUID, and
        // the new state comes back through world.HomeOpen.
        cover.Action = (UnityAction)(() => { var mod = BuilderMod.Instance; if (mod?.InputBlocked == false) mod.RequestHomeToggle(guid); });
        // A missing header collider throws, so Tick marks this cover unusable.
        var anchorCollider = Named(item, "Curtain pole")?.GetComponent<Collider>() ?? Named(item, "Blind header")?.GetComponent<Collider>() ?? throw new InvalidOperationException("Window covering has no stable header interaction collider.");
        cover.Model = item.transform.Find("Furniture model");
        if (cover.Model != null) { cover.ModelPosition = cover.Model.localPosition; cover.ModelScale = cover.Model.localScale; }
        // Hosting on the model keeps the interaction on the object that Fit moves and scales,
        // while the header collider sets where the prompt appears.
        cover.Interaction = Interaction(item, cover.Action, anchorCollider, cover.Model?.gameObject);
        Covers[guid] = cover;
    }

    /// <summary>
    /// Returns the opening's centre and size in the window piece's local space for the two window
    /// kinds; every other kind returns false.
    /// </summary>
    internal static bool WindowOpening(PieceKind kind, out Vector3 centre, out Vector2 size)
    {
        switch (kind)
        {
            case PieceKind.Window: centre = new Vector3(0, 1.7f, 2f); size = new Vector2(1.6f, 1.2f); return true;
            case PieceKind.LargeWindow: centre = new Vector3(0, 1.6f, 2f); size = new Vector2(2.9f, 2f); return true;
            default: centre = default; size = default; return false;
        }
    }

    /// <summary>
    /// Resets the model to its rest pose. If the supporting piece is a window aligned with the
    /// cover, it then centres and scales the model over that opening. FittedAt is set before any
    /// early return, so a failed fit is retried only after the cover moves again.
    /// </summary>
    static void Fit(Cover cover)
    {
        var item = cover.Item; cover.FittedAt = item.transform.position;
        // Start each fit from the model's original placement.
        if (cover.Model == null) return;
        cover.Model.localPosition = cover.ModelPosition;
        cover.Model.localScale = cover.ModelScale;
        var mod = BuilderMod.Instance;
        string support = FurnishingPermissions.Support(item);
        var piece = support == null ? null : mod?.State.Pieces.FirstOrDefault(p => p.Id == support);
        if (piece == null || mod?.Renderer == null || !mod.Renderer.Views.TryGetValue(piece.Id, out var view) || view.Root == null
            || !WindowOpening(piece.Kind, out var opening, out var size)) return;
        var source = view.Root.transform; var local = item.transform.InverseTransformPoint(source.TransformPoint(opening));
        // The axes must be parallel or opposite within about 18 degrees (|cos| ≥ 0.95). The
        // opening centre must also lie within half its size plus 0.6 m of the cover's origin.
        if (Mathf.Abs(item.transform.InverseTransformDirection(source.right).x) < 0.95f
            || Mathf.Abs(local.x) > size.x * 0.5f + 0.6f || Mathf.Abs(local.y) > size.y * 0.5f + 0.6f) return;
        bool pair = cover.Left != null;
        // Curtain halves of 0.9 m give an original width of 1.79. On a Window that gives x scale
        // (1.6 + 0.3) / 1.79 ≈ 1.06 and y scale (1.2 + 0.3) / 1.56 ≈ 0.96. Blinds use (1.6 + 0.1)
        // / 1.62 ≈ 1.05 and (1.2 + 0.1) / 1.3 = 1.
        float originalWidth = pair ? cover.LeftWidth + cover.RightWidth - 0.01f : 1.62f;
        float originalHeight = pair ? 1.56f : 1.3f;
        float overlap = pair ? 0.30f : 0.10f;
        cover.Model.localPosition = new(local.x, local.y, cover.ModelPosition.z);
        cover.Model.localScale = new((size.x + overlap) / originalWidth, (size.y + overlap) / originalHeight, cover.ModelScale.z);
    }

    static void AddSink(BuildableItem item, string guid)
    {
        // NativeSinkTaps owns the tap; this map only tracks the item so destroyed sinks can be
        // passed to NativeSinkTaps.Remove.
        Sinks[guid] = new(item, NativeSinkTaps.Register(item));
    }

    static void AddCupboard(BuildableItem item, string guid)
    {
        var storage = item.TryCast<PlaceableStorageEntity>()?.StorageEntity ?? throw new InvalidOperationException("Cupboard lost its native storage component.");
        // First throws when no solid collider exists; Tick catches that and marks the cupboard
        // unusable.
        var collider = item.GetComponentsInChildren<Collider>(true).First(c => c.enabled && !c.isTrigger && c.gameObject.layer != 19);
        var interaction = collider.gameObject.AddComponent<StorageEntityInteractable>();
        interaction.StorageEntity = storage;
        // Events are created only where the component left them null, so existing event objects
        // are reused.
        interaction.onHovered ??= new(); interaction.onInteractStart ??= new(); interaction.onInteractEnd ??= new();
        interaction.SetInteractionType(InteractableObject.EInteractionType.Key_Press);
        interaction.MaxInteractionRange = 3f;
        interaction.RequiresUniqueClick = true;
        interaction.displayLocationCollider = collider;
        interaction.displayLocationPoint = collider.transform;
        interaction.LimitInteractionAngle = false;
        Cupboards[guid] = interaction;
        // Copies the prompt of another storage interactable on the item, skipping blanks and the
        // "<Message>" placeholder, and falls back to "Open".
        string message = item.GetComponentsInChildren<StorageEntityInteractable>(true).Where(i => i != interaction).Select(i => i.message).FirstOrDefault(m => !string.IsNullOrWhiteSpace(m) && m != "<Message>") ?? "Open";
        interaction.SetMessage(message);
        foreach (var visualizer in item.GetComponentsInChildren<StorageVisualizer>(true)) HideStoredDisplay(item, visualizer);
    }

    /// <summary>
    /// Destroys only components this class added, then clears every helper and static field. The
    /// next Tick after the world is ready scans immediately and runs discovery from scratch.
    /// </summary>
    internal static void Dispose()
    {
        foreach (var cover in Covers.Values) if (cover.Interaction != null) { cover.Interaction.onInteractStart.RemoveListener(cover.Action); UnityEngine.Object.Destroy(cover.Interaction); }
        foreach (var interaction in Cupboards.Values) if (interaction != null) UnityEngine.Object.Destroy(interaction);
        NativeSinkTaps.Dispose();
        Tabletop.Clear(); GroundFollow.Clear(); Covers.Clear(); Sinks.Clear(); Cupboards.Clear(); Stale.Clear(); Unusable.Clear(); _nextScan = 0f; _discoveryRevision = -1; _pendingDiscovery = false;
        LiveFurnishings.Clear(); FurnitureCulling.Clear();
        NativeSaveStations.Dispose();
    }
}
