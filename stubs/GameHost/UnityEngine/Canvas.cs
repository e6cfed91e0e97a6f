// Stand-in for Unity's canvas side of the UI (Canvas, CanvasGroup, CanvasRenderer, Font, RectOffset, RectTransformUtility): values held, nothing drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    // An overlay canvas covers the screen: its world space is screen pixels (origin bottom-left).
    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        private RenderMode _renderMode;
        private float _scaleFactor = 1;
        public RenderMode renderMode { get => _renderMode; set { _renderMode = value; Place(); } }
        public float scaleFactor { get => _scaleFactor; set { _scaleFactor = value; Place(); } }
        public int sortingOrder { get; set; }
        public int targetDisplay { get; set; }
        public Camera worldCamera { get; set; }
        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>(true) == null;

        internal override void Added() => Place();
        /// <summary>
        /// Unity also sizes a root overlay canvas's rect to the screen divided by the scale factor
        /// and keeps it fitted as the screen changes. This stub sets position and scale only, when
        /// a mode or scale is set or the component is added.
        /// </summary>
        private void Place()
        {
            if (_renderMode == RenderMode.WorldSpace || !isRootCanvas) return;
            transform.localPosition = new Vector3(Screen.width / 2f, Screen.height / 2f, 0);
            transform.localScale = Vector3.one * _scaleFactor;
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    public sealed class CanvasRenderer : Component
    {
        public bool cull { get; set; }
        // The product of the alphas of the canvas groups above, up to one that ignores its parents.
        public float GetInheritedAlpha()
        {
            float alpha = 1;
            for (var t = transform; t != null; t = t.parent)
                foreach (var g in t.GetComponents<CanvasGroup>())
                {
                    if (!g.enabled) continue;
                    alpha *= g.alpha;
                    if (g.ignoreParentGroups) return alpha;
                }
            return alpha;
        }
    }

    public sealed class Font : Object
    {
    }

    public sealed class RectOffset
    {
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
    }

    public static class RectTransformUtility
    {
        // The point of the rect's plane under a screen point, in the rect's local space.
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (cam == null)
            {
                localPoint = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, 0));
                return true;
            }
            var ray = cam.ScreenPointToRay(screenPoint);
            if (!new Plane(rect.rotation * Vector3.back, rect.position).Raycast(ray, out float enter)) return false;
            localPoint = rect.InverseTransformPoint(ray.GetPoint(enter));
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) =>
            ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out var p) && rect.rect.Contains(p);

        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) =>
            cam == null ? new Vector2(worldPoint.x, worldPoint.y) : cam.WorldToScreenPoint(worldPoint);
    }
}
