/*
 * Creates one building-kit item per piece and style, keeps those items in the game's item
 * registry, lists them in one shop, renders their icons, and changes how many kits the local
 * player holds. Tick runs registration, furniture upkeep and shop listing at most once per real
 * second. Once a game is loaded, each Tick call also renders at most one kit icon, while
 * PrepareThumbnails renders all pending icons during loading inside a UI refresh batch. Kit counts
 * change either singly through native inventory calls or as a batch: Fit plans it on copies of
 * slot contents, the plan is written back and checked, and every slot is rolled back on failure.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppFishNet.Serializing;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Runtime;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Phone.Delivery;
using Il2CppScheduleOne.UI.Shop;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;
using Il2CppTMPro;

namespace BaseBuilder;

internal static partial class CommerceCatalog
{
    /// <summary>
    /// Keyed by kit item ID. Each definition is created once and reused when the registry changes,
    /// so a kit never gets a second definition.
    /// </summary>
    internal static readonly Dictionary<string, StorableItemDefinition> Definitions = new();
    /// <summary>
    /// Keeps the created definitions, sprites and textures referenced; nothing in this class
    /// removes entries from it.
    /// </summary>
    private static readonly List<UnityEngine.Object> Assets = new();
    private static readonly Dictionary<string, Sprite> Icons = new();
    /// <summary>
    /// Every kind that Rules.HasKit accepts, crossed with every style. DistinctBy on the ID
    /// collapses DeliverySpot, whose ID ignores style, to a single entry, so Kits.Length is the
    /// number of icons IconsReady expects.
    /// </summary>
    private static readonly (PieceKind Kind, BuildStyle Style, string Id)[] Kits = Enum.GetValues<PieceKind>()
        .Where(Rules.HasKit)
        .SelectMany(kind => Enum.GetValues<BuildStyle>().Select(style => (kind, style, id: ItemId(kind, style))))
        .DistinctBy(k => k.id)
        .ToArray();
    /// <summary>
    /// Kits whose definitions exist but have no rendered icon yet. Register fills this queue and
    /// TickKitIcon drains it.
    /// </summary>
    private static readonly Queue<(PieceKind Kind, BuildStyle Style, string Id)> IconQueue = new();
    /// <summary>
    /// Keyed by native shop pointer. Stores the listing count, UI row count, registration
    /// generation and whether UI rows were built at the last AddListings, so unchanged shops are
    /// skipped.
    /// </summary>
    private static readonly Dictionary<nint, (int Listings, int UiRows, int Generation, bool Ui)> ListingStates = new();
    /// <summary>
    /// Real-time deadline for the next throttled pass in Tick.
    /// </summary>
    private static float _next;
    private static ModelThumbnails? _thumbnails;
    /// <summary>
    /// Registry instance and kit count from the last registration pass; -1 means no pass has
    /// happened yet.
    /// </summary>
    private static int _registryItemCount = -1; private static nint _registry; private static bool _registered;
    private static int _generation; private static bool _preparingThumbnails;
    internal static int RegisterPasses { get; private set; }
    internal static int IconRenderCount { get; private set; }
    /// <summary>
    /// Needs a completed registration, an empty queue and one icon for every distinct kit ID.
    /// </summary>
    internal static bool IconsReady => _registered && IconQueue.Count == 0 && Icons.Count == Kits.Length;

    internal static void Invalidate()
    {
        // Clearing the flag and the per-shop snapshots makes the next Register and AddListings
        // redo their work instead of returning early.
        _registered = false; ListingStates.Clear(); FurnitureCatalog.InvalidateRegistration();
    }

    /// <summary>
    /// Builds one kit item per piece and style once (their icons queued), and adds them to the game's
    /// registry again whenever the registry is a new one or has lost any of them; each such pass moves
    /// the generation that AddListings follows.
    /// </summary>
    internal static void Register()
    {
        if (Registry.Instance is not { } registry) return;
        // Counts only entries the registry returns as the very same object, so a missing or
        // replaced entry drops the count below _registryItemCount.
        int present = Definitions.Values.Count(d => Registry.GetItem(d.ID) == d);
        if (_registered && _registry == registry.Pointer && present == _registryItemCount) return;
        // Only kits without a definition are created, so later passes neither duplicate
        // definitions nor queue their icons again.
        foreach (var kit in Kits.Where(k => !Definitions.ContainsKey(k.Id)))
        {
            var definition = ScriptableObject.CreateInstance<StorableItemDefinition>();
            definition.name = definition.ID = kit.Id; definition.Name = Label(kit.Kind, kit.Style);
            // Stops Unity's unused-asset sweep from unloading a definition that exists only at
            // runtime.
            definition.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Definitions[kit.Id] = definition; Assets.Add(definition); IconQueue.Enqueue(kit);
        }
        ApplyPrices();
        foreach (var definition in Definitions.Values) Registry.AddToRegistry(definition);
        // Raising the generation makes every stored ListingStates entry stale, so shops are
        // relisted after each pass.
        _registry = registry.Pointer; _registryItemCount = Definitions.Count; _registered = true; _generation++; RegisterPasses++;
        BuilderMod.Instance?.Note($"Building kits registered: {Definitions.Count} items (pass {RegisterPasses}).");
    }

    /// <summary>
    /// Example: a style Brick with kind Wall gives "basebuilder_brick_wall"; the delivery spot has
    /// one ID for all styles.
    /// </summary>
    internal static string ItemId(PieceKind kind, BuildStyle style) =>
        kind == PieceKind.DeliverySpot ? "basebuilder_delivery_spot" : $"basebuilder_{style.ToString().ToLowerInvariant()}_{kind.ToString().ToLowerInvariant()}";
    /// <summary>
    /// Window kinds get fixed names and other kinds use VanillaUi.PieceName; the delivery spot's
    /// label ignores style.
    /// </summary>
    internal static string Label(PieceKind kind, BuildStyle style) => kind == PieceKind.DeliverySpot ? "Base Delivery Spot"
        : $"{kind switch { PieceKind.Window => "Window", PieceKind.LargeWindow => "Large window", _ => VanillaUi.PieceName(kind) }} Kit — {VanillaUi.MaterialName(style, kind)}";

    internal static void ApplyPrices()
    {
        // The pattern matches only bind the tuple fields. Kits whose definition has not been
        // created yet are skipped and get their price on a later call.
        foreach (var item in Kits) if (item.Kind is PieceKind kind && item.Style is BuildStyle style && Definitions.TryGetValue(item.Id, out var definition) && definition != null)
            definition.BasePurchasePrice = BuilderBalance.Price(kind, style);
    }

    internal static void AddListings(ShopInterface shop, bool createUi)
    {
        // Kits are listed only in the shop with this code.
        if (shop.ShopCode != "basebuilder_bargain_yard") return;
        // Registering first keeps Definitions and _generation current before they are compared.
        Register();
        // Returns early when counts and generation are unchanged and UI rows were either not
        // requested or already built.
        if (ListingStates.TryGetValue(shop.Pointer, out var state) && state.Listings == shop.Listings.Count && state.UiRows == shop.listingUI.Count
            && state.Generation == _generation && (!createUi || state.Ui)) return;
        // Indexes existing listings by item ID. Listings without an item are ignored, and for
        // duplicate IDs the first listing wins.
        var listings = shop.Listings.ToArray().Where(l => l.Item != null).GroupBy(l => l.Item.ID)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        // Item IDs that already have a UI row; the set stays empty and unused when createUi is
        // false.
        var rows = createUi ? shop.listingUI.ToArray().Where(ui => ui.Listing?.Item != null).Select(ui => ui.Listing.Item.ID).ToHashSet(StringComparer.Ordinal)
            : new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in Definitions.Values)
        {
            if (listings.TryGetValue(item.ID, out var listing))
            {
                // For an existing listing, only the name is refreshed. rows.Add returns false when
                // a row already exists, so no second row is made.
                listing.name = item.Name; if (createUi && rows.Add(item.ID)) shop.CreateListingUI(listing); continue;
            }
            var newListing = new ShopListing { name = item.Name, Item = item, LimitedStock = false, CanBeDelivered = true };
            // The listing is added to shop.Listings before Initialize(shop) and before its UI row
            // is created.
            shop.Listings.Add(newListing); newListing.Initialize(shop); if (createUi) shop.CreateListingUI(newListing);
        }
        if (createUi) FurnitureTrader.FilterItems(shop);
        // The snapshot is taken after this call's own changes, so an immediate repeat call returns
        // early.
        ListingStates[shop.Pointer] = (shop.Listings.Count, shop.listingUI.Count, _generation, createUi);
    }

    internal static void Tick()
    {
        // realtimeSinceStartup is unaffected by timeScale, so this pass still runs about once per
        // second while the game is paused.
        if (Time.realtimeSinceStartup >= _next)
        {
            _next = Time.realtimeSinceStartup + 1;
            Register();
            FurnitureCatalog.Register();
            FurnitureTrader.Tick();
            foreach (var shop in ShopInterface.AllShops)
                if (shop != null) AddListings(shop, true);
        }
        var load = LoadManager.Instance;
        // While loading, FurnitureTrader.PrepareDuringLoad runs only once both catalogues report
        // all icons ready.
        if (load?.IsLoading == true && IconsReady && FurnitureCatalog.IconsReady) FurnitureTrader.PrepareDuringLoad();
        // Icons are rendered per Tick only after the game has finished loading.
        if (load == null || !load.IsGameLoaded) return;
        FurnitureCatalog.TickIcons(false);
        TickKitIcon();
    }

    internal static void PrepareThumbnails()
    {
        // Guards against re-entry. It also needs registration and a ready furniture catalogue, and
        // has nothing to do when every icon already exists.
        if (_preparingThumbnails || !_registered || !FurnitureCatalog.Ready || (IconsReady && FurnitureCatalog.IconsReady)) return;
        _preparingThumbnails = true; var timer = Stopwatch.StartNew();
        // Starting counters let the log report only this call's cache hits and renders.
        int initialHits = ThumbnailCache.Hits, initialRenders = ThumbnailCache.Renders;
        try
        {
            ThumbnailUiRefresh.BeginBatch();
            // Furniture ticks are capped at the item count and stop early once its icons are
            // ready.
            for (int item = 0; item < FurnitureCatalog.Items.Count && !FurnitureCatalog.IconsReady; item++) FurnitureCatalog.TickIcons(true);
            while (IconQueue.Count != 0) TickKitIcon();
        }
        finally
        {
            // The nested finally clears the guard even if CompleteBatch throws.
            try { ThumbnailUiRefresh.CompleteBatch(); } finally { _preparingThumbnails = false; }
        }
        BuilderMod.Instance?.Note($"Catalogue previews prepared during load: cached={ThumbnailCache.Hits - initialHits}, rendered={ThumbnailCache.Renders - initialRenders}, {timer.ElapsedMilliseconds}ms.");
    }

    private static void TickKitIcon()
    {
        while (IconQueue.Count != 0)
        {
            var item = IconQueue.Peek(); var kind = item.Kind; var style = item.Style; var id = item.Id;
            // Queued kits that already have an icon or lack a definition are dropped without
            // rendering, and the loop moves on.
            if (Icons.ContainsKey(id) || !Definitions.TryGetValue(id, out var def))
            {
                IconQueue.Dequeue(); continue;
            }
            // One kit icon is rendered per call.
            _thumbnails ??= new ModelThumbnails(); var icon = _thumbnails.Render(kind, style);
            // The dequeue happens only after Render returns, so a throwing render leaves the kit
            // at the head of the queue to be retried.
            IconQueue.Dequeue(); IconRenderCount++;
            Icons[id] = icon;
            Assets.Add(icon); Assets.Add(icon.texture);
            // The previous sprite is kept so UI images still showing it can be found.
            var oldIcon = def.Icon; def.Icon = icon;
            // When Defer returns false the swap happens now: shop row images still showing the old
            // sprite, and phone shop entries for this ID, get the new icon.
            if (!ThumbnailUiRefresh.Defer(id, oldIcon, icon, false, true))
            {
                foreach (var shop in ShopInterface.AllShops)
                    foreach (var ui in shop.listingUI.ToArray().Where(ui => ui.Listing?.Item?.ID == id))
                        foreach (var image in ui.GetComponentsInChildren<UnityEngine.UI.Image>(true))
                            if (image.sprite != null && image.sprite == oldIcon) image.sprite = icon;
                if (FurnitureTrader.PhoneShop != null)
                    foreach (var entry in FurnitureTrader.PhoneShop.listingEntries) if (entry.MatchingListing.Item.ID == id) entry.Icon.sprite = icon;
            }
            // Stops after one render.
            break;
        }
    }

    /// <summary>
    /// Inventory amount, plus KitStorage's count when storage is requested; a missing inventory
    /// counts as 0.
    /// </summary>
    internal static uint Count(PieceKind kind, BuildStyle style, bool storage = false) =>
        (PlayerSingleton<PlayerInventory>.Instance?.GetAmountOfItem(ItemId(kind, style)) ?? 0) + (storage ? KitStorage.Count(ItemId(kind, style)) : 0);
    internal static int LastStorageTaken { get; private set; }
    internal static int LastStorageStored { get; private set; }

    internal static bool ChangeOwnedKit(KitChange change)
    {
        // A change with lines is a batch. Otherwise it is a single ±1 change, accepted only for
        // the local player.
        if (change.Lines.Count > 0) return ChangeOwnedBatch(change);
        if (Player.Local == null || change.PlayerCode != Player.Local.PlayerCode || (change.Delta != -1 && change.Delta != 1)) return false;
        string id = ItemId(change.Kind, change.Style);
        var inv = PlayerSingleton<PlayerInventory>.Instance; var before = inv.GetAmountOfItem(id);
        if (change.Delta < 0)
        {
            // Removing from an empty count fails without touching the inventory.
            if (before == 0) return false; inv.RemoveAmountOfItem(id, 1);
        }
        else
        {
            if (!Definitions.TryGetValue(id, out var def)) return false;
            var instance = def.GetDefaultInstance(1);
            if (!inv.CanItemFitInInventory(instance, 1)) return false;
            inv.AddItemToInventory(instance);
        }
        // Any mismatch throws instead of returning false, so the caller sees an exception.
        if (inv.GetAmountOfItem(id) != before + change.Delta) throw new InvalidOperationException("Native inventory did not apply the exact kit change; saving is paused.");
        return true;
    }

    /// <summary>
    /// Runs the same planning as a batch change on copies and applies nothing.
    /// </summary>
    internal static bool CanChange(IReadOnlyList<KitDelta> lines, bool storage = false) => PlanSlots(lines, storage, out _, out _, out _);

    /// <summary>
    /// For each positive line, finds a deliverable phone listing for the kit. A lower selected
    /// quantity is raised and a higher one is never lowered, yet added still counts the requested
    /// amount: an entry at 5 asked for 3 stays at 5 and adds 3. Lines with no entry count as
    /// unavailable.
    /// </summary>
    internal static int AddToPhoneCart(IEnumerable<(PieceKind Kind, BuildStyle Style, int Quantity)> wanted, out int unavailable)
    {
        unavailable = 0; int added = 0; var shop = FurnitureTrader.PhoneShop;
        var entries = shop == null ? Array.Empty<ListingEntry>() : (ListingEntry[])shop.listingEntries.ToArray();
        foreach (var line in wanted)
        {
            if (line.Quantity <= 0) continue;
            string id = ItemId(line.Kind, line.Style);
            var entry = entries.FirstOrDefault(e => e != null && e.MatchingListing?.Item?.ID == id && e.MatchingListing.CanBeDelivered);
            if (entry == null) { unavailable++; continue; }
            if (entry.SelectedQuantity < line.Quantity) entry.SetQuantity(line.Quantity, true);
            added += line.Quantity;
        }
        return added;
    }

    internal static string ChangeProblem(IReadOnlyList<KitDelta> lines, bool storage = false)
    {
        // A line is short when owned < -Delta; for example, a Delta of -4 with 3 owned is a
        // shortage.
        var shortages = lines.Where(l => l.Delta < 0 && Count(l.Kind, l.Style, storage) < -l.Delta).ToArray();
        if (shortages.Length != 0) return $"Out of {string.Join(" and ", shortages.Select(l => Label(l.Kind, l.Style)))}"
                                            + (storage ? ", counting storage within 30 m" : "") + ". Order more on your phone from Big John's, or visit his yard (on your map).";
        // With no shortage, the failure is reported as lack of space.
        return storage ? "Your inventory and storage within 30 m are full. Make room for the returned kits." : "Your inventory is full. Make room for the returned kit.";
    }

    private static bool PlanSlots(IReadOnlyList<KitDelta> lines, bool storage, out ItemSlot[] slots, out ItemInstance[] before, out ItemInstance[] after)
    {
        // Only slots that are neither add-locked nor removal-locked take part.
        slots = PlayerSingleton<PlayerInventory>.Instance.GetAllInventorySlots().ToArray()
            .Where(s => s != null && !s.IsAddLocked && !s.IsRemovalLocked).ToArray();
        bool ok = Fit(lines, slots, out before, out after);
        // Storage is tried only when the inventory alone fails. Inventory slots stay first, so
        // ChangeOwnedBatch can treat every index past the inventory count as storage.
        if (ok || !storage) return ok;
        slots = slots.Concat(KitStorage.Slots()).ToArray();
        return Fit(lines, slots, out before, out after);
    }
    private static bool Fit(IReadOnlyList<KitDelta> lines, ItemSlot[] slots, out ItemInstance[] before, out ItemInstance[] after)
    {
        // Both arrays are copies, so planning never alters real slots.
        before = slots.Select(s => s.ItemInstance?.GetCopy(s.Quantity)).ToArray();
        after = before.Select(i => i?.GetCopy(i.Quantity)).ToArray();
        // Rejects more lines than kits exist, zero deltas, magnitudes over 512, and unknown kit
        // IDs.
        if (lines.Count > Definitions.Count || lines.Any(l => l.Delta == 0 || Math.Abs(l.Delta) > 512 || !Definitions.ContainsKey(ItemId(l.Kind, l.Style))))
            return false;
        // Remove every negative line exactly, then fit every positive line into
        // remaining stack capacity or an empty slot.
        foreach (var kit in lines.Where(l => l.Delta < 0))
        {
            int remaining = -kit.Delta; string id = ItemId(kit.Kind, kit.Style);
            // Takes from matching stacks in slot order and empties a fully taken slot. Removing 5
            // from stacks of 3 then 4 leaves null then 2.
            for (int i = 0; i < after.Length && remaining > 0; i++)
                if (after[i]?.ID == id)
                {
                    int take = Math.Min(remaining, after[i].Quantity); remaining -= take;
                    after[i] = after[i].Quantity == take ? null : after[i].GetCopy(after[i].Quantity - take);
                }
            if (remaining > 0) return false;
        }
        foreach (var kit in lines.Where(l => l.Delta > 0))
        {
            var definition = Definitions[ItemId(kit.Kind, kit.Style)]; var template = definition.GetDefaultInstance(1);
            int remaining = kit.Delta;
            // Pass 0 tops up existing stacks of the kit and pass 1 uses empty slots; both obey
            // slot filters and StackLimit.
            for (int pass = 0; pass < 2; pass++)
                for (int i = 0; i < after.Length && remaining > 0; i++)
                {
                    if (pass == 0 && after[i]?.ID != template.ID) continue;
                    if (pass == 1 && after[i] != null) continue;
                    if (!slots[i].DoesItemMatchHardFilters(template) || !slots[i].DoesItemMatchPlayerFilters(template)) continue;
                    int space = definition.StackLimit - (after[i]?.Quantity ?? 0); if (space <= 0) continue;
                    // With StackLimit 10, a stack of 7 and 5 remaining, 3 are placed, giving a
                    // stack of 10, and 2 carry to the next slot.
                    int place = Math.Min(remaining, space); after[i] = definition.GetDefaultInstance((after[i]?.Quantity ?? 0) + place); remaining -= place;
                }
            if (remaining > 0) return false;
        }
        return true;
    }
    private static bool ChangeOwnedBatch(KitChange change)
    {
        // Reset first, so a failed change reports zero storage movement.
        LastStorageTaken = LastStorageStored = 0;
        if (Player.Local == null || change.PlayerCode != Player.Local.PlayerCode ||
            !PlanSlots(change.Lines, change.NearbyStorage, out var slots, out var before, out var after)) return false;
        // Total of each affected kit ID across the planned slots before anything is written.
        var affected = change.Lines.Select(l => ItemId(l.Kind, l.Style)).Distinct().ToDictionary(id => id, id => (long)before.Where(i => i?.ID == id).Sum(i => i.Quantity));
        // Uses the same filter as PlanSlots, so this count marks where the storage slots begin.
        int inventorySlots = PlayerSingleton<PlayerInventory>.Instance.GetAllInventorySlots().ToArray()
            .Count(s => s != null && !s.IsAddLocked && !s.IsRemovalLocked);
        // Reads live slot contents, unlike the planned copies.
        long Stored(string id) => slots.Where(s => s.ItemInstance?.ID == id).Sum(s => (long)s.Quantity);
        try
        {
            // Writes and replicates only the slots whose planned content differs.
            for (int i = 0; i < slots.Length; i++)
                if (before[i]?.ID != after[i]?.ID || before[i]?.Quantity != after[i]?.Quantity)
                {
                    slots[i].SetStoredItem(after[i], true); slots[i].ReplicateStoredInstance();
                }
            foreach (var pair in affected)
            {
                string id = pair.Key;
                // Expected total is the starting total plus that kit's deltas; a mismatch throws
                // into the rollback.
                long expected = pair.Value + change.Lines.Where(l => ItemId(l.Kind, l.Style) == id).Sum(l => l.Delta);
                if (Stored(id) != expected) throw new InvalidOperationException("Kit batch verification failed.");
            }
            // Slots after the player's own inventory belong to nearby storage.
            for (int i = inventorySlots; i < slots.Length; i++)
            {
                // Counts only affected kits, tallying how many were taken from or stored into
                // nearby storage.
                int was = affected.ContainsKey(before[i]?.ID ?? "") ? before[i].Quantity : 0;
                int now = affected.ContainsKey(after[i]?.ID ?? "") ? after[i].Quantity : 0;
                if (was > now) LastStorageTaken += was - now;
                else LastStorageStored += now - was;
            }
            return true;
        }
        catch
        {
            // Restores every slot's original copy. It returns false when the totals match again
            // and throws when they do not.
            for (int i = 0; i < slots.Length; i++) { slots[i].SetStoredItem(before[i], true); slots[i].ReplicateStoredInstance(); }
            if (affected.Any(pair => Stored(pair.Key) != pair.Value))
                throw new InvalidOperationException("Inventory rollback could not be verified. Saving is paused.");
            return false;
        }
    }
}
