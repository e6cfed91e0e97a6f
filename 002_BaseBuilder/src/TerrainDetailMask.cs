/*
 * Hides terrain foliage by zeroing detail-density cells on an owned TerrainData clone wherever
 * cells intersect the given world bounds. Refresh maps each area to a detail-cell window and
 * splits it into 32-cell patches per supported layer. It captures each patch's original densities
 * and per-cell world bounds once and keeps them across calls. It then recomputes which cells are
 * hidden. For each patch whose hidden set changed, it re-reads the source, checks it still matches
 * the capture, zeros the hidden cells and writes the whole patch to the clone, so cells that are
 * no longer covered get their original density back. The native get/set calls are resolved once
 * and shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace BaseBuilder;

/// <summary>Exact, bounded terrain-detail clearing for footprint and stored-piece clearance.
/// Reads raw density, replaces only intersected layer:cell values, verifies every value it
/// reads before writing, and restores all original values when a pass no longer hides
/// foliage. Structural terrain mesh is not touched.</summary>
internal sealed class TerrainDetailMask
{
    /// <summary>
    /// Patches are keyed by patch index, so each 32x32 block per layer is captured once. Patches at
    /// the far edges can be smaller.
    /// </summary>
    private const int PatchSize = 32;
    private static GetLayer _get;
    private static SetLayer _set;
    /// <summary>
    /// Set before the resolution attempt, so a failed resolution is not retried and Available stays
    /// false.
    /// </summary>
    private static bool _resolved;

    private readonly Terrain _terrain;
    private readonly TerrainData _source;
    /// <summary>
    /// Keyed by patch column, patch row and detail layer. Entries are never removed, so the first
    /// captured originals persist for the instance's life.
    /// </summary>
    private readonly Dictionary<(int X, int Z, int Layer), Patch> _patches = new();

    /// <summary>
    /// Keyed by z * detailWidth + x. The key does not include the layer, so every layer shares one
    /// bounds computation per cell.
    /// </summary>
    private readonly Dictionary<int, Bounds> _cellBounds = new();

    internal int RemovedCells { get; private set; }
    internal long RemovedDensity { get; private set; }
    internal string Failure { get; private set; } = "";
    /// <summary>
    /// Reads and Writes accumulate across calls and are never reset.
    /// </summary>
    internal int Reads { get; private set; }
    internal int Writes { get; private set; }
    internal bool AnyHidden => RemovedCells > 0;

    internal TerrainDetailMask(Terrain terrain, TerrainData source)
    {
        _terrain = terrain;
        _source = source;
    }

    internal static bool Available
    {
        get
        {
            if (!_resolved)
            {
                _resolved = true;
                try
                {
                    _get = IL2CPP.ResolveICall<GetLayer>(
                        "UnityEngine.TerrainData::GetDetailLayer");
                    _set = IL2CPP.ResolveICall<SetLayer>(
                        "UnityEngine.TerrainData::Internal_SetDetailLayer");
                }
                catch (Exception)
                {
                    _get = null;
                    _set = null;
                }
            }
            return _get != null && _set != null;
        }
    }

    /// <summary>Clear footprint/stored-piece cells on the owned clone by restoring
    /// authoritative densities from a read-only source. `extra` lets a gesture clear and
    /// later restore only the just-submitted component without accumulating ordinary
    /// occupant vegetation from earlier area components.</summary>
    internal bool Refresh(TerrainData owned, IReadOnlyList<Bounds> areas, out bool changed,
        Bounds? extra = null, Func<Bounds, bool> clears = null)
    {
        changed = false;
        RemovedCells = 0;
        RemovedDensity = 0;
        if (!Available)
        {
            Failure = "Unity terrain-detail internal calls are unavailable.";
            return false;
        }
        try
        {
            // Extra is added only when clears is given, and it only widens which patches get
            // captured. Whether those cells hide is decided by clears below, not by extra's own
            // bounds.
            IEnumerable<Bounds> clearingAreas = extra.HasValue
                && clears != null
                    ? areas.Append(extra.Value)
                    : areas;
            foreach (Bounds area in clearingAreas)
            {
                if (!Window(area, out int x, out int z, out int width, out int height))
                    continue;
                // Integer division picks every patch the window touches. With x=30 and width=40,
                // patch columns 0 to 69/32=2 are visited.
                for (int z0 = z / PatchSize; z0 <= (z + height - 1) / PatchSize; z0++)
                for (int x0 = x / PatchSize; x0 <= (x + width - 1) / PatchSize; x0++)
                {
                    int xOrigin = x0 * PatchSize;
                    int zOrigin = z0 * PatchSize;
                    // Clamps edge patches: with detailWidth 100 and xOrigin 96, width0 is 4.
                    int width0 = Math.Min(PatchSize, _source.detailWidth - xOrigin);
                    int height0 = Math.Min(PatchSize, _source.detailHeight - zOrigin);
                    foreach (int layer in _source.GetSupportedLayers(xOrigin, zOrigin, width0, height0))
                    {
                        var key = (x0, z0, layer);
                        // An already captured patch keeps its first snapshot, so Original is never
                        // overwritten by later reads.
                        if (_patches.ContainsKey(key)) continue;
                        Il2CppSystem.Array source = Read(_source, xOrigin, zOrigin, width0,
                            height0, layer);
                        var original = new int[width0 * height0];
                        var bounds = new Bounds[width0 * height0];
                        for (int cellZ = 0; cellZ < height0; cellZ++)
                        for (int cellX = 0; cellX < width0; cellX++)
                        {
                            int index = cellZ * width0 + cellX;
                            // The native array is indexed [row=z, column=x]. Values are stored
                            // row-major into the flat arrays.
                            original[index] = source.GetValue(cellZ, cellX).Unbox<int>();
                            // Only cells that have density get bounds. Zero cells keep a default
                            // Bounds but can never hide, because next requires Original > 0.
                            if (original[index] > 0)
                                bounds[index] = CellBounds(xOrigin + cellX, zOrigin + cellZ);
                        }
                        _patches.Add(key, new Patch
                        {
                            X = xOrigin, Z = zOrigin, Width = width0, Height = height0,
                            Layer = layer, Original = original,
                            Hidden = new bool[original.Length], Bounds = bounds
                        });
                    }
                }
            }
            // Walks every cached patch, including those from earlier calls, so cells that left all
            // areas are unhidden and restored.
            foreach (Patch patch in _patches.Values)
            {
                var next = new bool[patch.Original.Length];
                bool patchChanged = false;
                for (int i = 0; i < next.Length; i++)
                {
                    next[i] = patch.Original[i] > 0
                        && (areas.Any(a => a.Intersects(patch.Bounds[i]))
                            || (clears != null && clears(patch.Bounds[i])));
                    // The counts cover all hidden cells across all cached patches, not just the
                    // patches that change on this call.
                    if (next[i]) { RemovedCells++; RemovedDensity += patch.Original[i]; }
                    if (next[i] != patch.Hidden[i]) patchChanged = true;
                }
                if (!patchChanged) continue;
                changed = true;
                // With no owned clone this is a dry run: it reports changed and the counts but
                // leaves Hidden untouched, so a later call with a clone still sees the change.
                if (owned == null) continue;
                // Writing into the source would corrupt the originals that every later capture and
                // check reads from.
                if (owned.Pointer == _source.Pointer)
                    throw new InvalidOperationException(
                        "Terrain detail writes require the owned clone.");
                Il2CppSystem.Array current = Read(_source, patch.X, patch.Z, patch.Width,
                    patch.Height, patch.Layer);
                for (int cellZ = 0; cellZ < patch.Height; cellZ++)
                for (int cellX = 0; cellX < patch.Width; cellX++)
                {
                    int index = cellZ * patch.Width + cellX;
                    // Any mismatch between the fresh read and the capture aborts the pass before
                    // this patch is written.
                    if (current.GetValue(cellZ, cellX).Unbox<int>() != patch.Original[index])
                        throw new InvalidOperationException(
                            "Original terrain detail density changed after capture.");
                    // Cells that are not hidden keep the source value, which restores cells hidden
                    // earlier.
                    if (next[index])
                        current.SetValue(default(Il2CppSystem.Int32).BoxIl2CppObject(), cellZ, cellX);
                }
                _set(owned.Pointer, patch.X, patch.Z, patch.Width, patch.Height,
                    patch.Layer, current.Pointer);
                Writes++;
                // Hidden is updated only after a successful write, so a throw leaves the old state
                // and the next Refresh retries the patch.
                patch.Hidden = next;
            }
            Failure = "";
            return true;
        }
        catch (Exception ex)
        {
            // Patches written before the exception stay written, and the removed counts may be
            // partial.
            Failure = ex.GetType().Name + ": " + ex.Message;
            return false;
        }
    }

    private Il2CppSystem.Array Read(TerrainData data, int x, int z, int width, int height,
        int layer)
    {
        // Rejects any request that extends outside the detail grid or uses a negative layer before
        // the native call.
        if (x < 0 || z < 0 || width < 1 || height < 1 ||
            x + width > data.detailWidth || z + height > data.detailHeight || layer < 0)
            throw new ArgumentOutOfRangeException(nameof(width));
        nint pointer = _get(data.Pointer, x, z, width, height, layer);
        Reads++;
        if (pointer == IntPtr.Zero)
            throw new InvalidOperationException("Native terrain detail array is null.");
        var array = new Il2CppSystem.Array(pointer);
        // Guards the [z, x] indexing used by the callers against a differently shaped result.
        if (array.Rank != 2 || array.GetLength(0) != height || array.GetLength(1) != width)
            throw new InvalidOperationException(
                "Native terrain detail array dimensions do not match the bounded request.");
        return array;
    }

    /// <summary>
    /// Samples terrain height on a 3x3 grid at half-cell steps (corners, edge midpoints and
    /// centre). It converts each sample to world space and encapsulates them, so a sloped cell gets
    /// a box that follows its surface.
    /// </summary>
    private Bounds CellBounds(int x, int z)
    {
        int key = z * _source.detailWidth + x;
        if (_cellBounds.TryGetValue(key, out var bounds))
            return bounds;
        bool first = true;
        const int steps = 2;
        for (int zi = 0; zi <= steps; zi++)
        for (int xi = 0; xi <= steps; xi++)
        {
            // These are normalised terrain coordinates. For cell x=10 on a 512-wide grid, u runs
            // from 10/512 to 11/512.
            float u = (x + xi * 0.5f) / _source.detailWidth;
            float v = (z + zi * 0.5f) / _source.detailHeight;
            float height = _source.GetInterpolatedHeight(u, v);
            var point = _terrain.transform.TransformPoint(
                new Vector3(u * _source.size.x, height, v * _source.size.z));
            if (first) { bounds = new Bounds(point, Vector3.zero); first = false; }
            else bounds.Encapsulate(point);
        }
        // Grows the size slightly in x and z and by 0.04 in y, so thin or flat areas resting on
        // the surface still intersect.
        bounds.Expand(new Vector3(0.002f, 0.04f, 0.002f));
        _cellBounds[key] = bounds;
        return bounds;
    }

    /// <summary>
    /// Transforms all eight box corners into terrain-local space, takes the x/z extremes and
    /// converts them to a detail-cell window.
    /// </summary>
    private bool Window(Bounds area, out int x, out int z, out int width, out int height)
    {
        x = z = width = height = 0;
        if (_source.detailWidth < 1 || _source.detailHeight < 1 ||
            _source.size.x <= 0 || _source.size.z <= 0) return false;
        var min = new Vector3(float.PositiveInfinity, 0, float.PositiveInfinity);
        var max = new Vector3(float.NegativeInfinity, 0, float.NegativeInfinity);
        for (int dx = -1; dx <= 1; dx += 2)
        for (int dy = -1; dy <= 1; dy += 2)
        for (int dz = -1; dz <= 1; dz += 2)
        {
            var point = _terrain.transform.InverseTransformPoint(
                area.center + Vector3.Scale(area.extents, new Vector3(dx, dy, dz)));
            min.x = Math.Min(min.x, point.x);
            min.z = Math.Min(min.z, point.z);
            max.x = Math.Max(max.x, point.x);
            max.z = Math.Max(max.z, point.z);
        }
        // An area is rejected only when it lies wholly off the terrain. Partial overlaps are
        // clamped below.
        if (max.x < 0 || max.z < 0 || min.x > _source.size.x || min.z > _source.size.z)
            return false;
        x = Mathf.Clamp(Mathf.FloorToInt(min.x / _source.size.x * _source.detailWidth),
            0, _source.detailWidth - 1);
        z = Mathf.Clamp(Mathf.FloorToInt(min.z / _source.size.z * _source.detailHeight),
            0, _source.detailHeight - 1);
        // With size.x 100, detailWidth 200, min.x 10.2 and max.x 12.1, x is floor(20.4)=20 and
        // width is ceil(24.2)-20=5. The clamp keeps width at least 1.
        width = Mathf.Clamp(Mathf.CeilToInt(max.x / _source.size.x * _source.detailWidth),
            x + 1, _source.detailWidth) - x;
        height = Mathf.Clamp(Mathf.CeilToInt(max.z / _source.size.z * _source.detailHeight),
            z + 1, _source.detailHeight) - z;
        return true;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint GetLayer(nint terrain, int x, int z, int width, int height, int layer);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void SetLayer(nint terrain, int x, int z, int width, int height, int layer,
        nint array);

    /// <summary>
    /// Original and Bounds are row-major arrays of Width*Height. Hidden records which cells are
    /// currently zeroed on the clone.
    /// </summary>
    private sealed class Patch
    {
        internal int X, Z, Width, Height, Layer;
        internal int[] Original = Array.Empty<int>();
        internal bool[] Hidden = Array.Empty<bool>();
        internal Bounds[] Bounds = Array.Empty<Bounds>();
    }
}
