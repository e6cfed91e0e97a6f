using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using MelonLoader;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppFishNet;
using Il2CppRootMotion.FinalIK;
using Il2CppScheduleOne;
using Il2CppScheduleOne.AvatarFramework.Equipping;
using Il2CppScheduleOne.Cartel;
using Il2CppScheduleOne.Core;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Misc;

using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.UI.Phone.ItemFinder;
using Il2CppScheduleOne.Vision;
using Object = UnityEngine.Object;
using LightType = UnityEngine.LightType;
using static BaseBuilder.BaseHelpers;

namespace BaseBuilder;

/// <summary>
/// A LIVE HANDLE on one light, kept current rather than applied once.
/// Turning a lamp off has to reach the things a light is made of - its light,
/// its fan, the switch that looks after it, and the optimiser that decides
/// whether it exists at all. Touching the light by itself leaves the rest of
/// that behind.
/// </summary>
internal sealed class BaseLighting : IDisposable
{
    private readonly Dictionary<long, Original> _lights = new();
    private readonly Dictionary<long, Lamp> _itemLights = new();
    private readonly HashSet<long> _active = new();
    private readonly HashSet<long> _activeItems = new();
    private readonly List<long> _stale = new();
    private int _itemRevision = -1;
    private int _worldRevision = -1;
    private int _viewCount = -1;
    private World? _world;
    private BuildRenderer? _renderer;
    private readonly List<(Light Light, float Distance)> _shadowOrder = new();
    private readonly Dictionary<int, Material> _darkBulbs = new();
    private int _spunFrame = -1;

    /// <summary>
    /// Whether only the nearest lamps cast real-time shadows. Real-time shadows
    /// are the expensive part of a lit base.
    /// </summary>
    internal static bool ShadowBudget = true;

    /// <summary>How many of the nearest lit lamps cast shadows while the budget applies.</summary>
    internal const int ShadowedLamps = 4;

    private float _nextShadows;

    /// <summary>Whether the local player and its camera exist, checked once per frame.</summary>
    private static int _playerFrame = -1;
    private static bool _playerReady;
    private static bool PlayerReady
    {
        get
        {
            if (_playerFrame != Time.frameCount)
            {
                _playerFrame = Time.frameCount;
                _playerReady = Player.Local != null && PlayerSingleton<PlayerCamera>.Instance != null;
            }
            return _playerReady;
        }
    }

    /// <summary>How many lamp switches a base change has pressed.</summary>
    internal static int SwitchPresses { get; private set; }
    /// <summary>
    /// An optimised light can not be culled before the player exists, so such a lamp is
    /// flagged and caught up on the next frame where the player is ready.
    /// </summary>
    internal static int CullCatchUps { get; private set; }
    /// <summary>
    /// Counts lamps still waiting for the player before their optimisers can be set.
    /// </summary>
    internal int CullPendingCount => _itemLights.Values.Count(l => l.CullPending);

    /// <summary>
    /// The on path calls UpdateCull before SetEnabled, so the optimiser culls from fresh state. A
    /// controller whose light is gone is skipped when turning on, but is still disabled when
    /// turning off.
    /// </summary>
    private static void CatchUp(Lamp lamp, bool on)
    {
        lamp.CullPending = false;
        CullCatchUps++;
        foreach (NativeOptimizer optimizer in lamp.Optimizers)
        {
            if (optimizer.Controller == null || on && optimizer.Controller._Light == null)
                continue;
            if (on)
                optimizer.Controller.UpdateCull();
            optimizer.Controller.SetEnabled(on);
            optimizer.Controller.UpdateLightState();
        }
    }

