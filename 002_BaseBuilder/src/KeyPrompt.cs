using System;
using System.Linq;
using UnityEngine;
using Il2CppSystem.Collections.Generic;
using Il2CppScheduleOne.UI.Input;

namespace BaseBuilder;

/// <summary>
/// Shows Build-A-Base's toggle key with the game's own input prompt machinery, in the same
/// look as the game's key prompts: the panel is added under its own name, and its row is a
/// copy of one of the game's keyboard prompts where there is one.
/// </summary>
internal sealed class KeyPrompt
{
    internal const string Panel = "DorraVikHint";
    internal const string Label = "Build-A-Base";
    internal bool Failed { get; private set; }

    private InputPromptsUI _ui;
    private InputPromptsBindingData _binding;
    private string _key;
    private bool _shown;
    private float _retryAt;

    /// <summary>Build-A-Base's toggle key as a label: digit keys drop their 'Alpha' prefix
    /// ('Alpha7' becomes '7'), other keys stay as they are.</summary>
    internal static string KeyLabel(string key)
        => key.StartsWith("Alpha", StringComparison.Ordinal) ? key.Substring(5) : key;

    internal static string ControlPath(string key) => "<Keyboard>/" + KeyLabel(key).ToLowerInvariant();

    /// <summary>The game's own key prompt, used as the row's shape.</summary>
    private static InputPromptsBindingData Template(InputPromptsManager manager)
    {
        InputPromptsBindingData plain = null;
        Il2CppSystem.Collections.Generic.List<string> unused = null;
        foreach (var data in manager._inputPromptDataList)
        {
            if (data?.Descriptors == null) continue;
            foreach (var descriptor in data.Descriptors)
            {
                if (descriptor == null) continue;
                var list = manager.GetAllBindingDataFromDescriptor(descriptor, ref unused);
                if (list == null) continue;
                foreach (var b in list)
                {
                    if (b == null || b.ControlPath == null
                        || !b.ControlPath.StartsWith("<Keyboard>/", StringComparison.Ordinal)) continue;
                    // A keyboard prompt with a sprite label is preferred because it carries the
                    // game's rendered key plate; the first plain keyboard prompt is only a
                    // fallback.
                    if (!string.IsNullOrEmpty(b.SpriteLabel)) return b;   // the rendered plate
                    plain ??= b;                                          // else this
                }
            }
        }
        return plain;
    }

    /// <returns>Whether the prompt is on screen.</returns>
    internal bool Set(bool show, string key)
    {
        if (Failed) return false;
        try
        {
            if (!show)
            {
                if (_shown && _ui != null) _ui.ShowHidePanel(Panel, false);
                _shown = false;
                return true;
            }
            // The row is rebuilt when the key changed or the game dropped the panel, for example
            // after a scene change cleared its active prompts.
            if (_ui == null || _key != key || !_ui._activePrompts.ContainsKey(Panel))
            {
                // Lookups of the prompt manager are throttled to one every two seconds while it is
                // missing, since searching all objects each frame is costly.
                if (Time.realtimeSinceStartup < _retryAt) return false;
                var m = UnityEngine.Resources.FindObjectsOfTypeAll<InputPromptsManager>()
                    .FirstOrDefault(x => x != null && x.gameObject.scene.IsValid());
                if (m == null || m._inputPromptsUI == null)
                {
                    _retryAt = Time.realtimeSinceStartup + 2f;
                    return false;
                }
                // Any previous panel and its copied binding are removed first, so a rebuild never
                // leaves a stale row or leaks the old binding.
                Remove();
                var template = Template(m);
                // A copy of the game's own keyboard prompt where there is one, else a fresh row.
                _binding = template != null
                    ? UnityEngine.Object.Instantiate(template)
                    : ScriptableObject.CreateInstance<InputPromptsBindingData>();
                // The binding is created at runtime and referenced only from the interop side, so
                // it is marked to survive Unity's unused-asset sweep.
                _binding.hideFlags = HideFlags.DontUnloadUnusedAsset;
                _binding.ControlPath = ControlPath(key);
                _binding.SpriteLabel = KeyLabel(key);
                var list = new Il2CppSystem.Collections.Generic.List<InputPromptsBindingData>();
                list.Add(_binding);
                var names = new Il2CppSystem.Collections.Generic.List<string>();
                names.Add(KeyLabel(key));
                _ui = m._inputPromptsUI;
                _key = key;
                _ui.AddPanel(Panel, EInputPromptPosition.BottomLeft);
                _ui.AddPrompt(Panel, Label, Color.white, list, false, names);
            }
            if (!_shown) { _ui.ShowHidePanel(Panel, true); _shown = true; }
            return true;
        }
        catch (Exception ex)
        {
            // After one failure the prompt is disabled for good, so a broken UI is not retried and
            // logged every frame.
            Failed = true;
            QuietFailure.Once("The game's key prompt for the F7 hint", ex);
            Remove();
            return false;
        }
    }

    internal void Remove()
    {
        try { if (_ui != null && _ui._activePrompts.ContainsKey(Panel)) _ui.RemovePanel(Panel); } catch { }
        try { if (_binding != null) UnityEngine.Object.Destroy(_binding); } catch { }
        _ui = null; _binding = null; _key = null; _shown = false;
    }
}
