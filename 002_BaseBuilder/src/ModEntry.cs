/*
 * Makes the game's rain effects treat placed build pieces and the showroom roof as cover by giving
 * them a substitute "HeightMap" texture. Tick drives everything: about every half second
 * BindNativeRain finds the rain effects and binds those sampling one native map, and the first
 * such map sizes the overlay's buffers and starts an asynchronous GPU readback of it. Once that
 * readback lands, RefreshGeometry gathers cover colliders, and BuildStep raycasts them into a
 * height buffer a little per call. It then merges that buffer with the native heights, uploads the
 * result and points the bound effects at it. The Harmony postfixes feed newly initialised
 * controllers in and flag native map changes, while ClearOverlay and Dispose hand the original
 * maps back and release the buffers.
 */
using MelonLoader;
using HarmonyLib;
using Il2CppScheduleOne.Weather;
using Il2CppScheduleOne.Core.Weather;
using Il2CppScheduleOne.Effects;
using Il2CppScheduleOne.DevUtilities;
using UnityEngine.VFX;
using UnityEngine;
using UnityEngine.Rendering;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace BaseBuilder;

internal static partial class RainHeightOverlay
{
    /// <summary>
    /// Snapshot of one cover piece, compared in order with SequenceEqual; yaw is rounded to whole
    /// degrees, so a turn of under half a degree does not count as a change.
    /// </summary>
    private readonly record struct CoverKey(
        string Id, int Kind, float X, float Y, float Z, int Rotation, float Height) : IEquatable<CoverKey>;

    /// <summary>
    /// What an effect looked like when bound; its map is replaced only while its size and range
    /// still equal these values.
    /// </summary>
    private sealed class Binding
    {
        internal VisualEffect Effect;
        internal Texture Original;
        internal float Size;
        internal Vector2 Range;
    }

    /// <summary>
    /// All lookups are keyed by the native object pointer, so a wrapper of the same object reuses
    /// its entry.
    /// </summary>
    private static readonly Dictionary<nint, Binding> Bindings = new();
    private static readonly Dictionary<nint, RainController> RainControllers = new();
    private static readonly Dictionary<nint, VisualEffect> RainEffects = new();
    private static readonly List<CoverKey> Geometry = new();
    private static readonly List<Collider> Colliders = new();
    private static readonly List<Collider> MerchantColliders = new();
    private static readonly List<nint> CoverViews = new();
    /// <summary>
    /// -1 together with a null world marks that nothing has been gathered yet; ClearOverlay resets
    /// both.
    /// </summary>
    private static int _revision = -1, _views = -1;

    private static Texture2D _combined;
    private static Texture _source;
    /// <summary>
    /// Native heights from the readback, rasterized cover heights, and their merge; all three hold
    /// width × height floats.
    /// </summary>
    private static float[] _native, _heights, _output;
    /// <summary>
    /// Pins _output so its address can be handed to the texture upload; freed only in ClearOverlay,
    /// guarded by _pinned.
    /// </summary>
    private static GCHandle _outputPin;
    private static bool _pinned;
    private static float _size;
    private static Vector2 _range;
    private static World _world;
    private static BuildRenderer _renderer;
    private static float _nextBind, _nextRead;
    private static bool _dirty, _building, _failureLogged, _reading, _nativeReady, _published, _sourceDirty;
    /// <summary>
    /// Bumped by ClearOverlay so that a readback requested before the clear is ignored when its
    /// callback runs.
    /// </summary>
    private static int _generation;
    private static int _clearIndex, _mergeIndex;
    /// <summary>
    /// Pointer of the EnvironmentManager the cached rain belongs to; 0 means none.
    /// </summary>
    private static nint _environment;
    private static bool _discoveredScene;
    private static int _activeVolumes, _sceneVolumes, _listHandlers, _listEffects;
    private static float _nextDiscoveryLog;
    private static int _discoveryLogs;
    private static string _discovery = "not inspected", _loggedDiscovery = "";
    private static Il2CppSystem.Action<AsyncGPUReadbackRequest> _readCallback;

    // Collider queries are main-thread Unity calls, so the build advances a little each tick.
    private static int _colliderIndex, _x, _z;
    /// <summary>
    /// Pixel rectangle of the collider being rasterized; _x and _z walk it row by row and survive
    /// between ticks.
    /// </summary>
    private static WeatherCoverRules.Pixels _pixels;
    private static bool _hasPixels;

