/*
 * Builds the materials, textures and box geometry for placed pieces. DesignMaterial caches one
 * material per finish key, making each through Plain, Painted, Drawn, Tinted or Lamp. All of these
 * except Tinted start from a lit-shader material that Finish tunes for smoothness and metalness,
 * and the generated images pass through Upload, which records every texture in _textures. AddBox
 * creates a cube under the scope's root and swaps in a cached per-size mesh whose UVs are in
 * metres, so Tile can state repeats in metres. It also strips colliders from non-solid parts and
 * adds nav-mesh obstacles to tall edge parts. The scope structs carry per-build settings by ref.
 */
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;

namespace BaseBuilder;

/// <summary>
/// Turns the placement grid into something you can walk into.
/// </summary>
internal sealed partial class BuildRenderer : IDisposable
{
    readonly Dictionary<(int, int, int), Patch> _patches = new();
    readonly Dictionary<nint, MeshData> _meshData = new();

    public readonly Dictionary<string, PieceView> Views = new();

    /// <summary>
    /// Materials made by Tinted are recorded here, in the same way that Upload records textures
    /// below.
    /// </summary>
    readonly List<Material> _materials = [];
    readonly List<Texture2D> _textures = [];

    /// <summary>
    /// DesignMaterial indexes this directly, so a style that has no entry throws
    /// KeyNotFoundException.
    /// </summary>
    readonly Dictionary<BuildStyle, Material> _styles = [];
    /// <summary>
    /// Keyed by exact box size, so every non-foundation box of one size shares a single mesh, while
    /// sizes that differ by any float amount each get their own copy.
    /// </summary>
    readonly Dictionary<Vector3, Mesh> _boxMeshes = [];
    readonly Dictionary<(PieceKind, BuildStyle), List<(Mesh Mesh, Material Material)>> _staticBodies = [];
    readonly Dictionary<(BuildStyle Style, float Depth, bool Pier), List<(Mesh Mesh, Material Material, string Name)>> _foundationBodies = [];
    readonly Dictionary<int, (GameObject Root, (BuildStyle Style, float Depth, bool Pier) Design)> _foundationRoots = [];

    readonly Dictionary<(PaintPattern, string), Material> _paintMaterials = [];
    readonly Dictionary<(PaintPattern, string), Texture2D> _paintTextures = [];
    readonly Dictionary<PaintPattern, Texture2D> _paintGrains = [];
    readonly Dictionary<Mesh, Mesh> _paintMeshes = [];
    readonly Dictionary<Mesh, Mesh> _originalMeshes = [];
    readonly Dictionary<Mesh, Mesh> _faceMeshes = [];
    public bool FurnishingEnabled { get; set; } = true;
    internal bool ShowPlacementGuides { get; set; } = true;
    readonly List<PieceView> _doorViews = [];
    bool _doorViewsDirty = true;

    readonly Dictionary<string, string> _ceilings = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<nint, PieceView> _gridViews = [];
    readonly Dictionary<nint, bool> _gridCollidersOn = [];
    int _gridViewCount = -1, _gridFrame = -1;

    readonly Dictionary<nint, GameObject> _keepVisible = new();
    int _keepViews = -1, _keepRevision = -1;
    (Renderer, bool)[] _ghostRenderers = Array.Empty<(Renderer, bool)>();

    readonly Dictionary<int, Mesh> _drivewayMeshes = [];

    readonly List<LineRenderer> _planLines = [];
    readonly HashSet<int> _planBad = [];
    string _planKey = "";

    readonly Dictionary<Color, Material> _guideMaterials = [];
    string _guideKey = "";

    /// <summary>
    /// Holds DesignMaterial's cache. Only body finishes use the style part of the key; every other
    /// finish is stored under the default style.
    /// </summary>
    readonly Dictionary<(PieceKind, BuildStyle, WallVariant, int), List<DesignPart>> _designs = [];
    readonly Dictionary<(WallMat, BuildStyle), Material> _designMaterials = [];

