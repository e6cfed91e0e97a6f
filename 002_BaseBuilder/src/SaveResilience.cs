/*
 * Holds furniture setting calls that reach a ConfigurationReplicator before its Configuration
 * exists, and replays them later. The calls are either networked Receive…Field RPCs or
 * parameterless closures nested in the replicator. The two prefixes queue these into the shared
 * static Pending list. Tick, called from elsewhere, replays each entry once its replicator is
 * ready, and Clear empties the list. While a replay runs, the _replaying flag lets the replayed
 * call pass through the same prefixes. The rest of the file patches furniture outlines and heatmap
 * overlays, and maps old store names on deliveries and shop lookups to current ones.
 */
using HarmonyLib;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Heatmap;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.Property;
using MelonLoader;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BaseBuilder;

// A held furniture setting RPC: the exact generated ReceiveX method that arrived before the local
// configuration was available, replayed once it is.
[HarmonyPatch]
internal static class ConfigurationFieldDeferral
{
    /// <summary>
    /// Method is the exact patched method to re-invoke. Args is a copy of the call's arguments, or
    /// null for closures. Since is the realtime clock at hold time, used for the overdue warning.
    /// </summary>
    private sealed record Held(
        ConfigurationReplicator Replicator,
        MethodBase Method,
        object[] Args,
        float Since)
    {
        /// <summary>
        /// Set by Tick so each entry is reported overdue at most once, although it stays held.
        /// </summary>
        internal bool Warned { get; set; }
        /// <summary>
        /// When set, Tick invokes Method on this closure instead of on the replicator.
        /// </summary>
        internal object Closure { get; init; }
    }

    /// <summary>
    /// Kept in arrival order, and Tick replays in list order.
    /// </summary>
    private static readonly List<Held> Pending = new();
    /// <summary>
    /// True only during Tick's Invoke, so the prefixes let the replayed call run instead of holding
    /// it again.
    /// </summary>
    private static bool _replaying;
    /// <summary>
    /// Limits the Prefix note to once until Clear.
    /// </summary>
    private static bool _reported;
    private const float WarnSeconds = 600f;

    internal static int PendingCount => Pending.Count;

    /// <summary>
    /// Matches every declared method whose name starts with RpcLogic___Receive and contains
    /// "Field". For example, RpcLogic___ReceiveFooField_42 matches.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods() =>
        AccessTools.GetDeclaredMethods(typeof(ConfigurationReplicator))
            .Where(m => m.Name.StartsWith("RpcLogic___Receive", System.StringComparison.Ordinal)
                && m.Name.Contains("Field"));

    // Hold before IL2CPP enters the method body. The arrays are still managed C# values here;
    // __originalMethod is the method Harmony patched for this one configuration type.
    private static bool Prefix(ConfigurationReplicator __instance, MethodBase __originalMethod, object[] __args)
    {
        if (_replaying || __instance == null) return true;
        // Runs the call directly only if the configuration exists and nothing is already held for
        // this replicator. This keeps later calls behind earlier held ones so their order is
        // preserved. If reading Configuration throws, the original runs.
        try { if (__instance.Configuration != null && !Queued(__instance)) return true; }
        catch { return true; }
        // Returning false below skips the original. The argument array is cloned (a shallow copy)
        // so the held entry keeps its own array.
        Pending.Add(new(__instance, __originalMethod, (object[])__args.Clone(), Time.realtimeSinceStartup));
        if (!_reported)
        {
            _reported = true;
            BuilderMod.Instance?.Note($"Holding a furniture setting from the host until that furniture is set up on this PC ({__originalMethod.Name}).");
        }
        return false;
    }

