// Stand-in for UnityEngine.Transform and RectTransform: a real hierarchy whose local poses compose into world ones.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity's Transform, this class does not implement IEnumerable, so a foreach over a
    /// transform's children will not compile against it; children are reached through childCount
    /// and GetChild.
    /// </summary>
    public class Transform : Component
    {
        private readonly List<Transform> _children = new();
        private Transform _parent;
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;

        public virtual Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value.normalized; }
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t._parent != null) t = t._parent; return t; } }
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];
        /// <summary>
        /// A transform without a parent gives 0 here, unlike Unity, where a root object's sibling
        /// index is its place among the scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => _parent?._children.IndexOf(this) ?? 0;
        public void SetSiblingIndex(int index)
        {
            // A root transform keeps its place here and the call does nothing, unlike Unity, where
            // this reorders the scene's root objects.
            if (_parent == null) return;
            _parent._children.Remove(this);
            _parent._children.Insert(Math.Clamp(index, 0, _parent._children.Count), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public bool IsChildOf(Transform ancestor)
        {
            for (var t = this; t != null; t = t._parent) if (t == ancestor) return true;
            return false;
        }

        // Direct children by name; a path "a/b" descends one level per name. Inactive children count.
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                Transform next = null;
                foreach (var c in t._children) if (c.name == part) { next = c; break; }
                if ((t = next) == null) return null;
            }
            return t;
        }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == _parent || (p != null && p.IsChildOf(this))) return;
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            _parent?._children.Remove(this);
            _parent = p;
            p?._children.Add(this);
            if (!worldPositionStays) return;
            SetPositionAndRotation(pos, rot);
            localScale = p == null ? scale : Divide(scale, p.lossyScale);
        }

        internal static Vector3 Divide(Vector3 a, Vector3 b) =>
            new(b.x == 0 ? 0 : a.x / b.x, b.y == 0 ? 0 : a.y / b.y, b.z == 0 ? 0 : a.z / b.z);

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var m = Matrix4x4.TRS(localPosition, _localRotation, localScale);
                return _parent == null ? m : _parent.localToWorldMatrix * m;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.localToWorldMatrix.MultiplyPoint3x4(localPosition);
            set => localPosition = _parent == null ? value : _parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }
        public Quaternion rotation
        {
            get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        // The scale along the object's own axes, as seen in the world (exact unless a parent is skewed).
        public Vector3 lossyScale
        {
            get
            {
                var m = localToWorldMatrix;
                var inv = Quaternion.Inverse(rotation);
                return new((inv * new Vector3(m.m00, m.m10, m.m20)).x, (inv * new Vector3(m.m01, m.m11, m.m21)).y,
                    (inv * new Vector3(m.m02, m.m12, m.m22)).z);
            }
        }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 pos, Quaternion rot) { position = pos; rotation = rot; }
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);
        public Vector3 InverseTransformVector(Vector3 v) => worldToLocalMatrix.MultiplyVector(v);

        internal virtual void CopyPose(Transform src)
        {
            localPosition = src.localPosition;
            _localRotation = src._localRotation;
            localScale = src.localScale;
        }

        // Used when a RectTransform replaces this transform on its GameObject.
        internal void TakeOver(Transform old)
        {
            _parent = old._parent;
            if (_parent != null) _parent._children[_parent._children.IndexOf(old)] = this;
            CopyPose(old);
            _children.AddRange(old._children);
            foreach (var c in _children) c._parent = this;
            old._children.Clear();
            old._parent = null;
            old.destroyed = true;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new(100, 100);
        public Vector2 anchoredPosition { get; set; }
        private float _z;

        // The local position follows from the anchors and anchoredPosition inside the parent's rect.
        public override Vector3 localPosition
        {
            get { var r = AnchorReference(); return new(r.x + anchoredPosition.x, r.y + anchoredPosition.y, _z); }
            set { var r = AnchorReference(); anchoredPosition = new(value.x - r.x, value.y - r.y); _z = value.z; }
        }

        private Vector2 AnchorReference()
        {
            if (parent is not RectTransform p) return Vector2.zero;
            var pr = p.rect;
            Vector2 a = anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot);
            return pr.min + Vector2.Scale(a, pr.size);
        }

        public Rect rect
        {
            get
            {
                Vector2 size = sizeDelta;
                if (parent is RectTransform p) size += Vector2.Scale(anchorMax - anchorMin, p.rect.size);
                else if (GetComponent<Canvas>() is Canvas c && c.renderMode != RenderMode.WorldSpace)
                    size = new Vector2(Screen.width, Screen.height) / (c.scaleFactor > 0 ? c.scaleFactor : 1);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }

        // Corners bottom-left, top-left, top-right, bottom-right in world space.
        public void GetWorldCorners(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3> corners)
        {
            var r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0));
        }

        internal override void CopyPose(Transform src)
        {
            base.CopyPose(src);
            if (src is RectTransform r)
            {
                anchorMin = r.anchorMin; anchorMax = r.anchorMax; pivot = r.pivot;
                sizeDelta = r.sizeDelta; anchoredPosition = r.anchoredPosition; _z = r._z;
            }
        }
    }
}
