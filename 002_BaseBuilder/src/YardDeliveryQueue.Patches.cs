/*
 * Harmony hooks on the delivery manager and the delivery shop that pass their decisions to
 * YardDeliveryQueue, YardDeliveryOrders and YardDeliverySelection. The server's SendDelivery RPC
 * reader and the manager's Load each run inside a scope that opens in a Prefix and closes in a
 * Finalizer. Order acceptance and receiver checks may skip the native code. Bay-free checks and
 * CanOrder can only be narrowed, never widened. Dock dropdown changes are captured for later
 * validation.
 */
using System;
using System.Linq;
using HarmonyLib;
using Il2CppFishNet.Connection;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.UI.Phone.Delivery;
using Il2CppScheduleOne.UI.Shop;
using UnityEngine;

namespace BaseBuilder;

[HarmonyPatch(typeof(DeliveryManager), "RpcReader___Server_SendDelivery_2813439055")]
internal static class YardDeliverySenderContext
{
    /// <summary>
    /// __2 is the RPC's sender connection. The opened scope travels to the Finalizer as __state.
    /// </summary>
    private static void Prefix(NetworkConnection __2, out YardDeliveryQueue.Scope __state) => __state = YardDeliveryQueue.Enter(__2);
    /// <summary>
    /// Finalizers run whether or not the original throws. Returning __exception passes it on
    /// unchanged, so the scope always closes.
    /// </summary>
    private static Exception Finalizer(Exception __exception, YardDeliveryQueue.Scope __state) { YardDeliveryQueue.Exit(__state); return __exception; }
}

[HarmonyPatch(typeof(DeliveryManager), nameof(DeliveryManager.IsLoadingBayFree))]
internal static class YardDeliveryArrivalReservation
{
    private static void Postfix(Property __0, int __1, ref bool __result)
    {
        // This only narrows the result: a bay already reported busy stays busy, and a null
        // property is left as the game decided.
        if (!__result || __0 == null) return;
        try { __result = YardDeliveryQueue.MayArrive(__0, __1); }
        // A half-loaded fleet must fail closed; arrival will be attempted after the next refresh.
        catch (Exception ex) { __result = false; BuilderMod.Instance?.LoggerInstance.Warning("Delivery is waiting for fleet recovery: " + ex.Message); }
    }
}

[HarmonyPatch(typeof(DeliveryManager), "RpcLogic___SendDelivery_2813439055")]
internal static class YardDeliveryServerAcceptance
{
    /// <summary>
    /// Returning false skips the native SendDelivery logic, so Accept decides whether the delivery
    /// is recorded.
    /// </summary>
    private static bool Prefix(DeliveryManager __instance, DeliveryInstance __0) => YardDeliveryQueue.Accept(__instance, __0);
}

[HarmonyPatch(typeof(DeliveryManager), nameof(DeliveryManager.ReceiveDelivery))]
internal static class YardDeliveryNativeReceiverGuard
{
    /// <summary>
    /// When the server is not initialized the original always runs. Otherwise AcceptReceiver can
    /// veto it.
    /// </summary>
    private static bool Prefix(DeliveryManager __instance, NetworkConnection __0, DeliveryInstance __1) =>
        !__instance.IsServerInitialized || YardDeliveryQueue.AcceptReceiver(__instance, __0, __1);
}

[HarmonyPatch(typeof(DeliveryManager), nameof(DeliveryManager.Load))]
internal static class YardNativeDeliveryRestoreScope
{
    private static void Prefix() => YardDeliveryQueue.BeginRestore();
    /// <summary>
    /// EndRestore runs even when Load throws, so the restore state cannot stay open.
    /// </summary>
    private static Exception Finalizer(Exception __exception) { YardDeliveryQueue.EndRestore(); return __exception; }
}

[HarmonyPatch(typeof(DeliveryShop), nameof(DeliveryShop.CanOrder))]
internal static class YardDeliveryReservation
{
    private static void Postfix(DeliveryShop __instance, ref bool __result, ref string __0)
    {
        // Orders already refused, shops outside the shared fleet and shops not handled by
        // YardDeliveryOrders keep the game's result.
        if (!__result || !YardDeliveryQueue.SharesFleet(__instance.MatchingShop) || !YardDeliveryOrders.Handles(__instance)) return;
        try
        {
            if (!YardDeliveryQueue.NativeLoaded || BuilderMod.Instance?.WorldReady != true) { __result = false; __0 = "Wait for the game and base session to finish loading."; return; }
            // The dock index is passed minus one, so index 1 is checked as dock 0. The actor falls
            // back to the local player, and host UI feedback is shown unless suppressed.
            if (!YardDeliveryQueue.DestinationAllowed(__instance.destinationProperty, __instance.loadingDockIndex - 1, YardDeliveryOrders.CommittingActor ?? Player.Local, out __0, !YardDeliveryOrders.SuppressHostUi)) { __result = false; return; }
            // During a commit, the captured selection is not validated again.
            if (!YardDeliveryOrders.Committing && !YardDeliverySelection.Validate(__instance, out __0)) { __result = false; return; }
            var van = __instance.MatchingShop.DeliveryVehicle;
            // The van counts as reserved if the fleet is occupied or if any uncompleted delivery
            // maps to a shop whose van has the same native Pointer. Comparing Pointer instead of
            // the wrapper matches the same van across different wrapper objects.
            if (!YardDeliveryOrders.Committing && (YardDeliveryQueue.FleetOccupied(van, "") ||
                NetworkSingleton<DeliveryManager>.Instance?.Deliveries?.ToArray().Any(d => d != null && d.Status != EDeliveryStatus.Completed &&
                    ShopInterface.AllShops.ToArray().Any(s => s != null && s.ShopName == FurnitureTrader.NormalizeName(d.StoreName) &&
                        s.DeliveryVehicle?.Pointer == van.Pointer)) == true)) { __result = false; __0 = "The delivery van is reserved. Collect its previous order before ordering again."; }
        }
        catch (Exception ex)
        {
            // Shared-fleet billing must not be allowed to run with Big John's mutable fleet half-loaded.
            __result = false; __0 = "The delivery fleet is still loading. Try again shortly.";
            // The caller still receives the loading message through __0.
            BuilderMod.Instance?.LoggerInstance.Warning("Prevented an unvalidated shared-fleet order: " + ex.Message);
        }
    }
}

[HarmonyPatch(typeof(DeliveryShop), nameof(DeliveryShop.LoadingDockDropdownSelected))]
internal static class YardDeliverySelectedDockIdentity
{
    /// <summary>
    /// Runs after every dock dropdown change, so the stored selection follows the latest choice.
    /// </summary>
    private static void Postfix(DeliveryShop __instance) => YardDeliverySelection.Capture(__instance);
}
