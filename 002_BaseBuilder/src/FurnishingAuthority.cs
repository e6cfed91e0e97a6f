/*
 * Checks furnishing placement and removal by patching the game's networked build methods with
 * Harmony. On the server, the generated RPC readers open a NativeFurnishingAuthority scope for the
 * sending connection. The RPC logic methods then run GridRpc, SurfaceRpc or ValidateRemoval, and
 * Harmony skips the native method when a check returns false. The client-initialization patches
 * run the same checks only while NativeFurnishingAuthority.IsReading is true. Local BuildManager
 * placements are checked with ValidateGrid and ValidateSurface before anything is created. On a
 * guest, each placement sent to the host is remembered for up to two minutes, so a refusal can
 * return the item or queue it until Tick finds room.
 */
using System.Linq;
using HarmonyLib;
using Il2CppFishNet.Connection;
using Il2CppFishNet.Serializing;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Tiles;
using MelonLoader;
using UnityEngine;

namespace BaseBuilder
{
    // Generated server reader boundaries for furnishing RPCs. They set the sender context and
    // validate removals and wall placements before the generated method consumes the packet.
    [HarmonyPatch]
    internal static class FurnishingRpcSenderContext
    {
        /// <summary>
        /// All three readers share one Prefix and Finalizer, and the Prefix tells them apart by
        /// comparing the original method's name against these strings.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(
                typeof(GridItem), "RpcReader___Server_InitializeGridItem_Server_2821640832");
            yield return AccessTools.Method(
                typeof(SurfaceItem), "RpcReader___Server_InitializeSurfaceItem_Server_2652836379");
            yield return AccessTools.Method(
                typeof(BuildableItem), "RpcReader___Server_Destroy_Server_2166136261");
        }

        private static bool Prefix(
            BuildableItem __instance,
            PooledReader __0,
            NetworkConnection __2,
            System.Reflection.MethodBase __originalMethod,
            out NativeFurnishingAuthority.Scope __state)
        {
            // The scope is entered before any branch, so the Finalizer's Exit always has one to
            // close, including when the prefix returns false or throws.
            __state = NativeFurnishingAuthority.Enter(__2);

            // Any reader that matches neither name is the Destroy reader, which is handled as a
            // removal.
            var placeGround =
                __originalMethod.Name == "RpcReader___Server_InitializeGridItem_Server_2821640832";
            var placeWall =
                __originalMethod.Name ==
                "RpcReader___Server_InitializeSurfaceItem_Server_2652836379";
            if (!placeGround && !placeWall)
            {
                // When ValidateRemoval fails, the value Reject returns decides whether Harmony
                // still runs the reader.
                return NativeFurnishingAuthority.ValidateRemoval(__instance, out var reason) ||
                       NativeFurnishingAuthority.Reject(reason);
            }

            if (placeGround)
            {
                // The concrete RPC logic validates without consuming the rest of the packet.
                NativeFurnishingAuthority.TraceNative(
                    "server reader", __instance, null, null, null, __2);
                // The ground reader always runs, and GridRpc in the RpcLogic patch does the actual
                // check.
                return true;
            }

            // Read the wall placement for tracing, then rewind so the original reader can
            // consume the packet again when it is allowed to run.
            var position = ((Reader)__0).Position;
            // endPosition starts equal to the start position, so if a read throws, the finally
            // block rewinds to where the packet began.
            var endPosition = position;
            var restorePosition = true;
            // The finally block rewinds the reader to position when restorePosition is true, and
            // otherwise leaves it at endPosition past the fields read here.
            try
            {
                // The fields are read in the same order as the generated reader: item, GUID, owner
                // grid GUID, position, then packed rotation.
                var itemInstance = ItemSerializers.ReadItemInstance((Reader)__0);
                var guid = ((Reader)__0).ReadString();
                var ownerGridGuid = ((Reader)__0).ReadString();
                var placedPosition = ((Reader)__0).ReadVector3();
                var rotation = ((Reader)__0).ReadQuaternion(AutoPackType.Packed);
                endPosition = ((Reader)__0).Position;
                NativeFurnishingAuthority.TraceNative(
                    "server reader", __instance, itemInstance, ownerGridGuid, guid, __2);
                // Off the server, nothing is validated here, and the reader is rewound so the
                // original consumes the same fields.
                if (!__instance.IsServerInitialized)
                {
                    return true;
                }

                // On the server, validate before the generated method consumes the packet.
                restorePosition = false;
                restorePosition = NativeFurnishingAuthority.SurfaceRpc(
                    __instance.Cast<SurfaceItem>(),
                    itemInstance,
                    guid,
                    ownerGridGuid,
                    placedPosition,
                    rotation);
                // A true result rewinds the reader and lets the original reread the packet. A
                // false result skips the original and leaves the position at endPosition, so the
                // skipped fields still count as consumed.
                return restorePosition;
            }
            finally
            {
                ((Reader)__0).Position = restorePosition ? position : endPosition;
            }
        }

        private static System.Exception Finalizer(
            System.Exception __exception,
            NativeFurnishingAuthority.Scope __state)
        {
            // Exit runs even when the prefix or the original throws, because Harmony always calls
            // finalizers.
            NativeFurnishingAuthority.Exit(__state);
            // Returning the exception unchanged makes Harmony rethrow it, while a null exception
            // means the call finished normally.
            return __exception;
        }
    }

    // Traces native initialization sends and remembers guest placements. Always keeps
    // NetworkBehaviour.SendRPC.
    [HarmonyPatch]
    internal static class FurnishingNativeInitializationSendTrace
    {
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase>
            TargetMethods()
        {
            yield return AccessTools.Method(typeof(GridItem), "SendInitializationToServer");
            yield return AccessTools.Method(typeof(SurfaceItem), "SendInitializationToServer");
        }

        /// <summary>
        /// Runs on the sending machine before the item's initialization RPC goes out.
        /// </summary>
        private static bool Prefix(BuildableItem __instance)
        {
            try
            {
                // When Support returns null for a floor item, the trace falls back to the GUID of
                // the grid that owns it.
                var context = FurnishingPermissions.Support(__instance);
                var grid = __instance.TryCast<GridItem>();
                if (context == null && grid != null)
                {
                    context = grid._ownerGridGUID.ToString();
                }
                // Tracing failures are swallowed, so they can never stop the send.
                NativeFurnishingAuthority.TraceNative(
                    "send initialization", __instance, __instance.ItemInstance, context, null,
                    null);
            }
            catch
            {
            }

            // Remember this placement so the item can be returned to this player's inventory
            // if the host refuses it.
            try { GuestFurnishingRefunds.Record(__instance); }
            catch (System.Exception failure)
            {
                // A failure to record is reported through QuietFailure.Once and does not block the
                // placement.
                QuietFailure.Once("Remembering a placed furnishing in case the host refuses it",
                    failure);
            }
            // Never skip the native SendRPC; the host validates the placement itself.
            return true;
        }
    }

    /// <summary>Gets an item back when the host refuses a furnishing this player placed.</summary>
    /// <remarks>Placements are remembered for a short while, only on a guest. A refused
    /// placement's item is put back into the inventory, or held until there is room.</remarks>
    internal static class GuestFurnishingRefunds
    {
        /// <summary>
        /// This is measured in seconds of Time.realtimeSinceStartup, so placements older than two
        /// minutes can no longer be refunded.
        /// </summary>
        private const float Window = 120f;
        /// <summary>
        /// Once 256 fresh entries are held, new placements are dropped and are not refundable.
        /// </summary>
        private const int MaximumRemembered = 256;

        /// <summary>
        /// Recent is keyed by the GUID string exactly as recorded, with ordinal comparison. Refused
        /// must therefore receive the same string form, because differing letter case will not
        /// match.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, Sent> Recent =
            new System.Collections.Generic.Dictionary<string, Sent>(System.StringComparer.Ordinal);
        /// <summary>
        /// Owed holds refused items that did not fit when they were refused, and Tick retries them.
        /// </summary>
        private static readonly System.Collections.Generic.List<(ItemInstance Item, string Name)>
            Owed = new System.Collections.Generic.List<(ItemInstance, string)>();
        /// <summary>
        /// _nextTry is the earliest realtime at which Tick may retry Owed again.
        /// </summary>
        private static float _nextTry;

        private sealed record Sent(ItemInstance Item, string Name, float At);

        /// <summary>Records a locally placed furnishing so a later refusal can be refunded.
        /// </summary>
        /// <remarks>Meaningful only while this machine is a guest: the host never needs a
        /// refund for its own placements.</remarks>
        internal static void Record(BuildableItem item)
        {
            // When BuilderMod.Instance is null, the ?? true treats this machine as host, so
            // nothing is recorded.
            if (BuilderMod.Instance?.IsHost ?? true)
            {
                return;
            }

            var instance = item != null ? item.ItemInstance : null;
            if (instance != null)
            {
                Remember(item.GUID.ToString(), instance);
            }
        }

        internal static void Remember(string guid, ItemInstance instance)
        {
            // A string that does not parse as a GUID, or the empty GUID, is ignored.
            if (!System.Guid.TryParse(guid, out var key) || key == System.Guid.Empty)
            {
                return;
            }

            var now = Time.realtimeSinceStartup;
            // Stale entries are pruned on every Remember call, since there is no other expiry. The
            // keys are copied to an array first, so the dictionary is not modified while it is
            // being enumerated.
            foreach (var stale in Recent
                         .Where(p => now - p.Value.At > Window)
                         .Select(p => p.Key).ToArray())
            {
                Recent.Remove(stale);
            }
            // The check runs after pruning. When the map is full, an existing key is not refreshed
            // either.
            if (Recent.Count < MaximumRemembered)
            {
                // The stored item is the GetCopy(1) result, and the display name falls back to the
                // item ID when there is no definition.
                Recent[guid] = new Sent(
                    instance.GetCopy(1),
                    instance.Definition?.Name ?? instance.ID,
                    now);
            }
        }

        /// <summary>Returns the refused furnishing's item to this player's inventory, or holds
        /// it until the inventory has room.</summary>
        internal static void Refused(string guid)
        {
            // An unknown, expired or already handled GUID does nothing, so a repeated refusal
            // cannot refund twice.
            if (!Recent.Remove(guid, out var sent))
            {
                return;
            }

            BuilderMod.Instance?.LoggerInstance.Msg(
                "The host could not place this PC's " + sent.Item.ID +
                " (" + guid + "); putting its item back.");
            if (TryReturn(sent.Item))
            {
                BuilderMod.Instance?.Notify(
                    "The host couldn't place your " + sent.Name + " there (someone else got " +
                    "there first). It's back in your inventory.", 4f);
                return;
            }
            // The item is queued when there is no room or no inventory, and Tick hands it back
            // later.
            Owed.Add((sent.Item, sent.Name));
            BuilderMod.Instance?.Notify(
                "The host couldn't place your " + sent.Name + " there. Make room in your " +
                "inventory to get it back.", 4f);
        }

        /// <summary>Returns any owed item once there is room for it.</summary>
        internal static void Tick()
        {
            // Retries are throttled to one pass every three seconds, and an empty queue costs
            // nothing.
            if (Owed.Count == 0 || Time.realtimeSinceStartup < _nextTry)
            {
                return;
            }
            _nextTry = Time.realtimeSinceStartup + 3f;

            // The index only advances on failure, because RemoveAt shifts the next item into the
            // current slot. For example, with [A, B] where A fits, A is removed and B is tried at
            // index 0.
            for (var index = 0; index < Owed.Count;)
            {
                if (!TryReturn(Owed[index].Item))
                {
                    index++;
                    continue;
                }
                BuilderMod.Instance?.Notify(
                    "Your " + Owed[index].Name + " is back in your inventory.", 4f);
                Owed.RemoveAt(index);
            }
        }

        private static bool TryReturn(ItemInstance item)
        {
            var inventory = PlayerSingleton<PlayerInventory>.Instance;
            // Room is checked for a quantity of 1, and a missing inventory counts as no room.
            if (inventory == null || !inventory.CanItemFitInInventory(item, 1))
            {
                return false;
            }
            inventory.AddItemToInventory(item);
            return true;
        }

        /// <summary>
        /// Clear empties both collections and resets _nextTry to 0, so the next Tick with owed
        /// items runs at once.
        /// </summary>
        internal static void Clear()
        {
            Recent.Clear();
            Owed.Clear();
            _nextTry = 0f;
        }
    }

    /// <summary>Validates grid-item RPCs before the host clears room or places the object.
    /// </summary>
    [HarmonyPatch(typeof(GridItem), "RpcLogic___InitializeGridItem_Server_2821640832")]
    internal static class ServerFloorFurnitureValidation
    {
        private static bool Prefix(
            GridItem __instance,
            ItemInstance __0,
            string __1,
            Vector2 __2,
            int __3,
            string __4)
        {
            // A false result from GridRpc makes Harmony skip the native logic, so nothing is
            // cleared or placed.
            return NativeFurnishingAuthority.GridRpc(__instance, __0, __1, __2, __3, __4);
        }
    }

    [HarmonyPatch(typeof(SurfaceItem), "RpcLogic___InitializeSurfaceItem_Server_2652836379")]
    internal static class ServerWallFurnitureValidation
    {
        private static bool Prefix(
            SurfaceItem __instance,
            ItemInstance __0,
            string __1,
            string __2,
            Vector3 __3,
            Quaternion __4)
        {
            // A false result from SurfaceRpc makes Harmony skip the native logic.
            return NativeFurnishingAuthority.SurfaceRpc(__instance, __0, __1, __2, __3, __4);
        }
    }

    [HarmonyPatch(
        typeof(GridItem), nameof(GridItem.InitializeGridItem_Client))]
    internal static class ServerFloorFurnitureBroadcastValidation
    {
        /// <summary>
        /// This per-thread flag stops the patch from running again if GridRpc itself calls
        /// InitializeGridItem_Client.
        /// </summary>
        [System.ThreadStatic] private static bool _validating;
        private static bool Prefix(
            GridItem __instance,
            ItemInstance __1,
            string __2,
            Vector2 __3,
            int __4,
            string __5)
        {
            // The patch validates only while a server reader scope is open. Any other call, or a
            // reentrant one, runs natively.
            if (!NativeFurnishingAuthority.IsReading || _validating)
            {
                return true;
            }
            _validating = true;
            try
            {
                return NativeFurnishingAuthority.GridRpc(
                    __instance, __1, __2, __3, __4, __5);
            }
            finally
            {
                // The flag is reset in finally so that an exception cannot leave later calls
                // unvalidated.
                _validating = false;
            }
        }
    }

    [HarmonyPatch(
        typeof(SurfaceItem), nameof(SurfaceItem.InitializeSurfaceItem_Client))]
    internal static class ServerWallFurnitureBroadcastValidation
    {
        /// <summary>
        /// This per-thread flag stops the patch from running again if SurfaceRpc itself calls
        /// InitializeSurfaceItem_Client.
        /// </summary>
        [System.ThreadStatic] private static bool _validating;
        private static bool Prefix(
            SurfaceItem __instance,
            ItemInstance __1,
            string __2,
            string __3,
            Vector3 __4,
            Quaternion __5)
        {
            // As in the floor patch, this runs only inside a reader scope and not reentrantly.
            if (!NativeFurnishingAuthority.IsReading || _validating)
            {
                return true;
            }
            _validating = true;
            try
            {
                return NativeFurnishingAuthority.SurfaceRpc(
                    __instance, __1, __2, __3, __4, __5);
            }
            finally
            {
                _validating = false;
            }
        }
    }

    /// <summary>Validates a native furnishing removal before the object is destroyed.
    /// </summary>
    [HarmonyPatch(typeof(BuildableItem), "RpcLogic___Destroy_Server_2166136261")]
    internal static class ServerFurnitureRemovalValidation
    {
        private static bool Prefix(BuildableItem __instance)
        {
            // This applies the same removal check as the Destroy reader, here on the RPC logic
            // itself.
            return NativeFurnishingAuthority.ValidateRemoval(__instance, out var reason) ||
                   NativeFurnishingAuthority.Reject(reason);
        }
    }

    /// <summary>Validates a local floor placement before it is built.</summary>
    [HarmonyPatch(typeof(BuildManager), "CreateGridItem")]
    internal static class LocalFloorFurnitureValidation
    {
        private static bool Prefix(
            ItemInstance __0, Il2CppScheduleOne.Tiles.Grid __1, Vector2 __2, int __3)
        {
            // A failed check lets the value Reject returns decide whether CreateGridItem still
            // runs.
            return NativeFurnishingAuthority.ValidateGrid(
                __0, __1, __2, __3, null, out var reason, false) ||
                NativeFurnishingAuthority.Reject(reason);
        }
    }

    [HarmonyPatch(typeof(BuildManager), "CreateSurfaceItem")]
    internal static class LocalWallFurnitureValidation
    {
        private static bool Prefix(
            ItemInstance __0, Surface __1, Vector3 __2, Quaternion __3)
        {
            // A failed check lets the value Reject returns decide whether CreateSurfaceItem still
            // runs.
            return NativeFurnishingAuthority.ValidateSurface(
                __0, __1, __2, __3, null, out var reason, false) ||
                NativeFurnishingAuthority.Reject(reason);
        }
    }

}
