/*
 * Lets the local player sell a furnishing from an inventory slot back for cash near the furniture
 * merchant. Request runs its checks in order: game loaded, player in reach, no busy inventories, a
 * 0.3 s cooldown, a valid unlocked slot, and a usable cash slot and receipt. Only then does it
 * remove one item, verify the slot and pay, restoring the full original stack if removal or
 * payment fails. Price and SellBackReceiptRules are plain helpers, and Dispose resets the
 * cooldown.
 */
using System;
using UnityEngine;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Persistence;

namespace BaseBuilder;

internal static class SellBackSync
{
    internal const float ResellFraction = 0.40f;

    // Resale price: a share of the catalogue's base price, rounded to cents;
    // items outside the catalogue fetch nothing.
    internal static float Price(string id) {
        // A base price of 12.49 gives 12.49 × 0.40 = 4.996, stored as 5.00.
        return FurnitureCatalog.Items.TryGetValue(id, out var buildable)
            ? (float)Math.Round(buildable.BasePurchasePrice * ResellFraction, 2)
            : 0f;
    }

    /// <summary>
    /// Requires the merchant's visual to be ready and the actor within 6 metres of the merchant
    /// position.
    /// </summary>
    internal static bool WithinMerchantReach(Player actor) {
        return FurnitureTrader.VisualReady && actor != null
            && Vector3.Distance(actor.transform.position,
                FurnitureTrader.MerchantPosition) <= 6f;
    }

    internal static bool Request(int index, out string reason) {
        reason = "";
        var mod = BuilderMod.Instance;
        var local = Player.Local;
        var loader = LoadManager.Instance;
        if (loader == null || !loader.IsGameLoaded || loader.IsLoading) {
            reason = "Wait for the game to finish loading before selling furnishings.";
            return false;
        }
        if (mod == null || !mod.WorldReady || local == null || local.IsArrested
            || !WithinMerchantReach(local)) {
            reason = "Visit Big John to sell your furnishings.";
            return false;
        }
        if (mod.InventoriesBusy) {
            reason = "Finish the current inventory transaction first.";
            return false;
        }
        // Calls within 0.3 s of the last accepted sale fail silently, leaving the reason empty.
        if (Time.realtimeSinceStartup - _lastSale < 0.30f) return false;

        // Out-of-range indices yield no slot and fall into the furnishing check below.
        var slot = index >= 0 && index < PlayerInventory.InventorySlotCount
            ? PlayerSingleton<PlayerInventory>.Instance?.IndexAllSlots(index) : null;
        var stored = slot?.ItemInstance;
        if (slot == null || stored == null || stored.Quantity < 1
            || !FurnitureCatalog.IsFurniture(stored.ID)
            || slot.IsAddLocked || slot.IsRemovalLocked) {
            reason = "Choose an unlocked furnishing from your inventory.";
            return false;
        }
        var cash = PlayerSingleton<PlayerInventory>.Instance?.cashSlot;
        var money = NetworkSingleton<MoneyManager>.Instance;
        // A price of 0, given for an item outside the catalogue, is rejected by ValidCash, so such
        // items report the cash-slot reason.
        float price = Price(stored.ID);
        if (cash == null || money == null || cash.IsAddLocked || cash.IsRemovalLocked
            || !SellBackReceiptRules.ValidCash(money.cashBalance, price)) {
            reason = "Your cash slot must be available for the sale.";
            return false;
        }

        // The cooldown starts here, before any change, so a failed removal or payment still
        // throttles the next call.
        _lastSale = Time.realtimeSinceStartup;
        // Keeps a copy of the whole stack so either failure path can restore exactly what was
        // there.
        ItemInstance original = stored.GetCopy(stored.Quantity);
        // Take the furnishing first and check the slot afterwards: if it does
        // not hold exactly one fewer, the original is put back and nothing is paid.
        slot.SetStoredItem(stored.Quantity == 1 ? null : stored.GetCopy(stored.Quantity - 1), true);
        slot.ReplicateStoredInstance();
        // A changed item ID counts as zero, and selling the last of a stack expects an empty slot,
        // which also reads as zero.
        bool landed = (slot.ItemInstance?.ID == original.ID ? slot.Quantity : 0)
            == original.Quantity - 1;
        if (!landed) {
            slot.SetStoredItem(original, true);
            slot.ReplicateStoredInstance();
            reason = "The furnishing could not be taken from your inventory.";
            return false;
        }
        try {
            // Any exception while paying puts the original stack back, and the slot is replicated
            // again so the restore is shared.
            money.ChangeCashBalance(price, true, true);
            cash.ReplicateStoredInstance();
        } catch (Exception ex) {
            slot.SetStoredItem(original, true);
            slot.ReplicateStoredInstance();
            mod.LoggerInstance.Warning(
                "Furniture sale payment failed; the furnishing was returned: "
                + ex.Message);
            reason = "The sale could not be paid, so your furnishing was returned.";
            return false;
        }
        mod.Notify($"Sold to Big John for ${price:0.##}.", 4.0f);
        return true;
    }

    /// <summary>
    /// Clears the cooldown so the next Request is not throttled.
    /// </summary>
    internal static void Dispose() { _lastSale = float.NegativeInfinity; }

    private static float _lastSale = float.NegativeInfinity;
}

internal static class SellBackReceiptRules
{
    /// <summary>
    /// Accepts a sale only when both values are finite, the balance is not negative, the price is
    /// positive and the exact sum stays within the cash cap. The single-precision result must also
    /// grow and land within 0.015 of the exact sum, so a price lost to float rounding fails. For
    /// example, 100 + 5 gives 105, off by 0.
    /// </summary>
    internal static bool ValidCash(float before, float price) {
        if (!float.IsFinite(before) || before < 0 || !float.IsFinite(price)
            || price <= 0) return false;
        var sum = (double)before + price;
        var after = before + price;
        return sum <= CashInstance.MAX_BALANCE
            && float.IsFinite(after)
            && after > before
            && Math.Abs((double)after - before - price) < 0.015;
    }
}
