/*
 * Harmony patches that reroute the delivery shop through YardDeliveryOrders. Checkout and CanOrder
 * step aside while Committing is set, so the game's own code runs during a commit. Otherwise, for
 * a shop that Handles accepts, checkout goes to Submit, and new orders are refused while
 * HasUnsettled is true. During a commit each sent delivery is stamped and the payment amount is
 * captured. While SuppressHostUi is set, the patches skip the game's cart, phone, shop and tab
 * changes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Phone.Delivery;

namespace BaseBuilder;

/// <summary>A handled checkout is sent through YardDeliveryOrders instead
/// of the game's own submit; a refusal is shown to the player.</summary>
[HarmonyPatch(typeof(DeliveryShop), "SubmitOrder")]
internal static class YardHostCheckout
{
    static bool Prefix(DeliveryShop __instance, string __0)
    {
        // Returning true lets the game's SubmitOrder run unchanged.
        if (YardDeliveryOrders.Committing || !YardDeliveryOrders.Handles(__instance)) return true;
        if (!YardDeliveryOrders.Submit(__instance, __0, out string failure))
            BuilderMod.Instance?.Notify(failure, 4f);
        // The original is skipped whether Submit succeeds or fails; only a failure produces a
        // notice.
        return false;
    }
}

/// <summary>No new order while an earlier one still waits for the host.</summary>
[HarmonyPatch(typeof(DeliveryShop), "CanOrder")]
internal static class YardAwaitingHostCheckout
{
    static void Postfix(DeliveryShop __instance, ref bool __result, ref string __0)
    {
        if (!YardDeliveryOrders.Committing && YardDeliveryOrders.HasUnsettled
            && YardDeliveryOrders.Handles(__instance))
        {
            __result = false;
            // The game reads the reason from its first argument, so both the false result and the
            // text are overwritten.
            __0 = "Waiting for host delivery confirmation.";
        }
    }
}

[HarmonyPatch(typeof(DeliveryManager), "SendDelivery")]
internal static class YardStableOrderIdentity
{
    static void Prefix(DeliveryInstance __0) => YardDeliveryOrders.Stamp(__0);
}

/// <summary>The amount of the transaction made during a commit.</summary>
[HarmonyPatch(typeof(MoneyManager), "CreateOnlineTransaction")]
internal static class YardCheckoutPayment
{
    /// <summary>
    /// The product of the second and third arguments is captured; for example 12.5 and 2 give 25.
    /// </summary>
    static void Prefix(float __1, float __2)
    {
        if (YardDeliveryOrders.Committing)
            YardDeliveryOrders.CapturePayment(__1 * __2);
    }
}

// While the host's UI is suppressed, its shop and phone keep their state.
[HarmonyPatch(typeof(DeliveryShop), "ResetCart")]
internal static class YardPreserveHostCart
{
    /// <summary>
    /// A false return skips the original, so the cart keeps its contents while the host UI is
    /// suppressed.
    /// </summary>
    static bool Prefix() => !YardDeliveryOrders.SuppressHostUi;
}

[HarmonyPatch(typeof(DeliveryApp), "PlayOrderSubmittedAnim")]
internal static class YardPreserveHostAnimation
{
    static bool Prefix() => !YardDeliveryOrders.SuppressHostUi;
}

[HarmonyPatch(typeof(DeliveryApp), "OnSubmitOrder")]
internal static class YardPreserveHostPhone
{
    static bool Prefix() => !YardDeliveryOrders.SuppressHostUi;
}

[HarmonyPatch(typeof(DeliveryApp), "CloseShop")]
internal static class YardPreserveHostShopTransition
{
    static bool Prefix() => !YardDeliveryOrders.SuppressHostUi;
}

[HarmonyPatch(typeof(DeliveryShop), "Close")]
internal static class YardPreserveHostShopOpenState
{
    static bool Prefix() => !YardDeliveryOrders.SuppressHostUi;
}

[HarmonyPatch]
internal static class YardPreserveHostDeliveryTab
{
    /// <summary>
    /// This picks every method named SetTab declared on TabController, which covers all overloads.
    /// </summary>
    static IEnumerable<MethodBase> TargetMethods() =>
        AccessTools.GetDeclaredMethods(typeof(TabController)).Where(m => m.Name == "SetTab");

    static bool Prefix() => !YardDeliveryOrders.SuppressHostUi;
}
