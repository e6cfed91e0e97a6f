/*
 * A plain holder of public fields for one snapshot of the building display, with no methods of its
 * own.
 */
using System;

namespace BaseBuilder;

/// <summary>
/// One snapshot of what the building display shows.
/// </summary>
internal sealed class HudState
{
    public bool Active, Available, Dirty, Host, Valid, ShowNotice, Door, Hint,
        Purchased, Painting, Free, Hovering, ShowAll, Basement;
    /// <summary>
    /// Every string starts empty rather than null, and the toggle key starts as F7.
    /// </summary>
    public string Reason = "", Notice = "", ToggleKey = "F7", Color = "", SaveBlocked = "", Info = "";
    public PieceKind Selected;
    public BuildStyle Style;
    public int Storey;
    public uint Stock;
    public PaintPattern Paint;
    public int StockVersion;
    public HudMode Mode;
    public float Drawer;
    /// <summary>
    /// Takes a kit and a style and returns a count; it stays null until something assigns it.
    /// </summary>
    public Func<PieceKind, BuildStyle, uint> Count;
}
