/*
 * Delays a client's native setup of a wall furnishing until the supporting wall, that wall's
 * property and the furnishing's prefab are all available, then replays the setup with its original
 * arguments. ClientSurfaceFurnishingReader decodes the network payload itself and hands it to
 * ClientSurfaceFurnishingRestore.Receive. Receive runs the game method at once when Ready allows
 * it, or else retains a Pending copy. Tick is called repeatedly: it prepares the client property,
 * checks retained entries in round-robin batches, replays those now ready and verifies each result
 * with Matches, and any mismatch or error marks the entry failed. The other patches hand floor,
 * rack and hanging furnishing setup to ClientFurnishingRestore.
 */
using System.Text.Json;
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
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.Tiles;
using UnityEngine;

namespace BaseBuilder;

internal static class ClientSurfaceFurnishingRestore
{
    /// <summary>
    /// Each Tick looks at no more than 64 retained entries and replays at most 8 of them.
    /// </summary>
    private const int ChecksPerTick = 64, ReplaysPerTick = 8;
    /// <summary>
    /// Caps both the pending count checked in Receive and the growth of the Failed set.
    /// </summary>
    private const int Limit = 2048;
    private static readonly Dictionary<long, Pending> Waiting = new();
    /// <summary>
    /// Keys already reported by Fail, so each object is logged and announced once.
    /// </summary>
    private static readonly HashSet<long> Failed = new();
    /// <summary>
    /// _next paces scans to every 0.25 s; _progress paces the summary line and preparation warnings
    /// to every 10 s.
    /// </summary>
    private static float _next, _progress;
    /// <summary>
    /// _cursor is where the next round-robin pass starts; _activeCount counts waiting entries not
    /// marked failed, and Tick returns early when it is 0.
    /// </summary>
    private static int _cursor, _activeCount;
    private static long _replaying;
    internal static int SupportPreparationCount { get; private set; }
    internal static int PendingCount => Waiting.Count;
    internal static bool HasFailure => Failed.Count > 0;
    internal static int ReplayedCount { get; private set; }

    internal static void Clear()
    {
        Waiting.Clear(); Failed.Clear(); _next = _progress = 0f; _cursor = _activeCount = 0;
        _replaying = 0; SupportPreparationCount = ReplayedCount = 0;
    }

    /// <summary>
    /// Items count as the same when their canonical JSON strings are equal; this detects a retained
    /// item that changed.
    /// </summary>
    private static string Signature(ItemInstance item) =>
        NativeFurnishingAuthority.CanonicalItem(item.GetItemData().GetJson(false));

    internal static bool Receive(SurfaceItem target, NetworkConnection connection, ItemInstance item,
        string guid, string support, Vector3 relative, Quaternion rotation)
    {
        // Passes through (true) outside the receiving peer, for the replay Tick is running, and
        // for targets already initialized.
        if (!ClientFurnishingRestore.ReceivingPeer || target.Pointer.ToInt64() == _replaying || target.Initialized) return true;
        long key = target.Pointer.ToInt64();
        bool had = Waiting.TryGetValue(key, out Pending previous); string reason = "";
        // A first arrival whose dependencies are ready runs immediately, and the previous
        // _replaying value is restored afterwards so an enclosing replay keeps its marker.
        if (!had && Ready(target, item, support, relative, rotation, out reason))
        {
            long old = _replaying; _replaying = key;
            try
            {
                target.RpcLogic___InitializeSurfaceItem_Client_2932264618(connection, item, guid, support, relative, rotation);
                // A setup that returns without marking the item initialized is treated like a
                // thrown error, so the call falls through to be retained.
                if (!target.Initialized) throw new InvalidOperationException("the game's setup stopped without finishing.");
            }
            catch (Exception e) { ClientFurnishingRestore.Contained("A wall furnishing (" + item.ID + ")", key, e); }
            finally { _replaying = old; }
            if (target.Initialized) return false;
            reason = "Its first setup hit a game error; it will be tried again.";
        }
        string signature;
        try { signature = Signature(item); }
        catch (Exception e) { Fail(key, "Could not retain the native wall furnishing item: " + e.Message); return false; }
        // A second arrival for a held object is never run; an identical one is ignored, and any
        // difference in GUID, support, pose or item marks the held entry failed.
        if (had)
        {
            if (previous.Guid != guid || previous.Support != support ||
                previous.Relative != relative || !SameRotation(previous.Rotation, rotation) ||
                previous.Signature != signature)
            { MarkFailed(previous); Fail(key, "Conflicting native wall furnishing initialization arrived for one network object."); }
            return false;
        }
        // Checked against ClientFurnishingRestore.PendingCount, not this class's own count.
        if (ClientFurnishingRestore.PendingCount >= Limit)
        { Fail(key, "Too many furnishings are waiting for native supports."); return false; }
        Waiting.Add(key, new Pending(target, connection, item, guid, support, relative, rotation, signature));
        _activeCount++; _next = 0f;
        BuilderMod.Instance?.Note(
            "Waiting for native wall furnishing support: item=" + item.ID + ", furnishing=" + guid +
            ", support=" + support + "; " + reason);
        return false;
    }