    internal static bool Batching { get; set; } = true;

    Material OriginalMaterial(MeshRenderer r, ref FinishScope scope)
    {
        // When no finish was recorded, the current shared material is stored and returned, so
        // later calls for the same renderer get that same material and the note is raised once.
        if (scope.view.OriginalMaterials.TryGetValue(r, out var m)) return m;
        BuilderMod.Instance?.NoteOnce($"unrecorded finish {scope.view.Data.Kind}", $"A {scope.view.Data.Kind} part had no recorded finish and keeps its current one: {r.name} ({r.sharedMaterial?.name})");
        return scope.view.OriginalMaterials[r] = r.sharedMaterial;
    }

    /// <summary>
    /// With no finish given, the piece's own paint pattern and paint colour are used; with a finish
    /// given, that pattern is paired with the passed colour. A Natural result falls back to the
    /// renderer's recorded original material, for example a null finish on a piece painted Natural.
    /// </summary>
    Material Finish(PaintPattern? finish, string colour, ref FinishScope scope, ref PartScope part)
        => (finish ?? scope.view.Data.Paint) != PaintPattern.Natural
            ? PaintMaterial(finish ?? scope.view.Data.Paint, finish.HasValue ? colour : scope.view.Data.PaintColor)
            : OriginalMaterial(part.renderer, ref scope);

