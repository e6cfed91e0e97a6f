using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BaseBuilder;

// The mod's on-screen overlay: one canvas above the game's own UI holding the
// build controls, key prompts, mode line, crosshair notes, door prompt, build hint
// and notices. Elements are re-laid out only when their content or the screen
// changes, never every frame.
sealed class BuilderHud : IDisposable
{
    sealed class Slot
    {
        public Image Back = null!, Piece = null!, Ring = null!;
        public TextMeshProUGUI Count = null!;
        public PieceKind Kind;
        public BuildStyle Style;
        public bool Shown;
    }

    // A notice card: fades in, stays until Until, then fades out.
    sealed class Toast
    {
        public RectTransform Root = null!;
        public CanvasGroup Group = null!;
        public float Until, Born;          // displayed until Until, appeared at Born
        public float Shown = -1f;          // last alpha written, to skip idle writes
        public bool Pinned;
        public string Text = "";
    }

    // Swatch colours for the four materials, in BuildStyle order.
    static readonly Color[] StyleColours =
    {
        new Color(0.64f, 0.47f, 0.31f),
        new Color(0.64f, 0.34f, 0.25f),
        new Color(0.73f, 0.71f, 0.67f),
        new Color(0.55f, 0.59f, 0.62f),
    };

    const float BarWidth = 776f;
    const float PillWidth = 470f;
    const float ToastWidth = 480f;
    const float KeyWidth = 380f;

    readonly GameObject _root;
    readonly Canvas _canvas;
    readonly CanvasScaler _scaler;

    readonly RectTransform _build, _bar, _selection, _keys, _mode, _toasts, _tip,
                           _door, _help, _info, _paintBar;
    readonly CanvasGroup _buildGroup;   // the build controls enter and leave as one
    readonly Slot[] _slots = new Slot[10];
    readonly TextMeshProUGUI _pieceName, _material, _kits, _modeText, _storey,
                             _creative, _unsaved, _placementText, _tipText, _infoText,
                             _hint, _paintName, _paintColour;
    readonly Image _modeIcon, _placementIcon;
    readonly Image _paintSwatch;
    readonly Image[] _swatches = new Image[4];
    readonly Image _swatchRing;
    readonly KeyPrompt _prompt = new();
    readonly GameObject _hintChip;
    readonly List<Toast> _toastList = new();
    Toast? _saveToast;
    TextMeshProUGUI? _hintKey;
    string _lastNotice = "", _shownReason = "", _shownInfo = "";
    float _buildAlpha;
    string _placed = "";
    readonly GameSlots _gameSlots = new();
    float _measureAt;

    float _lastFactor = -1f;
    int _lastWidth, _lastHeight;
    bool _helpOpen, _wasActive;
    bool _helpStale = true;
    int _shownPins = int.MinValue;
    (PieceKind, BuildStyle, bool, bool, uint, int) _shownSelection =
        ((PieceKind)(-1), BuildStyle.Timber, false, false, 0u, -1);
    (PaintPattern, string) _shownPaint = ((PaintPattern)(-1), "");
    (HudMode, int, bool, bool, bool, bool) _shownMode =
        ((HudMode)(-1), 0, false, false, false, false);
    (HudMode, bool, bool, string, bool) _shownKeys = ((HudMode)(-1), false, false, "", false);

