/*
 * Three postfixes run after the game's own shop methods and pass the shop to FurnitureTrader.
 * Because they are postfixes, the game has already built its item list or opened the shop, and
 * FurnitureTrader then works on that result. The first filters shown items after each refresh of
 * the in-person shop, and the second reacts whenever that shop opens.
 */
using HarmonyLib;
using Il2CppFishNet.Object.Synchronizing;
using Il2CppInterop.Runtime.Attributes;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.UI.Phone.Delivery;
using Il2CppScheduleOne.UI.Phone.Map;
using Il2CppScheduleOne.UI.Shop;
using MelonLoader;
using System;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace BaseBuilder;

[HarmonyPatch(typeof(ShopInterface), nameof(ShopInterface.RefreshShownItems))]
internal static class YardCatalogueFilter
{
    private static void Postfix(ShopInterface __instance) => FurnitureTrader.FilterItems(__instance);
}

[HarmonyPatch(typeof(ShopInterface), nameof(ShopInterface.Open))]
internal static class YardCatalogueOpen
{
    private static void Postfix(ShopInterface __instance) => FurnitureTrader.OnNativeShopOpen(__instance);
}

/// <summary>
/// Runs after the phone delivery shop refreshes, so the game's catalogue exists before
/// FurnitureTrader reorders it.
/// </summary>
[HarmonyPatch(typeof(DeliveryShop), nameof(DeliveryShop.RefreshShop))]
internal static class YardPhoneCatalogueOrder
{
    private static void Postfix(DeliveryShop __instance) => FurnitureTrader.OrderPhoneCatalogue(__instance);
}
