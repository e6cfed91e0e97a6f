using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.UI;

namespace BaseBuilder;

/// <summary>
/// A rectangle on screen, in pixels, with the path of the object that drew it when that was asked for.
/// </summary>
internal readonly record struct UiArea(float XMin, float YMin, float XMax, float YMax, string Name)
{
    /// <summary>
    /// Edges that meet within the slack do not count as overlapping, so touching rectangles are
    /// treated as apart.
    /// </summary>
    internal bool Overlaps(UiArea o, float slack = 1f)
        => XMin < o.XMax - slack && o.XMin < XMax - slack && YMin < o.YMax - slack && o.YMin < YMax - slack;

    internal UiArea Scaled(float s) => new(XMin / s, YMin / s, XMax / s, YMax / s, Name);
}

/// <summary>
/// Where the game's own screen-space canvases draw, measured from their graphics and kept between
/// readings so the mod's panels can be placed around them.
/// </summary>
/// <remarks>
/// <para>
/// <b>Version</b> changes only when the measured rectangles do, compared by a hash of their whole-pixel
/// bounds.
/// </para>
/// <para>
/// <b>Hidden</b> marks a graphic whose mask does not show its own graphic; such a graphic takes no
/// room on screen.
/// </para>
/// </remarks>
internal static class UiSpace
{
    private static float _nextMeasure;
    private static float _nextCanvases;
    private static float _nextPieces;
    private static int _signature;

    private static readonly List<UiArea> Taken = new();
    private static readonly List<Canvas> Canvases = new();
    private static readonly Dictionary<IntPtr, Seen> Known = new();
    private static readonly List<Seen> Pieces = new();
    private static readonly List<UiArea> Scratch = new();

    /// <summary>The rectangles the game's interface took at the last change.</summary>
    internal static IReadOnlyList<UiArea> Game => Taken;

    /// <summary>Changes only when the measured rectangles do.</summary>
    internal static int Version { get; private set; }

    internal static void Tick(bool force = false)
    {
        var now = Time.unscaledTime;
        if (!force && now < _nextMeasure) return;
        _nextMeasure = now + 1.5f;

        // Canvases are looked up again every 10 s, when forced, or when one of them was destroyed.
        if (force || now >= _nextCanvases
            || Canvases.Exists(static c => c == null))
        {
            _nextCanvases = now + 10f;
            Canvases.Clear();
            // Cached graphics are dropped along with the canvases, so a graphic seen under a
            // destroyed canvas is never kept.
            Known.Clear();
            foreach (var c in UnityEngine.Object.FindObjectsOfType<Canvas>())
            {
                if (c == null || !c.isRootCanvas || c.renderMode == RenderMode.WorldSpace)
                    continue;
                // The add-on's own root canvases are skipped, so its panels are never measured as
                // taken by the game.
                if (c.gameObject.name.StartsWith("BaseBuilder", StringComparison.Ordinal))
                    continue;
                Canvases.Add(c);
            }
            // A new canvas list forces the graphics to be collected again on this same tick.
            _nextPieces = 0f;
        }

        if (now >= _nextPieces)
            Refresh();

        Scratch.Clear();
        Fill(Scratch, false);

        int signature = Scratch.Count;
        foreach (var a in Scratch)
            signature = HashCode.Combine(signature, (int)a.XMin, (int)a.YMin, (int)a.XMax, (int)a.YMax);
        // The hash uses truncated whole-pixel bounds and the count, so sub-pixel jitter leaves
        // Version unchanged; an unchanged hash keeps Taken as it was.
        if (signature == _signature) return;

        _signature = signature;
        Taken.Clear();
        Taken.AddRange(Scratch);
        Version++;
    }

    /// <summary>
    /// What is on screen now, with the path of each graphic when names are asked for.
    /// </summary>
    internal static List<UiArea> Measure(bool names)
    {
        // Names come only from a fresh collection, so the paths match the graphics now present.
        if (names) Refresh();
        var result = new List<UiArea>();
        Fill(result, names);
        return result;
    }

