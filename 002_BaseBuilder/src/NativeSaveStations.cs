/*
 * Turns placed wall save buttons into working in-game save points and decides when any save point
 * may be used. Register attaches an interactable and a hidden SavePoint child to each qualifying
 * placed item. It records the station under the item's GUID and under the SavePoint's native
 * pointer, so the Harmony prefixes below can recognise those points from the instance alone. Tick
 * drops stations whose item is gone and keeps their interactables disabled while building input is
 * blocked. Dispose tears everything down.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;
using Il2CppFishNet.Object;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Fields;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.Doors;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Trash;
using Il2CppScheduleOne.Vehicles;
using Il2CppSteamworks;
using UnityEngine;
using UnityEngine.Events;
using Object = UnityEngine.Object;

namespace BaseBuilder;

internal static class NativeSaveStations
{
    internal const string ItemId = "bb_decor_savebutton_original";
    /// <summary>
    /// Holds one station per placed button, keyed by the item's GUID string.
    /// </summary>
    private static readonly Dictionary<string, Station> Stations = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps each created SavePoint's native pointer to the same station that Stations holds.
    /// </summary>
    private static readonly Dictionary<long, Station> Points = [];
    /// <summary>
    /// A reused buffer that lets Tick collect dead keys first and only then remove them, since
    /// Stations cannot be changed while it is being enumerated.
    /// </summary>
    private static readonly List<string> Stale = [];
    /// <summary>
    /// The realtime at which Tick next scans for dead items; Dispose resets it to 0, so the
    /// following Tick scans at once.
    /// </summary>
    private static float _nextCleanup;

    internal static bool IsButton(string id) => id == ItemId;

    internal static GameObject? CopyModel()
    {
        // Collects loaded SavePoints in the "Main" scene whose names contain "Intercom". They are
        // ranked by non-screen intercom materials, then beige or brown materials, then by x and z
        // position, which makes tie-breaking repeatable.
        var sources = Resources.FindObjectsOfTypeAll<SavePoint>()
            .Where(p => p != null
                && p.gameObject.scene.name == "Main"
                && p.name.IndexOf("Intercom", StringComparison.OrdinalIgnoreCase) >= 0)
            .Select(p => (Point: p, Materials: p.GetComponentsInChildren<MeshRenderer>(true)
                .SelectMany(r => r.sharedMaterials)
                .Where(m => m != null)
                .ToArray()))
            .OrderByDescending(p => p.Materials.Count(m => m.name.IndexOf("intercom", StringComparison.OrdinalIgnoreCase) >= 0
                && m.name.IndexOf("screen", StringComparison.OrdinalIgnoreCase) < 0))
            .ThenByDescending(p => p.Materials.Count(m => m.name.IndexOf("beige", StringComparison.OrdinalIgnoreCase) >= 0
                || m.name.IndexOf("brown", StringComparison.OrdinalIgnoreCase) >= 0))
            .ThenBy(p => p.Point.transform.position.x)
            .ThenBy(p => p.Point.transform.position.z)
            .ToArray();
        // The first candidate that copies successfully wins; null comes back if there are no
        // candidates or every copy fails.
        foreach (var (point, _) in sources)
        {
            var model = SceneModels.Copy(point.transform, null);
            if (model == null) continue;
            // Rotates each mesh 90 degrees about Y, applied on top of its existing local rotation.
            foreach (var filter in model.GetComponentsInChildren<MeshFilter>(true))
                filter.transform.localRotation = Quaternion.Euler(0f, 90f, 0f) * filter.transform.localRotation;
            BuilderMod.Instance?.NoteOnce("wall save model", "Wall save model selected from " + sources.Length
                + " intercoms: " + point.transform.position);
            return model;
        }
        return null;
    }

    internal static void Register(BuildableItem item)
    {
        // Skips items that are uninitialised, destroyed, inactive or not the button. An
        // already-registered GUID also returns early, so calling this again for the same item is
        // harmless.
        if (!item.Initialized || item.IsDestroyed || !item.gameObject.activeInHierarchy
            || !IsButton(item.ItemInstance?.ID ?? "")) return;
        var id = item.GUID.ToString();
        if (Stations.ContainsKey(id)) return;
        // The collider is found before anything is added, so a throw here leaves neither
        // components nor dictionary entries behind.
        var collider = item.GetComponentsInChildren<Collider>(true)
            .FirstOrDefault(c => c.enabled && !c.isTrigger && c.gameObject.layer != 19) ??
            throw new InvalidOperationException("Wall save button has no solid interaction collider.");
        var interaction = collider.gameObject.AddComponent<InteractableObject>();
        interaction.onHovered = new UnityEvent();
        interaction.onInteractStart = new UnityEvent();
        interaction.onInteractEnd = new UnityEvent();
        interaction.SetInteractionType(InteractableObject.EInteractionType.Key_Press);
        interaction.SetInteractableState(InteractableObject.EInteractableState.Default);
        interaction.MaxInteractionRange = 3f;
        interaction.RequiresUniqueClick = true;
        interaction.LimitInteractionAngle = false;
        interaction.displayLocationCollider = collider;
        interaction.displayLocationPoint = collider.transform;
        // The child stays inactive until the SavePoint fields and both dictionaries are set, so
        // the point is complete and registered when it activates.
        var child = new GameObject("BaseBuilder native wall save point");
        child.SetActive(false);
        child.transform.SetParent(item.transform, false);
        var point = child.AddComponent<SavePoint>();
        point.IntObj = interaction;
        point.onSaveStart = new UnityEvent();
        point.onSaveComplete = new UnityEvent();
        var station = new Station(item, point, interaction, child);
        Stations.Add(id, station);
        Points.Add(point.Pointer.ToInt64(), station);
        child.SetActive(true);
    }

    /// <summary>
    /// A null point is never treated as ours.
    /// </summary>
    internal static bool IsOurs(SavePoint point) => point != null
        && Points.ContainsKey(point.Pointer.ToInt64());

    /// <summary>
    /// Points not in Points pass unchanged. For ours the checks run in order: host, building input,
    /// UsefulHomes.ValidateUse for the local player, then SaveAllowed. reason carries the first
    /// failure.
    /// </summary>
    internal static bool Allows(SavePoint point, bool interact, out string reason)
    {
        reason = "";
        if (!Points.TryGetValue(point.Pointer.ToInt64(), out var station)) return true;
        var mod = BuilderMod.Instance;
        if (mod?.IsHost != true)
        {
            reason = "Only the host can save the game";
            return false;
        }
        if (mod.InputBlocked)
        {
            reason = "Finish building before saving";
            return false;
        }
        if (!UsefulHomes.ValidateUse(station.Item, Player.Local, out reason)) return false;
        return SaveAllowed(interact, out reason);
    }

    /// <summary>
    /// Non-hosts always pass this check. For the host, a non-null SaveBlockReason refuses the save,
    /// and an interaction, unlike a hover, also calls PermitGameSave before refusing.
    /// </summary>
    internal static bool SaveAllowed(bool interact, out string reason)
    {
        reason = "";
        var mod = BuilderMod.Instance;
        if (mod?.IsHost != true) return true;
        var block = mod.SaveBlockReason();
        if (block == null) return true;
        reason = "Saving paused: " + PlayerText.Show(block);
        if (interact) mod.PermitGameSave();
        return false;
    }

    internal static void Tick()
    {
        if (Time.realtimeSinceStartup >= _nextCleanup)
        {
            // Limits the dead-item scan to once per half second of real time.
            _nextCleanup = Time.realtimeSinceStartup + 0.5f;
            Stale.Clear();
            foreach (var pair in Stations)
                if (pair.Value.Item == null || pair.Value.Item.IsDestroyed) Stale.Add(pair.Key);
            foreach (var id in Stale)
            {
                Remove(Stations[id]);
                Stations.Remove(id);
            }
        }

        // With no mod instance, stations are treated as blocked and their interactions are
        // disabled.
        var blocked = BuilderMod.Instance?.InputBlocked ?? true;
        foreach (var station in Stations.Values)
        {
            // Blocked starts null, so the first Tick always applies a state; after that only
            // changes are written.
            if (station.Interaction == null || station.Blocked == blocked) continue;
            station.Interaction.enabled = !blocked;
            station.Blocked = blocked;
        }
    }

    /// <summary>
    /// Only the Points entry and the created components are removed here; callers must remove the
    /// Stations entry themselves.
    /// </summary>
    private static void Remove(Station station)
    {
        Points.Remove(station.Point.Pointer.ToInt64());
        if (station.Interaction != null) Object.Destroy(station.Interaction);
        if (station.Child != null) Object.Destroy(station.Child);
    }

    internal static void Dispose()
    {
        // Points, Stale and the timer are reset as well, so a later Register starts from empty
        // state.
        foreach (var station in Stations.Values) Remove(station);
        Stations.Clear();
        Points.Clear();
        Stale.Clear();
        _nextCleanup = 0f;
    }

    private sealed record Station(
        BuildableItem Item,
        SavePoint Point,
        InteractableObject Interaction,
        GameObject Child)
    {
        /// <summary>
        /// Holds the last enabled state Tick applied to this station's interaction, or null before
        /// the first Tick.
        /// </summary>
        internal bool? Blocked;
    }
}

[HarmonyPatch(typeof(SavePoint), nameof(SavePoint.Hovered))]
internal static class HomeSavePointHoverPatch
{
    /// <summary>
    /// Returning true lets the native Hovered run. If a check throws, the native behaviour is kept.
    /// A refusal instead shows the reason and disables the interactable.
    /// </summary>
    private static bool Prefix(SavePoint __instance)
    {
        string reason;
        try
        {
            if (NativeSaveStations.IsOurs(__instance)
                ? NativeSaveStations.Allows(__instance, false, out reason)
                : NativeSaveStations.SaveAllowed(false, out reason)) return true;
        }
        catch
        {
            return true;
        }
        __instance.IntObj.SetMessage(reason);
        __instance.IntObj.SetInteractableState(InteractableObject.EInteractableState.Disabled);
        return false;
    }
}

[HarmonyPatch(typeof(SavePoint), nameof(SavePoint.Interacted))]
internal static class HomeSavePointInteractPatch
{
    /// <summary>
    /// Returning false skips the native save. Passing true lets a blocked host's press call
    /// PermitGameSave.
    /// </summary>
    private static bool Prefix(SavePoint __instance) => NativeSaveStations.IsOurs(__instance)
        ? NativeSaveStations.Allows(__instance, true, out _)
        : NativeSaveStations.SaveAllowed(true, out _);
}
