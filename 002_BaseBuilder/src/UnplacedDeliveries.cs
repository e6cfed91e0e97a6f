using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.UI.Phone.Delivery;
using UnityEngine;

namespace BaseBuilder;

// On a guest, a delivery is held back while its destination base has not resolved yet, meaning
// its destination, loading dock or shop is still missing. Its status changes stay local, and its
// phone entry waits until everything is in place. Hosts never hold deliveries back.
static class UnplacedDeliveries
{
    /// <summary>
    /// Delivery IDs held back from the phone; ordinal comparison, so IDs that differ only in case
    /// are kept apart.
    /// </summary>
    static readonly HashSet<string> Waiting = new(StringComparer.Ordinal);
    static float _next;

    internal const string PhoneEntryStep = "Adding a delivery to the phone once its base and shop are set up";

    /// <summary>
    /// False when no mod instance exists, so nothing is held back before the mod is up.
    /// </summary>
    internal static bool Guest => BuilderMod.Instance?.IsHost == false;

    // A missing destination only counts when the code names one of the mod's bases. Otherwise
    // a missing loading dock or a shop that is not set up yet leaves the delivery unresolved.
    internal static bool Unresolved(DeliveryInstance delivery)
    {
        // Without a destination code there is nothing to wait for, so the delivery is treated as
        // resolved.
        if (delivery == null || string.IsNullOrEmpty(delivery.DestinationCode)) return false;
        bool coded = delivery.DestinationCode.StartsWith("bb_", StringComparison.Ordinal);
        try
        {
            // With no destination, only a code starting with "bb_" counts as unresolved; with a
            // destination, a missing loading dock does.
            if (delivery.Destination == null ? coded : delivery.LoadingDock == null) return true;
            // Both the shop interface and the delivery app's shop must exist for the store name
            return NetworkSingleton<DeliveryManager>.Instance?.GetShopInterface(delivery.StoreName) == null
                || PlayerSingleton<DeliveryApp>.Instance?.GetShop(delivery.StoreName) == null;
        }
        catch { return coded; }
    }

    internal static void Hold(DeliveryInstance delivery)
    {
        // A delivery without an ID cannot be looked up again by Tick, so it is never held.
        if (!string.IsNullOrEmpty(delivery.DeliveryID)) Waiting.Add(delivery.DeliveryID);
    }

    // Once a second, creates the phone entry for each held delivery whose base and shop are set
    // up. A failure is caught here so that it does not escape the caller.
    internal static void Tick()
    {
        // Checks run at most once per second of real time; with nothing waiting the timer is not
        // advanced.
        if (Waiting.Count == 0 || Time.realtimeSinceStartup < _next) return;
        _next = Time.realtimeSinceStartup + 1f;
        DeliveryManager manager = NetworkSingleton<DeliveryManager>.Instance;
        DeliveryApp app = PlayerSingleton<DeliveryApp>.Instance;
        // Nothing is removed while the manager or app is missing, so held deliveries survive until
        // both exist.
        if (manager == null || app == null) return;
        // Iterates a copy because entries are removed from the set inside the loop.
        foreach (string id in Waiting.ToArray())
        {
            DeliveryInstance delivery = manager.GetDelivery(id);
            // A delivery the manager no longer knows is dropped rather than waited on forever.
            if (delivery == null) { Waiting.Remove(id); continue; }
            if (Unresolved(delivery)) continue;
            // Removed before creation, so a failing display is reported once and not retried every
            // second.
            Waiting.Remove(id);
            try
            {
                // Skips creation when the app already shows an entry for this ID, avoiding
                // duplicates.
                if (!app.statusDisplays.ToArray().Any(d => d != null && d.DeliveryInstance?.DeliveryID == id))
                {
                    app.CreateDeliveryStatusDisplay(delivery);
                }
            }
            catch (Exception e) { QuietFailure.Once(PhoneEntryStep, e); }
        }
    }

    internal static void Clear()
    {
        Waiting.Clear();
        // Resetting the timer lets the next Tick run at once.
        _next = 0f;
    }
}

// On a guest, a status change for a delivery at an unresolved base is only recorded, and the
// game's own handling is skipped.
[HarmonyPatch(typeof(DeliveryInstance), nameof(DeliveryInstance.SetStatus))]
static class UnplacedDeliveryStatus
{
    static bool Prefix(DeliveryInstance __instance, EDeliveryStatus __0)
    {
        // Hosts and resolved deliveries go through the game's own handling unchanged.
        if (!UnplacedDeliveries.Guest || !UnplacedDeliveries.Unresolved(__instance)) return true;
        // Record the status only
        __instance.Status = __0;
        return false;
    }
}

// Holds the game's phone entry back until the base and shop are set up. Tick creates it then.
[HarmonyPatch(typeof(DeliveryApp), nameof(DeliveryApp.CreateDeliveryStatusDisplay))]
static class UnplacedDeliveryDisplay
{
    static bool Prefix(DeliveryInstance __0)
    {
        if (!UnplacedDeliveries.Guest || !UnplacedDeliveries.Unresolved(__0)) return true;
        // The ID is kept so Tick can create the entry later.
        UnplacedDeliveries.Hold(__0);
        return false;
    }
}
