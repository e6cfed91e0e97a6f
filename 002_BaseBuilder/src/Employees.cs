/*
 * Holds back a client's employee setup call when the employee's base is a "bb_" property that the
 * property manager cannot find yet, and replays it once that property appears. The Harmony prefix
 * below sends every call to Employee.RpcLogic___Initialize_2260823878 through Receive, which
 * either lets the game run the call or stores its arguments and skips it. Tick must be called
 * repeatedly. It polls the stored calls at most every quarter second and re-invokes the game
 * method with the saved arguments. While it does, _replaying marks that employee so the prefix
 * passes the replayed call through instead of holding it again.
 */
using Il2CppInterop.Runtime.Injection;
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
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.Core;
using Il2CppScheduleOne.Employees;
using UnityEngine;
using MelonLoader;
using HarmonyLib;

namespace BaseBuilder;

internal static class ClientWorkerRestore
{
    /// <summary>
    /// Keyed by the employee's native pointer, so one employee has at most one held setup call, and
    /// the first arrival is the one replayed.
    /// </summary>
    private static readonly Dictionary<long, Held> Waiting = new();
    /// <summary>
    /// Pointer of the employee whose held call is being replayed, or 0 when none is; Receive passes
    /// that employee's call straight to the game.
    /// </summary>
    private static long _replaying;
    /// <summary>
    /// Earliest realtime at which Tick scans again; setting it to 0 makes the next Tick scan at
    /// once.
    /// </summary>
    private static float _next;
    internal static int PendingCount => Waiting.Count;
    internal static int ReplayedCount { get; private set; }

    /// <summary>
    /// Names at most six waiting workers; for example, nine waiting gives six "name for code"
    /// entries followed by " and 3 more".
    /// </summary>
    internal static string Describe() => string.Join(", ", Waiting.Values.Take(6)
        .Select(h => h.Name + " for " + h.Code)) + (Waiting.Count > 6 ? $" and {Waiting.Count - 6} more" : "");

    /// <summary>
    /// A base counts as ready once the property manager returns a property for its code; any
    /// exception during the lookup counts as not ready.
    /// </summary>
    private static bool Bound(string code)
    {
        try { return Singleton<PropertyManager>.Instance?.GetProperty(code) != null; }
        catch { return false; }
    }

    internal static bool Receive(Employee worker, NetworkConnection connection, string first,
        string last, string id, string guid, string code, bool male, int look)
    {
        // Returning true lets the game run its own setup. A call is held only when
        // ClientFurnishingRestore.ReceivingPeer is set, the worker is non-null and not the one
        // being replayed, and its base code starts with "bb_" but is not bound yet.
        if (!ClientFurnishingRestore.ReceivingPeer || worker == null || worker.Pointer.ToInt64() == _replaying || string.IsNullOrEmpty(code) || !code.StartsWith("bb_", StringComparison.Ordinal) || Bound(code)) return true;
        long key = worker.Pointer.ToInt64();
        // A repeated arrival is dropped while the first one is held.
        if (Waiting.ContainsKey(key)) return false;
        var held = new Held(worker, connection, first, last, id, guid, code, male, look);
        Waiting[key] = held; _next = 0f;
        BuilderMod.Instance?.Note("Waiting for a worker's base before setting the worker up: " + held.Name + ", base=" + code);
        return false;
    }

    internal static void Tick()
    {
        if (Waiting.Count == 0 || Time.realtimeSinceStartup < _next) return;
        _next = Time.realtimeSinceStartup + 0.25f;
        foreach (var entry in Waiting.ToArray())
        {
            Held held = entry.Value;
            // An employee that has become null is dropped without a replay.
            if (held.Worker == null) { Waiting.Remove(entry.Key); continue; }
            if (!Bound(held.Code))
            {
                // Warns once per held worker, measured from the time stored when the call was
                // held.
                if (!held.SlowReported && Time.realtimeSinceStartup - held.Since > 90f)
                {
                    held.SlowReported = true;
                    BuilderMod.Instance?.LoggerInstance.Warning("A worker is still waiting for their base after 90s: "
                        + held.Name + ", base=" + held.Code);
                }
                continue;
            }
            // The entry is removed before the replay, so a setup that throws is logged once and
            // not retried.
            Waiting.Remove(entry.Key);
            // While _replaying holds this key the prefix passes the call through; finally resets
            // it to 0 even if the game method throws.
            _replaying = entry.Key;
            try { held.Worker.RpcLogic___Initialize_2260823878(held.Connection, held.First, held.Last, held.Id, held.Guid, held.Code, held.Male, held.Look); ReplayedCount++; BuilderMod.Instance?.Note("Worker set up once their base was ready: " + held.Name + ", base=" + held.Code); }
            catch (Exception e) { BuilderMod.Instance?.LoggerInstance.Error($"A worker could not be set up at their base: {held.Name}, base={held.Code}: {e}"); }
            finally { _replaying = 0; }
        }
    }

    internal static void Clear() { Waiting.Clear(); _replaying = 0; _next = 0f; ReplayedCount = 0; }

    private sealed class Held
    {
        internal readonly Employee Worker;
        internal readonly NetworkConnection Connection;
        internal readonly string First, Last, Id, Guid, Code;
        internal readonly bool Male;
        internal readonly int Look;
        internal readonly float Since;
        internal bool SlowReported;
        internal Held(Employee worker, NetworkConnection connection, string first, string last, string id,
            string guid, string code, bool male, int look)
        {
            Worker = worker; Connection = connection; First = first; Last = last; Id = id; Guid = guid;
            Code = code; Male = male; Look = look; Since = Time.realtimeSinceStartup;
        }
        internal string Name => $"{First} {Last} ({Worker.GetIl2CppType().Name})";
    }
}

[HarmonyPatch(typeof(Employee), nameof(Employee.RpcLogic___Initialize_2260823878))]
internal static class ClientWorkerBaseDependencyPatch
{
    /// <summary>
    /// Harmony runs the original setup only when Receive returns true; __0 to __7 are the game
    /// method's arguments in order.
    /// </summary>
    private static bool Prefix(Employee __instance, NetworkConnection __0, string __1,
        string __2, string __3, string __4, string __5, bool __6, int __7)
        => ClientWorkerRestore.Receive(__instance, __0, __1, __2, __3, __4, __5, __6, __7);
}