    internal BuilderHud()
    {
        _canvas = Ui.Canvas("BaseBuilder HUD", sortOrder: 2000, out _root, out _scaler);
        var host = _root.transform;

        // The build controls: everything that exists only while building. They share
        // one group so the whole block fades in and out as one.
        _build = Ui.Fill(Ui.Rect(host, "Build controls"), 0, 0, 0, 0);
        _buildGroup = _build.gameObject.AddComponent<CanvasGroup>();
        // Even while faded, the block still catches clicks meant for the game.
        _buildGroup.blocksRaycasts = true;   // still blocks clicks while showing
        _buildGroup.alpha = 0;

        // SHORTCUT BAR: the ten pins plus the open-the-catalogue button.
        _bar = Ui.At(Ui.Rect(_build, "Hotbar"), new Vector2(0.5f, 0), new Vector2(0.5f, 0),
            new Vector2(0, 22), Vector2.zero);
        Ui.Row(_bar, 8, anchor: TextAnchor.LowerCenter, child: true);
        for (int i = 0; i < 10; i++)
        {
            // The loop variable is copied so that each slot's click handler keeps its own index.
            int slot = i;
            var back = Ui.Box(_bar, "Slot " + (i + 1), Ui.Glass, 12);
            Ui.Size(back, 64, 64);
            Ui.Clickable(back, () => BuilderMod.Instance?.SelectHotbar(slot),
                Ui.Glass, new Color(0.120f, 0.135f, 0.150f, 0.92f), new Color(0.05f, 0.06f, 0.07f, 0.92f));
            // The picture is the sprite the game's own catalogue uses for this piece,
            // shown in its own colours.
            var piece = Ui.Box(back.transform, "Piece", Color.white);
            piece.preserveAspect = true;
            Ui.At(piece.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(0, 1), new Vector2(50, 50));
            // The tenth slot is labelled 0, matching the 0 key.
            var number = Ui.Label(back.transform, "Number", ((i + 1) % 10).ToString(),
                size: 11, colour: Ui.Faint, bold: true, align: TextAlignmentOptions.TopLeft);
            Ui.Fill(number.rectTransform, 6, 4, 4, 3);
            var count = Ui.Label(back.transform, "Count", "", size: 12, colour: Ui.Text, bold: true,
                align: TextAlignmentOptions.BottomRight);
            Ui.Fill(count.rectTransform, 4, 4, 6, 3);
            var ring = Ui.Outline(back.transform, Ui.Accent, 12);
            ring.enabled = false;
            _slots[i] = new Slot { Back = back, Piece = piece, Ring = ring, Count = count };
        }
        var catalogue = Ui.Box(_bar, "Catalogue", Ui.Glass, 12);
        Ui.Size(catalogue, 52, 64);
        Ui.Clickable(catalogue, () => BuilderMod.Instance?.OpenPalette(),
            Ui.Glass, new Color(0.120f, 0.135f, 0.150f, 0.92f), new Color(0.05f, 0.06f, 0.07f, 0.92f));
        var cataloguePicture = Ui.Icon(catalogue.transform, "grid", 22, Ui.Muted);
        Ui.At(cataloguePicture.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
            new Vector2(0, 8), new Vector2(22, 22));
        var tabKey = Ui.Key(catalogue.transform, "Tab", 10);
        Ui.At(tabKey, new Vector2(0.5f, 0), new Vector2(0.5f, 0), new Vector2(0, 7),
            tabKey.sizeDelta);

        _selection = Ui.Chip(_build, "Selected piece", Ui.Glass, 10, 10, 14, 8);
        Ui.At(_selection, new Vector2(0.5f, 0), new Vector2(0.5f, 0), new Vector2(0, 98), Vector2.zero);
        _pieceName = Ui.Label(_selection, "Name", "", size: 16, colour: Ui.Text, bold: true,
            align: TextAlignmentOptions.Left);
        _material = Ui.Label(_selection, "Material", "", size: 14, colour: Ui.Muted,
            align: TextAlignmentOptions.Left);

        // Where the choice lives now: the current material is the marked swatch,
        // and the rest sit beside it to pick from.
        var materials = Ui.Rect(_selection, "Materials");
        Ui.Size(materials, 79, 22);
        _swatchRing = Ui.Box(materials, "Current", Ui.Text);
        _swatchRing.sprite = Ui.Circle();
        Ui.At(_swatchRing.rectTransform, new Vector2(0, 0.5f), new Vector2(0.5f, 0.5f),
            new Vector2(8, 0), new Vector2(18, 18));
        // The swatches sit 21 units apart at 8, 29, 50 and 71, inside the 79-unit row.
        for (int i = 0; i < BuilderHud.StyleColours.Length; i++)
        {
            var swatch = Ui.Box(materials, "Material " + (BuildStyle)i, BuilderHud.StyleColours[i]);
            swatch.sprite = Ui.Circle();
            Ui.At(swatch.rectTransform, new Vector2(0, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(i * 21 + 8, 0), new Vector2(13, 13));
            _swatches[i] = swatch;
        }
        Ui.Key(_selection, "F8");
        // Says "No kits" at a glance.
        _kits = Ui.Label(_selection, "Kits", "", size: 13, colour: Ui.Muted, align: TextAlignmentOptions.Left);

        // PAINT BAR: while the colour and finish are being chosen, the shortcut bar
        // gives way to that one choice.
        _paintBar = Ui.Chip(_build, "Paint", Ui.Glass, 10, 10, 14, 8);
        Ui.At(_paintBar, new Vector2(0.5f, 0), new Vector2(0.5f, 0), new Vector2(0, 22), Vector2.zero);

        _paintSwatch = Ui.Box(_paintBar, "Colour", Color.white, radius: 6);
        Ui.Size(_paintSwatch, 26, 26);
        _paintName = Ui.Label(_paintBar, "Finish", "", size: 16, colour: Ui.Text, bold: true,
            align: TextAlignmentOptions.Left);
        _paintColour = Ui.Label(_paintBar, "Colour name", "", size: 14, colour: Ui.Muted,
            align: TextAlignmentOptions.Left);
        Ui.Key(_paintBar, "Tab");
        var changing = Ui.Label(_paintBar, "Change", "", size: 13, colour: Ui.Muted,
            align: TextAlignmentOptions.Left);
        changing.text = "Change";

        // KEY PROMPTS: a column anchored at the lower right corner, so a varying
        // number of rows never moves its anchor. Width is the widest row.
        _keys = Ui.At(Ui.Rect(_build, "Keys"), new Vector2(1, 0), new Vector2(1, 0), new Vector2(-22, 22), Vector2.zero);
        Ui.Column(_keys, 6, anchor: TextAnchor.LowerRight).childForceExpandWidth = false;
        _keys.gameObject.GetComponent<ContentSizeFitter>().horizontalFit = ContentSizeFitter.FitMode.PreferredSize;

        // MODE LINE: where we are, and on which storey, visible while building.
        _mode = Ui.Chip(_build, "Mode", Ui.Glass, 16, 9, 14, 7);
        Ui.At(_mode, new Vector2(0.5f, 1), new Vector2(0.5f, 1), new Vector2(0, -18), Vector2.zero);
        _modeIcon = Ui.Icon(_mode, "hammer", 18, Ui.Accent);
        Ui.Size(_modeIcon, 18, 18);
        _modeText = Ui.Label(_mode, "Mode text", "Building", size: 15, colour: Ui.Text, bold: true,
            align: TextAlignmentOptions.Left);
        _storey = Ui.Label(_mode, "Storey", "", size: 14, colour: Ui.Muted,
            align: TextAlignmentOptions.Left);
        _placementIcon = Ui.Icon(_mode, "snap", 16, Ui.Muted);
        Ui.Size(_placementIcon, 16, 16);
        _placementText = Ui.Label(_mode, "Placement", "", size: 14, colour: Ui.Muted,
            align: TextAlignmentOptions.Left);
        _creative = Ui.Label(_mode, "Creative", "Creative", size: 13, colour: Ui.Accent, bold: true,
            align: TextAlignmentOptions.Left);
        _unsaved = Ui.Label(_mode, "Unsaved", "Not saved yet", size: 13, colour: Ui.Warn,
            align: TextAlignmentOptions.Left);
        _unsaved.gameObject.SetActive(false);

        // LIMIT NOTICE beside the crosshair.
        _tip = Ui.Chip(_build, "Crosshair tip", Ui.Glass, 9, 7, 10, 6);
        Ui.At(_tip, new Vector2(0.5f, 0.5f), new Vector2(0, 0.5f), new Vector2(26, -2), Vector2.zero);
        Ui.Size(Ui.Icon(_tip, "warning", 16, Ui.Warn), 16, 16);
        _tipText = Ui.Label(_tip, "Reason", "", size: 14, colour: Ui.Warn,
            align: TextAlignmentOptions.Left);

        // CROSSHAIR INFO: a plain label beside the reticle, with no panel behind it.
        _info = Ui.Chip(_build, "Crosshair info", new Color(0, 0, 0, 0), 9, 6, 4, 2);
        Ui.At(_info, new Vector2(0.5f, 0.5f), new Vector2(0, 0.5f), new Vector2(26, -2), Vector2.zero);
        _infoText = Ui.Label(_info, "Info", "", size: 14, colour: Ui.Text,
            align: TextAlignmentOptions.Left);
        _infoText.gameObject.AddComponent<Shadow>().effectColor = new Color(0, 0, 0, 0.8f);

        // DOOR PROMPT
        _door = Ui.Chip(host, "Door prompt", Ui.Glass, 9, 8, 10, 6);
        Ui.At(_door, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 1), new Vector2(0, -46), Vector2.zero);
        Ui.Key(_door, "E", 13);
        Ui.Label(_door, "Text", "Open or close door", size: 14, colour: Ui.Text,
            align: TextAlignmentOptions.Left);

        // TOASTS, top-right.
        _toasts = Ui.At(Ui.Rect(host, "Toasts"), new Vector2(1, 1), new Vector2(1, 1),
            new Vector2(-22, -18), Vector2.zero);
        Ui.Column(_toasts, 8, anchor: TextAnchor.UpperRight).childForceExpandWidth = false;
        _toasts.gameObject.GetComponent<ContentSizeFitter>().horizontalFit = ContentSizeFitter.FitMode.PreferredSize;

        // KEYS HELP: the full list, in a window in the same corner as the prompts.
        _help = Ui.At(Ui.Rect(host, "Keys help"), new Vector2(1, 0), new Vector2(1, 0), new Vector2(-22, 22), Vector2.zero);
        var helpBack = Ui.Box(_help, "Back", Ui.Window, 12);
        Ui.Fill(helpBack.rectTransform, 0, 0, 0, 0);
        // Placed first so it draws behind the rows.
        helpBack.transform.SetAsFirstSibling();
        Ui.Column(_help, 7, padding: 16);
        _help.gameObject.GetComponent<ContentSizeFitter>().horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
        // The panel fills the window but takes no part in the column layout.
        helpBack.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        _help.gameObject.SetActive(false);

        // BUILD HINT: the key that starts building.
        var hintRoot = Ui.Chip(host, "Build hint", Ui.Glass, 9, 8, 10, 6);
        _hintChip = hintRoot.gameObject;
        Ui.At(_hintChip.GetComponent<RectTransform>(), Vector2.zero, Vector2.zero,
            new Vector2(18, 16), Vector2.zero);
        var hintKey = Ui.Key(_hintChip.transform, "F7");
        _hintKey = hintKey.GetComponentInChildren<TextMeshProUGUI>();
        _hint = Ui.Label(_hintChip.transform, "Text", "Build-A-Base", size: 13, colour: Ui.Text,
            align: TextAlignmentOptions.Left);
        _hintChip.SetActive(false);

        _door.gameObject.SetActive(false);
        _tip.gameObject.SetActive(false);
        _info.gameObject.SetActive(false);
        _paintBar.gameObject.SetActive(false);
    }