    /// <summary>
    /// The order is needed: there is no build before a map is bound and buffers exist, and none
    /// before the native heights have arrived. The first failure is logged, and later ones are
    /// silent until the overlay is set up again.
    /// </summary>
    internal static void Tick()
    {
        BuilderMod mod = BuilderMod.Instance;
        if (mod?.WorldReady != true || mod.Renderer == null) return;
        try
        {
            // Binding runs at most twice a second because it enumerates and queries every known
            // effect.
            if (Time.realtimeSinceStartup >= _nextBind)
            {
                _nextBind = Time.realtimeSinceStartup + .5f;
                BindNativeRain();
            }
            if (_source == null || _combined == null || _heights == null) return;
            // _nextRead limits re-captures of the native map to one per second, however often it
            // is flagged changed.
            if (_sourceDirty && !_reading && Time.realtimeSinceStartup >= _nextRead) ReadNativeSource();
            if (!_nativeReady) return;
            RefreshGeometry(mod.State, mod.Renderer);
            if (_dirty && !_building) StartBuild();
            if (_building) BuildStep();
        }
        catch (Exception e)
        {
            if (!_failureLogged)
            {
                // Initialize and ClearOverlay reset this flag, and readback failures share it, so
                // only one warning appears per overlay lifetime.
                _failureLogged = true;
                mod.LoggerInstance.Warning("Dynamic rain cover could not bind safely: " + e.Message);
            }
        }
    }

    /// <summary>
    /// A volume's own controller is preferred; otherwise its children are searched, including
    /// inactive ones.
    /// </summary>
    private static void CacheVolume(WeatherVolume volume)
    {
        if (volume == null || !volume.gameObject.scene.IsValid()) return;
        CacheController(volume._rainController ?? volume.GetComponentInChildren<RainController>(true));
    }

    /// <summary>
    /// With initialized true an already cached controller is scanned again, so effects it created
    /// while initialising are found; otherwise each controller is scanned once.
    /// </summary>
    internal static void CacheController(RainController rain, bool initialized = false)
    {
        if (rain == null || !rain.gameObject.scene.IsValid() ||
            !initialized && RainControllers.ContainsKey(rain.Pointer)) return;
        RainControllers[rain.Pointer] = rain;
        if (rain.visualEffects != null)
        {
            Il2CppSystem.Collections.Generic.List<VFXEffectHandler>.Enumerator handlers = rain.visualEffects.GetEnumerator();
            while (handlers.MoveNext())
            {
                // The counters only feed the discovery message and are not reset per controller.
                VFXEffectHandler h = handlers.Current; _listHandlers++;
                if (h?._visualEffects != null)
                {
                    Il2CppSystem.Collections.Generic.List<VisualEffect>.Enumerator effects = h._visualEffects.GetEnumerator();
                    while (effects.MoveNext()) { VisualEffect effect = effects.Current; _listEffects++; CacheEffect(effect); }
                }
            }
        }
        // Effects under the controller that its handler lists do not name are picked up too;
        // re-adding one just overwrites the same pointer key.
        foreach (VisualEffect effect in rain.GetComponentsInChildren<VisualEffect>(true)) CacheEffect(effect);
    }

    private static void CacheEffect(VisualEffect effect)
    {
        if (effect != null && effect.gameObject.scene.IsValid()) RainEffects[effect.Pointer] = effect;
    }