    internal void Refresh(BuildRenderer renderer, World? world = null)
    {
        LiveFurnishings.Refresh();
        // The cache is valid only while the furnishings, the world, the renderer and its view
        // count are all unchanged.
        if (_itemRevision == LiveFurnishings.Revision && ReferenceEquals(_world, world)
            && _worldRevision == (world?.Revision ?? -1) && ReferenceEquals(_renderer, renderer)
            && _viewCount == renderer.Views.Count)
        {
            // Nothing new to find, but lamps can switch themselves off and on,
            // so the directed state is refreshed rather than skipped.
            FollowAll();
            return;
        }
        _itemRevision = LiveFurnishings.Revision;
        _world = world;
        _worldRevision = world?.Revision ?? -1;
        _renderer = renderer;
        _viewCount = renderer.Views.Count;
        _active.Clear();
        _activeItems.Clear();
        BaseLightGroups groups = new(world);
        foreach (BuildableItem? item in LiveFurnishings.Items)
        {
            if (item == null || item.IsDestroyed)
                continue;
            GridItem? grid = item.TryCast<GridItem>();
            SurfaceItem? wall = item.TryCast<SurfaceItem>();
            string? parent = grid?.OwnerGrid?.GUID.ToString()
                ?? wall?.ParentSurface?.GUID.ToString();
            PieceView? support = null;
            bool onBase = parent != null && renderer.TryGetSupportView(parent, out support);
            string itemId = item.ItemInstance?.ID ?? "";
            // A lamp off the base is still followed when it is a bought lamp prop.
            if (!onBase && !FurnitureCatalog.IsLampProp(itemId))
                continue;
            // Lamps and lights are keyed by their native pointer, so the same native object is
            // recognised on every pass.
            long pointer = item.Pointer.ToInt64();
            _activeItems.Add(pointer);
            // An entry whose item has gone is rebuilt, so its lights, switches and optimisers are
            // read again from the live item.
            if (!_itemLights.TryGetValue(pointer, out Lamp? lamp)
                || lamp.Item == null)
            {
                CustomFurnitureVisibility.Refresh(item);
                lamp = new Lamp(item);
                _itemLights[pointer] = lamp;
                // A bought lamp's bulb glow is its own - the native switch never knows a bought bulb exists.
                if (lamp.Prop)
                {
                    try { lamp.Bulbs = FindBulbs(lamp); } catch (Exception ex) { QuietFailure.Once("A lamp's switched-off bulb", ex); }
                }
            }
            // A lamp with no lights stays in _activeItems, so it is kept rather than restored, but
            // nothing else is done with it.
            if (lamp.Lights.Length == 0)
                continue;
            // A light can switch itself off, so it is followed
            // every pass rather than captured once.
            lamp.AnchorId = onBase ? support!.Data.AnchorId : "";
            // NativeCode is the property's own code, so the lighting and the
            // property agree about which base a lamp is in.
            lamp.NativeCode = item.ParentProperty?.PropertyCode ?? "";
            // A lamp off the base has no group to answer to, so it counts as base-on and only its
            // own switch or recorded state can turn it off.
            lamp.BaseOn = !onBase
                || groups.Resolve(support!.Data.AnchorId, item.ParentProperty?.PropertyCode).On;
            if (lamp.Prop && lamp.Interaction == null)
                AddSwitch(lamp);
            foreach (Light light in lamp.Lights)
            {
                if (light == null)
                    continue;
                long key = light.Pointer.ToInt64();
                _active.Add(key);
                // Each light is captured only the first time it is seen. The captured values are
                // what RestoreLight puts back, so recapturing would record the mod's own changes.
                if (!_lights.ContainsKey(key))
                {
                    UniversalAdditionalLightData data = light.GetComponent<UniversalAdditionalLightData>()
                        ?? light.gameObject.AddComponent<UniversalAdditionalLightData>();
                    // Intensity is the brightness to use when on. CapturedIntensity is the raw
                    // value found, possibly zero, and only that is restored.
                    float intensity = Brightness(item!, light);
                    bool optimized = light.GetComponent<OptimizedLight>() != null;
                    _lights[key] = new Original(light, light.shadows, light.shadowBias,
                        light.shadowNormalBias, light.bakingOutput, data.usePipelineSettings,
                        intensity, light.intensity, light.enabled, optimized,
                        lamp.AnimatedLights.Contains(key));
                    // The light is forced to realtime with no shadows and fixed biases.
                    // UpdateShadows alone then decides which lights shadow.
                    LightBakingOutput baking = light.bakingOutput;
                    baking.lightmapBakeType = LightmapBakeType.Realtime;
                    baking.isBaked = false;
                    light.bakingOutput = baking;
                    light.shadows = LightShadows.None;
                    light.shadowBias = 0.025f;
                    light.shadowNormalBias = 0.08f;
                    data.usePipelineSettings = false;
                }
            }
            Follow(lamp);
        }
        // Lamps no longer found are restored first, turning their switches and optimisers back.
        // Their lights are then dropped with the light pass below.
        _stale.Clear();
        foreach (long key in _itemLights.Keys)
            if (!_activeItems.Contains(key))
                _stale.Add(key);
        foreach (long key in _stale)
        {
            RestoreLamp(_itemLights[key]);
            _itemLights.Remove(key);
        }
        _stale.Clear();
        foreach (long key in _lights.Keys)
            if (!_active.Contains(key))
                _stale.Add(key);
        foreach (long key in _stale)
        {
            RestoreLight(_lights[key]);
            _lights.Remove(key);
        }
        // After a rebuild, shadows are ranked at once rather than waiting for the half-second
        // timer.
        UpdateShadows(true);
    }