    // The piece's own catalogue icon. When this style has none, the first style
    // that has one stands in rather than drawing nothing.
    static Sprite? PieceIcon(PieceKind kind, BuildStyle style)
    {
        if (CommerceCatalog.Definitions.TryGetValue(CommerceCatalog.ItemId(kind, style), out var def)
            && def.Icon != null)
            return def.Icon;
        // Fallback order follows BuildQuickbar.Styles; null means no style of this piece has an
        // icon.
        foreach (var candidate in BuildQuickbar.Styles)
            if (CommerceCatalog.Definitions.TryGetValue(CommerceCatalog.ItemId(kind, candidate), out def)
                && def.Icon != null)
                return def.Icon;
        return null;
    }

    // Negative storeys are basements; zero is the ground floor.
    internal static string StoreyName(int storey) =>
        storey < 0 ? "Basement"
        : storey switch
        {
            0 => "Ground floor",
            1 => "First floor",
            2 => "Second floor",
            3 => "Third floor",
            _ => $"Floor {storey}"
        };

    static string PieceLabel(PieceKind kind, BuildStyle style) =>
        kind == PieceKind.DeliverySpot ? "Delivery bay" : VanillaUi.PieceName(kind);

    static IEnumerable<(string[] keys, string action)> Keys(HudState s, bool all)
    {
        // Painting changes which tool the game has, so the prompts are the tool's
        // own rather than the placing set with its keys swapped out.
        if (s.Mode == HudMode.Painting)
        {
            yield return (new[] { "LMB" }, "Paint");
            yield return (new[] { "RMB" }, "Back to building");
            yield return (new[] { "Tab" }, "Finishes and colours");
            if (all) yield return (new[] { KeyPrompt.KeyLabel(s.ToggleKey) }, "Stop building");
            yield break;
        }

        // A blueprint being placed answers to different keys than a piece.
        if (s.Mode == HudMode.Blueprint)
        {
            yield return (new[] { "LMB" }, "Build blueprint");
            yield return (new[] { "Q", "E" }, "Turn");
            yield return (new[] { "PgUp", "PgDn" }, "Height");
            yield return (new[] { "Esc" }, "Cancel");
            if (all) yield return (new[] { "Home" }, "Reset height");
            yield break;
        }

        // The earth-work answers to something else entirely: the mouse wheel is the
        // tool's size, so none of the placing keys apply.
        if (s.Mode == HudMode.Groundwork)
        {
            yield return (new[] { "LMB" }, "Shape ground");
            yield return (new[] { "Wheel" }, "Size");
            yield return (new[] { "T" }, "Flatten or restore");
            yield return (new[] { "Esc" }, "Done");
            if (all)
            {
                yield return (new[] { "Shift" }, "Match base height");
                yield return (new[] { "Ctrl", "Z" }, "Undo");
            }
            yield break;
        }

        if (s.Mode == HudMode.Capture)
        {
            yield return (new[] { "LMB" }, "Pick corners");
            yield return (new[] { "RMB" }, "Start again");
            yield return (new[] { "Esc" }, "Cancel");
            yield break;
        }

        if (s.Mode == HudMode.Locked)
        {
            yield return (new[] { "←", "→", "↑", "↓" }, "Nudge");
            yield return (new[] { "LMB" }, "Place");
            yield return (new[] { "Q", "E" }, "Rotate");
            yield return (new[] { "T" }, "Unlock");
            if (all)
            {
                yield return (new[] { "Shift" }, "Fine steps");
                yield return (new[] { "PgUp", "PgDn" }, "Height");
            }
            yield break;
        }

        // Moving changes what a left click means, so it gets its own prompts
        // rather than the placing ones.
        if (s.Mode == HudMode.Moving)
        {
            yield return (new[] { "LMB" }, "Put it here");
            yield return (new[] { "Q", "E" }, "Rotate");
            yield return (new[] { "PgUp", "PgDn" }, "Height");
            yield return (new[] { "Esc" }, "Stop moving");
            yield break;
        }

        // Aiming at an existing piece changes what each key means, so it gets its
        // own prompts rather than the placing ones.
        if (s.Hovering && !all)
        {
            yield return (new[] { "LMB" }, "Place");
            yield return (new[] { "RMB", "RMB" }, "Remove");
            yield return (new[] { "MMB" }, "Copy this piece");
            yield return (new[] { "M" }, "Move it");
            if (s.Basement)
                // Advertised only where the tool works.
                yield return (new[] { "PgDn" }, "Dig a basement under it");
            yield break;
        }

        yield return (new[] { "LMB" }, "Place");
        yield return (new[] { "Q", "E" }, "Rotate");
        yield return (new[] { "PgUp", "PgDn" }, "Height");
        yield return (new[] { "G" }, s.Free ? "Snap to base" : "Free placement");

        if (!all) yield break;
        yield return (new[] { "1–0" }, "Hotbar");
        yield return (new[] { "Wheel" }, "Next piece");
        yield return (new[] { "[", "]" }, "Previous or next piece");
        yield return (new[] { "Tab" }, "Catalogue");
        yield return (new[] { "F8" }, "Material");
        yield return (new[] { "RMB", "RMB" }, "Remove");
        yield return (new[] { "MMB" }, "Copy aimed piece");
        yield return (new[] { "M" }, "Move aimed piece");
        yield return (new[] { "U" }, "Restyle aimed piece");
        yield return (new[] { "T" }, "Lock preview");
        yield return (new[] { "Alt" }, "Start a separate base");
        yield return (new[] { "Home" }, "Reset height");
        yield return (new[] { "Ctrl", "Z" }, "Undo");
        yield return (new[] { "F10" }, "Your bases");
        yield return (new[] { KeyPrompt.KeyLabel(s.ToggleKey) }, "Stop building");
    }

