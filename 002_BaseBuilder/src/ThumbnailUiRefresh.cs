/*
 * Collects sprite replacements during a batch so that each UI surface is walked once rather than
 * once per item. BeginBatch opens the batch, and while it is open Defer records one merged change
 * per item id and returns true; with no batch open, Defer records nothing and returns false.
 * CompleteBatch closes the batch and updates shop listing rows and phone furniture shop entries,
 * and it also updates every loaded ItemUI when any change asks for inventory. A second BeginBatch
 * without a CompleteBatch in between throws.
 */
namespace BaseBuilder;

using Il2CppScheduleOne.UI.Items;
using Il2CppScheduleOne.UI.Phone.Delivery;
using Il2CppScheduleOne.UI.Shop;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Collapses pack-wide icon replacement into one pass over each existing UI surface.</summary>
internal static class ThumbnailUiRefresh
{
    /// <summary>
    /// Null means no batch is open; keys are item ids compared ordinally.
    /// </summary>
    private static Dictionary<string, Change>? _pending;

    internal static void BeginBatch()
    {
        if (_pending != null) throw new InvalidOperationException("Thumbnail UI refresh batch is already active.");
        _pending = new Dictionary<string, Change>(StringComparer.Ordinal);
    }

    internal static bool Defer(string id, Sprite? previous, Sprite? current, bool inventory, bool requireExistingSprite)
    {
        if (_pending == null) return false;
        // A repeat id keeps the first Previous so that shop images still showing the original
        // sprite match, takes the newest Current, ORs Inventory and ANDs RequireExistingSprite;
        // for example, changes A→B then B→C merge into A→C.
        if (_pending.TryGetValue(id, out var existing))
            _pending[id] = new Change(existing.Previous, current, inventory || existing.Inventory,
                requireExistingSprite && existing.RequireExistingSprite);
        else _pending.Add(id, new Change(previous, current, inventory, requireExistingSprite));
        return true;
    }

    internal static void CompleteBatch()
    {
        var pending = _pending;
        // The batch is closed before any UI work, so an exception below still leaves BeginBatch
        // usable again.
        _pending = null;
        if (pending == null) return;
        try
        {
            if (pending.Count == 0) return;

            var shops = ShopInterface.AllShops.GetEnumerator();
            while (shops.MoveNext())
            {
                var shop = shops.Current;
                if (shop == null) continue;
                foreach (var row in shop.listingUI.ToArray())
                {
                    var id = row?.Listing?.Item?.ID;
                    if (id == null || !pending.TryGetValue(id, out var change)) continue;
                    foreach (var image in ((Component)row!).GetComponentsInChildren<Image>(true))
                    {
                        // Empty images are skipped here because a null Previous would otherwise
                        // match them and fill them in.
                        if (change.RequireExistingSprite && image.sprite == null) continue;
                        // Only images still showing the old sprite are swapped, which leaves the
                        // other images in the row untouched.
                        if (image.sprite == change.Previous) image.sprite = change.Current;
                    }
                }
            }

            if (FurnitureTrader.PhoneShop != null)
            {
                var entries = FurnitureTrader.PhoneShop.listingEntries.GetEnumerator();
                while (entries.MoveNext())
                {
                    var entry = entries.Current;
                    var id = entry?.MatchingListing?.Item?.ID;
                    if (id != null && pending.TryGetValue(id, out var change) && entry?.Icon != null)
                        entry!.Icon.sprite = change.Current;
                }
            }

            // The scan of all loaded ItemUI objects, inactive ones included, runs only if at least
            // one change asked for inventory.
            if (pending.Values.Any(c => c.Inventory))
            {
                foreach (var item in Resources.FindObjectsOfTypeAll<ItemUI>())
                {
                    var id = item?.itemInstance?.ID;
                    if (id == null || !pending.TryGetValue(id, out var change) ||
                        !change.Inventory || item?.IconImg == null) continue;
                    item!.IconImg.sprite = change.Current;
                }
            }
        }
        finally { pending.Clear(); }
    }

    private readonly record struct Change(Sprite? Previous, Sprite? Current, bool Inventory,
        bool RequireExistingSprite);
}