    /// <summary>
    /// Whether a lamp is switched on as far as the player is concerned.
    /// Its own switch decides that where a lamp has one. A bought lamp follows
    /// its own recorded state unless the base has since settled on the value it
    /// was last told to ignore; otherwise the base decides.
    /// </summary>
    private static bool PoweredOn(Lamp lamp)
    {
        if (lamp.HasSwitch)
            return lamp.SwitchOn;
        if (lamp.Prop)
        {
            if (BuilderMod.Instance?.State.HomeOpen is { } homes
                && homes.TryGetValue(lamp.Guid, out bool own))
            {
                // IgnoreWhileBase holds the base answer at the last base change. While the base
                // still gives that answer, the base wins. Once it differs, the lamp's recorded
                // state takes over and the marker is cleared. For example, a base switched off
                // sets it to false; while BaseOn stays false the lamp is dark, and when the base
                // goes back on the lamp's own record decides again.
                if (lamp.IgnoreWhileBase != lamp.BaseOn)
                {
                    lamp.IgnoreWhileBase = null;
                    return own;
                }
            }
            else
                lamp.IgnoreWhileBase = null;
        }
        return lamp.BaseOn;
    }

    /// <summary>
    /// Spends the heaviest part of a lit base, real-time shadows, on the lamps
    /// nearest the camera. Lamps already casting shadows are counted a little
    /// closer, so two lamps at nearly the same distance do not keep swapping.
    /// </summary>
    private void UpdateShadows(bool now = false)
    {
        if (!now && Time.realtimeSinceStartup < _nextShadows)
            return;
        // Shadows are re-ranked at most every half second of real time, unless the caller forces
        // it. Show forces it by zeroing _nextShadows.
        _nextShadows = Time.realtimeSinceStartup + 0.5f;
        PlayerCamera? camera = PlayerSingleton<PlayerCamera>.Instance;
        Player? player = Player.Local;
        Vector3? viewpoint = camera != null && camera.Camera != null
            ? camera.Camera.transform.position
            : player != null ? player.transform.position : null;
        _shadowOrder.Clear();
        foreach (Lamp lamp in _itemLights.Values)
        {
            if (lamp.Item == null || lamp.Item.IsDestroyed)
                continue;
            // Small lamps and lamps not currently lit never compete for shadows. Their lights are
            // turned to no shadows here instead.
            bool candidate = !lamp.Small && lamp.AppliedOn == true;
            foreach (Light? light in lamp.Lights)
            {
                if (light == null || !_lights.ContainsKey(light.Pointer.ToInt64()))
                    continue;
                // Without a camera or a player there is no distance to rank by, so every light
                // goes shadowless.
                if (!candidate || viewpoint == null)
                {
                    if (light.shadows != LightShadows.None)
                        light.shadows = LightShadows.None;
                    continue;
                }
                // Subtracting 1 from a light that already shadows is the hysteresis. A shadowing
                // lamp at 10.5 counts as 9.5, so a newcomer at 10 does not take its slot.
                _shadowOrder.Add((light, Vector3.Distance(viewpoint.Value, light.transform.position)
                    - (light.shadows != LightShadows.None ? 1f : 0f)));
            }
        }
        // The nearest lamps shadow and everything else does not.
        _shadowOrder.Sort(static (a, b) => a.Distance.CompareTo(b.Distance));
        for (int i = 0; i < _shadowOrder.Count; i++)
        {
            // With the budget off, every candidate gets soft shadows. With it on, only the first
            // ShadowedLamps (4) in distance order do.
            LightShadows wanted = !ShadowBudget || i < ShadowedLamps
                ? LightShadows.Soft : LightShadows.None;
            if (_shadowOrder[i].Light.shadows != wanted)
                _shadowOrder[i].Light.shadows = wanted;
        }
    }

    /// <summary>
    /// A purchased lamp's own switch, placed on its solid collision.
    /// A press asks the mod to toggle the lamp unless input is blocked.
    /// </summary>
    private static void AddSwitch(Lamp lamp)
    {
        BuildableItem item = lamp.Item!;
        // A bought lamp without this collider gets no switch. Interaction stays null, so the next
        // rebuild tries again.
        Collider? collider = item.transform.Find("Furniture solid collision")?.GetComponent<Collider>();
        if (collider == null)
            return;
        InteractableObject io = item.gameObject.AddComponent<InteractableObject>();
        io.onHovered = new UnityEvent();
        io.onInteractStart = new UnityEvent();
        io.onInteractEnd = new UnityEvent();
        io.SetInteractionType(InteractableObject.EInteractionType.Key_Press);
        io.SetInteractableState(InteractableObject.EInteractableState.Default);
        io.MaxInteractionRange = 3f;
        io.RequiresUniqueClick = true;
        io.LimitInteractionAngle = false;
        io.displayLocationCollider = collider;
        io.displayLocationPoint = collider.transform;
        string guid = lamp.Guid;
        lamp.Action = (UnityAction)(() =>
        {
            if (BuilderMod.Instance is { InputBlocked: false } mod)
            {
                // The press flips what the player currently sees. It clears the base marker, so
                // the requested state is not ignored afterwards.
                bool on = !PoweredOn(lamp);
                lamp.IgnoreWhileBase = null;
                mod.RequestLampToggle(guid, on);
            }
        });
        io.onInteractStart.AddListener(lamp.Action);
        lamp.Interaction = io;
        // Clearing MessageOn makes the first UpdateSwitch always write a prompt.
        lamp.MessageOn = null;
    }

