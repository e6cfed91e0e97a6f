/*
 * Raises the height the game's environment manager reports for a position to the base's cover
 * height whenever BaseWeather.Covered reports that position covered, keeping whichever is higher.
 */
using System;
using HarmonyLib;
using Il2CppScheduleOne.Weather;
using UnityEngine;

namespace BaseBuilder;

[HarmonyPatch(typeof(EnvironmentManager), nameof(EnvironmentManager.GetHeightFromPosition))]
internal static class BaseWeatherHeightPatch
{
    private static void Postfix(Vector3 __0, ref float __result)
    { if (BaseWeather.Covered(__0, out var height)) __result = Math.Max(__result, height); }
}
