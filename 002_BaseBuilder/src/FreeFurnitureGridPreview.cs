using HarmonyLib;
using Il2CppScheduleOne.Building;

namespace BaseBuilder;

/// <summary>
/// Free floor pose on the native preview ghost.
///
/// <para>The game's grid build update draws and positions the ghost. This pass then
/// hands it to <see cref="FreeFurnishingPlacement"/>, which adjusts the pose the game
/// resolved.</para>
/// </summary>
[HarmonyPatch(typeof(BuildUpdate_Grid), nameof(BuildUpdate_Grid.LateUpdate))]
internal static class FreeFurnitureGridPreview
{
    private static void Postfix(BuildUpdate_Grid __instance)
    {
        // Runs after the game's own LateUpdate, so it adjusts a pose the game has already
        // resolved.
        FreeFurnishingPlacement.PreviewGrid(__instance);
    }
}

/// <summary>
/// The same pass for the surface build update's preview ghost.
/// </summary>
[HarmonyPatch(typeof(BuildUpdate_Surface), nameof(BuildUpdate_Surface.LateUpdate))]
internal static class FreeFurnitureSurfacePreview
{
    private static void Postfix(BuildUpdate_Surface __instance)
    {
        FreeFurnishingPlacement.PreviewSurface(__instance);
    }
}
