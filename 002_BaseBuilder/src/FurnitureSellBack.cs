/*
 * Adds a "sell furniture back" panel to a shop screen. It lists carried inventory slots holding
 * catalogue furniture with a positive SellBackSync price, and each row's button asks SellBackSync
 * to sell one item. CreateUi builds the widgets once and starts hidden; the cloned entry button
 * opens the panel. Tick reflows the layout when the container resizes and refreshes rows at most
 * every 0.25 s while the shop is open. Refresh rebuilds rows only when a snapshot of the slots and
 * the busy flag changes. Dispose clears all static state so CreateUi can build again.
 */
using System;
using System.Linq;
using HarmonyLib;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI.Shop;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

#pragma warning disable CS8625
#pragma warning disable CS8602
#pragma warning disable CS8600
#pragma warning disable CS8618

namespace BaseBuilder;

internal static class FurnitureSellBack
{
    /// <summary>
    /// The shop is the parent for the UI and the source of the cloned buy button and label font.
    /// Label and CloneButton read it, so it must be set before they run.
    /// </summary>
    private static ShopInterface _shop;
    private static GameObject _panel;
    private static RectTransform _entry, _header, _rows, _back;
    private static TextMeshProUGUI _title, _description, _status;
    /// <summary>
    /// Realtime timestamp before which Tick skips Refresh.
    /// </summary>
    private static float _next;
    /// <summary>
    /// Last inventory snapshot that rows were built from. An empty string forces the next Refresh
    /// to rebuild.
    /// </summary>
    private static string _signature = "";
    private static Vector2 _layoutSize;

    internal static void CreateUi(ShopInterface shop)
    {
        // Once built, later calls do nothing until Dispose nulls the panel.
        if (_panel != null) return;
        // Assigned first because CloneButton and Label dereference _shop.
        _shop = shop;

        var entry = CloneButton(shop.Container, "Sell furniture back",
            Vector2.zero, new Vector2(205f, 28f), Open);
        entry.name = "BaseBuilder sell-back";
        _entry = entry.GetComponent<RectTransform>();
        // Pinned to the container's top-right corner, 12 units left of it and 9 below.
        _entry.anchorMin = _entry.anchorMax = _entry.pivot = new Vector2(1f, 1f);
        _entry.anchoredPosition = new Vector2(-12f, -9f);

        // The sizes and positions given here are provisional; Reflow sets the real ones.
        _panel = Rect(shop.Container, "Sell furnishings", Vector2.zero,
            new Vector2(655f, 430f));
        var panelBg = _panel.AddComponent<Image>();
        panelBg.sprite = VanillaUi.RoundedPanel();
        panelBg.type = Image.Type.Sliced;
        panelBg.color = new Color(0.94f, 0.94f, 0.93f);

        _header = Rect(_panel.transform, "Blue title bar", Vector2.zero,
            new Vector2(655f, 44f)).GetComponent<RectTransform>();
        var headerBg = _header.gameObject.AddComponent<Image>();
        headerBg.color = ShopUiLayout.Blue;
        // Not a raycast target, so the bar never swallows clicks.
        headerBg.raycastTarget = false;

        _title = Label(
            _header, "Sell furniture back to Big John",
            Vector2.zero, new Vector2(615f, 38f), 22f);
        _title.color = Color.white;
        _title.enableAutoSizing = true;
        _title.fontSizeMin = 14f;
        _title.fontSizeMax = 22f;
        _title.enableWordWrapping = false;
        _description = Label(_panel.transform,
            "Sell one carried furnishing for 40% of its regular price, paid in cash.",
            Vector2.zero, new Vector2(615f, 40f), 15f);
        _status = Label(_panel.transform, "",
            Vector2.zero, new Vector2(615f, 34f), 14f);

        var rowsRectGo = Rect(_panel.transform, "Inventory furnishings",
            Vector2.zero, new Vector2(615f, 250f));
        _rows = rowsRectGo.GetComponent<RectTransform>();
        _back = CloneButton(_panel.transform, "Back to shop",
            Vector2.zero, new Vector2(190f, 31f), () => _panel.SetActive(false))
            .GetComponent<RectTransform>();
        // Forced because _layoutSize starts at zero, and a container of near-zero size would
        // otherwise skip the first layout.
        Reflow(true);
        _panel.SetActive(false);
    }

