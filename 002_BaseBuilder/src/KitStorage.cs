using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Il2CppFishNet;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.ItemFramework;

namespace BaseBuilder;

/// <summary>
/// The storage crates near the player that kits can be fetched from and stored in.
/// </summary>
internal static class KitStorage
{
    internal static bool Usable => InstanceFinder.IsServer;
    // Storage counts as nearby to fetch from within this distance.
    internal const float Reach = 30f;

    private static readonly List<PlaceableStorageEntity> Found = new();
    private static float _foundAt = -99f;

    /// <summary>
    /// The free slots of the placed storage crates within reach, nearest crate first.
    /// A crate that another player has open is left out.
    /// </summary>
    internal static ItemSlot[] Slots()
    {
        var player = Player.Local;
        // Only the server may move items, so clients always get no slots.
        if (player == null || !Usable) return Array.Empty<ItemSlot>();
        // Enumerating every storage entity in the scene on each call is a stall when calls
        // come in bursts, so the list of crates is cached for two seconds.
        if (Time.realtimeSinceStartup - _foundAt > 2f)
        {
            Found.Clear();
            Found.AddRange(UnityEngine.Object.FindObjectsOfType<PlaceableStorageEntity>());
            _foundAt = Time.realtimeSinceStartup;
        }
        var from = player.transform.position;
        var reachSq = Reach * Reach;
        var slots = new List<ItemSlot>();
        // Crates are visited nearest first, so fetches and stores use the closest storage before
        // farther ones.
        foreach (var entity in Found
            .Where(s => s != null && s.StorageEntity != null
                && (s.transform.position - from).sqrMagnitude <= reachSq)
            .OrderBy(s => (s.transform.position - from).sqrMagnitude))
        {
            var storage = entity.StorageEntity;
            // A crate open by another player is skipped so its contents do not change under that
            // player's open view.
            if (storage.IsOpened && storage.CurrentPlayerAccessor != player) continue;
            foreach (var slot in storage.ItemSlots)
                if (slot != null && !slot.IsAddLocked && !slot.IsRemovalLocked) slots.Add(slot);
        }
        return slots.ToArray();
    }

    /// <summary>What is stored in the crates nearby, for telling the player whether a
    /// price is about to come out of there.</summary>
    internal static uint Count(string id)
        => (uint)Slots().Where(s => s.ItemInstance?.ID == id).Sum(s => (long)s.Quantity);

    /// <summary>
    /// Make the next sweep look for crates again rather than use the cached list.
    /// </summary>
    internal static void Forget() => _foundAt = -99f;

    /// <summary>The one-line account of a build or an undo, mentioning fetches.</summary>
    internal static string Note(string action)
    {
        int taken = CommerceCatalog.LastStorageTaken;
        int stored = CommerceCatalog.LastStorageStored;
        return (action == "restore" ? "Undo confirmed." : "Built.")
            + (taken > 0 ? $" {taken} kits came from storage nearby." : "")
            + (stored > 0 ? $" {stored} kits went into storage nearby, as your inventory was full." : "");
    }
}
