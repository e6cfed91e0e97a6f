using HarmonyLib;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Tools;

namespace BaseBuilder;

/// <summary>
/// Passes each amount a cash pile displays on to the menu.
/// </summary>
[HarmonyPatch(typeof(CashPile), nameof(CashPile.SetDisplayedAmount))]
internal static class MenuCashPatch
{
    /// <summary>
    /// The second argument of SetDisplayedAmount is the amount the pile now shows.
    /// </summary>
    private static void Postfix(CashPile __instance, float __0) =>
        MenuBalcony.Displayed(__instance, __0);
}
