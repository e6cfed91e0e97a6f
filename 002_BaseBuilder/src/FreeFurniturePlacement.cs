using System;
using HarmonyLib;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.EntityFramework;

namespace BaseBuilder;

/// <summary>
/// Free floor pose: the native grid build call. The prefix opens a placement scope
/// before the game places the item, and the finalizer closes it.
/// </summary>
[HarmonyPatch(typeof(BuildUpdate_Grid), nameof(BuildUpdate_Grid.Place))]
internal static class FreeFurniturePlacementScope
{
    /// <summary>
    /// Runs first among prefixes, so the scope is open before any other prefix acts on the build.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static void Prefix(BuildUpdate_Grid __instance, out FreeFurnishingPlacement.Scope __state)
    {
        __state = FreeFurnishingPlacement.BeginPlace(__instance);
    }

    // Runs even when the original throws, so no scope is left open behind a failed build.
    private static Exception Finalizer(Exception __exception, FreeFurnishingPlacement.Scope __state)
    {
        FreeFurnishingPlacement.EndPlace(__state);
        // The original exception is handed back unchanged, so a failure still propagates after the
        // scope closes.
        return __exception;
    }
}

/// <summary>
/// The grid, origin and rotation that the native call hands to
/// <see cref="BuildManager.CreateGridItem"/>. These are passed through
/// <see cref="FreeFurnishingPlacement.CreationCoordinates"/> before the item is created.
/// </summary>
[HarmonyPatch(typeof(BuildManager), nameof(BuildManager.CreateGridItem))]
internal static class FreeFurnitureCreationCoordinates
{
    /// <summary>
    /// Runs first, so every later prefix sees the adjusted grid, origin and rotation.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static void Prefix(ref Il2CppScheduleOne.Tiles.Grid __1, ref UnityEngine.Vector2 __2, ref int __3)
    {
        FreeFurnishingPlacement.CreationCoordinates(ref __1, ref __2, ref __3);
    }
}

/// <summary>
/// Puts the resolved pose back after every native transform refresh of a grid item.
/// </summary>
[HarmonyPatch(typeof(GridItem), nameof(GridItem.RefreshTransform))]
internal static class FreeFurnitureNativeTransform
{
    private static void Postfix(GridItem __instance)
    {
        // Runs after every native refresh, because the refresh writes the grid pose again.
        FreeFurnishingPlacement.RestoreTransform(__instance);
    }
}