    void AddBox(string name, Vector3 position, Vector3 size, Material? m, Transform? parent, ref BuildScope scope)
    {
        var b = GameObject.CreatePrimitive(PrimitiveType.Cube);
        b.name = name;
        // Passing false keeps the position and scale set below in the parent's local space rather
        // than in world space.
        b.transform.SetParent(parent ?? scope.root.transform, false);

        if (name == "Glass")
        {
            // When a layer named Glass or Player is absent, NameToLayer returns -1, so the layer
            // change is skipped and that name adds no bit to the mask.
            var g = LayerMask.NameToLayer("Glass");
            if (g >= 0) b.layer = g;
            var mask = 0;
            foreach (string n in new[] { "Player", "NPC" })
            {
                var i = LayerMask.NameToLayer(n);
                if (i >= 0) mask |= 1 << i;
            }
            var gc = b.GetComponent<Collider>();
            // The collider's include mask adds Player and NPC as layers it may contact, and the
            // priority of 1 decides in favour of this override when it conflicts with another
            // collider's layer override.
            gc.includeLayers = mask;
            gc.layerOverridePriority = 1;
        }

        b.transform.localPosition = position; b.transform.localScale = size;
        var mf = b.GetComponent<MeshFilter>();
        // Foundation boxes keep the primitive's built-in cube mesh with its default UVs; all other
        // kinds get the metre-mapped copy.
        if (scope.kind != PieceKind.Foundation)
        {
            if (!_boxMeshes.TryGetValue(size, out var cube))
            {
                // A copy is edited so that the built-in cube mesh, which every primitive cube
                // shares, keeps its original UVs.
                cube = UnityEngine.Object.Instantiate(mf.sharedMesh);
                cube.name = $"BaseBuilder slab {size}";
                cube.hideFlags = HideFlags.DontUnloadUnusedAsset;
                var v = cube.vertices;
                var n = cube.normals;
                var uv = new Vector2[v.Length];
                for (var i = 0; i < uv.Length; i++)
                {
                    // Each vertex is scaled to metres, then projected along the axis its normal
                    // faces. Halving the result makes a UV unit two metres, which Tile's factor of
                    // 2/width cancels out.
                    var p = Vector3.Scale(v[i], size);
                    var d = n[i];
                    uv[i] = Math.Abs(d.y) > 0.5f ? new Vector2(p.x, p.z) * 0.5f
                        : Math.Abs(d.x) > 0.5f ? new Vector2(p.z, p.y) * 0.5f : new Vector2(p.x, p.y) * 0.5f;
                }
                // Tangents are rebuilt because the UVs changed, and the normal maps from Drawn
                // depend on them.
                cube.uv = uv; cube.RecalculateTangents();
                _boxMeshes[size] = cube;
            }
            mf.sharedMesh = cube;
        }
        var mr = b.GetComponent<MeshRenderer>();
        mr.sharedMaterial = m ?? scope.material;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        mr.receiveShadows = true;

        if (!scope.solid)
        {
            var c = b.GetComponent<Collider>();
            // The collider is disabled first because Destroy only takes effect at the end of the
            // frame; without that step the box would still collide until then.
            c.enabled = false; UnityEngine.Object.Destroy(c);
        }

        if (name == "Siding board")
        {
            var c = b.GetComponent<Collider>();
            c.enabled = false; UnityEngine.Object.Destroy(c);
        }

        // Only solid edge parts taller than 0.5 m block the nav mesh, and siding, glass and door
        // stiles are excluded. A unit size centred at zero works because the obstacle's box is
        // scaled by the transform's localScale to match the part.
        if (scope.solid && Rules.IsEdge(new() { Kind = scope.kind }) && size.y > 0.5f && name != "Siding board" && name != "Glass" && name != "Door stile")
        {
            var o = b.AddComponent<UnityEngine.AI.NavMeshObstacle>();
            o.shape = UnityEngine.AI.NavMeshObstacleShape.Box;
            // With carveOnlyStationary off, the obstacle carves the nav mesh even while it moves.
            o.size = Vector3.one; o.center = Vector3.zero; o.carving = true; o.carveOnlyStationary = false;
        }

        // A solid timber wall that is not a design preview gets boards along both faces,
        // one every 25 cm with a small gap between them.
        if (scope.solid && !scope.design && scope.style == BuildStyle.Timber &&
            (name == "Wall panel" || name == "Left wall" || name == "Right wall" || name == "Lintel" || name == "Sill wall"))
        {
            // Worked example: a 3 m panel centred at y 1.5 spans 0 to 3, so k runs from 0 to 11.
            // Each board spans k*0.25+0.005 to (k+1)*0.25-0.005, giving 0.24 m boards with 1 cm
            // gaps: 12 per face and 24 in all.
            var bottom = position.y - size.y * 0.5f; var top = position.y + size.y * 0.5f;
            for (var face = -1; face <= 1; face += 2)
                for (var k = (int)Math.Floor(bottom / 0.25f); k * 0.25f < top; k++)
                {
                    var lo = Math.Max(bottom, k * 0.25f + 0.005f);
                    var hi = Math.Min(top, (k + 1) * 0.25f - 0.005f);
                    // This skips slivers at the ends. With a top of 2.752, for instance, k = 11
                    // gives lo = 2.755, which is above hi, so no board is made.
                    if (hi <= lo) continue;
                    // Boards sit 1 mm inside each z face and are parented to the scope root, where
                    // the wall's own position is expressed. Their name stops this branch from
                    // recursing again and gives them no collider. A null material falls back to
                    // scope.material.
                    AddBox("Siding board", new(position.x, (lo + hi) * 0.5f, position.z + face * (size.z * 0.5f - 0.001f)),
                        new(size.x, hi - lo, 0.014f), null, null, ref scope);
                }
        }
    }

