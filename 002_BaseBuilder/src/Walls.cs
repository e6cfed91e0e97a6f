/*
 * Turns full walls, roofs and floor pieces into the game's Surface components so that surface
 * items can attach to them. Ensure visits views that still lack a surface, moves each under its
 * owned property's container, sets the surface up while the object is inactive, then activates it
 * and registers its GUID with the game's GUID manager. A floor gets a separate ceiling GUID
 * derived from its piece id, and the renderer is told which piece each ceiling id belongs to.
 * Occupied reports whether a live item on the property is attached to a given surface.
 */
#pragma warning disable CS0618 // Shared GUID lookup is the game's own resolver.
using Il2Cpp;
using Il2CppFishNet.Managing.Timing;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppRootMotion.FinalIK;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Property;
using Il2CppSteamworks;
using MelonLoader;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering.Universal;
using Action = System.Action;
using Console = System.Console;
using CursorLockMode = UnityEngine.CursorLockMode;
using FilterMode = UnityEngine.FilterMode;
using GUIUtility = UnityEngine.GUIUtility;
using KeyCode = UnityEngine.KeyCode;
using LayerMask = UnityEngine.LayerMask;
using Math = System.Math;
using Time = UnityEngine.Time;
using UnityObject = UnityEngine.Object;

namespace BaseBuilder;

static class WallSurfaces
{
    internal static void Ensure(BuildRenderer renderer, World world)
    {
        // Views that already have a surface are filtered out, so repeated calls only process new
        // pieces.
        foreach (var view in renderer.Views.Values.Where(v => (Rules.IsFullWall(v.Data) || Rules.IsRoof(v.Data) || CeilingSurfaces.Has(v.Data)) && v.Surface == null))
        {
            var anchor = world.Anchors.First(a => a.Id == view.Data.AnchorId);
            var property = Property.OwnedProperties.ToArray().FirstOrDefault(p => p.PropertyCode == anchor.PropertyCode);
            // A piece on a property that is not owned is skipped; its Surface stays null, so a
            // later call tries it again.
            if (property == null) continue;
            var ceiling = CeilingSurfaces.Has(view.Data);
            var id = ceiling ? CeilingSurfaces.Id(view.Data.Id) : view.Data.Id;
            view.Root.transform.SetParent(property.Container.transform, true);
            // With the object inactive, Unity holds back Awake and OnEnable on the added component
            // until its fields are set.
            view.Root.SetActive(false);
            var surface = view.Root.AddComponent<Surface>();
            surface.BakedGUID = id;
            surface._ParentProperty_k__BackingField = property;
            surface.SurfaceType = ceiling || Rules.IsRoof(view.Data) ? Surface.ESurfaceType.Ceiling : Surface.ESurfaceType.Wall;
            surface.ValidFaces = new Il2CppSystem.Collections.Generic.List<Surface.EFace>();
            foreach (var face in Enum.GetValues<Surface.EFace>()) surface.ValidFaces.Add(face);
            view.Root.SetActive(true);
            surface._ParentProperty_k__BackingField = property;
            surface.SetGUID(new Il2CppSystem.Guid(id));
            // An id that is already registered is not registered again, but the surface is still
            // attached to the view.
            if (!Il2Cpp.GUIDManager.IsGUIDAlreadyRegistered(surface.GUID))
                Il2Cpp.GUIDManager.RegisterObject(surface.Cast<Il2CppScheduleOne.IGUIDRegisterable>(), view.Root);
            view.Surface = surface;
            if (ceiling) renderer.NoteCeiling(id, view.Data.Id);
        }
    }

    /// <summary>
    /// The check compares native pointers, because two interop wrappers can refer to the same game
    /// object.
    /// </summary>
    internal static bool Occupied(Surface surface) => surface != null && surface.ParentProperty != null &&
        surface.ParentProperty.BuildableItems.ToArray().Any(i => i != null && !i.IsDestroyed && i.TryCast<SurfaceItem>()?.ParentSurface?.Pointer == surface.Pointer);
}

static class CeilingSurfaces
{
    internal static bool Has(Piece piece) => piece.Kind == PieceKind.Floor;
    internal static string Id(string pieceId)
    {
        // A GUID is first put into its canonical "D" form, so different spellings of the same GUID
        // give the same ceiling id.
        var normalized = Guid.TryParse(pieceId, out var parsed) ? parsed.ToString("D") : pieceId;
        // The MD5 hash of a fixed prefix plus the id yields 16 bytes that form a GUID. It is
        // deterministic, so a floor always gets the same ceiling id, and it differs from the
        // floor's own id.
        return new Guid(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes("BaseBuilder ceiling|" + normalized))).ToString("D");
    }
}
