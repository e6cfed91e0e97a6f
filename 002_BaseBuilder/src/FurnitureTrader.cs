/*
 * Runs a second merchant in the game world. It clones the native shop whose code is handy_hanks,
 * along with its phone delivery store, and fills both with the yard's catalogue. It also builds a
 * physical yard at a merchant site, with scaled furniture displays, signs, a cash register and a
 * cloned NPC avatar who opens the shop. Tick drives all of this each frame once the catalogue and
 * game are loaded; PrepareDuringLoad does the world-building part earlier. Any exception sends
 * both into Failed, which schedules a retry with growing backoff. Shared static state (Shop,
 * PhoneShop, Yard, _avatar, Displays, the clutter records and OwnedAssets) links the steps, and
 * Relocate or Dispose tear it down and restore the scenery that was hidden. Order matters: the
 * shop exists before the phone store and cart wiring, the yard before the merchant is dressed, and
 * the showroom is ready or failed before displays are arranged and checked.
 */
using Il2CppFishNet;
using Il2CppFishNet.Managing.Object;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.AvatarFramework.Clothing;
using Il2CppScheduleOne.AvatarFramework.Equipping;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Misc;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.UI.Phone.Delivery;
using Il2CppScheduleOne.UI.Shop;
using Il2CppTMPro;
using MelonLoader;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.Rendering;
using NavMeshObstacle = UnityEngine.AI.NavMeshObstacle;

namespace BaseBuilder
{
    /// <summary>
    /// A second merchant who sells furniture and building kits from a roadside
    /// showroom and through the phone delivery app.
    /// </summary>
    internal static partial class FurnitureTrader
    {
        // A STABLE identifier. The name is the visible brand and can change freely
        // (this was "Benny's Bargain Yard"), but the code persists in sell-back
        // history and store state, so it must never change once a yard has traded.
        internal const string Code = "basebuilder_bargain_yard";
        /// <summary>
        /// The brand shown to players. It is used for shop names, labels, game object names and
        /// sign text, unlike Code, which is what gets persisted.
        /// </summary>
        internal const string Name = "Big John's Junk";
        /// <summary>
        /// The earlier brand string; NormalizeName maps it to Name and leaves every other value
        /// unchanged.
        /// </summary>
        internal const string LegacyName = "Benny's Bargain Yard";

        /// <summary>Rename older saves everywhere they persisted the old brand.</summary>
        internal static string NormalizeName(string name) =>
            name == LegacyName ? Name : name;
        /// <summary>
        /// The cloned native shop. It stays null until CreateShop finds its donor, and Tick stops
        /// early while it is null.
        /// </summary>
        internal static ShopInterface Shop;
        /// <summary>
        /// The cloned phone delivery store. It is created by PrepareStores only after Shop exists,
        /// and EnsurePhoneCatalogue keeps it pointed at Shop.
        /// </summary>
        internal static DeliveryShop PhoneShop;
        /// <summary>
        /// Root object of the yard; every display, sign and the merchant are parented under it, so
        /// destroying it removes them all.
        /// </summary>
        internal static GameObject Yard;
        /// <summary>
        /// World position of the yard pad. Its y is lowered onto real ground in CreateYard, and
        /// GroundLocalY reports heights relative to it.
        /// </summary>
        internal static Vector3 Position;

        /// <summary>True once the yard, its dressed merchant and the showroom are all in place.</summary>
        internal static bool VisualReady =>
            Yard != null && _avatar != null && _dressed &&
            (MerchantShowroom.Ready || MerchantShowroom.Failed) && _showroomArranged;

        /// <summary>The merchant's world position, or his planned spot before the showroom is arranged.</summary>
        internal static Vector3 MerchantPosition =>
            _showroomArranged && _avatar != null
                ? _avatar.transform.position
                : MerchantShowroom.LocalPoint(MerchantLocalPosition.x, 0f, MerchantLocalPosition.z);

        /// <summary>Call every frame. Safe to call before the store is ready; retries until it is.</summary>
        internal static void Tick()
        {
            // Nothing happens during a backoff window, before the furniture catalogue is ready, or
            // while the load manager is missing or has not finished loading. The != true test
            // treats a missing instance as not loaded.
            if (Time.realtimeSinceStartup < _retryAt || !FurnitureCatalog.Ready ||
                Singleton<LoadManager>.Instance?.IsGameLoaded != true)
                return;
            // Every step below runs inside this try, so one throwing step abandons the rest of
            // this tick and schedules a backoff retry.
            try
            {
                // PrepareStores can finish without a Shop when the donor shop is not registered
                // yet. That case returns quietly and tries again next frame with no backoff,
                // because nothing threw.
                PrepareStores();
                if (Shop == null) return;

                // WireCart needs the cloned cart, and EnsurePhoneCatalogue needs the phone store
                // PrepareStores made. SyncSite runs before CreateYard so that a yard torn down for
                // a site change is rebuilt at the new site within this same tick.
                WireCart();
                EnsurePhoneCatalogue();
                SyncSite();
                // Yard is null on the first pass and after Relocate, so this builds or rebuilds
                // the yard.
                if (Yard == null) CreateYard();
                TickSigns();
                YardMapMarker.Ensure();

                // Dressing waits for a townsperson's outfit to load, so it is retried every tick
                // until _dressed is set.
                if (!_dressed) DressMerchant();
                MerchantShowroom.Tick(false);
                // _movedToSpare is set by TrySpareSite. The player is told only once, when the
                // showroom at the spare site reports ready, and the flag is then cleared.
                if (_movedToSpare && MerchantShowroom.Ready)
                {
                    _movedToSpare = false;
                    BuilderMod.Instance?.Notify(
                        $"Big John's usual yard is blocked, so he's set up at a spare spot instead. " +
                        $"It's on your map, and you can move him from F10 (Settings).", 4f);
                }
                // Arrangement happens once per yard. A failed showroom still gets arranged, using
                // the outdoor fallback layout in ArrangeShowroom.
                if ((MerchantShowroom.Ready || MerchantShowroom.Failed) && !_showroomArranged) ArrangeShowroom();
                YardDailyOffers.Tick();
                FurnitureSellBack.Tick();
                ApplyShopScale();
                // A fully successful tick clears the backoff, so the next failure starts again
                // from the shortest delay.
                _backoff = 0f;
            }
            catch (System.Exception e) { Failed("Furniture yard failed to initialise", e); }
        }

        /// <summary>
        /// Shared failure handler for Tick and PrepareDuringLoad. It delays the next attempt and
        /// logs the reason along with the delay.
        /// </summary>
        private static void Failed(string what, System.Exception e)
        {
            // The delay starts at 5 s and doubles on each consecutive failure, up to a cap of 120
            // s: 5, 10, 20, 40, 80, then 120 and 120 again.
            _backoff = _backoff <= 0f ? 5f : System.Math.Min(120f, _backoff * 2f);
            // Tick, PrepareDuringLoad and PrepareStores all compare realtimeSinceStartup against
            // this to skip work until the delay has passed.
            _retryAt = Time.realtimeSinceStartup + _backoff;
            BuilderMod.Instance?.LoggerInstance.Error($"{what}; retrying in {_backoff:0} s: {e}");
        }

        /// <summary>Build the yard while the loading screen is still up.</summary>
        internal static void PrepareDuringLoad()
        {
            // Unlike Tick, this does not wait for the load manager. It needs the Shop already
            // created and a local player present, and it never creates the shop itself.
            if (Time.realtimeSinceStartup < _retryAt || !FurnitureCatalog.Ready ||
                Shop == null || Il2CppScheduleOne.PlayerScripts.Player.Local == null)
                return;
            try
            {
                SyncSite();
                // Vegetation clearance is prepared for load time only when the yard is built here
                // for the first time; an existing yard is left as it is.
                if (Yard == null)
                {
                    VegetationClearance.PrepareDuringLoad();
                    CreateYard();
                }
                YardMapMarker.Ensure();
                if (!_dressed) DressMerchant();
                // Passes true, where Tick passes false, so the showroom can tell a load-time call
                // from a per-frame one.
                MerchantShowroom.Tick(true);
                if ((MerchantShowroom.Ready || MerchantShowroom.Failed) && !_showroomArranged) ArrangeShowroom();
            }
            catch (System.Exception e) { Failed("Furniture yard loading failed", e); }
        }

        /// <summary>Keep only this yard's own scaler proportional to the game's UI.</summary>
        private static void ApplyShopScale()
        {
            // The last screen size and UI factor applied are cached. The scaler is reapplied only
            // when one of them changes, and the -1 starting values force the first application.
            float factor = BuilderUiScale.Factor;
            if (_scaleWidth == Screen.width && _scaleHeight == Screen.height &&
                _scaleFactor == factor)
                return;
            // The scaler is found through the canvas the shop uses, which may lie outside the
            // cloned hierarchy.
            CanvasScaler scaler = Shop?.Canvas?.GetComponent<CanvasScaler>();
            // Only a scaler inside this shop's own hierarchy is touched; any other canvas scaler
            // found through Canvas is left alone.
            if (scaler == null || !scaler.transform.IsChildOf(Shop.transform))
                return;
            // Scales against a reference size of 900 by 540.
            BuilderUiScale.Apply(scaler, 900f, 540f);
            _scaleWidth = Screen.width;
            _scaleHeight = Screen.height;
            _scaleFactor = factor;
        }

        /// <summary>Ensure the private shop and the native-style phone entry exist.</summary>
        internal static void PrepareStores()
        {
            // Shares the backoff gate with Tick, so a failing creation is not retried every frame.
            if (Time.realtimeSinceStartup < _retryAt || !FurnitureCatalog.Ready) return;
            if (Shop == null) CreateShop();
            if (Shop != null)
            {
                // Register with the native shop list and borrow Handy Hank's delivery vehicle.
                if (!ShopInterface.AllShops.Contains(Shop))
                    ShopInterface.AllShops.Add(Shop);
                // The donor is looked up again on every call. Its delivery vehicle is copied to
                // the yard only when the donor has one.
                var donor = ShopInterface.AllShops.ToArray()
                    .FirstOrDefault(s => s.ShopCode == "handy_hanks");
                if (donor?.DeliveryVehicle != null) Shop.DeliveryVehicle = donor.DeliveryVehicle;
            }
            // The phone store is created once, after the shop exists, because CreatePhoneShop
            // points it at Shop.
            if (Shop != null && PhoneShop == null) CreatePhoneShop();
        }

        private static void CreateShop()
        {
            // Clones the native shop whose code is handy_hanks. If it is not registered yet, Shop
            // stays null and the caller retries later.
            var donor = ShopInterface.AllShops.ToArray().FirstOrDefault(s => s.ShopCode == "handy_hanks");
            if (donor == null) return;   // try again next frame
            // The clone is made under an inactive holder, so its components do not wake until the
            // listings, cart and events below have been replaced.
            _holder = new GameObject("BaseBuilder yard shop");
            _holder.SetActive(false);    // keep the clone inactive until it is set up
            _holder.transform.SetParent(donor.transform.parent, false);

            // The clone is placed beside the donor, under the holder, which keeps it in the same
            // part of the scene.
            GameObject go = UnityEngine.Object.Instantiate(donor.gameObject, _holder.transform);
            go.name = Name;
            Shop = go.GetComponent<ShopInterface>();
            Shop.ShopName = Name;
            Shop.ShopCode = Code;
            Shop.ShopDescription =
                "Good furniture. Questionable fashion. Building supplies, homewares and second-hand treasures.";
            // Both listing collections are replaced with empty ones before the yard's own entries
            // are added below.
            Shop.Listings = new();
            Shop.listingUI = new();
            // Drop the donor's listing cards.
            foreach (var listing in go.GetComponentsInChildren<ListingUI>(true))
            {
                // Destroy only takes effect at the end of the frame, so each donor card is also
                // deactivated at once and cannot show or be found when the clone goes live.
                var obj = listing.gameObject;
                obj.SetActive(false);
                UnityEngine.Object.Destroy(obj);
            }

            // Every commerce definition and furniture item becomes a listing, sorted by
            // CatalogueKey, so the base listing order is section first and then name.
            foreach (var def in CommerceCatalog.Definitions.Values.Cast<StorableItemDefinition>()
                         .Concat(FurnitureCatalog.Items.Values)
                         .OrderBy(CatalogueKey))
                Shop.Listings.Add(new ShopListing
                    {
                        name = def.Name,
                        Item = def,
                        LimitedStock = false,      // a second-hand yard always has
                        CanBeDelivered = true      //  something, and it delivers
                    });
            // The order-completed event is swapped for an empty one and the spend callback is
            // cleared, so no handler carried on the clone runs for yard orders.
            Shop.onOrderCompleted = new UnityEngine.Events.UnityEvent();
            Shop.onOrderCompletedWithSpend = null;
            // No loading bays of its own: orders go out by delivery.
            Shop.DeliveryBays = new Il2CppReferenceArray<StorageEntity>(0);
            Shop.LoadingBayDetector = null;
            // The cart is rebound to the clone and its entry collections are reset, so it starts
            // empty and refers to no donor state.
            Shop.Cart.Shop = Shop;
            Shop.Cart.cartDictionary = new();
            Shop.Cart.cartEntries = new();
            Shop.Cart._onRemoveListing = null;

            // Any cart entry rows carried over from the donor are removed.
            foreach (var cartEntry in go.GetComponentsInChildren<CartEntry>(true))
                UnityEngine.Object.Destroy(cartEntry.gameObject);

            // The category buttons are rebound to the clone for now; WireCart rebuilds this list
            // again as section tabs.
            Shop.categoryButtons = new();
            foreach (var category in go.GetComponentsInChildren<CategoryButton>(true))
            {
                category.shop = Shop;
                Shop.categoryButtons.Add(category);
            }

            // Activating the holder is what brings the fully configured clone live.
            _holder.SetActive(true);
            go.SetActive(true);   // Start() runs once, on activation
            if (Shop.StoreNameLabel != null) Shop.StoreNameLabel.text = Name;
            // Logged once per session with the listing count, which is useful when the catalogue
            // comes out shorter than expected.
            BuilderMod.Instance?.NoteOnce("catalogue entries",
                $"{Name}: {Shop.Listings.Count} catalogue entries.");
        }

