/*
 * Logs up to 20 native FishNet connection kicks along with the furnishing being checked for
 * predicted spawning at that moment. A prefix on ManagedObjects.CanPredictedSpawn writes a
 * description of the checked object into a thread-static field, and its postfix restores the
 * earlier value. Patched Kick overloads pass their arguments on to
 * FurnitureNetworkDiagnostics.Kick, which adds that field to the warning.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppFishNet.Connection;
using Il2CppFishNet.Managing.Object;
using Il2CppFishNet.Object;
using MelonLoader;
using UnityEngine;

namespace BaseBuilder;

/// <summary>
/// Context notes for native network kicks and predicted spawns.
/// </summary>
internal static class FurnitureNetworkDiagnostics
{
    /// <summary>
    /// Each thread keeps its own context, which is set only between the CanPredictedSpawn prefix
    /// and postfix.
    /// </summary>
    [ThreadStatic]
    internal static string? PredictedContext;

    static int _loggedKicks;

    internal static void Kick(NetworkConnection? connection, object?[] args)
    {
        try
        {
            // Post-increment lets calls with counts 0 to 19 log, so 20 in total; later calls still
            // increment and then return.
            if (_loggedKicks++ >= 20)
                return;
            // With 4 arguments the reason sits at index 1 and the message at 3; with 3 arguments
            // they sit at 0 and 2.
            int offset = args.Length == 4 ? 1 : 0;
            // A message that is absent or null becomes an empty string.
            string message = args.Length > offset + 2 ? args[offset + 2]?.ToString() ?? "" : "";
            BuilderMod.Instance?.LoggerInstance.Warning(
                $"Native network kick: client={connection.ClientId}; reason={args[offset]}; message={message}; furnishing={PredictedContext ?? "no active predicted furnishing"}");
        }
        catch
        {
        }
    }
}

/// <summary>
/// Records which NetworkObject is being checked by the native predicted-spawn
/// path, so a kick raised meanwhile can name it. The previous context is
/// restored afterwards.
/// </summary>
[HarmonyPatch(typeof(ManagedObjects), "CanPredictedSpawn")]
internal static class FurniturePredictedSpawnTrace
{
    static void Prefix(NetworkObject __0, out string? __state)
    {
        // The prior context is kept so the postfix can restore it.
        __state = FurnitureNetworkDiagnostics.PredictedContext;
        try
        {
            FurnitureNetworkDiagnostics.PredictedContext = __0 == null
                ? "null prefab"
                : $"{__0.name}; prefab={__0.PrefabId}; collection={__0.SpawnableCollectionId}; parent={__0.transform.parent?.name ?? "none"}; prediction={__0.AllowPredictedSpawning}; nested={__0.ChildNetworkObjects?.Count}";
        }
        catch
        {
            // Used when reading any of the object's properties throws.
            FurnitureNetworkDiagnostics.PredictedContext = "unreadable prefab";
        }
    }

    static void Postfix(string? __state) => FurnitureNetworkDiagnostics.PredictedContext = __state;
}

[HarmonyPatch]
internal static class FurnitureNativeKickTrace
{
    static IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        foreach (System.Reflection.MethodInfo method in typeof(NetworkConnection).GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
        {
            System.Reflection.ParameterInfo[] parameters = method.GetParameters();
            // Only Kick overloads with 3 or 4 parameters ending in a string fit the offset logic
            // in Kick.
            if (method.Name == nameof(NetworkConnection.Kick) &&
                (parameters.Length == 3 || parameters.Length == 4) &&
                parameters[parameters.Length - 1].ParameterType == typeof(string))
                yield return method;
        }
    }

    static void Prefix(NetworkConnection __instance, object?[] __args) =>
        FurnitureNetworkDiagnostics.Kick(__instance, __args);
}