    // Finds the game's rain effects (the scene is searched once per environment) and binds every
    // effect that samples the native height map: the first one found starts the overlay, and the
    // others join when they sample the same map with the same settings.
    private static void BindNativeRain()
    {
        EnvironmentManager environment = NetworkSingleton<EnvironmentManager>.Instance;
        // A missing environment gives id 0, so losing the environment also disposes everything.
        nint id = environment == null ? 0 : environment.Pointer;
        // Another environment (a new scene) has other rain, so everything is found again.
        if (id != _environment) { Dispose(); _environment = id; }
        if (environment != null && !_discoveredScene)
        {
            _sceneVolumes = _activeVolumes = 0;
            foreach (WeatherVolume volume in Resources.FindObjectsOfTypeAll<WeatherVolume>())
            {
                if (volume == null || !volume.gameObject.scene.IsValid()) continue;
                _sceneVolumes++;
                if (volume.gameObject.activeInHierarchy) _activeVolumes++;
                CacheVolume(volume);
            }
            foreach (RainController rain in Resources.FindObjectsOfTypeAll<RainController>()) CacheController(rain);
            // A scene with no rain yet is searched again on the next attempt.
            _discoveredScene = _sceneVolumes > 0 || RainControllers.Count > 0;
        }
        // Bindings whose effect was destroyed are dropped; ToArray copies the keys first, so the
        // dictionary is not changed while being enumerated.
        foreach (nint gone in Bindings.Where(b => b.Value.Effect == null).Select(b => b.Key).ToArray()) Bindings.Remove(gone);
        // The native map was destroyed: the overlay starts over from whichever map the effects use now.
        if (_source == null && _heights != null) ClearOverlay();
        foreach (VisualEffect effect in RainEffects.Values)
        {
            // An effect with no "HeightMap" property or already bound is skipped; unmatched
            // effects stay cached and are checked again on every bind.
            if (effect == null || Bindings.ContainsKey(effect.Pointer) || !effect.HasTexture("HeightMap")) continue;
            Texture map = effect.GetTexture("HeightMap");
            if (map == null) continue;
            float size = effect.GetFloat("HeightMapWorldSize");
            Vector2 range = effect.GetVector2("MinMaxHeight");
            // The first usable map decides the overlay's source, size and range; Initialize throws
            // on unsupported maps, and Tick catches that.
            if (_source == null) Initialize(map, size, range);
            // Right after Initialize the first effect matches itself; later effects join only with
            // the identical map, world size and height range.
            if (map.Pointer != _source.Pointer || size != _size || range != _range) continue;
            Bindings[effect.Pointer] = new Binding { Effect = effect, Original = map, Size = size, Range = range };
            // After the first upload a newly bound effect gets the combined map at once, without
            // waiting for another build.
            if (_published) effect.SetTexture("HeightMap", _combined);
        }
        _discovery = environment == null ? "no weather environment" :
            $"{_sceneVolumes} weather volumes ({_activeVolumes} active), {RainControllers.Count} rain controllers, " +
            $"{_listHandlers} effect handlers listing {_listEffects} effects, {RainEffects.Count} effects, {Bindings.Count} bound";
        // A changed finding is logged at most eight times, ten seconds apart.
        if (_discovery != _loggedDiscovery && _discoveryLogs < 8 && Time.realtimeSinceStartup >= _nextDiscoveryLog)
        {
            _loggedDiscovery = _discovery; _discoveryLogs++; _nextDiscoveryLog = Time.realtimeSinceStartup + 10f;
            BuilderMod.Instance?.LoggerInstance.Msg("Dynamic rain cover: " + _discovery + ".");
        }
    }

    // Gathers the colliders of the cover pieces and of the showroom roof again when the world, its
    // revision or the views change; the map is rebuilt only when some cover moved, came or went.
    private static void RefreshGeometry(World world, BuildRenderer renderer)
    {
        IReadOnlyList<Collider> merchant = MerchantShowroom.RoofColliders;
        // Cheap check first: same world and renderer, same revision, same view count and the same
        // roof colliders in the same order mean nothing to do.
        if (ReferenceEquals(world, _world) && ReferenceEquals(renderer, _renderer) && world.Revision == _revision &&
            renderer.Views.Count == _views && merchant.SequenceEqual(MerchantColliders)) return;
        _world = world; _renderer = renderer; _revision = world.Revision; _views = renderer.Views.Count;
        List<PieceView> cover = renderer.Views.Values.Where(v => v?.Root != null && WeatherCoverRules.IsCover(v.Data)).ToList();
        // Each key holds id, kind, position, rounded yaw and foundation height, so any of these
        // changing counts as moved cover.
        List<CoverKey> geometry = cover.Select(v => new CoverKey(v.Data.Id, (int)v.Data.Kind, v.Root.transform.position.x,
            v.Root.transform.position.y, v.Root.transform.position.z, Mathf.RoundToInt(v.Root.transform.eulerAngles.y),
            v.Data.FoundationHeight)).ToList();
        // Changes that leave every cover piece as it was (a door, say) cost nothing more.
        if (geometry.SequenceEqual(Geometry) && cover.Select(v => v.Root.Pointer).SequenceEqual(CoverViews) &&
            merchant.SequenceEqual(MerchantColliders)) return;
        Geometry.Clear(); Geometry.AddRange(geometry);
        CoverViews.Clear(); CoverViews.AddRange(cover.Select(v => v.Root.Pointer));
        MerchantColliders.Clear(); MerchantColliders.AddRange(merchant);
        Colliders.Clear();
        // Inactive children are included, because BuildStep tests enabled and active state at
        // raster time; trigger colliders never block rain.
        foreach (PieceView view in cover)
            Colliders.AddRange(view.Root.GetComponentsInChildren<Collider>(true).Where(c => c != null && !c.isTrigger));
        Colliders.AddRange(MerchantColliders.Where(c => c != null));
        // A build under way starts over, so it never rasterizes half of each collider list.
        _dirty = true;
        if (_building) StartBuild();
    }

