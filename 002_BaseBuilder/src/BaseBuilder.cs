/*
 * Finds where the sea lies in the main scene and turns that into placement rules for decks, piers
 * and ground. It also stops yard shop orders while an inventory transaction is pending. SeaLevel
 * scans water colliders lazily on each query and caches one axis-aligned zone per trigger box,
 * with its surface height and a raw wave height read by reflection. SeaRules holds the plain
 * arithmetic and player messages, and clamps wave heights before use. Two Harmony postfixes veto
 * checkout and delivery orders for one shop code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using HarmonyLib;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.UI.Shop;
using Il2CppScheduleOne.UI.Phone.Delivery;

namespace BaseBuilder;

internal static class SeaLevel
{
    internal static int ZoneCount => Zones.Count;

    /// <summary>
    /// Rebuilds the zone cache only when it is empty or a cached water object has been destroyed
    /// (Unity's == null), and at most once every 10 real-time seconds, so an empty scan also waits
    /// 10 seconds before retrying.
    /// </summary>
    private static void Read() {
        if (Zones.Count > 0 && Sources.All(source => source != null)) return;
        if (Time.realtimeSinceStartup < _retryAt) return;
        _retryAt = Time.realtimeSinceStartup + 10f;
        Zones.Clear();
        Sources.Clear();
        try {
        foreach (var source in Resources.FindObjectsOfTypeAll<WaterCollider>()) {
            if (source == null) continue;
            // Only active colliders in a loaded scene named Main count, so prefabs and assets that
            // FindObjectsOfTypeAll also returns are skipped.
            if (!source.gameObject.scene.IsValid()
                || source.gameObject.scene.name != "Main"
                || !source.gameObject.activeInHierarchy) continue;
            // The object's own height is the surface for every trigger box on it, and world-space
            // bounds turn a rotated box into its enclosing axis-aligned rectangle.
            float surface = source.transform.position.y;
            float wave = Waves(source.GetComponent<MeshRenderer>()?.sharedMaterial);
            foreach (var collider in source.GetComponents<BoxCollider>()) {
                if (collider == null || !collider.isTrigger) continue;
                var bounds = collider.bounds;
                Zones.Add(new Zone(bounds.min.x, bounds.max.x,
                    bounds.min.z, bounds.max.z, surface, wave));
            }
            Sources.Add(source);
        }
        if (Zones.Count > 0)
            BuilderMod.Instance?.Note(
                $"Sea found: {Zones.Count} zones, surface {Zones[0].Surface:F2}, waves up to "
                + $"{SeaRules.Wave(Zones[0].Wave):F2} m.");
        } catch (Exception ex) {
            // Partial results are dropped on any failure so At never sees half a scan, while the
            // retry timer set above still holds.
            Zones.Clear(); Sources.Clear();
            QuietFailure.Once("Reading where the sea is", ex);
        }
    }

    private static readonly List<Zone> Zones = new();
    private static readonly List<WaterCollider> Sources = new();
    private static float _retryAt;

    /// <summary>
    /// Returns the raw maximum wave height: 0 when the water shader reports waves disabled, the
    /// reported height when found, and 0.5 otherwise, including a null material or missing methods.
    /// Both methods are looked up as static members of any type in one named loaded assembly.
    /// </summary>
    private static float Waves(Material material) {
        if (material == null) return 0.5f;
        try {
            var types = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a.GetName().Name == "Il2Cppsc.stylizedwater2.runtime")
                .SelectMany(a => {
                    try { return a.GetTypes(); }
                    catch { return Type.EmptyTypes; }
                })
                .ToArray();
            var enabled = types
                .Select(t => t.GetMethod("WavesEnabled", new[] { typeof(Material) }))
                .FirstOrDefault(m => m != null && m.IsStatic);
            var amount = types
                .Select(t => t.GetMethod("GetMaxWaveHeight", new[] { typeof(Material) }))
                .FirstOrDefault(m => m != null && m.IsStatic);
            if (enabled != null && enabled.Invoke(null, new object[] { material }) is bool on && !on) return 0;
            if (amount?.Invoke(null, new object[] { material }) is float height) return height;
        } catch { }
        return 0.5f;
    }

    /// <summary>
    /// The first zone containing the point wins, with edges inclusive; outside all zones both
    /// outputs are 0 and the result is false. The wave returned is raw and still needs
    /// SeaRules.Wave.
    /// </summary>
    internal static bool At(float x, float z, out float surface, out float wave) {
        Read();
        surface = wave = 0;
        foreach (var zone in Zones)
            if (x >= zone.X0 && x <= zone.X1 && z >= zone.Z0 && z <= zone.Z1) {
                surface = zone.Surface;
                wave = zone.Wave;
                return true;
            }
        return false;
    }

    /// <summary>
    /// True only when the point lies over water and SeaRules.Pier accepts the deck height and
    /// support depth at that surface.
    /// </summary>
    internal static bool Pier(float x, float deck, float z, float depth) {
        return At(x, z, out var surface, out var wave)
            && SeaRules.Pier(deck, depth, surface);
    }

    private sealed record Zone(float X0, float X1, float Z0, float Z1, float Surface, float Wave);
}

internal static class SeaRules
{
    internal const float Clearance = 0.3f;
    internal const float DefaultWave = 0.5f;
    internal const float MaxWave = 2f;
    internal const float Shore = 0.05f;

    internal const string TooLow = "Raise the deck above the waves: PgUp lifts it.";
    internal const string BaseTooLow =
        "This base's floor is too low for the waves here. "
        + "Hold Alt to start a separate deck: over water it starts above the waves.";

    internal const string TooDeep = "Too deep for supports here: there's no seabed.";

    internal const string FloorAtSea =
        "Over water, start with a foundation: it stands on piers down to the seabed.";

    internal const string WetFoot = "Steps and driveways need dry ground at the bottom.";

    internal const string NeedsLand = "This needs dry ground, not water.";

    /// <summary>
    /// Bad reports fall back to the default and large ones are capped: NaN or -1 gives 0.5, and 5
    /// gives 2.
    /// </summary>
    internal static float Wave(float reported) {
        return float.IsFinite(reported) && reported >= 0 ? Math.Min(reported, MaxWave) : DefaultWave;
    }

    /// <summary>
    /// Lowest allowed deck: surface 0 with a reported wave of 3 gives 0 + 2 + 0.3 = 2.3.
    /// </summary>
    internal static float MinDeck(float surface, float wave) => surface + Wave(wave) + Clearance;

    /// <summary>
    /// Ground counts as wet only when it is more than Shore below the surface: -0.1 against surface
    /// 0 is flooded, while -0.03 is not.
    /// </summary>
    internal static bool Flooded(float ground, float surface) => ground < surface - Shore;

    internal static bool Pier(float deck, float depth, float surface) {
        return SupportRules.Tall(depth) && Flooded(deck - depth + 0.08f, surface);
    }

    /// <summary>
    /// A new deck over water starts at the requested lift above the surface, raised to MinDeck if
    /// that is lower: lift 1, surface 0, wave 0.5 gives max(1, 0.8) = 1.
    /// </summary>
    internal static float StartDeck(float lift, float surface, float wave)
        => Math.Max(surface + lift, MinDeck(surface, wave));
}

// Blocks ordering from the yard while an inventory transaction is still pending.
[HarmonyPatch(typeof(Cart), nameof(Cart.CanCheckout))]
internal static class YardPendingInventoryCheckout
{
    /// <summary>
    /// Runs after the game's own check and can only turn an allowed checkout into a refused one; a
    /// missing mod instance leaves the result alone.
    /// </summary>
    private static void Postfix(Cart __instance, ref bool __result, ref string reason) {
        if (__instance.Shop?.ShopCode != "basebuilder_bargain_yard") return;
        if (BuilderMod.Instance?.InventoriesBusy != true) return;
        __result = false;
        reason = "Finish the pending building or furniture transaction first.";
    }
}

/// <summary>
/// Applies the same veto in the delivery app, matching the shop that the delivery entry points at.
/// </summary>
[HarmonyPatch(typeof(DeliveryShop), nameof(DeliveryShop.CanOrder))]
internal static class YardPendingInventoryDelivery
{
    private static void Postfix(DeliveryShop __instance, ref bool __result, ref string reason) {
        if (__instance.MatchingShop?.ShopCode != "basebuilder_bargain_yard") return;
        if (BuilderMod.Instance?.InventoriesBusy != true) return;
        __result = false;
        reason = "Finish the pending building or furniture transaction first.";
    }
}
