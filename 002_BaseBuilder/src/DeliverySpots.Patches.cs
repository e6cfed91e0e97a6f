/*
 * Lets extra docks appear in the native delivery shop and gives each one a painted bay. A getter
 * postfix replaces a dock's name with one from BuilderMod's deliveries. The dropdown refresh is
 * handed to DeliverySpots.RefreshDropdown. A selection prefix maps the chosen row to a native dock
 * through DeliverySpots.DropdownIndices, keyed by the shop's native pointer. BayVisual puts a
 * painted quad under a parent transform, sharing one mesh and one cached material per slot.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.Injection;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.UI.Phone.Delivery;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BaseBuilder;

[HarmonyPatch(typeof(LoadingDock), nameof(LoadingDock.Name), MethodType.Getter)]
internal static class BuilderDockNamePatch // Human name for each Builder dock.
{
    private static void Postfix(LoadingDock __instance, ref string __result)
    {
        // This is null when the mod instance, its deliveries or a name for this dock is missing,
        // and then the native name stays.
        var name = BuilderMod.Instance?.Deliveries?.Name(__instance);
        if (name != null) { __result = name; }
    }
}

[HarmonyPatch(typeof(DeliveryShop), nameof(DeliveryShop.RefreshLoadingDockUI))]
internal static class BuilderDockDropdownPatch // Adds Builder docks to the native dock dropdown.
{
    /// <summary>
    /// The native refresh runs only when RefreshDropdown returns true.
    /// </summary>
    private static bool Prefix(DeliveryShop __instance) => DeliverySpots.RefreshDropdown(__instance);
}

[HarmonyPatch(typeof(DeliveryShop), nameof(DeliveryShop.LoadingDockDropdownSelected))]
internal static class BuilderDockSelectPatch // Stores the one-based dock recognised by the native checkout.
{
    private static bool Prefix(DeliveryShop __instance, int index)
    {
        // A shop with no recorded mapping falls through to the native handler.
        if (!DeliverySpots.DropdownIndices.TryGetValue(__instance.Pointer.ToInt64(), out var official))
        {
            return true;
        }
        // The checkout expects a one-based index, so official index 2 is stored as 3. A row out of
        // range keeps the previous dock.
        if (index >= 0 && index < official.Length) { __instance.loadingDockIndex = official[index] + 1; }
        __instance.RefreshOrderButton();
        // Returning false skips the native handler, which is why the order button is refreshed
        // here.
        return false;
    }
}

internal static class BayVisual // A native decal-material paint on the reserved loading-bay mesh.
{
    private static UnityEngine.Mesh? _mesh;
    internal static void Create(UnityEngine.Transform parent)
    {
        // The mesh is built once and shared by every bay. DontUnloadUnusedAsset keeps Unity's
        // unused-asset unload from destroying it.
        if (_mesh == null)
        {
            var mesh = new UnityEngine.Mesh { name = "BaseBuilder loading bay paint", hideFlags = UnityEngine.HideFlags.DontUnloadUnusedAsset };
            mesh.vertices = new[]
            {
                new Vector3(-2.25f,0.012f,-3.75f), new Vector3(-2.25f,0.012f,3.75f),
                new Vector3(2.25f,0.012f,3.75f), new Vector3(2.25f,0.012f,-3.75f),
            };
            mesh.uv = new[] { new Vector2(0,0), new Vector2(0,1), new Vector2(1,1), new Vector2(1,0) };
            // Both triangles wind clockwise when seen from above, so the quad faces upward.
            mesh.triangles = new[] { 0,1,2, 0,2,3 };
            _mesh = mesh;
            _mesh.RecalculateNormals();
            _mesh.RecalculateBounds();
        }
        var child = new GameObject("Loading bay paint");
        child.transform.SetParent(parent, false);
        child.AddComponent<MeshFilter>().sharedMesh = _mesh;
        var renderer = child.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = Material(1);
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = true;
    }
    internal static void SetSlot(Transform parent, int slot)
    {
        // The paint is found by the child name set in Create. A parent without paint is ignored.
        var paint = parent.Find("Loading bay paint")?.GetComponent<MeshRenderer>();
        if (paint != null) { paint.sharedMaterial = Material(slot); }
    }
    private static readonly Dictionary<int, Material> Materials = new();
    private static Material Material(int slot)
    {
        // Slot 5 becomes 3, and 0 becomes 1.
        slot = System.Math.Clamp(slot, 1, 3);
        if (Materials.TryGetValue(slot, out var material)) { return material; }
        var all = Resources.FindObjectsOfTypeAll<Material>();
        // The " (Instance)" suffix is stripped so that runtime copies also match. The method
        // throws while no such material is loaded.
        var original = all.FirstOrDefault(m => m != null && m.name.Replace(" (Instance)", "") == "loading bay mat")
            ?? throw new System.InvalidOperationException("The native loading-bay material is unavailable.");
        material = new Material(original) { name = "BaseBuilder vanilla loading bay " + slot, hideFlags = HideFlags.DontUnloadUnusedAsset };
        // The decal is read from "_Base_Map" and written to both "_BaseMap" and "_MainTex".
        // Without it, the clone keeps the original textures.
        var decal = all.FirstOrDefault(m => m != null && m.name.Replace(" (Instance)", "") == "Loading dock decal mat " + slot)
            ?.GetTexture("_Base_Map");
        if (decal != null) { material.SetTexture("_BaseMap", decal); material.SetTexture("_MainTex", decal); }
        // The cache is keyed by the clamped slot, so the scene-wide search runs at most once per
        // slot.
        Materials[slot] = material;
        return material;
    }
}
