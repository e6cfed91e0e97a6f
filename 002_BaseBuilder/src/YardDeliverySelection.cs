/*
 * Remembers which owned-property loading bay each phone delivery shop has selected, keyed by the
 * shop's native pointer. Capture records the property code, zero-based bay index and bay GUID.
 * Validate later compares that GUID with the bay now at the same index and refuses the order if
 * the bay was replaced. Snapshot and Restore save and put back one shop's entry, and Reset clears
 * all of them.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.UI.Phone.Delivery;

namespace BaseBuilder;

internal static class YardDeliverySelection
{
    private static readonly Dictionary<long, Selection> Selected = [];

    internal readonly record struct Selection(string Property, int Index, string Guid);

    internal static void Capture(DeliveryShop shop)
    {
        long key = ((Il2CppObjectBase)shop).Pointer.ToInt64();
        Property? property = shop.destinationProperty;
        // The dropdown keeps 0 for no bay, so dropdown value 2 maps to LoadingDocks[1].
        int index = shop.loadingDockIndex - 1;
        if (YardDeliveryOrders.Handles(shop) && property?.LoadingDocks != null && index >= 0 &&
            index < property.LoadingDocks.Length && property.LoadingDocks[index] != null)
            Selected[key] = new Selection(property.PropertyCode, index,
                property.LoadingDocks[index].GUID.ToString());
        else Selected.Remove(key);
    }

    internal static bool Validate(DeliveryShop shop, out string reason)
    {
        reason = "";
        var property = shop.destinationProperty;
        int index = shop.loadingDockIndex - 1;
        // When no bay is selected there is nothing to compare, so validation passes.
        if (property?.LoadingDocks == null || index < 0 || index >= property.LoadingDocks.Length ||
            property.LoadingDocks[index] == null) return true;
        long key = ((Il2CppObjectBase)shop).Pointer.ToInt64();
        // The same property and index with a different GUID means a different dock object now sits
        // in that slot.
        if (Selected.TryGetValue(key, out Selection choice) && choice.Property == property.PropertyCode &&
            choice.Index == index && choice.Guid != property.LoadingDocks[index].GUID.ToString())
        {
            Selected.Remove(key);
            // The dropdown returns to no bay without firing its change event, so the player has to
            // select the bay again.
            shop.loadingDockIndex = 0;
            shop.LoadingDockDropdown?.SetValueWithoutNotify(0);
            shop.LoadingDockDropdown?.RefreshShownValue();
            reason = "That loading bay changed. Select the destination bay again before ordering.";
            return false;
        }
        // Otherwise the current choice is recorded, so later checks compare against what was just
        // validated.
        Capture(shop);
        return true;
    }

    internal static void Reset()
    {
        Selected.Clear();
    }

    internal static Selection? Snapshot(DeliveryShop shop)
    {
        return Selected.TryGetValue(((Il2CppObjectBase)shop).Pointer.ToInt64(), out Selection choice)
            ? choice
            : null;
    }

    internal static void Restore(DeliveryShop shop, Selection? selected)
    {
        long key = ((Il2CppObjectBase)shop).Pointer.ToInt64();
        // A null snapshot removes the entry, so the shop returns exactly to its earlier state.
        if (selected is Selection choice) Selected[key] = choice; else Selected.Remove(key);
    }
}