    private static void Open()
    {
        if (_panel == null) return;
        // Moving it to the last sibling draws the panel above the rest of the shop content.
        _panel.transform.SetAsLastSibling();
        _panel.SetActive(true);
        // Cleared so rows are rebuilt on opening even when the inventory is unchanged.
        _signature = "";
        Reflow();
        Refresh();
    }

    internal static void Tick()
    {
        // Runs even while the panel is hidden, so the entry button width keeps following the
        // container.
        Reflow();
        if (_panel == null || !_panel.activeSelf) return;
        // A null or closed shop hides the panel.
        if (_shop?.IsOpen != true) { _panel.SetActive(false); return; }
        // Realtime is used, so the 0.25 s throttle ignores time scale and pauses.
        if (Time.realtimeSinceStartup < _next) return;
        _next = Time.realtimeSinceStartup + .25f;
        Refresh();
    }

    internal static int[] EligibleSlots()
    {
        var inventory = PlayerSingleton<PlayerInventory>.Instance;
        if (inventory == null) return Array.Empty<int>();
        // Returns ascending slot indices whose item has quantity above zero, is catalogue
        // furniture and has a positive price. It returns empty while there is no inventory.
        return Enumerable.Range(0, PlayerInventory.InventorySlotCount)
            .Where(i => inventory.IndexAllSlots(i)?.ItemInstance is { Quantity: > 0 } item &&
                FurnitureCatalog.IsFurniture(item.ID) &&
                SellBackSync.Price(item.ID) > 0f)
            .ToArray();
    }

    private static void Reflow(bool force = false)
    {
        if (_shop?.Container == null || _panel == null || _rows == null ||
            _header == null || _back == null || _title == null ||
            _description == null || _status == null) return;
        var size = _shop.Container.rect.size;
        // Skips unless the container size moved by at least 0.1 units (squared distance 0.01).
        if (!force && (_layoutSize - size).sqrMagnitude < .01f) return;
        _layoutSize = size;
        // Panel size is the container minus 24, clamped to 280–690 wide and 270–470 high. For
        // example, an 800-wide container gives 690 and a 250-wide one gives 280.
        float width = Mathf.Min(690f, Mathf.Max(280f, size.x - 24f));
        float height = Mathf.Min(470f, Mathf.Max(270f, size.y - 24f));
        _panel.GetComponent<RectTransform>().sizeDelta = new Vector2(width, height);
        // Children are centred on the panel, so positions are measured from its middle and its top
        // edge is at half the height.
        float top = height * .5f;
        _header.sizeDelta = new Vector2(width, 44f);
        _header.anchoredPosition = new Vector2(0f, top - 22f);
        _title.rectTransform.sizeDelta = new Vector2(width - 32f, 38f);
        _description.rectTransform.sizeDelta = new Vector2(width - 32f, 40f);
        _description.rectTransform.anchoredPosition = new Vector2(0f, top - 66f);
        _status.rectTransform.sizeDelta = new Vector2(width - 32f, 34f);
        _status.rectTransform.anchoredPosition = new Vector2(0f, top - 101f);
        // The row area runs from 124 below the top to 52 above the bottom. At height 470 that is
        // 111 to -183, so it is 294 tall and centred at -36.
        float rowTop = top - 124f, rowBottom = -top + 52f;
        _rows.sizeDelta = new Vector2(width - 32f, rowTop - rowBottom);
        _rows.anchoredPosition = new Vector2(0f, (rowTop + rowBottom) * .5f);
        _back.anchoredPosition = new Vector2(0f, -top + 25f);
        if (_entry != null)
            _entry.sizeDelta = new Vector2(Mathf.Min(205f, width * .39f), 28f);
        // Row sizes derive from _rows.rect, so any layout change forces a rebuild.
        _signature = "";
    }