    /// <summary>
    /// Keeps the switch's prompt and state in step with the lamp, touching
    /// them only when something actually changed.
    /// </summary>
    private static void UpdateSwitch(Lamp lamp, bool on, bool blocked)
    {
        InteractableObject? io = lamp.Interaction;
        if (io == null)
            return;
        // A null MessageOn or Blocked never equals a bool, so the first call always sets both.
        if (lamp.MessageOn != on)
        {
            io.SetMessage(on ? lamp.OnMessage : lamp.OffMessage);
            lamp.MessageOn = on;
        }
        if (lamp.Blocked != blocked)
        {
            io.SetInteractableState(blocked
                ? InteractableObject.EInteractableState.Disabled
                : InteractableObject.EInteractableState.Default);
            lamp.Blocked = blocked;
        }
    }

    /// <summary>
    /// Whether a material glows: either the standard emission is enabled and
    /// bright, or any other emission colour the shader declares is bright.
    /// </summary>
    internal static bool Glows(Material material)
    {
        if (material == null)
            return false;
        // A colour counts as glowing only when its brightest channel is above 0.05.
        if (material.HasProperty("_EmissionColor") && material.IsKeywordEnabled("_EMISSION")
            && material.GetColor("_EmissionColor").maxColorComponent > 0.05f)
            return true;
        foreach (string property in EmissionColours(material))
            if (property != "_EmissionColor" && material.GetColor(property).maxColorComponent > 0.05f)
                return true;
        return false;
    }

    /// <summary>
    /// The colour properties of a material's shader whose names speak of emission,
    /// so no shader's naming is needed in advance.
    /// </summary>
    private static IEnumerable<string> EmissionColours(Material material)
    {
        Shader? shader = material.shader;
        if (shader == null)
            yield break;
        int count;
        // A shader that fails to report its properties yields nothing, rather than throwing out of
        // the caller.
        try { count = shader.GetPropertyCount(); } catch { yield break; }
        for (int i = 0; i < count; i++)
        {
            string name;
            ShaderPropertyType type;
            try
            {
                name = shader.GetPropertyName(i);
                type = shader.GetPropertyType(i);
            }
            catch
            {
                continue;
            }
            // Colour properties whose names contain "missi", in any case, are treated as emission
            // colours.
            if (type == ShaderPropertyType.Color && name.Contains("missi", StringComparison.OrdinalIgnoreCase))
                yield return name;
        }
    }

    /// <summary>One shared darkened copy per original material.</summary>
    private Material Dark(Material source)
    {
        // The cache is keyed by the source's instance id. A cached copy that Unity has destroyed
        // is built again.
        if (_darkBulbs.TryGetValue(source.GetInstanceID(), out Material? existing) && existing != null)
            return existing;
        Material material = new(source)
        {
            name = source.name + " (off)",
            hideFlags = HideFlags.DontUnloadUnusedAsset,
        };
        // The keyword is disabled and every emission colour is blackened, covering shaders that
        // use either route.
        material.DisableKeyword("_EMISSION");
        foreach (string property in EmissionColours(material).ToArray())
            material.SetColor(property, Color.black);
        if (material.HasProperty("_EmissionColor"))
            material.SetColor("_EmissionColor", Color.black);
        // EmissiveIsBlack keeps the darkened copy from contributing to global illumination.
        material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        _darkBulbs[source.GetInstanceID()] = material;
        return material;
    }

