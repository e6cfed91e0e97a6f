/*
 * Builds home furniture GameObjects from FurnitureDesign models. Create makes a root with empty
 * group objects at their offsets, then one primitive or drape mesh per part, removes any collider
 * and applies a cached material. Unless the key is in Working, Merge then folds same-material
 * parts sitting directly under the root into one combined mesh per material, and destroys the
 * originals. Material builds each surface once per key. It copies a game material (glass, a
 * fixture, or a registry item's built model) when one is found, else makes a fresh URP Lit one,
 * then sets tint, smoothness, metallic and, for tile and wood, a generated texture. The static
 * caches Materials, Merged and _drape are shared by every piece.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using S1Registry = Il2CppScheduleOne.Registry;
using S1ItemDefinitions = Il2CppScheduleOne.ItemFramework.ItemDefinition;
using S1Buildables = Il2CppScheduleOne.ItemFramework.BuildableItemDefinition;
using S1Building = Il2CppScheduleOne.EntityFramework.BuildableItem;

namespace BaseBuilder;

/// <summary>
/// Home furnishings, Unity side. The geometry comes from FurnitureDesign.
///
/// Most parts of a piece share one material. Where a material is used more than once
/// directly under the piece's root, those parts are merged into one mesh per material.
/// Parts that live below a group, and the named parts ("Mirror glass", "Folded towel")
/// stay separate.
/// </summary>
internal static class HomeFurnitureModels
{
    /// <summary>
    /// Materials by design key, shared by every piece. An entry that compares equal to null (a
    /// destroyed Unity object) is rebuilt by Material rather than returned.
    /// </summary>
    static readonly Dictionary<string, Material> Materials = new();

    /// <summary>
    /// Pieces that keep their separate parts and are not merged.
    /// </summary>
    static readonly HashSet<string> Working = new(StringComparer.Ordinal)
    {
        "kitchensink", "bathroomsink", "curtains", "blinds", "lounger"
    };

    /// <summary>
    /// Keyed by piece key and the material name with Prefix trimmed, so each piece type combines
    /// its parts once and later copies reuse the same mesh.
    /// </summary>
    static readonly Dictionary<(string Key, string Material), Mesh> Merged = new();
    /// <summary>
    /// Parts with these names are filtered out of Merge's renderer list and so stay as their own
    /// objects.
    /// </summary>
    static readonly HashSet<string> Named = new(StringComparer.Ordinal)
    {
        "Pergola post", "Mirror glass", "Mirror frame", "Folded towel", "Wall bracket"
    };
    static Mesh _drape;
    /// <summary>
    /// Put on material and mesh names. Merge strips it from material names to recover the design
    /// key, e.g. "BaseBuilder home teak" gives "teak".
    /// </summary>
    const string Prefix = "BaseBuilder home ";

    /// <summary>The metal finish for fittings.</summary>
    internal static Material FittingMetalFinish => Material("metal");

    /// <summary>
    /// A piece built from its design, with its groups as empty objects.
    /// The shape comes from the design and the surfaces from the game.
    /// </summary>
    internal static GameObject Create(string key)
    {
        var model = FurnitureDesign.Model(key);
        var root = new GameObject("Home furnishing " + key);

        // Lets each part find its parent by name. A repeated group name overwrites the earlier
        // dictionary entry, though both objects stay under the root.
        var groups = new Dictionary<string, GameObject>();
        foreach (var (name, offset) in model.Groups)
        {
            var group = new GameObject(name);
            group.transform.SetParent(root.transform, false);
            group.transform.localPosition = new Vector3(offset.Item1, offset.Item2, offset.Item3);
            groups[name] = group;
        }

        foreach (var p in model.Parts)
        {
            // An empty group name puts the part directly under the root, where Merge can reach it.
            // A group name not in model.Groups throws KeyNotFoundException.
            Part(p.Group.Length > 0 ? groups[p.Group] : root, p.Name, p.Shape,
                new(p.X, p.Y, p.Z), new(p.SX, p.SY, p.SZ), p.Material,
                new(p.RX, p.RY, p.RZ));
        }
        // Runs only after every part exists, since merging groups the finished parts by their
        // shared material.
        if (!Working.Contains(key))
            Merge(key, root);
        return root;
    }

    /// <summary>
    /// The curtain drape: the shape and its texture coordinates are built from
    /// FurnitureDesign.
    /// </summary>
    static Mesh Drape()
    {
        // Built once and reused by every curtain. The Unity null check rebuilds it if the mesh was
        // destroyed.
        if (_drape != null) return _drape;
        var m = FurnitureDesign.DrapeMesh(6, 0.2f);
        // The design gives flat arrays: three floats per vertex and two per UV. For example, 12
        // vertex floats give 4 vertices, whose UVs are read from indices 0 to 7.
        var v = new Vector3[m.Vertices.Length / 3];
        var uv = new Vector2[v.Length];
        for (var i = 0; i < v.Length; i++)
        {
            v[i] = new(m.Vertices[i * 3], m.Vertices[i * 3 + 1], m.Vertices[i * 3 + 2]);
            uv[i] = new(m.UV[i * 2], m.UV[i * 2 + 1]);
        }
        _drape = new Mesh
        {
            name = "BaseBuilder home curtain drape",
            hideFlags = HideFlags.DontUnloadUnusedAsset,
            vertices = v,
            uv = uv,
            triangles = m.Triangles
        };
        // Only positions, UVs and triangles come from the design, so normals are computed from the
        // triangles. Tangents follow because normal-mapped materials need them.
        _drape.RecalculateNormals();
        _drape.RecalculateTangents();
        _drape.RecalculateBounds();
        return _drape;
    }

    static void Part(GameObject parent, string name, FurnShape shape, Vector3 pos,
        Vector3 scale, string material, Vector3 rotation = default)
    {
        GameObject go;
        // Drapes get a bare object sharing the drape mesh. Other shapes use Unity primitives, and
        // any shape not listed falls back to a cube.
        if (shape == FurnShape.Drape)
        {
            go = new GameObject(name);
            go.AddComponent<MeshFilter>().sharedMesh = Drape();
            go.AddComponent<MeshRenderer>();
        }
        else
        {
            var type = shape switch
            {
                FurnShape.Cylinder => PrimitiveType.Cylinder,
                FurnShape.Sphere => PrimitiveType.Sphere,
                _ => PrimitiveType.Cube
            };
            go = GameObject.CreatePrimitive(type);
        }
        // Also overrides the default name that CreatePrimitive gives.
        go.name = name;
        // With worldPositionStays false, position, scale and rotation below are all relative to
        // the parent group or root.
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = pos;
        go.transform.localScale = scale;
        // Rotation is in Euler degrees; the default zero vector gives no rotation.
        go.transform.localRotation = Quaternion.Euler(rotation);
        // Primitives come with a collider and the drape has none. DestroyImmediate removes it at
        // once rather than at the end of the frame.
        var collider = go.GetComponent<Collider>();
        if (collider != null) UnityEngine.Object.DestroyImmediate(collider);

        // Both branches produce a MeshRenderer, so this is not null.
        Renderer r = go.GetComponent<MeshRenderer>();
        r.sharedMaterial = Material(material);
        // Glass casts no shadow so the panel does not darken what is behind it.
        r.shadowCastingMode = material == "glass" ? ShadowCastingMode.Off : ShadowCastingMode.On;
        r.receiveShadows = true;
    }

    /// <summary>
    /// The parts directly under the root that share a material go together into one
    /// mesh. Merged meshes are kept per piece and material.
    /// </summary>
    static void Merge(string key, GameObject root)
    {
        // Inactive parts are included. Comparing the native Pointer keeps only renderers whose
        // parent is the root object itself, so parts under groups and Named parts are left out.
        var renderers = root.GetComponentsInChildren<MeshRenderer>(true)
            .Where(r => r.transform.parent != null
                        && r.transform.parent.Pointer == root.transform.Pointer
                        && !Named.Contains(r.name))
            .ToArray();
        // Parts built with the same key share one cached material, so its name identifies them. A
        // material used by a single part is left alone.
        foreach (var group in renderers.GroupBy(r => r.sharedMaterial.name).Where(g => g.Count() > 1))
            try
            {
                // Taken as an array before any part is destroyed below.
                var mine = group.ToArray();
                var trimmed = group.Key.StartsWith(Prefix, StringComparison.Ordinal)
                    ? group.Key[Prefix.Length..] : group.Key;
                // Reuses the piece's cached mesh unless it is missing or has been destroyed.
                if (!Merged.TryGetValue((key, trimmed), out var merged) || merged == null)
                {
                    // Each part's mesh is brought into root-local space: part local-to-world, then
                    // world-to-root-local. The shell sits at the root's origin, so the merged mesh
                    // lands where the parts were.
                    var combine = mine.Select(r => new CombineInstance
                    {
                        mesh = r.GetComponent<MeshFilter>().sharedMesh,
                        transform = root.transform.worldToLocalMatrix * r.transform.localToWorldMatrix
                    }).ToArray();
                    merged = new Mesh
                    {
                        name = Prefix + key + " " + trimmed,
                        hideFlags = HideFlags.DontUnloadUnusedAsset
                    };
                    // Merges everything into one submesh, applies the matrices and carries no
                    // lightmap data.
                    merged.CombineMeshes(combine, true, true, false);
                    merged.RecalculateBounds();
                    Merged[(key, trimmed)] = merged;
                }
                var shell = new GameObject("Furnishing " + trimmed);
                shell.transform.SetParent(root.transform, false);
                shell.AddComponent<MeshFilter>().sharedMesh = merged;
                Renderer shared = shell.AddComponent<MeshRenderer>();
                // Every part in the group has the same material, so the first part's material and
                // shadow mode stand for all of them.
                shared.sharedMaterial = mine[0].sharedMaterial;
                shared.shadowCastingMode = mine[0].shadowCastingMode;
                shared.receiveShadows = true;
                // The originals are removed so the piece does not draw twice. This runs last, so
                // an earlier failure leaves the parts untouched.
                foreach (var part in mine)
                    UnityEngine.Object.DestroyImmediate(part.gameObject);
            }
            catch (Exception ex)
            {
                // Logs once and moves on to the next material group. The failing group keeps its
                // separate parts.
                QuietFailure.Once("Merging the parts of a home furnishing"
                                  + " (it keeps its separate parts)", ex);
            }
    }

    static Material Material(string key)
    {
        if (Materials.TryGetValue(key, out var cached) && cached != null) return cached;
        // Metal, chrome and brass count as finishes. Those, with ceramic, enamel and painted, take
        // a fixture donor and later have its maps cleared.
        var finish = key == "metal" || key == "chrome" || key == "brass";
        var masonry = finish || key == "ceramic" || key == "enamel" || key == "painted";
        // Teak copies the wood square table. Fabric keys other than "fabric linen" copy the bed.
        // Any other key has no registry donor.
        var donor = key == "teak" ? "woodsquaretable"
            : key.StartsWith("fabric", StringComparison.Ordinal) && key != "fabric linen"
            ? "bed" : "";
        // Sources are tried in this order: glass donor, fixture donor, then the first enabled
        // renderer with a material on the registry item's built model. Anything else gets null.
        var source = key == "glass" ? GlassDonor()
            : masonry ? FixtureDonor(finish)
            : donor.Length > 0
            ? S1Registry.GetItem(donor)?.TryCast<S1Buildables>()?.BuiltItem?
                .GetComponentsInChildren<MeshRenderer>(true)
                .FirstOrDefault(r => r.enabled && r.sharedMaterial != null)?.sharedMaterial
            : null;
        // The donor is copied so the changes below never touch the game's own material. Without a
        // donor a plain URP Lit material is made.
        var result = source != null ? UnityEngine.Object.Instantiate(source)
            : new Material(Shader.Find("Universal Render Pipeline/Lit"));
        // Merge groups parts by this name and strips the Prefix again.
        result.name = Prefix + key;

        // Donated fixtures carry baked maps of their own, and Instantiate shares those
        // textures with every other copy, so they are cleared.
        if (masonry) ClearFixtureMaps(result);

        if (key == "glass")
            Glass(result, source != null);
        else
        {
            // Keys not listed, such as tile and wood, stay white so their generated textures show
            // unchanged.
            var color = key == "teak" ? new Color(0.66f, 0.47f, 0.31f)
                : key == "fabric navy" ? new Color(0.17f, 0.25f, 0.43f)
                : key == "fabric linen" ? new Color(0.88f, 0.86f, 0.81f)
                : key == "cabinet" ? new Color(0.76f, 0.75f, 0.68f)
                : key == "painted" ? new Color(0.88f, 0.89f, 0.86f)
                : key == "worktop" ? new Color(0.20f, 0.21f, 0.22f)
                : key == "ceramic" ? new Color(0.91f, 0.92f, 0.90f)
                : key == "enamel" ? new Color(0.86f, 0.88f, 0.85f)
                : key == "metal" ? new Color(0.59f, 0.62f, 0.64f)
                : key == "chrome" ? new Color(0.80f, 0.82f, 0.84f)
                : key == "brass" ? new Color(0.78f, 0.61f, 0.33f)
                : key == "dark" ? new Color(0.12f, 0.15f, 0.16f)
                : key == "stone" ? new Color(0.49f, 0.51f, 0.50f)
                : key == "sandstone" ? new Color(0.68f, 0.65f, 0.59f)
                : key == "gravel" ? new Color(0.36f, 0.35f, 0.33f)
                : key == "mirror" ? new Color(0.59f, 0.73f, 0.78f)
                : key == "leaf" ? new Color(0.26f, 0.45f, 0.25f)
                : key == "flower" ? new Color(0.82f, 0.48f, 0.62f)
                : key == "flower yellow" ? new Color(0.93f, 0.78f, 0.25f)
                : key == "flower white" ? new Color(0.92f, 0.90f, 0.86f)
                : key == "soil" ? new Color(0.22f, 0.17f, 0.11f)
                : key == "water" ? new Color(0.22f, 0.44f, 0.50f)
                : Color.white;
            // URP Lit reads _BaseColor; other shaders fall back to the main color.
            if (result.HasProperty("_BaseColor"))
                result.SetColor("_BaseColor", color);
            else
                result.color = color;
            // Keys not listed here get a smoothness of 0.12.
            if (result.HasProperty("_Smoothness"))
                result.SetFloat("_Smoothness", key == "metal" ? 0.36f
                    : key == "chrome" ? 0.82f
                    : key == "brass" ? 0.55f
                    : key == "mirror" ? 0.80f
                    : key == "ceramic" ? 0.32f
                    : key == "enamel" ? 0.28f
                    : key == "painted" ? 0.42f
                    : key == "worktop" ? 0.50f
                    : key == "tile" ? 0.60f
                    : key == "wood" ? 0.22f
                    : key == "water" ? 0.75f
                    : key == "fabric linen" ? 0.05f : 0.12f);
            if (result.HasProperty("_Metallic"))
                result.SetFloat("_Metallic", key == "metal" ? 0.8f
                    : key == "chrome" || key == "brass" ? 1f
                    : key == "mirror" ? 0.75f : 0f);

            // Tiles and boards get a generated surface texture of their own.
            if (key == "tile")
                Textured(result, SurfaceTextures.Tiles(41), new(0.775f, 2.39f), 1f);
            if (key == "wood")
                Textured(result, SurfaceTextures.Wood(0.60f, 0.46f, 0.33f, 21,
                    false, 12), Vector2.one, 0.5f);
        }
        // Cached and marked DontDestroyOnLoad so it survives scene loads and is built only once.
        Materials[key] = result;
        UnityEngine.Object.DontDestroyOnLoad(result);
        return result;
    }

    /// <summary>A loaded lit material by name, else one from a built piece.</summary>
    static Material FixtureDonor(bool shiny)
    {
        // Looks first for any loaded URP Lit material named "Metal" or "White", including assets
        // not placed in a scene.
        var name = shiny ? "Metal" : "White";
        var fitted = Resources.FindObjectsOfTypeAll<Material>()
            .FirstOrDefault(m => IsLit(m) && HasName(m, name));
        if (fitted != null) return fitted;

        // Falls back to a named material on a built game item. It returns null if the item is
        // missing, is not buildable or has no such material.
        var unit = shiny ? "metalsquaretable" : "toilet";
        var mat = shiny ? "metal table main mat" : "toilet mat";
        var building = S1Registry.GetItem(unit)?
            .TryCast<S1Buildables>()?.BuiltItem;
        if (building == null) return null;
        // Searches every sub-material of every renderer, not only the first.
        return building.GetComponentsInChildren<MeshRenderer>(true)
            .SelectMany(r => r.sharedMaterials)
            .FirstOrDefault(m => IsLit(m) && HasName(m, mat));
    }

    /// <summary>
    /// Unity appends " (Instance)" to the names of per-renderer material copies, so both forms
    /// count.
    /// </summary>
    static bool HasName(Material m, string target)
        => m.name == target || m.name == target + " (Instance)";

    static bool IsLit(Material m)
        => m != null && m.shader != null
           && m.shader.name == "Universal Render Pipeline/Lit";

    static Material GlassDonor()
    {
        var mats = Resources.FindObjectsOfTypeAll<Material>()
            .Where(m => m != null && m.shader != null).ToArray();
        // Names are tried in order, so the first is preferred. The shader is not checked, which is
        // why Glass guards every property.
        foreach (var name in new[] { "window_glass_material", "Car_Glass" })
        {
            var hit = mats.FirstOrDefault(m => m.name == name
                                               || m.name == name + " (Instance)");
            if (hit != null) return hit;
        }
        return null;
    }

    /// <summary>Pale and clear.</summary>
    static void Glass(Material result, bool donor)
    {
        // Material caches the result, so this warns once per cached build.
        if (!donor)
            MelonLogger.Warning("Shower glass: the game's glass is unavailable; "
                                + "using a plain pale panel.");

        if (result.HasProperty("_Opacity"))
            result.SetFloat("_Opacity", 0.2f);
        if (result.HasProperty("_Smoothness"))
            result.SetFloat("_Smoothness", 0.92f);
        // Tinting and clearing maps only apply to URP Lit. With a donor the tint alpha is 0.23;
        // without one the panel stays opaque.
        if (result.shader.name == "Universal Render Pipeline/Lit")
        {
            result.color = new Color(0.65f, 0.80f, 0.86f, donor ? 0.23f : 1f);
            if (result.HasProperty("_BaseMap"))
                result.SetTexture("_BaseMap", null);
            if (result.HasProperty("_BumpMap"))
                result.SetTexture("_BumpMap", null);
            result.mainTexture = null;
        }
    }

    /// <summary>
    /// Donated fixtures carry baked maps of their own, and Instantiate shares those
    /// textures with every other copy. The maps and their keywords are cleared and the
    /// material is set to a plain opaque surface.
    /// </summary>
    static void ClearFixtureMaps(Material result)
    {
        void Set(string property, float value)
        {
            if (result.HasProperty(property)) result.SetFloat(property, value);
        }
        // Every slot the shader has is emptied and its tiling reset, so no baked map carries over
        // from the donor.
        foreach (var slot in new[]
        {
            "_BaseMap", "_MainTex", "_BumpMap", "_MetallicGlossMap", "_SpecGlossMap",
            "_OcclusionMap", "_ParallaxMap", "_DetailMask", "_DetailAlbedoMap",
            "_DetailNormalMap", "_EmissionMap"
        })
        {
            if (!result.HasProperty(slot)) continue;
            result.SetTexture(slot, null);
            result.SetTextureScale(slot, Vector2.one);
            result.SetTextureOffset(slot, Vector2.zero);
        }
        // Disables the shader variants that would sample removed maps, use specular mode or draw
        // as cutout or transparent.
        foreach (var keyword in new[]
        {
            "_NORMALMAP", "_METALLICSPECGLOSSMAP", "_SPECGLOSSMAP", "_OCCLUSIONMAP",
            "_PARALLAXMAP", "_DETAIL_MULX2", "_DETAIL_SCALED",
            "_SMOOTHNESS_TEXTURE_ALBEDO_CHANNEL_A", "_SPECULAR_SETUP",
            "_SPECULARHIGHLIGHTS_OFF", "_ENVIRONMENTREFLECTIONS_OFF", "_EMISSION",
            "_ALPHATEST_ON", "_ALPHAPREMULTIPLY_ON", "_ALPHAMODULATE_ON",
            "_SURFACE_TYPE_TRANSPARENT"
        })
            result.DisableKeyword(keyword);
        // URP Lit values: metallic workflow, opaque surface, One/Zero blending, depth writes on
        // and back-face culling. Set writes only properties the shader has.
        Set("_WorkflowMode", 1);
        Set("_SmoothnessTextureChannel", 0);
        Set("_Surface", 0);
        Set("_AlphaClip", 0);
        Set("_SrcBlend", 1);
        Set("_DstBlend", 0);
        Set("_SrcBlendAlpha", 1);
        Set("_DstBlendAlpha", 0);
        Set("_ZWrite", 1);
        Set("_Cull", 2);
        Set("_ReceiveShadows", 1);
        Set("_SpecularHighlights", 1);
        Set("_EnvironmentReflections", 1);
        Set("_BumpScale", 0);
        Set("_ClearCoatMask", 0);
        if (result.HasProperty("_EmissionColor"))
            result.SetColor("_EmissionColor", Color.black);
        result.SetOverrideTag("RenderType", "Opaque");
        // 2000 is the Geometry queue, where opaque objects draw.
        result.renderQueue = 2000;
    }

    /// <summary>Color and normal maps made from one generated image.</summary>
    static void Textured(Material result, SurfaceTextures.Image image, Vector2 scale,
        float bump)
    {
        // Set on mainTexture for shaders that read _MainTex, and on _BaseMap for URP.
        var color = Upload(image, false);
        result.mainTexture = color;
        result.mainTextureScale = scale;
        if (result.HasProperty("_BaseMap"))
        {
            result.SetTexture("_BaseMap", color);
            result.SetTextureScale("_BaseMap", scale);
        }
        // A normal map is added only when the shader has a slot for it. The keyword makes the
        // shader use it.
        if (result.HasProperty("_BumpMap"))
        {
            result.SetTexture("_BumpMap", Upload(image, true));
            result.SetTextureScale("_BumpMap", scale);
            result.SetFloat("_BumpScale", bump);
            result.EnableKeyword("_NORMALMAP");
        }
    }

    /// <summary>Uploaded with mipmaps, repeating and trilinear filtered.</summary>
    static Texture2D Upload(SurfaceTextures.Image image, bool normal)
    {
        // Mipmaps are on. Normal maps are stored linear, colour textures as sRGB.
        var texture = new Texture2D(image.Width, image.Height, TextureFormat.RGBA32,
            true, normal);
        texture.name = "BaseBuilder home surface";
        texture.wrapMode = TextureWrapMode.Repeat;
        texture.filterMode = FilterMode.Trilinear;
        texture.anisoLevel = 4;
        texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
        var data = normal ? image.Normal : image.Color;
        // One Color32 per pixel, read as 4 bytes each, so the image data must hold at least 4 ×
        // width × height bytes.
        var pixels = new Il2CppStructArray<Color32>(image.Width * image.Height);
        for (var i = 0; i < pixels.Length; i++)
        {
            var r = data[i * 4];
            var g = data[i * 4 + 1];
            var b = data[i * 4 + 2];
            if (!normal)
            {
                // Chroma held back so it does not stack onto the instance tint.
                var gray = 0.299f * r + 0.587f * g + 0.114f * b;
                r = (byte)Math.Clamp(gray + (r - gray) * 0.5f, 0, 255);
                g = (byte)Math.Clamp(gray + (g - gray) * 0.5f, 0, 255);
                b = (byte)Math.Clamp(gray + (b - gray) * 0.5f, 0, 255);
            }
            pixels[i] = new Color32(r, g, b, data[i * 4 + 3]);
        }
        texture.SetPixels32(pixels);
        // Rebuilds the mipmaps from the new pixels and uploads the texture to the GPU.
        texture.Apply(true);
        return texture;
    }
}