    // Some field-commit actions arrive as IL2CPP closures nested in ConfigurationReplicator; hold those the same way.
    internal static bool HoldClosure(object closure, MethodBase method)
    {
        if (_replaying) return true;
        ConfigurationReplicator replicator;
        try
        {
            // The closure exposes its owning replicator through __4__this. If that is missing or
            // not a replicator, the call runs normally.
            replicator = closure.GetType().GetProperty("__4__this")?.GetValue(closure) as ConfigurationReplicator;
            if (replicator == null || (replicator.Configuration != null && !Queued(replicator))) return true;
        }
        catch { return true; }
        // Args is null because the patched closure methods take no parameters.
        Pending.Add(new(replicator, method, null, Time.realtimeSinceStartup) { Closure = closure });
        // Unlike Prefix, this note is written for every held closure.
        BuilderMod.Instance?.Note($"Holding a furniture setting the game saved for after loading ({closure.GetType().Name}) until that furniture is set up on this PC.");
        return false;
    }

    internal static int HeldClosureCount => Pending.Count(h => h.Closure != null);

    /// <summary>
    /// Compares native pointers, so two managed wrappers of the same native replicator count as the
    /// same one.
    /// </summary>
    private static bool Queued(ConfigurationReplicator replicator)
    {
        foreach (var held in Pending)
        {
            try { if (held.Replicator != null && held.Replicator.Pointer == replicator.Pointer) return true; }
            catch { }
        }
        return false;
    }

    internal static int FailedCount { get; private set; }

    /// <summary>
    /// Gives a readable owner for logs. It prefers an NPC's trimmed full name, or the object name
    /// if that is blank. Next comes a furniture item's name, then the GameObject name. Any failure
    /// yields a fixed phrase.
    /// </summary>
    private static string OwnerOf(ConfigurationReplicator replicator)
    {
        try
        {
            if (replicator == null) return "something that no longer exists";
            var npc = replicator.GetComponentInParent<NPC>();
            if (npc != null) return $"{((npc.FirstName + " " + npc.LastName).Trim() is { Length: > 0 } n ? n : npc.name)} ({npc.GetIl2CppType().Name})";
            var furniture = replicator.GetComponentInParent<BuildableItem>();
            if (furniture != null) return $"{furniture.ItemInstance?.Name ?? furniture.name} ({furniture.GetIl2CppType().Name})";
            return replicator.gameObject.name;
        }
        catch { return "an unreadable object"; }
    }

    /// <summary>
    /// Strips the prefix and everything from the first underscore. For example,
    /// RpcLogic___ReceiveFooField_42 becomes FooField. A name left starting with "_" is returned
    /// whole.
    /// </summary>
    private static string Field(MethodBase method)
    {
        var name = method.Name.Replace("RpcLogic___Receive", "");
        var cut = name.IndexOf('_');
        return cut > 0 ? name[..cut] : name;
    }

    /// <summary>
    /// Closures have no RPC name, so they are labelled by whether they carry a recipeIndex
    /// property.
    /// </summary>
    private static string Field(Held held)
    {
        if (held.Closure != null)
            return held.Closure.GetType().GetProperty("recipeIndex") != null ? "RecipeField" : "AfterLoadingField";
        return Field(held.Method);
    }

    /// <summary>
    /// Groups entries by owner and sorts the largest group first. It lists at most eight owners,
    /// each with its count and distinct field names. With ten owners, it shows eight and then " and
    /// 2 more".
    /// </summary>
    private static string Summary(IEnumerable<Held> held)
    {
        var groups = held.GroupBy(h => OwnerOf(h.Replicator)).OrderByDescending(g => g.Count()).ToList();
        return string.Join(", ", groups.Take(8).Select(g => $"{g.Key} x{g.Count()} ({string.Join("/", g.Select(Field).Distinct())})"))
            + (groups.Count > 8 ? $" and {groups.Count - 8} more" : "");
    }

    internal static string Describe() =>
        Pending.Count == 0 ? "none" : Summary(Pending);

