/*
 * Hooks tile lookup and placement checks on grids. For custom floor grids, coordinates that lie
 * outside a grid's own tiles are resolved into the continuous floor instead of failing.
 */
namespace BaseBuilder;

[HarmonyLib.HarmonyPatch(typeof(Il2CppScheduleOne.Tiles.Grid),
    nameof(Il2CppScheduleOne.Tiles.Grid.GetTile))]
internal static class ContinuousGridTileLookup
{
    private static void Postfix(Il2CppScheduleOne.Tiles.Grid __instance,
        Il2CppScheduleOne.Tiles.Coordinate __0,
        ref Il2CppScheduleOne.Tiles.Tile? __result)
    {
        // The fallback runs only when the original lookup found nothing.
        if (__result == null && ContinuousFloorGrid.IsCustom(__instance))
            __result = ContinuousFloorGrid.Resolve(__instance, __0);
    }
}

[HarmonyLib.HarmonyPatch(typeof(Il2CppScheduleOne.Tiles.Grid),
    nameof(Il2CppScheduleOne.Tiles.Grid.IsTileValidAtCoordinate))]
internal static class ContinuousGridPlacementValidation
{
    private static bool Prefix(Il2CppScheduleOne.Tiles.Grid __instance,
        Il2CppScheduleOne.Tiles.Coordinate __0,
        Il2CppScheduleOne.Tiles.FootprintTile __1,
        Il2CppScheduleOne.EntityFramework.GridItem __2,
        ref bool __result)
    {
        // Returning true runs the original check for other grids, and for coordinates this grid
        // owns itself.
        if (!ContinuousFloorGrid.IsCustom(__instance) ||
            __instance._coordinateToTile.ContainsKey(__0)) return true;
        var relative = ContinuousFloorGrid.Resolve(__instance, __0);
        // The check is done on the grid that owns the resolved tile, using that tile's local x and
        // y; if no tile resolves, the result is false.
        __result = relative?.OwnerGrid != null &&
            relative.OwnerGrid.IsTileValidAtCoordinate(new(relative.x, relative.y), __1, __2);
        // Returning false skips the original check, so the result set here is what callers see.
        return false;
    }
}
