/*
 * Pure helpers that fold building cover into a square height map centred on the world origin. A
 * piece's world-space rectangle is mapped to the range of pixels it overlaps, and a pixel can be
 * mapped back to its world centre. A height is scaled into 0..1 within a band, and that value is
 * spread over a 3x3 block of a flat cover array, keeping the highest value per cell. The cover is
 * then combined with the native map by taking the larger value.
 */
using System;
using MelonLoader;
using Il2Cpp;
using Il2CppScheduleOne.Audio;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.Core.Services;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Level;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.UI;
using UnityEngine;
using UnityEngine.UI;
using UnityObject = UnityEngine.Object;
using Il2CppFishNet.Connection;
using Il2CppFishNet.Serializing;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Attributes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace BaseBuilder;

internal static class WeatherCoverRules
{
    /// <summary>
    /// Both bounds are inclusive pixel indices.
    /// </summary>
    internal readonly record struct Pixels(int MinX, int MinZ, int MaxX, int MaxZ);

    internal static bool IsCover(Piece piece) =>
        Rules.IsRoof(piece) || Rules.IsDeck(piece) || Rules.IsClimb(piece) || Rules.IsEntrance(piece);

    internal static bool PixelBounds(float minX, float minZ, float maxX, float maxZ, float worldSize, int width, int height, out Pixels pixels)
    {
        pixels = default;
        // Non-finite values, an empty map and an inverted rectangle all give false with a default
        // result.
        if (!float.IsFinite(worldSize) || worldSize <= 0f || width < 1 || height < 1 ||
            !float.IsFinite(minX) || !float.IsFinite(minZ) || !float.IsFinite(maxX) || !float.IsFinite(maxZ) || minX > maxX || minZ > maxZ)
            return false;
        float half = worldSize * 0.5f;
        // A rectangle lying wholly outside the map, which spans ±worldSize/2, gives false.
        if (maxX < -half || minX > half || maxZ < -half || minZ > half) return false;
        // For example, with worldSize 100 and width 200, minX -50 maps to 0 and maxX 50 maps to
        // 200, which is clamped to 199.
        int x0 = Math.Clamp((int)MathF.Floor((minX / worldSize + 0.5f) * width), 0, width - 1);
        int x1 = Math.Clamp((int)MathF.Floor((maxX / worldSize + 0.5f) * width), 0, width - 1);
        int z0 = Math.Clamp((int)MathF.Floor((minZ / worldSize + 0.5f) * height), 0, height - 1);
        int z1 = Math.Clamp((int)MathF.Floor((maxZ / worldSize + 0.5f) * height), 0, height - 1);
        pixels = new Pixels(x0, z0, x1, z1);
        return true;
    }

    /// <summary>
    /// For example, pixel 0 at resolution 200 on a 100-unit map gives (0.5/200 - 0.5) * 100 =
    /// -49.75.
    /// </summary>
    internal static float PixelCentre(int pixel, int resolution, float worldSize) => ((pixel + 0.5f) / resolution - 0.5f) * worldSize;

    internal static bool NormalizedHeight(float worldHeight, float minimum, float maximum, out float normalized)
    {
        normalized = 0f;
        if (!float.IsFinite(worldHeight) || !float.IsFinite(minimum) || !float.IsFinite(maximum) || maximum <= minimum) return false;
        // For example, with a band of 0..20, a height of 5 gives 0.25, and heights outside the
        // band clamp to 0 or 1.
        normalized = Math.Clamp((worldHeight - minimum) / (maximum - minimum), 0f, 1f);
        return true;
    }

    /// <summary>
    /// Taking the maximum means cover can only raise the native value, never lower it.
    /// </summary>
    internal static float Merge(float native, float cover) => Math.Max(native, cover);

    internal static void AccumulateCover(float[] cover, int width, int height, int x, int z, float normalized)
    {
        // Bad input returns silently. The long product keeps a large width times height from
        // overflowing int in the size check.
        if (width < 1 || height < 1 || (long)width * height != cover.Length || x < 0 || x >= width ||
            z < 0 || z >= height || !float.IsFinite(normalized)) return;
        // The 3x3 block is cut off at the edges, so a corner cell such as (0,0) touches only four
        // cells.
        for (int cellZ = Math.Max(0, z - 1); cellZ <= Math.Min(height - 1, z + 1); cellZ++)
        for (int cellX = Math.Max(0, x - 1); cellX <= Math.Min(width - 1, x + 1); cellX++)
        {
            int index = cellZ * width + cellX;
            cover[index] = Math.Max(cover[index], normalized);
        }
    }
}