    static void KeyRow(Transform parent, string[] keys, string action, bool chip)
    {
        var row = chip
            ? Ui.Chip(parent, "Key row", Ui.Glass, 9, 7, 9, 5)
            : Ui.Rect(parent, "Key row");
        if (!chip) Ui.Row(row, spacing: 7, anchor: TextAnchor.MiddleLeft);
        for (int i = 0; i < keys.Length; i++)
        {
            // Two identical keys are one meaning, not two faint boxes.
            if (i > 0 && keys.Length == 2 && keys[0] == keys[1])
            {
                Ui.Label(row, "Times", "×2", size: 12, colour: Ui.Muted,
                    bold: true, align: TextAlignmentOptions.Left);
                break;
            }
            Ui.Key(row, keys[i]);
        }
        Ui.Label(row, "Action", action, size: 14, colour: chip ? Ui.Text : Ui.Muted,
            align: TextAlignmentOptions.Left);
    }

    // Rebuilt only when the content changes, never per frame.
    void Rebuild(RectTransform host,
                 IEnumerable<(string[] keys, string action)> rows,
                 bool chip, string? title = null)
    {
        // Destroy() only takes effect at the end of the frame, so the old rows are
        // hidden at once as well.
        for (int i = host.childCount - 1; i >= 0; i--)
        {
            var child = host.GetChild(i);
            if (child.name == "Back") continue;   // the help window's panel
            child.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(child.gameObject);
        }
        if (title != null)
            Ui.Size(Ui.Label(host, "Title", title, size: 15, colour: Ui.Text, bold: true,
                align: TextAlignmentOptions.Left), height: 22);
        foreach (var (keys, action) in rows) KeyRow(host, keys, action, chip);
        if (chip)
        {
            var more = Ui.Chip(host, "More", Ui.Glass, 9, 7, 9, 5);
            Ui.Key(more, "H");
            Ui.Label(more, "Action", "All keys", size: 14, colour: Ui.Muted,
                align: TextAlignmentOptions.Left);
        }
    }

