/*
 * Puts this mod's catalog entries into the game registry after the registry wakes. It invalidates
 * and registers them again each time the registry removes runtime items. It also adds the mod's
 * listings to each shop interface when the shop starts.
 */
namespace BaseBuilder;

[HarmonyLib.HarmonyPatch(typeof(Il2CppScheduleOne.Registry), nameof(Il2CppScheduleOne.Registry.Awake))]
internal static class BuilderCatalogPatch
{
    private static void Postfix() => CommerceCatalog.Register();
}

[HarmonyLib.HarmonyPatch(typeof(Il2CppScheduleOne.Registry),
    nameof(Il2CppScheduleOne.Registry.RemoveRuntimeItems))]
internal static class BuilderCatalogReloadPatch
{
    /// <summary>
    /// Runs after the registry removes runtime items, so the catalog is invalidated and then
    /// registered again.
    /// </summary>
    private static void Postfix()
    {
        CommerceCatalog.Invalidate();
        CommerceCatalog.Register();
    }
}

[HarmonyLib.HarmonyPatch(typeof(Il2CppScheduleOne.UI.Shop.ShopInterface),
    nameof(Il2CppScheduleOne.UI.Shop.ShopInterface.Start))]
internal static class BuilderShopPatch
{
    /// <summary>
    /// Listings are added with createUi false, so this call is asked not to build interface
    /// elements.
    /// </summary>
    private static void Postfix(Il2CppScheduleOne.UI.Shop.ShopInterface __instance)
        => CommerceCatalog.AddListings(__instance, createUi: false);
}
