// Stand-in for TextMeshPro: text components that hold what is set on them; nothing is laid out or drawn.
using UnityEngine;
using UnityEngine.UI;

namespace Il2CppTMPro
{
    public enum TextAlignmentOptions { TopLeft, TopRight, Left, Center, BottomRight, MidlineLeft, MidlineRight }

    [System.Flags]
    public enum FontStyles { Normal = 0, Bold = 1 }

    public enum TextOverflowModes { Overflow, Ellipsis }

    public class TMP_FontAsset : ScriptableObject
    {
        public Material material { get; set; }
    }

    public class TMP_Text : MaskableGraphic
    {
        private Material _sharedMaterial;
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get => _sharedMaterial ?? font?.material; set => _sharedMaterial = value; }
        public float fontSize { get; set; }
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public float characterSpacing { get; set; }
        public Vector4 margin { get; set; }

        // No font metrics exist here: the widest line at an average advance of half the font size per character.
        public float preferredWidth
        {
            get
            {
                int widest = 0;
                foreach (var line in (text ?? "").Split('\n')) widest = System.Math.Max(widest, line.Length);
                return widest * fontSize * 0.5f + margin.x + margin.z;
            }
        }

        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }
    }

    public class TextMeshProUGUI : TMP_Text { }
}

namespace TMPro { internal static class Imported { } }
