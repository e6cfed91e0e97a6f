using System;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Tiles;

namespace BaseBuilder;

internal static partial class NativeFurnishingAuthority
{
    /// <summary>
    /// A furnishing request must name its item: a real GUID that no other object holds, and once
    /// the item exists, its own GUID and the same kind of item.
    /// </summary>
    private static bool Identity(BuildableItem target, ItemInstance instance, string guid, out string reason)
    {
        reason = "";
        if (target == null || string.IsNullOrEmpty(instance?.ID) || !Guid.TryParse(guid, out var id) || id == Guid.Empty)
            reason = "The furnishing request did not name its item.";
        else if (target.Initialized && (target.GUID.ToString() != guid || target.ItemInstance?.ID != instance.ID))
            reason = "The furnishing request does not match the item it names.";
        else if (Il2Cpp.GUIDManager.GetObject<BuildableItem>(new Il2CppSystem.Guid(guid)) is { } other && other.Pointer != target.Pointer)
            reason = "Another object already uses this furnishing's id.";
        return reason.Length == 0;
    }

    /// <summary>
    /// The game's own check of one footprint tile, with the item being moved left out of the
    /// tile's occupants so it never blocks its own new spot. The occupant lists are always put back.
    /// </summary>
    private static bool NativeTileValid(Grid grid, Coordinate coordinate, Tile tile, FootprintTile footprint,
        GridItem target, GridItem pattern)
    {
        var others = tile.BuildableOccupants;
        var own = tile.OccupantTiles;
        if (target == null || others == null || own == null) return grid.IsTileValidAtCoordinate(coordinate, footprint, pattern);
        var free = new Il2CppSystem.Collections.Generic.List<GridItem>();
        var clear = new Il2CppSystem.Collections.Generic.List<FootprintTile>();
        foreach (GridItem other in others) if (other == null || other.Pointer != target.Pointer) free.Add(other);
        foreach (FootprintTile t in own) if (t == null || !t.transform.IsChildOf(target.transform)) clear.Add(t);
        try
        {
            tile.BuildableOccupants = free;
            tile.OccupantTiles = clear;
            return grid.IsTileValidAtCoordinate(coordinate, footprint, pattern);
        }
        finally
        {
            tile.BuildableOccupants = others;
            tile.OccupantTiles = own;
        }
    }
}
