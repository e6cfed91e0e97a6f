/*
 * Once a minute on the host, after native deliveries have loaded, this scans for deliveries that
 * are due but still in transit or waiting. It checks only those from Big John's Junk or bound for
 * a custom destination. For each one it builds a one-line report on the bay's detected vehicles,
 * the store's van, what that van holds and whether the fleet is busy. A warning is logged only
 * when that report differs from the last one logged for the same delivery ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.UI.Shop;
using MelonLoader;
using UnityEngine;

namespace BaseBuilder;

internal static class YardDeliveryDiagnostics
{
    /// <summary>
    /// Minimum real-time gap between sweeps, so a sweep starts at most every 60 seconds.
    /// </summary>
    private const float SweepSeconds = 60f;
    private static float _next;
    /// <summary>
    /// Last logged report per delivery ID. Entries are removed only by Clear, so a delivery that
    /// stays stuck in the same state is reported just once.
    /// </summary>
    private static readonly Dictionary<string, string> Reported = new(StringComparer.Ordinal);

    /// <summary>
    /// Setting _next to 0 makes the next Tick sweep at once instead of waiting out the interval.
    /// </summary>
    internal static void Clear() { Reported.Clear(); _next = 0; }
    internal static void Tick()
    {
        if (Time.realtimeSinceStartup < _next || !YardDeliveryQueue.NativeLoaded || BuilderMod.Instance?.IsHost != true) return;
        // The timer moves forward before the manager is checked, so a missing manager also waits a
        // full interval before the next try.
        _next = Time.realtimeSinceStartup + SweepSeconds;
        var manager = NetworkSingleton<DeliveryManager>.Instance;
        if (manager?.Deliveries == null) return;
        // Iterates a snapshot, so changes to the live list during the sweep do not disturb the
        // loop.
        foreach (var delivery in manager.Deliveries.ToArray())
        {
            if (delivery == null || delivery.TimeUntilArrival > 0 || delivery.Status is not (EDeliveryStatus.InTransit or EDeliveryStatus.Waiting)) continue;
            if (delivery.StoreName != "Big John's Junk" &&
                BuilderMod.Instance.Deliveries?.IsCustomDestination(delivery.DestinationCode, delivery.LoadingDockIndex) != true) continue;
            string report;
            try
            {
                var dock = delivery.LoadingDock;
                // A missing destination or dock gets a fixed message instead of touching the bay's
                // detector.
                if (delivery.Destination == null || dock == null) { report = "its destination bay " + delivery.DestinationCode + " #" + delivery.LoadingDockIndex + " does not exist on the host"; }
                else
                {
                    var vehicles = string.Join(", ", dock.VehicleDetector?.vehicles?.ToArray().Where(v => v != null).Select(v => v.name) ?? Array.Empty<string>());
                    // The van is found through the shop whose name matches the normalized store
                    // name, and it stays null when no shop matches.
                    var van = ShopInterface.AllShops.ToArray().FirstOrDefault(s => s != null && s.ShopName == FurnitureTrader.NormalizeName(delivery.StoreName))?.DeliveryVehicle;
                    var held = van?.ActiveDelivery;
                    report = $"bay vehicles=[{vehicles}], van={(van == null ? "none" : van.name)}, van holds={(held == null ? "nothing" : held.DeliveryID + " " + held.Status + (manager.GetDelivery(held.DeliveryID) == null ? " (no longer tracked)" : ""))}, fleet busy={van != null && YardDeliveryQueue.FleetOccupied(van, delivery.DeliveryID)}, bay at {dock.transform.position}";
                }
            }
            catch (Exception ex) { report = "unavailable: " + ex.Message; }
            // Example: if the report changes from "fleet busy=True" to "fleet busy=False", it is
            // logged again. An identical report is skipped.
            if (!Reported.TryGetValue(delivery.DeliveryID, out var previous) || previous != report)
            {
                Reported[delivery.DeliveryID] = report;
                BuilderMod.Instance.LoggerInstance.Warning($"Delivery {delivery.DeliveryID} from {delivery.StoreName} is due but has not arrived ({delivery.Status}): {report}.");
            }
        }
    }
}