    /// <summary>
    /// For example a 512 × 512 map gives 262,144 floats per array, about 1 MiB each, and one RFloat
    /// texture of the same size.
    /// </summary>
    private static void Initialize(Texture source, float size, Vector2 range)
    {
        int width = source.width;
        // Maps under 16 or over 2048 pixels on either side are rejected before anything is
        // allocated.
        if (width is < 16 or > 2048 || source.height is < 16 or > 2048)
            throw new InvalidDataException("Unexpected native rain height-map dimensions.");
        if (!SystemInfo.supportsAsyncGPUReadback || !SystemInfo.SupportsTextureFormat(TextureFormat.RFloat))
            throw new InvalidDataException("Asynchronous native rain-map capture is unsupported.");

        _source = source;
        _size = size;
        _range = range;
        int pixels = source.width * source.height;
        _native = new float[pixels];
        _heights = new float[pixels];
        _output = new float[pixels];
        _outputPin = GCHandle.Alloc(_output, GCHandleType.Pinned);
        _pinned = true;
        // RFloat without mipmaps and with linear data, so heights are stored as raw floats;
        // filtering and wrapping copy the native map's settings.
        _combined = new Texture2D(source.width, source.height, TextureFormat.RFloat, false, true)
        {
            name = "Build-A-Base native plus placed rain cover", filterMode = source.filterMode,
            wrapMode = source.wrapMode
        };
        _sourceDirty = true;
        _dirty = true;
        _failureLogged = false;
        ReadNativeSource();
    }

    /// <summary>
    /// Only marks the map; Tick starts the re-read once no read is pending and the one-second
    /// spacing has passed.
    /// </summary>
    internal static void NativeSourceChanged() => _sourceDirty = true;

    private static void ReadNativeSource()
    {
        if (_source == null || _native == null || _reading) return;
        // The generation is captured so a callback from before a ClearOverlay returns without
        // touching the new buffers.
        int requestedGeneration = _generation;
        _reading = true; _sourceDirty = false;
        // A failed request stays dirty and is retried no sooner than one second later.
        _nextRead = Time.realtimeSinceStartup + 1f;
        _readCallback = new Action<AsyncGPUReadbackRequest>(request =>
        {
            if (requestedGeneration != _generation) return;
            _reading = false;
            try
            {
                // The readback must match the overlay's dimensions and carry 4 bytes per pixel,
                // one RFloat value, else it counts as failed.
                if (request.hasError || _combined == null || _native == null || request.width != _combined.width ||
                    request.height != _combined.height || request.layerDataSize != _native.Length * 4)
                    throw new InvalidDataException("Native rain height readback is not ready.");
                // Copies the raw GPU data straight into _native as floats.
                Marshal.Copy(request.GetDataRaw(0), _native, 0, _native.Length);
                _nativeReady = true; _dirty = true;
                // A build in progress restarts so its merge does not mix old and new native
                // heights.
                if (_building) StartBuild();
            }
            catch (Exception e)
            {
                // Marking the source dirty again makes Tick request another capture once the
                // one-second spacing has passed.
                _sourceDirty = true;
                if (!_failureLogged)
                {
                    _failureLogged = true;
                    BuilderMod.Instance?.LoggerInstance.Warning("Dynamic rain cover capture will retry: " + e.Message);
                }
            }
        });
        // If the request itself throws, the read flags are restored before Tick's catch logs the
        // error.
        try { AsyncGPUReadback.Request(_source, 0, TextureFormat.RFloat, _readCallback); }
        catch { _reading = false; _sourceDirty = true; throw; }
    }

