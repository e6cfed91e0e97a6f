/*
 * Turns the piece catalogue into a paged ten-slot quickbar. VisibleShapes picks the list to show,
 * and Page, TrySelect, Scroll and PageStart move the selection within that list, which they find
 * by linear search. BatchPatches buckets positions into grid cells and picks, by name, which
 * objects may be batched.
 */
using Il2CppFishNet.Managing;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;

namespace BaseBuilder;

// Shapes shown by the quickbar, in catalogue order.
internal static class BuildQuickbar
{
    internal const int Slots = 10;
    /// <summary>
    /// Fixed once at type load from CatalogueOrder, so the quickbar order always matches it.
    /// </summary>
    internal static readonly PieceKind[] Shapes =
        CatalogueOrder.Pieces.ToArray();

    internal static readonly BuildStyle[] Styles = Enum.GetValues<BuildStyle>();
    /// <summary>
    /// Unless everything is shown or stock is unlimited, keeps only shapes with a non-zero count in
    /// at least one style, in catalogue order.
    /// </summary>
    internal static PieceKind[] VisibleShapes(
        bool showAll,
        bool unlimited,
        Func<PieceKind, BuildStyle, uint> count)
        => showAll || unlimited
            ? Shapes
            : Shapes.Where(kind => Styles.Any(style => count(kind, style) != 0)).ToArray();

    internal static BuildStyle? OwnedStyle(
        PieceKind kind,
        BuildStyle preferred,
        bool unlimited,
        Func<PieceKind, BuildStyle, uint> count)
    {
        // Otherwise falls back to the first style in enum declaration order that has stock; null
        // means no style is owned.
        if (unlimited || count(kind, preferred) > 0) return preferred;
        foreach (var style in Styles)
            if (count(kind, style) > 0) return style;
        return null;
    }

    /// <summary>
    /// A selection missing from the list counts as index 0, so page 0; with 23 shapes, index 12 is
    /// page 1 of (23+9)/10 = 3 pages.
    /// </summary>
    internal static int Page(IReadOnlyList<PieceKind> shapes, PieceKind selected)
        => Math.Max(0, Index(shapes, selected)) / Slots;

    internal static int PageCount(IReadOnlyList<PieceKind> shapes)
        => (shapes.Count + Slots - 1) / Slots;

    internal static bool TrySelect(
        IReadOnlyList<PieceKind> shapes,
        PieceKind selected,
        int slot,
        out PieceKind shape)
    {
        int index = Page(shapes, selected) * Slots + slot;
        shape = selected;
        // If the slot is out of range or past the end of a short last page, shape stays the
        // current selection and false is returned.
        if (slot < 0 || slot >= Slots || index < 0 || index >= shapes.Count) return false;
        shape = shapes[index];
        return true;
    }

    // Normalise the mouse-wheel sign once so up/down are a game contract
    // rather than an input-device quirk.
    internal static int WheelDirection(float wheel)
        => wheel < 0 ? 1 : wheel > 0 ? -1 : 0;

    internal static PieceKind Scroll(IReadOnlyList<PieceKind> shapes, PieceKind selected, int direction)
    {
        if (shapes.Count == 0 || direction == 0) return selected;
        int index = Index(shapes, selected);
        if (index < 0) return shapes[direction > 0 ? 0 : shapes.Count - 1];
        // Adding Count-1 steps back one with wraparound: with 5 shapes, scrolling back from index
        // 0 gives (0+4)%5 = 4.
        return shapes[(index + (direction > 0 ? 1 : shapes.Count - 1)) % shapes.Count];
    }

    internal static PieceKind PageStart(IReadOnlyList<PieceKind> shapes, PieceKind selected, int direction)
    {
        int pages = PageCount(shapes);
        if (pages == 0) return selected;
        // Wraps across pages and returns the first shape of the target page; page is below
        // PageCount, so page*Slots is a valid index.
        int page = (Page(shapes, selected) + (direction > 0 ? 1 : pages - 1)) % pages;
        return shapes[page * Slots];
    }

    private static int Index(IReadOnlyList<PieceKind> shapes, PieceKind selected)
    {
        for (int i = 0; i < shapes.Count; i++)
            if (shapes[i] == selected) return i;
        return -1;
    }
}

// Pure policy for the deliberately narrow decoration batching.
internal static class BatchPatches
{
    internal const float Cell = 8f;
    internal const float Storey = 3f;
    internal const float Settle = 0.5f;
    internal const float FrameBudget = 3f;
    internal const float Reach = 4.5f;
    internal const float Rise = 3.2f;

    /// <summary>
    /// Floors rather than truncating, so negatives bucket downward: (17, 2.6, -1) gives (2,
    /// floor(3.1/3) = 1, -1).
    /// </summary>
    internal static (int x, int y, int z) Of(float x, float y, float z) =>
        ((int)MathF.Floor(x / Cell), (int)MathF.Floor((y + Settle) / Storey), (int)MathF.Floor(z / Cell));

    internal static bool Batchable(string name) =>
        name is "Structure surface" or "Structure trim" or "Protected surface";
}