    private static void Refresh()
    {
        if (_rows == null || _status == null) return;
        var inventory = PlayerSingleton<PlayerInventory>.Instance;
        bool busy = BuilderMod.Instance?.InventoriesBusy == true;
        // Each slot becomes "index:id:quantity:addLock:removalLock", joined with ";", and the busy
        // flag is appended. A missing inventory gives "loading".
        string signature = inventory == null ? "loading" :
            string.Join(";", Enumerable.Range(0,
                PlayerInventory.InventorySlotCount).Select(i =>
            {
                var slot = inventory.IndexAllSlots(i);
                return i + ":" + slot?.ItemInstance?.ID + ":" +
                    slot?.Quantity + ":" + slot?.IsAddLocked + ":" +
                    slot?.IsRemovalLocked;
            }));
        signature += ":" + busy;
        if (signature == _signature) return;
        _signature = signature;
        // GetComponentsInChildren also returns _rows and deeper descendants, so only direct
        // children are picked by comparing native pointers. They are hidden at once because
        // Destroy takes effect later, and the list is copied before destroying.
        foreach (var child in _rows
            .GetComponentsInChildren<Transform>(true)
            .Where(t => t.parent is not null &&
                t.parent.Pointer == _rows.Pointer)
            .ToArray())
        { child.gameObject.SetActive(false); UnityEngine.Object.Destroy(child.gameObject); }

        var slots = EligibleSlots();
        // Counts as locked only if every eligible slot is locked; no slots means not locked.
        bool locked = slots.Length > 0 &&
            slots.All(i => inventory.IndexAllSlots(i) is { IsAddLocked: true } or
                { IsRemovalLocked: true });
        // Messages are checked in order: loading, then busy, then locked, then nothing to sell,
        // then the normal prompt.
        _status.text = inventory == null ? "Your inventory is still loading." :
            busy ? "Finishing an inventory transaction. Selling will unlock when it is confirmed." :
            locked ? "These furnishings are in use by another inventory action. Wait for it to finish." :
            slots.Length == 0 ? "No furniture in your carried inventory is ready to sell." :
            "Choose a furnishing below. Placed furniture must be picked up before selling.";
        _status.color = busy || locked
            ? new Color(.54f, .34f, .12f)
            : new Color(.3f, .33f, .36f);

        float width = _rows.rect.width;
        // Rows are at most 36 tall and shrink so that every inventory slot could fit. The Max
        // guards against dividing by zero.
        float rowHeight = Mathf.Min(36f, _rows.rect.height /
            Mathf.Max(1, PlayerInventory.InventorySlotCount));
        int visible = 0;
        foreach (int index in slots)
        {
            var slot = inventory.IndexAllSlots(index);
            var item = slot.ItemInstance;
            // Rows stack downward from the top edge; the first is centred half a row below yMax.
            float y = _rows.rect.yMax - rowHeight * (visible++ + .5f);
            var row = Rect(_rows, "Inventory slot " + index,
                new Vector2(0f, y), new Vector2(width, rowHeight - 2f));
            var icon = Rect(row.transform, "Item model", new Vector2(-width * .5f + 16f, 0f),
                new Vector2(28f, 28f)).AddComponent<Image>();
            icon.sprite = item.Definition.Icon; icon.preserveAspect = true;
            icon.raycastTarget = false;
            // The button takes up to 154 units or 31% of the row. The label takes the rest less 52
            // for the icon and gaps, starting 36 from the left edge.
            float buttonWidth = Mathf.Min(154f, width * .31f);
            float labelWidth = width - buttonWidth - 52f;
            var text = Label(row.transform,
                item.Definition.Name + " ×" + item.Quantity,
                new Vector2(-width * .5f + 36f + labelWidth * .5f, 0f),
                new Vector2(labelWidth, rowHeight - 2f), 16f);
            text.enableAutoSizing = true;
            text.fontSizeMin = 11f;
            text.fontSizeMax = 16f;
            text.enableWordWrapping = false;
            bool itemLocked = slot.IsAddLocked || slot.IsRemovalLocked;
            var sell = CloneButton(row.transform, itemLocked ? "Item busy" :
                "Sell one  $" + SellBackSync.Price(item.ID).ToString("0.##"),
                new Vector2(width * .5f - buttonWidth * .5f, 0f),
                new Vector2(buttonWidth, rowHeight - 5f), () =>
                {
                    // A failed request with an empty reason shows nothing. Clearing the signature
                    // makes the rows rebuild at once to reflect the new inventory.
                    if (!SellBackSync.Request(index, out string reason) && reason.Length > 0)
                        BuilderMod.Instance?.Notify(reason, 4f);
                    _signature = ""; Refresh();
                });
            // The button is disabled while a transaction is pending or the slot is locked.
            sell.GetComponent<Button>().interactable = !busy && !itemLocked;
        }
        if (slots.Length == 0)
        {
            var emptyText = inventory == null
                ? "Your carried furnishings will appear here once the inventory has loaded."
                : "Big John buys the furniture and decorations in his catalogue.\n\n" +
                "Pick up a placed furnishing into an inventory slot, then return here. " +
                "Building kits, cash and production equipment cannot be sold on this screen.";
            // Shown only when no row was built, with a different hint depending on whether the
            // inventory has loaded.
            Label(_rows, emptyText, Vector2.zero, new Vector2(width - 12f,
                Mathf.Min(180f, _rows.rect.height)), 16f);
        }
    }

