using System;

namespace BaseBuilder;

/// <summary>
/// How large a panel may be drawn and where a drawer may stretch. Pure arithmetic, unlike the rest
/// of <see cref="Ui"/>.
/// </summary>
internal static class UiScaleGeometry
{
    private const float ScreenAllowance = 1600f;
    private const float ScreenAllowanceHeight = 900f;
    private const float Margin = 32f;

    /// <summary>
    /// The scale a panel may be shown at. The requested scale is clamped to 0.75–1.5, or taken as 1
    /// when it is not a finite number. It is then multiplied by how the screen compares with
    /// 1600 × 900, but never allowed to exceed the scale at which the panel and its margin still fit
    /// on the screen.
    /// </summary>
    internal static float Fit(
        int screenWidth,
        int screenHeight,
        float panelWidth,
        float panelHeight,
        float requested)
    {
        requested = float.IsFinite(requested)
            ? Math.Clamp(requested, 0.75f, 1.5f)
            : 1f;

        // A zero or negative screen size counts as one pixel, so the ratios stay positive.
        float share = Math.Min(
            Math.Max(1, screenWidth) / ScreenAllowance,
            Math.Max(1, screenHeight) / ScreenAllowanceHeight);

        // Margin is added once to each panel size, so it covers both sides together.
        float room = Math.Min(
            Math.Max(1, screenWidth) / (panelWidth + Margin),
            Math.Max(1, screenHeight) / (panelHeight + Margin));

        // Example: a 1920 × 1080 screen gives share 1.2; a requested 1.25 asks for 1.5, but an 800
        // × 600 panel allows 1080 / 632 ≈ 1.71, so 1.5 stands. The 0.01 floor keeps later
        // divisions by the scale finite.
        return Math.Max(0.01f, Math.Min(share * requested, room));
    }

    /// <summary>
    /// The bottom and top a drawer may be placed between when its current span may be shorter than
    /// it needs. A span that is already long enough is kept. Otherwise the top is moved out to the
    /// margin when that gives enough room and at least as much as moving the bottom would; failing
    /// that the bottom is moved out to the margin; and when neither is enough, the drawer takes all
    /// the room inside the margins.
    /// </summary>
    internal static (float Bottom, float Top) DrawerSpan(
        float bottom, float top, float height, float need, float margin)
    {
        if (top - bottom >= need)
            return (bottom, top);

        // Move the top first: what stood at `bottom` keeps its place.
        float under = height - margin;
        // The second test keeps the top move only when it yields at least as much room as moving
        // the bottom would.
        if (under - bottom >= need && under - bottom >= top - margin)
            return (bottom, under);

        // Otherwise move the bottom out to the margin.
        if (top - margin >= need)
            return (margin, top);

        // Neither is enough: take everything inside the margins.
        return (margin, under);
    }
}
