/*
 * Builds and drives one Unity canvas that hosts every build-mode panel: a drawer on the right edge
 * for choosing pieces, paint finishes and blueprints; small name cards; and a full window with
 * pages for bases, blueprints, the merchant's yard and settings. Every entry method calls Begin,
 * which destroys the previous panel's objects, clears the callbacks that panel left behind, and
 * freezes player look and movement until Close restores them. A panel keeps its live selection in
 * captured locals and registers a refresh delegate that Tick calls again on stock changes, hotkeys
 * and the placement toggle. Tab and page clicks rebuild the whole panel by calling the opening
 * method again, while static fields carry the category, search text, hub page, settings tab and
 * drawer tab across those rebuilds. Dispose closes the menu and destroys the generated textures,
 * the sprites and the canvas.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BaseBuilder;

/// <summary>One in-game surface for building: the palette, picker and settings
/// panels, drawn with the game's UI theme so it looks like a native panel.</summary>
internal sealed class BuilderMenu : IDisposable
{
    /// <summary>
    /// The tallest the drawer asks for. Begin caps it at the screen height minus 36 px, which is an
    /// 18 px margin at the top and bottom, before fitting it between other UI. On a 1080 px tall
    /// canvas that gives min(820, 1044) = 820; on a 720 px one it gives min(820, 684) = 684.
    /// </summary>
    private const float DrawerHeight = 820f;
    /// <summary>
    /// The size of the full window that Hub opens with Frame.Window. The settings, bases,
    /// blueprints and merchant pages all lay themselves out inside it.
    /// </summary>
    internal static readonly Vector2 SettingsSize = new(920, 640);

    /// <summary>
    /// The kind of panel the last Begin opened. DrawerWidth reads it, so a drawer reports its width
    /// and windows or cards report zero.
    /// </summary>
    private Frame _frame;
    /// <summary>
    /// Set by Begin to the panel width plus 30 for every frame kind, but exposed only through
    /// DrawerWidth while a drawer is open. For the 468 px palette this is 498.
    /// </summary>
    private float _drawerWidth;
    /// <summary>
    /// True only while the root exists and is active. Begin activates the root and Close
    /// deactivates it, so Close and Tick both use this to skip their work when nothing is showing.
    /// </summary>
    internal bool Open => _root != null && _root.activeSelf;
    /// <summary>
    /// Zero whenever the menu is closed or the open panel is a window or a card, so callers can
    /// always subtract it without checking the frame themselves.
    /// </summary>
    internal float DrawerWidth => Open && _frame == Frame.Drawer ? _drawerWidth : 0f;
    /// <summary>
    /// The canvas object, made once in the constructor. Every panel is built as a child of it and
    /// destroyed by the next Begin; the root itself lives until Dispose.
    /// </summary>
    private readonly GameObject _root;
    /// <summary>UI uses real screen pixels; this grows it to the device, times Settings' interface size.</summary>
    private readonly CanvasScaler _scaler;
    /// <summary>
    /// Textures and sprites this menu created itself, which Dispose destroys. Wallpaper textures
    /// that come from WallpaperAssets are not added here; only the sprites wrapped around them are.
    /// </summary>
    private readonly List<UnityEngine.Object> _art = [];
    /// <summary>
    /// One sprite per finish, kept across palette rebuilds so that FinishSprite draws each pattern
    /// at most once while its sprite is still alive.
    /// </summary>
    private readonly Dictionary<PaintPattern, Sprite> _finishSprites = [];

    /// <summary>Ours is created at title-screen time, before any scene's fonts exist,
    /// so every control must take its face from somewhere that still has one.</summary>
    private readonly Font _legacyFont;
    /// <summary>
    /// The colour picker. It is made lazily on the first click of the colour wheel and disposed in
    /// Begin, because its host object is destroyed along with the panel it sat in.
    /// </summary>
    private ColourPicker? _picker;
    /// <summary>
    /// The picker's overlay, set only by the paint tab. While it is visible, Tick sends Escape to
    /// _dismissPicker instead of closing the menu, and it holds back the G and number hotkeys.
    /// </summary>
    private GameObject? _pickerOverlay;
    private Action? _dismissPicker;
    /// <summary>
    /// Set only by the build tab. It returns the piece selected right now, so the number keys
    /// handled in Tick pin whatever is highlighted at the moment of the key press.
    /// </summary>
    private Func<PieceKind>? _pinKind;
    /// <summary>
    /// The player's look and move flags, captured in Begin and written back by Close. Begin closes
    /// any open panel before capturing, so these hold the player's real values rather than the
    /// false values this menu sets.
    /// </summary>
    private bool _oldLook;
    private bool _oldMove;
    /// <summary>
    /// The screen size and UI factor last applied by ApplyScale. _scale starts at -1, and Begin
    /// sets _width to -1, so that the next ApplyScale always rescales.
    /// </summary>
    private int _width, _height;
    private float _scale = -1f;
    /// <summary>
    /// The swatch dot colours for the material buttons, indexed by (int)material. There are four
    /// entries, so a BuildStyle value of 4 or more in BuildQuickbar.Styles would index past the
    /// end.
    /// </summary>
    private static readonly Color[] StyleColours =
    [
        new(0.64f, 0.47f, 0.31f), new(0.64f, 0.34f, 0.25f),
        new(0.73f, 0.71f, 0.67f), new(0.55f, 0.59f, 0.62f)
    ];

    // ----------------------------------------------------------------- palette

    private static int _category;
    /// <summary>
    /// These statics outlive every rebuild and every menu instance. They are the build-tab search
    /// text, the hub page (0 bases, 1 blueprints, 2 merchant, any other value settings), the
    /// settings tab (0 display, 1 game, 2 prices) and the drawer tab (0 build, 1 paint, 2
    /// blueprints). The category index just above is static for the same reason.
    /// </summary>
    private static string _search = "";
    private static int _hubPage;
    private static int _settingsPage;
    private static int _drawerTab;
    /// <summary>
    /// The mod's BuildStockVersion as it was when the build list last refreshed. Tick runs the
    /// refresh again whenever the mod reports a different value; -1 makes the first comparison
    /// differ.
    /// </summary>
    private int _paletteStockVersion = -1;
    /// <summary>
    /// _paletteRefresh redraws the open build or paint tab in place and is null for every other
    /// panel, which also turns off the palette hotkeys in Tick. _placementRefresh redraws only the
    /// free-placement switch after G is pressed.
    /// </summary>
    private Action? _paletteRefresh, _placementRefresh;

    /// <summary>
    /// The category filters for the build tab. "All" carries an empty kind array, which refresh
    /// treats as no filter. Each button shows only the first word of its name, so "Doors and
    /// windows" appears as "Doors".
    /// </summary>
    private static readonly (string name, string icon, PieceKind[] kinds)[] Categories =
    [
        ("All", "grid", []),
        ("Structure", "cube", [PieceKind.Foundation, PieceKind.Floor, PieceKind.SupportColumn]),
        ("Walls", "layers", [PieceKind.Wall, PieceKind.HalfWall, PieceKind.GableWall, PieceKind.SlopeWall]),
        ("Doors and windows", "door", [PieceKind.Window, PieceKind.LargeWindow, PieceKind.Doorway, PieceKind.DoubleDoor, PieceKind.GarageDoor]),
        ("Stairs and access", "move", [PieceKind.Stairs, PieceKind.NarrowStairs, PieceKind.EntranceSteps, PieceKind.Driveway, PieceKind.Ramp, PieceKind.StairRailing]),
        ("Roofs", "home", [PieceKind.Roof, PieceKind.FlatRoof, PieceKind.SlopedRoof, PieceKind.HipRoof, PieceKind.RoofRidge, PieceKind.RoofGable]),
        ("Outdoor and more", "truck", [PieceKind.Railing, PieceKind.Fence, PieceKind.GardenPatch, PieceKind.LightSwitch, PieceKind.DeliverySpot]),
    ];

    /// <summary>
    /// Builds the hidden root canvas. Nothing is drawn until an entry method calls Begin and
    /// activates it.
    /// </summary>
    internal BuilderMenu()
    {
        // Taken from any text already alive, so it is never null.
        _legacyFont = UnityEngine.Resources.FindObjectsOfTypeAll<Text>().First(t => t.font != null).font;
        // Ui.Canvas hands back both the root object and its scaler. ApplyScale later feeds the
        // scaler the current screen size and UI factor.
        Ui.Canvas("BaseBuilder selection", 2100, out _root, out _scaler);
        _root.SetActive(false);
    }

    /// <summary>
    /// Runs on every Tick but rescales only when the screen size or the UI factor has changed. For
    /// example, resizing the window from 1920×1080 to 1280×720 triggers one Ui.Scale call, and
    /// later ticks skip it until something changes again.
    /// </summary>
    private void ApplyScale()
    {
        if (UnityEngine.Screen.width == _width && UnityEngine.Screen.height == _height && BuilderUiScale.Factor == _scale) return;
        _width = UnityEngine.Screen.width; _height = UnityEngine.Screen.height; _scale = BuilderUiScale.Factor;
        Ui.Scale(_scaler);
    }

    /// <summary>Clears whatever was shown, then opens a new panel of the given kind
    /// and takes the camera and movement from the player while it is up.</summary>
    private RectTransform Begin(string title, Frame frame, Vector2 size)
    {
        // These callbacks belong to whichever panel was open before. Clearing them means a pending
        // key capture or name submit can't fire into the new panel; this matters most for
        // _keyCapture, which Tick checks before anything else.
        _newBaseName = null;
        _keyCapture = null;
        _pinKind = null;
        _placementRefresh = null;
        // Close runs before the player's flags are captured again below. Without it, _oldLook and
        // _oldMove would record the false values this menu set, and the player would stay frozen
        // after the final Close.
        if (Open) Close();
        // The picker lives inside the old panel, which is about to be destroyed, so it is disposed
        // here. The next paint tab builds a fresh one.
        _picker?.Dispose(); _picker = null;
        _pickerOverlay = null; _dismissPicker = null;
        _paletteRefresh = null;
        // Destroy takes effect only at the end of the frame, so each child is also deactivated to
        // hide it at once. Walking backwards keeps the child indices valid while objects are
        // removed.
        for (int i = _root.transform.childCount - 1; i >= 0; i--)
        {
            var child = _root.transform.GetChild(i);
            child.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(child.gameObject);
        }
        // No real screen width is -1, so this forces ApplyScale to rescale before the new panel is
        // laid out.
        _width = -1;
        ApplyScale();
        // A full-screen shade behind the panel that catches clicks meant for the world behind it.
        // It is lightest for the drawer (0.12 alpha), darker for windows (0.4) and darkest for
        // cards (0.5).
        UnityEngine.UI.Image shade = Ui.Box(_root.transform, "Backdrop",
            new Color(0f, 0f, 0f, frame == Frame.Drawer ? 0.12f : frame == Frame.Card ? 0.5f : 0.4f), 0, true);
        Ui.Fill(shade.rectTransform, 0, 0, 0, 0);
        UnityEngine.UI.Image card = Ui.Box(_root.transform, title, Ui.Window, 14, raycast: true);
        RectTransform panel = card.rectTransform;
        _frame = frame;
        // Computed for every frame kind; DrawerWidth exposes it only while a drawer is open.
        _drawerWidth = size.x + 30f;
        if (frame == Frame.Drawer)
        {
            // Refreshes UiSpace's record of other on-screen UI, then asks it for a clear vertical
            // span in the drawer's column, which runs from width - size.x - 18 to width - 18. The
            // search for the bottom edge is seeded at 30% of the screen height and the search for
            // the top edge at 70%.
            UiSpace.Tick(true);
            float width = Ui.ScreenWidth;
            float height = Ui.ScreenHeight;
            float bottom = UiSpace.Above(width - size.x - 18f, width - 18f, height * .30f, 12f, 18f);
            float top = UiSpace.Below(width - size.x - 18f, width - 18f, height * .70f, 12f, height - 18f);
            // The drawer wants its full height, but never more than the screen allows. For
            // example, with a 700 px tall canvas it gets min(820, 664) = 664.
            float usableDrawerHeight = Math.Min(DrawerHeight, height - 36f);
            // DrawerSpan widens or moves the span so the drawer gets its usable height on screen.
            // When the result differs from the clear span, the drawer will overlap other UI, so a
            // note names up to six of the areas it covers.
            var (fitBottom, fitTop) = UiScaleGeometry.DrawerSpan(bottom, top, height, usableDrawerHeight, 18f);
            if (fitBottom != bottom || fitTop != top)
            {
                // Keeps only the areas, scaled by the current UI factor, that overlap the drawer's
                // x range and the fitted y range. It then takes their distinct names and stops
                // after six.
                var others = UiSpace.Measure(true).Select(a => a.Scaled(Ui.Factor)).Where(a => a.XMin < width - 18f && width - size.x - 18f < a.XMax && a.YMin < fitTop && fitBottom < a.YMax).Select(a => a.Name).Distinct().Take(6);
                BuilderMod.Instance?.Note($"Build menu: other things on screen left it only {top - bottom:F0} of {usableDrawerHeight:F0} needed, so it covers them: " + string.Join(", ", others));
                bottom = fitBottom;
                top = fitTop;
            }
            // The panel is anchored to the right edge and stretched over the full height, then cut
            // down by its offsets. With a 1080 px canvas and top = 950, offsetMax.y = -130, so the
            // top edge sits 130 px below the screen top; the 468 px palette runs from x = -486 to
            // -18 measured from the right edge.
            panel.anchorMin = new Vector2(1, 0);
            panel.anchorMax = new Vector2(1, 1);
            panel.pivot = new Vector2(1, .5f);
            panel.offsetMin = new Vector2(-size.x - 18f, bottom);
            panel.offsetMax = new Vector2(-18f, top - height);
        }
        else Ui.At(panel, new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, size);
        // The root is activated before the player is frozen so that Open is already true; Close
        // checks Open before it restores anything.
        _root.SetActive(true);
        // Freezes the player while the panel is up: movement off, the camera told a UI element
        // named BaseBuilderMenu is active, looking off, and the mouse freed. Close removes the
        // same element name and writes the saved flags back.
        PlayerCamera camera = PlayerSingleton<PlayerCamera>.Instance;
        _oldLook = camera.CanLook;
        _oldMove = PlayerSingleton<PlayerMovement>.Instance._canMove;
        PlayerSingleton<PlayerMovement>.Instance._canMove = false;
        camera.AddActiveUIElement("BaseBuilderMenu");
        camera.SetCanLook(false);
        camera.FreeMouse(true);
        return panel;
    }

    // ------------------------------------------------------------ layout bits

    /// <summary>A region inset from every edge of its parent.</summary>
    private static RectTransform Area(RectTransform parent, string name, float left, float top, float right, float bottom)
    {
        RectTransform r = Ui.Rect(parent, name);
        r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one; r.pivot = new Vector2(.5f, 1);
        r.offsetMin = new Vector2(left, bottom);
        r.offsetMax = new Vector2(-right, -top);
        return r;
    }

    /// <summary>
    /// A band pinned to the parent's top edge, `top` px down and `height` px tall, stretched across
    /// the width minus the left and right insets. With top 62 and height 36, its offsets are y =
    /// -98 to -62.
    /// </summary>
    private static RectTransform Strip(RectTransform parent, string name, float top, float height, float left = 18f, float right = 18f)
    {
        RectTransform r = Ui.Rect(parent, name);
        r.anchorMin = new Vector2(0, 1); r.anchorMax = new Vector2(1, 1); r.pivot = new Vector2(.5f, 1);
        r.offsetMin = new Vector2(left, -top - height);
        r.offsetMax = new Vector2(-right, -top);
        return r;
    }

    /// <summary>
    /// The mirror of Strip, measured up from the parent's bottom edge. With bottom 18 and height
    /// 236, the band covers y = 18 to 254 above that edge.
    /// </summary>
    private static RectTransform Foot(RectTransform parent, string name, float bottom, float height, float left = 18f, float right = 18f)
    {
        RectTransform r = Ui.Rect(parent, name);
        r.anchorMin = new Vector2(0, 0); r.anchorMax = new Vector2(1, 0); r.pivot = new Vector2(.5f, 0);
        r.offsetMin = new Vector2(left, bottom);
        r.offsetMax = new Vector2(-right, bottom + height);
        return r;
    }

    /// <summary>A clipped vertical scroller. Returns its content container.</summary>
    private RectTransform Scroll(RectTransform view, out ScrollRect scroll)
    {
        // Both the clip and the backing are the viewport, so the content is the child.
        view.gameObject.AddComponent<UnityEngine.UI.RectMask2D>();
        // A fully transparent image that still takes raycasts, so wheel and drag input reaches the
        // scroller even between tiles and in empty space.
        var backing = view.gameObject.AddComponent<UnityEngine.UI.Image>();
        backing.color = new Color(0, 0, 0, 0); backing.raycastTarget = true;
        RectTransform content = Ui.Rect(view, "Content");
        // The content starts at zero size, anchored to the top. The caller's ContentSizeFitter or
        // column layout gives it its height, and the scroll range follows from that.
        content.anchorMin = new Vector2(0, 1); content.anchorMax = new Vector2(1, 1); content.pivot = new Vector2(.5f, 1);
        content.anchoredPosition = Vector2.zero; content.sizeDelta = Vector2.zero;
        scroll = view.gameObject.AddComponent<ScrollRect>();
        scroll.viewport = view; scroll.content = content;
        scroll.horizontal = false; scroll.vertical = true;
        // Clamped with no inertia, so the list stops dead at either end. Each wheel step moves it
        // by the sensitivity of 38.
        scroll.inertia = false; scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.scrollSensitivity = 38f;
        // A 5 px track on the right edge, inset 2 px at the top and bottom. The Scrollbar sizes
        // the handle inside it, and AutoHide hides the bar whenever the content fits the view.
        var track = Ui.Box(view, "Scrollbar", new Color(1f, 1f, 1f, 0.04f), 3, raycast: true);
        track.rectTransform.anchorMin = new Vector2(1, 0); track.rectTransform.anchorMax = new Vector2(1, 1); track.rectTransform.pivot = new Vector2(1, .5f);
        track.rectTransform.offsetMin = new Vector2(-5, 2); track.rectTransform.offsetMax = new Vector2(0, -2);
        var handle = Ui.Box(track.transform, "Handle", new Color(1f, 1f, 1f, 0.22f), 3, raycast: false);
        Ui.Fill(handle.rectTransform, 0, 0, 0, 0);
        var bar = track.gameObject.AddComponent<Scrollbar>();
        bar.handleRect = handle.rectTransform; bar.targetGraphic = handle; bar.direction = Scrollbar.Direction.BottomToTop;
        scroll.verticalScrollbar = bar; scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
        return content;
    }

    /// <summary>A paragraph that wraps. Returns the text.</summary>
    private static TextMeshProUGUI Wrap(Transform parent, string name, string text, float size, Color color, float width, TextAlignmentOptions align = TextAlignmentOptions.TopLeft)
    {
        // Word wrap is on and overflow is left open, so long text runs past the rect instead of
        // being cut off. The width comes from the caller.
        TextMeshProUGUI label = Ui.Label(parent, name, text, size, color, false, align);
        label.enableWordWrapping = true;
        label.overflowMode = TextOverflowModes.Overflow;
        Ui.Size(label, width, -1, -1);
        return label;
    }

    /// <summary>
    /// Colours a button as chosen (accent) or not (card). The selected colour copies the normal
    /// one, so the tint after a click matches the button's real state. Labels switch between ink
    /// and text. Child images whose names start with "Icon" are recoloured, but the button's own
    /// background image is skipped.
    /// </summary>
    private static void Tone(Button button, bool selected)
    {
        ColorBlock b = button.colors;
        b.normalColor = selected ? Ui.Accent : Ui.Card;
        b.highlightedColor = selected ? Ui.AccentHover : Ui.CardHover;
        b.selectedColor = b.normalColor;
        button.colors = b;
        foreach (TextMeshProUGUI label in button.GetComponentsInChildren<TextMeshProUGUI>(true)) label.color = selected ? Ui.Ink : Ui.Text;
        foreach (Image icon in button.GetComponentsInChildren<Image>(true))
            if (icon.gameObject != button.gameObject && icon.name.StartsWith("Icon", StringComparison.Ordinal)) icon.color = selected ? Ui.Ink : Ui.Muted;
    }

    /// <summary>
    /// Builds a legacy InputField on a dark rounded box, using _legacyFont so it has a font even
    /// before any scene loads. The text area and the optional placeholder are each inset 12 px left
    /// and right and 2 px top and bottom.
    /// </summary>
    private InputField Input(Transform parent, string id, string text, int limit, string placeholder = "", float height = 38f)
    {
        UnityEngine.UI.Image box = Ui.Box(parent, id, new Color(.05f, .06f, .07f, 1f), 8, raycast: true);
        Ui.Size(box, -1, height, -1);
        InputField field = box.gameObject.AddComponent<InputField>();
        field.targetGraphic = box;
        RectTransform textArea = Ui.Fill(Ui.Rect(box.transform, "Text"), 12, 2, 12, 2);
        Text shown = textArea.gameObject.AddComponent<Text>();
        shown.font = _legacyFont; shown.fontSize = 17; shown.color = Ui.Text; shown.alignment = TextAnchor.MiddleLeft; shown.supportRichText = false;
        // An empty placeholder string means the field gets no placeholder object at all.
        if (placeholder.Length > 0)
        {
            RectTransform holderArea = Ui.Fill(Ui.Rect(box.transform, "Placeholder"), 12, 2, 12, 2);
            Text holder = holderArea.gameObject.AddComponent<Text>();
            holder.font = _legacyFont; holder.fontSize = 17; holder.color = Ui.Faint;
            holder.alignment = TextAnchor.MiddleLeft; holder.text = placeholder; holder.fontStyle = FontStyle.Italic;
            field.placeholder = holder;
        }
        field.textComponent = shown; field.characterLimit = limit; field.text = text;
        field.contentType = InputField.ContentType.Standard; field.lineType = InputField.LineType.SingleLine;
        ColorBlock states = field.colors;
        // Unity multiplies the graphic's colour by these tints, so a highlight above 1 brightens
        // the dark box on hover, while normal leaves it as drawn.
        states.normalColor = Color.white; states.highlightedColor = new Color(1.1f, 1.1f, 1.1f);
        field.colors = states;
        return field;
    }

    /// <summary>
    /// True while an InputField has keyboard focus. Tick checks it so that typing G or a digit into
    /// the search or price fields doesn't toggle placement or pin pieces.
    /// </summary>
    private static bool Typing => EventSystem.current?.currentSelectedGameObject?.GetComponent<InputField>() is { isFocused: true };

    /// <summary>Our own picture of a finish: the game's wallpaper where there is one,
    /// otherwise the pattern drawn in grey on white.</summary>
    private Sprite FinishSprite(PaintPattern finish)
    {
        // Uses the cached sprite unless Unity has since destroyed it; a destroyed object compares
        // equal to null, so the sprite is then drawn again.
        if (_finishSprites.TryGetValue(finish, out var sprite) && sprite != null) return sprite;
        Texture2D art;
        if (WallpaperAssets.IsArtwork(finish)) art = WallpaperAssets.Get(finish);
        else
        {
            // Draws a 64×32 texture. Each pixel is sampled at its centre in units of 32 px, so the
            // texture covers 2 by 1 pattern units; coverage from 0 to 1 blends white toward 40%
            // grey. Pixel (0, 0) is sampled at (0.015625, 0.015625), and the last argument is
            // 1/32, the size of one pixel.
            art = new Texture2D(64, 32, TextureFormat.RGBA32, false);
            _art.Add(art);
            Color[] pixels = new Color[64 * 32];
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 64; x++)
                    pixels[y * 64 + x] = Color.Lerp(Color.white, new Color(.40f, .40f, .40f), PaintDesign.Coverage(finish, (x + .5f) / 32, (y + .5f) / 32, .03125f));
            art.SetPixels(pixels);
            // Uploads the texture without mipmaps and marks it no longer readable, which drops the
            // CPU copy of its pixels.
            art.Apply(false, true);
        }
        // The sprite covers the whole texture with a centred pivot and goes into _art. Dispose
        // destroys it even when the texture under it came from WallpaperAssets.
        sprite = Sprite.Create(art, new Rect(0, 0, art.width, art.height), new Vector2(.5f, .5f));
        _art.Add(sprite);
        _finishSprites[finish] = sprite;
        return sprite;
    }

    /// <summary>The three kinds of panel this menu draws.</summary>
    private enum Frame { Drawer, Window, Card }

    /// <summary>
    /// The submit handler of the open NewBase card. It returns the problem text, or null once the
    /// base was created. Begin clears it, and so does every button that closes the card.
    /// </summary>
    private Func<string, string?>? _newBaseName;
    /// <summary>
    /// Waits for the next key press from a settings row; it receives null when Escape cancels the
    /// wait.
    /// </summary>
    private Action<KeyCode?>? _keyCapture;

    /// <summary>
    /// Every KeyCode value, built once. Distinct drops the values that several enum names share, so
    /// each physical key is tested once per frame.
    /// </summary>
    private static KeyCode[]? _keys;

    /// <summary>
    /// While a capture is waiting, this takes over the whole Tick by returning true, even on frames
    /// with no key press. That way Escape cancels the capture instead of closing the menu, and no
    /// other hotkey fires. The first key pressed that is not None, a mouse button or a joystick
    /// button (judged by name prefix) is handed over, and the capture ends.
    /// </summary>
    private bool CaptureKey()
    {
        if (_keyCapture == null) return false;
        // The callback is copied before the field is cleared, so it can still run even though it
        // may start a new capture or rebuild the page.
        var capturing = _keyCapture;
        if (UnityEngine.Input.GetKeyDown(KeyCode.Escape)) { _keyCapture = null; capturing(null); return true; }
        foreach (KeyCode key in _keys ??= Enum.GetValues<KeyCode>().Distinct().ToArray())
        {
            if (key == KeyCode.None || !UnityEngine.Input.GetKeyDown(key) || key.ToString().StartsWith("Mouse", StringComparison.Ordinal)
                || key.ToString().StartsWith("Joystick", StringComparison.Ordinal)) continue;
            _keyCapture = null; capturing(key); break;
        }
        return true;
    }

    /// <summary>A narrow panel for the short forms, so nothing floats far from the
    /// hint line that names it.</summary>
    private RectTransform CardFrame(string title, string about, float height)
    {
        RectTransform r = Begin(title, Frame.Card, new Vector2(520, height));
        Ui.Fill(Ui.Label(Strip(r, "Title", 22, 30, 24, 24), "Text", title, 21, Ui.Text, true, TextAlignmentOptions.MidlineLeft).rectTransform, 0, 0, 0, 0);
        Ui.Fill(Wrap(Strip(r, "About", 58, 46, 24, 24), "Text", about, 14, Ui.Muted, 472, TextAlignmentOptions.TopLeft).rectTransform, 0, 0, 0, 0);
        return r;
    }

    /// <summary>Two or three buttons sharing one row, so the cancel always sits
    /// where the player reaches for it.</summary>
    private void CardButtons(RectTransform panel, params (string name, string label, Action act, UiTone tone)[] buttons)
    {
        RectTransform row = Foot(panel, "Buttons", 20, 40, 24, 24);
        Ui.Row(row, 10, align: TextAnchor.MiddleRight).childForceExpandWidth = false;
        foreach (var (name, label, act, tone) in buttons) Ui.Button(row, name, label, act, tone, height: 40, width: -1, size: 15f).name = name;
    }

    /// <summary>
    /// Gives the card 46 px more height when a join option is offered. The join button appears only
    /// when both joinName and join are given.
    /// </summary>
    internal void NewBase(string suggestion, Func<string, string> problem, Action<string> create,
        string? joinName, Action? join)
    {
        bool joinable = joinName != null && join != null;
        RectTransform r = CardFrame("Name your new base", "This starts a separate base. To add to one you already have, cancel and build within 8 m of it.", joinable ? 296 : 250);
        InputField input = Input(Strip(r, "Name", 112, 40, 24, 24), "Input", suggestion, 32, "Base name");
        Ui.Fill(input.GetComponent<RectTransform>(), 0, 0, 0, 0);
        TextMeshProUGUI error = Ui.Label(Strip(r, "Error", 158, 22, 24, 24), "Error", "", 13, Ui.Warn, false, TextAlignmentOptions.MidlineLeft);
        Ui.Fill(error.rectTransform, 0, 0, 0, 0);
        // The submit path trims the name and asks `problem`. If there is an issue, it is shown in
        // the red line and returned. Otherwise the handler clears itself, closes the card so the
        // player's controls come back, and only then calls `create`.
        _newBaseName = name => {
            name = name.Trim();
            string? issue = problem(name);
            if (issue != null) { error.text = issue; return issue; }
            _newBaseName = null; Close(); create(name); return null;
        };
        var buttons = new List<(string, string, Action, UiTone)>();
        if (joinable) buttons.Add(("ADD TO " + joinName!.ToUpperInvariant() + " INSTEAD", "Add to " + joinName, () => { _newBaseName = null; Close(); join!(); }, UiTone.Ghost));
        buttons.Add(("CANCEL", "Cancel", () => { _newBaseName = null; Close(); }, UiTone.Secondary));
        // Create goes through _newBaseName, which is null once the card has closed. A late second
        // click therefore does nothing.
        buttons.Add(("DONE", "Create base", () => _newBaseName?.Invoke(input.text), UiTone.Primary));
        CardButtons(r, buttons.ToArray());
        // Focuses the name field so the player can start typing without clicking it first.
        input.ActivateInputField();
    }

    /// <summary>
    /// The same card layout as NewBase. `problem` returning null means the name is accepted; any
    /// other string is shown in red and the card stays open.
    /// </summary>
    internal void NameBlueprint(string suggestion, Func<string, string> problem, Action<string> save)
    {
        RectTransform r = CardFrame("Save as a blueprint", "Saved in UserData/BaseBuilder/Blueprints, so you can share it with friends.", 250);
        InputField input = Input(Strip(r, "Name", 112, 40, 24, 24), "Input", suggestion, 32, "Blueprint name");
        Ui.Fill(input.GetComponent<RectTransform>(), 0, 0, 0, 0);
        TextMeshProUGUI error = Ui.Label(Strip(r, "Error", 158, 22, 24, 24), "Error", "", 13, Ui.Warn, false, TextAlignmentOptions.MidlineLeft);
        Ui.Fill(error.rectTransform, 0, 0, 0, 0);
        // Save closes the card before calling `save`, so the player's look and movement are back
        // in place first.
        CardButtons(r, ("CANCEL", "Cancel", Close, UiTone.Secondary), ("SAVE", "Save", () => {
            string name = input.text.Trim();
            if (problem(name) is { } issue) { error.text = issue; return; }
            Close(); save(name);
        }, UiTone.Primary));
        input.ActivateInputField();
    }

    /// <summary>Asks for a base's name. The name must pass the shared name rules
    /// and, when given, the extra check before it is applied.</summary>
    internal void NameBase(string current, Action<string> apply, Func<string, string?>? problem = null)
    {
        RectTransform r = CardFrame("Name your base", "This name shows in deliveries and when you assign workers.", 250);
        // An empty current name is pre-filled as "My Base", so the field never opens blank.
        InputField input = Input(Strip(r, "Name", 112, 40, 24, 24), "Input", string.IsNullOrEmpty(current) ? "My Base" : current, 32, "Base name");
        Ui.Fill(input.GetComponent<RectTransform>(), 0, 0, 0, 0);
        TextMeshProUGUI error = Ui.Label(Strip(r, "Error", 158, 22, 24, 24), "Error", "", 13, Ui.Warn, false, TextAlignmentOptions.MidlineLeft);
        Ui.Fill(error.rectTransform, 0, 0, 0, 0);
        CardButtons(r, ("CANCEL", "Cancel", Close, UiTone.Secondary), ("DONE", "Done", () => {
            string name = input.text.Trim();
            // The checks run in order and the first failure shows its message: the shared
            // character rule, which an empty trimmed name also fails, then the caller's optional
            // check.
            if (!Rules.ValidName(name) || name.Length == 0) { error.text = "Use letters, numbers, spaces or simple punctuation."; return; }
            if (problem?.Invoke(name) is { } issue) { error.text = issue; return; }
            Close(); apply(name);
        }, UiTone.Primary));
        input.ActivateInputField();
    }

    /// <summary>A tab button, toned to show whether it is the selected one.</summary>
    private Button Tab(Transform parent, string id, string label, string icon, bool selected, Action action)
    {
        Button button = Ui.Button(parent, id, label, action, UiTone.Secondary, icon, height: 34, width: -1, size: 14f);
        button.name = id;
        Tone(button, selected);
        return button;
    }

    /// <summary>The build and paint drawer on the right edge: the piece catalogue
    /// with its kit counts and materials, the paint finishes and colours, and the
    /// blueprints tab.</summary>
    internal void Palette(PieceKind kind, BuildStyle style, PaintPattern pattern, string hex, bool painting, float height,
        Action<PieceKind, BuildStyle, PaintPattern, string, bool, float> choose)
    {
        // The drawer is 468 px wide. The height passed here is ignored, because a drawer takes its
        // height from the screen span that Begin works out.
        RectTransform panel = Begin("Build your base", Frame.Drawer, new Vector2(468, 0));
        var mod = BuilderMod.Instance;
        // Called with true when the drawer opens, and with false by each refresh and by Tick.
        mod?.RefreshBuildShapes(true);
        // These locals hold the live choice. The click handlers below change them, and openTab
        // passes them back into Palette, so switching tabs keeps the piece, material, finish,
        // colour and height.
        PieceKind selectedKind = kind;
        BuildStyle selectedStyle = style;
        // When the drawer opens for building with the Natural (unpainted) pattern, the paint tab
        // starts on Solid instead. Opened for painting, the given pattern is kept as it is,
        // Natural included.
        PaintPattern selectedPattern = painting || pattern != PaintPattern.Natural ? pattern : PaintPattern.Solid;
        string selectedHex = hex;
        float selectedHeight = height;
        // Opening in paint mode always lands on the paint tab. Opening in build mode leaves the
        // blueprints tab in place if that was the last one, but moves off the paint tab.
        if (painting) _drawerTab = 1;
        else if (_drawerTab == 1) _drawerTab = 0;

        // Rebuilds the whole drawer on the chosen tab. Begin inside that call tears this one down.
        void openTab(int page)
        {
            _drawerTab = page;
            Palette(selectedKind, selectedStyle, selectedPattern, selectedHex, page == 1, selectedHeight, choose);
        }

        // Asks the mod for the kits on hand and falls back to the shop catalogue's count when
        // there is no mod.
        uint kitCount(PieceKind piece, BuildStyle material) => mod?.BuildKitCount(piece, material) ?? CommerceCatalog.Count(piece, material, false);

        // Adds the counts of all materials as a long, so several large uint counts can't wrap.
        // Delivery spots count only Timber. For example, 3 timber plus 2 brick floors gives 5.
        long kitTotal(PieceKind piece) => piece != PieceKind.DeliverySpot ? BuildQuickbar.Styles.Sum(m => (long)kitCount(piece, m)) : kitCount(piece, BuildStyle.Timber);

        RectTransform tabs = Strip(panel, "Tabs", 16, 34, 18, 18);
        Ui.Row(tabs, 6, align: TextAnchor.MiddleLeft).childForceExpandWidth = false;
        Tab(tabs, "Build tab", "Build", "hammer", _drawerTab == 0, () => openTab(0));
        Tab(tabs, "Paint tab", "Paint", "brush", _drawerTab == 1, () => openTab(1));
        Tab(tabs, "Blueprints tab", "Blueprints", "blueprint", _drawerTab == 2, () => openTab(2));
        Ui.Size(Ui.Rect(tabs, "Space"), -1, 10, 1);
        // A square close button with an icon and no text.
        Ui.Button(tabs, "CANCEL", "", Close, UiTone.Ghost, "close", height: 34, width: 34, size: 15f).name = "CANCEL";
        // The blueprints tab hands the panel to BlueprintsPage, starting 58 px down below the
        // tabs. Both of its callbacks reopen that tab, and the return skips the build and paint
        // layouts.
        if (_drawerTab == 2) { BlueprintsPage(panel, 58, () => openTab(2), () => openTab(2), 0); return; }

        bool painter = _drawerTab == 1;
        // Assigned in whichever branch is taken. The build refresh reads it later to switch the
        // Build button on or off.
        Button primary = null!;

        if (!painter)
        {
            RectTransform finds = Strip(panel, "Search", 62, 36, 18, 18);
            HorizontalLayoutGroup row = Ui.Row(finds, 6, align: TextAnchor.MiddleLeft);
            row.childForceExpandWidth = false; row.childControlWidth = true;
            InputField field = Input(finds, "Search", _search, 30, "Search pieces", 36);
            Ui.Size(field, -1, 36, 1);
            Button? owned = null, all = null;
            // The Owned and All filters appear only while kits must be bought, or when there is no
            // mod. Their click handlers are attached further down, once the refresh they call
            // exists.
            if (mod?.UsePurchasedKits ?? true)
            {
                owned = Ui.Button(finds, "OWNED", "Owned", () => { }, UiTone.Secondary, height: 36, width: -1, size: 14f);
                owned.name = "OWNED";
                all = Ui.Button(finds, "ALL PIECES", "All", () => { }, UiTone.Secondary, height: 36, width: -1, size: 14f);
                all.name = "ALL PIECES";
            }
            // Groundwork is offered only while ground shaping is on. It closes the menu before the
            // tool starts.
            if (GroundShaper.Enabled) Ui.Button(finds, "GROUNDWORK", "", () => { Close(); BuilderMod.Instance?.BeginGroundwork(); }, UiTone.Secondary, "shovel", height: 36, width: 36, size: 15f).name = "GROUNDWORK";

            RectTransform categoryTabs = Strip(panel, "Categories", 106, 64, 18, 18);
            GridLayoutGroup layout = categoryTabs.gameObject.AddComponent<GridLayoutGroup>();
            layout.cellSize = new Vector2(104, 29); layout.spacing = new Vector2(4, 6);
            layout.constraint = GridLayoutGroup.Constraint.FixedColumnCount; layout.constraintCount = 4;
            List<Button> catButtons = [];
            // `at` is a fresh copy on each pass, so each button keeps its own index. A click
            // stores the static category and refreshes in place rather than rebuilding.
            for (int i = 0; i < Categories.Length; i++) { int at = i; catButtons.Add(Ui.Button(categoryTabs, "Category " + Categories[i].name,
                Categories[i].name.Split(' ')[0], () => { _category = at; _paletteRefresh?.Invoke(); }, UiTone.Secondary, height: 29, width: -1, size: 12f)); }

            // The catalogue: one tile per piece, the game's own preview over its name.
            RectTransform view = Area(panel, "Pieces", 18, 178, 14, 262);
            // The scroller leaves room above for the tabs, search and categories (178 px) and
            // below for the selection box (262 px). Its grid uses 3 columns of 136×116 tiles and
            // grows as tall as its rows.
            RectTransform content = Scroll(view, out ScrollRect scroll);
            GridLayoutGroup grid = content.gameObject.AddComponent<GridLayoutGroup>();
            grid.cellSize = new Vector2(136, 116); grid.spacing = new Vector2(8, 8);
            grid.padding = new RectOffset(0, 8, 0, 4);
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount; grid.constraintCount = 3;
            content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            // One tile per catalogued piece is built once here. refresh then only hides, reorders
            // and relabels them, so tiles are never rebuilt while the drawer stays open.
            Dictionary<PieceKind, (Button button, Image preview, TextMeshProUGUI count, Image mark)> cards = [];
            // Which synthetic tile is chosen: "Basement", "Basement stairs", or empty for a plain
            // piece. It starts from the mod's basement and stairs-down flags, and refresh clears
            // it when it no longer matches the selected piece.
            string extra = kind == PieceKind.Foundation && (mod?.BasementSelected ?? false) ? "Basement"
                : kind == PieceKind.Stairs && (mod?.StairsDownSelected ?? false) ? "Basement stairs" : "";
            foreach (var k in CatalogueOrder.Pieces)
            {
                Image card = Ui.Box(content, "Piece " + k, Ui.Card, 10, false);
                // Choosing a tile clears any synthetic choice and moves the material to one with
                // kits for that piece. If OwnedStyle finds none, the current material stays.
                Button button = Ui.Clickable(card, () => {
                    extra = ""; selectedKind = k;
                    selectedStyle = BuildQuickbar.OwnedStyle(k, selectedStyle, mod?.UsePurchasedKits == false, kitCount) ?? selectedStyle;
                    _paletteRefresh?.Invoke();
                }, Ui.Card, Ui.CardHover, new Color(.11f, .12f, .13f));
                button.name = "Piece " + k;
                Image preview = Ui.Box(card.transform, "Model preview", Color.white, 0, false);
                preview.preserveAspect = true;
                Ui.At(preview.rectTransform, new Vector2(.5f, 1), new Vector2(.5f, 1), new Vector2(0, -8), new Vector2(104, 66));
                Ui.At(Ui.Label(card.transform, "Name", VanillaUi.PieceName(k), 13, Ui.Text, false, TextAlignmentOptions.Center).rectTransform, new Vector2(.5f, 0), new Vector2(.5f, 0), new Vector2(0, 10), new Vector2(126, 22));
                TextMeshProUGUI count = Ui.Label(card.transform, "Count", "", 12, Ui.Muted, true, TextAlignmentOptions.TopRight);
                Ui.Fill(count.rectTransform, 6, 6, 8, 6);
                Image mark = Ui.Outline(card.transform, Ui.Accent, 10);
                mark.enabled = false;
                cards[k] = (button, preview, count, mark);
            }
            List<(string label, PieceKind kind, Button button, Image preview, TextMeshProUGUI count, Image mark)> extraCards = [];
            (string label, PieceKind kind)[] extras = [("Basement", PieceKind.Floor), ("Basement stairs", PieceKind.Stairs)];
            foreach (var (label, baseKind) in extras)
            {
                Image card = Ui.Box(content, "Piece " + label, Ui.Card, 10, false);
                Button button = Ui.Clickable(card, () => {
                    extra = label; selectedKind = baseKind;
                    selectedStyle = BuildQuickbar.OwnedStyle(baseKind, selectedStyle, mod?.UsePurchasedKits == false, kitCount) ?? selectedStyle;
                    _paletteRefresh?.Invoke();
                }, Ui.Card, Ui.CardHover, new Color(.11f, .12f, .13f));
                button.name = "Piece " + label;
                Image preview = Ui.Box(card.transform, "Model preview", Color.white, 0, false);
                preview.preserveAspect = true;
                Ui.At(preview.rectTransform, new Vector2(.5f, 1), new Vector2(.5f, 1), new Vector2(0, -8), new Vector2(104, 66));
                Ui.At(Ui.Label(card.transform, "Name", label, 13, Ui.Text, false, TextAlignmentOptions.Center).rectTransform, new Vector2(.5f, 0), new Vector2(.5f, 0), new Vector2(0, 10), new Vector2(126, 22));
                TextMeshProUGUI count = Ui.Label(card.transform, "Count", "", 12, Ui.Muted, true, TextAlignmentOptions.TopRight);
                Ui.Fill(count.rectTransform, 6, 6, 8, 6);
                Image mark = Ui.Outline(card.transform, Ui.Accent, 10);
                mark.enabled = false;
                extraCards.Add((label, baseKind, button, preview, count, mark));
            }
            // Drawn over the scroller and shown only when no piece is visible at all. Filters that
            // merely hide every tile leave it off.
            TextMeshProUGUI empty = Wrap(view, "Empty", "No building kits yet. Order them on your phone from Big John's, or visit his yard (it's on your map). Choose All to browse every piece.", 15, Ui.Muted, 400, TextAlignmentOptions.Center);
            Ui.At(empty.rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(400, 90));

            // The selection: its name, its kit count, its material, and what the
            // click will do. The last line changes with the piece, not the job.
            RectTransform selected = Foot(panel, "Selected", 18, 236, 18, 18);
            Ui.Fill(Ui.Box(selected, "Back", new Color(1, 1, 1, .035f), 12, false).rectTransform, 0, 0, 0, 0);
            RectTransform heading = Strip(selected, "Name", 12, 26, 14, 14);
            TextMeshProUGUI title = Ui.Label(heading, "Title", "", 18, Ui.Text, true, TextAlignmentOptions.MidlineLeft);
            // The title keeps 150 px clear on its right, and the kit count starts 200 px from the
            // left, so the two share the one heading line.
            Ui.Fill(title.rectTransform, 0, 0, 150, 0);
            TextMeshProUGUI kits = Ui.Label(heading, "Kits", "", 13, Ui.Muted, false, TextAlignmentOptions.MidlineRight);
            Ui.Fill(kits.rectTransform, 200, 0, 0, 0);

            RectTransform materialArea = Strip(selected, "Materials", 46, 34, 14, 14);
            // Four 98×32 cells, one per material in BuildQuickbar.Styles. The label added last is
            // the last text in its button, and refresh relies on that to rewrite it with a kit
            // count.
            GridLayoutGroup mats = materialArea.gameObject.AddComponent<GridLayoutGroup>();
            mats.cellSize = new Vector2(98, 32); mats.spacing = new Vector2(6, 0);
            mats.constraint = GridLayoutGroup.Constraint.FixedColumnCount; mats.constraintCount = 4;
            Dictionary<BuildStyle, Button> materials = [];
            foreach (var material in BuildQuickbar.Styles)
            {
                var materialButton = Ui.Button(materialArea, VanillaUi.MaterialName(material), "", () => { selectedStyle = material; _paletteRefresh?.Invoke(); },
                    UiTone.Secondary, height: 32, width: -1, size: 13f);
                materialButton.name = VanillaUi.MaterialName(material);
                Image swatch = Ui.Box(materialButton.transform, "Swatch", StyleColours[(int)material], 0, false);
                swatch.sprite = Ui.Circle(); Ui.Size(swatch, 12, 12, -1); swatch.transform.SetAsFirstSibling();
                Ui.Size(Ui.Label(materialButton.transform, "Label", Short(material, selectedKind), 13, Ui.Text, false, TextAlignmentOptions.MidlineLeft), -1, 32, -1);
                materials[material] = materialButton;
            }

            // Only the first floor has a height; later storeys pick up from whatever
            // piece they are aimed at, so the setting would do nothing for them.
            RectTransform heightRow = Strip(selected, "Foundation height", 88, 32, 14, 14);
            Ui.Row(heightRow, 8, align: TextAnchor.MiddleLeft).childForceExpandWidth = false;
            TextMeshProUGUI heightText = Ui.Label(heightRow, "Height", "", 14, Ui.Text, false, TextAlignmentOptions.MidlineLeft);
            Ui.Size(heightText, -1, 30, 1);
            Ui.Button(heightRow, "Lower foundation", "", () => {
                // Steps of 0.25 m between 0.05 and 8. From 0.25, one step down gives max(0.05, 0)
                // = 0.05; from 7.9, one step up gives 8.
                selectedHeight = Math.Max(.05f, selectedHeight - .25f);
                _paletteRefresh?.Invoke();
            }, UiTone.Secondary, "minus", height: 30, width: 30, size: 15f).name = "Lower foundation";
            Ui.Button(heightRow, "Raise foundation", "", () => {
                selectedHeight = Math.Min(8, selectedHeight + .25f);
                _paletteRefresh?.Invoke();
            }, UiTone.Secondary, "plus", height: 30, width: 30, size: 15f).name = "Raise foundation";
            TextMeshProUGUI tip = Wrap(Strip(selected, "Tip", 88, 40, 14, 14), "Text", "", 13, Ui.Muted, 410, TextAlignmentOptions.TopLeft);
            Ui.Fill(tip.rectTransform, 0, 0, 0, 0);
            // The keyboard hint under the height row, shown only for foundations.
            TextMeshProUGUI footTip = Wrap(Strip(selected, "Foundation tip", 123, 20, 14, 14), "Text", "PgUp/PgDn: height · Shift: 5 cm steps · Alt: separate base", 13, Ui.Muted, 410, TextAlignmentOptions.TopLeft);
            Ui.Fill(footTip.rectTransform, 0, 0, 0, 0);
            RectTransform modeRow = Strip(selected, "Placement", 148, 30, 14, 14);
            Ui.Row(modeRow, 10, align: TextAnchor.MiddleLeft).childForceExpandWidth = false;
            Button? placement = null;
            // Destroys and rebuilds the switch so it always shows the mod's current free-placement
            // flag. Clicking it toggles the mode and then redraws itself, and Tick uses the same
            // routine after G.
            void showPlacementMode()
            {
                for (int i = modeRow.childCount - 1; i >= 0; i--) { var g = modeRow.GetChild(i).gameObject; g.SetActive(false); UnityEngine.Object.Destroy(g); }
                placement = Ui.Switch(modeRow, "Placement mode", mod?.FreeBasePosition ?? false, () => { mod?.TogglePlacementMode(); showPlacementMode(); }, true);
                placement.name = "Placement mode";
                Ui.Size(Ui.Label(modeRow, "Label", "Free placement", 14, Ui.Text, false, TextAlignmentOptions.MidlineLeft), -1, 24, -1);
                Ui.Key(modeRow, "G", 12f);
            }
            showPlacementMode();
            _placementRefresh = showPlacementMode;

            RectTransform actions = Foot(selected, "Actions", 12, 40, 14, 14);
            Ui.Row(actions, 8, align: TextAnchor.MiddleRight).childForceExpandWidth = false;
            // Pins the selection to the hotbar slot that holds the mod's current kind, or to slot
            // 0 when that kind isn't on the hotbar. The slot is shown as (slot + 1) % 10, so slot
            // 0 reads 1 and slot 9 reads 0, matching the number keys.
            Button pin = Ui.Button(actions, "Pin", "Pin to hotbar", () => {
                int slot = Math.Max(0, BuildHotbar.IndexOf(mod?.SelectedKind ?? selectedKind));
                BuildHotbar.Pin(slot, selectedKind);
                mod?.Notify($"Pinned {VanillaUi.PieceName(selectedKind).ToLowerInvariant()} to slot {(slot + 1) % 10}. Press 1 to 0 here to pick a slot.", 4f);
                _paletteRefresh?.Invoke();
            }, UiTone.Secondary, "pin", height: 40, width: -1, size: 14f);
            // Build does nothing while kits are required and none of this piece and material are
            // left. Otherwise it closes first, hands back the choice as an unpainted build at the
            // chosen height, and then sets the basement flag from `extra`.
            primary = Ui.Button(actions, "PLACE PIECE", "Build", () => {
                if ((mod?.UsePurchasedKits ?? true) && kitCount(selectedKind, selectedStyle) == 0) return;
                Close(); choose(selectedKind, selectedStyle, PaintPattern.Natural, selectedHex, false, selectedHeight);
                mod?.SetBasement(extra.Length > 0);
            }, UiTone.Primary, "hammer", height: 40, width: 150, size: 15f);

            // The search text is kept in the static field, so it is still there the next time the
            // drawer opens.
            field.onValueChanged.AddListener(new Action<string>(text => { _search = text; _paletteRefresh?.Invoke(); }));
            // Owned and All write the mod's show-all flag and refresh. Without a mod, they only
            // refresh.
            if (owned != null) owned.onClick.AddListener(new Action(() => { if (mod != null) mod.ShowAllBuildPieces = false; _paletteRefresh?.Invoke(); }));
            if (all != null) all.onClick.AddListener(new Action(() => { if (mod != null) mod.ShowAllBuildPieces = true; _paletteRefresh?.Invoke(); }));
            // The visible set from the last refresh. The list scrolls back to the top only when
            // that set changes, not on every count update.
            PieceKind[] lastVisible = [];
            // Lets the number keys in Tick pin whatever piece is selected at the moment of the
            // press.
            _pinKind = () => selectedKind;

            void refresh()
            {
                mod?.RefreshBuildShapes(false);
                bool unlimited = mod?.UsePurchasedKits == false;
                bool everything = mod?.ShowAllBuildPieces ?? false;
                // The mod's visible list is used when it has one. Otherwise the list is worked out
                // here from the show-all flag, creative mode and the kit counts.
                PieceKind[] visible = mod?.VisibleBuildShapes ?? BuildQuickbar.VisibleShapes(everything, unlimited, kitCount);
                // If the selected piece dropped out of view, the first visible one takes over. An
                // empty list keeps the old selection.
                if (visible.Length > 0 && !visible.Contains(selectedKind)) selectedKind = visible[0];
                // A synthetic choice survives only while its tile's base kind is still the
                // selected piece.
                if (extra.Length > 0 && extraCards.All(x => x.label != extra || x.kind != selectedKind))
                    extra = "";
                // Follow the stock that is there, so the grid never shows a missing colour.
                if (!everything) selectedStyle = BuildQuickbar.OwnedStyle(selectedKind, selectedStyle, unlimited, kitCount) ?? selectedStyle;
                // The static index is clamped before use, so a value left out of range still picks
                // a real category.
                var cat = Categories[Math.Clamp(_category, 0, Categories.Length - 1)].kinds;
                string search = _search.Trim();
                int shown = 0;
                // Matching tiles are moved to sibling index 0, 1, 2 and so on in catalogue order,
                // and hidden tiles fall behind them. With three matches, they take indices 0 to 2
                // and `shown` ends at 3.
                foreach (var p in CatalogueOrder.Pieces)
                {
                    var (cardButton, cardPreview, cardCount, cardMark) = cards[p];
                    bool on = visible.Contains(p) && (cat.Length == 0 || cat.Contains(p)) && (search.Length == 0 || VanillaUi.PieceName(p).Contains(search, StringComparison.OrdinalIgnoreCase));
                    cardButton.gameObject.SetActive(on);
                    if (!on) continue;
                    cardButton.transform.SetSiblingIndex(shown++);
                    // Each tile previews the selected material while every piece is shown, and
                    // otherwise a material the player owns for that piece. The icon changes only
                    // when the catalogue has that item, and the image is hidden while it has no
                    // sprite.
                    var s = everything ? selectedStyle : BuildQuickbar.OwnedStyle(p, selectedStyle, unlimited, kitCount) ?? selectedStyle;
                    if (CommerceCatalog.Definitions.TryGetValue(CommerceCatalog.ItemId(p, s), out var def))
                        cardPreview.sprite = def.Icon;
                    cardPreview.enabled = cardPreview.sprite != null;
                    // The count is blank in creative mode. A pinned piece gains its slot, so 12
                    // kits pinned at index 3 reads "12  · 4", and in creative it reads "· 4".
                    cardCount.text = unlimited ? "" : kitTotal(p).ToString();
                    // A plain tile is outlined only when it is selected and no synthetic tile is
                    // chosen.
                    cardMark.enabled = p == selectedKind && extra.Length == 0;
                    int pinned = BuildHotbar.IndexOf(p);
                    if (pinned >= 0) cardCount.text = (unlimited ? "" : cardCount.text + "  ") + $"· {(pinned + 1) % 10}";
                }
                bool extraShown = false;
                foreach (var (label, baseKind, extraButton, extraPreview, extraCount, extraMark) in extraCards)
                {
                    bool on = visible.Contains(baseKind) && (cat.Length == 0 || cat.Contains(baseKind)) && (search.Length == 0 || label.Contains(search, StringComparison.OrdinalIgnoreCase));
                    extraButton.gameObject.SetActive(on);
                    extraMark.enabled = on && extra == label;
                    if (!on) continue;
                    extraShown = true;
                    var plain = cards[baseKind].button;
                    // A synthetic tile is placed straight after its base tile when that tile is
                    // shown. Otherwise it takes the next free slot.
                    extraButton.transform.SetSiblingIndex(plain.gameObject.activeSelf ? plain.transform.GetSiblingIndex() + 1 : shown++);
                    var extraStyle = everything ? selectedStyle : BuildQuickbar.OwnedStyle(baseKind, selectedStyle, unlimited, kitCount) ?? selectedStyle;
                    extraPreview.sprite = CommerceCatalog.Definitions.TryGetValue(CommerceCatalog.ItemId(baseKind, extraStyle), out var def) ? def.Icon : null;
                    extraPreview.enabled = extraPreview.sprite != null;
                    extraCount.text = unlimited ? "" : kitTotal(baseKind).ToString();
                }
                bool any = shown > 0 || extraShown;
                // Hides the grid when nothing matches the filters. The "no kits" text appears only
                // when nothing is visible at all.
                view.gameObject.GetComponent<ScrollRect>().content.gameObject.SetActive(any);
                empty.gameObject.SetActive(visible.Length == 0);
                // The scroll goes back to the top only when the set of visible pieces has changed.
                if (!lastVisible.SequenceEqual(visible)) { scroll.StopMovement(); scroll.verticalNormalizedPosition = 1f; lastVisible = visible; }
                for (int i = 0; i < catButtons.Count; i++) Tone(catButtons[i], i == _category);
                if (owned != null) Tone(owned, !everything);
                if (all != null) Tone(all, everything);
                // A delivery spot is titled "Delivery bay", and a synthetic tile shows its label
                // and the short material. Anything else reads as the material name followed by the
                // piece name in lower case.
                title.text = selectedKind == PieceKind.DeliverySpot ? "Delivery bay" : extra.Length > 0 ? extra + " · " + Short(selectedStyle, selectedKind) : VanillaUi.MaterialName(selectedStyle, selectedKind) + " " + VanillaUi.PieceName(selectedKind).ToLowerInvariant();
                uint stock = kitCount(selectedKind, selectedStyle);
                // "Creative: free" in creative mode, "No kits" in warning colour when none are
                // left, otherwise "N kits".
                kits.text = unlimited ? "Creative: free" : stock == 0 ? "No kits" : stock + " kits";
                kits.color = !unlimited && stock == 0 ? Ui.Warn : Ui.Muted;
                foreach (var (material, styleButton) in materials)
                {
                    uint have = kitCount(selectedKind, material);
                    Tone(styleButton, material == selectedStyle);
                    // A material is clickable when something is visible, the piece isn't a
                    // delivery spot, and either kits are free, every piece is being shown, or at
                    // least one kit of it is on hand.
                    styleButton.interactable = visible.Length != 0 && selectedKind != PieceKind.DeliverySpot && (unlimited || everything || have > 0);
                    // Rewrites the material's label with its kit count, as in "Wood · 3", or just
                    // "Wood" in creative mode.
                    styleButton.GetComponentsInChildren<TextMeshProUGUI>(true).Last().text = Short(material, selectedKind) + (unlimited ? "" : " · " + have);
                }
                bool foundation = selectedKind == PieceKind.Foundation;
                heightRow.gameObject.SetActive(foundation);
                tip.transform.parent.gameObject.SetActive(!foundation);
                footTip.transform.parent.gameObject.SetActive(foundation);
                heightText.text = $"Starting height   {selectedHeight:0.00} m";
                tip.text = extra == "Basement" ? "Aim at a ground floor and click to dig a room under it. Dig two side by side, then add Basement stairs." :
                    extra.Length > 0 ? "Aim at a floor tile over your basement. The stairs replace it and lead down into the room beside it." :
                    selectedKind == PieceKind.DeliverySpot ? "Place on clear ground near your base, then give it a name." :
                    selectedKind == PieceKind.EntranceSteps ? "Point the top step at a ground-floor foundation or floor." :
                    selectedKind == PieceKind.Driveway ? "Point the top at a ground floor up to 1.5 m up. Over 0.75 m it's 8 m long." :
                    selectedKind == PieceKind.Floor ? "Snaps onto your base. Alt starts a separate base." :
                    "Walls and stairs snap to floors. Put upper landings beside stairs.";
                // Building needs a visible piece and, unless kits are free, at least one kit of
                // the chosen piece and material.
                bool canBuild = visible.Length != 0 && (unlimited || stock > 0);
                primary.interactable = canBuild;
                Ui.Relabel(primary, canBuild ? "Build" : "No kits");
                int hot = BuildHotbar.IndexOf(selectedKind);
                // The pin button shows the slot the piece already holds, numbered the same way as
                // the keys.
                Ui.Relabel(pin, hot >= 0 ? $"On hotbar · {(hot + 1) % 10}" : "Pin to hotbar");
                // Records the stock version this refresh used, so Tick redraws only after the
                // mod's stock changes again.
                _paletteStockVersion = mod?.BuildStockVersion ?? -1;
            }

            // Registered before the first run, so Tick, the search field and every click can
            // redraw this tab.
            _paletteRefresh = refresh;
            refresh();
            return;
        }

        // Paint mode shares the frame, with its own middle and action area.
        RectTransform tools = Strip(panel, "Paint tools", 62, 32, 18, 18);
        Ui.Row(tools, 6, align: TextAnchor.MiddleLeft).childForceExpandWidth = false;
        RectTransform presetBar = Strip(panel, "Quick looks", 100, 30, 18, 18);
        Ui.Row(presetBar, 4, align: TextAnchor.MiddleLeft).childForceExpandWidth = false;
        Ui.Label(presetBar, "Title", "Quick looks", 12, Ui.Faint, false, TextAlignmentOptions.MidlineLeft);
        Button surface = null!;
        // Switches what gets painted between trim and the clicked face, and relabels only this
        // button, without a full refresh.
        surface = Ui.Button(tools, "SURFACE", "", () => {
            if (mod != null) mod.SelectedFace = mod.SelectedFace == PaintFace.Trim ? PaintFace.Whole : PaintFace.Trim;
            Ui.Relabel(surface, mod?.SelectedFace == PaintFace.Trim ? "Surface: trim" : "Surface: clicked face");
        }, UiTone.Secondary, "layers", height: 32, width: -1, size: 13f);
        surface.name = "SURFACE";
        Ui.Label(surface.transform, "Label", mod?.SelectedFace == PaintFace.Trim ? "Surface: trim" : "Surface: clicked face", 13, Ui.Text, false, TextAlignmentOptions.MidlineLeft);
        (string name, PaintPattern pattern, string colour)[] presets =
        [
            ("Warm loft", PaintPattern.Panels, "C5A680"), ("Coastal", PaintPattern.Pinstripe, "A4C9CE"),
            ("Classic", PaintPattern.Deco, "C7B58F"), ("Garden", PaintPattern.Floral, "73827B"),
        ];
        // Each quick look sets a finish and a colour together, then refreshes. A preset colour
        // that isn't one of the swatches outlines no swatch.
        foreach (var (presetName, look, colour) in presets)
        {
            Ui.Button(presetBar, "Preset " + presetName, presetName, () => {
                selectedPattern = look; selectedHex = colour; _paletteRefresh?.Invoke();
            }, UiTone.Ghost, height: 32, width: -1, size: 13f);
        }

        // The finish catalogue belongs to the whole selection, so it and the
        // colour exist once rather than once per piece.
        int swatchRows = (VanillaUi.Colours.Length + 5) / 6;
        // Six swatches per row, so the row count is the colour count divided by six and rounded
        // up. For example, 20 colours give 4 rows and 208 px, a colour box of 30 + 208 + 8 + 34 =
        // 280, and a finish area that stops 96 + 280 + 10 = 386 px above the bottom.
        float swatchHeight = swatchRows * 52;
        float colourBarHeight = 30 + swatchHeight + 8 + 34;
        RectTransform finishes = Area(panel, "Finishes", 18, 138, 14, 96 + colourBarHeight + 10);
        RectTransform finishContent = Scroll(finishes, out _);
        GridLayoutGroup finishGrid = finishContent.gameObject.AddComponent<GridLayoutGroup>();
        finishGrid.cellSize = new Vector2(100, 74); finishGrid.spacing = new Vector2(6, 6);
        finishGrid.padding = new RectOffset(0, 8, 0, 4);
        finishGrid.constraint = GridLayoutGroup.Constraint.FixedColumnCount; finishGrid.constraintCount = 4;
        finishContent.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        Dictionary<PaintPattern, (Button button, Image preview, Image mark)> finishCards = [];
        // One tile for every PaintPattern value, Natural included, each with its preview from
        // FinishSprite. The grid uses 4 columns of 100×74.
        foreach (PaintPattern finish in Enum.GetValues<PaintPattern>())
        {
            Image card = Ui.Box(finishContent, VanillaUi.FinishName(finish), Ui.Card, 9, false);
            Button button = Ui.Clickable(card, () => { selectedPattern = finish; _paletteRefresh?.Invoke(); }, Ui.Card, Ui.CardHover, new Color(.11f, .12f, .13f));
            button.name = VanillaUi.FinishName(finish);
            Image preview = Ui.Box(card.transform, "Finish preview", Color.white, 0, false);
            preview.sprite = FinishSprite(finish);
            Ui.At(preview.rectTransform, new Vector2(.5f, 1), new Vector2(.5f, 1), new Vector2(0, -8), new Vector2(84, 34));
            Ui.At(Ui.Label(card.transform, "Name", VanillaUi.FinishName(finish), 12, Ui.Text, false, TextAlignmentOptions.Center).rectTransform, new Vector2(.5f, 0), new Vector2(.5f, 0), new Vector2(0, 6), new Vector2(96, 22));
            Image mark = Ui.Outline(card.transform, Ui.Accent, 9);
            mark.enabled = false;
            finishCards[finish] = (button, preview, mark);
        }

        // The colour is offered only where it means something: a finish with no
        // tone of its own. Otherwise the box steps away.
        RectTransform colourBox = Foot(panel, "Colours", 96, colourBarHeight, 18, 18);
        // The colour box sits 96 px above the bottom, over the 64 px action strip and its 18 px
        // margin, and stacks its title, swatches and custom row inside.
        TextMeshProUGUI colourTitle = Ui.Label(Strip(colourBox, "Title", 0, 24, 0, 0), "Text", "", 15, Ui.Text, true, TextAlignmentOptions.MidlineLeft);
        Ui.Fill(colourTitle.rectTransform, 0, 0, 0, 0);
        RectTransform swatches = Strip(colourBox, "Swatches", 30, swatchHeight, 0, 0);
        GridLayoutGroup colourGrid = swatches.gameObject.AddComponent<GridLayoutGroup>();
        colourGrid.cellSize = new Vector2(66, 44); colourGrid.spacing = new Vector2(5, 8);
        colourGrid.constraint = GridLayoutGroup.Constraint.FixedColumnCount; colourGrid.constraintCount = 6;
        Dictionary<string, Image> outlines = [];
        // Each hex is parsed with a leading "#". A swatch brightens by 1.12× on hover and darkens
        // to 0.85× when pressed. Outlines are kept by hex, so refresh can mark the chosen one.
        foreach (var (swatchHex, _) in VanillaUi.Colours)
        {
            ColorUtility.TryParseHtmlString("#" + swatchHex, out Color tone);
            Image box = Ui.Box(swatches, "Colour " + swatchHex, tone, 8, false);
            Ui.Clickable(box, () => { selectedHex = swatchHex; _paletteRefresh?.Invoke(); }, tone, tone * 1.12f, tone * .85f).name = "Colour " + swatchHex;
            Image mark = Ui.Outline(box.transform, Color.white, 8);
            mark.enabled = false;
            outlines[swatchHex] = mark;
        }
        RectTransform customRow = Strip(colourBox, "Custom", 30 + swatchHeight + 8, 34, 0, 0);
        Ui.Row(customRow, 8, align: TextAnchor.MiddleLeft).childForceExpandWidth = false;
        // Its click handler is attached below, once the overlay it opens exists.
        Button wheel = Ui.Button(customRow, "COLOUR WHEEL", "Custom colour", () => { }, UiTone.Secondary, "dropper", height: 34, width: -1, size: 13f);
        wheel.name = "COLOUR WHEEL";

        // The bottom strip: a one-line summary above a 40 px row of actions.
        RectTransform foot = Foot(panel, "Paint action", 18, 64, 18, 18);
        TextMeshProUGUI summary = Wrap(Strip(foot, "Summary", 0, 22, 0, 0), "Text", "", 13, Ui.Muted, 420, TextAlignmentOptions.TopLeft);
        Ui.Fill(summary.rectTransform, 0, 0, 0, 0);
        RectTransform paintActions = Foot(foot, "Actions", 0, 40, 0, 0);
        Ui.Row(paintActions, 8, align: TextAnchor.MiddleRight).childForceExpandWidth = false;
        // Choosing Remove paint selects the Natural finish. The paint is only removed when the
        // player then presses Paint.
        Button natural = Ui.Button(paintActions, "Unpainted", "Remove paint", () => {
            selectedPattern = PaintPattern.Natural;
            _paletteRefresh?.Invoke();
        }, UiTone.Ghost, height: 40, width: -1, size: 14f);
        natural.name = "Unpainted button";
        // Closes first, then hands back the whole selection with painting set to true.
        primary = Ui.Button(paintActions, "PAINT PIECES", "Paint", () => {
            Close();
            choose(selectedKind, selectedStyle, selectedPattern, selectedHex, true, selectedHeight);
        }, UiTone.Primary, "brush", height: 40, width: 150, size: 15f);

        // The colour wheel opens as its own centred box, shown only while it is in
        // use, because inside the narrow paint column it was squeezed into one third
        // of its own width.
        Image shield = Ui.Box(panel, "Picker input shield", new Color(0f, 0f, 0f, .55f), 14, true);
        // A dark layer over the drawer that takes clicks, so nothing under the picker can be
        // pressed while it is open. It and the overlay start hidden.
        Ui.Fill(shield.rectTransform, 0, 0, 0, 0);
        shield.gameObject.SetActive(false);
        // A 432×460 box centred on the drawer, holding the picker, a preview swatch, a hint and
        // the confirm button.
        Image overlay = Ui.Box(panel, "Colour picker overlay", Ui.Window, 14, true);
        Ui.At(overlay.rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(432, 460));
        Ui.At(Ui.Label(overlay.transform, "Title", "Custom colour", 19, Ui.Text, true, TextAlignmentOptions.Center).rectTransform, new Vector2(.5f, 1), new Vector2(.5f, 1), new Vector2(0, -18), new Vector2(400, 28));
        RectTransform host = Ui.At(Ui.Rect(overlay.transform, "Picker"), new Vector2(.5f, 1), new Vector2(.5f, 1), new Vector2(0, -60), new Vector2(230, 230));
        Image chosen = Ui.Box(overlay.transform, "Selected colour", Color.white, 8, false);
        Ui.At(chosen.rectTransform, new Vector2(.5f, 0), new Vector2(.5f, 0), new Vector2(-70, 96), new Vector2(120, 44));
        Ui.At(Wrap(overlay.transform, "Hint", "Pick a hue on the ring, drag inside for the shade. It's saved with each piece you paint.", 13, Ui.Muted, 180, TextAlignmentOptions.TopLeft).rectTransform, new Vector2(.5f, 0), new Vector2(0, 0), new Vector2(0, 92), new Vector2(190, 72));
        // Confirms through _dismissPicker, the same path Escape takes in Tick.
        Button done = Ui.Button(overlay.transform, "USE COLOUR", "Use colour", () => _dismissPicker?.Invoke(), UiTone.Primary, "check", height: 40, width: 200, size: 15f);
        done.name = "USE COLOUR";
        Ui.At(done.GetComponent<RectTransform>(), new Vector2(.5f, 0), new Vector2(.5f, 0), new Vector2(0, 26), new Vector2(200, 40));
        overlay.gameObject.SetActive(false);
        _pickerOverlay = overlay.gameObject;
        // Each opening syncs the picker and the preview to the current colour. It then moves first
        // the shield and then the overlay to the end of the drawer's children, so they draw above
        // everything, overlay on top.
        wheel.onClick.AddListener(new Action(() => {
            // The picker is built once inside the fixed overlay, so the wheel is never clipped.
            _picker ??= new ColourPicker(host, selectedHex, c => {
                selectedHex = c;
                ColorUtility.TryParseHtmlString("#" + c, out Color picked);
                chosen.color = picked;
            });
            _picker.SetColour(selectedHex);
            ColorUtility.TryParseHtmlString("#" + selectedHex, out Color tone);
            chosen.color = tone;
            shield.gameObject.SetActive(true);
            shield.transform.SetAsLastSibling();
            overlay.gameObject.SetActive(true);
            overlay.transform.SetAsLastSibling();
        }));
        // Hiding the picker refreshes the tab, so tile tints, outlines and the summary pick up the
        // new colour in one pass.
        _dismissPicker = () => {
            overlay.gameObject.SetActive(false);
            shield.gameObject.SetActive(false);
            _paletteRefresh?.Invoke();
        };

        void refreshPaint()
        {
            foreach (var (p, (_, pv, mk)) in finishCards)
            {
                mk.enabled = p == selectedPattern;
                ColorUtility.TryParseHtmlString("#" + selectedHex, out Color c);
                // Wallpaper artwork and the Natural finish keep their own colours, so their
                // previews stay white. Every other finish is tinted with the chosen colour.
                pv.color = WallpaperAssets.IsArtwork(p) || p == PaintPattern.Natural ? Color.white : c;
            }
            // The hex comparison ignores case. A colour that isn't among the swatches lights no
            // outline.
            foreach (var (outlineHex, outline) in outlines) outline.enabled = string.Equals(outlineHex, selectedHex, StringComparison.OrdinalIgnoreCase);
            // A colour matters only for a painted finish without artwork of its own. For Natural
            // and the wallpapers, the colour box is hidden.
            bool custom = selectedPattern != PaintPattern.Natural && !WallpaperAssets.IsArtwork(selectedPattern);
            colourBox.gameObject.SetActive(custom);
            colourTitle.text = "Colour  ·  " + VanillaUi.ColourName(selectedHex);
            summary.text = selectedPattern == PaintPattern.Natural
                ? "Puts back the original material. Doors and glass keep their own finish."
                : VanillaUi.FinishName(selectedPattern) + (custom ? "  ·  " + VanillaUi.ColourName(selectedHex) : "") + "  ·  doors and glass stay as they are";
            Tone(natural, selectedPattern == PaintPattern.Natural);
        }

        _paletteRefresh = refreshPaint;
        refreshPaint();
    }

    /// <summary>The saved list and one loaded blueprint, with the kits it needs
    /// and the actions for it.</summary>
    private void BlueprintsPage(RectTransform panel, float top, Action back, Action refresh,
        int selected = 0)
    {
        var mod = BuilderMod.Instance;
        // Lists the saved blueprints again on every rebuild. The selected index is clamped into
        // the list, or set to 0 when the list is empty.
        var entries = BlueprintStore.List();
        selected = entries.Count == 0 ? 0 : Math.Clamp(selected, 0, entries.Count - 1);

        // Destroys only the three blueprint sections by name, keeping the tabs and frame around
        // them, then rebuilds the page on `pick`. Selecting, pasting and removing all come through
        // here.
        void stepPage(int pick)
        {
            for (int i = panel.childCount - 1; i >= 0; i--)
            {
                var child = panel.GetChild(i);
                string name = child.name;
                if (name is "Blueprint list" or "Blueprint detail" or "Blueprint actions")
                {
                    child.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(child.gameObject);
                }
            }
            BlueprintsPage(panel, top, back, refresh, pick);
        }

        // The list runs from just below `top` down to 330 px above the bottom, leaving room for
        // the detail box and the action row.
        RectTransform list = Area(panel, "Blueprint list", 18, top + 4, 14, 330);
        RectTransform listed = Scroll(list, out _);
        Ui.Column(listed, 6, 0, TextAnchor.UpperLeft, true).padding = new RectOffset(0, 8, 0, 4);
        if (entries.Count == 0)
            Wrap(listed, "Empty", "No blueprints yet. Press New to pick two corners of one of your bases, or save a whole base from F10. Friends' blueprints go in the blueprint folder.", 14, Ui.Muted, 400, TextAlignmentOptions.TopLeft);
        for (int i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            int index = i;
            // The selected row gets a warm background and a bold name. Clicking any row rebuilds
            // the page with that entry selected.
            Image box = Ui.Box(listed, "Blueprint " + i, i == selected ? new Color(.24f, .20f, .12f) : Ui.Card, 9, false);
            Ui.Size(box, -1, 44, -1);
            Ui.Clickable(box, () => stepPage(index), i == selected ? new Color(.24f, .20f, .12f) : Ui.Card, Ui.CardHover, new Color(.11f, .12f, .13f));
            // An entry that couldn't be read shows its file name with "(can't be read)" and no
            // piece count.
            Ui.Fill(Ui.Label(box.transform, "Name", entry.Blueprint?.Name ?? System.IO.Path.GetFileNameWithoutExtension(entry.Path) + " (can't be read)", 15, Ui.Text, i == selected, TextAlignmentOptions.MidlineLeft).rectTransform, 14, 0, 110, 0);
            Ui.Fill(Ui.Label(box.transform, "Pieces", entry.Blueprint == null ? "" : entry.Blueprint.Pieces.Count + " pieces", 13, Ui.Muted, false, TextAlignmentOptions.MidlineRight).rectTransform, 200, 0, 14, 0);
        }
        // Shown when every entry is a starter blueprint, as a pointer to adding the player's own.
        if (entries.Count > 0 && entries.All(e => BlueprintStore.Starter(e.Path)))
            Wrap(listed, "How to add", "Save your own: press New, then click two corners of one of your bases. From a friend: Paste their code, or put their file in the Folder.", 13, Ui.Muted, 400, TextAlignmentOptions.TopLeft);

        // The detail box is 244 px tall and sits 78 px above the bottom, over the 48 px action
        // row.
        RectTransform detail = Foot(panel, "Blueprint detail", 78, 244, 18, 18);
        Ui.Fill(Ui.Box(detail, "Back", new Color(1, 1, 1, .035f), 12, false).rectTransform, 0, 0, 0, 0);
        RectTransform linesArea = Ui.Fill(Ui.Rect(detail, "Lines"), 14, 10, 14, 12);
        Ui.Column(linesArea, 4, 0, TextAnchor.UpperLeft, false);
        Button? remove = null;
        Blueprint? chosen = null;
        string key = "";
        if (entries.Count > 0)
        {
            var entry = entries[selected];
            chosen = entry.Blueprint;
            key = entry.Path;
            // An unreadable entry shows a short explanation, and the loader's problem is written
            // to the log.
            if (chosen == null)
            {
                Ui.Label(linesArea, "Title", "This blueprint can't be read", 17, Ui.Text, true, TextAlignmentOptions.MidlineLeft);
                Wrap(linesArea, "Why", "It may be damaged, or made for a newer version of Build-A-Base.", 13, Ui.Muted, 410, TextAlignmentOptions.TopLeft);
                mod?.LoggerInstance.Msg("Blueprint " + System.IO.Path.GetFileName(entry.Path) + " can't be read: " + entry.Problem);
            }
            else
            {
                bool free = mod?.UsePurchasedKits == false;
                // For each kind of kit, the count needed and the count on hand. On hand is the
                // mod's or the shop's count plus storage nearby, summed as a long and capped at
                // int.MaxValue. For example, 3 in the inventory and 2 in storage give 5.
                var lines = Blueprints.Kits(chosen).Select(((PieceKind kind, BuildStyle material, int count) k) => (k.kind, k.material, need: k.count,
                    have: (int)Math.Min(int.MaxValue, (long)(mod?.BuildKitCount(k.kind, k.material) ?? CommerceCatalog.Count(k.kind, k.material, false)) + KitStorage.Count(CommerceCatalog.ItemId(k.kind, k.material))))).ToList();
                // Missing kits and their cost count only shortfalls. Needing 10 with 4 on hand at
                // $20 each gives 6 missing and $120; a surplus on one line doesn't offset another.
                int missing = lines.Sum(l => Math.Max(0, l.need - l.have));
                float cost = lines.Sum(l => Math.Max(0, l.need - l.have) * BuilderBalance.Price(l.kind, l.material));
                Ui.Label(linesArea, "Title", chosen.Name, 17, Ui.Text, true, TextAlignmentOptions.MidlineLeft);
                Ui.Label(linesArea, "Meta", $"{chosen.Pieces.Count} pieces · " + (BlueprintStore.Starter(entry.Path) ? "comes with Build-A-Base" : $"saved {entry.Saved:d MMM yyyy}"), 13, Ui.Muted, false, TextAlignmentOptions.MidlineLeft);
                // Lists at most five kit lines. A line turns to warning colour when it is short,
                // except in creative mode.
                foreach (var line in lines.Take(5))
                    Ui.Label(linesArea, "Kit", $"{CommerceCatalog.Label(line.kind, line.material)}  ×{line.need}" + (free ? "" : $"  (have {line.have})"), 13, !free && line.have < line.need ? Ui.Warn : Ui.Text, false, TextAlignmentOptions.MidlineLeft);
                if (lines.Count > 5) Ui.Label(linesArea, "More", $"and {lines.Count - 5} more kinds of kit", 13, Ui.Muted, false, TextAlignmentOptions.MidlineLeft);
                string storage = KitStorage.Usable ? ", counting storage nearby" : " in your inventory";
                Ui.Label(linesArea, "Cost", free ? "Creative mode: this blueprint is free." : missing == 0 ? "You have every kit it needs" + storage + "." : $"Missing {missing} kits{storage} · {SettingRules.Money(cost)} at Big John's", 13, free || missing == 0 ? Ui.Good : Ui.Warn, true, TextAlignmentOptions.MidlineLeft);
                // Adds every shortfall to the phone cart and closes the menu. A result of 0 means
                // the shop wasn't ready; kits the shop doesn't carry are counted and mentioned.
                void restock()
                {
                    int added = CommerceCatalog.AddToPhoneCart(lines.Where(l => l.need > l.have)
                        .Select(l => (l.kind, l.material, l.need - l.have)), out int unsupported);
                    Close();
                    mod?.Notify(added == 0 ? "Big John's phone shop isn't ready yet. Open the Deliveries app on your phone once, then try again."
                        : $"Added {added} kits to Big John's cart. Open the Deliveries app on your phone to order them." + (unsupported > 0 ? " Some kits weren't in his phone shop." : ""), 7f);
                }
                if (!free && missing > 0) Ui.Button(linesArea, "BUY THE REST", "Add missing kits to Big John's cart", restock, UiTone.Secondary, "truck", height: 32, width: -1, size: 13f).name = "BUY THE REST";
            }
        }
        RectTransform actions = Foot(panel, "Blueprint actions", 18, 48, 18, 18);
        Ui.Row(actions, 6, align: TextAnchor.MiddleLeft).childForceExpandWidth = false;
        // Closes the menu and starts picking two corners in the world.
        Ui.Button(actions, "NEW BLUEPRINT", "New", () => { Close(); mod?.BeginCapture(); }, UiTone.Secondary, "plus", height: 40, width: -1, size: 14f).name = "NEW BLUEPRINT";
        // Reads the clipboard and tries to parse a blueprint code. A failure reports the parser's
        // issue; a success saves the blueprint and rebuilds with the first entry selected. File
        // errors while saving are reported instead of thrown.
        Ui.Button(actions, "PASTE CODE", "Paste", () => {
            string text = GUIUtility.systemCopyBuffer;
            if (!Blueprints.FromCode(text, out var found, out string issue)) { mod?.Notify("Copy a blueprint code first (it starts with BAB1-). That one can't be read: " + issue + ".", 7f); return; }
            try { BlueprintStore.Save(found!); mod?.Notify($"Added blueprint \"{found!.Name}\" ({found.Pieces.Count} pieces).", 6f); stepPage(0); }
            catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException) { mod?.Notify("The blueprint couldn't be saved: " + e.Message, 4f); }
        }, UiTone.Secondary, "paste", height: 40, width: -1, size: 13f).name = "PASTE CODE";
        // Only a readable blueprint can be copied as a code.
        if (chosen != null) Ui.Button(actions, "COPY CODE", "Copy code", () => {
            GUIUtility.systemCopyBuffer = Blueprints.ToCode(chosen);
            mod?.Notify("Blueprint code copied. Paste it in Discord; friends press Paste in their Blueprints tab.", 7f);
        }, UiTone.Secondary, "share", height: 40, width: -1, size: 13f).name = "COPY CODE";
        Ui.Button(actions, "OPEN FOLDER", "Folder", () => {
            try { BlueprintStore.OpenFolder(); } catch (Exception e) { mod?.Notify("The blueprint folder couldn't be opened: " + e.Message, 4f); }
        }, UiTone.Secondary, "folder", height: 40, width: -1, size: 13f).name = "OPEN FOLDER";
        // Removing takes two clicks. The first arms it and relabels the button "Sure?"; the second
        // removes the blueprint and selects the entry before it. `armed` is rebuilt with the page,
        // so leaving the page disarms it.
        if (entries.Count > 0)
        {
            bool armed = false;
            string path = entries[selected].Path;
            remove = Ui.Button(actions, "REMOVE", "Remove", () => {
                if (!armed) { armed = true; Ui.Relabel(remove!, "Sure?"); mod?.Notify("Press remove again to move this blueprint to the Removed folder.", 4f); return; }
                try { BlueprintStore.Remove(path); } catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException) { mod?.Notify("That blueprint couldn't be moved: " + e.Message, 4f); }
                stepPage(Math.Max(0, selected - 1));
            }, UiTone.Danger, "trash", height: 40, width: -1, size: 13f);
            remove.name = "REMOVE";
            // A starter is already in the list; moving it would only put it back at the next load.
            remove.interactable = !BlueprintStore.Starter(path);
        }
        Ui.Size(Ui.Rect(actions, "Space"), -1, 10, 1);
        // Place is disabled without a readable blueprint. It passes the entry's path along with
        // the blueprint.
        Button place = Ui.Button(actions, "PLACE", "Place", () => {
            if (chosen == null) return;
            Close();
            mod?.BeginBlueprint(chosen, key);
        }, UiTone.Primary, "hammer", height: 40, width: -1, size: 15f);
        place.name = "PLACE";
        place.interactable = chosen != null;
    }

    /// <summary>Opens the full window on its blueprints page.</summary>
    internal void BlueprintList(Action back, int selected = 0, int page = 0) { _hubPage = 1; Hub(back, selected, PieceKind.Floor, 0); }

    /// <summary>Opens the full window on its settings page.</summary>
    internal void Settings(Action? back = null, int page = 0, PieceKind piece = PieceKind.Floor) { _hubPage = 3; _settingsPage = Math.Clamp(page, 0, 2); Hub(back, 0, piece, 0); }

    /// <summary>Opens the full window on the bases page.</summary>
    internal void Management(BuilderMod mod, int selected = 0, int page = 0)
    {
        // The bases page opens with the given base and section selected.
        _hubPage = 0;
        Hub(null, selected, PieceKind.Floor, page);
    }

    /// <summary>Bases, blueprints, Big John's and settings in one full-screen frame,
    /// with a navigation column down the left and the page in the space beside it.</summary>
    private void Hub(Action? back, int selected = 0, PieceKind piece = PieceKind.Floor, int basePage = 0)
    {
        // A centred 920×640 window. Every page click calls Hub again, which rebuilds the whole
        // window.
        RectTransform panel = Begin("Build-A-Base", Frame.Window, SettingsSize);
        var mod = BuilderMod.Instance;

        // Changing page resets the selection and the base section to 0, but keeps the back action
        // and the piece chosen for pricing.
        void show(int page) { _hubPage = page; Hub(back, 0, piece, 0); }

        // The nav is a fixed sidebar and the page beside it scrolls on its own.
        UnityEngine.UI.Image sidebar = Ui.Box(panel, "Navigation", new Color(1f, 1f, 1f, .03f), 12, false);
        // The sidebar runs from 10 to 206 px across the full height, and the page body starts at
        // 222, so the two never overlap.
        sidebar.rectTransform.anchorMin = new Vector2(0, 0); sidebar.rectTransform.anchorMax = new Vector2(0, 1); sidebar.rectTransform.pivot = new Vector2(0, .5f);
        sidebar.rectTransform.offsetMin = new Vector2(10, 10); sidebar.rectTransform.offsetMax = new Vector2(206, -10);
        Ui.At(Ui.Label(sidebar.transform, "Brand", "Build-A-Base", 18, Ui.Text, true, TextAlignmentOptions.MidlineLeft).rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(16, -16), new Vector2(170, 26));
        RectTransform pages = Ui.At(Ui.Rect(sidebar.transform, "Pages"), new Vector2(0, 1), new Vector2(0, 1), new Vector2(10, -56), new Vector2(176, 200));
        Ui.Column(pages, 4, 0, TextAnchor.UpperLeft, false);
        (string label, string icon)[] navigation = [("Bases", "home"), ("Blueprints", "blueprint"), ("Big John's", "store"), ("Settings", "gear")];
        // The page number is the button's index, so the nav order must match the switch below. The
        // current page is toned as selected.
        for (int i = 0; i < navigation.Length; i++)
        {
            int page = i;
            Button navButton = Ui.Button(pages, "Nav " + navigation[i].label, navigation[i].label, () => show(page), UiTone.Secondary, navigation[i].icon, height: 38, width: 176, size: 15f);
            navButton.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.MiddleLeft;
            Tone(navButton, i == _hubPage);
        }
        RectTransform foot = Ui.At(Ui.Rect(sidebar.transform, "Footer"), new Vector2(0, 0), new Vector2(0, 0), new Vector2(10, 10), new Vector2(176, 86));
        Ui.Column(foot, 6, 0, TextAnchor.LowerLeft, false);
        // Back appears only when a caller gave one. It closes the window before running it.
        if (back != null)
            Ui.Button(foot, "BACK", "Back to catalogue", () => { Close(); back(); }, UiTone.Ghost, "left", height: 38, width: 176, size: 14f).name = "BACK";
        Ui.Button(foot, "DONE", "Done", Close, UiTone.Primary, "check", height: 38, width: 176, size: 15f).name = "DONE";

        RectTransform body = Area(panel, "Page", 222, 0, 0, 0);
        // Picks the page from the static index: 0 bases, 1 blueprints (18 px from the top), 2 the
        // merchant's yard, and any other value settings.
        switch (_hubPage)
        {
            case 0: BasesPage(body, mod, selected, basePage); break;
            case 1: BlueprintsPage(body, 18, () => show(1), () => show(1), selected); break;
            case 2: BigJohnsPage(body, mod); break;
            default: SettingsPage(body, mod, back, piece); break;
        }
    }

    /// <summary>A bold title with one supporting sentence under it.</summary>
    private static RectTransform Heading(RectTransform body, string title, string? sub = null)
    {
        Ui.Fill(Ui.Label(Strip(body, "Heading", 18, 30, 8, 22), "Text", title, 22, Ui.Text, true, TextAlignmentOptions.MidlineLeft).rectTransform, 0, 0, 0, 0);
        if (sub != null)
            Ui.Fill(Ui.Label(Strip(body, "Sub", 48, 22, 8, 22), "Text", sub, 13, Ui.Muted, false, TextAlignmentOptions.MidlineLeft).rectTransform, 0, 0, 0, 0);
        return body;
    }

    /// <summary>
    /// Garden patches use the full material name. Other pieces shorten Timber to "Wood", Metal to
    /// "Metal", and use the enum name for any other material.
    /// </summary>
    private static string Short(BuildStyle style, PieceKind kind)
        => kind == PieceKind.GardenPatch ? VanillaUi.MaterialName(style, kind)
            : (style == BuildStyle.Timber ? "Wood" : style == BuildStyle.Metal ? "Metal" : style.ToString());

    /// <summary>One labelled control with a line of meaning under it.</summary>
    private RectTransform SettingRow(Transform parent, string title, string about, float height = 62,
        float controlRoom = 170)
    {
        // A row with a flexible text column on the left and a right-aligned control column. It
        // reuses a LayoutElement if Ui.Box already added one. The returned control rect is where
        // callers put buttons, switches and steppers.
        UnityEngine.UI.Image row = Ui.Box(parent, "Row " + title, new Color(1, 1, 1, .03f), 10, false);
        Ui.Row(row.rectTransform, 14, align: TextAnchor.MiddleLeft).padding = new RectOffset(14, 12, 11, 11);
        if (height > 0) (row.gameObject.GetComponent<LayoutElement>() ?? row.gameObject.AddComponent<LayoutElement>()).minHeight = height;
        RectTransform text = Ui.Rect(row.transform, "Text");
        VerticalLayoutGroup stack = text.gameObject.AddComponent<VerticalLayoutGroup>();
        stack.spacing = 3; stack.childControlWidth = true; stack.childControlHeight = true;
        stack.childForceExpandWidth = true; stack.childForceExpandHeight = false;
        LayoutElement textSize = text.gameObject.AddComponent<LayoutElement>();
        // The text column takes the spare width but never shrinks below 140 px, or below
        // controlRoom when that is smaller.
        textSize.flexibleWidth = 1; textSize.minWidth = Math.Min(140f, controlRoom); textSize.preferredWidth = 0;
        Ui.Label(text, "Title", title, 15, Ui.Text, true, TextAlignmentOptions.MidlineLeft);
        TextMeshProUGUI aboutText = Ui.Label(text, "About", about, 12, Ui.Muted, false, TextAlignmentOptions.TopLeft);
        aboutText.enableWordWrapping = true;
        aboutText.overflowMode = TextOverflowModes.Overflow;
        RectTransform control = Ui.Rect(row.transform, "Control");
        Ui.Row(control, 6, align: TextAnchor.MiddleRight);
        return control;
    }

    /// <summary>A row's text column, so further lines can stack below its wording.</summary>
    private static RectTransform RowText(RectTransform control)
        => control.parent.Find("Text").Cast<RectTransform>();

    /// <summary>A line of small text under a row's main wording.</summary>
    private static TextMeshProUGUI RowLine(RectTransform control, string text, Color color)
    {
        // Stacks one more wrapped line under the row's title and explanation, in the caller's
        // colour.
        TextMeshProUGUI line = Ui.Label(RowText(control), "Line", text, 12, color, false, TextAlignmentOptions.TopLeft);
        line.enableWordWrapping = true;
        line.overflowMode = TextOverflowModes.Overflow;
        return line;
    }

    /// <summary>The settings, tabbed into display, game and prices, one wide row per
    /// setting. Only the host can change the game and price settings.</summary>
    private void SettingsPage(RectTransform body, BuilderMod? mod, Action? back, PieceKind piece)
    {
        // Without a mod, the page treats this client as the host. A guest sees the same rows with
        // their controls disabled.
        bool host = mod == null || mod.IsHost;
        Heading(body, "Settings", host
            ? "Changes apply straight away and are saved on this PC. Everyone in your game uses them."
            : "These are the host's settings. Only the host can change them.");

        // Every change rebuilds the window on the same tab, so each label and limit is read again
        // from the source of truth.
        void show(int page, PieceKind kind) { _settingsPage = page; _hubPage = 3; Hub(back, 0, kind, 0); }

        RectTransform tabArea = Strip(body, "Settings tabs", 80, 34, 8, 22);
        Ui.Row(tabArea, 6, align: TextAnchor.MiddleLeft).childForceExpandWidth = false;
        string[] panels = ["Display", "Game", "Prices"];
        for (int i = 0; i < panels.Length; i++)
        {
            int at = i;
            Tab(tabArea, panels[i].ToUpperInvariant(), panels[i], i == 0 ? "eye" : i == 1 ? "gear" : "cube",
                i == _settingsPage, () => show(at, piece));
        }

        // The list scrolls within itself rather than by dragging the whole page down.
        RectTransform area = Area(body, "Settings list", 8, 124, 16, 16);
        RectTransform scroller = Scroll(area, out _);
        Ui.Column(scroller, 8, 0, TextAnchor.UpperLeft, true).padding = new RectOffset(0, 10, 0, 6);

        if (_settingsPage == 0)
        {
            float factor = BuilderUiScale.Factor;
            bool guides = BuilderUiScale.Guides;
            var sizing = SettingRow(scroller, "Interface size", "Make the build controls and menus bigger or smaller.");
            // Each step changes the UI size by 5%, between 75% and 150%. An arrow at its limit
            // gets null instead of an action; for example, at 100% the arrows lead to 95% and
            // 105%.
            Ui.Stepper(sizing, "UI size", $"{factor * 100:0}%",
                factor > .75f ? () => { BuilderUiScale.Set(Math.Max(.75f, factor - .05f), guides); show(0, piece); } : null,
                factor < 1.5f ? () => { BuilderUiScale.Set(Math.Min(1.5f, factor + .05f), guides); show(0, piece); } : null, 64);
            // Reset is enabled only when the factor is more than 0.001 away from 100%.
            Ui.Button(sizing, "RESET SIZE", "Reset", () => { BuilderUiScale.Set(1, guides); show(0, piece); }, UiTone.Ghost, "undo", height: 32, width: -1, size: 13f).interactable = Math.Abs(factor - 1) > .001f;
            // Flipping the guides keeps the current factor, because both are saved by the same Set
            // call.
            Ui.Switch(SettingRow(scroller, "Placement guides", "Outline where a piece will snap while you build."),
                guides ? "PLACEMENT GUIDES: ON" : "PLACEMENT GUIDES: OFF", guides, () => { BuilderUiScale.Set(factor, !guides); show(0, piece); }, true);
            Ui.Button(SettingRow(scroller, "Hotbar", "Put the ten default pieces back on the hotbar."),
                "RESET HOTBAR", "Reset", () => { BuildHotbar.Reset(); mod?.Notify("Hotbar reset.", 4f); show(0, piece); }, UiTone.Secondary, "undo", height: 32, width: -1, size: 13f);

            if (mod != null)
            {
                // Both keys get a row, and each is checked against the other so they can't match.
                // Pressing the button shows "Press a key". Escape or a rejected key puts the old
                // label back; an accepted key is saved and the page rebuilt.
                foreach (var (label, screenshot) in new[] { ("Building key", false), ("Screenshot key", true) })
                {
                    RectTransform row = SettingRow(scroller, label, screenshot ? "Hides all on-screen UI for screenshots." : "Starts and stops building.");
                    KeyCode current = screenshot ? mod.ScreenshotKey : mod.ToggleKey;
                    KeyCode other = screenshot ? mod.ToggleKey : mod.ScreenshotKey;
                    string shown = KeyPrompt.KeyLabel(current.ToString());
                    Button button = null!;
                    button = Ui.Button(row, (screenshot ? "SCREENSHOT KEY" : "BUILDING KEY") + ": " + shown, shown, () => {
                        Ui.Relabel(button, "Press a key");
                        _keyCapture = key => {
                            if (key == null) { Ui.Relabel(button, shown); return; }
                            string? problem = SettingRules.KeyProblem(key.Value.ToString(), other.ToString());
                            if (problem != null) { Ui.Relabel(button, shown); mod.Notify(problem, 4f); return; }
                            mod.SetKey(screenshot, key.Value); show(0, piece);
                        };
                    }, UiTone.Secondary, "keyboard", height: 32, width: -1, size: 13f);
                }
            }
        }
        else if (_settingsPage == 1)
        {
            // The values are read once here. Each switch flips the value it was drawn with, then
            // rebuilds to show the new one.
            bool creative = mod?.CreativeMode ?? false, anywhere = BuilderBalance.AllowAnywhere, shaping = GroundShaper.Enabled;
            int workers = BuilderBalance.EmployeeCapacity;
            // Creative mode lives on the mod, so the final flag is true only for the host with a
            // mod.
            Ui.Switch(SettingRow(scroller, "Creative mode", "Build without buying kits from Big John's."),
                "Creative mode", creative, () => { mod?.SetCreative(!creative); show(1, piece); }, host && mod != null);
            Ui.Switch(SettingRow(scroller, "Build outside your properties", "When off, you can only build on property you own."),
                "Build anywhere", anywhere, () => { BuilderBalance.SetAnywhere(!anywhere); show(1, piece); }, host);
            // The workers stepper moves by one between 1 and WorkerLimits.Max, and only the host
            // gets working arrows.
            Ui.Stepper(SettingRow(scroller, "Workers per base", "1 to 20, default 10. Workers already hired stay if you lower it."),
                "Workers", workers.ToString(),
                host && workers > 1 ? () => { BuilderBalance.SetCapacity(workers - 1); show(1, piece); } : null,
                host && workers < WorkerLimits.Max ? () => { BuilderBalance.SetCapacity(workers + 1); show(1, piece); } : null, 64);
            Ui.Switch(SettingRow(scroller, "Ground shaping", "Bases level the ground under them, and the Groundwork tool flattens land."),
                "Ground shaping", shaping, () => { BuilderBalance.SetGroundShaping(!shaping); show(1, piece); }, host);
            // The ground price row appears only while ground shaping is on. It moves in $0.25
            // steps between $0 and $50.
            if (shaping)
            {
                float price = BuilderBalance.GroundPrice;
                Ui.Stepper(SettingRow(scroller, "Groundwork price per m²", "Only ground that really moves is charged. Default $1; free in creative mode."),
                    "Ground price", SettingRules.Money(price),
                    host && price > 0f ? () => { BuilderBalance.SetGroundPrice(SettingRules.Step(price, .25f, -1, 0f, 50f)); show(1, piece); } : null,
                    host && price < 50f ? () => { BuilderBalance.SetGroundPrice(SettingRules.Step(price, .25f, 1, 0f, 50f)); show(1, piece); } : null, 64);
            }
            if (host)
            {
                // Resets the game settings. Creative mode is switched off separately, because it
                // is kept on the mod.
                Ui.Button(SettingRow(scroller, "Reset", "Put every game setting back to its default."),
                    "RESET GAME SETTINGS", "Reset", () => {
                        BuilderBalance.ResetGame();
                        if (creative) mod?.SetCreative(false);
                        show(1, piece);
                    }, UiTone.Danger, "undo", height: 32, width: -1, size: 13f);
            }
        }
        else
        {
            // Every price change pushes the new prices to the shop catalogue and rebuilds the
            // page, so the "In the shop" line is always up to date.
            void applyPrices() { CommerceCatalog.ApplyPrices(); show(2, piece); }
            // The overall scale moves in steps of 0.1 between 0.1 and 5. A guest sees "host" in
            // place of the value.
            Ui.Stepper(SettingRow(scroller, "All prices", "Scales every kit price."), "All prices", host ? SettingRules.Percent(BuilderBalance.Scale) : "host",
                host ? () => { BuilderBalance.SetScale(SettingRules.Step(BuilderBalance.Scale, .1f, -1, .1f, 5f)); applyPrices(); } : null,
                host ? () => { BuilderBalance.SetScale(SettingRules.Step(BuilderBalance.Scale, .1f, 1, .1f, 5f)); applyPrices(); } : null, 72);
            // Brick, concrete and metal each have a multiplier relative to wood, which moves in
            // steps of 0.05 between 0.1 and 10.
            foreach (var style in new[] { BuildStyle.Brick, BuildStyle.Concrete, BuildStyle.Metal })
                Ui.Stepper(SettingRow(scroller, VanillaUi.MaterialName(style) + " costs", "Compared with wood boards."),
                    style.ToString() + " costs", SettingRules.Times(BuilderBalance.Multiplier(style)),
                    host ? () => { BuilderBalance.SetMultiplier(style, SettingRules.Step(BuilderBalance.Multiplier(style), .05f, -1, .1f, 10f)); applyPrices(); } : null,
                    host ? () => { BuilderBalance.SetMultiplier(style, SettingRules.Step(BuilderBalance.Multiplier(style), .05f, 1, .1f, 10f)); applyPrices(); } : null, 72);
            RectTransform picker = SettingRow(scroller, "Kit price", "Choose a piece, then set its price before the all-prices scale.");
            var kinds = BuilderBalance.Kinds;
            // A piece missing from the list counts as index 0. The arrows wrap around, so with 30
            // kinds, previous from index 0 goes to 29 and next from 29 goes to 0.
            int at = Math.Max(0, Array.IndexOf(kinds, piece));
            Ui.Button(picker, "Previous piece", "", () => show(2, kinds[(at + kinds.Length - 1) % kinds.Length]),
                UiTone.Secondary, "left", height: 32, width: 32, size: 15f);
            Ui.Size(Ui.Label(picker, "Piece", VanillaUi.PieceName(piece), 14, Ui.Text, true, TextAlignmentOptions.Center), 150, 32, -1);
            Ui.Button(picker, "Next piece", "", () => show(2, kinds[(at + 1) % kinds.Length]),
                UiTone.Secondary, "right", height: 32, width: 32, size: 15f);
            // Delivery spots have one price. Every other piece lists a price per material, using
            // the first word of each material name in lower case.
            string shopPrices = piece == PieceKind.DeliverySpot ? SettingRules.Money(BuilderBalance.Price(piece, BuildStyle.Timber))
                : string.Join(" · ", BuildQuickbar.Styles.Select(s => VanillaUi.MaterialName(s).Split(' ')[0].ToLowerInvariant() + " " + SettingRules.Money(BuilderBalance.Price(piece, s))));
            RowLine(picker, "In the shop: " + shopPrices, Ui.Muted);
            if (host)
            {
                RectTransform priceRow = SettingRow(scroller, "Price for " + VanillaUi.PieceName(piece), "Default " + SettingRules.Money(BuilderBalance.DefaultPrice(piece)) + ".");
                // Shows the piece's own price with up to two decimals, formatted the same way on
                // every locale. Set parses the text with TryMoney and reports its issue instead of
                // applying a bad value.
                InputField input = Input(priceRow, "Price", BuilderBalance.OwnPrice(piece).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture), 12, "", 32);
                Ui.Size(input, 110, 32, -1);
                Ui.Button(priceRow, "SET", "Set", () => {
                    if (!SettingRules.TryMoney(input.text, out float price, out string? issue)) { mod?.Notify(issue!, 4f); return; }
                    BuilderBalance.SetPrice(piece, price); applyPrices();
                }, UiTone.Primary, height: 32, width: -1, size: 13f);
                Ui.Button(SettingRow(scroller, "Reset prices", "Put every kit price back to its default."),
                    "RESET PRICES", "Reset", () => { BuilderBalance.ResetPrices(); applyPrices(); }, UiTone.Danger, "undo", height: 32, width: -1, size: 13f);
            }
        }
    }

    /// <summary>Big John's yard: where it is, and for the host, moving it here or
    /// back to its usual spot.</summary>
    private void BigJohnsPage(RectTransform body, BuilderMod? mod)
    {
        bool host = mod == null || mod.IsHost;
        // A null site means the yard is at its default spot, so the button to send it back stays
        // disabled until it has been moved.
        var site = mod?.State.Merchant;
        Heading(body, "Big John's", "His yard sells building kits and furniture. It's on your map.");
        RectTransform area = Area(body, "Content", 8, 84, 22, 16);
        Ui.Column(area, 10, 0, TextAnchor.UpperLeft, false);
        string where = site == null ? "Big John's is at his usual spot by the hardware stores." : "The host has moved Big John's yard.";
        if (MerchantShowroom.Failed) where += " His shop couldn't open there because something is in the way.";
        Wrap(area, "Where", where, 16, Ui.Text, 640, TextAlignmentOptions.TopLeft);
        // Moving the yard is for the host only, and both buttons close the window before the mod
        // acts. Others get a line saying only the host can move it.
        if (host && mod != null)
        {
            Wrap(area, "How", "To move him, stand on open, flat ground facing where you want his yard. It needs about 15 by 19 m clear of roads, buildings and bases.", 13, Ui.Muted, 640, TextAlignmentOptions.TopLeft);
            RectTransform row = Ui.Rect(area, "Buttons");
            Ui.Row(row, 8, align: TextAnchor.MiddleLeft);
            Ui.Button(row, "MOVE BIG JOHN'S HERE", "Move him here", () => { Close(); mod.MoveMerchant(true); },
                UiTone.Primary, "map", height: 40, width: -1, size: 15f).name = "MOVE BIG JOHN'S HERE";
            Button back = Ui.Button(row, "BACK TO HIS USUAL SPOT", "Back to his usual spot", () => { Close(); mod.MoveMerchant(false); },
                UiTone.Secondary, "undo", height: 40, width: -1, size: 14f);
            back.name = "BACK TO HIS USUAL SPOT";
            back.interactable = site != null;
        }
        else Wrap(area, "Host", "Only the host can move Big John's.", 14, Ui.Muted, 640, TextAlignmentOptions.TopLeft);
        RectTransform shopRow = Ui.Rect(area, "Shop");
        Ui.Row(shopRow, 8, align: TextAnchor.MiddleLeft);
        Ui.Button(shopRow, "VIEW CATALOGUE", "Browse his catalogue", () => { Close(); FurnitureTrader.Open(); },
            UiTone.Secondary, "store", height: 40, width: -1, size: 14f).name = "VIEW CATALOGUE";
    }

    /// <summary>One of this client's bases at a time: its overview, workers and
    /// checks, and who may build, paint or remove there.</summary>
    private void BasesPage(RectTransform body, BuilderMod? mod, int selected, int page)
    {
        // The page needs the mod's state, so without a mod it draws nothing.
        if (mod == null) return;
        // A base is any anchor that owns at least one deck piece. With none, the page shows only a
        // prompt to place a foundation.
        var all = mod.State.Anchors.Where(anchor => mod.State.Pieces.Any(p => p.AnchorId == anchor.Id && Rules.IsDeck(p))).ToArray();
        if (all.Length == 0) { Heading(body, "Your bases", "Place a foundation to start your first base."); return; }
        selected = Math.Clamp(selected, 0, all.Length - 1);
        var a = all[selected];
        // The base's first piece. Rename, lights and access requests are sent with its id as their
        // target.
        Piece piece = mod.State.Pieces.First(p => p.AnchorId == a.Id);

        // May be null. Worker counts then read 0, and the workers row shows its "none yet" text.
        var property = mod.CustomBases?.Properties.GetValueOrDefault(a.Id);
        void reopen(int pick, int sub) { _hubPage = 0; Hub(null, pick, PieceKind.Floor, sub); }

        // The list keeps a 452 px right margin and the detail starts 252 px from the left,
        // splitting the body into two columns.
        RectTransform list = Area(body, "Base list", 8, 18, 452, 16);
        RectTransform listed = Scroll(list, out _);
        Ui.Column(listed, 6, 0, TextAnchor.UpperLeft, true).padding = new RectOffset(0, 8, 0, 4);
        for (int i = 0; i < all.Length; i++)
        {
            int index = i;
            Anchor b = all[i];
            var baseProperty = mod.CustomBases?.Properties.GetValueOrDefault(b.Id);
            UnityEngine.UI.Image box = Ui.Box(listed, "Base " + i, i == selected ? new Color(.24f, .20f, .12f) : Ui.Card, 10, false);
            Ui.Size(box, -1, 52, -1);
            Ui.Clickable(box, () => reopen(index, page), i == selected ? new Color(.24f, .20f, .12f) : Ui.Card, Ui.CardHover, new Color(.11f, .12f, .13f));
            TextMeshProUGUI first = Ui.Label(box.transform, "Name", string.IsNullOrEmpty(b.BaseName) ? "Unnamed base" : b.BaseName, 15, Ui.Text, i == selected, TextAlignmentOptions.MidlineLeft);
            Ui.At(first.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(12, -7), new Vector2(200, 22));
            Ui.At(Ui.Label(box.transform, "Stats", $"{mod.State.Pieces.Count(p => p.AnchorId == b.Id)} pieces · {baseProperty?.Employees.Count ?? 0} workers", 12, Ui.Muted, false, TextAlignmentOptions.MidlineLeft).rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(12, -29), new Vector2(200, 18));
        }

        RectTransform area = Area(body, "Base detail", 252, 18, 22, 16);
        // Whether the local player may manage this base. It enables renaming, restoring groundwork
        // and every control on the access section.
        bool access = BasePermissions.Allows(a, Il2CppScheduleOne.PlayerScripts.Player.Local.PlayerCode, "access", mod.IsHost);
        RectTransform rename = Strip(area, "Name", 0, 34, 0, 0);
        Ui.Fill(Ui.Label(rename, "Title", string.IsNullOrEmpty(a.BaseName) ? "Unnamed base" : a.BaseName, 22, Ui.Text, true, TextAlignmentOptions.MidlineLeft).rectTransform, 0, 0, 60, 0);
        // Opens the name card in place of the window. The card checks the name against the other
        // base names for this property, then sends a rename request.
        Button change = Ui.Button(rename, "RENAME", "", () => NameBase(a.BaseName, name => mod.Send(new BuildRequest { Action = "rename", Target = piece.Id, BaseName = name }),
            name => Rules.BaseNameProblem(mod.State, name, a.PropertyCode)),
            UiTone.Ghost, "brush", height: 34, width: 34, size: 15f);
        change.name = "RENAME";
        change.interactable = access;
        Ui.At(change.GetComponent<RectTransform>(), new Vector2(1, .5f), new Vector2(1, .5f), Vector2.zero, new Vector2(34, 34));
        // Counts delivery spots on every anchor that shares this base's property code, not only on
        // this anchor.
        int deliveryBays = mod.State.Pieces.Count(p => p.Kind == PieceKind.DeliverySpot && mod.State.Anchors.First(x => x.Id == p.AnchorId).PropertyCode == a.PropertyCode);
        RectTransform stats = Strip(area, "Stats", 36, 20, 0, 0);
        Ui.Fill(Ui.Label(stats, "Text", $"{mod.State.Pieces.Count(p => p.AnchorId == a.Id)} pieces  ·  {property?.Employees.Count ?? 0} workers  ·  {deliveryBays} delivery bays", 13, Ui.Muted, false, TextAlignmentOptions.MidlineLeft).rectTransform, 0, 0, 0, 0);

        // The base's own sections: its overview and who may use it.
        RectTransform sections = Strip(area, "Sections", 64, 32, 0, 0);
        Ui.Row(sections, 6, align: TextAnchor.MiddleLeft).childForceExpandWidth = false;
        // There are two sections. Access is page 2, and any other page number shows the overview.
        Tab(sections, "OVERVIEW", "Overview", "home", page == 0, () => reopen(selected, 0));
        Tab(sections, "ACCESS", "Access", "lock", page == 2, () => reopen(selected, 2));
        RectTransform detail = Area(area, "Section", 0, 106, 0, 0);
        RectTransform options = Scroll(detail, out _);
        Ui.Column(options, 8, 0, TextAnchor.UpperLeft, true).padding = new RectOffset(0, 10, 0, 6);

        if (page != 2)
        {
            // Asks the mod for the desired light state and sends it as a request, then closes the
            // window.
            Ui.Switch(SettingRow(options, "Lights", "Every lamp and light in this base."), a.InteriorLightsOn ? "LIGHTS: ON" : "LIGHTS: OFF", a.InteriorLightsOn, () => {
                mod.Send(new BuildRequest { Action = "lights", Target = piece.Id, Desired = mod.LightsDesired(piece.Id) });
                Close();
            }, true);
            RectTransform workersRow = SettingRow(options, "Workers", property == null || property.Employees.Count == 0 ? "None yet. Hire at the warehouse and choose this base." : string.Join(", ", property.Employees.ToArray().Select(e => e.name)));
            Ui.Button(workersRow, "WORKERS & EQUIPMENT", "Manage", () => mod.OpenNativeManagement(a), UiTone.Secondary, "users", height: 32, width: -1, size: 13f).name = "WORKERS & EQUIPMENT";
            RowLine(workersRow, "Place a locker, then assign workers with the management clipboard.", Ui.Faint);
            var issues = AccessDiagnostics.Scan(mod, a);
            // Lists at most five problems in warning colour and adds a count of any more.
            RectTransform security = SettingRow(options, "Checks", issues.Count == 0 ? "No access problems found." : issues.Count + (issues.Count == 1 ? " thing may stop workers or players getting around:" : " things may stop workers or players getting around:"));
            for (int i = 0; i < Math.Min(5, issues.Count); i++) RowLine(security, issues[i].Message, Ui.Warn);
            if (issues.Count > 5) RowLine(security, $"And {issues.Count - 5} more.", Ui.Muted);
            RowLine(security, "Closed doors can affect this check.", Ui.Faint);
            Ui.Button(SettingRow(options, "Save as a blueprint", "Keep a copy of this whole base to build again or share."), "SAVE AS BLUEPRINT", "Save", () => mod.SaveWholeBase(a), UiTone.Secondary, "save", height: 32, width: -1, size: 13f).name = "SAVE AS BLUEPRINT";
            Ui.Button(SettingRow(options, "Undo", "Take back your last building edit."), "UNDO LAST EDIT", "Undo", () => { Close(); mod.Undo(); }, UiTone.Secondary, "undo", height: 32, width: -1, size: 13f).name = "UNDO LAST EDIT";
            // Shown only while ground shaping is on and this property has shaped patches. Like
            // blueprint removal, it needs a second click after "Sure?".
            int patches = GroundShaper.Enabled ? GroundworkRules.Inside(mod.State, a.PropertyCode).Count() : 0;
            if (patches > 0)
            {
                bool armed = false;
                RectTransform restoreRow = SettingRow(options, "Restore groundwork", $"Puts back the original ground in {patches} places.");
                Button restore = null!;
                restore = Ui.Button(restoreRow, "RESTORE GROUNDWORK", "Restore", () => {
                    if (!armed) { armed = true; Ui.Relabel(restore, "Sure?"); return; }
                    Close(); mod.RestoreGroundwork(a.PropertyCode);
                }, UiTone.Danger, "shovel", height: 32, width: -1, size: 13f);
                restore.name = "RESTORE GROUNDWORK";
                restore.interactable = access;
            }
            Ui.Button(SettingRow(options, "Furniture", "Big John's sells decorations and furnishings. Place them from your inventory, or order his stock in the phone's Deliveries app."), "VIEW CATALOGUE", "Browse", () => { Close(); FurnitureTrader.Open(); }, UiTone.Secondary, "store", height: 32, width: -1, size: 13f).name = "VIEW CATALOGUE";
        }
        else
        {
            // Access: who may build, paint or remove, the trusted players, and
            // whether workers open the doors themselves.
            (string field, string label, BaseAccess value)[] fields =
            [
                ("build", "Who can build", a.BuildAccess),
                ("paint", "Who can paint", a.PaintAccess),
                ("remove", "Who can remove", a.RemoveAccess),
            ];
            // One button per BaseAccess value on each of the three rows, with the current value
            // toned. A click copies the anchor, changes that one field, sends it and closes the
            // window.
            foreach (var (field, label, value) in fields)
            {
                RectTransform rowControl = Ui.Rect(RowText(SettingRow(options, label, "Owner, trusted players, or everyone.")), "Options");
                Ui.Row(rowControl, 6, 0, 2, TextAnchor.MiddleLeft, false);
                foreach (BaseAccess o in Enum.GetValues<BaseAccess>())
                {
                    Button option = Ui.Button(rowControl, $"{field.ToUpperInvariant()}: {o}", o.ToString(), () => {
                        Anchor changed = a.Copy();
                        if (field == "build") changed.BuildAccess = o; else if (field == "paint") changed.PaintAccess = o; else changed.RemoveAccess = o;
                        mod.Send(new BuildRequest { Action = "access", Target = piece.Id, Anchor = changed });
                        Close();
                    }, UiTone.Secondary, height: 30, width: -1, size: 13f);
                    Tone(option, o == value);
                    option.interactable = access;
                }
            }
            RectTransform trustedRow = SettingRow(options, "Trusted players", "Steam IDs, separated by commas.");
            // The field sits inside the row's text column. Spaces are stripped from the list
            // before it is sent.
            InputField trustedField = Input(RowText(trustedRow), "Trusted", a.TrustedPlayers, 500, "7656119…", 34);
            Button saveTrusted = Ui.Button(trustedRow, "SAVE TRUSTED PLAYERS", "Save", () => {
                var changed = a.Copy(); changed.TrustedPlayers = trustedField.text.Replace(" ", "");
                mod.Send(new BuildRequest { Action = "access", Target = piece.Id, Anchor = changed });
                Close();
            }, UiTone.Primary, height: 32, width: -1, size: 13f);
            saveTrusted.name = "SAVE TRUSTED PLAYERS";
            saveTrusted.interactable = access;
            // The switch shows as on if any door opens itself. The request targets the first door
            // found.
            var doors = mod.State.Pieces.Where(p => p.AnchorId == a.Id && Rules.IsDoor(p)).ToArray();
            if (doors.Length > 0)
            {
                bool on = doors.Any(d => d.AutoDoor);
                Ui.Switch(SettingRow(options, "Worker doors", "Workers open doors they're allowed through and close them after."), "TOGGLE WORKER DOORS", on, () => {
                    mod.Send(new BuildRequest { Action = "automaticbase", Target = doors[0].Id });
                    Close();
                }, access);
            }
        }
    }

    // -------------------------------------------------------------------- tick

    internal void Tick()
    {
        // Nothing is handled while the menu is closed.
        if (!Open) return;
        ApplyScale();
        // A waiting key capture takes the whole frame, so no other hotkey or Escape handling runs.
        if (CaptureKey()) return;
        var mod = BuilderMod.Instance;
        // Only the build and paint tabs register a refresh, so the G key, the number keys and the
        // stock check below apply to the drawer alone.
        if (_paletteRefresh != null && mod != null)
        {
            mod.RefreshBuildShapes(false);
            bool pickerOpen = _pickerOverlay?.activeSelf == true;
            // G toggles free placement unless the picker is open or a field has focus, then
            // redraws the switch.
            if (!pickerOpen && !Typing && UnityEngine.Input.GetKeyDown(KeyCode.G))
            {
                mod.TogglePlacementMode();
                _placementRefresh?.Invoke();
            }
            // Only the build tab sets _pinKind. Keys 1 to 9 pin to slots 0 to 8 and key 0 to slot
            // 9; for example, pressing 3 pins to slot 2, which is shown as 3.
            if (_pinKind != null && !pickerOpen && !Typing)
            {
                for (int number = 0; number < 10; number++)
                {
                    if (!UnityEngine.Input.GetKeyDown(number == 9 ? KeyCode.Alpha0 : KeyCode.Alpha1 + number)) continue;
                    PieceKind kind = _pinKind();
                    BuildHotbar.Pin(number, kind);
                    mod.Notify($"Pinned {VanillaUi.PieceName(kind).ToLowerInvariant()} to slot {(number + 1) % 10}.", 4f);
                    _paletteRefresh();
                }
            }
            // Redraws the build list when the mod's stock changed since the last refresh.
            if (_paletteStockVersion != mod.BuildStockVersion) _paletteRefresh();
        }
        // The picker handles its own dragging only while its overlay is showing.
        if (_pickerOverlay?.activeSelf == true) _picker?.Tick();
        // Escape closes the picker when it is open, and only otherwise closes the whole menu.
        if (UnityEngine.Input.GetKeyDown(KeyCode.Escape))
        {
            if (_pickerOverlay?.activeSelf == true) { _dismissPicker?.Invoke(); return; }
            Close();
        }
    }

    /// <summary>
    /// Hides the root, then hands the camera, mouse and movement back using the values saved in
    /// Begin. Each singleton is checked first, because Close can run after the player objects are
    /// gone.
    /// </summary>
    internal void Close()
    {
        if (!Open) return;
        _root.SetActive(false);
        PlayerCamera camera = PlayerSingleton<PlayerCamera>.Instance;
        if (camera != null) { camera.RemoveActiveUIElement("BaseBuilderMenu"); camera.SetCanLook(_oldLook); camera.LockMouse(true); }
        if (PlayerSingleton<PlayerMovement>.Instance != null) PlayerSingleton<PlayerMovement>.Instance._canMove = _oldMove;
    }

    /// <summary>
    /// Disposing twice does nothing. Otherwise it closes, disposes the picker, destroys every
    /// texture and sprite made here, empties the sprite cache and destroys the canvas.
    /// </summary>
    public void Dispose()
    {
        if (_root == null) return;
        Close();
        _picker?.Dispose();
        foreach (UnityEngine.Object graphic in _art) UnityEngine.Object.Destroy(graphic);
        _art.Clear();
        _finishSprites.Clear();
        UnityEngine.Object.Destroy(_root);
    }
}
