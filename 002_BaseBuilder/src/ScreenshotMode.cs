/*
 * Hides all on-screen UI while a toggle is on and restores it afterwards. Tick toggles on the key
 * pressed without Ctrl, and it leaves the mode when Escape, the pause menu or a camera UI element
 * appears. Otherwise it calls Hide every 0.2 s. Hide records each canvas it changes in two shared
 * dictionaries, and Show puts them back and clears both.
 */
namespace BaseBuilder;

using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using UnityEngine;
using Object = UnityEngine.Object;

internal static class ScreenshotMode
{
    /// <summary>
    /// Overlay canvases are sent to this display index instead of being disabled, and a canvas
    /// already on it counts as hidden.
    /// </summary>
    private const int HiddenDisplay = 7;
    private static readonly Dictionary<nint, (Canvas Canvas, int Display)> Moved = new();
    private static readonly Dictionary<nint, Canvas> Disabled = new();
    private static float _nextScan;
    internal static bool Active { get; private set; }

    internal static void Tick(BuilderMod mod, KeyCode key, bool ctrlHeld)
    {
        if (Input.GetKeyDown(key) && !ctrlHeld)
        {
            if (Active)
            {
                Show();
                mod.LoggerInstance.Msg("Screenshot mode off: the UI is back.");
            }
            else
            {
                Active = true;
                // Zero makes the first Hide run on this same tick.
                _nextScan = 0f;
                mod.LoggerInstance.Msg("Screenshot mode on: all on-screen UI hidden. Press " + key + " again (or open any menu) to bring it back.");
            }
        }

        if (!Active) return;

        var camera = PlayerSingleton<PlayerCamera>.Instance;
        if (Input.GetKeyDown(KeyCode.Escape) || PauseMenu.Instance?.IsPaused == true
            || camera != null && camera.ActiveUIElementCount > 0)
        {
            Show();
            return;
        }

        if (Time.realtimeSinceStartup < _nextScan) return;
        _nextScan = Time.realtimeSinceStartup + 0.2f;
        Hide();
    }

    private static void Hide()
    {
        // Rescan a few times a second: UI can be spawned, pooled or enabled any time
        var overlays = Resources.FindObjectsOfTypeAll<Canvas>();
        for (var i = 0; i < overlays.Length; i++)
        {
            var canvas = overlays[i];
            if (canvas == null) continue;
            // FindObjectsOfTypeAll also returns canvases outside loaded scenes, such as prefabs;
            // those canvases and nested canvases are skipped.
            if (!canvas.gameObject.scene.IsValid() || !canvas.isRootCanvas) continue;
            var key = canvas.Pointer;

            if (canvas.renderMode == RenderMode.ScreenSpaceOverlay)
            {
                if (canvas.targetDisplay == HiddenDisplay) continue;
                // Only the first recorded display is kept, so later scans never store the hidden
                // index as the original.
                if (!Moved.ContainsKey(key)) Moved[key] = (canvas, canvas.targetDisplay);
                canvas.targetDisplay = HiddenDisplay;
            }
            else if (canvas.renderMode == RenderMode.ScreenSpaceCamera)
            {
                // Canvases that are already off are not recorded, so Show does not switch on UI
                // that was disabled before.
                if (!canvas.enabled) continue;
                Disabled[key] = canvas;
                canvas.enabled = false;
            }
        }
    }

    internal static void Show()
    {
        Active = false;
        foreach (var (canvas, display) in Moved.Values)
        {
            try
            {
                // A canvas the game has moved to another display in the meantime is left alone.
                // Failures are reported and the loop continues.
                if (canvas != null && canvas.targetDisplay == HiddenDisplay) canvas.targetDisplay = display;
            }
            catch (System.Exception e)
            {
                QuietFailure.Once("Restoring a UI screen after screenshot mode", e);
            }
        }
        foreach (var canvas in Disabled.Values)
        {
            try
            {
                if (canvas != null) canvas.enabled = true;
            }
            catch (System.Exception e)
            {
                QuietFailure.Once("Re-enabling a UI screen after screenshot mode", e);
            }
        }
        Moved.Clear();
        Disabled.Clear();
    }
}
