using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Il2CppFishNet.Connection;
using Il2CppFishNet.Managing;
using Il2CppFishNet.Managing.Object;
using Il2CppFishNet.Object;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BaseBuilder;

/// <summary>
/// Switches on networked furnishings as FishNet spawns them. No custom network
/// messages are used; the game's own synchronisation carries the rest.
/// </summary>
internal static class FurnitureNetworkSpawn
{
    internal static void Activate(NetworkObject? network, string where)
    {
        // Failures are only logged, so a furnishing that cannot switch on never breaks the
        // surrounding FishNet spawn step.
        try
        {
            FurnitureCatalog.ActivateNetworkInstance(network);
        }
        catch (Exception ex)
        {
            BuilderMod.Instance?.LoggerInstance.Warning($"Could not switch on a networked furnishing ({where}): {ex.Message}");
        }
    }
}

/// <summary>
/// Activates every object handed out by NetworkManager.GetPooledInstantiated.
/// </summary>
[HarmonyPatch]
internal static class FurniturePooledSpawn
{
    /// <summary>
    /// Every declared overload returning a NetworkObject is patched, so each pooled hand-out path
    /// activates its result.
    /// </summary>
    static IEnumerable<System.Reflection.MethodBase> TargetMethods() =>
        AccessTools.GetDeclaredMethods(typeof(NetworkManager))
            .Where(m => m.Name == "GetPooledInstantiated" && m.ReturnType == typeof(NetworkObject));

    static void Postfix(NetworkObject? __result) => FurnitureNetworkSpawn.Activate(__result, "received");
}

/// <summary>
/// Activates the object passed to NetworkObject.Spawn(GameObject, NetworkConnection, Scene)
/// before it is spawned.
/// </summary>
[HarmonyPatch(typeof(NetworkObject), nameof(NetworkObject.Spawn), new[] { typeof(GameObject), typeof(NetworkConnection), typeof(Scene) })]
internal static class FurniturePlacedSpawn
{
    // The prefix runs before Spawn, so the object is switched on before FishNet starts spawning
    // it; a null GameObject passes null through.
    static void Prefix(GameObject? go) => FurnitureNetworkSpawn.Activate(go != null ? go.GetComponent<NetworkObject>() : null, "placed");
}

/// <summary>
/// Activates the object before FishNet preinitialises it. Activating an object
/// that is already in the right state does nothing.
/// </summary>
[HarmonyPatch(typeof(NetworkObject), "Preinitialize_Internal")]
internal static class FurniturePreinitialize
{
    /// <summary>
    /// This also covers objects that reach preinitialisation without going through the pooled or
    /// placed paths.
    /// </summary>
    static void Prefix(NetworkObject __instance) => FurnitureNetworkSpawn.Activate(__instance, "preinitialize");
}
