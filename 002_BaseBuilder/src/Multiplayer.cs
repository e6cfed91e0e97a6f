/*
 * Keeps a shared base in step between PCs and runs a furniture shop's daily offers.
 * WorldDelta.Create diffs two World snapshots into keyed changes, removals and, only if needed, an
 * order list, and fingerprints both ends. TryApply accepts that delta only on the exact base it
 * names and keeps the result only if it hashes to the host's fingerprint and passes
 * Rules.Validate. YardDailyOffers picks one discounted item and one rare item from the game day
 * and reprices the shop. Harmony patches hide unoffered items and recheck every priced line at
 * checkout and on phone delivery orders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelonLoader;
using UnityEngine;

namespace BaseBuilder;

public sealed class WorldDelta
{
    public int Protocol { get; set; } = Codec.Protocol;
    public string Session { get; set; } = "";
    public int FromRevision { get; set; }
    public int ToRevision { get; set; }
    public string FromHash { get; set; } = "";
    public string ToHash { get; set; } = "";
    public int Schema { get; set; }
    public bool PurchasedKits { get; set; }
    public MerchantSite Merchant { get; set; }
    public List<GroundPatch> Groundwork { get; set; }       // null = unchanged
    public List<Anchor> Anchors { get; set; } = new();      // changed or new
    public List<string> RemovedAnchors { get; set; } = new();
    public List<Piece> Pieces { get; set; } = new();
    public List<string> RemovedPieces { get; set; } = new();
    public List<string> AnchorOrder { get; set; }           // null unless it changed
    public List<string> PieceOrder { get; set; }
    public Dictionary<string, bool> HomeOpen { get; set; } = new();
    public List<string> RemovedHomeOpen { get; set; } = new();

    /// <summary>
    /// HomeOpen is rebuilt in ordinal key order so the encoded form does not depend on the order
    /// entries were added. Revision is part of the hash, so identical bases at different revisions
    /// never match.
    /// </summary>
    public static string Fingerprint(World w) =>
        Codec.Hash(Codec.Encode(new World
        {
            Schema = w.Schema, Revision = w.Revision, PurchasedKits = w.PurchasedKits,
            Merchant = w.Merchant, Groundwork = w.Groundwork,
            Anchors = w.Anchors, Pieces = w.Pieces,
            HomeOpen = w.HomeOpen.OrderBy(p => p.Key, StringComparer.Ordinal)
                                 .ToDictionary(p => p.Key, p => p.Value),
        }));

    /// <summary>
    /// Anchors and pieces are sent whole when new or changed, and only their ids when removed.
    /// Index throws on a duplicate id in either snapshot, and that exception reaches the caller.
    /// </summary>
    public static WorldDelta Create(World before, World after, string session)
    {
        var d = new WorldDelta
        {
            Session = session,
            FromRevision = before.Revision, ToRevision = after.Revision,
            FromHash = Fingerprint(before), ToHash = Fingerprint(after),
            Schema = after.Schema, PurchasedKits = after.PurchasedKits,
            Merchant = after.Merchant?.Copy(),
            // Groundwork travels whole or not at all. Comparing in wire form is what
            // decides it: a value the wire would collapse counts as the same.
            Groundwork = Codec.Encode(before.Groundwork) == Codec.Encode(after.Groundwork)
                ? null
                : after.Groundwork.Select(g => g.Copy()).ToList(),
        };
        var byAnchor = Index(before.Anchors, a => a.Id);
        var byPiece = Index(before.Pieces, p => p.Id);
        foreach (var a in after.Anchors)
            if (!byAnchor.TryGetValue(a.Id, out var old) || !WorldDiff.SameAnchor(old, a))
                d.Anchors.Add(a.Copy());
        foreach (var p in after.Pieces)
            if (!byPiece.TryGetValue(p.Id, out var old) || !WorldDiff.SameExceptDoor(old, p) || old.DoorOpen != p.DoorOpen)
                d.Pieces.Add(p.Copy());
        var newAnchors = Index(after.Anchors, a => a.Id);
        var newPieces = Index(after.Pieces, p => p.Id);
        d.RemovedAnchors = before.Anchors.Where(a => !newAnchors.ContainsKey(a.Id)).Select(a => a.Id).ToList();
        d.RemovedPieces = before.Pieces.Where(p => !newPieces.ContainsKey(p.Id)).Select(p => p.Id).ToList();
        foreach (var pair in after.HomeOpen)
            if (!before.HomeOpen.TryGetValue(pair.Key, out var was) || was != pair.Value)
                d.HomeOpen[pair.Key] = pair.Value;
        d.RemovedHomeOpen = before.HomeOpen.Keys.Where(k => !after.HomeOpen.ContainsKey(k)).ToList();

        // An order list is only sent when the keyed merge cannot reproduce the order.
        var merged = d.Apply(before);
        if (!merged.Anchors.Select(a => a.Id).SequenceEqual(after.Anchors.Select(a => a.Id)))
            d.AnchorOrder = after.Anchors.Select(a => a.Id).ToList();
        if (!merged.Pieces.Select(p => p.Id).SequenceEqual(after.Pieces.Select(p => p.Id)))
            d.PieceOrder = after.Pieces.Select(p => p.Id).ToList();
        return d;
    }

    /// <summary>Applies a change only to the base it says it was made against, and proves the result matches the
    /// host's before keeping it.</summary>
    public bool TryApply(World before, out World after, out string reason)
    {
        after = null;
        if (Protocol != Codec.Protocol) { reason = "different protocol"; return false; }
        // A delta must move forward from the receiver's current revision, e.g. From 7 to To 8 with
        // the PC holding 7.
        if (FromRevision != before.Revision || ToRevision <= FromRevision)
        {
            reason = $"it follows revision {FromRevision}, this PC holds {before.Revision}";
            return false;
        }
        // Revision alone is not enough; the base content must hash the same as the host's before
        // anything is merged onto it.
        if (Fingerprint(before) != FromHash)
        {
            reason = "this PC's copy of the base differs from the host's";
            return false;
        }
        // Exceptions from Merge, Index or validation turn into a refusal with the exception
        // message, and after stays null.
        try
        {
            var applied = Apply(before);
            if (Fingerprint(applied) != ToHash)
            {
                reason = "the result did not match the host's base";
                return false;
            }
            if (!Rules.Validate(applied, out var problem))
            {
                reason = problem;
                return false;
            }
            after = applied;
            reason = problem;
            return true;
        }
        catch (Exception ex) { reason = ex.Message; return false; }
    }

    /// <summary>
    /// Works on a copy, so the caller's base is untouched if TryApply later rejects the result.
    /// Scalars and Merchant are always overwritten, a null Merchant included, while a null
    /// Groundwork keeps the base's list.
    /// </summary>
    World Apply(World before)
    {
        var next = before.Copy();
        next.Revision = ToRevision;
        next.Schema = Schema;
        next.PurchasedKits = PurchasedKits;
        next.Merchant = Merchant?.Copy();
        if (Groundwork != null) next.Groundwork = Groundwork.Select(g => g.Copy()).ToList();
        next.Anchors = Merge(next.Anchors, Anchors, RemovedAnchors, AnchorOrder, a => a.Id, a => a.Copy());
        next.Pieces = Merge(next.Pieces, Pieces, RemovedPieces, PieceOrder, p => p.Id, p => p.Copy());
        // Removals run before sets, so a key present in both ends up set.
        foreach (var id in RemovedHomeOpen) next.HomeOpen.Remove(id);
        foreach (var pair in HomeOpen) next.HomeOpen[pair.Key] = pair.Value;
        return next;
    }

    /// <summary>
    /// Existing items keep their place, replaced by a copy of their changed version or dropped if
    /// removed. New items are appended in the order they appear in changed. For example, current
    /// [A,B,C], changed [B',D], removed [C] gives [A,B',D].
    /// </summary>
    static List<T> Merge<T>(List<T> current, List<T> changed, List<string> removed,
        List<string> order, Func<T, string> id, Func<T, T> copy)
    {
        var gone = new HashSet<string>(removed, StringComparer.Ordinal);
        var replace = Index(changed, id);
        var result = new List<T>(current.Count + changed.Count);
        var present = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in current)
        {
            var key = id(item);
            if (gone.Contains(key)) continue;
            result.Add(replace.TryGetValue(key, out var amended) ? copy(amended) : item);
            present.Add(key);
        }
        foreach (var item in changed)
            if (!present.Contains(id(item)) && !gone.Contains(id(item)))
            {
                result.Add(copy(item));
                present.Add(id(item));
            }
        if (order == null) return result;
        var byId = Index(result, id);
        // The order list must name every merged id exactly once; a different count, a repeat or an
        // unknown id throws instead of silently dropping or duplicating items.
        if (order.Count != result.Count || order.Distinct(StringComparer.Ordinal).Count() != order.Count
            || order.Any(k => !byId.ContainsKey(k)))
            throw new InvalidOperationException("The order list does not match the base.");
        return order.Select(k => byId[k]).ToList();
    }

    /// <summary>
    /// Ordinal comparison matches the comparers used for the removal and presence sets in Merge.
    /// </summary>
    static Dictionary<string, T> Index<T>(IEnumerable<T> items, Func<T, string> id)
    {
        var result = new Dictionary<string, T>(StringComparer.Ordinal);
        foreach (var i in items)
            if (!result.TryAdd(id(i), i)) throw new InvalidOperationException("Duplicate identity " + id(i) + ".");
        return result;
    }
}

static class YardDailyOffers
{
    /// <summary>
    /// 0.75 is the "25% off" shown in Summary; Tick and Validate both round the discounted price to
    /// cents.
    /// </summary>
    internal const float BargainMultiplier = 0.75f;
    internal static string BargainId { get; private set; } = "";
    internal static string RareId { get; private set; } = "";
    /// <summary>
    /// int.MinValue matches no real day, so the first Tick after start or Reset always picks
    /// offers.
    /// </summary>
    internal static int Day { get; private set; } = int.MinValue;

    internal static string Summary => BargainId.Length == 0
        ? "Daily offers loading"
        : "ITEM OF THE DAY: " +
          FurnitureCatalog.Items[BargainId].Name + " — 25% off\nRARE FIND: " +
          FurnitureCatalog.Items[RareId].Name;
    /// <summary>
    /// Normal items are offered unless missing. A rare item is offered only while it is today's
    /// rare find.
    /// </summary>
    internal static bool Available(string id) =>
        !FurnitureCatalog.MissingIds.Contains(id)
        && (!FurnitureCatalog.RareIds.Contains(id) || id == RareId);
    internal static void Reset()
    {
        Day = int.MinValue;
        BargainId = RareId = "";
    }
    internal static void Tick()
    {
        var shop = FurnitureTrader.Shop;
        var time = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.GameTime.TimeManager>.Instance;
        // Returns without setting Day when the shop, clock or catalogue is not ready, so a later
        // Tick retries.
        if (shop == null || time == null || !FurnitureCatalog.Ready) return;
        var day = time.ElapsedDays;
        if (day == Day) return;
        var normal = FurnitureCatalog.Items.Keys
            .Where(id => !FurnitureCatalog.RareIds.Contains(id) && !FurnitureCatalog.MissingIds.Contains(id))
            .OrderBy(id => id, StringComparer.Ordinal).ToArray();
        var rare = FurnitureCatalog.RareIds
            .Where(id => FurnitureCatalog.Items.ContainsKey(id) && !FurnitureCatalog.MissingIds.Contains(id))
            .OrderBy(id => id, StringComparer.Ordinal).ToArray();
        // Day is set only after both pools are non-empty, so an empty pool leaves the previous
        // picks in place and the next call tries again.
        if (normal.Length == 0 || rare.Length == 0) return;
        Day = day;
        // Negative days count as day 0. On day 3 with 10 normal items, (3*17+5) % 10 = 6 picks
        // normal[6]; with 4 rare items, 3 % 4 = 3 picks rare[3].
        BargainId = normal[(int)((Math.Max(0, day) * 17L + 5) % normal.Length)];
        RareId = rare[Math.Max(0, day) % rare.Length];
        var changedSelection = false;
        foreach (var listing in shop.Listings)
        {
            // Every listing gets the discounted price, but only the bargain has the override
            // turned on; the others fall back to their base price. E.g. 199.99 * 0.75 = 149.9925
            // becomes 149.99.
            listing.OverridePrice = listing.Item.ID == BargainId;
            listing.OverriddenPrice = (float)Math.Round(listing.Item.BasePurchasePrice * BargainMultiplier, 2);
            // Items that stopped being offered today, such as yesterday's rare find, are taken out
            // of the cart.
            if (!Available(listing.Item.ID) && shop.Cart.GetCartCount(listing) > 0)
            {
                shop.Cart.RemoveListing(listing);
                changedSelection = true;
            }
        }
        foreach (var row in shop.listingUI) { row.UpdatePrice(); row.UpdateStock(); }
        if (FurnitureTrader.PhoneShop != null)
        {
            foreach (var entry in FurnitureTrader.PhoneShop.listingEntries)
            {
                if (!Available(entry.MatchingListing.Item.ID) && entry.SelectedQuantity > 0)
                {
                    entry.SetQuantity(0, false);
                    changedSelection = true;
                }
                // Invariant culture with "0.##" gives "$149.99" or "$150" whatever the PC's
                // locale.
                entry.ItemPriceLabel.text = "$" + entry.MatchingListing.Price.ToString(
                    "0.##", System.Globalization.CultureInfo.InvariantCulture);
                entry.gameObject.SetActive(Available(entry.MatchingListing.Item.ID));
            }
            FurnitureTrader.PhoneShop.RefreshCart();
        }
        shop.Cart.UpdateTotal();
        shop.RefreshShownItems();
        FurnitureTrader.UpdateOfferSign(Summary);
        if (changedSelection) BuilderMod.Instance?.Notify(
            "Big John's daily selection changed. Unavailable rare finds were removed from your cart.", 4f);
    }
    /// <summary>
    /// Checks a listing against today's offers. The price must match today's expected price, so a
    /// price left over from another day fails.
    /// </summary>
    internal static bool Validate(Il2CppScheduleOne.UI.Shop.ShopListing listing, out string reason)
    {
        reason = "";
        if (!Available(listing.Item.ID))
        { reason = "That rare find is not available today."; return false; }
        var expected = listing.Item.ID == BargainId
            ? (float)Math.Round(listing.Item.BasePurchasePrice * BargainMultiplier, 2)
            : listing.Item.BasePurchasePrice;
        // The 0.015 tolerance allows float rounding around a cent, e.g. 149.995 against 149.99,
        // but not a missing 25% discount.
        if (!float.IsFinite(expected) || expected <= 0f
            || !float.IsFinite(listing.Price) || Math.Abs(listing.Price - expected) > 0.015f)
        { reason = "The shop price changed. Refresh the catalogue before buying."; return false; }
        return true;
    }
}

[HarmonyLib.HarmonyPatch(typeof(Il2CppScheduleOne.UI.Shop.ShopListing), nameof(Il2CppScheduleOne.UI.Shop.ShopListing.ShouldShow))]
static class YardOfferListingVisibility
{
    /// <summary>
    /// Only narrows visibility for the yard shop; a listing the game already hides stays hidden.
    /// </summary>
    static void Postfix(Il2CppScheduleOne.UI.Shop.ShopListing __instance, ref bool __result)
    {
        if (__instance.Shop?.ShopCode != "basebuilder_bargain_yard") return;
        __result = __result && YardDailyOffers.Available(__instance.Item.ID);
    }
}

[HarmonyLib.HarmonyPatch(typeof(Il2CppScheduleOne.UI.Shop.Cart), nameof(Il2CppScheduleOne.UI.Shop.Cart.CanCheckout))]
static class YardOfferCheckoutValidation
{
    /// <summary>
    /// Tick runs first so checkout is judged against the current day's selection. If it throws,
    /// returning false skips the game's own check and the checkout is refused with a loading
    /// message.
    /// </summary>
    static bool Prefix(Il2CppScheduleOne.UI.Shop.Cart __instance, ref string reason, ref bool __result)
    {
        if (__instance.Shop?.ShopCode != "basebuilder_bargain_yard") return true;
        try { YardDailyOffers.Tick(); return true; }
        catch (Exception ex)
        {
            reason = "The furniture catalogue is still loading. Try again shortly.";
            __result = false;
            BuilderMod.Instance?.LoggerInstance.Warning("Prevented an unvalidated yard checkout: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Runs only when the game allowed checkout. Each line with a positive count is checked, and
    /// the first failing line's reason is written straight into the caller's reason.
    /// </summary>
    static void Postfix(Il2CppScheduleOne.UI.Shop.Cart __instance, ref string reason, ref bool __result)
    {
        if (!__result || __instance.Shop?.ShopCode != "basebuilder_bargain_yard") return;
        try
        {
            foreach (var pair in __instance.cartDictionary)
            {
                if (pair.Value > 0 && !YardDailyOffers.Validate(pair.Key, out reason))
                { __result = false; return; }
            }
        }
        catch (Exception ex)
        {
            reason = "The furniture catalogue is still loading. Try again shortly.";
            __result = false;
            BuilderMod.Instance?.LoggerInstance.Warning("Prevented an unvalidated yard checkout: " + ex.Message);
        }
    }
}

[HarmonyLib.HarmonyPatch(typeof(Il2CppScheduleOne.UI.Phone.Delivery.DeliveryShop), nameof(Il2CppScheduleOne.UI.Phone.Delivery.DeliveryShop.CanOrder))]
static class YardOfferDeliveryValidation
{
    /// <summary>
    /// Same Tick-first guard as cart checkout, applied to phone delivery orders for the yard shop.
    /// </summary>
    static bool Prefix(Il2CppScheduleOne.UI.Phone.Delivery.DeliveryShop __instance, ref string reason, ref bool __result)
    {
        if (__instance.MatchingShop?.ShopCode != "basebuilder_bargain_yard") return true;
        try { YardDailyOffers.Tick(); return true; }
        catch (Exception ex)
        {
            reason = "The furniture catalogue is still loading. Try again shortly.";
            __result = false;
            BuilderMod.Instance?.LoggerInstance.Warning("Prevented an unvalidated yard delivery: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Only entries with a selected quantity are checked, so hidden rows left at zero cannot block
    /// the order.
    /// </summary>
    static void Postfix(Il2CppScheduleOne.UI.Phone.Delivery.DeliveryShop __instance, ref string reason, ref bool __result)
    {
        if (!__result || __instance.MatchingShop?.ShopCode != "basebuilder_bargain_yard") return;
        try
        {
            foreach (var entry in __instance.listingEntries)
                if (entry.SelectedQuantity > 0 && !YardDailyOffers.Validate(entry.MatchingListing, out reason))
                { __result = false; return; }
        }
        catch (Exception ex)
        {
            reason = "The furniture catalogue is still loading. Try again shortly.";
            __result = false;
            BuilderMod.Instance?.LoggerInstance.Warning("Prevented an unvalidated yard delivery: " + ex.Message);
        }
    }
}
