#nullable enable
using Il2CppScheduleOne;
using Il2CppFishNet;
using Il2CppFishNet.Object;
using Il2CppFishNet.Managing;
using Il2CppFishNet.Connection;
using Il2CppFishNet.Object.Synchronizing;
using Il2CppFishNet.Serializing;
using Il2CppFishNet.Transporting;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.Core;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.Tiles;
using UnityEngine;

namespace BaseBuilder;

/// <summary>
/// A guest's held-back setup calls: floor furnishings whose grid, and rack lights whose rack, are
/// not there yet when the host's setup arrives are held by native pointer and replayed once they
/// are. It also drives the wall-furnishing (<see cref="ClientSurfaceFurnishingRestore"/>) and worker
/// (<see cref="ClientWorkerRestore"/>) queues and keeps the counts the join diagnostics read.
/// </summary>
internal static class ClientFurnishingRestore
{
    private const int Limit = 2048, ReplaysPerTick = 8, Attempts = 5;
    private static readonly Dictionary<long, Held> Waiting = new();
    private static readonly HashSet<long> Failed = new();
    private static long _replaying;
    private static float _next;

    /// <summary>This PC is a guest: a client of someone else's server, receiving the host's setup calls.</summary>
    internal static bool ReceivingPeer => InstanceFinder.NetworkManager != null && !InstanceFinder.IsServer;
    internal static bool ShouldReceiveSurface => ReceivingPeer;
    internal static int PendingCount => Waiting.Count + ClientSurfaceFurnishingRestore.PendingCount;
    internal static bool HasFailure => Failed.Count > 0 || ClientSurfaceFurnishingRestore.HasFailure;
    /// <summary>Game errors thrown by setups replayed here, kept from breaking the join.</summary>
    internal static int ContainedCount { get; private set; }
    internal static string LastContained { get; private set; } = "";
    internal static string LastReason { get; private set; } = "nothing held";
    internal static int LightReplayedCount { get; private set; }

    internal static void Clear()
    {
        Waiting.Clear(); Failed.Clear(); _replaying = 0; _next = 0f;
        ContainedCount = LightReplayedCount = 0; LastContained = ""; LastReason = "nothing held";
        ClientSurfaceFurnishingRestore.Clear(); ClientWorkerRestore.Clear();
    }

    /// <summary>Floor furnishing setup; false when it is handled or held here.</summary>
    internal static bool Receive(GridItem target, NetworkConnection connection, ItemInstance item, string grid,
        Vector2 origin, int rotation, string guid) =>
        Hold(target, item, "A floor furnishing", () => GridMissing(grid),
            () => target.RpcLogic___InitializeGridItem_Client_1883577149(connection, item, grid, origin, rotation, guid), false);

    /// <summary>Rack light setup: nothing tells when its rack is ready, so a setup that fails is tried again.</summary>
    internal static bool ReceiveLight(ProceduralGridItem target, ItemInstance item, int rotation,
        Il2CppSystem.Collections.Generic.List<CoordinateProceduralTilePair> tiles, string guid) =>
        Hold(target, item, "A rack light", () => null,
            () => target.InitializeProceduralGridItem(item, rotation, tiles, guid), true);

    /// <summary>Counts and logs a game error thrown by a replayed setup instead of letting it end the join.</summary>
    internal static void Contained(string what, long key, Exception e)
    {
        ContainedCount++;
        LastContained = what + ": " + e.Message;
        BuilderMod.Instance?.LoggerInstance.Warning($"{what} hit a game error during setup (kept from the join, object {key:X}): {e}");
    }

    private static bool Hold(BuildableItem target, ItemInstance item, string what, Func<string?> missing, Action replay, bool light)
    {
        // Calls from other peers, the replay's own re-entry and set-up items go straight to the game.
        if (!ReceivingPeer || target == null || target.Pointer.ToInt64() == _replaying || target.Initialized) return true;
        long key = target.Pointer.ToInt64();
        // A repeat of a held (or failed) call is dropped; the first one is replayed.
        if (Waiting.ContainsKey(key) || Failed.Contains(key)) return false;
        var held = new Held(target, item, what, missing, replay, light);
        string? reason = missing();
        if (reason == null)
        {
            if (Replay(key, held)) return false;
            reason = "Its first setup hit a game error; it will be tried again.";
        }
        if (PendingCount >= Limit) { Fail(key, what + " could not be held: too many furnishings are waiting."); return false; }
        Waiting.Add(key, held); _next = 0f;
        LastReason = $"{what} ({item?.ID}) is waiting: {reason}";
        BuilderMod.Instance?.Note(LastReason);
        return false;
    }

