/*
 * Keeps a cached list of the live buildable items on properties that are owned or custom,
 * rescanned at most every half second unless an item initialize or destroy marks it dirty. On the
 * host it also gates the storage RPCs of the mod's cupboards. A reader prefix records the sending
 * client's id in a thread-static field while the RPC reader runs, and the logic prefixes read that
 * field to reject accessor claims and slot edits from anyone but the current accessor with use
 * rights. The rest hides cupboard contents, blocks local interaction without access, lets window
 * covers aim at glass, forgets home state for destroyed items, and supplies UI names and scale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Il2CppFishNet.Connection;
using Il2CppFishNet.Object;
using Il2CppFishNet.Serializing;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Storage;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;

namespace BaseBuilder
{
    internal static class LiveFurnishings
    {
        /// <summary>
        /// Keyed by the property's native pointer, holding the BuildableItems count seen last. A
        /// change that leaves the count equal is picked up only through Invalidate, which the
        /// initialize and destroy patches call.
        /// </summary>
        private static readonly Dictionary<long, int> Counts = new Dictionary<long, int>();
        private static readonly HashSet<long> Properties = new HashSet<long>();
        /// <summary>
        /// Scratch list, because removing from Counts while enumerating its keys would throw.
        /// </summary>
        private static readonly List<long> StaleProperties = new List<long>();
        internal static readonly List<BuildableItem> Items = new List<BuildableItem>();
        /// <summary>
        /// Starts true so the first Refresh always builds Items.
        /// </summary>
        private static bool _dirty = true;
        private static float _nextCheck;
        /// <summary>
        /// Revision also rises on Clear, so callers comparing it drop cached data; Scans counts
        /// only rebuilds.
        /// </summary>
        internal static int Revision { get; private set; }
        internal static int Scans { get; private set; }

        internal static void Invalidate() => _dirty = true;

        /// <summary>
        /// Throttled: when clean, a call within 0.5 s of real time since the last check returns at
        /// once. Called clean at 10.0, a call at 10.2 returns; after Invalidate at 10.3, a call at
        /// 10.3 rescans.
        /// </summary>
        internal static void Refresh()
        {
            if (!_dirty && Time.realtimeSinceStartup < _nextCheck) return;
            _nextCheck = Time.realtimeSinceStartup + 0.5f;
            Properties.Clear();
            foreach (var property in Property.Properties)
            {
                if (property == null) continue;
                // Unowned properties count only when CustomProperties marks them as custom.
                if (!property.IsOwned && !CustomProperties.IsCustom(property)) continue;
                var id = property.Pointer.ToInt64();
                Properties.Add(id);
                int count = property.BuildableItems.Count;
                // A property seen for the first time, or whose item count moved, forces a rebuild.
                if (!Counts.TryGetValue(id, out var previous) || previous != count) { Counts[id] = count; _dirty = true; }
            }
            StaleProperties.Clear();
            // Properties that vanished or stopped qualifying since the last pass.
            foreach (var id in Counts.Keys) if (!Properties.Contains(id)) StaleProperties.Add(id);
            foreach (var id in StaleProperties) { Counts.Remove(id); _dirty = true; }
            // Nothing changed, so Items keeps its previous contents and Revision stays.
            if (!_dirty) return;
            _dirty = false;
            Items.Clear();
            foreach (var property in Property.Properties)
            {
                if (property == null || !Properties.Contains(property.Pointer.ToInt64())) continue;
                foreach (var item in property.BuildableItems)
                    if (item != null && item.Initialized && !item.IsDestroyed) Items.Add(item);
            }
            Revision++; Scans++;
        }

        internal static void Clear()
        {
            // Zeroing _nextCheck and setting _dirty make the next Refresh rebuild immediately.
            Counts.Clear(); Properties.Clear(); StaleProperties.Clear(); Items.Clear(); _nextCheck = 0; _dirty = true; Revision++;
        }
    }

    [HarmonyPatch(typeof(BuildableItem), nameof(BuildableItem.InitializeBuildableItem))]
    internal static class HomeFurnishingInitializedPatch
    {
        /// <summary>
        /// Runs after each item initializes, so the next Refresh rescans even inside the
        /// half-second window.
        /// </summary>
        private static void Postfix() => LiveFurnishings.Invalidate();
    }

    internal static class CupboardAccessorSender
    {
        /// <summary>
        /// Set only while a patched RPC reader runs, null otherwise. int.MinValue marks a
        /// connection that is unauthenticated, inactive or invalid. Being thread-static, one
        /// thread's reader does not leak its id into another.
        /// </summary>
        [ThreadStatic] internal static int? ClientId;

        /// <summary>
        /// Free or already held by the same owner: (null, 5) and (3, 3) pass, (3, 5) fails.
        /// </summary>
        internal static bool CanReserve(int? currentOwner, int requestedOwner) => !currentOwner.HasValue || currentOwner == requestedOwner;

        internal static bool IsModCupboard(StorageEntity storage)
        {
            // Off the host the lookup is skipped, so every cupboard gate below passes on clients.
            var host = BuilderMod.Instance?.IsHost == true;
            var item = host ? storage.GetComponentInParent<BuildableItem>() : null;
            return item != null && UsefulHomes.IsCupboard(item.ItemInstance?.ID ?? "");
        }

        /// <summary>
        /// Gated only for mod cupboards inside a reader context; direct host calls pass.
        /// </summary>
        private static bool Guarded(StorageEntity storage) => IsModCupboard(storage) && ClientId.HasValue;

        /// <summary>
        /// A null request releases the accessor: allowed outside a reader, when nobody holds it, or
        /// when the sender holds it. A claim must be for the sender's own object, the cupboard must
        /// be free or theirs, and the object must be a Player that passes ValidateUse.
        /// </summary>
        internal static bool AllowsAccessor(StorageEntity storage, NetworkObject requested)
        {
            if (!IsModCupboard(storage)) return true;
            var current = storage.CurrentPlayerAccessor;
            if (requested == null)
                return !ClientId.HasValue || current == null || current.NetworkObject.OwnerId == ClientId;
            if (ClientId.HasValue && requested.OwnerId != ClientId.Value) return false;
            if (!CanReserve(current?.NetworkObject.OwnerId, requested.OwnerId)) return false;
            var player = requested.GetComponent<Player>();
            return player != null && UsefulHomes.ValidateUse(storage.GetComponentInParent<BuildableItem>(), player, out _);
        }

        /// <summary>
        /// The slot must be in range, an accessor must exist and belong to the sender, and that
        /// accessor's use rights must still validate.
        /// </summary>
        internal static bool AllowsSlot(StorageEntity storage, int slot)
        {
            var builderItem = storage.GetComponentInParent<BuildableItem>();
            if (!Guarded(storage)) return true;
            var player = storage.CurrentPlayerAccessor;
            return slot >= 0 && slot < storage.ItemSlots.Count && player != null && player.NetworkObject.OwnerId == ClientId &&
                   UsefulHomes.ValidateUse(builderItem, player, out _);
        }

        /// <summary>
        /// A null connection passes; otherwise its client id must match the sender recorded by the
        /// reader.
        /// </summary>
        internal static bool ClaimedConnection(StorageEntity storage, NetworkConnection connection)
            => !Guarded(storage) || connection == null || connection.ClientId == ClientId;

    }

    [HarmonyPatch]
    internal static class CupboardAccessorReader
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(StorageEntity), "RpcReader___Server_SendAccessor_3323014238");
            yield return AccessTools.Method(typeof(StorageEntity), "RpcReader___Server_SetStoredInstance_2652194801");
            yield return AccessTools.Method(typeof(StorageEntity), "RpcReader___Server_SetItemSlotQuantity_1692629761");
            yield return AccessTools.Method(typeof(StorageEntity), "RpcReader___Server_SetSlotLocked_3170825843");
            yield return AccessTools.Method(typeof(StorageEntity), "RpcReader___Server_SetSlotFilter_527532783");
        }

        /// <summary>
        /// Parameters bind by position: __0 is the packet reader, __2 the sending connection.
        /// __state keeps the outer ClientId so the finalizer restores it.
        /// </summary>
        private static bool Prefix(StorageEntity __instance, PooledReader __0, NetworkConnection __2, System.Reflection.MethodBase __originalMethod, out int? __state)
        {
            __state = CupboardAccessorSender.ClientId;
            // An unusable connection still sets a value, so Guarded treats the call as networked
            // and the accessor check below rejects it explicitly.
            CupboardAccessorSender.ClientId = __2?.Authenticated == true && __2.IsActive && __2.IsValid ? __2.ClientId : int.MinValue;
            if (!CupboardAccessorSender.IsModCupboard(__instance)) return true;
            // With neither a connection nor bytes to read, the RPC is dropped.
            if (__2 == null && (__0 == null || __0.Remaining == 0)) return false;
            // The other readers run on; their slot edits meet the logic prefixes below while
            // ClientId is still set.
            if (__originalMethod.Name != "RpcReader___Server_SendAccessor_3323014238") return true;
            if (__0 == null) return false;
            // The NetworkObject is peeked here, and on success the position is rewound so the
            // original reader decodes the same payload.
            int position = __0.Position;
            try
            {
                var requested = __0.ReadNetworkObject();
                bool passed = CupboardAccessorSender.ClientId != int.MinValue && CupboardAccessorSender.AllowsAccessor(__instance, requested);
                if (passed) __0.Position = position;
                return passed;
            }
            catch { return false; }
        }

        private static Exception Finalizer(Exception __exception, int? __state)
        {
            // Finalizers run even when the original throws, so ClientId never stays set past this
            // reader; the exception is returned unchanged and still propagates.
            CupboardAccessorSender.ClientId = __state;
            return __exception;
        }
    }

    [HarmonyPatch]
    internal static class CupboardContentsAuthorization
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            // The RPC logic and both internal paths are gated; here __0 is the connection and __1
            // the slot index.
            yield return AccessTools.Method(typeof(StorageEntity), "RpcLogic___SetStoredInstance_2652194801");
            yield return AccessTools.Method(typeof(StorageEntity), "SetStoredInstance_Internal");
            yield return AccessTools.Method(typeof(StorageEntity), "RpcLogic___SetStoredInstance_Internal_2652194801");
        }

        private static bool Prefix(StorageEntity __instance, NetworkConnection __0, int __1)
        {
            return CupboardAccessorSender.AllowsSlot(__instance, __1) && CupboardAccessorSender.ClaimedConnection(__instance, __0);
        }
    }

    [HarmonyPatch]
    internal static class CupboardQuantityAuthorization
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(StorageEntity), "RpcLogic___SetItemSlotQuantity_1692629761");
            yield return AccessTools.Method(typeof(StorageEntity), "SetItemSlotQuantity_Internal");
            yield return AccessTools.Method(typeof(StorageEntity), "RpcLogic___SetItemSlotQuantity_Internal_1692629761");
        }

        /// <summary>
        /// These methods take the slot as __0, so only the slot check applies.
        /// </summary>
        private static bool Prefix(StorageEntity __instance, int __0) => CupboardAccessorSender.AllowsSlot(__instance, __0);
    }

    [HarmonyPatch]
    internal static class CupboardLockAuthorization
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(StorageEntity), "RpcLogic___SetSlotLocked_3170825843");
            yield return AccessTools.Method(typeof(StorageEntity), "SetSlotLocked_Internal");
            yield return AccessTools.Method(typeof(StorageEntity), "RpcLogic___SetSlotLocked_Internal_3170825843");
        }

        private static bool Prefix(StorageEntity __instance, NetworkConnection __0, int __1)
        {
            return CupboardAccessorSender.AllowsSlot(__instance, __1) && CupboardAccessorSender.ClaimedConnection(__instance, __0);
        }
    }

    [HarmonyPatch]
    internal static class CupboardFilterAuthorization
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(StorageEntity), "RpcLogic___SetSlotFilter_527532783");
            yield return AccessTools.Method(typeof(StorageEntity), "SetSlotFilter_Internal");
            yield return AccessTools.Method(typeof(StorageEntity), "RpcLogic___SetSlotFilter_Internal_527532783");
        }

        private static bool Prefix(StorageEntity __instance, NetworkConnection __0, int __1)
        {
            return CupboardAccessorSender.AllowsSlot(__instance, __1) && CupboardAccessorSender.ClaimedConnection(__instance, __0);
        }
    }

    [HarmonyPatch]
    internal static class CupboardAccessorReceiverAuthorization
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
            => new[] { AccessTools.Method(typeof(StorageEntity), "RpcLogic___SetAccessor_3323014238") };

        /// <summary>
        /// Outside a reader context, host-side accessor changes pass unchecked.
        /// </summary>
        private static bool Prefix(StorageEntity __instance, NetworkObject __0)
            => !CupboardAccessorSender.ClientId.HasValue || CupboardAccessorSender.AllowsAccessor(__instance, __0);
    }

    [HarmonyPatch(typeof(StorageEntityInteractable), "StartInteract")]
    internal static class CupboardLocalAuthorization
    {
        /// <summary>
        /// Client-side gate: the interaction is refused and a four-second notice is shown when the
        /// local player fails ValidateUse.
        /// </summary>
        private static bool Prefix(StorageEntityInteractable __instance)
        {
            var item = __instance.GetComponentInParent<BuildableItem>();
            if (item == null || !UsefulHomes.IsCupboard(item.ItemInstance?.ID ?? "")) return true;
            if (Player.Local != null && UsefulHomes.ValidateUse(item, Player.Local, out _)) return true;
            BuilderMod.Instance?.Notify("The base owner has not granted access to this cupboard.", 4f);
            return false;
        }
    }

    [HarmonyPatch(typeof(StorageVisualizer), "RefreshVisuals")]
    internal static class CupboardContentsHidden
    {
        private static bool Prefix(StorageVisualizer __instance)
        {
            // Skipping RefreshVisuals leaves stored items undrawn for cupboards; any lookup error
            // lets the original run.
            try { var item = __instance.GetComponentInParent<BuildableItem>(); return item == null || !UsefulHomes.IsCupboard(item.ItemInstance?.ID ?? ""); }
            catch { return true; }
        }
    }

    [HarmonyPatch(typeof(BuildableItem), nameof(BuildableItem.Destroy))]
    internal static class RemovedHomeCoverState
    {
        private static void Prefix(BuildableItem __instance, out string __state)
        {
            // Captured before Destroy runs, while the item is still initialized and its GUID
            // readable.
            var id = __instance.Initialized ? __instance.GUID.ToString() : null;
            __state = id != null && (UsefulHomes.IsCover(__instance.ItemInstance?.ID ?? "") || BuilderMod.Instance?.State.HomeOpen.ContainsKey(id) == true) ? id : null;
        }

        private static void Postfix(BuildableItem __instance, string __state)
        {
            LiveFurnishings.Invalidate();
            // Home state is forgotten only when the item really ended up destroyed.
            if (__state != null && __instance.IsDestroyed) BuilderMod.Instance?.ForgetHomeItem(__state);
        }
    }

    [HarmonyPatch(typeof(BuildUpdate_Surface), "LateUpdate")]
    internal static class WindowCoverSurfaceAim
    {
        /// <summary>
        /// -2 means not looked up yet; NameToLayer gives -1 for a missing layer, and then the mask
        /// is left as configured.
        /// </summary>
        private static int _glassLayer = -2;
        internal static LayerMask EffectiveMask(BuildUpdate_Surface tool)
        {
            var configured = tool.DetectionMask;
            var id = tool.ItemInstance?.ID ?? "";
            if (!UsefulHomes.IsCover(id) || !FurnitureCatalog.Items.ContainsKey(id)) return configured;
            if (_glassLayer == -2) _glassLayer = LayerMask.NameToLayer("Glass");
            // With Glass on layer 8, bit 256 is ORed into the configured mask.
            return _glassLayer < 0 ? configured : (LayerMask)(configured.value | (1 << _glassLayer));
        }

        internal readonly record struct Scope(bool Changed, LayerMask Original);

        /// <summary>
        /// The widened mask is applied only for this LateUpdate call.
        /// </summary>
        internal static void Prefix(BuildUpdate_Surface __instance, out Scope __state)
        {
            var original = __instance.DetectionMask;
            var effective = EffectiveMask(__instance);
            __state = new Scope(effective.value != original.value, original);
            if (!__state.Changed) return;
            __instance.DetectionMask = effective;
        }

        internal static Exception Finalizer(BuildUpdate_Surface __instance, Exception __exception, Scope __state)
        {
            // Restores the configured mask even when LateUpdate throws, so the tool is not left
            // widened.
            if (__state.Changed && __instance != null) __instance.DetectionMask = __state.Original;
            return __exception;
        }
    }

    internal static class VanillaUi
    {
        /// <summary>
        /// Display names; kinds without an entry fall back to the enum name.
        /// </summary>
        internal static string PieceName(PieceKind kind) => kind switch
        {
            PieceKind.NarrowStairs => "Stairs (2 m)",
            PieceKind.HalfWall => "Half wall",
            PieceKind.SupportColumn => "Support column",
            PieceKind.StairRailing => "Stair railing",
            PieceKind.GableWall => "Gable wall (ridge roof end)",
            PieceKind.SlopeWall => "Slope wall (sloped roof side)",
            PieceKind.GardenPatch => "Garden patch",
            PieceKind.EntranceSteps => "Entrance steps",
            PieceKind.Doorway => "Door & frame",
            PieceKind.Window => "Window wall",
            PieceKind.DeliverySpot => "Delivery bay",
            PieceKind.FlatRoof => "Flat roof",
            PieceKind.SlopedRoof => "Sloped roof",
            PieceKind.HipRoof => "Hip corner",
            PieceKind.RoofRidge => "Roof ridge",
            PieceKind.RoofGable => "Gable end",
            PieceKind.DoubleDoor => "Double doors",
            PieceKind.GarageDoor => "Garage door",
            PieceKind.LargeWindow => "Picture window",
            PieceKind.LightSwitch => "Light switch",
            _ => kind.ToString(),
        };

        /// <summary>
        /// Garden patches use ground surface names: Timber gives Lawn, and styles other than the
        /// three listed give Gravel.
        /// </summary>
        internal static string MaterialName(BuildStyle style, PieceKind kind)
            => kind == PieceKind.GardenPatch ? style switch
            {
                BuildStyle.Timber => "Lawn", BuildStyle.Brick => "Brick paving",
                BuildStyle.Concrete => "Concrete slabs", _ => "Gravel",
            } : MaterialName(style);

        internal static string MaterialName(BuildStyle style) => style switch
        {
            BuildStyle.Timber   => "Wood boards",
            BuildStyle.Metal    => "Sheet metal",
            _ => style.ToString(),
        };

        /// <summary>
        /// Patterns without a name here go to Wallpapers, then to the enum name.
        /// </summary>
        internal static string FinishName(PaintPattern pattern) => pattern switch
        {
            PaintPattern.Natural     => "Unpainted",
            PaintPattern.Solid       => "Solid colour",
            PaintPattern.Checker     => "Checks",
            PaintPattern.Herringbone => "Chevron",
            PaintPattern.Pinstripe   => "Pinstripes",
            PaintPattern.Deco        => "Art deco",
            PaintPattern.Panels      => "Panelling",
            _                        => Wallpapers.Name(pattern) ?? pattern.ToString(),
        };

        /// <summary>
        /// Preset swatches, hex written without a leading '#'.
        /// </summary>
        internal static readonly (string hex, string name)[] Colours =
        {
            ("D6D0C4", "Stone"),    ("F2EFDF", "Cream"),     ("73827B", "Sage"),      ("416C73", "Teal"),
            ("303B46", "Slate"),     ("A5BCC2", "Sky"),       ("B98572", "Terracotta"),("964F47", "Burgundy"),
            ("D7B96E", "Sand"),      ("6F7555", "Olive"),     ("BBA4AE", "Mauve"),     ("363435", "Charcoal"),
        };

        /// <summary>
        /// Compared without case, so "d6d0c4" gives Stone. With no match the default tuple's name
        /// is null, giving "Custom colour"; "#D6D0C4" also misses because of the '#'.
        /// </summary>
        internal static string ColourName(string hex)
            => Colours.FirstOrDefault(c => string.Equals(c.hex, hex, StringComparison.OrdinalIgnoreCase)).name ?? "Custom colour";

        /// <summary>
        /// Searches every loaded sprite, including inactive ones; the exact name wins, the fallback
        /// must have symmetric borders, and null comes back when neither exists.
        /// </summary>
        internal static Sprite RoundedPanel()
        {
            var sprites = Resources.FindObjectsOfTypeAll<Sprite>();
            return sprites.FirstOrDefault(s => s.name == "Rect_Rounded_10PX_256")
                ?? sprites.FirstOrDefault(s => s.name == "Rectangle_RoundedEdges" && Symmetric(s));
        }

        private static bool Symmetric(Sprite sprite)
        {
            Vector4 b = sprite.border;
            // Unity's border order is left, bottom, right, top: both left and bottom must be set,
            // with left≈right and bottom≈top within 0.1.
            return b.x > 0 && b.y > 0 && Math.Abs(b.x - b.z) < 0.1f && Math.Abs(b.y - b.w) < 0.1f;
        }
    }

    internal static class BuilderUiScale
    {
        private static MelonPreferences_Entry<float> _scale;
        private static MelonPreferences_Entry<bool> _guides;
        private static MelonPreferences_Category _preferences;

        /// <summary>
        /// Until this runs, Factor reads 1, Guides reads true and Set changes nothing.
        /// </summary>
        internal static void Initialize(MelonPreferences_Category preferences)
        {
            _preferences = preferences;
            _scale = preferences.CreateEntry("UIScale", 1.0f);
            _guides = preferences.CreateEntry("PlacementGuides", true);
        }

        // A hand-edited file may hold a non-number, which Math.Clamp passes through.
        internal static float Factor => float.IsFinite(_scale?.Value ?? 1f) ? Math.Clamp(_scale?.Value ?? 1f, 0.75f, 1.5f) : 1f;
        internal static bool Guides => _guides?.Value ?? true;

        internal static void Set(float factor, bool guides)
        {
            // Stored clamped to 0.75–1.5, then written to the preferences file at once.
            if (_scale != null) _scale.Value = Math.Clamp(factor, 0.75f, 1.5f);
            if (_guides != null) _guides.Value = guides;
            _preferences?.SaveToFile(false);
        }

        internal static void Apply(CanvasScaler scaler, float width, float height)
        {
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
            // Constant pixel size, with a factor that UiScaleGeometry.Fit derives from screen
            // size, the layout's width and height, and the user factor.
            scaler.scaleFactor = UiScaleGeometry.Fit(Screen.width, Screen.height, width, height, Factor);
        }
    }
}
