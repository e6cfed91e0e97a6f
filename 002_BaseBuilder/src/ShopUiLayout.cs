/*
 * Measures UI elements in a root RectTransform's space, shifts them so their top edge sits at a
 * given height there, and gives buttons a shared blue colour scheme. SetTop and MoveTop both read
 * the current top through In and convert the gap via root into the parent's local space.
 */
using UnityEngine;
using UnityEngine.UI;

namespace BaseBuilder;

static class ShopUiLayout
{
    internal static Rect In(RectTransform element, RectTransform root)
    {
        Rect rect = element.rect;
        // Corners pass through world space, and min/max afterwards keeps the rect valid if
        // rotation or negative scale swaps them.
        Vector3 bottomLeft = root.InverseTransformPoint(element.TransformPoint(new Vector3(rect.xMin, rect.yMin, 0f)));
        Vector3 topRight = root.InverseTransformPoint(element.TransformPoint(new Vector3(rect.xMax, rect.yMax, 0f)));
        return Rect.MinMaxRect(
            Mathf.Min(bottomLeft.x, topRight.x),
            Mathf.Min(bottomLeft.y, topRight.y),
            Mathf.Max(bottomLeft.x, topRight.x),
            Mathf.Max(bottomLeft.y, topRight.y));
    }

    internal static void SetTop(RectTransform element, RectTransform root, float top)
    {
        if (element.parent == null || element.Pointer == root.Pointer) return;

        // E.g. a target of 100 with a current yMax of 80 gives a delta of 20 root units.
        float delta = top - In(element, root).yMax;
        Vector3 localDelta = element.parent.InverseTransformVector(root.TransformVector(new Vector3(0f, delta, 0f)));
        // Only offsetMax changes, so the bottom edge stays and the height changes.
        element.offsetMax = new Vector2(element.offsetMax.x, element.offsetMax.y + localDelta.y);
    }

    internal static void MoveTop(RectTransform element, RectTransform root, float top)
    {
        if (element.parent == null) return;

        float delta = top - In(element, root).yMax;
        Vector3 localDelta = element.parent.InverseTransformVector(root.TransformVector(new Vector3(0f, delta, 0f)));
        // Moves the whole element instead, keeping its size.
        element.anchoredPosition += new Vector2(localDelta.x, localDelta.y);
    }

    internal static readonly Color Blue = new(0.160f, 0.430f, 0.690f);

    internal static void ButtonColour(Button button)
    {
        Image image = button.GetComponent<Image>();
        // A white base lets the ColorBlock tints show unaltered.
        if (image != null) image.color = Color.white;
        ColorBlock colors = button.colors;
        colors.normalColor = Blue;
        colors.highlightedColor = new Color(0.23f, 0.53f, 0.80f);
        colors.pressedColor = new Color(0.12f, 0.32f, 0.52f);
        colors.disabledColor = new Color(0.57f, 0.61f, 0.65f);
        button.colors = colors;
    }
}
