/*
 * Loads wallpaper artwork embedded in the assembly as a PNG or JPG resource, decodes it into a
 * repeating, mipmapped, trilinear texture and keeps one texture per pattern, so later calls reuse
 * the decoded texture.
 */
using System.IO;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityObject = UnityEngine.Object;

namespace BaseBuilder;

static class WallpaperAssets
{
    static readonly Dictionary<PaintPattern, Texture2D> Textures = new();

    internal static bool IsArtwork(PaintPattern pattern) => Wallpapers.IsArtwork(pattern);

    internal static Texture2D Get(PaintPattern pattern)
    {
        if (Textures.TryGetValue(pattern, out var cached)) return cached;
        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
        // The PNG resource is tried first, then the JPG; a pattern with neither throws.
        using var stream = assembly.GetManifestResourceStream("BaseBuilder.Wallpapers." + pattern + ".png")
            ?? assembly.GetManifestResourceStream("BaseBuilder.Wallpapers." + pattern + ".jpg")
            ?? throw new InvalidOperationException("Wallpaper artwork missing: " + pattern);
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true)
        {
            name = "BaseBuilder wallpaper " + pattern,
            wrapMode = TextureWrapMode.Repeat,
            filterMode = FilterMode.Trilinear,
            anisoLevel = 8,
            hideFlags = HideFlags.DontUnloadUnusedAsset
        };
        if (!ImageConversion.LoadImage(texture, copy.ToArray(), false))
            throw new InvalidOperationException("Could not decode wallpaper artwork.");
        // The texture is cached only after a successful decode, so a failed pattern is loaded
        // again on the next call.
        Textures[pattern] = texture;
        return texture;
    }
}
