/*
 * Builds a colour chooser under a given UI parent: a hue ring with a saturation-and-brightness
 * square inside it, each marked by a ring-shaped cursor dot. The colour is held as hue, saturation
 * and value in 0..1, loaded from a hex string and turned back into hex after each pick. Tick,
 * called once per frame, reads the left mouse button, chooses ring or square on press, and passes
 * pointer positions to SelectLocal, which reports a new hex through the callback only when it
 * differs from the last one. SetColour moves the cursors without reporting, and Dispose destroys
 * the textures created here.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
namespace BaseBuilder
{
    internal sealed class ColourPicker : System.IDisposable
    {
        /// <summary>
        /// ShadeSampleCount equals ShadeSize squared, the pixel count of the shade texture.
        /// </summary>
        internal const int ShadeSize = 32, ShadeSampleCount = 1024;
        readonly RectTransform _wheel, _square, _hueCursor, _shadeCursor;
        readonly Texture2D _shade;
        readonly RawImage _shadeImage;
        readonly Color[] _shadePixels = new Color[ShadeSampleCount];
        readonly List<UnityEngine.Object> _assets = new List<UnityEngine.Object>();
        /// <summary>
        /// Ring and dot pixels are computed by the first instance and shared by all later ones;
        /// each instance still creates and owns its own textures.
        /// </summary>
        static Color[] _wheelPixels, _dotPixels;
        readonly Action<string> _choose;
        float _h, _s, _v;
        /// <summary>
        /// _shadeHue starts at -1, below any hue step, so the first RefreshShade always paints;
        /// _drag is 0 for no drag, 1 for the ring and 2 for the square.
        /// </summary>
        int _shadeHue = -1, _drag, _hueSelections, _shadeSelections, _colourSets;
        string _lastHex;

        internal ColourPicker(Transform parent, string hex, Action<string> choose)
        {
            _choose = choose;  _lastHex = hex;
            (_h, _s, _v) = PaletteColor.Hsv(hex);

            _wheel = Rect("Colour wheel", parent, Vector2.zero, new Vector2(230, 230));
            var wheel = new Texture2D(256, 256, TextureFormat.RGBA32, false);
            _assets.Add(wheel);
            if (_wheelPixels == null)
            {
                _wheelPixels = new Color[256 * 256];
                for (int y = 0; y < 256; y++)
                    for (int x = 0; x < 256; x++)
                    {
                        float dx = (x + .5f - 128) / 128f, dy = (y + .5f - 128) / 128f;
                        float radius = Mathf.Sqrt(dx * dx + dy * dy);
                        var (r, g, b) = PaletteColor.Rgb(Mathf.Atan2(dy, dx) / (2 * Mathf.PI), 1, 1);
                        // Alpha is 1 for a normalised radius between .81 and 1 and fades over
                        // 1/128 at each edge; drawn 230 units wide, the ring spans about 93 to 115
                        // units from the centre, the band Tick tests.
                        float alpha = Mathf.Clamp01((radius - .81f) * 128) * Mathf.Clamp01((1 - radius) * 128);
                        _wheelPixels[y * 256 + x] = new Color(r, g, b, alpha);
                    }
            }
            wheel.SetPixels(_wheelPixels);
            // The ring never changes, so its CPU copy is released; the shade texture keeps its
            // copy because RefreshShade rewrites it.
            wheel.Apply(false, true);
            _wheel.gameObject.AddComponent<RawImage>().texture = wheel;

            _square = Rect("Saturation and brightness", _wheel, Vector2.zero, new Vector2(130, 130));
            _shade = new Texture2D(ShadeSize, ShadeSize, TextureFormat.RGBA32, false)
                { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            _assets.Add(_shade);
            _shadeImage = _square.gameObject.AddComponent<RawImage>();
            _shadeImage.texture = _shade;
            _shadeImage.uvRect = ShadeUv;

            var dot = new Texture2D(24, 24, TextureFormat.RGBA32, false);
            _assets.Add(dot);
            if (_dotPixels == null)
            {
                _dotPixels = new Color[24 * 24];
                for (int y = 0; y < 24; y++)
                    for (int x = 0; x < 24; x++)
                    {
                        float d = new Vector2(x - 11.5f, y - 11.5f).magnitude;
                        // White from 7.5 to 11 pixels out, black from 6 to 7.5, clear inside, so
                        // the selected colour shows through the cursor.
                        _dotPixels[y * 24 + x] = d > 11 ? Color.clear : d > 7.5f ? Color.white : d > 6 ? Color.black : Color.clear;
                    }
            }
            dot.SetPixels(_dotPixels);
            dot.Apply(false, true);
            // Cursor dots are drawn on top of, not in the way of, what they point at.
            _hueCursor = Rect("Hue selection", _wheel, Vector2.zero, new Vector2(22, 22));
            var hueImage = _hueCursor.gameObject.AddComponent<RawImage>();
            hueImage.texture = dot;  hueImage.raycastTarget = false;
            _shadeCursor = Rect("Shade selection", _square, Vector2.zero, new Vector2(16, 16));
            var shadeImage = _shadeCursor.gameObject.AddComponent<RawImage>();
            shadeImage.texture = dot;  shadeImage.raycastTarget = false;

            RefreshShade();
            PositionCursors();
        }
        static RectTransform Rect(string name, Transform parent, Vector2 position, Vector2 size)
        {
            var go = new GameObject(name) { layer = 5 };
            var t = go.AddComponent<RectTransform>();
            t.SetParent(parent, false);
            t.pivot = t.anchorMin = t.anchorMax = new Vector2(.5f, .5f);
            t.anchoredPosition = position;  t.sizeDelta = size;
            return t;
        }

        // Quantises the hue to 256 steps and repaints only when the step changes.
        void RefreshShade()
        {
            // The mask wraps the top step, so h = .999 gives 256, masked to 0, the same step as
            // pure red.
            int step = Mathf.RoundToInt(_h * 256) & 255;
            if (step == _shadeHue) return;
            _shadeHue = step;
            var (r, g, b) = PaletteColor.Rgb(step / 256f, 1, 1);
            for (int y = 0; y < ShadeSize; y++)
            {
                float value = y / 31f;
                for (int x = 0; x < ShadeSize; x++)
                {
                    float sat = x / 31f;
                    // x is saturation and y is value, each 0..1 over 31 steps; saturation 0 gives
                    // grey at that value, saturation 1 the pure hue scaled by value.
                    _shadePixels[y * ShadeSize + x] = new Color(
                        value * (1 - sat * (1 - r)), value * (1 - sat * (1 - g)), value * (1 - sat * (1 - b)), 1);
                }
            }
            _shade.SetPixels(_shadePixels);
            _shade.Apply(false, false);
        }
        void PositionCursors()
        {
            float angle = _h * Mathf.PI * 2;
            // 104 units is the middle of the ring's 93 to 115 unit band.
            _hueCursor.anchoredPosition = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * 104;
            _shadeCursor.anchoredPosition = new Vector2((_s - .5f) * 130, (_v - .5f) * 130);
        }

        // Coordinates are measured from the centre of the wheel.
        internal void SelectLocal(float x, float y, bool shade)
        {
            if (shade) _shadeSelections++; else _hueSelections++;
            float oldH = _h, oldS = _s, oldV = _v;
            if (shade)
            {
                // Maps the square's -65..65 units to 0..1, clamped so dragging past an edge holds
                // the extreme.
                _s = Mathf.Clamp01(x / 130 + .5f);  _v = Mathf.Clamp01(y / 130 + .5f);
            }
            else
            {
                // Atan2 divided by a full turn lies in -.5...5; adding 1 and taking the remainder
                // maps it to 0..1, so a point straight below the centre gives .75.
                _h = (Mathf.Atan2(y, x) / (2 * Mathf.PI) + 1) % 1;
                RefreshShade();
            }
            // A change that rounds to the same #rrggbb is not reported again.
            if (oldH == _h && oldS == _s && oldV == _v) return;
            PositionCursors();
            string hex = PaletteColor.Hex(_h, _s, _v);
            if (hex == _lastHex) return;
            _lastHex = hex;
            _choose(hex);
        }

        internal void SetColour(string hex)
        {
            // _lastHex is updated so picking this same colour afterwards is not reported, and the
            // callback is not invoked here.
            _colourSets++;  _lastHex = hex;
            (_h, _s, _v) = PaletteColor.Hsv(hex);
            RefreshShade();  PositionCursors();
        }

        internal void Tick()
        {
            if (!_wheel.gameObject.activeInHierarchy || !Application.isFocused || !Input.GetMouseButton(0))
            { _drag = 0; return; }
            // A null camera converts the screen point as for an overlay canvas; on failure the
            // current drag mode is kept.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_wheel, Input.mousePosition, null, out Vector2 p)) return;
            if (Input.GetMouseButtonDown(0))
                _drag = Math.Abs(p.x) <= 65 && Math.Abs(p.y) <= 65 ? 2 : p.magnitude >= 93 && p.magnitude <= 115 ? 1 : 0;
            if (Input.GetMouseButton(0) && _drag > 0) SelectLocal(p.x, p.y, _drag == 2);
        }

        /// <summary>
        /// Insets by half a texel so bilinear sampling runs from the first texel centre to the
        /// last, putting exact saturation and value 0 and 1 at the square's edges.
        /// </summary>
        static Rect ShadeUv { get { return new Rect(1f / 64, 1f / 64, 31f / 32, 31f / 32); } }
        public void Dispose()
        {
            _drag = 0;
            // Only the textures in _assets are destroyed; the static pixel arrays remain for later
            // instances.
            foreach (var asset in _assets) if (asset != null) UnityEngine.Object.Destroy(asset);
            _assets.Clear();
        }
    }
}
