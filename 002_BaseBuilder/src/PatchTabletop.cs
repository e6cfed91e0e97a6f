/*
 * These Harmony postfixes let tabletop items share tiles with tables and protect tables that hold
 * items. When the tile-validity check refuses a tabletop on a tile that a table occupies, the
 * tile's occupant lists are swapped for copies without the table, the check runs again, and the
 * original lists are restored. A thread-static flag keeps that nested call from repeating the
 * retry. The other two postfixes block picking up or destroying a buildable item while it holds
 * things.
 */
using HarmonyLib;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Tiles;

namespace BaseBuilder
{
    [HarmonyPatch(typeof(Il2CppScheduleOne.Tiles.Grid), nameof(Il2CppScheduleOne.Tiles.Grid.IsTileValidAtCoordinate))]
    internal static class TabletopTileValidity
    {
        [System.ThreadStatic] private static bool _inner;

        // A tabletop refused on a tile that a table occupies is asked again with the table left out.
        private static void Postfix(Il2CppScheduleOne.Tiles.Grid __instance, Coordinate __0, FootprintTile __1, GridItem __2, ref bool __result)
        {
            // The retry applies only to a refused result for a tabletop item, outside the nested
            // call.
            if (__result || _inner || __2 == null || !Tabletop.IsTabletop(Tabletop.Id(__2))) return;
            Tile tile = __instance.GetTile(__0);
            if (tile == null) return;
            var others = tile.BuildableOccupants;
            var own = tile.OccupantTiles;
            if (others == null || own == null) return;
            var free = new Il2CppSystem.Collections.Generic.List<GridItem>();
            var clear = new Il2CppSystem.Collections.Generic.List<FootprintTile>();
            bool sits = false;
            // Every non-table occupant, null entries included, goes into the replacement list, and
            // a table among the occupants marks that the retry is worth making.
            foreach (GridItem other in others)
            {
                if (other != null && Tabletop.IsTable(Tabletop.Id(other))) sits = true;
                else free.Add(other);
            }
            if (!sits) return;
            foreach (FootprintTile t in own)
            {
                GridItem part = t != null ? t.GetComponentInParent<GridItem>() : null;
                // Footprint tiles are kept unless their parent item is a table; a null footprint
                // tile is kept too.
                if (part == null || !Tabletop.IsTable(Tabletop.Id(part))) clear.Add(t);
            }
            _inner = true;
            // The finally block restores the original lists and clears the flag even if the nested
            // check throws.
            try
            {
                tile.BuildableOccupants = free;
                tile.OccupantTiles = clear;
                __result = __instance.IsTileValidAtCoordinate(__0, __1, __2);
            }
            finally
            {
                tile.BuildableOccupants = others;
                tile.OccupantTiles = own;
                _inner = false;
            }
        }
    }
    [HarmonyPatch(typeof(Il2CppScheduleOne.EntityFramework.BuildableItem), nameof(Il2CppScheduleOne.EntityFramework.BuildableItem.CanBePickedUp))]
    internal static class TableHoldingItemsPickup
    {
        private static void Postfix(Il2CppScheduleOne.EntityFramework.BuildableItem __instance, ref bool __result, ref string __0)
        {
            // This check can only turn an allowed pickup into a refusal, and the message goes out
            // through the reason parameter.
            if (__result && Tabletop.HoldsItems(__instance)) { __result = false; __0 = "Take the things off this table first."; }
        }
    }
    [HarmonyPatch(typeof(Il2CppScheduleOne.EntityFramework.BuildableItem), nameof(Il2CppScheduleOne.EntityFramework.BuildableItem.CanBeDestroyed))]
    internal static class TableHoldingItemsDestroy
    {
        private static void Postfix(Il2CppScheduleOne.EntityFramework.BuildableItem __instance, ref bool __result, ref string __0)
        {
            // The same rule applies to destroying: a table that still holds items is refused with
            // the same message.
            if (__result && Tabletop.HoldsItems(__instance)) { __result = false; __0 = "Take the things off this table first."; }
        }
    }
}