    /// <summary>
    /// Clearing _dirty here means a change that comes during the build sets it again, or restarts
    /// the build directly.
    /// </summary>
    private static void StartBuild()
    {
        if (_heights == null) return;
        _clearIndex = 0; _mergeIndex = 0; _colliderIndex = 0; _hasPixels = false;
        _building = true; _dirty = false;
    }

    private static void BuildStep()
    {
        if (_heights == null || _combined == null || _source == null || _native == null || _output == null) return;
        // Every phase shares one budget of 1.5 ms per call, measured with Stopwatch ticks.
        long start = Stopwatch.GetTimestamp(); int n = 0;
        // Clear in small chunks, rasterize the collider cover, then merge with the native heights and
        // upload once. Each phase yields when the time budget is used up.
        while (_clearIndex < _heights.Length)
        {
            // Clears 16,384 floats between clock checks.
            int count = Math.Min(16384, _heights.Length - _clearIndex);
            Array.Clear(_heights, _clearIndex, count); _clearIndex += count;
            if (Stopwatch.GetTimestamp() - start >= Stopwatch.Frequency * .0015) return;
        }
        while (_colliderIndex < Colliders.Count)
        {
            Collider collider = Colliders[_colliderIndex];
            // A disabled or inactive collider is skipped at raster time, and its pixel rectangle
            // is dropped.
            if (collider == null || !collider.enabled || !collider.gameObject.activeInHierarchy) { _colliderIndex++; _hasPixels = false; continue; }
            Bounds bounds = collider.bounds;
            if (!_hasPixels)
            {
                // A collider whose bounds map to no pixel is skipped; otherwise the walk starts at
                // the rectangle's lower corner.
                if (!WeatherCoverRules.PixelBounds(bounds.min.x, bounds.min.z, bounds.max.x, bounds.max.z,
                        _size, _combined.width, _combined.height, out _pixels)) { _colliderIndex++; continue; }
                _x = _pixels.MinX; _z = _pixels.MinZ; _hasPixels = true;
            }
            // Sample a cross of five rays inside the pixel and keep the highest hit on the collider.
            float sampleX = WeatherCoverRules.PixelCentre(_x, _combined.width, _size);
            float sampleZ = WeatherCoverRules.PixelCentre(_z, _combined.height, _size);
            float maximumY = float.NegativeInfinity;
            // Offsets of 0.49 pixel keep every sample inside the pixel: for a 200-unit map 512
            // pixels wide, a pixel is about 0.39 units and the step about 0.19.
            float stepX = _size / _combined.width * .49f, stepZ = _size / _combined.height * .49f;
            for (int sample = 0; sample < 5; sample++)
            {
                // Sample 0 is the centre; samples 1 to 4 sit at (−x, −z), (+x, −z), (−x, +z) and
                // (+x, +z).
                float x = sampleX + (sample == 0 ? 0f : sample % 2 == 0 ? stepX : -stepX);
                float z = sampleZ + (sample == 0 ? 0f : sample <= 2 ? -stepZ : stepZ);
                // Starting 0.1 above the bounds and reaching 0.2 beyond their height lets each ray
                // cross the whole box; with no hit, maximumY stays negative infinity.
                Ray ray = new(new Vector3(x, bounds.max.y + .1f, z), Vector3.down);
                if (collider.Raycast(ray, out RaycastHit hit, bounds.size.y + .2f)) maximumY = Math.Max(maximumY, hit.point.y);
            }
            if (WeatherCoverRules.NormalizedHeight(maximumY, _range.x, _range.y, out float height))
                WeatherCoverRules.AccumulateCover(_heights, _combined.width, _combined.height, _x, _z, height);
            // Advances along X, then to the next row, and to the next collider after the last row.
            if (++_x > _pixels.MaxX)
            {
                _x = _pixels.MinX;
                if (++_z > _pixels.MaxZ) { _colliderIndex++; _hasPixels = false; }
            }
            // Raycasts are expensive. Check the clock every small batch instead of every ray.
            if (++n % 4 == 0 && Stopwatch.GetTimestamp() - start >= Stopwatch.Frequency * .0015) return;
        }
        // Merging and the upload that follows run only after every collider is rasterized.
        while (_mergeIndex < _output.Length)
        {
            int next = Math.Min(_mergeIndex + 16384, _output.Length);
            while (_mergeIndex < next)
            {
                _output[_mergeIndex] = WeatherCoverRules.Merge(_native[_mergeIndex], _heights[_mergeIndex]);
                _mergeIndex++;
            }
            if (Stopwatch.GetTimestamp() - start >= Stopwatch.Frequency * .0015) return;
        }
        // Uploads the pinned _output directly, without another copy of the array.
        if (!_combined.SetPixelDataImpl(_outputPin.AddrOfPinnedObject(), 0, 4, _output.Length, 0))
            throw new InvalidDataException("Rain height upload failed.");
        // No mipmaps are generated, and the texture stays readable.
        _combined.Apply(false, false);
        _published = true; _building = false;
        // The map is published before patching, so effects bound later receive it in
        // BindNativeRain.
        foreach (Binding binding in Bindings.Values)
            if (binding.Effect != null && binding.Effect.HasTexture("HeightMap"))
            {
                Texture current = binding.Effect.GetTexture("HeightMap");
                // Only patch an effect whose settings still match the binding and whose height map is
                // either the original one or already ours.
                if (binding.Effect.GetFloat("HeightMapWorldSize") != binding.Size ||
                    binding.Effect.GetVector2("MinMaxHeight") != binding.Range) continue;
                if (current?.Pointer != binding.Original.Pointer && current?.Pointer != _combined.Pointer) continue;
                binding.Effect.SetTexture("HeightMap", _combined);
            }
    }

