/*
 * Stores built furniture meshes on disk under a SHA-256 fingerprint of the renderers they came
 * from, so a known model is reassembled from a file instead of being rebuilt. Begin opens one
 * folder per cache revision, game version and assembly version and removes the other folders
 * beside it; End closes it again. While the folder is closed, Key returns null, TryLoad returns
 * false and Save does nothing. Save writes a header of marker and revision, then each Part's
 * renderer index, sub-mesh index, name, vertices, normals, UVs and triangles, and TryLoad reads
 * them back in that order. TryLoad takes each part's material from the live renderer at the stored
 * indexes.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader.Utils;
using UnityEngine;
using UnityEngine.Rendering;

namespace BaseBuilder;

/// <summary>Built furniture models kept on disk, keyed by a fingerprint of the renderers they were built from, so a model seen before is loaded rather than rebuilt.</summary>
internal static class ModelCache
{
    /// <summary>
    /// Written into every entry and into the folder name, so changing it makes Begin delete the old
    /// folders and makes older entries fail the header check.
    /// </summary>
    private const string Revision = "0426-1";
    /// <summary>
    /// Null means the cache is closed, either before Begin, after End, or because Begin failed.
    /// </summary>
    private static string _folder;

    /// <summary>How many models were loaded from the cache.</summary>
    internal static int Hits { get; private set; }

    /// <summary>How many models were written to the cache.</summary>
    internal static int Writes { get; private set; }

    /// <summary>Opens the cache folder for this revision, game version and mod version, and deletes the folders of any other.</summary>
    internal static void Begin()
    {
        try
        {
            var root = Path.Combine(MelonEnvironment.UserDataDirectory, "BaseBuilder", "ModelCache");
            // A null assembly version adds nothing after the last dash, and Safe turns spaces and
            // other symbols in the game version into underscores.
            var current = Safe(Revision + "-" + Application.version + "-" + typeof(FurnitureCatalog).Assembly.GetName().Version?.ToString());
            _folder = Path.Combine(root, current);
            Directory.CreateDirectory(_folder);
            // Only the folder for the current combination survives, compared without regard to
            // case.
            foreach (var other in Directory.GetDirectories(root))
            {
                if (string.Equals(Path.GetFileName(other), current, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                try
                {
                    Directory.Delete(other, true);
                }
                catch
                {
                    // A folder still in use is left for next time.
                }
            }
        }
        catch (Exception oops)
        {
            // Any failure leaves the cache closed, so the rest of the session builds every model
            // without reading or writing files.
            _folder = null;
            QuietFailure.Once("Opening the furniture model cache", oops);
        }
    }

    /// <summary>
    /// Only closes the cache; files stay on disk, and Hits and Writes keep their counts.
    /// </summary>
    internal static void End()
    {
        _folder = null;
    }

    /// <summary>Replaces every character that is not a letter, digit, dash or dot, so the text can name a folder.</summary>
    private static string Safe(string text)
    {
        // For example "1.2 (beta)" becomes "1.2__beta_".
        return string.Concat(text.Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '.' ? c : '_'));
    }

    /// <summary>A fingerprint of the source's place in the scene and of every renderer's mesh, materials and placement relative to it - null when the cache is closed or the fingerprint fails.</summary>
    internal static string Key(Transform source, MeshRenderer[] all, Func<MeshRenderer, bool> selected)
    {
        if (_folder == null)
        {
            return null;
        }

        try
        {
            var text = new StringBuilder();
            var path = new List<string>();
            // Walks from source up to the root and reverses, so a Shelf under Building gives
            // "Building/Shelf", which the scene name then follows.
            for (var up = source; up != null; up = up.parent)
            {
                path.Add(up.name);
            }

            path.Reverse();
            text.Append(string.Join("/", path)).Append('|').Append(source.gameObject.scene.name).Append('\n');
            // Each renderer's matrix is taken relative to source, so moving the whole source in
            // the world leaves the key unchanged and only changes to the arrangement inside it
            // alter the key.
            var toLocal = source.worldToLocalMatrix;
            foreach (var each in all)
            {
                // A renderer without a MeshFilter or mesh is recorded as "-" instead of failing.
                var mesh = each.GetComponent<MeshFilter>()?.sharedMesh;
                var placed = toLocal * each.localToWorldMatrix;
                text.Append(each.name).Append('|').Append(selected(each) ? 1 : 0).Append('|')
                    .Append(mesh != null ? mesh.name + "/" + mesh.vertexCount + "/" + mesh.subMeshCount : "-").Append('|')
                    .Append(each.isPartOfStaticBatch ? each.subMeshStartIndex : -1).Append('|');
                foreach (var material in each.sharedMaterials)
                {
                    text.Append(material == null ? "-" : material.name).Append(',');
                }

                // Only the top three rows are used; the bottom row of the combined placement
                // matrix carries no position, rotation or scale.
                foreach (var value in new[] { placed.m00, placed.m01, placed.m02, placed.m03, placed.m10, placed.m11, placed.m12, placed.m13, placed.m20, placed.m21, placed.m22, placed.m23 })
                {
                    // Rounding to four places with the invariant culture keeps the text stable
                    // across tiny float differences and locale decimal separators, for example
                    // 0.123456 is written as 0.1235.
                    text.Append(Math.Round(value, 4).ToString(CultureInfo.InvariantCulture)).Append(',');
                }

                text.Append('\n');
            }

            // The hash becomes 64 hex characters, which name the entry's file.
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString())));
        }
        catch (Exception oops)
        {
            QuietFailure.Once("Fingerprinting a furniture model", oops);
            return null;
        }
    }

    /// <summary>Builds the model saved under <paramref name="key"/>, with each part's material taken from the renderer it came from - a broken entry is deleted and the model rebuilt.</summary>
    internal static bool TryLoad(string key, Transform source, MeshRenderer[] all, out GameObject model)
    {
        model = null;
        if (_folder == null)
        {
            return false;
        }

        var file = Path.Combine(_folder, key + ".bin");
        if (!File.Exists(file))
        {
            return false;
        }

        GameObject built = null;
        try
        {
            using var reader = new BinaryReader(File.OpenRead(file));
            // Both the marker and the revision must match, or the entry is treated as broken and
            // deleted below.
            if (reader.ReadString() != "BBMC" || reader.ReadString() != Revision)
            {
                throw new InvalidDataException("not a model cache entry");
            }

            var count = reader.ReadInt32();
            // Save never writes an empty list, so zero parts, or more than 4096, can only come
            // from a damaged file.
            if (count <= 0 || count > 4096)
            {
                throw new InvalidDataException("bad part count");
            }

            built = new GameObject("Furniture visual");
            for (var part = 0; part < count; part++)
            {
                // The stored indexes must line up with the all array passed to Key; materials are
                // not kept in the file but taken from that live renderer.
                var renderer = reader.ReadInt32();
                var sub = reader.ReadInt32();
                var name = reader.ReadString();
                if (renderer < 0 || renderer >= all.Length)
                {
                    throw new InvalidDataException("renderer out of range");
                }

                var materials = all[renderer].sharedMaterials;
                if (sub < 0 || sub >= materials.Length)
                {
                    throw new InvalidDataException("material out of range");
                }

                // Normals and UVs may have been saved empty; they are applied only when their
                // count matches the vertex count.
                var positions = ReadVectors3(reader);
                var normals = ReadVectors3(reader);
                var uv = ReadVectors2(reader);
                var length = reader.ReadInt32();
                // Fewer than three indices cannot form a triangle, and the upper bound stops a
                // damaged length from allocating a huge array.
                if (length < 3 || length > 50000000)
                {
                    throw new InvalidDataException("bad triangles");
                }

                var triangles = new int[length];
                for (var index = 0; index < length; index++)
                {
                    triangles[index] = reader.ReadInt32();
                    // Each index is checked against the vertex count, so a damaged file is
                    // rejected here instead of producing a mesh that refers to missing vertices.
                    if (triangles[index] < 0 || triangles[index] >= positions.Length)
                    {
                        throw new InvalidDataException("bad index");
                    }
                }

                // 32-bit indices let a part have more than 65535 vertices.
                var mesh = new Mesh { name = source.name + " furniture mesh", indexFormat = IndexFormat.UInt32 };
                mesh.vertices = positions;
                if (normals.Length == positions.Length)
                {
                    mesh.normals = normals;
                }

                if (uv.Length == positions.Length)
                {
                    mesh.uv = uv;
                }

                mesh.triangles = triangles;
                mesh.RecalculateBounds();
                // Tangents are not stored, so they are derived again from the loaded normals and
                // UVs.
                mesh.RecalculateTangents();
                SceneModels.AddPart(built, name, mesh, materials[sub]);
            }

            Hits++;
            model = built;
            return true;
        }
        catch (Exception oops)
        {
            // Any part already built is destroyed so no half-made model remains, and the file is
            // deleted so the next build can save a good entry.
            if (built != null)
            {
                SceneModels.DestroyCopy(built);
            }

            try
            {
                File.Delete(file);
            }
            catch
            {
                // Left for the next attempt to replace.
            }

            QuietFailure.Once("Reading a cached furniture model (it is rebuilt)", oops);
            return false;
        }
    }

    /// <summary>Writes a built model's parts under <paramref name="key"/>, through a temporary file so a half-written entry is never read.</summary>
    internal static void Save(string key, List<Part> parts)
    {
        // Saving nothing for an empty list keeps the part count TryLoad accepts above zero.
        if (_folder == null || parts.Count == 0)
        {
            return;
        }

        var file = Path.Combine(_folder, key + ".bin");
        var temporary = file + ".tmp";
        try
        {
            // The writer is closed at the end of this block before the move, and the move
            // overwrites any older entry with the same key.
            using (var writer = new BinaryWriter(File.Create(temporary)))
            {
                writer.Write("BBMC");
                writer.Write(Revision);
                writer.Write(parts.Count);
                foreach (var part in parts)
                {
                    writer.Write(part.Renderer);
                    writer.Write(part.Sub);
                    writer.Write(part.Name);
                    // Empty normal or UV arrays are written with a length of zero, which TryLoad
                    // reads back and then skips.
                    WriteVectors(writer, part.Mesh.vertices);
                    WriteVectors(writer, part.Mesh.normals);
                    WriteVectors(writer, part.Mesh.uv);
                    var triangles = part.Mesh.triangles;
                    writer.Write(triangles.Length);
                    foreach (var index in triangles)
                    {
                        writer.Write(index);
                    }
                }
            }

            File.Move(temporary, file, true);
            Writes++;
        }
        catch (Exception oops)
        {
            // The temporary file is removed so a failed write leaves no stray file beside the
            // entries.
            try
            {
                File.Delete(temporary);
            }
            catch
            {
                // Nothing more to do.
            }

            QuietFailure.Once("Writing the furniture model cache", oops);
        }
    }

    /// <summary>
    /// Writes the count and then three floats per vector, the layout ReadVectors3 expects.
    /// </summary>
    private static void WriteVectors(BinaryWriter writer, Il2CppStructArray<Vector3> values)
    {
        writer.Write(values.Length);
        foreach (var each in values)
        {
            writer.Write(each.x);
            writer.Write(each.y);
            writer.Write(each.z);
        }
    }

    private static void WriteVectors(BinaryWriter writer, Il2CppStructArray<Vector2> values)
    {
        writer.Write(values.Length);
        foreach (var each in values)
        {
            writer.Write(each.x);
            writer.Write(each.y);
        }
    }

    private static Vector3[] ReadVectors3(BinaryReader reader)
    {
        var length = reader.ReadInt32();
        // Rejects negative or oversized counts from a damaged file before an array is allocated.
        if (length < 0 || length > 50000000)
        {
            throw new InvalidDataException("bad length");
        }

        var values = new Vector3[length];
        for (var index = 0; index < length; index++)
        {
            values[index] = new(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }

        return values;
    }

    private static Vector2[] ReadVectors2(BinaryReader reader)
    {
        var length = reader.ReadInt32();
        if (length < 0 || length > 50000000)
        {
            throw new InvalidDataException("bad length");
        }

        var values = new Vector2[length];
        for (var index = 0; index < length; index++)
        {
            values[index] = new(reader.ReadSingle(), reader.ReadSingle());
        }

        return values;
    }

    /// <summary>One built part: which renderer and sub-mesh it came from, its name, and its mesh.</summary>
    internal sealed record Part(int Renderer, int Sub, string Name, Mesh Mesh);
}