    private static GameObject Rect(Transform parent, string name,
        Vector2 position, Vector2 size)
    {
        var go = new GameObject(name);
        var rt = go.AddComponent<RectTransform>();
        rt.SetParent(parent, false);
        // Centred anchors and pivot make every position an offset from the parent's centre.
        rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(.5f, .5f);
        rt.anchoredPosition = position;
        rt.sizeDelta = size;
        return go;
    }

    private static TextMeshProUGUI Label(Transform parent, string text,
        Vector2 position, Vector2 size, float fontSize)
    {
        var label = Rect(parent, "Label", position, size)
            .AddComponent<TextMeshProUGUI>();
        // Borrows the font from the shop's store name label.
        label.font = _shop.StoreNameLabel.font;
        label.text = text; label.fontSize = fontSize;
        label.color = new Color(.22f, .24f, .26f);
        label.alignment = TextAlignmentOptions.MidlineLeft;
        label.enableWordWrapping = true;
        label.raycastTarget = false;
        return label;
    }

    private static GameObject CloneButton(Transform parent, string title,
        Vector2 position, Vector2 size, Action click)
    {
        // The cart buy button is cloned so the new button matches the shop's look.
        var button = UnityEngine.Object.Instantiate(_shop.Cart.buyButton, parent);
        var rt = button.GetComponent<RectTransform>();
        rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(.5f, .5f);
        rt.anchoredPosition = position; rt.sizeDelta = size;
        // The copied UITrigger events and the onClick listeners are replaced below, so the clone
        // no longer runs the template's handlers.
        foreach (var trigger in button.GetComponents<UITrigger>())
        {
            trigger.OnTrigger = new UnityEvent();
            trigger.OnRelease = new UnityEvent();
            trigger.enabled = false;
        }
        button.onClick = new Button.ButtonClickedEvent();
        // The Action is converted to a UnityAction so it can be added as a listener.
        button.onClick.AddListener((UnityAction)new Action(() => click()));
        button.interactable = true;
        ShopUiLayout.ButtonColour(button);
        // Both legacy Text and TextMeshPro children are retitled, since the template may use
        // either.
        foreach (var text in button.GetComponentsInChildren<Text>(true))
        {
            text.text = title; text.color = Color.white;
            text.resizeTextForBestFit = true;
            text.resizeTextMinSize = 10; text.resizeTextMaxSize = 17;
        }
        foreach (var text in button.GetComponentsInChildren<TextMeshProUGUI>(true))
        {
            text.text = title; text.color = Color.white;
            text.enableAutoSizing = true;
            text.fontSizeMin = 10f; text.fontSizeMax = 17f;
        }
        button.gameObject.SetActive(true);
        return button.gameObject;
    }
    /// <summary>
    /// Lets outside code request a non-forced reflow.
    /// </summary>
    internal static void Layout() => Reflow();

    internal static void Dispose()
    {
        // References are only dropped here and nothing is destroyed. After this, CreateUi builds a
        // new UI on its next call.
        SellBackSync.Dispose();
        _shop = null;
        _panel = null;
        _back = null;
        _rows = null;
        _header = null;
        _entry = null;
        _status = null;
        _description = null;
        _title = null;
        _signature = "";
        _next = 0f;
        _layoutSize = Vector2.zero;
    }
}
