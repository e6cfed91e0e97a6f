/*
 * Rebuilds the navigation bookkeeping of a shop's UI so that panels, screens and their selectable
 * controls agree with the live object hierarchy. Repair collects every panel, control and screen
 * under the shop, inactive ones included. It rebuilds any panel whose selectables list differs
 * from the controls beneath it, and likewise any screen's panel list. RefreshListings runs Repair
 * first, then reorders each panel's listing controls to follow the order of shop.listingUI and
 * fixes default and current selections. Objects are matched by their native Pointer rather than by
 * managed wrapper identity.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.UI.Shop;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.Tools;
using BuildGridSystem;
using UnityEngine;
using UnityEngine.AI;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.Persistence.Loaders;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.UI.Phone.ProductManagerApp;

namespace BaseBuilder;

internal static class NativeShopNavigation
{
    /// <summary>
    /// Set only when a Repair pass rebuilt at least one panel or screen; otherwise it keeps the
    /// previous summary.
    /// </summary>
    internal static string LastRepair { get; private set; } = "";

    internal static void RefreshListings(ShopInterface shop)
    {
        Repair(shop);
        var controls = shop.listingUI.ToArray()
            .Where(ui => ui?.Selectable != null)
            .Select(ui => ui.Selectable)
            .ToArray();
        // Maps each listing control's native pointer to its position in listingUI, which becomes
        // the sort key below.
        var ranks = controls
            .Select((control, index) => (control.Pointer, index))
            .ToDictionary(pair => pair.Pointer, pair => pair.index);
        foreach (var panel in controls.Select(control => ParentPanel(control.transform)).Where(panel => panel != null).DistinctBy(panel => panel.Pointer))
        {
            var chronological = panel.selectables.ToArray();
            // Only slots already held by listing controls are rewritten. For example, [A (rank 2),
            // X (not a listing), B (rank 0)] becomes [B, X, A], with X left at index 1. sorted has
            // exactly as many entries as there are matching slots, so cursor stays in range.
            var sorted = chronological.Where(control => control != null && ranks.ContainsKey(control.Pointer))
                .OrderBy(control => ranks[control.Pointer]).ToArray();
            var cursor = 0;
            for (var i = 0; i < chronological.Length; i++)
                if (chronological[i] != null && ranks.ContainsKey(chronological[i].Pointer))
                    panel.selectables[i] = sorted[cursor++];
            // This is the earliest listing control, in listingUI order, that belongs to this panel
            // and is active in the hierarchy; it may be null.
            var first = controls.FirstOrDefault(control => ParentPanel(control.transform)?.Pointer == panel.Pointer && control.gameObject.activeInHierarchy);
            // The default is replaced when it is missing or when it is a hidden listing control. A
            // hidden default that is not a listing is kept.
            if (panel.defaultSelectable == null || (ranks.ContainsKey(panel.defaultSelectable.Pointer) && !panel.defaultSelectable.gameObject.activeInHierarchy))
                panel.defaultSelectable = first;
            if (panel.CurrentSelectedSelectable != null && !panel.CurrentSelectedSelectable.gameObject.activeInHierarchy)
                panel.DeselectSelectable();
            panel.ResetNavigationData();
        }
    }

    internal static void Repair(ShopInterface shop)
    {
        // Passing true includes inactive objects, so hidden controls and panels are reconciled
        // too.
        var panels = shop.GetComponentsInChildren<UIPanel>(true).Where(p => p != null).ToArray();
        var controls = shop.GetComponentsInChildren<UISelectable>(true).Where(s => s != null).ToArray();
        var screens = shop.GetComponentsInChildren<UIScreen>(true).Where(s => s != null).ToArray();
        var listingSelectables = shop.listingUI.ToArray()
            .Where(ui => ui?.Selectable != null)
            .Select(ui => ui.Selectable.Pointer)
            .ToHashSet();

        int panelRepairs = 0, screenRepairs = 0;
        foreach (var panel in panels)
        {
            var old = panel.selectables?.ToArray() ?? Array.Empty<UISelectable>();
            var oldIds = old.Where(s => s != null).Select(s => s.Pointer).ToHashSet();
            // A control belongs here when its nearest ancestor panel is this one and it either
            // adds itself on awake, was already registered, or is a shop listing.
            var expected = controls.Where(s =>
                ParentPanel(s.transform)?.Pointer == panel.Pointer &&
                (s.addToPanelOnAwake || oldIds.Contains(s.Pointer) || listingSelectables.Contains(s.Pointer))).ToArray();
            var expectedIds = expected.Select(s => s.Pointer).ToHashSet();
            // A rebuild happens only when the two sets differ in either direction or old holds a
            // null. A pure order difference does not trigger it.
            if (old.Any(s => s == null || !expectedIds.Contains(s.Pointer)) || expected.Any(s => !oldIds.Contains(s.Pointer)))
            {
                panel.DeselectSelectable();
                panel.selectables = new Il2CppSystem.Collections.Generic.List<UISelectable>();
                foreach (var control in expected) { control.SetParentPanel(panel); panel.AddSelectable(control); }
                // Keeps the existing default if it survived the rebuild; otherwise it falls back
                // to the first expected control, or null when none exist.
                if (panel.defaultSelectable == null || !expected.Any(s => s.Pointer == panel.defaultSelectable.Pointer))
                    panel.defaultSelectable = expected.FirstOrDefault();
                panel.ResetNavigationData();
                panelRepairs++;
            }
        }
        foreach (var screen in screens)
        {
            // A screen's panels are those whose nearest UIScreen, searching from the panel's own
            // object upward, is this screen.
            var expected = panels.Where(p => ParentScreen(p.transform)?.Pointer == screen.Pointer).ToArray();
            var old = screen.panels?.ToArray() ?? Array.Empty<UIPanel>();
            if (old.Any(p => p == null || !expected.Any(e => e.Pointer == p.Pointer)) ||
                expected.Any(p => !old.Any(o => o != null && o.Pointer == p.Pointer)))
            {
                screen.panels = new Il2CppSystem.Collections.Generic.List<UIPanel>();
                foreach (var panel in expected) { panel.SetParentScreen(screen); screen.AddPanel(panel); }
                // Stale selections are cleared rather than redirected to another panel.
                if (screen.currentSelectedPanel == null || !expected.Any(p => p.Pointer == screen.currentSelectedPanel.Pointer))
                    screen.currentSelectedPanel = null;
                if (screen._lastSelectedPanel == null || !expected.Any(p => p.Pointer == screen._lastSelectedPanel.Pointer))
                    screen._lastSelectedPanel = null;
                screenRepairs++;
            }
        }
        if (panelRepairs + screenRepairs > 0)
        {
            LastRepair = $"{panelRepairs} panels and {screenRepairs} screens rebuilt from {controls.Length} owned live controls";
            BuilderMod.Instance?.NoteOnce("shop navigation", "Big John's native navigation: " + LastRepair + " (repeat repairs are not logged)");
        }
    }

    /// <summary>
    /// Searches from node itself up through its parents and returns the nearest UIPanel, or null at
    /// the root. The Il2Cpp type lookup plus TryCast yields a typed wrapper.
    /// </summary>
    private static UIPanel ParentPanel(Transform node)
    {
        for (; node != null; node = node.parent)
            if (node.gameObject.GetComponent(Il2CppType.Of<UIPanel>())?.TryCast<UIPanel>() is { } panel) return panel;
        return null;
    }

    private static UIScreen ParentScreen(Transform node)
    {
        for (; node != null; node = node.parent)
            if (node.gameObject.GetComponent(Il2CppType.Of<UIScreen>())?.TryCast<UIScreen>() is { } screen) return screen;
        return null;
    }
}