    // Join an existing matching note instead of stacking duplicates.
    void AddToast(string text, string icon, Color tint, float seconds, bool pinned = false)
    {
        // Only unpinned cards are joined. A repeat of their text just pushes back their end time,
        // so pinned cards are never extended or reused this way.
        foreach (var existing in _toastList)
            if (existing.Text == text && !existing.Pinned)
            { existing.Until = Time.unscaledTime + seconds; return; }
        var card = Ui.Chip(_toasts, "Toast", Ui.Glass, 10, 9, 12, 8);
        var group = card.gameObject.AddComponent<CanvasGroup>();
        group.alpha = 0f;
        Ui.Size(Ui.Icon(card, icon, 17, tint), 17, 17);
        var label = Ui.Label(card, "Text", text, size: 15, colour: Ui.Text,
            align: TextAlignmentOptions.Left);
        label.enableWordWrapping = true;
        label.overflowMode = TextOverflowModes.Overflow;
        // Capped at 440 units; longer notices wrap.
        Ui.Size(label, Math.Min(440, Ui.Width(label) + 2));
        var toast = new Toast
        {
            Root = card,
            Group = group,
            Until = Time.unscaledTime + seconds,
            Born = Time.unscaledTime,
            Text = text,
            Pinned = pinned
        };
        _toastList.Add(toast);
        // Pinned cards do not count toward the limit of three. Past that limit, the oldest
        // unpinned card is made due now so it starts fading out.
        while (_toastList.Count(t => !t.Pinned) > 3)
        {
            var oldest = _toastList.First(t => !t.Pinned);
            // Min keeps an end time that has already passed, so a card that is mid-fade is not
            // restarted.
            oldest.Until = Math.Min(oldest.Until, Time.unscaledTime);
            break;
        }
        if (pinned) _saveToast = toast;
    }

    // Tone by what the notice says, so failures read as warnings.
    static (string icon, Color tint) NoticeLook(string text)
    {
        string l = text.ToLowerInvariant();
        if (l.Contains("can't") || l.Contains("cannot") || l.Contains("isn't") || l.Contains("not ")
            || l.Contains("failed") || l.Contains("no ") || l.Contains("out of"))
            return ("warning", Ui.Warn);
        if (l.StartsWith("built") || l.Contains("placed") || l.Contains("saved") || l.Contains("removed")
            || l.Contains("added") || l.Contains("copied") || l.Contains("confirmed")
            || l.Contains("pinned"))
            return ("check", Ui.Good);
        return ("info", Ui.Muted);
    }

    void Place(HudState s, bool active, bool hint)
    {
        // Dormant while nothing here can show.
        if (!active && !hint && _toastList.Count == 0) return;
        // A forced re-measure runs once the game's hotbar has settled.
        if (_measureAt > 0 && Time.unscaledTime >= _measureAt)
        {
            _measureAt = 0;
            UiSpace.Tick(force: true);
        }
        else UiSpace.Tick();
        float w = Ui.ScreenWidth, h = Ui.ScreenHeight;
        // Width taken by an open side panel, kept clear of.
        float reserved = s.Drawer;
        // Positions are worked out again only when this signature changes. Sizes are rounded to
        // whole units, so tiny float drift does not trigger a re-layout.
        string signature = $"{UiSpace.Version}|{w:0}|{h:0}|{reserved:0}|{active}|{hint}";
        if (signature == _placed) return;
        _placed = signature;

        // This is the right edge of the usable area: a 22-unit margin plus any width taken by the
        // drawer.
        float rightLimit = w - (22 + reserved);
        _toasts.anchoredPosition = new Vector2(-(22 + reserved),
            UiSpace.Below(rightLimit - ToastWidth, rightLimit, h * 0.6f, 10, h - 18) - h);
        if (hint)
            _hintChip.GetComponent<RectTransform>().anchoredPosition = new Vector2(
                18, UiSpace.Above(0, 440, h * 0.3f, 12, 16));
        // The hint and toasts can show without building, but the blocks below exist only while
        // building.
        if (!active) return;

        // Each block looks where its own content lives, since the blocks are
        // different sizes and must not land on top of one another.
        float innerRight = w - reserved;
        float barCentre = Centre(w, innerRight, BarWidth);
        float span = UiSpace.FreeSpan(BarWidth, h * 0.3f, barCentre, 12, innerRight);
        // NaN means no clear span was found, so the bar keeps the centre chosen above.
        if (!float.IsNaN(span)) barCentre = span;
        float barY = UiSpace.Above(barCentre - BarWidth / 2f, barCentre + BarWidth / 2f, h * 0.3f, 12, 22);
        // The bar and the panels stacked on it are anchored at bottom centre, so their x is the
        // distance from w/2. The paint bar and the selection sit 10 and 78 units above the bar.
        _bar.anchoredPosition = new Vector2(barCentre - w / 2f, barY);
        _paintBar.anchoredPosition = new Vector2(barCentre - w / 2f, barY + 10);
        _selection.anchoredPosition = new Vector2(barCentre - w / 2f, barY + 78);
        float modeCentre = Centre(w, innerRight, PillWidth);
        _mode.anchoredPosition = new Vector2(modeCentre - w / 2f,
            UiSpace.Below(modeCentre - PillWidth / 2f, modeCentre + PillWidth / 2f, h * 0.7f, 10, h - 18) - h);

        float keyCentre = UiSpace.Above(w - 22 - KeyWidth, w - 22, h * 0.45f, 12, 22);
        _keys.anchoredPosition = new Vector2(-22, keyCentre);
        _help.anchoredPosition = new Vector2(-22, keyCentre);
    }