    /// <summary>
    /// The index advances only when an entry stays. A removal leaves i on the next entry. Entries
    /// whose replicator is gone, or throws when read, are dropped and counted.
    /// </summary>
    internal static void Tick()
    {
        if (Pending.Count == 0) return;
        List<Held> overdue = null;
        int removed = 0;
        for (int i = 0; i < Pending.Count;)
        {
            var held = Pending[i];
            bool ready;
            try
            {
                if (held.Replicator == null) { Pending.RemoveAt(i); removed++; continue; }
                ready = held.Replicator.Configuration != null;
            }
            catch { Pending.RemoveAt(i); removed++; continue; }
            if (!ready)
            {
                // After 600 seconds unready, an entry is reported once, but it is kept.
                if (!held.Warned && Time.realtimeSinceStartup - held.Since > WarnSeconds)
                {
                    held.Warned = true;
                    (overdue ??= new()).Add(held);
                }
                i++; continue;
            }
            // The entry is removed before invoking, so a failing replay is counted and logged but
            // not retried.
            Pending.RemoveAt(i);
            _replaying = true;
            try
            {
                // Reflection wraps the thrown error, so the log prefers InnerException's message.
                held.Method.Invoke(held.Closure ?? held.Replicator, held.Args);
            }
            catch (System.Exception ex)
            {
                FailedCount++;
                BuilderMod.Instance?.LoggerInstance.Warning($"A held setting for {OwnerOf(held.Replicator)} could not be applied: {ex.InnerException?.Message ?? ex.Message}");
            }
            finally { _replaying = false; }
        }
        if (overdue != null)
            BuilderMod.Instance?.LoggerInstance.Warning($"Settings from the host are still waiting after {WarnSeconds:F0}s, for {Summary(overdue)}. They stay held and apply if that gets set up.");
        if (removed > 0)
            BuilderMod.Instance?.LoggerInstance.Warning($"{removed} held settings were for furniture or workers that no longer exist, so they were let go.");
    }

    /// <summary>
    /// Resets the one-time note. FailedCount is not reset.
    /// </summary>
    internal static void Clear() { Pending.Clear(); _reported = false; }
}

/// <summary>
/// Patches every parameterless Method_Internal_Void… method of the replicator's nested
/// __c__DisplayClass types. Each is routed to HoldClosure, and a false result skips the original.
/// </summary>
[HarmonyPatch]
internal static class ConfigurationAfterLoadingDeferral
{
    private static IEnumerable<MethodBase> TargetMethods() =>
        typeof(ConfigurationReplicator).GetNestedTypes(BindingFlags.NonPublic | BindingFlags.Public)
            .Where(t => t.Name.StartsWith("__c__DisplayClass", System.StringComparison.Ordinal))
            .SelectMany(t => AccessTools.GetDeclaredMethods(t).Where(m =>
                m.Name.StartsWith("Method_Internal_Void", System.StringComparison.Ordinal)
                && m.GetParameters().Length == 0));

    private static bool Prefix(object __instance, MethodBase __originalMethod)
        => ConfigurationFieldDeferral.HoldClosure(__instance, __originalMethod);
}

// Make the outline of a furniture item cover its whole model.
[HarmonyPatch(typeof(BuildableItem), nameof(BuildableItem.ShowOutline), new[] { typeof(UnityEngine.Color) })]
internal static class FurnitureOutlineGuard
{
    // Acts only on furniture that hasn't yet set IncludeOutlineRendererChildren. Setting that flag
    // first makes later calls return early. The "Furniture model" child becomes the outline
    // renderer only when none are assigned. Errors are reported once through QuietFailure.
    private static void Prefix(BuildableItem __instance)
    {
        try
        {
            if (__instance == null || __instance.IncludeOutlineRendererChildren ||
                !FurnitureCatalog.IsFurniture(__instance.ItemInstance?.ID ?? "")) return;
            __instance.IncludeOutlineRendererChildren = true;
            var model = __instance.transform.Find("Furniture model");
            if (model != null && (__instance.OutlineRenderers == null || __instance.OutlineRenderers.Count == 0))
            {
                __instance.OutlineRenderers = new Il2CppSystem.Collections.Generic.List<UnityEngine.GameObject>();
                __instance.OutlineRenderers.Add(model.gameObject);
            }
        }
        catch (System.Exception ex) { QuietFailure.Once("Correcting a furniture highlight", ex); }
    }
}

