/*
 * Adds one map marker under the trader's yard using the game's own POI component and the local
 * player's POI UI prefab. Ensure does nothing while a marker exists, or until the yard and local
 * player are available. When the game builds the marker's UI, the onUICreated callback runs
 * ApplyLabel to restyle it as a text-only label. Dispose destroys the marker and clears both
 * fields so Ensure can build it again.
 */
using System;
using System.Linq;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI.Phone.Map;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace BaseBuilder;

internal static class YardMapMarker
{
    private static GameObject _root;
    private static POI _poi;

    // Reuse the game's own POI and maps prefab. Its init, visibility, updates and cleanup are native code.
    internal static void Ensure()
    {
        if (_poi != null || FurnitureTrader.Yard == null) return;
        var prefab = Player.Local?.PoI?.UIPrefab;
        if (prefab == null) return;

        _root = new GameObject("Big John's Junk map marker");
        _root.SetActive(false);
        _root.transform.SetParent(FurnitureTrader.Yard.transform, false);
        _root.transform.position = FurnitureTrader.Position;
        _poi = _root.AddComponent<POI>();
        _poi.UIPrefab = prefab;
        // The position stays at the yard point set above instead of following anything.
        _poi.AutoUpdatePosition = false;
        _poi.Rotate = false;
        _poi.DefaultMainText = "Big John's Junk";
        _poi.MainTextVisibility = POI.TextShowMode.Always;
        _poi.onUICreated = new();
        // The event is created fresh, and the managed Action is converted to an IL2CPP UnityAction
        // so the native event can call it.
        _poi.onUICreated.AddListener(DelegateSupport.ConvertDelegate<UnityAction>(new Action(ApplyLabel)));
        _poi.SetMainText("Big John's Junk");
        _root.SetActive(true);
    }

    // Hide the icon container and make the label's text the primary centred lockup.
    private static void ApplyLabel()
    {
        // Returns quietly if the UI hasn't been built yet.
        if (_poi?.UI == null) return;
        if (_poi.IconContainer != null) _poi.IconContainer.gameObject.SetActive(false);
        // Uses the mainLabel field, falling back to a "MainLabel" child. Throws if neither exists.
        var label = _poi.mainLabel ?? _poi.UI.transform.Find("MainLabel")?.GetComponent<Text>();
        if (label == null) throw new InvalidOperationException("Native map marker has no store-name label.");
        label.text = "Big John's Junk";
        label.enabled = true;
        label.raycastTarget = false;
        label.alignment = TextAnchor.MiddleCenter;
        var rect = label.rectTransform;
        // A centred pivot and anchors with zero offset put the label on the marker point.
        rect.pivot = rect.anchorMin = rect.anchorMax = new(.5f, .5f);
        rect.anchoredPosition = Vector2.zero;
        // Use another game-created native map label for font assets and colours.
        var source = PlayerSingleton<MapApp>.Instance?.LabelGroup?
            .GetComponentsInChildren<Text>(true)
            .FirstOrDefault(t => t != label);
        // If no other label is found, the label keeps its default font and colour.
        if (source != null)
        {
            label.font = source.font;
            label.fontStyle = source.fontStyle;
            label.color = source.color;
            label.fontSize = source.fontSize;
        }
        label.horizontalOverflow = HorizontalWrapMode.Wrap;
        label.verticalOverflow = VerticalWrapMode.Overflow;
        // A 250 by 100 box with wrapping lets the two-line name fit.
        rect.sizeDelta = new(250f, 100f);
        label.text = "Big John's\nJunk";
        // Re-places the marker after its layout changed.
        _poi.UpdatePosition();
        BuilderMod.Instance?.NoteOnce("map marker", "Big John's Junk added to the native map at " + FurnitureTrader.Position + ".");
    }

    internal static void Dispose()
    {
        if (_root != null)
        {
            _root.SetActive(false);
            Object.Destroy(_root);
        }
        _poi = null;
        _root = null;
    }
}