    // The middle of the band left over once the drawer has its corner.
    static float Centre(float w, float free, float width) =>
        Math.Min(w / 2, Math.Max(width / 2 + 12, free - 12 - width / 2));

    // The game's own hotbar slots are hidden while building and restored
    // afterwards; a change schedules a re-measure.
    void Slots(bool building)
    {
        bool was = _gameSlots.Active;
        if (building) _gameSlots.Hide();
        else if (was) _gameSlots.Restore();
        // Hiding or restoring the game's slots changes what occupies the screen. Measuring again
        // 0.05 s later lets those slots settle first.
        if (was != _gameSlots.Active)
            _measureAt = Time.unscaledTime + 0.05f;
    }

    // ---------------------------------------------------------------- lifecycle

    // Re-scales the canvas whenever the screen size or the mod's UI scale changes,
    // then refreshes each block whose content changed.
    public void Update(HudState s)
    {
        // Rescaling happens only when the screen size or the mod's UI scale changes, never every
        // frame.
        if (Screen.width != _lastWidth || Screen.height != _lastHeight
            || BuilderUiScale.Factor != _lastFactor)
        {
            _lastWidth = Screen.width;
            _lastHeight = Screen.height;
            _lastFactor = BuilderUiScale.Factor;
            Ui.Scale(_scaler);
        }
        bool keyChanged = _prompt.Set(s.Hint, s.ToggleKey);
        // The start hint is held back on any frame where the prompt reports a key change.
        bool showHint = s.Hint && !keyChanged;
        if (_hintChip.activeSelf != showHint) _hintChip.SetActive(showHint);
        if (showHint)
        {
            _hint.text = "Build-A-Base";
            string keyText = KeyPrompt.KeyLabel(s.ToggleKey);
            // The key label is rewritten only when the toggle key's name has changed.
            if (_hintKey != null && _hintKey.text != keyText) _hintKey.text = keyText;
        }

        if (s.ShowNotice && s.Notice.Length > 0 && s.Notice != _lastNotice)
        {
            var (icon, tint) = NoticeLook(s.Notice);
            // The duration grows with the notice's length and is clamped to 3–9 seconds. A
            // 20-character notice gets 2.5 + 0.9 = 3.4 s, a 10-character one would get 2.95 s and
            // is raised to 3 s, and a 150-character one would get 9.25 s and is cut to 9 s.
            AddToast(s.Notice, icon, tint, Math.Clamp(2.5f + s.Notice.Length * 0.045f, 3f, 9f));
        }
        // The last notice is forgotten whenever notices are not being shown. The same text showing
        // up again later therefore makes a fresh card instead of being treated as already seen.
        _lastNotice = s.ShowNotice ? s.Notice : "";

        if (s.SaveBlocked.Length > 0)
        {
            string wanted = "Saving paused: " + s.SaveBlocked;
            if (_saveToast == null || _saveToast.Text != wanted)
            {
                // Setting Until to 0 puts the old card past its end time, so Animate fades it out
                // and destroys it. The new message then gets its own card.
                if (_saveToast != null) _saveToast.Until = 0;
                _saveToast = null;
                // float.MaxValue keeps this card up for as long as saving stays paused. It goes
                // only when a different message replaces it or the pause ends and Until is zeroed.
                AddToast(wanted, "warning", Ui.Warn, float.MaxValue, pinned: true);
            }
        }
        else if (_saveToast != null)
        {
            // The pause has ended, so the pinned card is released to fade out the same way.
            _saveToast.Until = 0;
            _saveToast = null;
        }

        bool door = s.Door && s.Available;
        if (_door.gameObject.activeSelf != door) _door.gameObject.SetActive(door);

        bool buildMode = s.Active && s.Available;
        Slots(s.Active);
        Place(s, buildMode, showHint);
        // This runs on the frame building becomes active.
        if (buildMode && !_wasActive)
        {
            // Coming back: show the controls and start the fade-in.
            _build.gameObject.SetActive(true);
            // If a fade-out was still in progress, the current alpha is kept so the fade reverses
            // from there. Otherwise it starts just above zero, which keeps Animate from treating
            // the block as fully faded.
            _buildAlpha = Math.Max(_buildAlpha, 0.01f);
            _buildGroup.alpha = _buildAlpha;
        }
        // Animate reads this value to choose the direction of the fade.
        _wasActive = buildMode;
        if (!buildMode)
        {
            _helpOpen = false;
            if (_help.gameObject.activeSelf) _help.gameObject.SetActive(false);
            return;
        }

        // An open drawer hides both the prompts and the help list, since it covers that corner.
        bool showKeys = !_helpOpen && s.Drawer <= 0;
        bool showHelp = _helpOpen && s.Drawer <= 0;
        if (_keys.gameObject.activeSelf != showKeys) _keys.gameObject.SetActive(showKeys);
        if (_help.gameObject.activeSelf != showHelp) _help.gameObject.SetActive(showHelp);

        bool painting = s.Mode == HudMode.Painting;
        if (_paintBar.gameObject.activeSelf != painting) _paintBar.gameObject.SetActive(painting);
        bool showSelection = !painting && s.Mode is HudMode.Placing or HudMode.Locked or HudMode.Blueprint;
        if (_selection.gameObject.activeSelf != showSelection) _selection.gameObject.SetActive(showSelection);
        // The shortcut bar has nothing to offer while the ground is shaped, a piece
        // is moved or a blueprint is captured.
        bool showBar = !painting && s.Mode is not (HudMode.Groundwork or HudMode.Moving or HudMode.Capture);
        if (_bar.gameObject.activeSelf != showBar) _bar.gameObject.SetActive(showBar);

        var pins = BuildHotbar.Pins;
        // Everything that changes what a slot shows is folded into this number. The pin loop
        // relies on int arithmetic wrapping, which is the default unchecked behaviour.
        int version = HashCode.Combine(s.Style, s.Selected, s.Purchased, s.ShowAll, painting,
            s.StockVersion);          // a new kit changes the pieces and the count
        foreach (var pin in pins) version = version * 31 + (int)pin;
        if (version != _shownPins)
        {
            _shownPins = version;
            // There are only ten slots, so the pin list must not hold more than ten entries.
            for (int i = 0; i < pins.Length; i++)
            {
                var slot = _slots[i];
                var kind = pins[i];
                // The count is every kit of this piece, whatever its material; the
                // picture shows a material the player owns where there is one.
                long held = s.Count == null ? 0 : BuildQuickbar.Styles.Sum(st => s.Count(kind, st));
                BuildStyle style = s.Purchased && s.Count != null
                    ? BuildQuickbar.OwnedStyle(kind, s.Style, false, s.Count) ?? s.Style : s.Style;
                slot.Kind = kind;
                slot.Style = style;
                var icon = BuilderHud.PieceIcon(kind, style);
                slot.Piece.sprite = icon;
                slot.Piece.enabled = icon != null;
                // Only builds that need kits can run out, so creative play never dims a pin.
                bool halted = s.Purchased && held == 0;
                // Dimmed rather than removed: the pin stays where the player put it.
                slot.Piece.color = halted ? new Color(1, 1, 1, 0.30f) : Color.white;
                // Counts are capped in display: 1500 shows as "999+".
                slot.Count.text = s.Purchased ? (held > 999 ? "999+" : held.ToString()) : "";
                slot.Count.color = halted ? Ui.Warn : Ui.Text;
                bool chosen = kind == s.Selected && !painting;
                slot.Ring.enabled = chosen;
                // The chosen slot is drawn 6% larger, on top of its ring.
                slot.Back.rectTransform.localScale = chosen ? new Vector3(1.06f, 1.06f, 1) : Vector3.one;
                slot.Back.name = "Slot " + (i + 1) + " " + PieceLabel(kind, style);
            }
        }

        var selectionKey = (s.Selected, s.Style, s.Purchased, s.ShowAll, s.Stock, s.StockVersion);
        if (showSelection && selectionKey != _shownSelection)
        {
            _shownSelection = selectionKey;
            _pieceName.text = PieceLabel(s.Selected, s.Style);
            _material.text = s.Selected == PieceKind.DeliverySpot ? ""
                : VanillaUi.MaterialName(s.Style, s.Selected);
            // The marked swatch is the current material, walking along the row as
            // the choice moves.
            int style = (int)s.Style;
            // This uses the same spacing as the swatches built in the constructor. For example,
            // style 2 puts the ring at 2 × 21 + 8 = 50.
            _swatchRing.rectTransform.anchoredPosition = new Vector2(style * 21 + 8, 0);
            // A material the player has no kit for is dimmed rather than hidden.
            for (int i = 0; i < 4; i++)
            {
                // A swatch counts as held in creative play, when everything is shown, or when
                // there is no counter to ask.
                bool held = !s.Purchased || s.ShowAll || s.Count == null
                    || s.Count(s.Selected, (BuildStyle)i) > 0;
                _swatches[i].color = held ? BuilderHud.StyleColours[i]
                    : BuilderHud.StyleColours[i] * new Color(1, 1, 1, 0.25f);
            }
            _kits.text = s.Purchased ? (s.Stock == 0 ? "No kits" : $"{s.Stock} kits") : "";
            _kits.color = s.Stock == 0 ? Ui.Warn : Ui.Muted;
            _kits.gameObject.SetActive(s.Purchased);
        }

        var paintKey = (s.Paint, s.Color);
        if (painting && paintKey != _shownPaint)
        {
            _shownPaint = paintKey;
            // The stored colour has no leading "#", so one is added for parsing.
            ColorUtility.TryParseHtmlString("#" + s.Color, out var swatch);
            // With no finish the swatch shows a neutral grey whatever colour is stored.
            _paintSwatch.color = s.Paint == PaintPattern.Natural ? new Color(0.6f, 0.6f, 0.6f) : swatch;
            _paintName.text = VanillaUi.FinishName(s.Paint);
            _paintColour.text = s.Paint == PaintPattern.Natural ? "" : VanillaUi.ColourName(s.Color);
        }

        var modeKey = (s.Mode, s.Storey, s.Free, s.Purchased, s.Host, s.Dirty);
        if (modeKey != _shownMode)
        {
            _shownMode = modeKey;
            _modeIcon.sprite = UiIcons.Get(s.Mode == HudMode.Painting ? "brush"
                : s.Mode == HudMode.Blueprint ? "blueprint"
                : s.Mode == HudMode.Groundwork ? "shovel"
                : s.Mode == HudMode.Capture ? "copy"
                : s.Mode == HudMode.Moving ? "move"
                : "hammer");
            _modeText.text = s.Mode == HudMode.Painting ? "Painting"
                : s.Mode == HudMode.Blueprint ? "Placing blueprint"
                : s.Mode == HudMode.Groundwork ? "Groundwork"
                : s.Mode == HudMode.Capture ? "Saving a blueprint"
                : s.Mode == HudMode.Moving ? "Moving"
                : s.Mode == HudMode.Locked ? "Fine adjust" : "Building";
            bool floorLine = s.Mode is HudMode.Placing or HudMode.Locked or HudMode.Blueprint;
            _storey.gameObject.SetActive(floorLine);
            _storey.text = "·  " + StoreyName(s.Storey);
            bool snap = s.Mode is HudMode.Placing or HudMode.Locked;
            _placementIcon.gameObject.SetActive(snap);
            _placementText.gameObject.SetActive(snap);
            _placementIcon.sprite = UiIcons.Get(s.Free ? "free" : "snap");
            _placementText.text = s.Free ? "Free" : "Snap";
            _creative.gameObject.SetActive(!s.Purchased);
            // Only the host saves, so other players see a faint "Host saves" note instead of a
            // warning.
            bool unsaved = !s.Host || s.Dirty;
            _unsaved.gameObject.SetActive(unsaved);
            if (unsaved)
            {
                _unsaved.text = s.Host ? "Not saved yet" : "Host saves";
                _unsaved.color = s.Host ? Ui.Warn : Ui.Faint;
            }
        }

        var contentKey = (s.Mode, s.Hovering, s.Free, s.ToggleKey, s.Basement);
        // The short prompts are rebuilt on every content change. The full list is only marked
        // stale and is rebuilt when it is open.
        if (contentKey != _shownKeys)
        {
            _shownKeys = contentKey;
            Rebuild(_keys, Keys(s, false), chip: true);
            _helpStale = true;
        }
        if (_helpOpen && _helpStale)
        {
            _helpStale = false;
            Rebuild(_help, Keys(s, true), chip: false, title: "Keys");
        }

        // The limit notice and the crosshair info share one spot. Valid decides which one shows,
        // so both can never appear at once.
        bool tip = !s.Valid && s.Reason.Length > 0;
        if (_tip.gameObject.activeSelf != tip) _tip.gameObject.SetActive(tip);
        if (tip && s.Reason != _shownReason)
        {
            _shownReason = s.Reason;
            _tipText.text = s.Reason;
            _tipText.enableWordWrapping = true;
            _tipText.overflowMode = TextOverflowModes.Overflow;
            // Long reasons wrap at the key column's width.
            Ui.Size(_tipText, Math.Min(KeyWidth, Ui.Width(_tipText) + 8));
        }

        bool info = s.Valid && s.Info.Length > 0;
        if (_info.gameObject.activeSelf != info) _info.gameObject.SetActive(info);
        if (info && s.Info != _shownInfo)
        {
            _shownInfo = s.Info;
            _infoText.text = s.Info;
        }
    }