// A base created after the game started has no heatmap grid mask on this PC; skip its overlay
// instead of letting the game fail on it.
[HarmonyPatch(typeof(HeatmapManager), nameof(HeatmapManager.SetHeatmapActive), new[] { typeof(Property), typeof(bool) })]
internal static class HeatmapGuard
{
    private static bool _reported;

    // True only when a grid mask is registered under the property's PropertyCode.
    internal static bool Registered(HeatmapManager manager, Property property) =>
        manager != null && property != null && manager._propertyGridMasks != null
        && manager._propertyGridMasks.ContainsKey(property.PropertyCode);

    private static bool Prefix(HeatmapManager __instance, Property __0)
    {
        // A null property or a registered base goes to the game unchanged. Otherwise the call is
        // skipped, with a one-time note.
        if (__0 == null || Registered(__instance, __0)) return true;
        if (!_reported)
        {
            _reported = true;
            BuilderMod.Instance?.Note($"Temperature overlay: base {__0.PropertyCode} has no heatmap on this PC (it was created after the game started); skipping its overlay.");
        }
        return false;
    }
}

// Saved deliveries, incoming deliveries and shop lookups may carry an older store name; map it to the current one.
[HarmonyPatch(typeof(DeliveryManager), nameof(DeliveryManager.Load))]
internal static class TraderDeliveryNameMigration
{
    /// <summary>
    /// Rewrites StoreName in all three lists before the game loads them, skipping null lists and
    /// null entries.
    /// </summary>
    private static void Prefix(DeliveriesData __0)
    {
        if (__0.ActiveDeliveries != null) foreach (var delivery in __0.ActiveDeliveries)
            if (delivery != null) delivery.StoreName = FurnitureTrader.NormalizeName(delivery.StoreName);
        if (__0.DeliveryHistory != null) foreach (var receipt in __0.DeliveryHistory)
            if (receipt != null) receipt.StoreName = FurnitureTrader.NormalizeName(receipt.StoreName);
        if (__0.DisplayedDeliveryHistory != null) foreach (var receipt in __0.DisplayedDeliveryHistory)
            if (receipt != null) receipt.StoreName = FurnitureTrader.NormalizeName(receipt.StoreName);
    }
}

[HarmonyPatch(typeof(DeliveryManager), nameof(DeliveryManager.RpcLogic___ReceiveDelivery_2795369214))]
internal static class TraderIncomingDeliveryNameMigration
{
    /// <summary>
    /// __1 is the delivery argument. Its name is normalized before the game handles it.
    /// </summary>
    private static void Prefix(DeliveryInstance __1)
    {
        if (__1 != null) __1.StoreName = FurnitureTrader.NormalizeName(__1.StoreName);
    }
}

[HarmonyPatch(typeof(DeliveryManager), nameof(DeliveryManager.GetShopInterface))]
internal static class TraderDeliveryShopAlias
{
    /// <summary>
    /// Rewriting the ref argument makes the game look up the shop under the normalized name.
    /// </summary>
    private static void Prefix(ref string __0) => __0 = FurnitureTrader.NormalizeName(__0);
}

[HarmonyPatch(typeof(Il2CppScheduleOne.UI.Phone.Delivery.DeliveryApp), nameof(Il2CppScheduleOne.UI.Phone.Delivery.DeliveryApp.GetShop), new[] { typeof(string) })]
internal static class TraderPhoneShopAlias
{
    private static void Prefix(ref string __0) => __0 = FurnitureTrader.NormalizeName(__0);
}