    private static bool Ready(SurfaceItem target, ItemInstance item, string support, Vector3 relative,
        Quaternion rotation, out string reason)
    {
        reason = "";
        try
        {
            // Stops at the first unmet dependency and sets a reason, which only Receive logs.
            if (!Guid.TryParse(support, out Guid supportId) || supportId == Guid.Empty)
            { reason = "The native wall identity is unavailable."; return false; }
            if (!Il2Cpp.GUIDManager.guidToObject.TryGetValue(new Il2CppSystem.Guid(support), out var token))
            { reason = "The supporting wall has not registered yet."; return false; }
            Surface surface = token?.TryCast<Surface>();
            if (surface == null) { reason = "The wall identity is not a native surface."; return false; }
            Il2CppScheduleOne.Property.Property property = surface.ParentProperty;
            if (property == null || string.IsNullOrEmpty(property.PropertyCode) || property.Container == null ||
                property.BuildableItems == null || property.Configurables == null)
            { reason = "The supporting wall's native property is not ready."; return false; }
            // The target must be the same component type and network prefab as what the item's
            // definition builds.
            SurfaceItem setup = item?.Definition?.TryCast<BuildableItemDefinition>()?.BuiltItem?.TryCast<SurfaceItem>();
            if (setup == null ||
                target.GetIl2CppType().FullName != setup.GetIl2CppType().FullName ||
                target.NetworkObject == null || setup.NetworkObject == null ||
                target.NetworkObject.PrefabId != setup.NetworkObject.PrefabId)
            { reason = "The native wall furnishing prefab is not ready."; return false; }
            // n is the squared length of the quaternion: (0, 0.7071, 0, 0.7071) gives about 1.0
            // and passes, (0,0,0,0) gives 0 and is rejected, and so is any non-finite position
            // component.
            float n = rotation.x * rotation.x + rotation.y * rotation.y + rotation.z * rotation.z + rotation.w * rotation.w;
            if (!float.IsFinite(relative.x) || !float.IsFinite(relative.y) || !float.IsFinite(relative.z) ||
                !float.IsFinite(n) || Math.Abs(n - 1f) > 0.01f)
            { reason = "The native wall furnishing pose is invalid."; return false; }
            return true;
        }
        catch (Exception e) { reason = "Native wall furnishing dependencies are not ready: " + e.Message; return false; }
    }

    /// <summary>
    /// True on exact component equality, or when the normalized rotations are less than 0.01
    /// degrees apart; the &amp;&amp; terms bind before ||.
    /// </summary>
    private static bool SameRotation(Quaternion a, Quaternion b) =>
        a.x == b.x && a.y == b.y && a.z == b.z && a.w == b.w || Quaternion.Angle(a.normalized, b.normalized) < 0.01f;

    /// <summary>
    /// After a setup runs, the target must report the retained GUID, item signature, support GUID,
    /// exact relative position and an equal rotation.
    /// </summary>
    private static bool Matches(Pending p) =>
        p.Target.Initialized && p.Target.GUID.ToString() == p.Guid &&
        p.Target.ItemInstance != null && Signature(p.Target.ItemInstance) == p.Signature &&
        p.Target.ParentSurface?.GUID.ToString() == p.Support &&
        p.Target.RelativePosition == p.Relative &&
        SameRotation(p.Target.RelativeRotation, p.Rotation);

    private static void Fail(long key, string reason)
    {
        // Once Failed holds Limit keys, every later key is stored as long.MinValue, so the set
        // stops growing and only the first failure after the cap is still logged.
        if (!Failed.Add(Failed.Count < Limit ? key : long.MinValue)) return;
        BuilderMod.Instance?.LoggerInstance.Error(reason);
        BuilderMod.Instance?.Notify("A wall furnishing needs recovery. Reload the lobby; its item was not changed.", 4f);
    }