    void AddFrame(ref BuildScope scope)
    {
        // Two 3 m uprights stand at x ±1.95, and the beam and skirting span the 3.9 m between
        // their outer edges, all at z = 2.
        for (var side = -1; side <= 1; side += 2)
            AddBox("Upright", new(side * 1.95f, 1.5f, 2f), new(0.10f, 3f, 0.34f), scope.framing, null, ref scope);
        AddBox("Top beam", new(0f, 2.95f, 2), new(3.9f, 0.1f, 0.34f), scope.framing, null, ref scope);
        if (Rules.IsDoor(new() { Kind = scope.kind }))
        {
            // Worked example: a Doorway is 1.6 m wide, so each rail is (3.9 - 1.6) / 2 = 1.15 m
            // long and centred at ±1.375, running from the opening's edge at 0.8 to the upright at
            // 1.95. Door kinds other than Doorway and DoubleDoor leave 0.2 m rails.
            var width = scope.kind == PieceKind.Doorway ? 1.6f : scope.kind == PieceKind.DoubleDoor ? 2.8f : 3.5f;
            var rail = (3.9f - width) * 0.5f;
            for (var side = -1; side <= 1; side += 2)
                AddBox("Skirting", new(side * (width * 0.5f + rail * 0.5f), 0.07f, 2), new(rail, 0.14f, 0.34f), scope.framing, null, ref scope);
            return;
        }
        AddBox("Skirting", new(0f, 0.07f, 2), new(3.9f, 0.14f, 0.34f), scope.framing, null, ref scope);
    }

    static Color Hex(string hex)
    {
        // The result of the parse is ignored, so the returned colour is whatever the out value
        // holds.
        ColorUtility.TryParseHtmlString("#" + hex, out var c);
        return c;
    }

    /// <summary>
    /// The Standard shader is the fallback when the URP Lit shader is not found; the null-forgiving
    /// mark suppresses the warning and adds no check.
    /// </summary>
    Shader LitShader => Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard")!;

