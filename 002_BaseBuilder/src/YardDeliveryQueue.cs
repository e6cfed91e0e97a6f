/*
 * Decides whether deliveries aimed at loading bays of bases built with this mod may be queued, and
 * whether their shared delivery van is free. Thread-static state records whether a networked
 * message from a given sender is being read (set by Enter and undone by Exit) and how deep a
 * restore is (BeginRestore/EndRestore). Accept and AcceptReceiver use that state to find who is
 * ordering. They then check the session, bay permissions and item limits before a delivery is
 * accepted as Pending. MayArrive and FleetOccupied hold back a delivery while the van it shares is
 * busy with another one.
 */
using System;
using System.Linq;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.UI.Shop;

namespace BaseBuilder;

internal static class YardDeliveryQueue
{
    /// <summary>
    /// Each thread keeps its own copy, so reading a message on one thread does not change the
    /// checks done on another.
    /// </summary>
    [ThreadStatic] private static bool _reading;
    [ThreadStatic] private static Il2CppFishNet.Connection.NetworkConnection? _sender;
    /// <summary>
    /// A depth counter, not a flag, so nested restores stay active until the outermost one ends.
    /// </summary>
    [ThreadStatic] private static int _restoring;

    internal readonly record struct Scope(bool Reading, Il2CppFishNet.Connection.NetworkConnection? Sender);

    /// <summary>
    /// Returns the previous values, so nested scopes unwind correctly as long as each Enter is
    /// paired with an Exit that gets its result.
    /// </summary>
    internal static Scope Enter(Il2CppFishNet.Connection.NetworkConnection? sender)
    {
        Scope old = new(_reading, _sender);
        _reading = true;
        _sender = sender;
        return old;
    }

    internal static void Exit(Scope old)
    {
        _reading = old.Reading;
        _sender = old.Sender;
    }

    internal static void BeginRestore()
    {
        _restoring++;
    }

    internal static void EndRestore()
    {
        // Clamped at zero, so an extra EndRestore cannot push the depth negative and make a later
        // BeginRestore fail to count.
        _restoring = Math.Max(0, _restoring - 1);
    }

    internal static bool NativeLoaded => Singleton<LoadManager>.Instance?.IsGameLoaded == true &&
                                         Singleton<LoadManager>.Instance.IsLoading != true;

    /// <summary>
    /// An order being committed names its own actor. Otherwise, while a message is read, the actor
    /// is the player owned by that sender's client, and only a sender that is authenticated, active
    /// and valid counts. Outside any message the actor is the local player.
    /// </summary>
    private static Player? Actor()
    {
        Player? committing = YardDeliveryOrders.CommittingActor;
        return committing == null
            ? _reading
                ? _sender is { Authenticated: true, IsActive: true, IsValid: true }
                    ? Player.PlayerList.ToArray()
                        .FirstOrDefault(p => p != null && p.Owner?.ClientId == _sender.ClientId)
                    : null
                : Player.Local
            : committing;
    }

    /// <summary>
    /// Two shops share a fleet when their van is the same native object, compared by pointer rather
    /// than by wrapper identity.
    /// </summary>
    internal static bool SharesFleet(ShopInterface? shop)
    {
        return shop?.DeliveryVehicle != null &&
               FurnitureTrader.Shop?.DeliveryVehicle != null &&
               shop.DeliveryVehicle.Pointer == FurnitureTrader.Shop.DeliveryVehicle.Pointer;
    }

    private static ShopInterface? Shop(string name)
    {
        return ShopInterface.AllShops.ToArray()
            .FirstOrDefault(s => s != null && s.ShopName == FurnitureTrader.NormalizeName(name));
    }

    /// <summary>
    /// A van counts as busy if its current delivery is not the excepted ID, is not Completed and is
    /// still registered with the manager. It is also busy if any other in-transit delivery comes
    /// from a shop that uses this van. The except argument stops a delivery from blocking itself.
    /// </summary>
    internal static bool FleetOccupied(DeliveryVehicle van, string except = "")
    {
        DeliveryInstance? occupant = van.ActiveDelivery;
        if (occupant != null && occupant.DeliveryID != except &&
            occupant.Status != EDeliveryStatus.Completed)
            if (NetworkSingleton<DeliveryManager>.Instance?.GetDelivery(occupant.DeliveryID) != null)
                return true;
        return NetworkSingleton<DeliveryManager>.Instance?.Deliveries?.ToArray().Any(d =>
            d != null && d.DeliveryID != except && d.Status == EDeliveryStatus.InTransit &&
            Shop(d.StoreName)?.DeliveryVehicle?.Pointer == van.Pointer) == true;
    }