    // Time-driven presentation that must not wait for a reason to repaint.
    internal void Animate()
    {
        // A long frame is counted as at most 0.1 s, so a stall does not make a fade jump in one
        // step.
        float dt = Math.Min(Time.unscaledDeltaTime, 0.1f), now = Time.unscaledTime;
        float want = _wasActive ? 1 : 0;
        // At 7 per second a full fade in or out takes about 0.14 s.
        float next = Mathf.MoveTowards(_buildAlpha, want, dt * 7f);
        if (next != _buildAlpha) { _buildAlpha = next; _buildGroup.alpha = next; }
        // The controls are deactivated only after they have faded fully out and building has not
        // resumed.
        if (_buildAlpha <= 0 && !_wasActive && _build.gameObject.activeSelf)
            _build.gameObject.SetActive(false);

        // H works only while building. Both panels are switched at once, and the help list is
        // marked for rebuilding on the next Update.
        if (_wasActive && Input.GetKeyDown(KeyCode.H))
        {
            _helpOpen = !_helpOpen;
            _help.gameObject.SetActive(_helpOpen);
            _keys.gameObject.SetActive(!_helpOpen);
            _helpStale = true;
        }

        for (int i = _toastList.Count - 1; i >= 0; i--)
        {
            var t = _toastList[i];
            // A card whose object has already been destroyed compares equal to null under Unity's
            // rules. It is dropped from the list without touching it.
            if (t.Root == null) { _toastList.RemoveAt(i); continue; }
            // Cards fade in over 1/6 s after Born and fade out over 0.2 s after Until. For
            // example, 0.1 s after Until the alpha is 1 − 0.5 = 0.5.
            float target = now < t.Until
                ? Math.Min(1f, (now - t.Born) * 6f) : Math.Max(0f, 1f - (now - t.Until) * 5f);
            // Alpha is written only when it changes, so cards that are holding steady cost
            // nothing.
            if (target != t.Shown) { t.Shown = target; t.Group.alpha = target; }
            // A card is destroyed only once it is fully faded and its time is up. Walking the list
            // backwards keeps RemoveAt from skipping the next entry.
            if (now >= t.Until && target <= 0f)
            {
                UnityEngine.Object.Destroy(t.Root.gameObject);
                _toastList.RemoveAt(i);
            }
        }
    }

    internal void Reset()
    {
        // The game's slots are put back so they are not left hidden. All cards, including the
        // pinned save card, are removed.
        _gameSlots.Restore();
        foreach (var t in _toastList)
            if (t.Root != null) UnityEngine.Object.Destroy(t.Root.gameObject);
        _toastList.Clear();
        _saveToast = null;
        _lastNotice = "";
    }

    public void Dispose()
    {
        // The game's own slots are restored before the overlay's root is destroyed.
        _gameSlots.Restore();
        _prompt.Remove();
        if (_root != null) UnityEngine.Object.Destroy(_root);
    }
}
