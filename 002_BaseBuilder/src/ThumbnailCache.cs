/*
 * Stores rendered preview sprites as PNG files under the MelonLoader user data folder and loads
 * them back as sprites. Location hashes a key built from the cache revision, the game version, the
 * active color space, the item id and any per-family model revision, so a change to any of these
 * points to a new file instead of reusing an old one. Read checks size and dimensions before
 * building a sprite, and Write saves through a temporary file that is then moved over the target.
 * Failures in either are swallowed and reported once through Warn, while Hits and Renders count
 * successful reads and write attempts.
 */
namespace BaseBuilder;

using System.Security.Cryptography;
using System.Text;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader.Utils;
using UnityEngine;

/// <summary>Persists BaseBuilder 3D previews on disk.</summary>
internal static class ThumbnailCache
{
    internal const string Revision = "0500-4";
    private static readonly (string Family, string Revision)[] ModelRevisions =
    [
        ("lounger", "0427"),
        ];
    private static bool _warned;
    internal static int Hits { get; private set; }
    internal static int Renders { get; private set; }

    private static string ModelRevision(string id)
    {
        foreach (var revision in ModelRevisions)
        {
            // Matching needs the full "bb_decor_<family>_" prefix, so "bb_decor_lounger_red" gets
            // "|lounger-0427" appended to its key; ids with no match add nothing.
            if (id.StartsWith($"bb_decor_{revision.Family}_", StringComparison.Ordinal))
                return $"|{revision.Family}-{revision.Revision}";
        }

        return "";
    }

    private static string Location(string id)
    {
        var key = $"{Revision}|{Application.version}|{QualitySettings.activeColorSpace}|{id}{ModelRevision(id)}";
        // The hex SHA-256 of the key gives a fixed-length file name with no path characters in it.
        return Path.Combine(MelonEnvironment.UserDataDirectory, "BaseBuilder", "Thumbnails",
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))) + ".png");
    }

    internal static Sprite? Read(string id, string label)
    {
        Texture2D? texture = null;
        try
        {
            var path = Location(id);
            if (!File.Exists(path)) return null;
            var length = new FileInfo(path).Length;
            // Files under 64 bytes or over 2 MiB are treated as misses without being loaded.
            if (length < 64 || length > 2 * 1024 * 1024) return null;
            texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(path), false) ||
                texture.width != 384 || texture.height != 384)
            {
                UnityEngine.Object.Destroy(texture);
                return null;
            }
            texture.name = "BaseBuilder 3D " + label;
            texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
            var sprite = Sprite.Create(texture, new Rect(0, 0, 384, 384), new Vector2(.5f, .5f), 96);
            Hits++;
            return sprite;
        }
        catch (Exception caught)
        {
            if (texture != null) UnityEngine.Object.Destroy(texture);
            Warn(caught);
            return null;
        }
    }

    internal static void Write(string id, Sprite sprite)
    {
        // Counted before the try, so failed writes are included.
        Renders++;
        try
        {
            var path = Location(id);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var temp = path + ".tmp";
            File.WriteAllBytes(temp, ImageConversion.EncodeToPNG(sprite.texture).ToArray());
            // The PNG is written in full to the .tmp file before it replaces path, overwriting any
            // existing file.
            File.Move(temp, path, true);
        }
        catch (Exception caught) { Warn(caught); }
    }

    private static void Warn(Exception caught)
    {
        // Only the first failure in the process is logged.
        if (_warned) return;
        _warned = true;
        BuilderMod.Instance?.LoggerInstance.Warning(
            "Thumbnail disk cache unavailable; using rendered previews: " + caught.Message);
    }
}
