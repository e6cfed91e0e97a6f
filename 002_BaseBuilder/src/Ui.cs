#nullable enable
using System;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BaseBuilder;

/// <summary>
/// The toolkit every window of the mod is built with: one dark theme, one scale shared by all its
/// canvases, and small builders that make real UI objects (images, TextMeshPro labels, buttons,
/// layout groups). Sizes are in panel units; <see cref="Factor"/> turns them into screen pixels.
/// </summary>
internal static class Ui
{
    internal static readonly Color Window = new(0.075f, 0.085f, 0.095f, 0.97f), Glass = new(0.06f, 0.07f, 0.08f, 0.82f),
        Card = new(0.14f, 0.155f, 0.17f, 1f), CardHover = new(0.19f, 0.21f, 0.23f, 1f),
        Accent = new(0.96f, 0.70f, 0.26f, 1f), AccentHover = new(1f, 0.78f, 0.38f, 1f), Ink = new(0.09f, 0.07f, 0.04f, 1f),
        Text = new(0.93f, 0.94f, 0.95f, 1f), Muted = new(0.62f, 0.66f, 0.70f, 1f), Faint = new(0.42f, 0.45f, 0.48f, 1f),
        Good = new(0.45f, 0.82f, 0.52f, 1f), Warn = new(1f, 0.56f, 0.34f, 1f);

    /// <summary>Screen pixels per panel unit, as last set by <see cref="Scale"/>; every canvas shares it.</summary>
    internal static float Factor { get; private set; } = 1f;
    internal static float ScreenWidth => Screen.width / Factor;
    internal static float ScreenHeight => Screen.height / Factor;

    private static Sprite? _disc, _ring;

    /// <summary>A screen overlay canvas kept across scenes, drawn above the game's UI at <paramref name="sortOrder"/>.</summary>
    internal static Canvas Canvas(string name, int sortOrder, out GameObject root, out CanvasScaler scaler)
    {
        root = new GameObject(name);
        UnityEngine.Object.DontDestroyOnLoad(root);
        var canvas = root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = sortOrder;
        scaler = root.AddComponent<CanvasScaler>();
        root.AddComponent<GraphicRaycaster>();
        Scale(scaler);
        return canvas;
    }

    /// <summary>Fits the canvas to the screen and the player's interface size; the largest window decides.</summary>
    internal static void Scale(CanvasScaler scaler)
    {
        BuilderUiScale.Apply(scaler, BuilderMenu.SettingsSize.x, BuilderMenu.SettingsSize.y);
        Factor = scaler.scaleFactor;
    }

    internal static RectTransform Rect(Transform parent, string name)
    {
        var go = new GameObject(name);
        var rect = go.AddComponent<RectTransform>();
        rect.SetParent(parent, false);
        return rect;
    }

    /// <summary>Stretches over the parent, inset by the given edges.</summary>
    internal static RectTransform Fill(RectTransform rect, float left, float top, float right, float bottom)
    {
        rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.pivot = new Vector2(.5f, .5f);
        rect.offsetMin = new Vector2(left, bottom);
        rect.offsetMax = new Vector2(-right, -top);
        return rect;
    }

    /// <summary>Pins the rect's <paramref name="pivot"/> to one <paramref name="anchor"/> point of the parent.</summary>
    internal static RectTransform At(RectTransform rect, Vector2 anchor, Vector2 pivot, Vector2 position, Vector2 size)
    {
        rect.anchorMin = rect.anchorMax = anchor; rect.pivot = pivot;
        rect.anchoredPosition = position; rect.sizeDelta = size;
        return rect;
    }

    /// <summary>The size a layout gives the element; -1 leaves that one to the layout.</summary>
    internal static LayoutElement Size(Component item, float width = -1, float height = -1, float flexible = -1)
    {
        var element = item.gameObject.GetComponent<LayoutElement>() ?? item.gameObject.AddComponent<LayoutElement>();
        element.preferredWidth = width; element.preferredHeight = height; element.flexibleWidth = flexible;
        var rect = item.gameObject.GetComponent<RectTransform>();
        if (rect != null)
            rect.sizeDelta = new Vector2(width >= 0 ? width : rect.sizeDelta.x, height >= 0 ? height : rect.sizeDelta.y);
        return element;
    }

    internal static float Width(TextMeshProUGUI label) => label.preferredWidth;

    /// <summary>A filled panel; a radius rounds its corners.</summary>
    internal static Image Box(Transform parent, string name, Color colour, float radius = 0, bool raycast = false)
    {
        var image = Rect(parent, name).gameObject.AddComponent<Image>();
        image.color = colour;
        image.raycastTarget = raycast;
        if (radius > 0) Round(image, Disc(false), radius);
        return image;
    }

    /// <summary>A ring drawn over the whole parent, taking no part in its layout.</summary>
    internal static Image Outline(Transform parent, Color colour, float radius)
    {
        var image = Rect(parent, "Outline").gameObject.AddComponent<Image>();
        Fill(image.rectTransform, 0, 0, 0, 0);
        image.color = colour; image.raycastTarget = false;
        Round(image, Disc(true), radius);
        image.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        return image;
    }

