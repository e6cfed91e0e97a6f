/*
 * Two Harmony patches tie player actions to furniture seating. Crouch toggling is skipped while
 * FurnitureSeating reports the player seated. Picking up a buildable that has an occupant is
 * refused with a message.
 */
using HarmonyLib;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;

namespace BaseBuilder;

[HarmonyPatch(typeof(PlayerMovement), nameof(PlayerMovement.TryToggleCrouch))]
internal static class FurnitureSeatCrouchGuard
{
    /// <summary>
    /// Returning false from a Harmony prefix skips the original TryToggleCrouch.
    /// </summary>
    private static bool Prefix() => !FurnitureSeating.IsSeated;
}

[HarmonyPatch(typeof(BuildableItem), nameof(BuildableItem.CanBePickedUp))]
internal static class OccupiedFurniturePickup
{
    private static void Postfix(BuildableItem __instance,
        ref bool __result, ref string __0)
    {
        // This only overrides a pickup the game would allow, so any refusal reason it already set
        // is left as it is.
        if (!__result || !FurnitureSeating.HasOccupant(__instance)) return;
        __result = false;
        __0 = "Stand up before picking up an occupied chair.";
    }
}