    /// <summary>Why a floor grid can't take furniture yet, or null when it can.</summary>
    private static string? GridMissing(string grid)
    {
        if (!Guid.TryParse(grid, out Guid id) || id == Guid.Empty) return "The floor grid's identity is unavailable.";
        if (!Il2Cpp.GUIDManager.guidToObject.TryGetValue(new Il2CppSystem.Guid(grid), out var token) || token?.TryCast<Grid>() is not Grid found)
            return "The floor grid has not registered yet.";
        var property = NativeFurnishingAuthority.GridProperty(found);
        return property == null || string.IsNullOrEmpty(property.PropertyCode) || property.Container == null
            ? "The floor grid's property is not ready." : null;
    }

    /// <summary>Runs the held setup once, letting it past the patch; true when the item is now set up.</summary>
    private static bool Replay(long key, Held held)
    {
        long old = _replaying; _replaying = key;
        try { held.Replay(); }
        catch (Exception e) { Contained(held.What + " (" + held.Item?.ID + ")", key, e); }
        finally { _replaying = old; }
        return held.Target.Initialized;
    }

    private static void Fail(long key, string reason)
    {
        // Past the limit every key collapses into one, so only one more error is logged.
        if (!Failed.Add(Failed.Count < Limit ? key : long.MinValue)) return;
        LastReason = reason;
        BuilderMod.Instance?.LoggerInstance.Error(reason);
        BuilderMod.Instance?.Notify("A furnishing needs recovery. Reload the lobby; its item was not changed.", 4f);
    }

    /// <summary>Every 0.25 s replays up to eight held setups whose support is now there.</summary>
    internal static void Tick()
    {
        ClientSurfaceFurnishingRestore.Tick();
        ClientWorkerRestore.Tick();
        if (Waiting.Count == 0 || !ReceivingPeer || Time.realtimeSinceStartup < _next) return;
        _next = Time.realtimeSinceStartup + 0.25f;
        int replays = 0;
        foreach (var (key, held) in Waiting.ToArray())
        {
            if (replays >= ReplaysPerTick) break;
            // A destroyed target can never be set up, and one set up another way needs nothing more.
            if (held.Target == null || held.Target.IsDestroyed || held.Target.Initialized) { Waiting.Remove(key); continue; }
            if (held.Missing() is string reason)
            {
                if (!held.SlowReported && Time.realtimeSinceStartup - held.Since > 90f)
                {
                    held.SlowReported = true;
                    BuilderMod.Instance?.LoggerInstance.Warning($"{held.What} ({held.Item?.ID}) is still waiting after 90s: {reason}");
                }
                continue;
            }
            replays++;
            if (Replay(key, held))
            {
                Waiting.Remove(key);
                if (held.Light) LightReplayedCount++;
                BuilderMod.Instance?.Note($"{held.What} ({held.Item?.ID}) set up once its support was ready.");
            }
            else if (++held.Tries >= Attempts)
            { Waiting.Remove(key); Fail(key, $"{held.What} ({held.Item?.ID}) could not be set up after {Attempts} tries."); }
        }
        if (Waiting.Count == 0 && Failed.Count == 0) LastReason = "nothing held";
    }

    private sealed class Held(BuildableItem target, ItemInstance item, string what, Func<string?> missing, Action replay, bool light)
    {
        internal readonly BuildableItem Target = target;
        internal readonly ItemInstance Item = item;
        internal readonly string What = what;
        internal readonly Func<string?> Missing = missing;
        internal readonly Action Replay = replay;
        internal readonly bool Light = light;
        internal readonly float Since = Time.realtimeSinceStartup;
        internal int Tries;
        internal bool SlowReported;
    }
}