    internal static Sprite Circle() => Disc(false);

    private static void Round(Image image, Sprite sprite, float radius)
    {
        image.sprite = sprite;
        image.type = Image.Type.Sliced;
        // The art's corner is 32 pixels; this multiplier draws it at the asked radius.
        image.pixelsPerUnitMultiplier = 32f / radius;
    }

    /// <summary>A 64-pixel white disc (or 3-pixel ring) whose 32-pixel corners slice into rounded boxes.</summary>
    private static Sprite Disc(bool ring)
    {
        var cached = ring ? _ring : _disc;
        if (cached != null) return cached;
        const int size = 64;
        var pixels = new Color32[size * size];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float d = MathF.Sqrt((x + .5f - 32f) * (x + .5f - 32f) + (y + .5f - 32f) * (y + .5f - 32f));
                // One pixel of soft edge outside, and for the ring inside as well.
                float alpha = Math.Clamp(32f - d, 0f, 1f) * (ring ? Math.Clamp(d - 28f, 0f, 1f) : 1f);
                pixels[y * size + x] = new Color32(255, 255, 255, (byte)(alpha * 255f));
            }
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
        { name = ring ? "BaseBuilder ring" : "BaseBuilder disc", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.DontUnloadUnusedAsset };
        texture.SetPixels32(pixels);
        texture.Apply(false, true);
        var sprite = Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(.5f, .5f), 100f, 0,
            SpriteMeshType.FullRect, new Vector4(31, 31, 31, 31));
        sprite.name = texture.name; sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return ring ? _ring = sprite : _disc = sprite;
    }

    internal static TextMeshProUGUI Label(Transform parent, string name, string text, float size, Color colour,
        bool bold = false, TextAlignmentOptions align = TextAlignmentOptions.Left)
    {
        var label = Rect(parent, name).gameObject.AddComponent<TextMeshProUGUI>();
        label.text = text; label.fontSize = size; label.color = colour; label.alignment = align;
        label.fontStyle = bold ? FontStyles.Bold : FontStyles.Normal;
        label.enableWordWrapping = false; label.raycastTarget = false;
        return label;
    }

    /// <summary>A named picture from <see cref="UiIcons"/>, square at the given size.</summary>
    internal static Image Icon(Transform parent, string name, float size, Color colour)
    {
        var image = Rect(parent, "Icon " + name).gameObject.AddComponent<Image>();
        image.sprite = UiIcons.Get(name); image.color = colour; image.raycastTarget = false; image.preserveAspect = true;
        image.rectTransform.sizeDelta = new Vector2(size, size);
        return image;
    }

    /// <summary>A keycap: the key's name on a small rounded plate, as wide as its text needs.</summary>
    internal static RectTransform Key(Transform parent, string key, float size = 11f)
    {
        var plate = Box(parent, "Key " + key, new Color(1f, 1f, 1f, .12f), 5);
        var label = Label(plate.transform, "Key", key, size, Text, true, TextAlignmentOptions.Center);
        Fill(label.rectTransform, 0, 0, 0, 0);
        float height = size + 11f;
        Size(plate, Math.Max(height, Width(label) + 10f), height);
        return plate.rectTransform;
    }

    /// <summary>A rounded panel that lays its children out in a line and takes their size.</summary>
    internal static RectTransform Chip(Transform parent, string name, Color colour, float radius, float spacing,
        float horizontal, float vertical)
    {
        var rect = Box(parent, name, colour, radius).rectTransform;
        Row(rect, spacing, horizontal, vertical, TextAnchor.MiddleLeft, false);
        Fit(rect, true);
        return rect;
    }

    /// <summary>Lays the children out left to right; <paramref name="child"/> lets them stretch.</summary>
    internal static HorizontalLayoutGroup Row(Transform parent, float spacing = 0, float horizontal = 0, float vertical = 0,
        TextAnchor anchor = TextAnchor.MiddleLeft, bool child = true)
        => Group(parent.gameObject.AddComponent<HorizontalLayoutGroup>(), spacing, horizontal, vertical, anchor, child);

    internal static HorizontalLayoutGroup Row(Transform parent, float spacing, TextAnchor align) => Row(parent, spacing, anchor: align);

    /// <summary>Lays the children out top to bottom, sized by them.</summary>
    internal static VerticalLayoutGroup Column(Transform parent, float spacing = 0, float padding = 0,
        TextAnchor anchor = TextAnchor.UpperLeft, bool child = true)
        => Group(parent.gameObject.AddComponent<VerticalLayoutGroup>(), spacing, padding, padding, anchor, child);

    private static T Group<T>(T group, float spacing, float horizontal, float vertical, TextAnchor anchor, bool child)
        where T : HorizontalOrVerticalLayoutGroup
    {
        group.spacing = spacing; group.childAlignment = anchor;
        group.padding = new RectOffset((int)horizontal, (int)horizontal, (int)vertical, (int)vertical);
        group.childControlWidth = group.childControlHeight = true;
        group.childForceExpandWidth = group.childForceExpandHeight = child;
        // A group pinned at a point has no size of its own, so it takes its children's.
        var rect = group.gameObject.GetComponent<RectTransform>();
        bool point = rect.anchorMin == rect.anchorMax;
        if (point || group is VerticalLayoutGroup) Fit(rect, point && group is HorizontalLayoutGroup);
        return group;
    }

    /// <summary>Sizes the rect to its content: its height, and its width too when <paramref name="wide"/>.</summary>
    private static void Fit(RectTransform rect, bool wide)
    {
        var fitter = rect.gameObject.GetComponent<ContentSizeFitter>() ?? rect.gameObject.AddComponent<ContentSizeFitter>();
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        if (wide) fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
    }

    /// <summary>Makes an image a button that tints it: its own colour gives way to these three.</summary>
    internal static Button Clickable(Image image, Action action, Color normal, Color hover, Color pressed)
    {
        image.color = Color.white; image.raycastTarget = true;
        var button = image.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        ColorBlock colours = button.colors;
        colours.normalColor = colours.selectedColor = normal; colours.highlightedColor = hover; colours.pressedColor = pressed;
        colours.disabledColor = new Color(normal.r, normal.g, normal.b, normal.a * .45f); colours.colorMultiplier = 1f; colours.fadeDuration = .08f;
        button.colors = colours;
        button.onClick.AddListener(action);
        return button;
    }

    private static (Color normal, Color hover, Color pressed, Color text) Tone(UiTone tone) => tone switch
    {
        UiTone.Primary => (Accent, AccentHover, Accent * .85f, Ink),
        UiTone.Danger => (new(.55f, .17f, .15f), new(.68f, .22f, .19f), new(.44f, .13f, .12f), Text),
        UiTone.Ghost => (new(1f, 1f, 1f, 0f), new(1f, 1f, 1f, .08f), new(1f, 1f, 1f, .04f), Muted),
        _ => (Card, CardHover, new(.11f, .12f, .13f), Text),
    };

    /// <summary>A rounded button: an optional icon, then its label; a width of -1 fits the content.</summary>
    internal static Button Button(Transform parent, string name, string label, Action action, UiTone tone,
        string? icon = null, float height = 34, float width = -1, float size = 14f)
    {
        var (normal, hover, pressed, ink) = Tone(tone);
        var back = Box(parent, name, normal, 8, true);
        var button = Clickable(back, action, normal, hover, pressed);
        var row = Row(back.transform, 7, 12, 0, TextAnchor.MiddleCenter, false);
        if (width >= 0 && width <= height + 4) row.padding = new RectOffset(0, 0, 0, 0);
        if (icon != null) Size(Icon(back.transform, icon, size + 2, tone == UiTone.Primary ? Ink : Muted), size + 2, size + 2);
        // An icon-only button still gets its (hidden) label, so Relabel can give it words later.
        Label(back.transform, "Label", label, size, ink, tone == UiTone.Primary, TextAlignmentOptions.Center).gameObject.SetActive(label.Length > 0);
        Size(back, width, height);
        return button;
    }

    /// <summary>Rewrites a button's label.</summary>
    internal static void Relabel(Button button, string label)
    {
        var text = button.GetComponentInChildren<TextMeshProUGUI>(true);
        if (text == null) return;
        text.text = label;
        text.gameObject.SetActive(label.Length > 0);
    }

    /// <summary>An on/off pill; clicking it calls <paramref name="toggle"/> (the caller redraws).</summary>
    internal static Button Switch(Transform parent, string name, bool on, Action toggle, bool enabled)
    {
        var track = Box(parent, name, on ? Accent : Card, 12, true);
        Size(track, 46, 24);
        var button = Clickable(track, toggle, on ? Accent : Card, on ? AccentHover : CardHover, on ? Accent * .85f : Card);
        button.interactable = enabled;
        var knob = Box(track.transform, "Knob", on ? Ink : Muted);
        knob.sprite = Circle();
        At(knob.rectTransform, new Vector2(on ? 1 : 0, .5f), new Vector2(on ? 1 : 0, .5f), new Vector2(on ? -4 : 4, 0), new Vector2(16, 16));
        return button;
    }

    /// <summary>A value between a minus and a plus button; a missing step leaves its button disabled.</summary>
    internal static void Stepper(Transform parent, string name, string value, Action? down, Action? up, float width)
    {
        Button(parent, name + " down", "", down ?? (() => { }), UiTone.Secondary, "minus", 32, 32, 15f).interactable = down != null;
        Size(Label(parent, name, value, 15, Text, true, TextAlignmentOptions.Center), width, 32);
        Button(parent, name + " up", "", up ?? (() => { }), UiTone.Secondary, "plus", 32, 32, 15f).interactable = up != null;
    }
}