    // A roughness of 0 is gloss and 1 is flat.
    Material Finish(Material m, float rough, float metal)
    {
        // Each property is set only when the shader has it, and the same material is returned so
        // calls can be chained.
        if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 1 - rough);
        if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metal);
        return m;
    }

    Material Plain(string name, string hex, float rough, float metal)
        => Finish(MakeMaterial(LitShader, "BaseBuilder " + name, Hex(hex)), rough, metal);

    Material Painted(string name, string hex, float rough, float metal)
    {
        var m = Plain(name, hex, rough, metal);
        // A single paint-grain texture is made on first use and then shared by every painted
        // material, tiled at 0.5 m.
        _paintGrain ??= Upload(SurfaceTextures.Paint(47), false);
        m.mainTexture = _paintGrain; if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", _paintGrain);
        Tile(m, 0.5f, 0.5f);
        return m;
    }

    /// <summary>A surface drawn as code. The texture is generated, so it costs no
    /// binary anywhere, and the normal map is derived from the same image.</summary>
    Material Drawn(string name, SurfaceTextures.Image image, float width, float height, float rough, float metal, string tint = "FFFFFF")
    {
        var m = Plain(name, tint, rough, metal);
        // The same image is uploaded twice: once muted as colour, and once as linear data for the
        // normal map when the shader has a bump slot. The tint multiplies the texture.
        var colour = Upload(image, false);
        m.mainTexture = colour;
        if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", colour);
        if (m.HasProperty("_BumpMap"))
        {
            m.SetTexture("_BumpMap", Upload(image, true));
            m.SetFloat("_BumpScale", 1f); m.EnableKeyword("_NORMALMAP");
        }
        Tile(m, width, height);
        return m;
    }

    /// <summary>Sets how many metres one repeat of the texture covers.</summary>
    /// <param name="width">Metres covered across the face.</param>
    /// <param name="height">Metres covered up it.</param>
    static void Tile(Material m, float width, float height)
    {
        // Worked example: a 2.4 m face has u values from -0.6 to 0.6 after AddBox's halving.
        // Tile(m, 1.2, 1.2) gives a scale of 1.667, which stretches that range to -1 to 1, so the
        // face shows two repeats.
        var scale = new Vector2(2f / width, 2f / height);
        m.mainTextureScale = scale;
        if (m.HasProperty("_BaseMap")) m.SetTextureScale("_BaseMap", scale);
    }

    /// <summary>A copy of a material with its colour scaled.</summary>
    Material Tinted(Material source, float factor)
    {
        // The copy keeps the source's alpha and shader. A factor above 1 can push channels past 1,
        // because nothing here clamps them.
        var m = new Material(source) { name = $"{source.name} tone {factor}", hideFlags = HideFlags.DontUnloadUnusedAsset };
        _materials.Add(m);
        var c = source.HasProperty("_BaseColor") ? source.GetColor("_BaseColor") : source.color;
        var scaled = new Color(c.r * factor, c.g * factor, c.b * factor, c.a);
        m.color = scaled;
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", scaled);
        return m;
    }

    /// <summary>A bulb glow standing in for a real spot behind a shade.</summary>
    Material Lamp()
    {
        var m = Plain("lamp", "FFF1D6", 0.3f, 0f);
        var glow = Hex("FFD59A");
        // Emission is turned on only when the shader exposes the emission colour, and it is set to
        // 90% of the warm glow colour.
        if (m.HasProperty("_EmissionColor")) { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", glow * 0.9f); }
        return m;
    }

    /// <summary>Uploads a generated image, muted so no colour jumps out of the set.</summary>
    Texture2D Upload(SurfaceTextures.Image image, bool normal, bool muted = true)
    {
        // Mipmaps are generated, and the linear flag follows the normal argument so normal data is
        // not colour-converted.
        var texture = new Texture2D(image.Width, image.Height, TextureFormat.RGBA32, true, normal)
        {
            name = "BaseBuilder drawn surface",
            wrapMode = TextureWrapMode.Repeat,
            filterMode = FilterMode.Trilinear,
            anisoLevel = 4,
            hideFlags = HideFlags.DontUnloadUnusedAsset,
        };
        var src = normal ? image.Normal : image.Color;
        var px = new Color32[image.Width * image.Height];
        for (var i = 0; i < px.Length; i++)
        {
            // The source is packed RGBA with four bytes per pixel, so it must hold at least
            // Width*Height*4 bytes.
            byte r = src[i * 4], g = src[i * 4 + 1], b = src[i * 4 + 2];
            if (!normal && muted)
            {
                // Saturation is halved toward luma. Worked example: (200, 100, 50) has a luma of
                // 124.2 and becomes (162, 112, 87). Alpha is copied unchanged, and normal maps are
                // never muted.
                var luma = 0.299f * r + 0.587f * g + 0.114f * b;
                r = (byte)Math.Clamp(luma + (r - luma) * 0.5f, 0, 255);
                g = (byte)Math.Clamp(luma + (g - luma) * 0.5f, 0, 255);
                b = (byte)Math.Clamp(luma + (b - luma) * 0.5f, 0, 255);
            }
            px[i] = new(r, g, b, src[i * 4 + 3]);
        }
        texture.SetPixels32(px);
        // Apply(true) uploads the pixels and rebuilds the mip levels from them.
        texture.Apply(true);
        _textures.Add(texture);
        return texture;
    }

    /// <summary>The reusable finishes, made once and cached. The timber ones carry a
    /// pattern of their own rather than flat colour.</summary>
    Material DesignMaterial(WallMat mat, BuildStyle style)
    {
        // Body variants vary with the style, so concrete and timber bodies differ; every other
        // finish is shared across styles.
        var key = (mat, mat is WallMat.Body or WallMat.BodyLight or WallMat.BodyDark ? style : default);
        if (_designMaterials.TryGetValue(key, out var cached)) return cached;
        // BodyLight and BodyDark fetch the cached Body for the style and tint that copy. Concrete
        // bodies get a drawn board-marked texture, other styles reuse _styles, and any unlisted
        // finish becomes the lamp glow.
        var m = mat switch
        {
            WallMat.Body => style == BuildStyle.Concrete
                ? Drawn("board-marked concrete", SurfaceTextures.BoardConcrete(0.57f, 0.56f, 0.53f, 29), 1.2f, 1.2f, 0.9f, 0f)
                : _styles[style],
            WallMat.BodyLight => Tinted(DesignMaterial(WallMat.Body, style), 1.08f),
            WallMat.BodyDark => Tinted(DesignMaterial(WallMat.Body, style), 0.9f),
            WallMat.Trim => _timberTrim,
            WallMat.SmoothConcrete => _styles[BuildStyle.Concrete],
            WallMat.Glass => _glass,
            WallMat.Stone => Drawn("stone", SurfaceTextures.Stone(0.74f, 0.7f, 0.62f, 27), 1f, 1f, 0.82f, 0f),
            WallMat.EngBrick => Drawn("engineering brick", SurfaceTextures.Brick(23,
                new (float, float, float)[] { (0.25f, 0.19f, 0.2f), (0.21f, 0.17f, 0.18f), (0.29f, 0.22f, 0.22f), (0.23f, 0.2f, 0.22f) },
                (0.48f, 0.47f, 0.45f)), 1.8f, 0.9f, 0.7f, 0f),
            WallMat.Soldier => Drawn("soldier brick", SurfaceTextures.Soldier(25,
                new (float, float, float)[] { (0.57f, 0.27f, 0.2f), (0.5f, 0.24f, 0.18f), (0.61f, 0.31f, 0.22f), (0.46f, 0.22f, 0.18f), (0.54f, 0.29f, 0.23f) },
                (0.72f, 0.69f, 0.63f)), 0.9f, 0.225f, 0.92f, 0f),
            WallMat.Shingle => Drawn("cedar shingles", SurfaceTextures.Shingle(39), 1.2f, 1.2f, 0.85f, 0f),
            WallMat.WoodV => Drawn("upright boards", SurfaceTextures.Wood(0.66f, 0.49f, 0.33f, 11, true, 14), 0.5f, 2f, 0.72f, 0f),
            WallMat.OakV => Drawn("oak door", SurfaceTextures.Wood(0.62f, 0.52f, 0.41f, 13, true, 18), 0.5f, 2f, 0.55f, 0f),
            WallMat.Oak => Drawn("oak", SurfaceTextures.Wood(0.6f, 0.5f, 0.4f, 15, false, 18), 2f, 0.5f, 0.55f, 0f),
            WallMat.Cedar => Drawn("cedar", SurfaceTextures.Wood(0.64f, 0.39f, 0.23f, 17, false, 16), 2f, 0.5f, 0.7f, 0f),
            WallMat.Sheet => Drawn("sheet steel", SurfaceTextures.Sheet(37), 1f, 1f, 0.42f, 0.35f, "A3ADB2"),
            WallMat.SheetDark => Drawn("dark sheet steel", SurfaceTextures.Sheet(37), 1f, 1f, 0.45f, 0.35f, "3D4347"),
            WallMat.Liner => Drawn("liner panel", SurfaceTextures.Sheet(37), 1f, 1f, 0.6f, 0.1f, "DCDFDD"),
            WallMat.Galv => Drawn("galvanised steel", SurfaceTextures.Sheet(37), 1f, 1f, 0.36f, 0.55f, "BCC2C4"),
            WallMat.Charcoal => Painted("charcoal", "363435", 0.38f, 0.45f),
            WallMat.TrimDark => Painted("dark trim", "2C3033", 0.45f, 0.35f),
            WallMat.Cream => Painted("cream", "F2EFDF", 0.45f, 0f),
            WallMat.Slate => Painted("slate", "303B46", 0.42f, 0.25f),
            WallMat.Vent => Plain("vent", "121314", 0.95f, 0f),
            WallMat.Bronze => Plain("bronze", "5B4632", 0.38f, 0.85f),
            WallMat.Brass => Plain("brass", "C79B55", 0.26f, 1f),
            WallMat.Stainless => Plain("stainless steel", "C8CCCE", 0.22f, 1f),
            WallMat.Iron => Plain("iron", "1E1E1E", 0.5f, 0.6f),
            WallMat.SteelDark => Plain("dark steel", "26292B", 0.35f, 0.8f),
            WallMat.White => Painted("white paint", "EFEDE6", 0.5f, 0f),
            WallMat.Terra => Plain("terracotta", "9E5236", 0.7f, 0f),
            WallMat.RoofShingleU => Drawn("roof shingles across", SurfaceTextures.RoofShingles(51, true), 1.4f, 1.4f, 0.86f, 0f),
            WallMat.RoofShingleV => Drawn("roof shingles", SurfaceTextures.RoofShingles(51, false), 1.4f, 1.4f, 0.86f, 0f),
            WallMat.ClayU => Drawn("clay tiles across", SurfaceTextures.ClayTiles(53, true), 1.6f, 2f, 0.7f, 0f),
            WallMat.ClayV => Drawn("clay tiles", SurfaceTextures.ClayTiles(53, false), 2f, 1.6f, 0.7f, 0f),
            WallMat.Zinc => Drawn("standing seam zinc", SurfaceTextures.Sheet(37), 1f, 1f, 0.42f, 0.55f, "4C5357"),
            WallMat.ZincSeam => Plain("zinc seam", "5A6267", 0.38f, 0.65f),
            WallMat.CorrU => Drawn("corrugated roof", SurfaceTextures.Corrugated((0.7f, 0.73f, 0.75f), 55, false), 0.76f, 0.76f, 0.4f, 0.55f),
            WallMat.CorrV => Drawn("corrugated roof across", SurfaceTextures.Corrugated((0.7f, 0.73f, 0.75f), 55, true), 0.76f, 0.76f, 0.4f, 0.55f),
            WallMat.Felt => Drawn("roofing felt", SurfaceTextures.Felt(57), 2f, 2f, 0.92f, 0f),
            WallMat.Gravel => Drawn("roof gravel", SurfaceTextures.Gravel(59), 0.8f, 0.8f, 0.95f, 0f),
            WallMat.Herringbone => Drawn("herringbone brick", SurfaceTextures.Herringbone(61,
                new (float, float, float)[] { (0.58f, 0.28f, 0.2f), (0.52f, 0.25f, 0.18f), (0.62f, 0.32f, 0.23f), (0.48f, 0.23f, 0.18f), (0.56f, 0.3f, 0.24f), (0.64f, 0.37f, 0.28f) },
                (0.7f, 0.67f, 0.61f)), 1.6f, 1.6f, 0.9f, 0f),
            WallMat.TreadPlate => Drawn("tread plate", SurfaceTextures.TreadPlate(63), 0.6f, 0.6f, 0.38f, 0.75f),
            WallMat.Polished => Drawn("polished concrete", SurfaceTextures.Polished((0.72f, 0.71f, 0.68f), 65), 4f, 4f, 0.32f, 0f),
            WallMat.FloorOak => Drawn("oak floorboards", SurfaceTextures.Planks((0.72f, 0.55f, 0.37f), 67), 2.4f, 1.6f, 0.55f, 0f),
            _ => Lamp(),
        };
        // The recursive Body lookup for the light and dark tints has already cached Body under its
        // own key before this line stores the tinted result.
        _designMaterials[key] = m;
        return m;
    }

    /// <summary>
    /// Carries the piece view whose recorded original materials and paint settings the Finish
    /// overload consults.
    /// </summary>
    struct FinishScope
    {
        public PieceView view;
    }

    struct PartScope
    {
        public MeshRenderer renderer;
    }

    /// <summary>
    /// Carries per-build settings for AddBox. The solid flag controls colliders, nav-mesh obstacles
    /// and siding; design marks previews that skip siding; material is the default box finish, and
    /// framing is used for frame members.
    /// </summary>
    struct BuildScope
    {
        public GameObject root;
        public PieceKind kind;
        public Material material;
        public Material framing;
        public bool solid;
        public bool design;
        public BuildStyle style;
    }
}
