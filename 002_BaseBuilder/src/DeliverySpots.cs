/*
 * Turns Base Builder delivery markers into working van bays by building LoadingDock, ParkingLot
 * and detector objects under the matching game Property. Apply reconciles the world's markers with
 * live bays, then rewrites each touched property's LoadingDocks array: the game's own docks come
 * first, followed by one entry per bay slot, with gaps filled by inactive placeholder docks.
 * RestoreRegistration re-registers bay GUIDs, and SyncRoutePicker toggles the route-picking
 * colliders. RefreshDropdown redraws the delivery shop's dock dropdown from active docks and
 * stores the row-to-dock map in DropdownIndices. Dispose puts back the captured dock arrays and
 * destroys what was built.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.UI.Phone.Delivery;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;

namespace BaseBuilder;
// Each Base Builder delivery marker is one base van delivery bay on the map.
// The game's DeliveryManager works on LoadingDock objects: the dock provides
// access points and parking, orders are registered by dock GUID, and
// ParkingSpot.AlignmentPoint is used for parking.
// Base bays occupy unused slots first, then append fresh slots. BaseBuilder
// opens those slots by expanding the bounded dock array before game code sees
// the dropdown. The save remains this mod's intent; every visible dock and
// parking zone is reconstructed on restore.
internal sealed class DeliverySpots : IDisposable
{
    internal const string PickerName = "Route picker surface";
    /// <summary>
    /// The parking spot sits 2.05 m toward local -z from the bay centre, on the same side as the
    /// entry point.
    /// </summary>
    internal const float VanParkingShift = 2.05f;
    /// <summary>
    /// Label for dropdown row 0, which maps to dock index -1, meaning no dock.
    /// </summary>
    internal const string NoDock = "-";
    /// <summary>
    /// Live objects for one marker. Picker stays null for placeholder slots.
    /// </summary>
    internal sealed class Bay
    {
        internal Piece Piece;
        internal GameObject Root;
        internal LoadingDock Dock;
        internal Property Property;
        internal GameObject Picker;
    }
    /// <summary>
    /// Keyed by marker piece Id, which is also the dock's GUID.
    /// </summary>
    internal readonly Dictionary<string, Bay> Bays = [];
    /// <summary>
    /// The game's dock array for each property, captured before any bay was added. Its length is
    /// the offset where bay slots begin, and Dispose restores it.
    /// </summary>
    private readonly Dictionary<string, LoadingDock[]> _original = [];
    /// <summary>
    /// Inactive filler docks keyed by (property code, slot). They keep the array positions between
    /// real bays.
    /// </summary>
    private readonly Dictionary<(string, int), Bay> _placeholders = [];
    /// <summary>
    /// Marker ids whose property was not found. They are skipped until the next scan.
    /// </summary>
    private readonly HashSet<string> _missing = new(StringComparer.Ordinal);
    private float _nextMissingScan;
    /// <summary>
    /// Per shop pointer, maps each dropdown row to a dock array index. Row 0 is always -1.
    /// </summary>
    internal static readonly Dictionary<long, int[]> DropdownIndices = [];
    /// <summary>
    /// An index at or past the captured prefix is a bay slot. For example, with 3 game docks, index
    /// 3 is slot 0.
    /// </summary>
    internal bool IsCustomDestination(string property, int index)
        => property.StartsWith("bb_", StringComparison.Ordinal) ||
           (_original.TryGetValue(property, out var original) && index >= original.Length);

    // Dock slots are bounded (0..15) and may be created by another client for
    // the same property. Claim the lowest free one for a newly built bay.
    internal static int NextSlot(World world, string propertyCode)
    {
        // Collects the slots already taken on this property. A marker whose anchor is absent makes
        // First throw.
        var used = world.Pieces.Where(p => p.Kind == PieceKind.DeliverySpot &&
            world.Anchors.First(a => a.Id == p.AnchorId).PropertyCode == propertyCode)
            .Select(p => p.DockSlot).ToHashSet();
        // Returns the lowest free slot. For example, used {0,1,3} gives 2, and -1 only when all 16
        // are taken, which CheckPlacement reports as full.
        for (int i = 0; i < 16; i++) if (!used.Contains(i)) return i;
        return -1;
    }

    /// <summary>
    /// Checks run in order and the first failure sets reason. The same rotation as Create is used
    /// so the checked area matches the built bay.
    /// </summary>
    internal static bool CheckPlacement(
        Anchor a, Piece p, Player actor, BuildRenderer renderer, out string reason)
    {
        reason = "";
        if (string.IsNullOrEmpty(a.PropertyCode))
        {
            reason = "Build a floor for your base, then place its delivery bay within 60 m.";
            return false;
        }
        if (p.DockSlot < 0)
        {
            reason = "This property already has 16 base delivery bays.";
            return false;
        }
        var position = Rules.Position(a, p);
        var center = new Vector3(position.X, position.Y, position.Z);
        var rotation = Quaternion.Euler(0, (a.Rotation + p.Rotation) * 90, 0);
        // -1 selects every physics layer.
        const int mask = -1;
        // A thin slab about 4.5 m × 7.5 m just above the ground. Triggers are included so another
        // bay's colliders are hit. Only a different delivery-spot piece blocks placement.
        foreach (var hit in Physics.OverlapBox(
            center + Vector3.up * 0.025f, new Vector3(2.24f, 0.10f, 3.74f), rotation, mask,
            QueryTriggerInteraction.Collide))
        {
            if (hit == null || renderer == null) continue;
            var existing = renderer.Hit(hit);
            if (existing?.Data.Kind == PieceKind.DeliverySpot &&
                existing.Data.Id != p.Id)
            {
                reason = "A delivery bay already occupies this space.";
                return false;
            }
        }

        // Probes the four corners at ±2.15 m sideways and ±3.7 m lengthwise. Each ray starts 2 m
        // above the bay and reaches 1 m below it, and the nearest hit is used. That hit skips
        // layer 2, clearable vegetation and the player's own colliders.
        for (int side = -1; side <= 1; side += 2)
        for (int end = -1; end <= 1; end += 2)
        {
            var foot = center + rotation * new Vector3(
                side * 2.15f, 2f, end * 3.7f);
            var ray = Physics.RaycastAll(foot, Vector3.down, 3f, mask,
                    QueryTriggerInteraction.Ignore).OrderBy(h => h.distance)
                .FirstOrDefault(h => h.collider != null && h.collider.gameObject.layer != 2 &&
                    !VegetationClearance.IsClearable(h.collider) &&
                    !h.collider.transform.IsChildOf(actor.transform));
            // With no qualifying hit, the struct default has a null collider. A corner fails when
            // it is more than 0.22 m off the centre height, or when its normal.y is below 0.95
            // (steeper than about 18°).
            if (ray.collider == null ||
                Math.Abs(ray.point.y - center.y) > .22f || ray.normal.y < .95f)
            {
                reason = "The van bay needs a level 4.5 m × 7.5 m surface.";
                return false;
            }
        }

        // The box spans 0.2 m to 3.2 m above the bay and ignores triggers. Any remaining
        // non-skipped collider blocks the bay.
        foreach (var hit in Physics.OverlapBox(
            center + Vector3.up * 1.7f, new Vector3(2.15f, 1.5f, 3.65f), rotation,
            mask, QueryTriggerInteraction.Ignore))
        {
            if (hit == null || hit.gameObject.layer == 2 || VegetationClearance.IsClearable(hit) ||
                hit.transform.IsChildOf(actor.transform)) continue;
            reason = "Clear the van bay: a vehicle, building or object is in the way.";
            return false;
        }
        return true;
    }

    internal void Apply(World world)
    {
        var markers = world.Pieces.Where(p => p.Kind == PieceKind.DeliverySpot).ToArray();
        var changed = false;
        // Drops bays whose marker no longer exists. A removal forces the dock tables to be
        // rebuilt.
        foreach (var id in Bays.Keys.Where(id => !markers.Any(p => p.Id == id)).ToArray())
        {
            Remove(id);
            changed = true;
        }
        var properties = (Dictionary<string, Property>)null;
        // Built lazily at most once per Apply, from scene objects only. A duplicate property code
        // keeps its first Property.
        Property PropertyByCode(string code)
        {
            properties ??= Resources.FindObjectsOfTypeAll<Property>()
                .Where(p => p != null && p.gameObject.scene.IsValid() &&
                    !string.IsNullOrEmpty(p.PropertyCode))
                .GroupBy(p => p.PropertyCode).ToDictionary(g => g.Key, g => g.First());
            return properties.GetValueOrDefault(code);
        }
        var anchors = world.Anchors.GroupBy(x => x.Id)
            .ToDictionary(g => g.Key, g => g.First());
        // Bays with a missing property are retried only when this scan window is open, at most
        // about every 5 s.
        var missingScan = Time.realtimeSinceStartup >= _nextMissingScan;
        foreach (var piece in markers)
        if (anchors.TryGetValue(piece.AnchorId, out var anchor))
        {
            // For an existing bay only the transform and piece are refreshed. Moving a bay does
            // not set changed, so the dock table is not rebuilt.
            if (Bays.TryGetValue(piece.Id, out var existing))
            {
                var position = Rules.Position(anchor, piece);
                existing.Root.transform.SetPositionAndRotation(
                    new(position.X, position.Y, position.Z),
                    Quaternion.Euler(0, (anchor.Rotation + piece.Rotation) * 90, 0));
                existing.Piece = piece;
                continue;
            }
            if (!missingScan && _missing.Contains(piece.Id)) continue;
            var property = PropertyByCode(anchor.PropertyCode);
            if (property == null)
            {
                // A newly missing id, or a failed scan, pushes the next retry 5 s out for all
                // missing ids.
                if (_missing.Add(piece.Id) || missingScan)
                    _nextMissingScan = Time.realtimeSinceStartup + 5f;
                continue;
            }
            _missing.Remove(piece.Id);
            // TryAdd keeps the first capture. Later calls would see bay docks already appended, so
            // the game-only prefix must not be overwritten.
            _original.TryAdd(property.PropertyCode,
                property.LoadingDocks?.ToArray() ?? []);
            var bay = Create(piece, anchor, property);
            Bays[piece.Id] = bay;
            changed = true; // Published only while recalculating property docks.
        }
        // Stops tracking missing ids whose markers were deleted.
        _missing.RemoveWhere(id => !markers.Any(p => p.Id == id));
        if (!changed) return;

        // Rebuild every managed base's dock table from the original game-dock
        // prefix. Existing base bays keep their GUIDs/slots; unused player
        // slots become placeholders. New docks get fresh prefabs rather than
        // borrowing a live bay's parking/access-point graph.
        var used = new HashSet<(string Property, int Slot)>();
        foreach (var entry in _original)
        {
            // Takes the Property from a live bay if there is one, and only otherwise searches the
            // scene.
            var property = Bays.Values
                .Where(b => b.Property != null && b.Property.PropertyCode == entry.Key)
                .Select(b => b.Property).FirstOrDefault() ??
                PropertyByCode(entry.Key);
            if (property == null) continue;
            var bays = Bays.Values.Where(b => b.Property.PropertyCode == entry.Key)
                .ToArray();
            // Bay slots may be sparse. With 2 game docks and bays at slots 0 and 3, count is 2 + 4
            // = 6. Indices 2 and 5 hold bays and 3 and 4 get placeholders.
            int count = entry.Value.Length +
                (bays.Length == 0 ? 0 : bays.Max(b => b.Piece.DockSlot) + 1);
            var array = new Il2CppReferenceArray<LoadingDock>(count);
            for (int i = 0; i < entry.Value.Length; i++) array[i] = entry.Value[i];
            foreach (var bay in bays) array[entry.Value.Length + bay.Piece.DockSlot] = bay.Dock;
            for (int i = entry.Value.Length; i < count; i++)
            {
                if (array[i] != null) continue;
                var slot = i - entry.Value.Length;
                used.Add((entry.Key, slot));
                // Reuses the cached placeholder unless its root has been destroyed. Unity's null
                // check covers that case.
                if (!_placeholders.TryGetValue((entry.Key, slot), out var placeholder) ||
                    placeholder.Root == null)
                    _placeholders[(entry.Key, slot)] = placeholder = Create(
                        new Piece { Id = PlaceholderId(entry.Key, slot), DockSlot = slot },
                        null, property);
                array[i] = placeholder.Dock;
            }
            property.LoadingDocks = array;
        }
        // Placeholders not needed in this rebuild are destroyed. A property left with no bays gets
        // back just its game docks.
        foreach (var k in _placeholders.Keys.Where(k => !used.Contains(k)).ToArray())
        {
            if (!_placeholders.Remove(k, out var p)) continue;
            if (p.Root != null) UnityEngine.Object.Destroy(p.Root);
        }

    }
    /// <summary>
    /// A deterministic GUID made from the first 16 SHA-256 bytes, so the same property and slot
    /// give the same placeholder id on every run.
    /// </summary>
    private static string PlaceholderId(string property, int slot)
        => new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(
            "BaseBuilder unused bay|" + property + "|" + slot))[..16]).ToString();

    /// <summary>
    /// A null anchor means a placeholder. It stays inactive, gets no picker, and is never
    /// registered with a GUID.
    /// </summary>
    private static Bay Create(Piece piece, Anchor a, Property property)
    {
        var preview = a == null;
        // Names are one-based, so slot 0 becomes "Base bay 1".
        var root = new GameObject((preview ? "Unused base bay slot " :
            "Base bay ") + (piece.DockSlot + 1));
        Transform Point(string name, Vector3 local)
        {
            var g = new GameObject(name);
            g.transform.SetParent(root.transform, false);
            g.transform.localPosition = local;
            return g.transform;
        }
        // Everything stays inactive while components are configured. Unity defers Awake on
        // inactive objects until activation.
        root.SetActive(false);
        // With false, the root is parented without keeping world position, and the following lines
        // then set the world pose.
        root.transform.SetParent(property.transform, false);
        if (a != null)
        {
            var position = Rules.Position(a, piece);
            root.transform.position = new(position.X, position.Y, position.Z);
            root.transform.rotation = Quaternion.Euler(0, (a.Rotation + piece.Rotation) * 90, 0);
        }
        // Van parking: one local ParkingSpot with a dock-local alignment point.
        // ParkingLot.BakedGUID gives each deterministic spot a stable GUID.
        var parkingRoot = new GameObject("Van parking spot");
        parkingRoot.SetActive(false);
        parkingRoot.transform.SetParent(root.transform, false);
        parkingRoot.transform.localPosition = new(0, 0, -VanParkingShift);
        var alignment = new GameObject("Alignment");
        alignment.transform.SetParent(parkingRoot.transform, false);
        var spot = parkingRoot.AddComponent<ParkingSpot>();
        spot.AlignmentPoint = alignment.transform;
        spot.Alignment = EParkingAlignment.Front;
        var lot = root.AddComponent<ParkingLot>();
        lot.BakedGUID = ParkingGuid(piece.Id);
        lot.ParkingSpots = new();
        lot.ParkingSpots.Add(spot);
        lot.EntryPoint = Point("Entry", new(0, 0, -4.5f));
        // A hidden vehicle access point 100 m below the bay.
        lot.HiddenVehicleAccessPoint = Point("Hidden access", new(0, -100, 0));
        lot.UseExitPoint = false;
        // With UseExitPoint off, the exit reuses the entry point 4.5 m behind the bay.
        lot.ExitPoint = lot.EntryPoint;
        var detectorRoot = new GameObject("Bay vehicle detector");
        detectorRoot.SetActive(false);
        detectorRoot.transform.SetParent(root.transform, false);
        // This trigger box, 4.3 × 3 × 7.3 m, is the bay's only vehicle detection collider.
        var detector = detectorRoot.AddComponent<BoxCollider>();
        detector.isTrigger = true;
        detector.center = new(0, 1.5f, 0);
        detector.size = new(4.3f, 3f, 7.3f);
        var vehicleDetector = detectorRoot.AddComponent<VehicleDetector>();
        vehicleDetector.vehicles = new();
        vehicleDetector.detectionColliders = new Il2CppReferenceArray<Collider>(new Collider[] { detector });
        // Only real bays get a picker. It starts inactive and SyncRoutePicker turns it on.
        GameObject picker = null;
        if (!preview)
        {
            picker = new(PickerName);
            picker.SetActive(false);
            picker.transform.SetParent(root.transform, false);
            var collider = picker.AddComponent<BoxCollider>();
            collider.center = new(0, .03f, 0);
            collider.size = new(4.3f, .06f, 7.3f);
        }
        var dock = root.AddComponent<LoadingDock>();
        // Forces the backing field when the dock reports itself unselectable, so a real bay can be
        // chosen.
        if (!preview && !dock.Selectable) dock._Selectable_k__BackingField = true;
        // The saved GUID is derived from the bay marker; define it explicitly
        // before the scene can trigger built-in registration.
        dock.BakedGUID = piece.Id;
        dock.ParentProperty = property;
        dock.Parking = lot;
        dock.VehicleDetector = vehicleDetector;
        dock.uiPoint = Point("Delivery UI", new(0, 2, 0));
        dock.accessPoints = new Il2CppReferenceArray<Transform>(new[]
        {
            Point("Unload left", new(-2.4f, 0, 0)),
            Point("Unload right", new(2.4f, 0, 0))
        });
        // Bay labels belong to the BaseBuilder overhead layer, so the dock's
        // outline renderer list stays empty.
        dock.OutlineRenderers = new Il2CppReferenceArray<GameObject>(0);
        if (!preview)
        {
            root.SetActive(true);
            parkingRoot.SetActive(true);
            detectorRoot.SetActive(true);
            // Set the dock/lot GUIDs explicitly, then initialise the parking spot.
            lot.SetGUID(new(ParkingGuid(piece.Id)));
            dock.SetGUID(new(piece.Id));
            spot.Init();
        }
        return new Bay { Piece = piece, Root = root, Dock = dock,
            Property = property, Picker = picker };
    }

    /// <summary>
    /// Flipping the first byte with 'u' gives a GUID distinct from the dock's but reproducible from
    /// it. A non-GUID id makes Guid.Parse throw.
    /// </summary>
    private static string ParkingGuid(string id)
    {
        var bytes = Guid.Parse(id).ToByteArray();
        bytes[0] ^= (byte)'u';
        return new Guid(bytes).ToString();
    }

    /// <summary>
    /// Registers each bay's dock and parking lot under its root, skipping GUIDs already present so
    /// repeated calls add nothing twice.
    /// </summary>
    internal void RestoreRegistration()
    {
        foreach (var b in Bays.Values)
        {
            if (!global::Il2Cpp.GUIDManager.IsGUIDAlreadyRegistered(b.Dock.GUID))
                global::Il2Cpp.GUIDManager.RegisterObject(b.Dock.Cast<IGUIDRegisterable>(), b.Root);
            if (!global::Il2Cpp.GUIDManager.IsGUIDAlreadyRegistered(b.Dock.Parking.GUID))
                global::Il2Cpp.GUIDManager.RegisterObject(b.Dock.Parking.Cast<IGUIDRegisterable>(), b.Root);
        }
    }

    // A bay's picker surface is solid only while the local player picks a route destination, so
    // the aim can land on the bay; the rest of the time nothing stands or drives on it.
    internal void SyncRoutePicker()
    {
        bool picking = Il2CppScheduleOne.Management.RouteSelection.SelectingDestination;
        foreach (var bay in Bays.Values)
            if (bay.Picker != null && bay.Picker.activeSelf != picking) bay.Picker.SetActive(picking);
    }

    /// <summary>
    /// Unknown ids are not busy. A bay is busy when it is reserved, occupied, or the target of any
    /// uncompleted delivery to this property.
    /// </summary>
    internal bool IsBusy(string id)
    {
        if (!Bays.TryGetValue(id, out var b)) return false;
        if (YardDeliveryOrders.IsReserved(b.Dock.GUID.ToString())) return true;
        if (b.Dock.DynamicOccupant != null || b.Dock.StaticOccupant != null) return true;
        // Without a DeliveryManager, only the reservation and occupancy checks apply.
        if (NetworkSingleton<DeliveryManager>.Instance == null) return false;
        foreach (var delivery in NetworkSingleton<DeliveryManager>.Instance.Deliveries)
            if (delivery != null && delivery.Status != EDeliveryStatus.Completed &&
                delivery.DestinationCode == b.Property.PropertyCode &&
                delivery.LoadingDock?.Pointer == b.Dock.Pointer) return true;
        return false;
    }
    /// <summary>
    /// Matches by native pointer. The result is null for game docks and placeholders, which are not
    /// in Bays, and RefreshDropdown uses this to detect managed docks.
    /// </summary>
    internal string Name(LoadingDock dock)
        => Bays.Values.FirstOrDefault(b => b.Dock.Pointer == dock.Pointer)?.Root.name;
    /// <summary>
    /// Deregistration errors are swallowed so the root is still destroyed.
    /// </summary>
    private void Remove(string id)
    {
        if (!Bays.Remove(id, out var b)) return;
        try
        {
            global::Il2Cpp.GUIDManager.DeregisterObject(b.Dock.Cast<IGUIDRegisterable>());
            global::Il2Cpp.GUIDManager.DeregisterObject(b.Dock.Parking.Cast<IGUIDRegisterable>());
        }
        catch {}
        UnityEngine.Object.Destroy(b.Root);
    }

    /// <summary>
    /// Restores each captured array before removing bays, so no property keeps references to
    /// destroyed docks.
    /// </summary>
    public void Dispose()
    {
        foreach (var entry in _original)
        {
            var property = Resources.FindObjectsOfTypeAll<Property>()
                .FirstOrDefault(p => p.gameObject.scene.IsValid() &&
                    p.PropertyCode == entry.Key);
            if (property != null)
                property.LoadingDocks = new Il2CppReferenceArray<LoadingDock>(entry.Value);
        }
        foreach (var id in Bays.Keys.ToArray()) Remove(id);
        _original.Clear();
        DropdownIndices.Clear();
        foreach (var placeholder in _placeholders.Values)
            if (placeholder.Root != null) UnityEngine.Object.Destroy(placeholder.Root);
        _placeholders.Clear();
    }

    // DeliveryShop.RefreshLoadingDockDropdown raises whenever a managed dock
    // is inactive, even though the widget already has only active dock rows.
    // Keep its exact signal/status behavior for docks without BaseBuilder
    // markers: the prefix then matches this index exactly. For managed docks,
    // render from precomputed active indices. The game still receives its
    // original index, so native status and User.ActiveDeliveries are reused.
    internal static bool RefreshDropdown(DeliveryShop shop)
    {
        var property = shop.destinationProperty;
        // Returns true with no property or no managed dock, clearing any stale map. It returns
        // false after rendering the dropdown itself.
        if (property == null) { DropdownIndices.Remove(shop.Pointer.ToInt64()); return true; }
        var docks = property.LoadingDocks;
        if (docks == null || !docks.Any(d =>
            d != null && BuilderMod.Instance?.Deliveries?.Name(d) != null))
        {
            DropdownIndices.Remove(shop.Pointer.ToInt64());
            return true;
        }

        // For example, docks [A, B inactive, C, bay] give indices [-1, 0, 2, 3], shown as "-",
        // "1", "3", "4".
        var indices = Enumerable.Repeat(-1, 1)
            .Concat(Enumerable.Range(0, docks.Length)
                .Where(i => docks[i] != null && docks[i].gameObject.activeSelf))
            .ToArray();
        DropdownIndices[shop.Pointer.ToInt64()] = indices;
        var options = new Il2CppSystem.Collections.Generic.List<UnityEngine.UI.Dropdown.OptionData>();
        foreach (var dock in indices)
            options.Add(new(dock < 0 ? NoDock :
                (dock + 1).ToString(System.Globalization.CultureInfo.InvariantCulture)));
        shop.LoadingDockDropdown.options = options;
        // loadingDockIndex is one-based with 0 meaning none. A value of 3 targets dock 2, which is
        // row 2 in the example above.
        int value = Array.IndexOf(indices, shop.loadingDockIndex - 1);
        if (value < 0) value = 0; // selected dock is no longer listed; show "-"
        shop.LoadingDockDropdown.SetValueWithoutNotify(value);
        shop.LoadingDockDropdown.RefreshShownValue();
        // Writes back the dock of the shown row, so a dropped selection becomes 0.
        shop.loadingDockIndex = indices[value] + 1;
        // The dropdown is locked when only the "-" row exists.
        shop.LoadingDockDropdown.interactable = indices.Length > 1;
        shop.RefreshOrderButton();
        return false;
    }
}