    /// <summary>
    /// A bought lamp's glowing bulbs, for toggling the glow off when its switch is off.
    ///
    /// Everything under the item's "Furniture model" except a native switch's own
    /// light surface meshes, each paired with the darkened materials it swaps to.
    /// </summary>
    private (Renderer Renderer, Material[] Lit, Material[] Unlit)[] FindBulbs(Lamp lamp)
    {
        Transform? model = lamp.Item!.transform.Find("Furniture model");
        if (model == null)
            return Array.Empty<(Renderer, Material[], Material[])>();
        // Meshes belonging to a native switch are left out, because that switch's TurnOn and
        // TurnOff already handle them.
        HashSet<nint> switchMeshes = lamp.Switches
            .Where(s => s.Controller != null && s.Controller.lightSurfacesMeshes != null)
            .SelectMany(s => s.Controller.lightSurfacesMeshes!.ToArray())
            .Where(r => r != null)
            .Select(r => r.Pointer)
            .ToHashSet();
        List<(Renderer, Material[], Material[])> result = new();
        foreach (Renderer? renderer in model.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer == null || switchMeshes.Contains(renderer.Pointer))
                continue;
            Material[] lit = renderer.sharedMaterials.ToArray();
            // Only renderers with at least one glowing material are kept. The non-glowing
            // materials in them are carried over unchanged.
            if (!lit.Any(Glows))
                continue;
            result.Add((renderer, lit, lit.Select(m => Glows(m) ? Dark(m) : m).ToArray()));
        }
        return result.ToArray();
    }

    private static void SetBulbs(Lamp lamp, bool lit)
    {
        // BulbsLit starts null, so the first call always applies a state.
        if (lamp.BulbsLit == lit || lamp.Bulbs.Length == 0)
            return;
        // A dead reference ends the swapping rather than failing every frame.
        try
        {
            foreach ((Renderer? renderer, Material[]? material, Material[]? dark) in lamp.Bulbs)
            {
                if (renderer != null)
                    renderer.sharedMaterials = new Il2CppReferenceArray<Material>(lit ? material : dark);
            }
            lamp.BulbsLit = lit;
        }
        catch (Exception ex)
        {
            QuietFailure.Once("A lamp's switched-off bulb", ex);
            // Emptying Bulbs makes every later call return early, so one failure is logged only
            // once.
            lamp.Bulbs = Array.Empty<(Renderer, Material[], Material[])>();
            lamp.BulbsLit = null;
        }
    }

    /// <summary>
    /// Spins the fan of a lamp while it is lit, by rotating the spinner's
    /// transform directly.
    /// </summary>
    private static void Spin(Lamp lamp, bool on)
    {
        // Scaled by the frame time, so the spin is the same speed whatever the frame rate does.
        if (on && lamp.Spinner != null)
            lamp.Spinner.localRotation = Quaternion.Euler(0f, Time.deltaTime * 150f, 0f) * lamp.Spinner.localRotation;
    }

    /// <summary>
    /// Keeps a lamp's own switch, every light in it and the optimiser that
    /// decides whether it exists agreeing with whether the lamp is on.
    /// </summary>
    private void Follow(Lamp lamp)
    {
        bool on = PoweredOn(lamp);
        // A lamp already applied as on skips Show and only gets its lit state reasserted.
        if (on && lamp.AppliedOn == true)
        {
            // Already on: only put right what the game may have put back.
            EnsurePoweredLight(lamp);
            return;
        }
        Show(lamp, on);
        if (on)
            EnsurePoweredLight(lamp);
    }

    /// <summary>
    /// Sets the state a lit-or-unlit lamp should actually have, changing only
    /// what is wrong.
    /// </summary>
    private void Show(Lamp lamp, bool on)
    {
        // A change of state forces the next shadow pass to re-rank straight away.
        if (lamp.AppliedOn != on)
            _nextShadows = 0f;
        if (lamp.AppliedOn != on)
        {
            foreach (Light light in lamp.Lights)
                if (light != null && _lights.TryGetValue(light.Pointer.ToInt64(), out Original original))
                    // An off light is extinguished at once.
                    light.intensity = on ? original.Intensity : 0f;
        }
        foreach (NativeSwitch native in lamp.Switches)
            if (native.Controller != null && native.Controller.isOn != on)
            {
                if (on)
                    native.Controller.TurnOn();
                else
                    native.Controller.TurnOff();
            }
        // Before the player exists, optimisers are not touched. The lamp is flagged, and FollowAll
        // catches it up on a ready frame.
        if (!PlayerReady)
            lamp.CullPending |= lamp.Optimizers.Length != 0;
        else
            foreach (NativeOptimizer optimizer in lamp.Optimizers)
                if (optimizer.Controller != null && (lamp.AppliedOn != on || optimizer.Controller.Enabled != on))
                {
                    if (on)
                        optimizer.Controller.UpdateCull();
                    optimizer.Controller.SetEnabled(on);
                    optimizer.Controller.UpdateLightState();
                }
        foreach (Light light in lamp.Lights)
        {
            if (light == null)
                continue;
            // An off lamp goes dark regardless of who manages it. While on,
            // an optimised light is left to its optimiser.
            if (!on)
            {
                if (light.enabled)
                    light.enabled = false;
                if (light.intensity != 0f)
                    light.intensity = 0f;
            }
            else if (lamp.AppliedOn != on
                && _lights.TryGetValue(light.Pointer.ToInt64(), out Original original)
                && !original.Optimized)
                light.enabled = true;
        }
        SetBulbs(lamp, on);
        lamp.AppliedOn = on;
        // PowerWasOn follows AppliedOn, so EnsurePoweredLight does not treat this as a fresh
        // power-up.
        lamp.PowerWasOn = on;
    }

    /// <summary>
    /// A light's brightness when on. Where the instance's intensity has been
    /// zeroed, the item's built prefab is the source of truth.
    /// </summary>
    private static float Brightness(BuildableItem item, Light light)
    {
        // A positive finite intensity on the instance is used as it stands.
        if (float.IsFinite(light.intensity) && light.intensity > 0f)
            return light.intensity;
        BuildableItem? template = Registry.GetItem(item.ItemInstance?.ID ?? "")?
            .TryCast<BuildableItemDefinition>()?.BuiltItem;
        if (template != null)
            foreach (Light? candidate in template.GetComponentsInChildren<Light>(true))
                if (candidate != null && candidate.type == light.type
                    && candidate.name == light.name && float.IsFinite(candidate.intensity)
                    && candidate.intensity > 0f)
                    return candidate.intensity;
        // Falling back to the instance's own value never gives a negative or non-finite
        // brightness.
        return Math.Max(0f, float.IsFinite(light.intensity) ? light.intensity : 0f);
    }

    /// <summary>
    /// Makes sure a lamp that should be on is actually lit: its optimisers
    /// enabled, its lights enabled and bright, and its bulbs glowing. A lamp
    /// that has just been powered gets a full re-cull.
    /// </summary>
    private void EnsurePoweredLight(Lamp lamp)
    {
        // An own switch or native switch that is off means the lamp is not powered. PowerWasOn
        // becomes false, so the next power-up counts as just powered.
        if (lamp.HasSwitch && !lamp.SwitchOn)
        {
            lamp.PowerWasOn = false;
            return;
        }
        foreach (NativeSwitch native in lamp.Switches)
            if (native.Controller != null && !native.Controller.isOn)
            {
                lamp.PowerWasOn = false;
                return;
            }
        // justPowered is true when PowerWasOn is null or false. That triggers a full re-cull and
        // restores an animated light's zero intensity.
        bool justPowered = lamp.PowerWasOn != true;
        if (!PlayerReady)
            lamp.CullPending |= lamp.Optimizers.Length != 0;
        else
            foreach (NativeOptimizer optimizer in lamp.Optimizers)
            {
                if (optimizer.Controller == null || optimizer.Controller._Light == null)
                    continue;
                if (justPowered || !optimizer.Controller.Enabled)
                {
                    optimizer.Controller.UpdateCull();
                    optimizer.Controller.SetEnabled(true);
                    optimizer.Controller.UpdateLightState();
                }
                // A light the optimiser has not culled but that is still off gets its state
                // re-evaluated.
                if (!optimizer.Controller.DisabledForOptimization && !optimizer.Controller._Light.enabled)
                    optimizer.Controller.UpdateLightState();
            }
        foreach (Light light in lamp.Lights)
        {
            if (light == null)
                continue;
            if (_lights.TryGetValue(light.Pointer.ToInt64(), out Original original))
            {
                if (!original.Optimized && !light.enabled)
                    light.enabled = true;
                if (light.intensity <= 0f && original.Intensity > 0f)
                    // An animated light's zero is its own cycle's, so it is only
                    // overridden when the lamp has just been powered.
                    if (justPowered || !original.Animated)
                        light.intensity = original.Intensity;
            }
        }
        SetBulbs(lamp, true);
        lamp.PowerWasOn = true;
    }

    /// <summary>Forgets the last frame the player was checked, so the
    /// next check looks again.</summary>
    internal static void ForgetPlayer() => _playerFrame = -1;

    /// <summary>
    /// Applies a change of base lighting to the lamps whose group answer changed,
    /// pressing the own switch of those that have one, and counts those presses.
    /// </summary>
    internal int SwitchBase(World before, World after)
    {
        // Both sides are measured the way Refresh measures them, so only lamps
        // whose answer changed are touched.
        BaseLightGroups old = new(before);
        BaseLightGroups now = new(after);
        int switched = 0;
        foreach (Lamp lamp in _itemLights.Values)
        {
            // An empty AnchorId means the lamp is not on the base, so base changes never touch it.
            if (lamp.Item == null || lamp.Item.IsDestroyed || lamp.Lights.Length == 0 || lamp.AnchorId.Length == 0)
                continue;
            bool wasOn = old.Resolve(lamp.AnchorId, lamp.NativeCode).On;
            bool nowOn = now.Resolve(lamp.AnchorId, lamp.NativeCode).On;
            if (wasOn == nowOn)
                continue;
            lamp.BaseOn = nowOn;
            // A bought lamp remembers the new base answer, so its recorded state is ignored until
            // the base answer changes.
            if (lamp.Prop)
                lamp.IgnoreWhileBase = nowOn;
            // A switch is pressed only when it disagrees with the new answer, so a switch already
            // matching is not counted.
            if (lamp.HasSwitch && lamp.SwitchOn != nowOn)
            {
                lamp.Press(nowOn);
                switched++;
            }
        }
        SwitchPresses += switched;
        return switched;
    }

    /// <summary>
    /// The lamps whose group answer differs between two worlds, decided with the
    /// same test as <see cref="SwitchBase(World, World)"/> but without side effects.
    /// </summary>
    internal IEnumerable<string> LampsSwitchedBetween(World before, World after)
    {
        BaseLightGroups old = new(before);
        BaseLightGroups now = new(after);
        foreach (Lamp lamp in _itemLights.Values)
            if (lamp.Lights.Length > 0 && lamp.AnchorId.Length > 0
                && old.Resolve(lamp.AnchorId, lamp.NativeCode).On
                    != now.Resolve(lamp.AnchorId, lamp.NativeCode).On)
                yield return lamp.Guid;
    }

    /// <summary>
    /// Follows the lamps every frame, rebuilding when the furnishings changed.
    /// A lamp's own component can put its light back between passes, so the
    /// pass runs even when nothing new has been found.
    /// </summary>
    internal void Tick()
    {
        LiveFurnishings.Refresh();
        // A rebuild already follows every lamp, so the pass is not repeated in the same tick.
        if (_renderer != null && _itemRevision != LiveFurnishings.Revision)
        {
            Refresh(_renderer, _world);
            return;
        }
        FollowAll();
    }

    private void FollowAll()
    {
        bool blocked = BuilderMod.Instance?.InputBlocked == true;
        // The fan spins at most once per frame.
        bool spinNow = _spunFrame != Time.frameCount;
        _spunFrame = Time.frameCount;
        foreach (Lamp lamp in _itemLights.Values)
        {
            if (lamp.Item == null || lamp.Item.IsDestroyed || lamp.Lights.Length == 0)
                continue;
            bool on = PoweredOn(lamp);
            // A catch-up runs before following, so the optimisers are set before the lit state is
            // checked.
            if (lamp.CullPending && PlayerReady)
                CatchUp(lamp, on);
            if (lamp.AppliedOn != on)
                Follow(lamp);
            else if (on)
                EnsurePoweredLight(lamp);
            else
                Show(lamp, false);
            if (lamp.Prop)
                try
                {
                    UpdateSwitch(lamp, on, blocked);
                    Spin(lamp, on && spinNow);
                }
                catch (Exception ex) { QuietFailure.Once("A lamp's own switch or fan", ex); }
        }
        // The shadow budget is global, so it is spent once after every lamp has been set.
        try { UpdateShadows(false); }
        catch (Exception ex) { QuietFailure.Once("Sharing lamp shadows", ex); }
    }

    private static void RestoreLamp(Lamp lamp)
    {
        if (lamp.Interaction != null)
        {
            if (lamp.Action != null)
                lamp.Interaction.onInteractStart?.RemoveListener(lamp.Action);
            Object.Destroy(lamp.Interaction);
            lamp.Interaction = null;
        }
        // Re-light the bulb, so a removal leaves the lamp as it was.
        try { SetBulbs(lamp, true); }
        catch { }
        // A lamp never applied, with AppliedOn still null, had its native state left alone, so
        // there is nothing to put back.
        if (lamp.Item == null || lamp.Item.IsDestroyed || lamp.AppliedOn == null)
            return;
        foreach (NativeSwitch native in lamp.Switches)
            if (native.Controller != null && native.Controller.isOn != native.On)
            {
                if (native.On)
                    native.Controller.TurnOn();
                else
                    native.Controller.TurnOff();
            }
        foreach (NativeOptimizer optimizer in lamp.Optimizers)
        {
            if (optimizer.Controller == null)
                continue;
            // Each optimiser gets back the enabled state it had at capture.
            optimizer.Controller.SetEnabled(optimizer.Enabled);
            optimizer.Controller.UpdateLightState();
        }
    }

    private static void RestoreLight(Original old)
    {
        if (old.Light == null)
            return;
        old.Light.intensity = old.CapturedIntensity;
        // An optimised light's own optimiser decides whether it exists.
        if (!old.Optimized)
            old.Light.enabled = old.Enabled;
        old.Light.shadows = old.Shadows;
        old.Light.shadowBias = old.Bias;
        old.Light.shadowNormalBias = old.NormalBias;
        old.Light.bakingOutput = old.Baking;
        if (old.Light.GetComponent<UniversalAdditionalLightData>() is { } data)
            data.usePipelineSettings = old.PipelineSettings;
    }

    /// <summary>
    /// Puts everything the lighting touched back the way it was found and
    /// destroys the darkened materials it made.
    /// </summary>
    public void Dispose()
    {
        // Lamps are restored before lights, so switches and optimisers are back before each
        // light's own values are written.
        foreach (Lamp lamp in _itemLights.Values)
            RestoreLamp(lamp);
        foreach (Original old in _lights.Values)
            RestoreLight(old);
        foreach (Material material in _darkBulbs.Values)
            if (material != null)
                Object.Destroy(material);
        _darkBulbs.Clear();
        _lights.Clear();
        _itemLights.Clear();
        _active.Clear();
        _activeItems.Clear();
        _stale.Clear();
        _world = null;
        _renderer = null;
        // Resetting the revisions to -1 makes the next Refresh rebuild from scratch.
        _itemRevision = _worldRevision = _viewCount = -1;
    }

    /// <summary>One light as it was found, so it can be put back exactly.</summary>
    private sealed record Original(Light Light, LightShadows Shadows, float Bias,
        float NormalBias, LightBakingOutput Baking, bool PipelineSettings,
        float Intensity, float CapturedIntensity, bool Enabled, bool Optimized,
        bool Animated)
    {
    };

    /// <summary>One of a lamp's native switches with the state it had at capture.</summary>
    private sealed record NativeSwitch(ToggleableLight Controller, bool On);

    /// <summary>One of a lamp's optimisers with whether it was enabled at capture.</summary>
    private sealed record NativeOptimizer(OptimizedLight Controller, bool Enabled);

    /// <summary>Everything known about one lamp item, read once.</summary>
    private sealed class Lamp(BuildableItem item)
    {
        internal readonly BuildableItem? Item = item;
        internal readonly Light[] Lights = item.GetComponentsInChildren<Light>(true)
            .Where(l => l != null && l.type is LightType.Spot or LightType.Point)
            .ToArray();
        internal readonly ToggleableItem? Toggle = item.GetComponentInChildren<ToggleableItem>(true);
        internal readonly ToggleableSurfaceItem? WallToggle = item.GetComponentInChildren<ToggleableSurfaceItem>(true);
        internal readonly NativeSwitch[] Switches = item.GetComponentsInChildren<ToggleableLight>(true)
            .Where(c => c != null)
            .Select(c => new NativeSwitch(c, c.isOn))
            .ToArray();
        internal readonly NativeOptimizer[] Optimizers = item.GetComponentsInChildren<OptimizedLight>(true)
            .Where(c => c != null)
            .Select(c => new NativeOptimizer(c, c.Enabled))
            .ToArray();
        internal readonly string Guid = item.ItemInstance?.GUID.ToString() ?? "";
        // What this handle last set the lamp to, and whether it last found the lamp powered.
        internal bool? AppliedOn;
        /// <summary>
        /// A null value means never powered here, so the first EnsurePoweredLight counts as just
        /// powered.
        /// </summary>
        internal bool? PowerWasOn = null;
        internal readonly bool Prop = FurnitureCatalog.IsLampProp(item.ItemInstance?.ID ?? "");
        /// <summary>
        /// Small lamps are the non-prop lamps whose item id contains "LampLow". They are never
        /// given shadows.
        /// </summary>
        internal readonly bool Small = !FurnitureCatalog.IsLampProp(item.ItemInstance?.ID ?? "") && (item.ItemInstance?.ID ?? "").Contains("LampLow",
            StringComparison.OrdinalIgnoreCase);
        // The base answer under which a bought lamp's own recorded state is ignored.
        internal bool? IgnoreWhileBase = null;
        // The press surface added to a bought lamp, and its listener.
        internal InteractableObject? Interaction;
        internal UnityAction? Action;
        // Only touched when a message or state actually has to change.
        internal bool? MessageOn;
        internal bool? Blocked;
        internal readonly Transform? Spinner = item.transform.Find("Furniture model/FX/Spin")
            ?? item.transform.Find("Furniture model/Fan blades spinner")
            ?? item.transform.Find("Furniture model/Body/Model/FX/Spin")
            ?? item.transform.GetComponentsInChildren<Transform>(true)
                .FirstOrDefault(t => t.name == "Fan blades spinner");
        internal bool? BulbsLit;
        /// <summary>
        /// Set when the optimisers needed changing before the player existed, and cleared by
        /// CatchUp.
        /// </summary>
        internal bool CullPending;

        internal bool HasSwitch => Toggle != null || WallToggle != null;

        internal bool SwitchOn => Toggle != null ? Toggle.IsOn : WallToggle != null && WallToggle.IsOn;

        internal void Press(bool on)
        {
            if (Toggle != null)
            {
                if (on)
                    Toggle.TurnOn(true);
                else
                    Toggle.TurnOff(true);
                return;
            }
            if (WallToggle != null)
            {
                if (on)
                    WallToggle.TurnOn(true);
                else
                    WallToggle.TurnOff(true);
            }
        }

        internal readonly HashSet<long> AnimatedLights = new();
        internal string AnchorId = "";
        internal string NativeCode = "";
        internal bool BaseOn = true;
        /// <summary>The prompt shown on the switch while the lamp is on.</summary>
        internal readonly string OnMessage = "Turn off";
        /// <summary>The prompt shown on the switch while the lamp is off.</summary>
        internal readonly string OffMessage = "Turn on";
        // The lamp's glowing bulbs, each paired with the darkened materials it goes down to.
        internal (Renderer Renderer, Material[] Lit, Material[] Unlit)[] Bulbs = Array.Empty<(Renderer, Material[], Material[])>();
    }
}
