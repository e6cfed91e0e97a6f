using HarmonyLib;
using MelonLoader;
using UnityEngine;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.Property;

namespace BaseBuilder;

[HarmonyPatch(typeof(Property), "Awake")]
static class CustomPropertyAwakePatch {
    static bool Prefix(Property __instance) {
        if (!CustomProperties.IsCustom(__instance)) return true;
        // Skipping when Container is already set makes a repeated Awake a no-op; objects whose
        // name ends in "template" are never initialized.
        try { if (__instance.Container == null && !__instance.gameObject.name.EndsWith("template")) CustomProperties.Initialize(__instance); }
        catch (Exception ex) { BuilderMod.Instance?.LoggerInstance.Error("Custom base property initialization will be completed on the next base refresh: " + ex.Message); }
        // Vanilla Awake is always skipped for custom bases, even when initialization throws.
        return false;
    }
}
[HarmonyPatch(typeof(Property), "Start")]
static class CustomPropertyStartPatch {
    // Custom bases must be initialized once at Awake. A later Start() call can
    // repeat the vanilla spawn path after the base is already running.
    static bool Prefix(Property __instance) => !CustomProperties.IsCustom(__instance);
}
[HarmonyPatch(typeof(Property), "SetOwned_Server")]
static class CustomPropertyOwnedPatch {
    static bool Prefix(Property __instance) {
        if (!CustomProperties.IsCustom(__instance)) return true;
        // Ownership for custom bases only activates their contents; the vanilla ownership logic
        // never runs for them.
        CustomProperties.ActivateContents(__instance);
        return false;
    }
}
[HarmonyPatch(typeof(Property), "ReceiveOwned_Networked")]
static class CustomPropertyOwnedReceivePatch {
    static bool Prefix(Property __instance) {
        if (!CustomProperties.IsCustom(__instance)) return true;
        CustomProperties.ActivateContents(__instance);
        return false; // the replicated ownership callback must do what server-side SetOwned does
    }
}
[HarmonyPatch(typeof(Property), "Load")]
static class CustomPropertyLoadPatch {
    /// <summary>
    /// A postfix, so vanilla Load runs first and contents are activated against the loaded state.
    /// </summary>
    static void Postfix(Property __instance) { if (CustomProperties.IsCustom(__instance)) CustomProperties.ActivateContents(__instance); }
}
[HarmonyPatch(typeof(NetworkObject), "Initialize")]
static class CustomPropertyClientInitializePatch {
    static void Postfix(NetworkObject __instance, bool asServer) {
        // Only client-side spawns of custom zones are handled; the server prepares them through
        // its own path.
        if (asServer || !__instance.gameObject.name.StartsWith("BaseBuilder Property ", StringComparison.Ordinal)) return;
        // A few custom zones can be spawned in the same frame during session
        // join. Initial construction must never disconnect the client; retries
        // continue while the apply loop owns ordered readiness.
        try { BuilderMod.Instance?.PrepareClientProperty(); }
        catch (Exception ex) {
            // Limits the warning to once per 10 seconds; the starting value of -60 lets the first
            // failure log right away.
            if (Time.realtimeSinceStartup - _lastWarning >= 10f) {
                _lastWarning = Time.realtimeSinceStartup;
                BuilderMod.Instance?.LoggerInstance.Warning("Custom base preparation during network spawn will retry: " + ex.Message);
            }
        }
    }
    static float _lastWarning = -60f;
}