    internal static bool MayArrive(Property destination, int index)
    {
        // Status <= InTransit depends on the enum order, so it covers every state up to and
        // including InTransit.
        foreach (DeliveryInstance delivery in NetworkSingleton<DeliveryManager>.Instance?.Deliveries?.ToArray()
                     .Where(d => d != null && d.DestinationCode == destination.PropertyCode &&
                                 d.LoadingDockIndex == index && d.Status <= EDeliveryStatus.InTransit)
                     .ToArray() ?? [])
        {
            ShopInterface? shop = Shop(delivery.StoreName);
            if (SharesFleet(shop) && FleetOccupied(shop?.DeliveryVehicle!, delivery.DeliveryID)) return false;
        }
        return true;
    }

    internal static bool DestinationAllowed(Property? property, int index, Player? actor, out string reason,
        bool allowHost = true)
    {
        reason = "";
        if (property == null || !property.IsOwned || index < 0 || property.LoadingDocks == null ||
            index >= property.LoadingDocks.Length || property.LoadingDocks[index] == null)
        {
            reason = "Select an available owned-property loading bay.";
            return false;
        }
        BuilderMod? builder = BuilderMod.Instance;
        Anchor? anchor = builder?.State.Anchors.FirstOrDefault(a => CustomProperties.Code(a) == property.PropertyCode);
        // With no anchor on the property, the bay is open to anyone. Otherwise the actor needs
        // "place" permission, and the host override applies only to the local host when allowHost
        // is set. The last clause assigns the reason, and because that string is not null the
        // comparison returns false.
        return anchor == null || (actor != null && BasePermissions.Allows(anchor, actor.PlayerCode, "place",
            allowHost && actor.IsLocalPlayer && builder!.IsHost)) || (reason =
            "The base owner has not granted permission to order supplies here.") == null;
    }

    internal static bool Accept(DeliveryManager manager, DeliveryInstance? delivery)
    {
        if (delivery == null) return false;
        // The name is normalized before anything else, so later shop lookups and the store-name
        // test match the stored value.
        delivery.StoreName = FurnitureTrader.NormalizeName(delivery.StoreName!);
        // While a restore is running, deliveries are accepted without checks.
        if (_restoring > 0) return true;
        ShopInterface? shop = Shop(delivery.StoreName);
        BuilderMod? builder = BuilderMod.Instance;
        bool custom = delivery.StoreName == "Big John's Junk" ||
                      builder?.Deliveries?.IsCustomDestination(delivery.DestinationCode,
                          delivery.LoadingDockIndex) == true;
        if (!custom) return true;
        try
        {
            // A shared-fleet order that arrives over the network is accepted only when a host
            // checkout is committing it.
            if (_reading && YardDeliveryOrders.CommittingActor == null)
            {
                builder?.LoggerInstance.Warning(
                    "Rejected a shared-fleet native order without host checkout authorization.");
                return false;
            }
            Player? actor = Actor();
            string error = "";
            // The branches stop at the first failure, and DestinationAllowed fills error through
            // its out parameter. The limits allow 1 to 512 lines, each with a quantity from 1 to
            // 10000 of a listing that can be delivered.
            if (!NativeLoaded || builder?.IsHost != true || !builder.WorldReady || actor == null ||
                !Guid.TryParse(delivery.DeliveryID, out _)) error = "The delivery sender or session is not ready.";
            else if (!DestinationAllowed(delivery.Destination, delivery.LoadingDockIndex, actor, out error,
                         !YardDeliveryOrders.SuppressHostUi))
            {
            }
            else if (delivery.Items == null || delivery.Items.Length == 0 || delivery.Items.Length > 512 ||
                     delivery.Items.Any(i => i == null || i.Int <= 0 || i.Int > 10000 ||
                                             shop!.GetListing(i.String)?.CanBeDelivered != true))
                error = "The delivery contains invalid catalogue items.";
            if (error.Length > 0)
            {
                builder?.LoggerInstance.Warning("Rejected invalid shared-fleet delivery: " + error);
                return false;
            }
            // A delivery whose ID is already registered is turned away as a duplicate.
            if (manager.GetDelivery(delivery.DeliveryID) != null) return false;
            delivery.Status = EDeliveryStatus.Pending;
            return true;
        }
        catch (Exception e)
        {
            builder?.LoggerInstance.Warning("Protected shared-fleet delivery: " + e.Message);
            return false;
        }
    }

    internal static bool AcceptReceiver(DeliveryManager manager, Il2CppFishNet.Connection.NetworkConnection target,
        DeliveryInstance? delivery)
    {
        // Outside a read, a delivery that is already registered as the same native object is
        // passing through locally and needs no second check.
        if (_restoring > 0 || !_reading && target != null && delivery != null &&
            manager.GetDelivery(delivery.DeliveryID)?.Pointer == delivery.Pointer)
            return true;
        return Accept(manager, delivery);
    }
}