    /// <summary>
    /// Guards the decrement so _activeCount drops once per entry, however often its failure is
    /// reported.
    /// </summary>
    private static void MarkFailed(Pending pending)
    {
        if (pending.Failed) return;
        pending.Failed = true; _activeCount--;
    }

    private static void Remove(long key)
    {
        // MarkFailed has already subtracted failed entries, so only live ones decrement here.
        if (Waiting.Remove(key, out Pending pending) && !pending.Failed) _activeCount--;
    }

    internal static void Tick()
    {
        // Failed entries stay in Waiting, but once every entry has failed _activeCount is 0 and
        // Tick does nothing.
        if (_activeCount == 0 || !ClientFurnishingRestore.ReceivingPeer || Time.realtimeSinceStartup < _next) return;
        _next = Time.realtimeSinceStartup + 0.25f;
        var mod = BuilderMod.Instance;
        try
        {
            // Native surface initialization first needs the supporting wall's
            // property. Keeping this off the failure path lets the exact wall
            // replay once the host's retry becomes live.
            SupportPreparationCount++;
            mod?.PrepareClientProperty();
            mod?.Renderer?.RestoreGridRegistration();
        }
        catch (Exception e)
        {
            // Preparation errors are logged only when the 10 s progress timer has run out, so a
            // steady failure is not repeated every quarter second.
            if (Time.realtimeSinceStartup >= _progress)
                mod?.LoggerInstance.Warning("Native wall support preparation will retry: " + e.Message);
        }
        // Native surface restoration requires its support reference and game
        // property. Retain/decode its accepted value for bounded host retries
        // without invoking a mod callback while those are absent.
        var items = Waiting.ToArray(); int count = Math.Min(ChecksPerTick, items.Length), replays = 0;
        for (int i = 0; i < count && replays < ReplaysPerTick; i++)
        {
            // The cursor wraps over the snapshot: with 100 entries and _cursor at 90, one tick
            // visits 90 to 99, then 0 to 53, leaving _cursor at 54.
            var item = items[_cursor % items.Length]; _cursor = (_cursor + 1) % items.Length; var p = item.Value;
            if (p.Target == null || p.Target.IsDestroyed || p.Target.gameObject == null)
            { Remove(item.Key); continue; }
            if (p.Failed) continue;
            try
            {
                // An item that another path initialized is accepted only if it matches what was
                // retained.
                if (p.Target.Initialized)
                {
                    if (!Matches(p)) throw new InvalidOperationException("A pending wall furnishing changed native identity or placement.");
                    Remove(item.Key); continue;
                }
                if (!p.SlowReported && Time.realtimeSinceStartup - p.Started > 90f)
                {
                    p.SlowReported = true;
                    mod?.LoggerInstance.Warning($"Native wall furnishing is still waiting for its support after 90s: item={p.Item.ID}, support={p.Support}.");
                }
                // The retained item's JSON must still match the signature taken when it was held.
                if (Signature(p.Item) != p.Signature)
                    throw new InvalidOperationException("A retained native wall furnishing item changed before restoration.");
                // Unmet dependencies wait for a later tick and do not use up the replay budget.
                if (!Ready(p.Target, p.Item, p.Support, p.Relative, p.Rotation, out _)) continue;
                _replaying = item.Key;
                try { p.Target.RpcLogic___InitializeSurfaceItem_Client_2932264618(p.Connection, p.Item, p.Guid, p.Support, p.Relative, p.Rotation); }
                finally { _replaying = 0; }
                // A replay that leaves the target unmatched counts as a failure and is not
                // retried.
                if (!Matches(p)) throw new InvalidOperationException("The native wall callback returned without its exact furnishing initialization.");
                Remove(item.Key); ReplayedCount++; replays++;
            }
            catch (Exception ex) { MarkFailed(p); Fail(item.Key, "Native wall furnishing restoration failed: " + ex); }
        }
        // Writes the summary after any replay or every 10 s; it goes to the regular log when
        // entries have failed or nothing moved while some wait, otherwise to Note.
        if (replays > 0 || Time.realtimeSinceStartup >= _progress)
        {
            _progress = Time.realtimeSinceStartup + 10f;
            int failed = System.Linq.Enumerable.Count(Waiting.Values, static p => p.Failed);
            string message = $"Native wall furnishing restoration: replayed={replays}, waiting={Waiting.Count}, failed={failed}.";
            if (failed > 0 || replays == 0 && Waiting.Count > 0) mod?.LoggerInstance.Msg(message);
            else mod?.Note(message);
        }
    }