    /// <summary>Collects the graphics under the canvases; after this only their state is read.</summary>
    internal static void Refresh()
    {
        // Graphics are collected again at most every 4 s.
        _nextPieces = Time.unscaledTime + 4f;
        Pieces.Clear();

        foreach (var c in Canvases)
        {
            if (c == null || !c.isActiveAndEnabled)
                continue;

            var camera = c.renderMode == RenderMode.ScreenSpaceCamera ? c.worldCamera : null;
            foreach (var g in c.GetComponentsInChildren<Graphic>(false))
            {
                if (g == null)
                    continue;

                // Entries are keyed by the native pointer, so a graphic keeps its cached
                // components and its Hidden flag until the canvases are looked up again.
                if (!Known.TryGetValue(g.Pointer, out var seen))
                {
                    seen = new Seen
                    {
                        Graphic = g,
                        Renderer = g.canvasRenderer,
                        Rect = g.rectTransform,
                        Tmp = g.TryCast<Il2CppTMPro.TextMeshProUGUI>(),
                    };
                    if (seen.Tmp == null)
                        seen.Legacy = g.TryCast<Text>();
                    // Mask visibility is only checked for graphics that are not text.
                    if (seen.Tmp == null && seen.Legacy == null)
                    {
                        var mask = g.GetComponent<Mask>();
                        if (mask != null)
                            seen.Hidden = !mask.showMaskGraphic;
                    }
                    Known[g.Pointer] = seen;
                }

                // The camera is set on every collection, because a graphic may now sit under a
                // different canvas.
                seen.Camera = camera;
                Pieces.Add(seen);
            }
        }
    }

    /// <summary>
    /// Reads the screen rectangles of the collected graphics, skipping hidden, transparent, empty,
    /// tiny and screen-filling ones.
    /// </summary>
    private static void Fill(List<UiArea> list, bool names)
    {
        float screen = Screen.width * (float)Screen.height;
        var corners = Corners;

        foreach (var seen in Pieces)
        {
            var g = seen.Graphic;
            if (g == null || !g.isActiveAndEnabled || g.color.a < 0.05f)
                continue;

            var r = seen.Renderer;
            // Inherited alpha also covers fading canvas groups above the graphic.
            if (seen.Hidden || r == null || r.cull || r.GetInheritedAlpha() < 0.05f)
                continue;

            if (seen.Tmp != null && string.IsNullOrWhiteSpace(seen.Tmp.text))
                continue;
            if (seen.Legacy != null && string.IsNullOrWhiteSpace(seen.Legacy.text))
                continue;

            seen.Rect.GetWorldCorners(corners);
            float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
            var camera = seen.Camera;
            for (int i = 0; i < 4; i++)
            {
                // Screen-space-overlay canvases have world corners that are already in pixels;
                // only camera canvases need projecting.
                var p = camera != null
                    ? (Vector3)RectTransformUtility.WorldToScreenPoint(camera, corners[i])
                    : corners[i];
                x0 = Math.Min(x0, p.x); y0 = Math.Min(y0, p.y);
                x1 = Math.Max(x1, p.x); y1 = Math.Max(y1, p.y);
            }

            x0 = Math.Max(x0, 0); y0 = Math.Max(y0, 0);
            x1 = Math.Min(x1, Screen.width); y1 = Math.Min(y1, Screen.height);
            // Areas smaller than 2 px, or covering more than 30% of the screen, are treated as
            // backgrounds or noise rather than placed interface.
            if (x1 - x0 < 2 || y1 - y0 < 2 || (x1 - x0) * (y1 - y0) > screen * 0.3f)
                continue;

            // When names are not asked for, the name is empty, so building paths costs nothing
            // during routine ticks.
            list.Add(new UiArea(x0, y0, x1, y1, names ? Path(g.transform) : ""));
        }
    }