    /// <summary>
    /// Forgets all rain found in the scene too, so the next bind searches the scene again.
    /// </summary>
    internal static void Dispose()
    {
        ClearOverlay(); RainControllers.Clear(); RainEffects.Clear();
        _environment = 0; _discoveredScene = false; _listEffects = _listHandlers = _sceneVolumes = _activeVolumes = 0;
        _discovery = "not inspected"; _loggedDiscovery = ""; _nextDiscoveryLog = 0; _discoveryLogs = 0;
    }

    /// <summary>
    /// Also bumps the generation so a pending readback callback is ignored.
    /// </summary>
    private static void ClearOverlay()
    {
        // Give effects still using our texture their original height map back before releasing resources.
        foreach (Binding binding in Bindings.Values)
            if (binding.Effect != null && binding.Original != null && binding.Effect.HasTexture("HeightMap") &&
                binding.Effect.GetTexture("HeightMap")?.Pointer == _combined?.Pointer)
                binding.Effect.SetTexture("HeightMap", binding.Original);
        Bindings.Clear(); Geometry.Clear(); Colliders.Clear(); MerchantColliders.Clear(); CoverViews.Clear();
        if (_combined != null) UnityEngine.Object.Destroy(_combined);
        if (_pinned) _outputPin.Free(); _pinned = false;
        // With _source null, the next bind initializes again from whichever map the effects then
        // use.
        _generation++; _combined = null; _source = null; _output = _heights = _native = null;
        _world = null; _renderer = null; _revision = _views = -1; _nextBind = _nextRead = 0;
        _sourceDirty = _published = _nativeReady = _reading = _failureLogged = _building = _dirty = _hasPixels = false;
        _readCallback = null;
    }
}

/// <summary>
/// Runs after a controller initialises, so effects it creates then get cached.
/// </summary>
[HarmonyPatch(typeof(RainController), "Initialise", [typeof(WeatherVolume), typeof(RainSettings)])]
internal static class PlacedRainNativeControllerInitialisePatch
{
    /// <summary>
    /// true forces a re-scan even if this controller was cached before.
    /// </summary>
    private static void Postfix(RainController __instance) => RainHeightOverlay.CacheController(__instance, true);
}

/// <summary>
/// Runs after the game converts heights to its array, taken here as a sign that the native map may
/// have changed.
/// </summary>
[HarmonyPatch(typeof(MaskController), "ConvertHeightToArray")]
internal static class PlacedRainNativeHeightConversionPatch
{
    /// <summary>
    /// Only flags the source; the re-capture happens later from Tick.
    /// </summary>
    private static void Postfix() => RainHeightOverlay.NativeSourceChanged();
}