    /// <summary>
    /// Retained copy of one surface setup call, with its item signature and the time it was held
    /// for the 90 s warning.
    /// </summary>
    private sealed class Pending
    {
        internal readonly SurfaceItem Target;
        internal readonly NetworkConnection Connection;
        internal readonly ItemInstance Item;
        internal readonly string Support, Guid, Signature;
        internal readonly Vector3 Relative;
        internal readonly Quaternion Rotation;
        internal readonly float Started;
        internal bool Failed, SlowReported;
        internal Pending(SurfaceItem target, NetworkConnection connection, ItemInstance item, string guid,
            string support, Vector3 relative, Quaternion rotation, string signature)
        {
            Target = target; Connection = connection; Item = item; Guid = guid; Support = support;
            Relative = relative; Rotation = rotation; Signature = signature; Started = Time.realtimeSinceStartup;
        }
    }
}

// Fishnet can drop/reorder the two initialization RPCs. A valid surface item
// is retained and replayed by property restoration rather than discarded.
[HarmonyLib.HarmonyPatch(typeof(GridItem), nameof(GridItem.RpcLogic___InitializeGridItem_Client_1883577149))]
internal static class ClientFloorFurnishingDependencyPatch
{
    /// <summary>
    /// Harmony runs the game's floor setup only when ClientFurnishingRestore.Receive returns true.
    /// </summary>
    private static bool Prefix(GridItem __instance, NetworkConnection __0, ItemInstance __1, string __2,
        Vector2 __3, int __4, string __5)
    {
        return ClientFurnishingRestore.Receive(__instance, __0, __1, __2, __3, __4, __5);
    }
}

// Lamps can briefly lose the same RPC ordering race.
[HarmonyLib.HarmonyPatch(typeof(GrowLight), nameof(GrowLight.InitializeProceduralGridItem))]
internal static class ClientRackFurnishingDependencyPatch
{
    private static bool Prefix(GrowLight __instance, ItemInstance __0, int __1,
        Il2CppSystem.Collections.Generic.List<CoordinateProceduralTilePair> __2, string __3)
        => ClientFurnishingRestore.ReceiveLight(__instance, __0, __1, __2, __3);
}

/// <summary>
/// Like grow lights, other procedural grid items go through ReceiveLight, and a false result skips
/// the game's setup.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(ProceduralGridItem), nameof(ProceduralGridItem.InitializeProceduralGridItem))]
internal static class ClientHangingFurnishingDependencyPatch
{
    private static bool Prefix(ProceduralGridItem __instance, ItemInstance __0, int __1,
        Il2CppSystem.Collections.Generic.List<CoordinateProceduralTilePair> __2, string __3)
        => ClientFurnishingRestore.ReceiveLight(__instance, __0, __1, __2, __3);
}

[HarmonyLib.HarmonyPatch]
internal static class ClientSurfaceFurnishingReader
{
    /// <summary>
    /// The targeted reader and the observers reader for the surface setup RPC both get the same
    /// prefix.
    /// </summary>
    private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        yield return HarmonyLib.AccessTools.Method(typeof(SurfaceItem), "RpcReader___Target_InitializeSurfaceItem_Client_2932264618");
        yield return HarmonyLib.AccessTools.Method(typeof(SurfaceItem), "RpcReader___Observers_InitializeSurfaceItem_Client_2932264618");
    }

    private static bool Prefix(SurfaceItem __instance, PooledReader __0)
    {
        // The original reader runs untouched when surface receiving is off, or the item is already
        // set up or not yet client initialized.
        if (!ClientFurnishingRestore.ShouldReceiveSurface || __instance.Initialized || !__instance.IsClientInitialized) return true;
        // position is where the payload starts; confirmed becomes its end once every field has
        // been read.
        int position = __0.Position, confirmed = position; bool rewind = true;
        try
        {
            var item = ItemSerializers.ReadItemInstance(__0);
            string guid = __0.ReadString(), support = __0.ReadString();
            Vector3 relative = __0.ReadVector3(); Quaternion rotation = __0.ReadQuaternion(AutoPackType.Packed);
            // rewind is cleared before Receive, so an exception from Receive leaves the reader
            // past the payload, while an exception during reading restores the start.
            confirmed = __0.Position; rewind = false;
            rewind = ClientSurfaceFurnishingRestore.Receive(__instance, null, item, guid, support, relative, rotation);
            // True rewinds so the game's own reader decodes the same bytes and runs the setup;
            // false leaves the payload consumed and skips it. This path passes no connection.
            return rewind;
        }
        finally { __0.Position = rewind ? position : confirmed; }
    }
}
