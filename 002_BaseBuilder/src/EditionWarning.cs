using System.Collections;
using System.Linq;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace BaseBuilder
{
    // A short-lived warning banner for players who installed the mod on the wrong game build.
    internal static class EditionWarning
    {
        /// <summary>
        /// Returns at once; the banner appears later from a coroutine, after the first real scene
        /// has loaded.
        /// </summary>
        internal static void Show(string message)
        {
            MelonCoroutines.Start(Run(message));
        }

        // A self-contained overlay that survives scene loads. It takes the first loaded font that
        // is actually set, falling back to the built-in one, and is positioned by RectTransform
        // under its own 1080-referenced canvas scaler.
        private static GameObject Build(string message)
        {
            // Layer 5 is Unity's built-in UI layer.
            var root = new GameObject("Build-A-Base edition warning") { layer = 5 };
            Object.DontDestroyOnLoad(root);
            var canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws this overlay above overlay canvases with lower orders,
            // such as the menu's own.
            canvas.sortingOrder = 3000;
            var scaler = root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // A value of 0.5 scales by width and height equally, so the banner keeps its
            // proportions on non-16:9 screens.
            scaler.matchWidthOrHeight = 0.5f;

            var panelGo = new GameObject("Panel") { layer = 5 };
            var panel = panelGo.AddComponent<RectTransform>();
            panel.SetParent(root.transform, false);
            panel.anchorMin = new Vector2(0.5f, 1f);
            panel.anchorMax = new Vector2(0.5f, 1f);
            panel.pivot = new Vector2(0.5f, 1f);
            // The panel hangs 40 reference units below the top edge, centred horizontally.
            panel.anchoredPosition = new Vector2(0f, -40f);
            panel.sizeDelta = new Vector2(1040f, 132f);
            var panelImage = panelGo.AddComponent<Image>();
            panelImage.color = new Color(0.42f, 0.12f, 0.08f, 0.94f);
            // Both graphics ignore raycasts, so the banner never blocks clicks on the menu
            // underneath.
            panelImage.raycastTarget = false;

            var textGo = new GameObject("Message") { layer = 5 };
            var rect = textGo.AddComponent<RectTransform>();
            rect.SetParent(panel, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            // The padding leaves a 984 by 108 text area inside the 1040 by 132 panel.
            rect.offsetMin = new Vector2(28f, 12f);
            rect.offsetMax = new Vector2(-28f, -12f);
            var text = textGo.AddComponent<Text>();
            // FindObjectsOfTypeAll also finds inactive Text objects, so a game font is found even
            // before any UI is shown.
            text.font = UnityEngine.Resources.FindObjectsOfTypeAll<Text>()
                            .FirstOrDefault(t => t.font != null)?.font
                        ?? Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            text.fontSize = 24;
            text.color = Color.white;
            text.alignment = TextAnchor.MiddleCenter;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            // Long messages spill past the panel vertically instead of being cut off.
            text.verticalOverflow = VerticalWrapMode.Overflow;
            text.raycastTarget = false;
            text.text = message;
            return root;
        }

        private static IEnumerator Run(string message)
        {
            // This waits until a real scene with a build index and a name is active.
            while (SceneManager.GetActiveScene().buildIndex < 0
                   || string.IsNullOrEmpty(SceneManager.GetActiveScene().name))
                yield return null;
            // Let the main menu's overlays finish their startup visibility work first.
            for (int i = 0; i < 30; i++) yield return null;

            GameObject root = null;
            // Starting from an empty name makes the first pass count as a scene change, which sets
            // hideAt.
            string scene = "";
            // In the main menu the banner auto-hides 20s after the scene is entered.
            float hideAt = float.MaxValue;

            while (true)
            {
                var current = SceneManager.GetActiveScene().name;
                if (current != scene)
                {
                    scene = current;
                    // Only the main menu gets the 20s auto-hide; other scenes keep the banner shown.
                    hideAt = current == "Menu" ? Time.realtimeSinceStartup + 20f : float.MaxValue;
                    // A retained root is reused and shown again in the new scene.
                    if (root != null && !root.activeSelf) root.SetActive(true);
                }
                // A root that Unity destroyed compares equal to null, so it is rebuilt, but only
                // before the menu deadline.
                if (root == null && Time.realtimeSinceStartup < hideAt)
                {
                    root = Build(message);
                }
                // Real time ignores timeScale, so the hide still happens while the game is paused.
                if (root != null && root.activeSelf && Time.realtimeSinceStartup >= hideAt)
                    root.SetActive(false);
                yield return null;
            }
        }
    }
}