        /// <summary>
        /// Wire the cloned buy button and trigger, and turn Handy Hank's native category
        /// buttons into the yard's section tabs.
        /// </summary>
        private static void WireCart()
        {
            // After the first wiring, each tick only asks for a relayout, and LayoutCatalogue
            // returns early unless the container size changed.
            if (_cartWired) { LayoutCatalogue(); return; }
            // Wiring waits until the cart's buy trigger and buy button both exist.
            if (Shop?.Cart?.buyTrigger == null || Shop.Cart.buyButton == null) return;
            // Both the trigger and the button get fresh events that only call Cart.Buy, so
            // whatever listeners the clone carried do not fire.
            Shop.Cart.buyTrigger.OnTrigger = new UnityEngine.Events.UnityEvent();
            Shop.Cart.buyTrigger.OnTrigger.AddListener((UnityAction)new System.Action(() => Shop.Cart.Buy()));
            Shop.Cart.buyButton.onClick = new UnityEngine.UI.Button.ButtonClickedEvent();
            Shop.Cart.buyButton.onClick.AddListener((UnityAction)new System.Action(() => Shop.Cart.Buy()));
            if (Shop.StoreNameLabel != null)
            {
                Shop.StoreNameLabel.text = Name;
                Shop.StoreNameLabel.enableAutoSizing = true;
                Shop.StoreNameLabel.fontSizeMin = 12;
            }

            // Reuse Handy Hank's native header buttons, cloning the first until
            // there is one per section.
            var nativeButtons = Shop.GetComponentsInChildren<CategoryButton>(true)
                .Where(c => c != null)
                .ToList();
            // Stays null when the clone has no native category buttons; the section tabs and
            // header layout are then skipped.
            Transform headerParent = null;
            if (nativeButtons.Count > 0)
            {
                // A missing parent or an incomplete header throws, and Tick's handler retries this
                // later with backoff.
                headerParent = nativeButtons[0].transform.parent
                    ?? throw new System.InvalidOperationException(
                        "Native shop category template has no parent.");
                // The first native button is cloned until there is one per entry in Sections,
                // which gives thirteen tabs.
                while (nativeButtons.Count < Sections.Length)
                {
                    var clone = UnityEngine.Object.Instantiate(nativeButtons[0], headerParent);
                    if (clone == null)
                        throw new System.InvalidOperationException(
                            "Could not clone the native shop category.");
                    nativeButtons.Add(clone);
                }

                // The tabs are positioned by LayoutCatalogue, not by a layout group.
                foreach (var layout in headerParent.GetComponents<LayoutGroup>())
                    layout.enabled = false;
                // These three rects are cached for LayoutCatalogue, which does nothing unless all
                // of them are set.
                _categoryBar = headerParent.GetComponent<RectTransform>();
                _topbar = headerParent.parent?.GetComponent<RectTransform>();
                _categoryBackground = _topbar?.Find("Category Background")?.GetComponent<RectTransform>();
                if (_categoryBar == null || _topbar == null || _categoryBackground == null)
                    throw new System.InvalidOperationException(
                        "Native shop header hierarchy is incomplete.");
            }

            // The list is rebuilt here so it contains only buttons that have a usable Button.
            Shop.categoryButtons = new();
            // Counts the sections handed out so far; it doubles as the index into Sections.
            int used = 0;
            foreach (var category in nativeButtons)
            {
                category.shop = Shop;
                // The button is taken from the field first, then from the component's own object,
                // then from any child.
                var button = category.button
                    ?? category.GetComponent<UnityEngine.UI.Button>()
                    ?? category.GetComponentInChildren<UnityEngine.UI.Button>(true);
                if (button == null)
                {
                    // A category with no button at all is hidden and does not use up a section.
                    category.gameObject.SetActive(false);
                    continue;
                }
                // The resolved button is written back, so later code can rely on category.button.
                category.button = button;
                Shop.categoryButtons.Add(category);

                // Any category beyond the section list stays hidden.
                if (used >= Sections.Length)
                {
                    category.gameObject.SetActive(false);
                    continue;
                }

                // Each loop pass declares its own section variable, so every click handler
                // captures the name of its own tab.
                string section = Sections[used++];
                category.gameObject.name = section;
                category.gameObject.SetActive(true);
                if (_categoryBar != null) category.transform.SetParent(_categoryBar, false);
                // The rect comes from the category object, or else from its button.
                var rt = category.GetComponent<RectTransform>() ?? button.GetComponent<RectTransform>();
                if (rt != null)
                {
                    // Pin each header to a centred top anchor.
                    rt.anchorMin = rt.anchorMax = new UnityEngine.Vector2(0.5f, 1f);
                    rt.pivot = new UnityEngine.Vector2(0.5f, 1f);
                }

                // Both legacy Text and TextMeshPro labels are rewritten, so the section name shows
                // whichever component the template uses.
                foreach (var text in category.GetComponentsInChildren<UnityEngine.UI.Text>(true))
                {
                    text.text = section;
                    text.resizeTextForBestFit = true;
                    text.resizeTextMinSize = 10;
                    text.resizeTextMaxSize = 15;
                    text.alignment = UnityEngine.TextAnchor.MiddleCenter;
                }
                // Some header templates keep their visible label in TextMeshPro.
                foreach (var label in category.GetComponentsInChildren<TextMeshProUGUI>(true))
                {
                    label.text = section;
                    label.enableAutoSizing = true;
                    label.fontSizeMin = 10;
                    label.fontSizeMax = 15;
                    label.alignment = TextAlignmentOptions.Center;
                    label.enableWordWrapping = false;
                }

                // A fresh click event replaces the native category behaviour with this yard's
                // section filter.
                button.onClick = new UnityEngine.UI.Button.ButtonClickedEvent();
                button.onClick.AddListener((UnityAction)new System.Action(() => SelectSection(section)));
            }
            // The sell-back UI is created exactly once, together with the rest of the wiring.
            FurnitureSellBack.CreateUi(Shop);
            _cartWired = true;
            // A forced layout, because the cached size may already match even though the tabs have
            // only just been created.
            LayoutCatalogue(force: true);
            BuilderMod.Instance?.NoteOnce("yard ui", "Furniture yard UI ready: " +
                $"{used} sections from {nativeButtons.Count} native categories.");
        }

        /// <summary>
        /// Lay out the header strip, the section tabs in two rows, the search field,
        /// listings, cart and details below it, and the store name in the top corner.
        /// </summary>
        private static void LayoutCatalogue(bool force = false)
        {
            // Needs the container plus the three header rects cached by WireCart; without them the
            // whole layout is skipped.
            if (Shop?.Container == null || _categoryBar == null ||
                _topbar == null || _categoryBackground == null) return;
            var container = Shop.Container;
            Vector2 size = container.rect.size;
            // Only redo the layout when the container size changes.
            if (!force && (_catalogueSize - size).sqrMagnitude < 0.01f) return;
            _catalogueSize = size;
            FurnitureSellBack.Layout();
            // The usable width is the container width minus 24, never less than 260; a 900 wide
            // container gives 876.
            float w = Mathf.Max(260f, size.x - 24f);
            const float headerInset = 38f, headerHeight = 76f, tabHeight = 28f;
            // The top bar is a 114 tall strip at the top. The category background and bar sit 38
            // below its top and are 76 tall, and the bar is also inset 12 from each side.
            SetTop(_topbar, 0f, 114f);
            SetTop(_categoryBackground, headerInset, headerHeight);
            SetTop(_categoryBar, headerInset, headerHeight, 12f);
            // Tabs go in two rows: with 13 sections this gives (13 + 1) / 2 = 7 columns.
            int columns = (Sections.Length + 1) / 2;
            // Tabs are separated by 6-unit gaps. With w = 876 and 7 columns, each tab is (876 -
            // 36) / 7 = 120 wide.
            float tabW = (w - (columns - 1) * 6f) / columns;
            int visible = 0;
            foreach (var c in Shop.categoryButtons)
            {
                if (c == null || !c.gameObject.activeSelf) continue;
                var rt = c.GetComponent<RectTransform>();
                if (rt == null) continue;
                // Tabs fill left to right, one row after another. The ninth visible tab (visible =
                // 8) lands in row 1, column 1, at x = (1 - 3) * 126 = -252 and y = -8 - 32 = -40.
                int row = visible / columns, col = visible % columns;
                rt.sizeDelta = new(tabW, tabHeight);
                rt.anchoredPosition = new(
                    (col - (columns - 1) * 0.5f) * (tabW + 6f),
                    -8f - row * (tabHeight + 4f));
                visible++;
            }
            // y starts 8 below the bottom of the header strip and moves down as each search field
            // is placed.
            float y = container.rect.yMax - headerInset - headerHeight - 8f;
            // Only inputs whose own name, or whose parent's name, contains "search" in any case
            // are stacked. Each moves y down by its own height plus 6.
            foreach (var input in Shop.GetComponentsInChildren<InputField>(true))
            {
                if (!input.name.Contains("search", System.StringComparison.OrdinalIgnoreCase) &&
                    input.transform.parent?.name.Contains("search",
                        System.StringComparison.OrdinalIgnoreCase) != true)
                    continue;
                var rt = input.GetComponent<RectTransform>();
                if (rt == null) continue;
                ShopUiLayout.MoveTop(rt, container, y);
                y -= ShopUiLayout.In(rt, container).height + 6f;
            }
            // The listing scroll area starts just below the last search field.
            if (Shop.ListingScrollRect != null)
            {
                var scroll = Shop.ListingScrollRect.GetComponent<RectTransform>();
                if (scroll != null) ShopUiLayout.SetTop(scroll, container, y);
            }

            // The cart starts right under the header, not under the search fields, because it sits
            // in its own column.
            var cart = Shop.Cart?.GetComponent<RectTransform>();
            if (cart != null)
                ShopUiLayout.SetTop(cart, container,
                    container.rect.yMax - headerInset - headerHeight - 8f);
            // The details panel is found by its object name under the container and lines up with
            // the listings.
            var details = container.Find("Details Mask")?.GetComponent<RectTransform>();
            if (details != null) ShopUiLayout.SetTop(details, container, y);

            // The store name is pinned to the top-left corner, 12 in and 6 down.
            if (Shop.StoreNameLabel != null)
            {
                var label = Shop.StoreNameLabel;
                var rt = label.rectTransform;
                rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
                rt.anchoredPosition = new Vector2(12f, -6f);
                // The label's width leaves 250 on the right of the container, with a minimum of
                // 150.
                rt.sizeDelta = new Vector2(Mathf.Max(150f, size.x - 250f), 27f);
                label.fontSizeMin = 14; label.fontSizeMax = 24;
            }
        }

        /// <summary>Apply a section as a catalogue filter; "All" shows everything.</summary>
        internal static void SelectSection(string section)
        {
            // Does nothing before the shop exists; _filter keeps its old value.
            if (Shop == null) return;
            // _filter is read by FilterItems once the game has picked the shown rows. The native
            // category filter is set to All so that the game picks every row and only this filter
            // narrows them.
            _filter = section;
            Shop.categoryFilter = EShopCategory.All;
            Shop.RefreshShownItems();
            // The scroll goes back to the top after each section change, so a short section is not
            // shown scrolled past its end.
            ResetCatalogueScrollToTop(Shop);
        }

        /// <summary>Return the listing scroll to its first screenful.</summary>
        private static void ResetCatalogueScrollToTop(ShopInterface shop)
        {
            var scroll = shop.ListingScrollRect;
            if (scroll == null) return;
            // Falls back to the shop's listing container when the scroll rect has no content
            // assigned.
            var content = scroll.content ?? shop.ListingContainer;
            // The layout is rebuilt first so the content height is current before the scroll
            // position is reset.
            if (content != null) LayoutRebuilder.ForceRebuildLayoutImmediate(content);
            scroll.StopMovement();
            // A normalized position of 1 is the top of the list.
            scroll.verticalNormalizedPosition = 1f;
        }


        /// <summary>The yard's own shop-order key: section order, then name.</summary>
        private static CatalogueKey CatalogueKey(StorableItemDefinition definition) =>
            CatalogueOrder.Key(definition.ID, definition.Name, Section(definition));

        /// <summary>
        /// Ids starting with basebuilder_ are Building kits, furniture catalogue items use their
        /// catalogue category, and anything else, such as other commerce definitions, goes under
        /// Storage &amp; home.
        /// </summary>
        private static string Section(StorableItemDefinition definition) =>
            definition.ID.StartsWith("basebuilder_", System.StringComparison.Ordinal) ? "Building kits"
            : FurnitureCatalog.Items.TryGetValue(definition.ID, out var furniture) ? FurnitureCatalog.Category(furniture) : "Storage & home";

        /// <summary>
        /// After the game has chosen the yard's shown rows: put them in catalogue order and hide those
        /// outside the chosen section. A row the game hid stays hidden.
        /// </summary>
        internal static void FilterItems(ShopInterface shop)
        {
            // Runs for every shop, but acts only on the shop whose code is this yard's.
            if (shop?.ShopCode != Code) return;
            // Rows without a listing item are skipped. The rest are sorted by CatalogueKey, and
            // SetSiblingIndex makes that order visible.
            var rows = shop.listingUI.ToArray().Where(row => row != null && row.Listing?.Item != null)
                .OrderBy(row => CatalogueKey(row.Listing.Item)).ToArray();
            for (int i = 0; i < rows.Length; i++)
            {
                rows[i].transform.SetSiblingIndex(i);
                string id = rows[i].Listing.Item.ID;
                // "Daily offers" shows only the two ids offered today. Any other name, including
                // an unknown one, is compared with each item's section.
                bool shown = _filter switch
                {
                    "All" => true,
                    "Daily offers" => id == YardDailyOffers.BargainId || id == YardDailyOffers.RareId,
                    _ => Section(rows[i].Listing.Item) == _filter
                };
                // Rows are only ever hidden here, never shown, so a row the game already hid stays
                // hidden.
                if (!shown) rows[i].gameObject.SetActive(false);
            }
        }

        /// <summary>When the yard's shop opens: every kit row, today's offers, a fresh layout and the chosen section from the top.</summary>
        internal static void OnNativeShopOpen(ShopInterface shop)
        {
            // Acts only on this yard's shop; a failure is logged once and does not stop the shop
            // opening.
            if (shop?.ShopCode != Code) return;
            try
            {
                // Adds the kit listings, passing true, before the offers are refreshed and the
                // layout is redone.
                CommerceCatalog.AddListings(shop, true);
                YardDailyOffers.Tick();
                LayoutCatalogue(force: true);
                // Reapplies the current filter, so the section chosen last time is kept across
                // openings and starts from the top.
                SelectSection(_filter);
            }
            catch (System.Exception e) { QuietFailure.Once("Opening Big John's shop", e); }
        }