    // Up to five names, from the outermost of them down to the graphic itself.
    private static string Path(Transform t)
    {
        var parts = new List<string>();
        for (var cur = t; cur != null && parts.Count < 5; cur = cur.parent)
            parts.Add(cur.name);
        parts.Reverse();
        return string.Join("/", parts);
    }

    private sealed class Seen
    {
        internal Graphic Graphic;
        internal Camera Camera;
        internal CanvasRenderer Renderer;
        internal RectTransform Rect;
        internal Il2CppTMPro.TextMeshProUGUI Tmp;
        internal Text Legacy;
        internal bool Hidden;
    }

    /// <summary>Reused between readings.</summary>
    private static readonly Il2CppStructArray<Vector3> Corners = new(4);

    /// <summary>
    /// Past the far edge of every taken rectangle that overlaps the span and starts before
    /// <paramref name="under"/>, plus the gap; never less than the fallback.
    /// </summary>
    internal static float Above(float xMin, float xMax, float under, float gap, float fallback)
    {
        // Taken is stored in screen pixels; dividing by the factor brings it into the panel's own
        // units.
        var s = Ui.Factor;
        float best = -1f;
        foreach (var a in Taken)
        {
            var t = a.Scaled(s);
            if (t.XMin < xMax && xMin < t.XMax && t.YMin < under)
                best = Math.Max(best, t.YMax);
        }
        // With nothing overlapping, the result is the fallback, not the fallback plus the gap.
        return best < 0f ? fallback : Math.Max(fallback, best + gap);
    }

    /// <summary>
    /// The centre of a free span of the given width, nearest to <paramref name="centre"/>, between the
    /// taken rectangles that start before <paramref name="under"/>; NaN when no gap is wide enough.
    /// </summary>
    /// <param name="width">The width the span must have.</param>
    /// <param name="margin">How far each taken rectangle is widened on both sides.</param>
    /// <param name="right">The right edge the span must stay inside.</param>
    internal static float FreeSpan(float width, float under, float centre, float margin, float right)
    {
        var s = Ui.Factor;
        float best = float.NaN;
        float distance = float.MaxValue;
        float left = 12f;

        var spans = new List<(float Min, float Max)>();
        foreach (var a in Taken)
        {
            var t = a.Scaled(s);
            if (t.YMin < under)
                spans.Add((t.XMin - margin, t.XMax + margin));
        }
        // Sorting by left edge lets one sweep find the gaps while overlapping rectangles merge
        // through left.
        spans.Sort((x, y) => x.Min.CompareTo(y.Min));

        // Every gap the width fits in counts; the one that lets the span sit nearest the centre wins.
        void Gap(float from, float to)
        {
            if (to - from < width)
                return;
            // Clamping places the span as near the centre as the gap allows. Example: gap 100–300,
            // width 80, centre 50 gives 140.
            float start = Math.Clamp(centre, from + width / 2f, to - width / 2f);
            float near = Math.Abs(start - centre);
            if (near < distance)
            {
                distance = near;
                best = start;
            }
        }

        foreach (var (min, max) in spans)
        {
            // Gaps are cut short at right − 12 so the span never runs past that edge. The left
            // edge starts at 12, the same inset.
            if (min > left)
                Gap(left, Math.Min(min, right - 12f));
            left = Math.Max(left, max);
        }
        // This is the space after the last taken rectangle.
        Gap(left, right - 12f);

        return best;
    }

    /// <summary>
    /// The nearest near edge of every taken rectangle that overlaps the span and reaches past over,
    /// minus the gap; never more than the fallback.
    /// </summary>
    internal static float Below(float xMin, float xMax, float over, float gap, float fallback)
    {
        var s = Ui.Factor;
        float best = float.MaxValue;
        foreach (var a in Taken)
        {
            var t = a.Scaled(s);
            if (t.XMin < xMax && xMin < t.XMax && t.YMax > over)
                best = Math.Min(best, t.YMin);
        }
        return best == float.MaxValue ? fallback : Math.Min(fallback, best - gap);
    }
}
