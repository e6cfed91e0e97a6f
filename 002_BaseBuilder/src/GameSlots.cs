using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.UI;
using UnityEngine;
using UnityEngine.UI;

namespace BaseBuilder;

// The game's own slots are hidden through a CanvasGroup rather than disabled or destroyed.
// Their alpha drops to zero and they stop blocking raycasts. Restore brings back their earlier
// state and removes any group that was added only for hiding.
sealed class GameSlots
{
    sealed class Hidden
    {
        internal CanvasGroup Group;
        /// <summary>
        /// True when the group was created only for hiding, so Restore destroys it instead of
        /// resetting it.
        /// </summary>
        internal bool Added;
        internal float Alpha;
        internal bool Raycasts;
    }

    readonly List<Hidden> _hidden = new();
    Transform _slots;
    int _children = -1;

    internal bool Active => _hidden.Count > 0;

    // The tiles that are still hidden
    internal int Count => _hidden.Count(h => h.Group != null && h.Group.alpha < 0.01f);

    void Add(Transform t)
    {
        CanvasGroup group = t.GetComponent<CanvasGroup>();
        bool added = group == null;
        // The earlier alpha and raycast flag are recorded before hiding so Restore can bring them
        // back.
        if (added) group = t.gameObject.AddComponent<CanvasGroup>();
        _hidden.Add(new Hidden
        {
            Group = group, Added = added, Alpha = group.alpha, Raycasts = group.blocksRaycasts
        });
        group.alpha = 0;
        group.blocksRaycasts = false;
    }

    // Hides the tiles of the game's hotbar. It runs every frame while building, but looks at the
    // tiles again only when the slot container is another one or its number of tiles changed.
    internal void Hide()
    {
        Transform slots = Singleton<HUD>.Instance?.SlotContainer;
        if (slots == null || slots == _slots && slots.childCount == _children) return;
        if (slots != _slots) Restore();
        _slots = slots;
        _children = slots.childCount;
        for (int i = 0; i < _children; i++)
        {
            Transform tile = slots.GetChild(i);
            if (!_hidden.Exists(h => h.Group != null && h.Group.transform == tile)) Add(tile);
        }
    }

    internal void Restore()
    {
        foreach (Hidden h in _hidden)
        {
            try
            {
                // A group already destroyed with its object is skipped.
                if (h.Group == null) continue;
                // A group added for hiding is removed again; otherwise its earlier state comes back
                if (h.Added) UnityEngine.Object.Destroy(h.Group);
                else
                {
                    h.Group.alpha = h.Alpha;
                    h.Group.blocksRaycasts = h.Raycasts;
                }
            }
            catch (Exception e) { QuietFailure.Once("Bringing back the game's item slots", e); }
        }
        // Cleared after the loop, so one failing tile does not keep the others hidden.
        _hidden.Clear();
        _slots = null;
        _children = -1;
    }
}