        /// <summary>After the game rebuilds the yard's phone store: rows in catalogue order, and those not on offer today hidden.</summary>
        internal static void OrderPhoneCatalogue(DeliveryShop shop)
        {
            // Acts only on a phone store whose matching shop carries this yard's code.
            if (shop?.MatchingShop?.ShopCode != Code) return;
            var entries = shop.listingEntries.ToArray().Where(e => e != null && e.MatchingListing?.Item != null)
                .OrderBy(e => CatalogueKey(e.MatchingListing.Item)).ToArray();
            for (int i = 0; i < entries.Length; i++)
            {
                entries[i].transform.SetSiblingIndex(i);
                // Rows not available today under YardDailyOffers are hidden, after they have been
                // put in order.
                if (!YardDailyOffers.Available(entries[i].MatchingListing.Item.ID)) entries[i].gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Keeps the phone store's rows matching the shop's listings. It rebuilds them only when
        /// those listings change.
        /// </summary>
        private static void EnsurePhoneCatalogue()
        {
            if (PhoneShop == null || Shop == null) return;
            // Keep the phone store pointing at the yard's shop.
            PhoneShop._MatchingShop_k__BackingField = Shop;
            // Nothing is rebuilt while the listings list is the same native object (by pointer),
            // its count is unchanged, and the phone has exactly that many rows. A
            // _phoneListingCount of -1 forces the first build.
            if (_phoneListings == Shop.Listings.Pointer &&
                _phoneListingCount == Shop.Listings.Count &&
                PhoneShop.listingEntries.Count == _phoneListingCount) return;

            // Old rows are deactivated at once, because Destroy is deferred to the end of the
            // frame.
            foreach (var old in PhoneShop.listingEntries.ToArray())
            {
                old.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(old.gameObject);
            }
            PhoneShop.listingEntries.Clear();
            // The phone rows use the same CatalogueKey order as the in-person shop.
            var ordered = Shop.Listings.ToArray()
                .OrderBy(listing => CatalogueKey(listing.Item))
                .ToArray();
            foreach (var listing in ordered)
            {
                var entry = UnityEngine.Object.Instantiate(
                    PhoneShop.ListingEntryPrefab, PhoneShop.ListingContainer);
                // Give each clone fresh events before Initialize subscribes to them.
                entry.onQuantityChanged = new UnityEngine.Events.UnityEvent();
                entry.QuantityInput.onEndEdit =
                    new InputField.EndEditEvent();
                entry.IncrementButton.onClick = new UnityEngine.UI.Button.ButtonClickedEvent();
                entry.DecrementButton.onClick =
                    new UnityEngine.UI.Button.ButtonClickedEvent();
                // Initialize runs only after the fresh events are in place, so the subscriptions
                // it makes go onto the new events.
                entry.Initialize(listing);
                // Any quantity change refreshes the phone cart total.
                entry.onQuantityChanged.AddListener((UnityAction)new System.Action(() =>
                    PhoneShop.RefreshCart()));
                PhoneShop.listingEntries.Add(entry);
            }
            // Visibility is set after RefreshShop, so offers not available today end up hidden.
            PhoneShop.RefreshShop();
            foreach (var entry in PhoneShop.listingEntries)
                entry.gameObject.SetActive(
                    YardDailyOffers.Available(entry.MatchingListing.Item.ID));
            // The list pointer and count are recorded here, which is what the early return above
            // compares against.
            _phoneListings = Shop.Listings.Pointer;
            _phoneListingCount = Shop.Listings.Count;
        }

        /// <summary>
        /// Clone Handy Hank's phone store for the yard, with fresh events and listings,
        /// and add a matching entry to the delivery app's shop list.
        /// </summary>
        private static void CreatePhoneShop()
        {
            // Quietly returns until the delivery app and its shop list exist; PrepareStores calls
            // this again later.
            var app = PlayerSingleton<DeliveryApp>.Instance;
            if (app == null || app.deliveryShops == null) return;
            // The donor is the phone store whose matching shop code is handy_hanks.
            var donor = app.deliveryShops.ToArray().FirstOrDefault(
                s => s.MatchingShop?.ShopCode == "handy_hanks");
            if (donor == null) return;

            // An inactive staging holder keeps the clone asleep while its rows and events are
            // replaced.
            var holder = new GameObject("Big John delivery shop staging");
            holder.SetActive(false);
            holder.transform.SetParent(donor.transform.parent, false);
            var go = UnityEngine.Object.Instantiate(donor.gameObject, holder.transform);
            go.name = Name;
            PhoneShop = go.GetComponent<DeliveryShop>();
            PhoneShop.MatchingShopInterfaceName = Name;
            PhoneShop._MatchingShop_k__BackingField = Shop;
            // Marked available by default so the yard appears in the delivery app without being
            // unlocked first.
            PhoneShop.AvailableByDefault = true;
            PhoneShop.ShopColor = new Color(0.74f, 0.53f, 0.24f);
            PhoneShop.listingEntries = new();
            // Drop the donor's listing rows and events before the clone goes live.
            foreach (var copied in go.GetComponentsInChildren<ListingEntry>(true))
            {
                copied.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(copied.gameObject);
            }
            // The select callback is cleared, and the back, order and dropdown events are replaced
            // with empty ones, so no action carried on the clone drives the donor's store.
            PhoneShop._onSelect = null;
            PhoneShop.BackButton.onClick = new UnityEngine.UI.Button.ButtonClickedEvent();
            PhoneShop.OrderButton.onClick = new UnityEngine.UI.Button.ButtonClickedEvent();
            PhoneShop.DestinationDropdown.onValueChanged = new UnityEngine.UI.Dropdown.DropdownEvent();
            PhoneShop.LoadingDockDropdown.onValueChanged = new UnityEngine.UI.Dropdown.DropdownEvent();
            // The clone moves out of staging to sit beside the donor, and the empty staging holder
            // is destroyed before Initialize runs.
            go.transform.SetParent(donor.transform.parent, false);
            UnityEngine.Object.Destroy(holder);
            PhoneShop.Initialize();
            // Fills the rows right away; _phoneListingCount is still -1 or out of date here, so a
            // rebuild is certain.
            EnsurePhoneCatalogue();
            app.deliveryShops.Add(PhoneShop);

            // The donor's list element is matched by native pointer, comparing the underlying
            // objects rather than the managed wrappers. First throws if no element matches.
            var element = app._shopElements.ToArray().First(
                e => ((Il2CppObjectBase)e.Shop).Pointer == ((Il2CppObjectBase)donor).Pointer);
            // Clone Hank's row in the shop list so the new entry keeps its look.
            var button = UnityEngine.Object.Instantiate(element.Button, element.Button.transform.parent);
            _phoneButton = button;
            button.gameObject.name = Name;
            button.onClick = new UnityEngine.UI.Button.ButtonClickedEvent();
            button.onClick.AddListener((UnityAction)new System.Action(() => app.OpenShop(PhoneShop)));
            // Any label containing the donor's shop name, or longer than three characters, is
            // renamed to the yard; shorter texts are kept as they are.
            foreach (var text in button.GetComponentsInChildren<UnityEngine.UI.Text>(true))
                if (text.text.Contains(donor.MatchingShop.ShopName) || text.text.Length > 3)
                    text.text = Name;
            // The new element pairs the phone store with its button.
            var newElement = new DeliveryApp.DeliveryShopElement { Shop = PhoneShop, Button = button };
            app._shopElements.Add(newElement);
            button.gameObject.SetActive(true);
            var selectable = button.GetComponent<UISelectable>();
            var parentPanel = element.Button.GetComponent<UISelectable>()?.ParentPanel;
            // The selectable is registered only once, and only when both it and the donor's panel
            // exist.
            if (selectable != null && parentPanel != null &&
                parentPanel.selectables != null &&
                !parentPanel.selectables.Contains(selectable))
            {
                // Register the new row with the panel so keyboard navigation reaches it.
                selectable.SetParentPanel(parentPanel);
                parentPanel.AddSelectable(selectable);
                parentPanel.ResetNavigationData();
            }

            // Register each cloned panel with the delivery screen, as the donor's are.
            var screen = app._deliveryScreen;
            var donorPanels = donor.Panels.ToArray();
            var panels = PhoneShop.Panels.ToArray();
            if (screen != null)
                for (int i = 0; i < panels.Length && i < donorPanels.Length; i++)
                    if (panels[i] != null && donorPanels[i] != null && screen.panels.Contains(donorPanels[i]) &&
                        !screen.panels.Contains(panels[i]))
                    {
                        panels[i].SetParentScreen(screen);
                        screen.AddPanel(panels[i]);
                    }
            // Uses the donor's select callback when there is one; otherwise selecting the store
            // closes it through the app.
            PhoneShop.OnSelect = donor.OnSelect ??
                (Il2CppSystem.Action<DeliveryShop>)new System.Action<DeliveryShop>(selected =>
                    app.CloseShop(selected));
            // The clone starts closed, like the other stores in the list.
            PhoneShop.Close();
        }

        /// <summary>
        /// Rebuild the yard at the merchant site the world state currently names.
        /// </summary>
        private static void SyncSite()
        {
            var mod = BuilderMod.Instance;
            // Site changes wait until the world is ready.
            if (mod == null || !mod.WorldReady) return;
            // On a host world with no merchant site yet whose usual lot is
            // occupied, try a spare site first.
            if (mod.IsHost && mod.State.Merchant == null &&
                TriedSites.Count == 0 &&
                MerchantPlot.OnLot(mod.State, MerchantPlot.Usual).Count > 0 &&
                TrySpareSite()) return;
            // The site the world state names now; when the showroom already uses it, nothing
            // changes.
            MerchantSite target = MerchantPlot.Current(mod.State);
            if (MerchantPlot.Same(target, MerchantShowroom.Site)) return;

            // The previous site is kept for MoveBack only if the showroom there was ready, and
            // only for the next 90 seconds.
            _moveBack = MerchantShowroom.Ready ? MerchantShowroom.Site.Copy() : null;
            _moveBackUntil = Time.realtimeSinceStartup + 90f;
            // An existing yard is torn down here. UseSite then switches the showroom, and Tick's
            // CreateYard rebuilds at the new site in the same pass.
            if (Yard != null)
            {
                Relocate();
                BuilderMod.Instance?.Note($"Big John's moved to {target.X}, {target.Z}.");
            }
            MerchantShowroom.UseSite(target);
        }

        /// <summary>Revert one rejected first move, but only while that proposal still owns the store.</summary>
        internal static bool MoveBack()
        {
            // Reverts at most one recorded move.
            var mod = BuilderMod.Instance;
            var site = _moveBack;
            // The recorded site is consumed even when the revert is refused, so a later call
            // cannot revert the same move again.
            _moveBack = null;
            // Refused off-host, before the world is ready, when nothing was recorded, after the
            // 90-second window, or when the recorded site is already the current one.
            if (mod == null || !mod.IsHost || !mod.WorldReady || site == null ||
                Time.realtimeSinceStartup > _moveBackUntil ||
                MerchantPlot.Same(site, MerchantShowroom.Site))
                return false;
            // The notice is stored for TakeMoveBackNotice and is not shown here.
            _moveBackNotice =
                "Big John's can't open there: the ground or something else is in the way. " +
                "He's staying where he was.";
            mod.MoveMerchantTo(site);
            return true;
        }

        /// <summary>
        /// Returns the pending move-back notice once and clears it; the result is null when there
        /// is none.
        /// </summary>
        internal static string TakeMoveBackNotice()
        {
            string notice = _moveBackNotice;
            _moveBackNotice = null;
            return notice;
        }

        /// <summary>Move to the next untried spare site; each site is tried only once.</summary>
        internal static bool TrySpareSite()
        {
            var mod = BuilderMod.Instance;
            // Host only, once the world is ready, and only when MerchantPlot.Automatic allows
            // spare sites for this state.
            if (mod == null || !mod.IsHost || !mod.WorldReady ||
                !MerchantPlot.Automatic(mod.State, MerchantPlot.Spares)) return false;
            // The site being left is recorded as tried, once, so NextSpare will skip it.
            if (!TriedSites.Any(t => MerchantPlot.Same(t, MerchantShowroom.Site)))
                TriedSites.Add(MerchantShowroom.Site.Copy());
            // Asks for the next spare site that is not in TriedSites.
            MerchantSite spare = MerchantPlot.NextSpare(mod.State, MerchantPlot.Spares,
                TriedSites);
            // With no spare left, the pending notice flag is cleared and the caller keeps the
            // current site.
            if (spare == null) { _movedToSpare = false; return false; }
            // The spare is recorded before the move, so even a failed attempt there is never
            // retried.
            TriedSites.Add(spare.Copy());
            _movedToSpare = true;
            BuilderMod.Instance?.Note($"Big John's can't open at {MerchantShowroom.Site.X}, {MerchantShowroom.Site.Z}; trying the spare site at {spare.X}, {spare.Z}.");
            mod.MoveMerchantTo(spare);
            return true;
        }

        /// <summary>Discard every scene object and mesh of the yard - the catalogue object itself is kept.</summary>
        private static void Relocate()
        {
            // An open shop is closed first, so its window is not left showing a yard that no
            // longer exists.
            if (Shop != null && Shop.IsOpen) Shop.Close();
            YardMapMarker.Dispose();
            MerchantShowroom.Dispose();
            VegetationClearance.ClearYard();
            ClearSigns();
            // All the per-yard references and flags are reset so the next CreateYard and
            // ArrangeShowroom run from the start.
            _offerSign = null; _cashRegister = null; CashRegisterSource = "";
            _outfitIds.Clear();
            Displays.Clear(); DisplayLights.Clear();
            _merchantCollider = null; _merchantInteraction = null;
            _showroomArranged = _outfitWaitLogged = _dressed = false;
            // Hidden scenery is restored to the enabled and force-hidden states recorded when it
            // was first hidden.
            foreach (var (r, wasEnabled, wasForceHidden) in ClutterRenderers)
                if (r != null) { r.enabled = wasEnabled; r.forceRenderingOff = wasForceHidden; }
            foreach (var (c, wasEnabled) in ClutterColliders) if (c != null) c.enabled = wasEnabled;
            ClutterRenderers.Clear(); ClutterColliders.Clear();
            if (Yard != null)
            {
                // Mesh assets are not destroyed by GameObject destruction. Destroy the
                // generated meshes explicitly before discarding the pieces.
                foreach (var filter in Yard.GetComponentsInChildren<MeshFilter>())
                    if (filter.sharedMesh != null && filter.sharedMesh.name.Contains("furniture mesh"))
                        UnityEngine.Object.Destroy(filter.sharedMesh);
                UnityEngine.Object.Destroy(Yard);
            }
            // Nulling Yard is what makes Tick build the yard again.
            Yard = null;
            _avatar = null;
        }

        private static void CreateYard()
        {
            // Keep the site centre, but lower the pad to the real ground.
            Position = MerchantShowroom.SitePosition;
            // Casts 30 m down from 15 m above the site. It takes the nearest surface facing mostly
            // upward (normal y over 0.65) that is not a tree.
            var ground = Physics
                .RaycastAll(Position + Vector3.up * 15f, Vector3.down, 30f, ~0, QueryTriggerInteraction.Ignore)
                .Where(h => h.normal.y > 0.65f && !VegetationClearance.IsTree(h.collider))
                .OrderBy(h => h.distance).FirstOrDefault();
            // When nothing suitable is hit, the default result has no collider and the site's own
            // height is kept. Otherwise the pad sits 0.02 above the ground.
            if (ground.collider != null) Position.y = ground.point.y + 0.02f;

            Yard = new GameObject(Name);
            Yard.transform.SetPositionAndRotation(Position, MerchantShowroom.SiteRotation);

            // Clear vegetation and loose scenery, then set out the outdoor pieces.
            VegetationClearance.SetYard(WorldBounds(new Bounds(
                new Vector3(0, 6f, -1.25f), new Vector3(14f, 20f, 18.5f))));
            // Loose scenery is hidden before the outdoor pieces are placed, so ground raycasts for
            // them are not caught by it.
            ClearClutter();
            // Arguments: catalogue id, local x and z, yaw in degrees, and the largest footprint
            // allowed; each piece is set onto the ground beneath it.
            Outside("plastictable",            -5.15f, -4.1f,  8f, new Vector2(1.6f, 1.3f), true);
            Outside("woodsquaretable",          5.15f, -3.6f, -6f, new Vector2(1.6f, 1.3f), true);
            Outside("bb_decor_outdoorchair_sage", -5.1f, -1.5f, 15f, new Vector2(0.9f, 0.9f), true);
            Outside("bb_decor_outdoorchair_rose", 5.15f, -1.1f, -12f, new Vector2(0.9f, 0.9f), true);
            Outside("bb_decor_planter_original", -5.15f, 1.2f,  0f, new Vector2(1.6f, 1f), true);
            Outside("bb_decor_bench_original",   5.1f,  2.5f,  90f, new Vector2(1f, 2f), true);
            Outside("smalltrashcan",             -5.15f, 3.5f,  0f, new Vector2(0.75f, 0.75f), true);

            // Sign positions in yard space; the ground function measures each post against the
            // sign's own height.
            Vector3 jumbleSign = new(5.1f, 1.7f, -5.5f);
            Vector3 bargainsSign = new(5.15f, 1.95f, -8.3f);
            // A designed sign is tried first, and a plain lettered board on posts is placed if
            // building it throws.
            if (!PlaceRoadsideSign("Jumble sale", YardSignDesign.Jumble(), jumbleSign,
                (x, z) => GroundBelow(jumbleSign, x, z)))
                Board("JUMBLE SALE\nFurniture • Homewares • Building kits",
                    jumbleSign,
                    new Vector3(3.0f, 0.9f, 0.06f), new Color(0.92f, 0.88f, 0.72f), 0.18f);
            if (!PlaceRoadsideSign("Bargains", YardSignDesign.Bargains(), bargainsSign,
                (x, z) => GroundBelow(bargainsSign, x, z)))
                Board("BARGAINS!", new Vector3(5.15f, 1.8f, -8.3f),
                    new Vector3(1.8f, 0.65f, 0.06f), new Color(0.71f, 0.84f, 0.61f), 0.22f);
            // The letter board shows the daily offers, which UpdateOfferSign and OfferRows fill
            // in.
            PlaceLetterBoard(new Vector3(-5.15f, 1.75f, -6.3f));
            // The sign is only filled once a bargain id exists; an empty id means no offer has
            // been chosen yet.
            if (YardDailyOffers.BargainId.Length > 0) UpdateOfferSign(YardDailyOffers.Summary);

            GameObject character;
            // Without a merchant the half-built yard is discarded, and the rethrow sends Tick into
            // its backoff.
            try { character = CreateMerchant(); }
            // Without a merchant the half-built yard is discarded, so the next retry builds it again.
            catch { Relocate(); throw; }
            // A standing-height capsule on the merchant is the shop's interaction point.
            CapsuleCollider trigger = character.AddComponent<CapsuleCollider>();
            _merchantCollider = trigger;
            trigger.center = new Vector3(0f, 0.95f, 0f);
            trigger.radius = 0.35f;   // narrower than the doorway
            trigger.height = 1.8f;
            InteractableObject interaction = character.AddComponent<InteractableObject>();
            interaction.onHovered = new UnityEngine.Events.UnityEvent();
            interaction.onInteractStart = new UnityEngine.Events.UnityEvent();
            interaction.onInteractEnd = new UnityEngine.Events.UnityEvent();
            interaction.SetInteractionType(InteractableObject.EInteractionType.Key_Press);
            interaction.SetMessage("Shop with Big John");
            // 3 m is also the reach that CheckDisplayAccess measures from the aisle.
            interaction.MaxInteractionRange = 3f;
            interaction.LimitInteractionAngle = false;
            interaction.displayLocationCollider = trigger;
            interaction.displayLocationPoint = character.transform;
            // The delegate is kept in _open, and Dispose clears it.
            _open = (UnityAction)new System.Action(Open);
            interaction.onInteractStart.AddListener(_open);
            _merchantInteraction = interaction;
            // Colliders added this frame cannot be queried until transforms are synced; the
            // arrangement checks cast rays against them.
            Physics.SyncTransforms();
        }

        /// <summary>
        /// Furnish the showroom with real catalogue pieces, the native cash register and a
        /// banner; without a showroom, set out a few outdoor pieces and a banner instead.
        /// </summary>
        private static void ArrangeShowroom()
        {
            // Clears again, because the showroom may have appeared over scenery the first pass
            // missed; states already recorded are kept.
            ClearClutter();
            if (MerchantShowroom.Ready)
            {
                // Stand the merchant on the showroom deck behind the counter.
                float deck = MerchantShowroom.DeckHeight;
                // The merchant stands at his counter spot, raised to deck height.
                _avatar.transform.localPosition = MerchantLocalPosition + Vector3.up * deck;
                // His eyes are aimed 4 m ahead at head height, so he looks out over the counter.
                GameApi.LookAt(_avatar.Eyes,
                    _avatar.transform.position + Vector3.up * 1.55f + _avatar.transform.forward * 4f);
                // The counter table is added only if it is not there yet, because ShowCashRegister
                // expects exactly one.
                if (!Displays.Any(d => d.Zone == "Counter" && d.Id == "woodsquaretable"))
                    Show("woodsquaretable", new Vector3(-2.25f, deck, -4.15f), 0f, true, new Vector2(2.1f, 1.1f), "Counter", false);
                // Must come after the counter, because the register is placed on it; it throws if
                // no suitable native register is found.
                ShowCashRegister();
                // Arguments: id, yard-space floor point, yaw, whether it blocks, footprint limit,
                // zone and whether it hangs on a wall.
                Show("bb_decor_patiotable_original",   new Vector3(2.40f, deck, -4.8f), 0f,   true,  new(1.40f, 0.85f), "Porch", false);
                Show("bb_decor_outdoorchair_original", new Vector3(3.50f, deck, -4.8f), -90f, true,  new(0.70f, 0.70f), "Porch", false);
                // The rug sits 0.004 above the deck and does not block, so people can walk over
                // it.
                Show("persianrug",                 new Vector3(2.50f, deck + 0.004f, 2.75f), 0f,   false, new Vector2(2.4f, 2.6f), "Living", false);
                Show("bb_decor_sofa_original",     new Vector3(2.50f, deck, 4.35f),  180f, true,  new Vector2(2.6f, 1.75f), "Living", false);
                Show("coffeetable",                new Vector3(2.50f, deck, 2.60f),  0f,   true,  new Vector2(2.4f, 1.2f), "Living", false);
                Show("TV",                         new Vector3(0.00f, deck, 5.45f),  180f, true,  new Vector2(1.5f, 0.6f), "Living", false);
                Show("bb_decor_desk_original",       new Vector3(-2.5f, deck, 0.15f), 0f,   true,  new Vector2(2.7f, 1.4f), "Workshop", false);
                Show("bb_decor_officechair_sage",    new Vector3(-2.5f, deck, 1.6f),  180f, true,  new Vector2(1.1f, 1.1f), "Workshop", false);
                Show("bb_decor_kitchencupboard_original", new Vector3(-3.4f, deck, 3.35f), 270f, true, new Vector2(0.95f, 1.45f), "Kitchen", false);
                Show("bb_decor_kitchensink_original",     new Vector3(-3.4f, deck, 4.9f),  270f, true, new Vector2(0.95f, 1.45f), "Kitchen", false);
                Show("bb_decor_fridge_original", new Vector3(-1.55f, deck, 5.4f), 0f,   true, new Vector2(0.85f, 0.85f), "Kitchen", false);
                Show("locker",                   new Vector3(-2.6f, deck, 5.5f),  180f, true, new Vector2(0.65f, 0.6f), "Storage", false);
                Show("filingcabinet",            new Vector3(-1.65f, deck, 3.1f), 180f, true, new Vector2(0.85f, 0.75f), "Storage", false);
                // Pictures hang on the rear wall.
                Show("artworkbeachday", new Vector3(2.2f, deck + 2.10f, 5.815f),  180f, false, new Vector2(1.3f, 0.1f), "Wall decor", true);
                Show("artworkmillie",   new Vector3(-2.2f, deck + 2.30f, 5.815f), 180f, false, new Vector2(1.3f, 0.1f), "Wall decor", true);
                // A lit floor lamp in each zone.
                Show("floorlamp", new Vector3(3.50f, deck, 5.6f),   0f, true, new Vector2(0.45f, 0.45f), "Living",   false);
                Show("floorlamp", new Vector3(-3.45f, deck, 1.9f),  0f, true, new Vector2(0.45f, 0.45f), "Workshop", false);
                Show("floorlamp", new Vector3(-3.45f, deck, -2.85f), 0f, true, new Vector2(0.45f, 0.45f), "Porch",   false);
                // The banner is 5 m above the deck, toward the front of the showroom.
                Vector3 bannerAt = new Vector3(0f, deck + 5f, -6.1f);
                // The displays placed above must be queryable before RoofBelow casts down for the
                // banner posts.
                Physics.SyncTransforms();
                // The posts stand on the first upward surface found under each point, or 1.95 m
                // below the banner when none is hit.
                if (!PlaceRoadsideSign("Big John's", YardSignDesign.Banner(), bannerAt,
                    (x, z) => RoofBelow(bannerAt, x, z, -1.95f)))
                {
                    // Fall back to a plain board standing on two posts.
                    var banner = Board("BIG JOHN'S\nJUNK", bannerAt,
                        new Vector3(7.2f, 1.3f, 0.09f), new Color(0.84f, 0.67f, 0.36f), 0.50f,
                        posts: false).transform.parent;
                    var postMat = new Material(Shader.Find("Universal Render Pipeline/Lit"))
                    { color = new Color(0.19f, 0.20f, 0.19f) };
                    OwnedAssets.Add(postMat);
                    // One post at each end, 3.25 m either side of the centre, with colliders off.
                    for (int side = -1; side <= 1; side += 2)
                    {
                        var post = GameObject.CreatePrimitive(PrimitiveType.Cube);
                        post.name = "Sign post";
                        post.transform.SetParent(banner, false);
                        post.transform.localPosition = new(side * 3.25f, -0.8f, 0.083f);
                        post.transform.localScale = new(0.1f, 2.3f, 0.1f);
                        post.GetComponent<Collider>().enabled = false;
                        var renderer = post.GetComponent<MeshRenderer>();
                        renderer.sharedMaterial = postMat;
                        renderer.shadowCastingMode = ShadowCastingMode.On;
                        renderer.receiveShadows = true;
                    }
                }
            }
            else
            {
                // No showroom: a few outdoor pieces and the banner.
                Outside("persianrug",              2.5f, 2.75f, 0f, new Vector2(2.4f, 2.6f), false);
                Outside("bb_decor_sofa_original",  2.5f, 4.35f, 180f, new Vector2(2.6f, 1.75f));
                Outside("floorlamp",               3.5f, 5.6f, 0f, new Vector2(0.45f, 0.45f));
                // A ground-standing banner 2.5 m up, closer to the front than the roof version.
                Vector3 bannerAt = new(0f, 2.5f, -2f);
                if (!PlaceRoadsideSign("Big John's", YardSignDesign.Banner(), bannerAt,
                    (x, z) => GroundBelow(bannerAt, x, z)))
                    Board("BIG JOHN'S\nJUNK", bannerAt,
                        new Vector3(7.2f, 1.3f, 0.09f), new Color(0.84f, 0.67f, 0.36f), 0.5f);
            }
            // Set before the check, so a failing check still leaves the showroom counted as
            // arranged.
            _showroomArranged = true;
            // New colliders are not queryable until the physics sync.
            Physics.SyncTransforms();
            // The access checks run only for a real showroom. A failure throws into Tick's
            // handler, with the reason in the message.
            if (MerchantShowroom.Ready && !CheckDisplayAccess(out string reason))
                throw new System.InvalidOperationException(
                    $"Shop display layout is obstructed: {reason}");
        }

        /// <summary>Keep only the merchant's own, active renderers in his copied LOD groups.</summary>
        private static void SanitizeMerchantLods(Il2CppScheduleOne.AvatarFramework.Avatar avatar)
        {
            // Only LOD groups active in the hierarchy are edited.
            foreach (var group in avatar.GetComponentsInChildren<LODGroup>(true)
                         .Where(g => g.gameObject.activeInHierarchy))
            {
                var lods = group.GetLODs();
                var kept = new List<LOD>();
                for (int i = 0; i < lods.Length; i++)
                {
                    LOD lod = lods[i];
                    // A LOD whose renderer list is null is treated as empty.
                    Renderer[] renderers = lod.renderers?.ToArray() ?? System.Array.Empty<Renderer>();
                    // Keeps renderers that still exist, are active and belong to this avatar, and
                    // removes duplicates by native pointer, keeping the first.
                    Renderer[] owned = renderers
                        .Where(r => r != null && r.gameObject.activeInHierarchy &&
                                    r.transform.IsChildOf(avatar.transform))
                        .GroupBy(r => r.Pointer)
                        .Select(g => g.First())
                        .ToArray();
                    // A LOD left with no renderers is dropped, and the following LODs move up.
                    if (owned.Length == 0) continue;
                    lod.renderers = new Il2CppReferenceArray<Renderer>(owned);
                    kept.Add(lod);
                }
                // When no LOD survives, the group is disabled, emptied and destroyed, so it cannot
                // cull or switch anything.
                if (kept.Count == 0)
                {
                    group.enabled = false;
                    group.SetLODs(new Il2CppReferenceArray<LOD>(0));
                    UnityEngine.Object.Destroy(group);
                }
                else
                {
                    // The surviving LODs are written back, the bounds are recalculated for the
                    // smaller renderer set, and LOD 0 is forced.
                    group.SetLODs(new Il2CppReferenceArray<LOD>(kept.ToArray()));
                    group.RecalculateBounds();
                    group.enabled = true;
                    group.ForceLOD(0);
                }
            }
        }

        /// <summary>
        /// Used in log lines: it shows at most twelve ancestor names, the native pointer, whether
        /// the renderer is active, and whether it belongs to the merchant.
        /// </summary>
        internal static string DescribeMerchantRenderer(Renderer renderer)
        {
            if (renderer == null) return "<null/destroyed>";
            string path = renderer.name;
            Transform parent = renderer.transform.parent;
            for (int depth = 0; depth < 12 && parent != null; parent = parent.parent, depth++)
                path = parent.name + "/" + path;
            bool own = _avatar != null && renderer.transform.IsChildOf(_avatar.transform);
            return $"{path} [{renderer.Pointer}] active={renderer.gameObject.activeInHierarchy} own={own}";
        }

        /// <summary>Place a copy of a catalogue piece in the yard, scaled to fit its footprint.</summary>
        private static void Show(string id, Vector3 local, float angle, bool blocking = true,
            Vector2 maximum = default, string zone = "Outdoor", bool wallMounted = false)
        {
            // Ids that are not in the catalogue, or that are listed as missing, are silently
            // skipped.
            if (!FurnitureCatalog.Items.TryGetValue(id, out var definition) ||
                FurnitureCatalog.MissingIds.Contains(id))
                return;
            // Copies the catalogue's built model; a null copy places nothing.
            GameObject model = SceneModels.Copy(definition.BuiltItem.transform, null);
            if (model == null) return;
            model.name = "Display " + id;
            model.transform.SetParent(Yard.transform, false);
            // The bounds are taken before rotation and scale, in the model's own space.
            Bounds bounds = SceneModels.LocalBounds(model);
            model.transform.localRotation = Quaternion.Euler(0f, angle, 0f);
            // Footprint of the rotated box: at 90 degrees, sin is 1 and cos is 0, so width becomes
            // the model's depth and depth its width.
            float sin = Mathf.Abs(Mathf.Sin(angle * Mathf.Deg2Rad));
            float cos = Mathf.Abs(Mathf.Cos(angle * Mathf.Deg2Rad));
            float width = cos * bounds.size.x + sin * bounds.size.z;
            float depth = sin * bounds.size.x + cos * bounds.size.z;
            // The model is only ever shrunk, never enlarged. Limits of 1.6 by 1.3 on a 2 by 1
            // footprint give min(0.8, 1.3) = 0.8. With the default zero limits the scale stays 1.
            float scale = maximum.x > 0f && maximum.y > 0f
                ? Mathf.Min(1f, Mathf.Min(maximum.x / Mathf.Max(0.001f, width),
                    maximum.y / Mathf.Max(0.001f, depth)))
                : 1f;
            // Indoor pieces taller than 2.35 m are shrunk to that height.
            if (zone != "Outdoor" && bounds.size.y > 2.35f)
                scale = Mathf.Min(scale, 2.35f / bounds.size.y);
            // Wall pieces are capped at 1.15 m tall.
            if (wallMounted)
                scale = Mathf.Min(scale, 1.15f / Mathf.Max(0.001f, bounds.size.y));
            model.transform.localScale = Vector3.one * scale;
            // The scaled and rotated offset is subtracted, so the bottom-centre of the bounds (or
            // the centre, for wall pieces) lands exactly on the requested point.
            model.transform.localPosition = local - model.transform.localRotation *
                (new Vector3(bounds.center.x, wallMounted ? bounds.center.y : bounds.min.y, bounds.center.z) * scale);
            BoxCollider solid = null;
            NavMeshObstacle navigation = null;
            // Blocking pieces get a box collider and a carving navigation obstacle, both sized
            // from the unscaled bounds; they sit on the scaled model, so they shrink with it.
            if (blocking)
            {
                solid = model.AddComponent<BoxCollider>();
                solid.center = bounds.center;
                solid.size = bounds.size;
                navigation = model.AddComponent<NavMeshObstacle>();
                navigation.shape = NavMeshObstacleShape.Box;
                navigation.center = solid.center;
                navigation.size = solid.size;
                navigation.carving = true;
                navigation.carveOnlyStationary = true;
            }
            // Every placed piece is recorded, which is what the access checks and the counter
            // lookup search.
            Displays.Add(new YardDisplay(id, zone, model, solid, navigation));
            // Only the floor lamp id gets a light.
            if (id == "floorlamp") LightDisplayLamp(definition.BuiltItem.transform, model);
        }

        /// <summary>
        /// Places a piece 0.005 above the real ground at its own x and z, always in the Outdoor
        /// zone.
        /// </summary>
        private static void Outside(string id, float x, float z, float angle, Vector2 maximum, bool blocking = true) =>
            Show(id, new Vector3(x, GroundLocalY(x, z) + 0.005f, z), angle, blocking, maximum, "Outdoor", false);


        /// <summary>
        /// Materials this yard created; Dispose destroys them all.
        /// </summary>
        private static readonly System.Collections.Generic.List<UnityEngine.Object> OwnedAssets = new();
        /// <summary>
        /// The original enabled and force-hidden states of each renderer ClearClutter hid, so
        /// Relocate and Dispose can restore them.
        /// </summary>
        private static readonly System.Collections.Generic.List<(UnityEngine.Renderer renderer, bool wasEnabled, bool wasForceHidden)> ClutterRenderers = new();
        /// <summary>
        /// The original enabled state of each collider ClearClutter turned off.
        /// </summary>
        private static readonly System.Collections.Generic.List<(UnityEngine.Collider collider, bool wasEnabled)> ClutterColliders = new();
        /// <summary>
        /// The current section filter; it starts as "All" and is reset to it by Dispose.
        /// </summary>
        private static string _filter = "All";
        /// <summary>
        /// Sites already attempted; TrySpareSite never moves to one of these again.
        /// </summary>
        private static readonly System.Collections.Generic.List<MerchantSite> TriedSites = new();

        /// <summary>The equipped outfits, by id.</summary>
        private static readonly System.Collections.Generic.List<string> _outfitIds = new();
        /// <summary>
        /// Path of the native register that was copied, kept for diagnostics; empty until a
        /// register is placed.
        /// </summary>
        internal static string CashRegisterSource { get; private set; } = "";
        /// <summary>Where the merchant stands behind the counter, in the yard's local space.</summary>
        internal static readonly Vector3 MerchantLocalPosition = new(-2.25f, 0f, -3f);
        /// <summary>
        /// The last screen size and UI factor ApplyShopScale applied; -1 means none yet.
        /// </summary>
        private static int _scaleWidth = -1;
        private static int _scaleHeight = -1;
        private static float _scaleFactor = -1f;

        /// <summary>Sections the catalogue can be filtered to, "All" first.</summary>
        internal static readonly string[] Sections = new[] {
            "All", "Building kits", "Seating", "Tables", "Lighting & living", "Decor", "Storage & home", "Kitchen",
            "Bathroom", "Outdoor", "Garage & workshop", "Window dressings", "Daily offers"
        };
        /// <summary>
        /// One cached material per sign material kind, built by SignMaterial.
        /// </summary>
        private static readonly Dictionary<WallMat, Material> SignMaterials = new();
        /// <summary>
        /// Meshes generated for designed signs; ClearSigns destroys them.
        /// </summary>
        private static readonly List<Mesh> SignMeshes = new();

        /// <summary>Stretch a strip across the full width at a given top inset.</summary>
        internal static void SetTop(RectTransform rect, float inset, float stripHeight,
            float horizontalInset = 0f)
        {
            // Example: an inset of 38, a height of 76 and a horizontal inset of 12 give a strip 24
            // narrower than its parent, 76 tall, and 38 below the top.
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.sizeDelta = new Vector2(-2f * horizontalInset, stripHeight);
            rect.anchoredPosition = new Vector2(0f, -inset);
        }
        /// <summary>
        /// The full hierarchy path from the root down, separated by slashes.
        /// </summary>
        internal static string PathOf(Transform t)
        {
            string path = t.name;
            while (t.parent != null) { t = t.parent; path = $"{t.name}/{path}"; }
            return path;
        }

        /// <summary>Loose scenery the yard clears away.</summary>
        internal static bool IsLooseScenery(string name) =>
            name.Contains("grass", System.StringComparison.OrdinalIgnoreCase) ||
            name.Contains("boulder", System.StringComparison.OrdinalIgnoreCase) ||
            name.Contains("bush", System.StringComparison.OrdinalIgnoreCase) ||
            name.Contains("rock", System.StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The object's name followed by up to three ancestor names, so a scenery word in a
        /// parent's name also matches.
        /// </summary>
        internal static string NameWithParents(Transform t)
        {
            string value = t.name;
            for (int i = 0; i < 3 && t.parent != null; i++)
            {
                t = t.parent;
                value += " " + t.name;
            }
            return value;
        }
        /// <summary>
        /// One placed display. Solid and Navigation are null for non-blocking pieces.
        /// </summary>
        internal sealed record YardDisplay(string Id, string Zone, UnityEngine.GameObject Root,
            UnityEngine.BoxCollider Solid, UnityEngine.AI.NavMeshObstacle Navigation);
        private static readonly System.Collections.Generic.List<YardDisplay> Displays = new();
        private static readonly System.Collections.Generic.List<Light> DisplayLights = new();

        /// <summary>
        /// Yard-space bounds of a display. The collider box is used when there is one, and the
        /// model's own bounds otherwise.
        /// </summary>
        internal static UnityEngine.Bounds DisplayLocalBounds(YardDisplay display)
        {
            BoxCollider solid = display.Solid;
            Bounds local = solid != null ? new Bounds(solid.center, solid.size) :
                SceneModels.LocalBounds(display.Root);
            Transform root = Yard.transform;
            // The box's eight corners are carried into yard space, and the result is the
            // axis-aligned box around them.
            Bounds result = new(root.InverseTransformPoint(display.Root.transform.TransformPoint(local.center)), Vector3.zero);
            foreach (var corner in Corners(local))
                result.Encapsulate(root.InverseTransformPoint(display.Root.transform.TransformPoint(corner)));
            return result;
        }

        /// <summary>
        /// The eight corners of a box, from every sign combination of its extents.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<Vector3> Corners(Bounds bounds)
        {
            for (int x = -1; x <= 1; x += 2) for (int y = -1; y <= 1; y += 2)
                for (int z = -1; z <= 1; z += 2)
                    yield return bounds.center + Vector3.Scale(bounds.extents, new(x, y, z));
        }

        /// <summary>The standing aisle before the counter.</summary>
        internal static Vector3 MerchantApproach =>
            Yard.transform.TransformPoint(
                new Vector3(-2.25f, MerchantShowroom.DeckHeight, -5.35f));

        internal static bool CheckWallDisplaySupport(out string reason)
        {
            // reason stays empty when the check passes.
            reason = "";
            var views = MerchantShowroom.ShowroomViews;
            if (!MerchantShowroom.Ready || Yard == null || views == null)
            {
                reason = "The actual showroom walls are not ready."; return false;
            }
            var pictures = Displays.Where(d => d.Zone == "Wall decor").ToArray();
            // Exactly two wall pictures must have been placed; any other count fails.
            if (pictures.Length != 2)
            { reason = "Both native wall pictures must be present."; return false; }
            foreach (var picture in pictures)
            {
                // Wall pictures must not carry a collider or navigation obstacle.
                if (picture.Solid != null || picture.Navigation != null)
                { reason = $"{picture.Id} adds an invisible wall-display barrier."; return false; }
                var b = DisplayLocalBounds(picture);
                // The picture's back points toward the rear wall; it must line up with the yard's
                // forward axis to within a dot product of 0.99.
                Vector3 faceOutward = -picture.Root.transform.forward;
                if (Vector3.Dot(faceOutward, Yard.transform.forward) < 0.99f)
                { reason = $"{picture.Id} does not face into the room from the rear wall."; return false; }
                // Sample a 3x3 grid over the picture's back and require a wall panel
                // just behind each point.
                for (int i = 0; i < 3; i++)
                    for (int j = 0; j < 3; j++)
                    {
                        // Samples a 3 by 3 grid on the picture's back face, 5 mm in from each
                        // edge.
                        Vector3 local = new(
                            Mathf.Lerp(b.min.x + 0.005f, b.max.x - 0.005f, i * 0.5f),
                            Mathf.Lerp(b.min.y + 0.005f, b.max.y - 0.005f, j * 0.5f),
                            b.max.z);
                        // Each ray starts 0.05 m in front of the back face and casts 0.25 m toward
                        // the wall, ignoring the picture's own colliders.
                        Vector3 point = Yard.transform.TransformPoint(local) +
                            picture.Root.transform.forward * 0.05f;
                        var hit = Physics.RaycastAll(point, faceOutward, 0.25f, ~0, QueryTriggerInteraction.Ignore)
                            .Where(h => h.collider != null && !h.collider.transform.IsChildOf(picture.Root.transform))
                            .OrderBy(h => h.distance).FirstOrDefault();
                        // The first hit must belong to a showroom wall view, be named "Wall
                        // panel", and face back toward the picture to within 0.95.
                        var target = hit.collider == null ? null :
                            views.Values.FirstOrDefault(v => hit.collider.transform.IsChildOf(v.Root.transform));
                        if (target == null || target.Data.Kind != PieceKind.Wall ||
                            hit.collider.name != "Wall panel" ||
                            Vector3.Dot(hit.normal, -faceOutward) < 0.95f)
                        { reason = $"{picture.Id} has no solid opaque rear-wall backing at frame sample {i},{j}: " +
                            $"{hit.collider?.name ?? "no collider"}"; return false; }
                        // With the 0.05 start offset, a hit distance of 0.05 to 0.13 means the
                        // wall is between flush and 8 cm behind the back face; anything less
                        // clips, anything more floats.
                        if (hit.distance < 0.05f || hit.distance > 0.13f)
                        { reason = $"{picture.Id} clips the wall or floats away from it at frame sample {i},{j}: {hit.distance} m."; return false; }
                    }
            }
            return true;
        }

        /// <summary>
        /// The arranged showroom still works as a shop: the pictures hang on real wall, no blocking
        /// display stands in the aisle before the counter, and from that aisle the merchant is the
        /// first thing a look at him meets, within his interaction range.
        /// </summary>
        internal static bool CheckDisplayAccess(out string reason)
        {
            if (!CheckWallDisplaySupport(out reason)) return false;
            // The register is required here as well, because the aisle check assumes the counter
            // is fully set up.
            if (_merchantCollider == null || _merchantInteraction == null || _cashRegister == null)
            { reason = "The merchant's interaction or the counter register is missing."; return false; }
            Transform yard = Yard.transform;
            // A standing customer, 0.6 m wide and 1.8 m tall, in yard space at the aisle.
            var customer = new Bounds(yard.InverseTransformPoint(MerchantApproach) + Vector3.up * 0.95f, new Vector3(0.6f, 1.8f, 0.6f));
            // Any blocking display whose yard-space box overlaps the customer fails the layout.
            var inAisle = Displays.FirstOrDefault(d => d.Solid != null && DisplayLocalBounds(d).Intersects(customer));
            if (inAisle != null) { reason = $"{inAisle.Id} stands in the aisle before the counter."; return false; }
            // Sight line from eye height (1.55 m) at the aisle to the centre of the merchant's
            // capsule.
            Vector3 eye = MerchantApproach + Vector3.up * 1.55f, target = _merchantCollider.bounds.center;
            // The ray runs 0.5 m past the target and counts trigger colliders too, so anything
            // nearer than the merchant, trigger or not, shows up first.
            var hit = Physics.RaycastAll(eye, target - eye, Vector3.Distance(eye, target) + 0.5f, ~0, QueryTriggerInteraction.Collide)
                .Where(h => h.collider != null).OrderBy(h => h.distance).FirstOrDefault();
            // The nearest hit must be the merchant's own capsule, compared by native pointer.
            if (hit.collider == null || hit.collider.Pointer != _merchantCollider.Pointer)
            { reason = $"The merchant can't be reached from the aisle: {hit.collider?.name ?? "nothing"} is in the way."; return false; }
            // The distance to that hit must be within the interaction range set in CreateYard.
            if (hit.distance > _merchantInteraction.MaxInteractionRange)
            { reason = $"The merchant is {hit.distance:0.00} m from the aisle, beyond his {_merchantInteraction.MaxInteractionRange} m reach."; return false; }
            return true;
        }

        private static void LightDisplayLamp(Transform source, GameObject model)
        {
            // A point light on the native lamp is preferred, then a spot light; a lamp with
            // neither throws, and that failure propagates out of ArrangeShowroom.
            var bulb = source.GetComponentsInChildren<Light>(true)
                .FirstOrDefault(l => l.type == LightType.Point) ??
                source.GetComponentsInChildren<Light>(true)
                .FirstOrDefault(l => l.type == LightType.Spot) ??
                throw new System.InvalidOperationException("Native floor lamp has no usable bulb light.");
            var display = new GameObject("Big John display lamp bulb");
            display.transform.SetParent(model.transform, false);
            // The bulb's offset and turn relative to the native lamp are reused under the copy, so
            // they scale with the display model.
            display.transform.localPosition = source.InverseTransformPoint(bulb.transform.position);
            display.transform.localRotation = Quaternion.Inverse(source.rotation) * bulb.transform.rotation;
            var light = display.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = bulb.color;
            light.useColorTemperature = bulb.useColorTemperature;
            light.colorTemperature = bulb.colorTemperature;
            // Bright enough to be part of the yard, but no floodlight.
            light.intensity = Mathf.Clamp(bulb.intensity, 0.65f, 2.5f);
            light.bounceIntensity = bulb.bounceIntensity;
            light.range = Mathf.Clamp(bulb.range, 3.5f, 5f);
            light.cullingMask = bulb.cullingMask;
            light.renderMode = LightRenderMode.ForcePixel;
            light.shadows = LightShadows.Soft;
            light.shadowBias = 0.025f;
            light.shadowNormalBias = 0.08f;
            light.shadowNearPlane = 0.1f;
            // The light is marked as real-time and not baked, so it shines without lightmap data.
            var baking = light.bakingOutput;
            baking.lightmapBakeType = LightmapBakeType.Realtime;
            baking.isBaked = false;
            light.bakingOutput = baking;
            // URP per-light data is added with pipeline defaults off, so the settings made here
            // apply.
            display.AddComponent<UnityEngine.Rendering.Universal.UniversalAdditionalLightData>()
                .usePipelineSettings = false;
            light.enabled = true;
            DisplayLights.Add(light);
        }

        /// <summary>Hide loose scenery (and its colliders) inside the yard, remembering its state.</summary>
        private static void ClearClutter()
        {
            // Scenery is hidden inside a 14 by 5 by 18 m box centred at (0, 1.5, -1) in yard
            // space, taken as a world-aligned box.
            Bounds area = WorldBounds(new Bounds(new Vector3(0f, 1.5f, -1f), new Vector3(14f, 5f, 18f)));
            // Searches every mesh renderer in the scene named Main whose name chain matches loose
            // scenery.
            foreach (var r in Resources.FindObjectsOfTypeAll<MeshRenderer>()
                         .Where(r => r.gameObject.scene.name == "Main" &&
                                     IsLooseScenery(NameWithParents(r.transform))))
            {
                // The yard's own pieces are never hidden.
                if (r.transform.IsChildOf(Yard.transform)) continue;
                // Anything with an ancestor named like a pine or tree is left alone.
                if (r.GetComponentsInParent<Transform>(true).Any(t =>
                        t.name.Contains("pine", System.StringComparison.OrdinalIgnoreCase) ||
                        t.name.Contains("tree", System.StringComparison.OrdinalIgnoreCase)))
                    continue;
                Bounds visible = VisibleBounds(r);
                // A renderer counts if its visible box is under 12 m across and overlaps the area,
                // or if its pivot lies inside the area.
                if (!(visible.size.magnitude < 12f && area.Intersects(visible)) &&
                    !area.Contains(r.transform.position))
                    continue;
                // The original state is recorded only the first time, so a second pass after it is
                // already hidden does not overwrite it with the hidden state.
                if (!ClutterRenderers.Any(old => old.renderer.Pointer == r.Pointer))
                    ClutterRenderers.Add((r, r.enabled, r.forceRenderingOff));
                r.enabled = false;
                r.forceRenderingOff = true;
                // All the renderer's child colliders are turned off, each recorded once.
                foreach (var c in r.transform.GetComponentsInChildren<Collider>(true))
                {
                    if (!ClutterColliders.Any(old => old.collider.Pointer == c.Pointer))
                        ClutterColliders.Add((c, c.enabled));
                    c.enabled = false;
                }
                // A collider found on the renderer's object or an ancestor is also turned off, but
                // only if it is under 12 m across, so large terrain colliders stay.
                var parentCollider = r.GetComponentInParent<Collider>();
                if (parentCollider != null && parentCollider.bounds.size.magnitude < 12f)
                {
                    if (!ClutterColliders.Any(old => old.collider.Pointer == parentCollider.Pointer))
                        ClutterColliders.Add((parentCollider, parentCollider.enabled));
                    parentCollider.enabled = false;
                }
            }
        }

        /// <summary>World bounds of a renderer, using its own sub-meshes when statically batched.</summary>
        internal static Bounds VisibleBounds(MeshRenderer r)
        {
            // Renderers that are not statically batched return their ordinary bounds.
            if (!r.isPartOfStaticBatch) return r.bounds;
            Mesh mesh = r.GetComponent<MeshFilter>()?.sharedMesh;
            if (mesh == null) return r.bounds;
            // A statically batched renderer draws one sub-mesh per shared material, starting at
            // subMeshStartIndex; the bounds of those sub-meshes are combined.
            Bounds local = mesh.GetSubMesh(r.subMeshStartIndex).bounds;
            for (int i = 1; i < r.sharedMaterials.Length; i++)
                local.Encapsulate(mesh.GetSubMesh(r.subMeshStartIndex + i).bounds);
            // The local box's corners are moved to world space, and the result encloses them.
            Matrix4x4 toWorld = r.localToWorldMatrix;
            var result = new Bounds(toWorld.MultiplyPoint3x4(local.center), Vector3.zero);
            foreach (var corner in Corners(local))
                result.Encapsulate(toWorld.MultiplyPoint3x4(corner));
            return result;
        }

        internal static void UpdateOfferSign(string text)
        {
            // When the letter board's rows exist, they are rebuilt from the current offer ids and
            // text is ignored.
            if (_offerRow1 != null && _offerRow2 != null)
            {
                OfferRows();
                return;
            }
            // Otherwise the fallback board's labels, under _offerSign's parent, get text directly.
            if (_offerSign == null) return;
            foreach (var label in _offerSign.transform.parent.GetComponentsInChildren<TextMeshProUGUI>(true))
                label.text = text;
        }

        /// <summary>A plain painted board with lettering, optionally on two ground posts.</summary>
        private static TextMeshProUGUI Board(string text, Vector3 local, Vector3 size, Color colour,
            float font, bool posts = true)
        {
            // The root is named after the first line of the text.
            var root = new GameObject("Sign " + text.Split('\n')[0]);
            root.transform.SetParent(Yard.transform, false);
            root.transform.localPosition = local;
            var board = GameObject.CreatePrimitive(PrimitiveType.Cube);
            board.name = "Sign board";
            board.transform.SetParent(root.transform, false);
            board.transform.localScale = size;
            board.GetComponent<Collider>().enabled = false;
            // Each board gets its own material, recorded for disposal.
            var boardMat = new Material(Shader.Find("Universal Render Pipeline/Lit")) { color = colour };
            board.GetComponent<Renderer>().sharedMaterial = boardMat;
            OwnedAssets.Add(boardMat);
            // Uses the shop label's font, or else the first TextMeshPro font loaded; First throws
            // if there is none.
            TMP_FontAsset fontAsset = Shop?.StoreNameLabel?.font ??
                Resources.FindObjectsOfTypeAll<TextMeshProUGUI>().First(t => t.font != null).font;

            var lettering = new GameObject("Front lettering");
            lettering.transform.SetParent(root.transform, false);
            // The lettering sits 9 mm in front of the board's front face, on the negative z side.
            lettering.transform.localPosition = new Vector3(0f, 0f, -(size.z * 0.5f + 0.009f));
            // At a scale of 1/200, 200 canvas units make 1 m, so a 3.0 by 0.9 m board gets a 600
            // by 180 canvas.
            lettering.transform.localScale = Vector3.one / 200f;
            lettering.AddComponent<Canvas>().renderMode = RenderMode.WorldSpace;
            lettering.GetComponent<RectTransform>().sizeDelta = new Vector2(size.x * 200f, size.y * 200f);
            var label = lettering.AddComponent<TextMeshProUGUI>();
            label.font = fontAsset;
            // Works on a copy, so changing its cull setting does not alter the shared font
            // material.
            var labelMat = new Material(label.fontSharedMaterial);
            labelMat.SetFloat("_CullMode", 2f);
            label.fontSharedMaterial = labelMat;
            OwnedAssets.Add(labelMat);
            label.text = text;
            // Sizes are in canvas units: a font of 0.18 gives 36, and auto sizing may shrink it to
            // 70%, which is 25.2.
            label.fontSize = font * 200f;
            label.enableAutoSizing = true;
            label.fontSizeMax = font * 200f;
            label.fontSizeMin = font * 200f * 0.7f;
            label.margin = new Vector4(14f, 7f, 14f, 7f);
            label.alignment = TextAlignmentOptions.Center;
            label.color = new Color(0.17f, 0.15f, 0.11f);
            label.enableWordWrapping = true;
            label.raycastTarget = false;
            label.ForceMeshUpdate(false, false);

            if (posts)
            {
                var postMat = new Material(Shader.Find("Universal Render Pipeline/Lit"))
                { color = new Color(0.31f, 0.24f, 0.15f) };
                OwnedAssets.Add(postMat);
                for (int side = -1; side <= 1; side += 2)
                {
                    // Posts sit at 38% of the width either side of centre, just behind the board.
                    float x = side * size.x * 0.38f;
                    float z = size.z * 0.5f + 0.038f;
                    // Each post runs from 3.5 cm under the ground to 35% of the board height above
                    // its centre, at least 0.1 m tall, and is placed relative to the sign root.
                    float bottom = GroundLocalY(local.x + x, local.z + z) - 0.035f;
                    float top = local.y + size.y * 0.35f;
                    float height = System.Math.Max(0.1f, top - bottom);
                    var post = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    post.name = "Sign post";
                    post.transform.SetParent(root.transform, false);
                    post.transform.localPosition = new Vector3(x, bottom + height * 0.5f - local.y, z);
                    post.transform.localScale = new Vector3(0.1f, height, 0.1f);
                    post.GetComponent<Collider>().enabled = false;
                    post.GetComponent<Renderer>().sharedMaterial = postMat;
                }
            }
            return label;
        }

        internal static void Open()
        {
            // The shop is refused until both catalogues have their icons ready.
            if (Shop == null || !CommerceCatalog.IconsReady || !FurnitureCatalog.IconsReady)
            {
                BuilderMod.Instance?.Notify("The furniture catalogue is loading. Try again in a moment.", 4f);
                return;
            }
            var player = Il2CppScheduleOne.PlayerScripts.Player.Local;
            // Only within 10 m of the yard pad (100 is the squared distance); farther away, the
            // player is pointed to the showroom or the phone app.
            if (player == null || (player.transform.position - Position).sqrMagnitude > 100f)
            {
                BuilderMod.Instance?.Notify(
                    "Visit Big John's Junk at the timber showroom, or use the phone Deliveries app.", 4f);
                return;
            }
            Shop.Open();
        }

        /// <summary>Remove the yard, both stores and every owned asset, and reset all state.</summary>
        internal static void Dispose()
        {
            // Clears every static cache back to its starting value, so the next Tick rebuilds the
            // shop, phone store and yard from nothing.
            MerchantRoom.Clear();
            YardMapMarker.Dispose();
            _categoryBackground = null;
            _topbar = null;
            TriedSites.Clear();
            _movedToSpare = false;
            _moveBack = null;
            _moveBackNotice = null;
            MerchantShowroom.Dispose();
            FurnitureSellBack.Dispose();
            YardDailyOffers.Reset();
            YardDeliverySelection.Reset();
            VegetationClearance.ClearYard();
            _offerSign = null; _cashRegister = null; CashRegisterSource = "";
            _outfitIds.Clear();
            Displays.Clear(); DisplayLights.Clear();
            _merchantCollider = null; _merchantInteraction = null;
            _showroomArranged = _outfitWaitLogged = _dressed = false;
            _categoryBar = null;
            _catalogueSize = Vector2.zero;
            // The zero pointer and -1 count force EnsurePhoneCatalogue to rebuild if a phone store
            // is made again.
            _phoneListings = System.IntPtr.Zero;
            _phoneListingCount = -1;
            _scaleWidth = _scaleHeight = -1;
            _scaleFactor = -1f;

            var app = PlayerSingleton<DeliveryApp>.Instance;
            // The phone store is removed from the app's shop list, its list element and its screen
            // panels before its object is destroyed.
            if (app != null && PhoneShop != null)
            {
                app.deliveryShops.Remove(PhoneShop);
                foreach (var element in app._shopElements.ToArray()
                             .Where(e => e.Shop?.Pointer == PhoneShop.Pointer))
                    app._shopElements.Remove(element);
                var screen = app._deliveryScreen;
                if (screen != null)
                    foreach (var panel in PhoneShop.Panels.ToArray())
                        if (panel != null && screen.panels.Contains(panel))
                            screen.RemovePanel(panel);
            }
            if (_phoneButton != null)
            {
                var selectable = _phoneButton.GetComponent<UISelectable>();
                // Casting to object makes these plain reference checks rather than Unity's
                // destroyed-object equality.
                if ((object)selectable != null)
                {
                    var parentPanel = selectable.ParentPanel;
                    if ((object)parentPanel != null && parentPanel.selectables != null &&
                        parentPanel.selectables.Contains(selectable))
                    {
                        parentPanel.selectables.Remove(selectable);
                        parentPanel.ResetNavigationData();
                    }
                }
            }
            if (_phoneButton != null) UnityEngine.Object.Destroy(_phoneButton.gameObject);
            if (PhoneShop != null) UnityEngine.Object.Destroy(PhoneShop.gameObject);

            // Hidden scenery is restored to its recorded states before the yard goes.
            foreach (var (r, wasEnabled, wasForceHidden) in ClutterRenderers)
                if (r != null) { r.enabled = wasEnabled; r.forceRenderingOff = wasForceHidden; }
            foreach (var (c, wasEnabled) in ClutterColliders) if (c != null) c.enabled = wasEnabled;
            ClutterRenderers.Clear(); ClutterColliders.Clear();

            if (Shop != null) ShopInterface.AllShops.Remove(Shop);
            // Destroying the holder also destroys the shop clone under it.
            if (_holder != null) UnityEngine.Object.Destroy(_holder);
            if (Yard != null)
            {
                // Only generated meshes, those whose names contain "furniture mesh", are destroyed
                // along with the yard.
                foreach (var filter in Yard.GetComponentsInChildren<MeshFilter>())
                    if (filter.sharedMesh != null && filter.sharedMesh.name.Contains("furniture mesh"))
                        UnityEngine.Object.Destroy(filter.sharedMesh);
                UnityEngine.Object.Destroy(Yard);
            }
            ClearSigns();
            foreach (var asset in OwnedAssets)
                if (asset != null) UnityEngine.Object.Destroy(asset);
            OwnedAssets.Clear();
            // The cached sign materials were already destroyed through OwnedAssets; only the
            // lookup is emptied here.
            SignMaterials.Clear();
            Shop = null;
            PhoneShop = null;
            Yard = null;
            _holder = null;
            _phoneButton = null;
            _avatar = null;
            _open = null;
            _cartWired = false;
            // Clearing the retry timer and backoff lets the next Tick start straight away.
            _retryAt = _backoff = 0f;
            _filter = "All";
        }

        private static Material SignMaterial(WallMat mat)
        {
            // One material per kind. A cached entry that has since been destroyed is built again.
            if (SignMaterials.TryGetValue(mat, out var cached) && cached != null) return cached;
            // Each kind maps to a base colour, smoothness, metallic value, optional emission
            // colour and glow strength.
            var (colour, smoothness, metallic, emission, glow) = mat switch
            {
                WallMat.Enamel => ("F4ECD8", 0.62f, 0f, "", 0f),
                WallMat.SignRed => ("C8312B", 0.62f, 0f, "", 0f),
                WallMat.SignTeal => ("1D7A7A", 0.62f, 0f, "", 0f),
                WallMat.SignYellow => ("F7C32E", 0.62f, 0f, "", 0f),
                WallMat.Aluminium => ("A9B1B5", 0.66f, 0.85f, "", 0f),
                WallMat.BulbA or WallMat.BulbB => ("FFE7B0", 0.75f, 0f, "FFC56A", 1.6f),
                WallMat.Backlit => ("F8F8F2", 0.4f, 0f, "FFFDF0", 0.45f),
                WallMat.White => ("F4F4F2", 0.55f, 0.1f, "", 0f),
                _ => ("8A8A8A", 0.4f, 0f, "", 0f)
            };
            var material = new Material(Shader.Find("Universal Render Pipeline/Lit"))
            {
                name = "BaseBuilder sign " + mat,
                hideFlags = HideFlags.DontUnloadUnusedAsset
            };
            ColorUtility.TryParseHtmlString("#" + colour, out Color baseColour);
            material.color = baseColour;
            // Each property is set only if the shader has it.
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", baseColour);
            if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", smoothness);
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", metallic);
            // Emission is enabled only for kinds with an emission colour, scaled by their glow.
            if (emission.Length > 0 && material.HasProperty("_EmissionColor"))
            {
                ColorUtility.TryParseHtmlString("#" + emission, out Color emissionColour);
                material.EnableKeyword("_EMISSION");
                material.SetColor("_EmissionColor", emissionColour * glow);
                material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
            }
            OwnedAssets.Add(material);
            SignMaterials[mat] = material;
            return material;
        }

        /// <summary>
        /// Finds a loaded font by exact name; returns null when there is none, and the caller then
        /// uses its fallback font.
        /// </summary>
        private static TMP_FontAsset SignFont(string name)
        {
            foreach (var font in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                if (font != null && font.name == name) return font;
            return null;
        }

        /// <summary>Build a designed sign from its parts, posts and labels.</summary>
        private static GameObject RoadsideSign(string name, YardSignDesign.Sign sign, Vector3 local,
            System.Func<float, float, float> below)
        {
            // Posts are added to the design first, each told how far the ground or roof lies
            // beneath it through below(x, z).
            foreach (var (x, z, top) in sign.Posts)
                YardSignDesign.AddPost(sign, x, z, top, below(x, z));
            var root = new GameObject("Sign " + name);
            root.transform.SetParent(Yard.transform, false);
            root.transform.localPosition = local;
            try
            {
                // Parts are grouped by material, giving one mesh and one renderer per material
                // kind.
                foreach (var group in sign.Parts.GroupBy(p => p.Mat))
                {
                    Mesh mesh = BuildRenderer.DesignMesh(group, Vector3.zero, $"BaseBuilder sign {name} {group.Key}");
                    // Meshes are tracked straight away, so ClearSigns can destroy them even if a
                    // later step throws.
                    SignMeshes.Add(mesh);
                    var piece = new GameObject($"{name} {group.Key}");
                    piece.transform.SetParent(root.transform, false);
                    piece.AddComponent<MeshFilter>().sharedMesh = mesh;
                    var renderer = piece.AddComponent<MeshRenderer>();
                    renderer.sharedMaterial = SignMaterial(group.Key);
                    renderer.receiveShadows = true;
                    // Bulbs glow, so they cast no shadows.
                    renderer.shadowCastingMode = group.Key is WallMat.BulbA or WallMat.BulbB
                        ? ShadowCastingMode.Off
                        : ShadowCastingMode.On;
                }
                TMP_FontAsset fallback = Shop?.StoreNameLabel?.font ??
                    Resources.FindObjectsOfTypeAll<TextMeshProUGUI>().First(t => t.font != null).font;
                foreach (var label in sign.Labels)
                    Lettering(root.transform, label, SignFont(label.Font) ?? fallback);
                return root;
            }
            catch
            {
                // A partly built sign is destroyed, and the exception is rethrown for
                // PlaceRoadsideSign or PlaceLetterBoard to handle.
                UnityEngine.Object.Destroy(root);
                throw;
            }
        }

        private static TextMeshProUGUI Lettering(Transform parent, YardSignDesign.Label label, TMP_FontAsset font)
        {
            var go = new GameObject("Lettering " + label.Key);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(label.X, label.Y, label.Z);
            // The same 1/200 canvas scale as Board: 200 canvas units per metre.
            go.transform.localScale = Vector3.one / 200f;
            go.AddComponent<Canvas>().renderMode = RenderMode.WorldSpace;
            go.GetComponent<RectTransform>().sizeDelta = new Vector2(label.W * 200f, label.H * 200f);
            var text = go.AddComponent<TextMeshProUGUI>();
            text.font = font;
            var material = new Material(text.fontSharedMaterial);
            material.SetFloat("_CullMode", 2f);
            text.fontSharedMaterial = material;
            OwnedAssets.Add(material);
            text.text = label.Text;
            text.enableAutoSizing = true;
            text.fontSizeMax = label.MaxSize * 200f;
            text.fontSizeMin = label.MinSize * 200f;
            text.margin = Vector4.zero;
            text.alignment = TextAlignmentOptions.Center;
            text.enableWordWrapping = false;
            text.overflowMode = TextOverflowModes.Ellipsis;
            // Character spacing is given in hundredths, so the design's spacing is multiplied by
            // 100.
            text.characterSpacing = label.Spacing * 100f;
            ColorUtility.TryParseHtmlString("#" + label.Colour, out Color colour);
            text.color = colour;
            text.raycastTarget = false;
            text.ForceMeshUpdate(false, false);
            return text;
        }

        /// <summary>
        /// Ground height under an offset from the sign, relative to the sign's own local height.
        /// </summary>
        private static float GroundBelow(Vector3 local, float x, float z) =>
            GroundLocalY(local.x + x, local.z + z) - local.y;

        /// <summary>Height of the first solid, roughly upward-facing surface below a point, relative to it.</summary>
        private static float RoofBelow(Vector3 local, float x, float z, float fallback)
        {
            // Casts 4 m down from 0.75 m below the point, skipping triggers and the built-in
            // Ignore Raycast layer, and accepts a surface whose normal has y above 0.3.
            foreach (var hit in Physics
                         .RaycastAll(Yard.transform.TransformPoint(new Vector3(local.x + x, local.y - 0.75f, local.z + z)),
                             Vector3.down, 4f, ~0, QueryTriggerInteraction.Ignore)
                         .OrderBy(h => h.distance))
                if (hit.collider != null && !hit.collider.isTrigger &&
                    hit.collider.gameObject.layer != 2 && hit.normal.y > 0.3f)
                    return Yard.transform.InverseTransformPoint(hit.point).y - local.y;
            // Used when nothing suitable is hit.
            return fallback;
        }

        /// <summary>
        /// Returns false instead of throwing, so the caller can fall back to a plain board; the
        /// failure is logged once.
        /// </summary>
        private static bool PlaceRoadsideSign(string name, YardSignDesign.Sign sign, Vector3 local,
            System.Func<float, float, float> below)
        {
            try
            {
                RoadsideSign(name, sign, local, below);
                return true;
            }
            catch (System.Exception e)
            {
                QuietFailure.Once($"Building Big John's {name} sign", e);
                return false;
            }
        }

        private static void PlaceLetterBoard(Vector3 local)
        {
            try
            {
                foreach (var text in RoadsideSign("Item of the day", YardSignDesign.LetterBoard(), local,
                                 (x, z) => GroundBelow(local, x, z))
                             .GetComponentsInChildren<TextMeshProUGUI>(true))
                {
                    // The two offer rows are found by their lettering object names.
                    if (text.transform.name == "Lettering row 1") _offerRow1 = text;
                    else if (text.transform.name == "Lettering row 2") _offerRow2 = text;
                }
                // Row 1 doubles as the offer sign reference. When the board cannot be built, the
                // fallback board's label takes its place.
                _offerSign = _offerRow1;
            }
            catch (System.Exception e)
            {
                QuietFailure.Once("Building Big John's letter board", e);
                _offerSign = Board("ITEM OF THE DAY\nNew bargains every morning", local,
                    new Vector3(3.1f, 1.05f, 0.06f), new Color(0.92f, 0.88f, 0.72f), 0.18f);
            }
        }

        /// <summary>
        /// Nothing happens unless the designed letter board's two rows exist.
        /// </summary>
        private static void OfferRows()
        {
            if (_offerRow1 == null || _offerRow2 == null) return;
            // An empty or unknown id becomes an empty name, which is passed on to the design to
            // word.
            string bargain = YardDailyOffers.BargainId.Length > 0 &&
                FurnitureCatalog.Items.TryGetValue(YardDailyOffers.BargainId, out var cheap) ? cheap.Name : "";
            string rare = YardDailyOffers.RareId.Length > 0 &&
                FurnitureCatalog.Items.TryGetValue(YardDailyOffers.RareId, out var special) ? special.Name : "";
            var (row1, row2) = YardSignDesign.OfferRows(bargain, rare);
            _offerRow1.text = row1;
            _offerRow2.text = row2;
        }

        /// <summary>Alternate the two bulb materials' glow.</summary>
        private static void TickSigns()
        {
            // Nothing happens until both bulb materials have been built.
            if (!SignMaterials.TryGetValue(WallMat.BulbA, out var bulbA) || bulbA == null ||
                !SignMaterials.TryGetValue(WallMat.BulbB, out var bulbB) || bulbB == null)
                return;
            // The phase flips on every call, and Tick calls this every frame, so the two bulb sets
            // swap between bright (1.7) and dim (0.45) glow.
            _bulbPhase = !_bulbPhase;
            ColorUtility.TryParseHtmlString("#FFC56A", out Color glow);
            if (bulbA.HasProperty("_EmissionColor"))
                bulbA.SetColor("_EmissionColor", glow * (_bulbPhase ? 1.7f : 0.45f));
            if (bulbB.HasProperty("_EmissionColor"))
                bulbB.SetColor("_EmissionColor", glow * (_bulbPhase ? 0.45f : 1.7f));
        }

        private static void ClearSigns()
        {
            // Only the generated sign meshes and the offer-row references are cleared here; the
            // sign objects go with the yard.
            foreach (var mesh in SignMeshes)
                if (mesh != null) UnityEngine.Object.Destroy(mesh);
            SignMeshes.Clear();
            _offerRow2 = null;
            _offerRow1 = null;
        }

        /// <summary>Copy Keith's (or else Ming's) avatar as the yard's merchant.</summary>
        private static GameObject CreateMerchant()
        {
            // The donor NPC is searched for by object name in the Main scene, with a second name
            // looked up in any scene as a fallback.
            NPC donor = Resources.FindObjectsOfTypeAll<NPC>().FirstOrDefault(n =>
                n.gameObject.scene.name == "Main" && n.gameObject.name == "Keith" && n.Avatar != null);
            if (donor == null)
                donor = Resources.FindObjectsOfTypeAll<NPC>().FirstOrDefault(n =>
                    n.gameObject.name == "Ming" && n.Avatar != null);
            if (donor == null)
                throw new System.InvalidOperationException("Casual trader avatar unavailable.");
            // The donor's naked appearance is cloned first; without one the merchant cannot be
            // built.
            var naked = donor.Avatar.Appearance.AppliedNakedAppearance?.Clone()
                ?? throw new System.InvalidOperationException("Trader donor has no native appearance.");

            // The copy is made under an inactive holder and is itself set inactive, so the outfit
            // loaders are disabled before it ever wakes.
            var staging = new GameObject("Big John avatar staging");
            staging.SetActive(false);
            var character = UnityEngine.Object.Instantiate(donor.Avatar.gameObject, staging.transform);
            character.name = "Big John";
            character.SetActive(false);
            foreach (var loader in character.GetComponentsInChildren<Il2CppScheduleOne.Avatar.Tools.OutfitLoader>(true))
                loader.enabled = false;
            foreach (var loader in character.GetComponentsInChildren<Il2CppScheduleOne.Avatar.Tools.NakedAppearanceLoader>(true))
                loader.enabled = false;
            // Copied attachments and avatar objects are stripped, so none of the donor's clothes
            // carry over.
            RemoveCopiedAppearance(character);
            character.transform.SetParent(Yard.transform, false);
            character.transform.localPosition = MerchantLocalPosition;
            // He faces 180 degrees, toward the front of the yard, and is scaled to 0.93.
            character.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            character.transform.localScale = Vector3.one * 0.93f;
            // He is activated only after being parented to the yard, and the staging holder is
            // destroyed.
            character.SetActive(true);
            UnityEngine.Object.Destroy(staging);
            _avatar = character.GetComponent<Il2CppScheduleOne.AvatarFramework.Avatar>();
            // The clone is silenced and hidden before the naked appearance is applied and the
            // outfit is copied on.
            PrepareMerchantClone(_avatar);
            _avatar.Appearance.ApplyNakedAppearance(naked);
            DressMerchant();
            return character;
        }

        /// <summary>
        /// Dress the merchant in copies of what the first townsperson by name (not a trader donor)
        /// wears, keep only his own renderers in his LODs and show him. Until a townsperson's outfit
        /// has loaded he waits hidden, and later ticks try again.
        /// </summary>
        private static void DressMerchant()
        {
            // Runs at most once per yard, and only after the avatar exists.
            if (_dressed || _avatar == null) return;
            // The outfit source is a Main-scene NPC that is not one of the two donors and has worn
            // objects. The first by ordinal name order is taken, so the choice is the same every
            // run.
            var source = Resources.FindObjectsOfTypeAll<NPC>()
                .Where(n => n.gameObject.scene.name == "Main" && n.gameObject.name is not ("Keith" or "Ming") &&
                            n.Avatar != null && n.Avatar.Appearance._wornObjects.Count > 0)
                .OrderBy(n => n.gameObject.name, System.StringComparer.Ordinal).FirstOrDefault();
            if (source == null)
            {
                // The waiting message is logged once, and later calls retry quietly.
                if (!_outfitWaitLogged) BuilderMod.Instance?.Note("Big John is waiting for the townspeople's outfits to load.");
                _outfitWaitLogged = true;
                return;
            }
            var appearance = _avatar.Appearance;
            var renderers = new List<Renderer>();
            // Each worn object is copied under the avatar's object container (or its root) and
            // registered as both worn and applied.
            foreach (var worn in source.Avatar.Appearance._wornObjects.ToArray().Where(w => w != null))
            {
                var copy = UnityEngine.Object.Instantiate(worn.gameObject, appearance._avatarObjectsContainer ?? _avatar.transform);
                copy.name = worn.name;
                copy.SetActive(true);
                var outfit = copy.GetComponent<Il2CppScheduleOne.Core.Avatar.AvatarObject>();
                appearance._wornObjects.Add(outfit);
                appearance._appliedObjects.Add(outfit);
                _outfitIds.Add(worn.name);
                renderers.AddRange(copy.GetComponentsInChildren<Renderer>(true));
            }
            // LODs are cleaned only after the clothes are added, so their renderers are kept.
            SanitizeMerchantLods(_avatar);
            // He was hidden when copied, so he is only ever seen dressed.
            _avatar.SetVisible(true);
            _dressed = true;
            // Logs the source NPC, the outfit ids and every copied renderer.
            BuilderMod.Instance?.Note($"Big John dressed like {source.gameObject.name}: {string.Join(", ", _outfitIds)}; " +
                string.Join("; ", renderers.Select(DescribeMerchantRenderer)));
        }

        /// <summary>Turn off the copied avatar's NPC behaviour and clear its worn objects.</summary>
        private static void PrepareMerchantClone(Il2CppScheduleOne.AvatarFramework.Avatar avatar)
        {
            // Hidden first, and kept hidden until DressMerchant shows him.
            avatar.SetVisible(false);
            // Stops the repeating animation-activity call and turns off the avatar's own
            // colliders, so only the interaction capsule remains.
            avatar.CancelInvoke("UpdateAnimationActive");
            avatar.SetAvatarCollidersEnabled(false);
            if (avatar._impostor != null) avatar._impostor.gameObject.SetActive(false);
            if (avatar.LookController != null)
            {
                avatar.LookController.CancelInvoke();
                avatar.LookController.enabled = false;
                if (avatar.LookController.Aim != null) avatar.LookController.Aim.enabled = false;
            }
            if (avatar.EmotionManager != null)
            {
                avatar.EmotionManager.CancelInvoke();
                avatar.EmotionManager.enabled = false;
            }
            if (avatar.Effects != null)
            {
                avatar.Effects.CancelInvoke();
                avatar.Effects.enabled = false;
            }
            avatar.Animation.enabled = false;
            // Removes copied appearance pieces, then clears the object container, but only when
            // that container lies under this avatar.
            RemoveCopiedAppearance(avatar.gameObject);
            Transform container = avatar.Appearance._avatarObjectsContainer;
            if (container != null && container.IsChildOf(avatar.transform))
            {
                for (int i = container.childCount - 1; i >= 0; i--)
                {
                    var child = container.GetChild(i).gameObject;
                    child.SetActive(false);
                    UnityEngine.Object.Destroy(child);
                }
            }
            // The appearance lists are replaced with empty ones, and gender and weight are set to
            // -1 before the naked appearance is applied.
            avatar.Appearance._appliedObjects = new Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Core.Avatar.AvatarObject>();
            avatar.Appearance._nakedObjects = new Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Core.Avatar.AvatarObject>();
            avatar.Appearance._wornObjects = new Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Core.Avatar.AvatarObject>();
            avatar.Appearance._appliedGender = avatar.Appearance._appliedWeight = -1f;
            // Particle effects are stopped and cleared at once, and then switched off.
            foreach (var particles in avatar.GetComponentsInChildren<ParticleSystem>(true))
            {
                particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                particles.gameObject.SetActive(false);
            }
            // Animators stay on even off-screen, and are rebound and stepped once so the pose is
            // evaluated straight away.
            foreach (var animator in avatar.GetComponentsInChildren<Animator>(true))
            {
                animator.enabled = true;
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                animator.Rebind();
                animator.Update(0f);
            }
        }

        private static void RemoveCopiedAppearance(GameObject character)
        {
            // Native pointers guard against destroying an object twice when it is both an
            // attachment and an avatar object.
            var removed = new HashSet<nint>();
            void Remove(GameObject obj)
            {
                if (!removed.Add(obj.Pointer)) return;
                obj.SetActive(false);
                UnityEngine.Object.Destroy(obj);
            }
            foreach (var attachment in character.GetComponentsInChildren<Il2CppScheduleOne.Core.Avatar.AvatarAttachment>(true))
                Remove(attachment.gameObject);
            foreach (var obj in character.GetComponentsInChildren<Il2CppScheduleOne.Core.Avatar.AvatarObject>(true))
                Remove(obj.gameObject);
        }

        private static void ShowCashRegister()
        {
            // Candidates are Main-scene LOD groups named "cash register" in any case that are not
            // already in the yard. Paths containing the preferred location sort first, and the
            // rest follow in ordinal path order.
            foreach (var lod in Resources.FindObjectsOfTypeAll<LODGroup>()
                .Where(g => g.gameObject.scene.name == "Main" &&
                    g.name.Equals("cash register", System.StringComparison.OrdinalIgnoreCase) &&
                    !g.transform.IsChildOf(Yard.transform))
                .OrderBy(g => PathOf(g.transform).Contains("Taco Ticklers") ? 0 : 1)
                .ThenBy(g => PathOf(g.transform), System.StringComparer.Ordinal))
            {
                // Require the register's own material so no other part named
                // "cash register" ends up on the counter.
                if (!lod.GetComponentsInChildren<MeshRenderer>(true).Any(r =>
                    r.sharedMaterials.Any(m => m != null &&
                        m.name.StartsWith("cash register mat", System.StringComparison.OrdinalIgnoreCase))))
                    continue;
                var display = SceneModels.Copy(lod.transform, null);
                // A failed copy moves on to the next candidate.
                if (display == null) continue;
                var bounds = SceneModels.LocalBounds(display);
                var size = bounds.size;
                // The copy must measure 0.38 to 0.42 by 0.30 to 0.34 by 0.28 to 0.32 m; any other
                // copy is destroyed and skipped.
                if (size.x < 0.38f || size.x > 0.42f || size.y < 0.30f || size.y > 0.34f ||
                    size.z < 0.28f || size.z > 0.32f)
                {
                    SceneModels.DestroyCopy(display);
                    continue;
                }
                // Set it on the counter top, turned to face the merchant.
                var counter = Displays.Single(d => d.Zone == "Counter" && d.Id == "woodsquaretable");
                var counterBounds = DisplayLocalBounds(counter);
                const float inboardOffsetX = 0.28f;
                const float operatorChestZ = -0.03f;
                display.name = "Display native cash register";
                display.transform.SetParent(Yard.transform, false);
                // Turned by -90 degrees, shifted 0.28 toward negative x from the counter's centre
                // and 0.03 toward negative z, and set 3 mm above the counter top.
                display.transform.localRotation = Quaternion.Euler(0f, -90f, 0f);
                var targetPosition = new Vector3(
                    counterBounds.center.x - inboardOffsetX,
                    counterBounds.max.y + 0.003f,
                    counterBounds.center.z + operatorChestZ);
                // The rotated offset of the bounds' bottom-centre is subtracted, so that point
                // lands on the target.
                display.transform.localPosition =
                    targetPosition - display.transform.localRotation *
                    new Vector3(bounds.center.x, bounds.min.y, bounds.center.z);
                var solid = display.AddComponent<BoxCollider>();
                solid.center = bounds.center;
                solid.size = bounds.size;
                var navigation = display.AddComponent<NavMeshObstacle>();
                navigation.shape = NavMeshObstacleShape.Box;
                navigation.center = solid.center;
                navigation.size = solid.size;
                navigation.carving = true;
                navigation.carveOnlyStationary = true;
                // Recorded as a blocking counter display, so the aisle check includes it.
                Displays.Add(new("native_cash_register", "Counter", display, solid, navigation));
                _cashRegister = display;
                CashRegisterSource = PathOf(lod.transform);
                BuilderMod.Instance?.NoteOnce("register", $"Showroom counter uses native register: {CashRegisterSource} " +
                    $"size={size} operator axis=+X, yaw=-90");
                return;
            }
            // Reached only if no candidate passes; the exception sends Tick into its backoff.
            throw new System.InvalidOperationException(
                "The genuine native cash register geometry is unavailable.");
        }

        /// <summary>Height of real ground in this yard, in its own local space.</summary>
        private static float GroundLocalY(float x, float z)
        {
            // Casts 16 m down from 8 m above. It ignores triggers, the Ignore Raycast layer, the
            // yard's own pieces and trees, and keeps the nearest surface whose normal has y above
            // 0.65.
            var ground = Physics
                .RaycastAll(Yard.transform.TransformPoint(new Vector3(x, 0, z)) + Vector3.up * 8f,
                    Vector3.down, 16f, ~0, QueryTriggerInteraction.Ignore)
                .Where(h => h.collider != null && h.normal.y > 0.65f && h.collider.gameObject.layer != 2 &&
                            !h.collider.transform.IsChildOf(Yard.transform) &&
                            !VegetationClearance.IsTree(h.collider))
                .OrderBy(h => h.distance).FirstOrDefault();
            // The height is relative to the pad; when no ground is hit it returns 0, meaning pad
            // level.
            return ground.collider != null ? ground.point.y - Position.y : 0f;
        }

        /// <summary>World-space box for a local box (conservative over the corners).</summary>
        private static Bounds WorldBounds(Bounds local)
        {
            // Same corner method as DisplayLocalBounds, but from yard space into world space.
            var t = Yard.transform;
            var result = new Bounds(t.TransformPoint(local.center), Vector3.zero);
            foreach (var c in Corners(local)) result.Encapsulate(t.TransformPoint(c));
            return result;
        }


        /// <summary>
        /// Inactive parent of the shop clone; destroying it removes the clone.
        /// </summary>
        private static GameObject _holder;
        private static Il2CppScheduleOne.AvatarFramework.Avatar _avatar;
        private static UnityEngine.UI.Button _phoneButton;
        private static bool _cartWired;
        /// <summary>
        /// Time before which Tick, PrepareDuringLoad and PrepareStores do nothing.
        /// </summary>
        private static float _retryAt;
        /// <summary>
        /// The current retry delay; zero means there is no recent failure.
        /// </summary>
        private static float _backoff;
        private static UnityAction _open;
        private static TextMeshProUGUI _offerSign;

        /// <summary>True once this yard has moved to a spare site and not yet told the player.</summary>
        private static bool _movedToSpare;

        /// <summary>The site a move displaced, kept for the grace window in which it can be reverted.</summary>
        private static MerchantSite _moveBack;
        /// <summary>
        /// End of the window in which MoveBack may revert a move.
        /// </summary>
        private static float _moveBackUntil;
        private static string _moveBackNotice;

        private static bool _dressed;
        private static bool _outfitWaitLogged;
        private static bool _showroomArranged;
        /// <summary>
        /// Native pointer of the listing list the phone rows were last built from.
        /// </summary>
        private static nint _phoneListings;
        private static int _phoneListingCount = -1;
        private static CapsuleCollider _merchantCollider;
        private static InteractableObject _merchantInteraction;
        private static GameObject _cashRegister;

        /// <summary>The header category strip.</summary>
        private static RectTransform _categoryBar;
        private static RectTransform _topbar;
        private static RectTransform _categoryBackground;
        /// <summary>
        /// The container size last laid out; zero forces a layout.
        /// </summary>
        private static Vector2 _catalogueSize;
        private static TextMeshProUGUI _offerRow1, _offerRow2;
        /// <summary>
        /// Which bulb set glows brightly; it flips on every TickSigns call.
        /// </summary>
        private static bool _bulbPhase;
    }
}
