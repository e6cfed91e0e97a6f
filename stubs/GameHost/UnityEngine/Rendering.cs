// Stand-in for Unity's renderers, materials, shaders, textures, sprites, lights, cameras and render settings: values held, nothing drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Keeps rendering state as plain values. Material holds its properties, keywords and tags in
    /// dictionaries that the copy constructor duplicates, and Renderer makes its own copy the first
    /// time material is read. Texture2D stores a Color array: SetPixel, SetPixels, raw loads and
    /// ReadPixels write it, and GetPixel reads it with clamped coordinates. ReadPixels copies from
    /// RenderTexture.active, and Graphics.Blit scales one pixel array into another. Camera maps
    /// points and rays from its transform, field of view or orthographic size, and aspect.
    /// </summary>
    public enum RenderTextureFormat { ARGB32, RFloat = 14, R16 = 28 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum SpriteMeshType { FullRect, Tight }
    public enum LODFadeMode { None, CrossFade, SpeedTree }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }
    public enum TextureFormat { ARGB32 = 5, RGB24 = 3, RGBA32 = 4, RFloat = 18, RGBAFloat = 20, BGRA32 = 14 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum LightmapBakeType { Realtime = 4, Baked = 2, Mixed = 1 }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    [Flags] public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4 }

    public class Renderer : Component
    {
        private Material[] _materials = Array.Empty<Material>();
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; }
        public ReflectionProbeUsage reflectionProbeUsage { get; set; }
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public bool isPartOfStaticBatch => false;
        // The first submesh of this renderer in a static batch; nothing is batched here.
        public int subMeshStartIndex => 0;
        public Matrix4x4 localToWorldMatrix => transform?.localToWorldMatrix ?? Matrix4x4.identity;
        public Material sharedMaterial
        {
            get => _materials.FirstOrDefault();
            set { if (_materials.Length == 0) _materials = new[] { value }; else _materials[0] = value; }
        }
        public Il2CppReferenceArray<Material> sharedMaterials { get => _materials; set => _materials = value?.ToArray() ?? Array.Empty<Material>(); }
        // As in Unity, reading material gives this renderer its own copy of a shared material.
        public Material material
        {
            get
            {
                if (_materials.Length > 0 && _materials[0] != null && !_ownMaterial) { _materials[0] = new Material(_materials[0]); _ownMaterial = true; }
                return sharedMaterial;
            }
            set { sharedMaterial = value; _ownMaterial = true; }
        }
        private bool _ownMaterial;
        // The world box around the mesh this renderer shows, from its transform.
        public Bounds bounds
        {
            get
            {
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                var t = transform;
                if (mesh == null || t == null) return new Bounds(t?.position ?? Vector3.zero, Vector3.zero);
                return Physics.WorldBox(t.localToWorldMatrix, mesh.bounds.center, mesh.bounds.extents);
            }
        }
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        private Vector3[] _positions = Array.Empty<Vector3>();
        public int positionCount { get => _positions.Length; set => Array.Resize(ref _positions, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
        public Vector3 GetPosition(int index) => _positions[index];
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1;
        public float endWidth { get; set; } = 1;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
    }

    public sealed class Shader : Object
    {
        public bool isSupported => true;
        // A shader's property list comes from its compiled source, which does not exist here: it lists none.
        public int GetPropertyCount() => 0;
        public string GetPropertyName(int propertyIndex) => throw new ArgumentOutOfRangeException(nameof(propertyIndex));
        public ShaderPropertyType GetPropertyType(int propertyIndex) => throw new ArgumentOutOfRangeException(nameof(propertyIndex));
        private static readonly Dictionary<string, Shader> Known = new();
        // The engine's shaders: one shader object per name asked for.
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Unity gives null for a name that matches no shader, but here any non-empty name
            // makes and caches a new shader.
            if (!Known.TryGetValue(name, out var s) || s == null) Known[name] = s = new Shader { name = name, hideFlags = HideFlags.DontUnloadUnusedAsset };
            return s;
        }
    }

    public class Material : Object
    {
        private Dictionary<string, object> _props = new();
        private HashSet<string> _keywords = new();
        private Dictionary<string, string> _tags = new();
        private Material() { }
        public Material(Shader shader) => this.shader = shader;
        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueue = source.renderQueue; globalIlluminationFlags = source.globalIlluminationFlags;
            _props = new(source._props); _keywords = new(source._keywords); _tags = new(source._tags);
        }
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }
        // A property exists once it has been given a value (the shaders' own property lists are not known here).
        public bool HasProperty(string name) => _props.ContainsKey(name);
        private T Get<T>(string name) => _props.TryGetValue(name, out var v) && v is T t ? t : default;
        public void SetColor(string name, Color value) => _props[name] = value;
        public Color GetColor(string name) => Get<Color>(name);
        public void SetFloat(string name, float value) => _props[name] = value;
        public float GetFloat(string name) => Get<float>(name);
        public void SetInt(string name, int value) => _props[name] = (float)value;
        public int GetInt(string name) => (int)Get<float>(name);
        public void SetTexture(string name, Texture value) => _props[name] = value;
        public Texture GetTexture(string name) => Get<Texture>(name);
        public void SetTextureScale(string name, Vector2 value) => _props[name + "_ST"] = value;
        public void SetTextureOffset(string name, Vector2 value) => _props[name + "_Offset"] = value;
        public Vector2 GetTextureScale(string name) => _props.TryGetValue(name + "_ST", out var v) ? (Vector2)v : Vector2.one;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);
        public void SetOverrideTag(string tag, string value) => _tags[tag] = value;
        /// <summary>
        /// Only tags set through SetOverrideTag are found, and searchFallbacks is ignored. Unity
        /// also looks up the shader's own tags.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks) => _tags.TryGetValue(tag, out var v) ? v : "";
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
    }

    public sealed class Texture2D : Texture
    {
        private Color[] _pixels;
        private Texture2D() { }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            Resize(width, height);
            format = textureFormat;
        }
        internal void Resize(int w, int h) { base.width = w; base.height = h; _pixels = new Color[w * h]; }
        public override int width { get => base.width; set { } }
        public override int height { get => base.height; set { } }
        public TextureFormat format { get; private set; }
        public bool isReadable { get; private set; } = true;
        /// <summary>
        /// Out-of-range coordinates are always clamped here, whereas Unity clamps or repeats them
        /// according to wrapMode.
        /// </summary>
        public Color GetPixel(int x, int y) => _pixels[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) _pixels[y * width + x] = c; }
        public Il2CppStructArray<Color> GetPixels() => (Color[])_pixels.Clone();
        public Il2CppStructArray<Color32> GetPixels32() => _pixels.Select(c => (Color32)c).ToArray();
        public void SetPixels(Il2CppStructArray<Color> colors) => Fill(colors.ToArray());
        public void SetPixels32(Il2CppStructArray<Color32> colors) => Fill(colors.Select(c => (Color)c).ToArray());
        private void Fill(Color[] colors)
        {
            if (colors.Length != _pixels.Length) throw new ArgumentException($"{colors.Length} pixels given for a {width}x{height} texture");
            _pixels = colors;
        }
        public void Apply() { }
        /// <summary>
        /// This only clears isReadable. Unity then refuses CPU pixel access on the texture, while
        /// this stub still allows it.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) isReadable = false; }
        // Copies a block of the active render texture (empty where there is none).
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var rt = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y;
                    bool inside = rt != null && sx >= 0 && sy >= 0 && sx < rt.width && sy < rt.height;
                    SetPixel(destX + x, destY + y, inside ? rt.Pixels[sy * rt.width + sx] : Color.clear);
                }
        }

        // Raw texel data in this texture's format, as the GPU would take it.
        public void LoadRawTextureData(IntPtr data, int size)
        {
            var bytes = new byte[size];
            Marshal.Copy(data, bytes, 0, size);
            LoadRaw(bytes, 0);
        }
        public bool SetPixelDataImpl(IntPtr data, int mipLevel, int elementSize, int dataArraySize, int sourceDataStartIndex)
        {
            // Only the base level is held, so data for any other mip level is refused with false.
            // Unity writes that level of a mipmapped texture.
            if (mipLevel != 0) return false;
            var bytes = new byte[dataArraySize * elementSize];
            Marshal.Copy(data + sourceDataStartIndex * elementSize, bytes, 0, bytes.Length);
            return LoadRaw(bytes, 0);
        }
        private bool LoadRaw(byte[] b, int at)
        {
            int size = format switch { TextureFormat.RGB24 => 3, TextureFormat.RFloat => 4, TextureFormat.RGBAFloat => 16, _ => 4 };
            if (b.Length - at < _pixels.Length * size) throw new ArgumentException($"Not enough data for a {width}x{height} {format} texture");
            for (int i = 0; i < _pixels.Length; i++, at += size)
                _pixels[i] = format switch
                {
                    TextureFormat.RGB24 => new Color32(b[at], b[at + 1], b[at + 2], 255),
                    TextureFormat.ARGB32 => new Color32(b[at + 1], b[at + 2], b[at + 3], b[at]),
                    TextureFormat.RFloat => new Color(BitConverter.ToSingle(b, at), 0, 0, 1),
                    TextureFormat.RGBAFloat => new Color(BitConverter.ToSingle(b, at), BitConverter.ToSingle(b, at + 4), BitConverter.ToSingle(b, at + 8), BitConverter.ToSingle(b, at + 12)),
                    _ => new Color32(b[at], b[at + 1], b[at + 2], b[at + 3]),
                };
            return true;
        }
        internal Color[] Pixels => _pixels;
        internal void Load(int w, int h, Color[] pixels) { Resize(w, h); _pixels = pixels; }
    }

    // Its pixels change only by blits; cameras draw nothing into it.
    public sealed class RenderTexture : Texture
    {
        private RenderTexture() { }
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.ARGB32) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width; this.height = height; this.depth = depth; this.format = format;
            Pixels = new Color[width * height];
        }
        public int depth { get; set; }
        public RenderTextureFormat format { get; }
        internal Color[] Pixels;
        public static RenderTexture active { get; set; }
        public bool Create() => true;
        public void Release() { }
        /// <summary>
        /// Unity hands out pooled textures from GetTemporary, but here each call makes a new one.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) => new(width, height, depthBuffer);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) =>
            new(width, height, depthBuffer, format);
        public static void ReleaseTemporary(RenderTexture temp) => Destroy(temp);
    }

    public static class Graphics
    {
        // Copies the source's pixels into the target, scaled to its size (nearest texel).
        public static void Blit(Texture source, RenderTexture dest)
        {
            Color[] from = source is Texture2D t ? t.Pixels : (source as RenderTexture)?.Pixels;
            if (from == null || dest == null || source.width <= 0 || source.height <= 0) return;
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.Pixels[y * dest.width + x] = from[y * source.height / dest.height * source.width + x * source.width / dest.width];
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new() { texture = texture, rect = rect, pivot = Vector2.Scale(pivot, rect.size), pixelsPerUnit = pixelsPerUnit };
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            var s = Create(texture, rect, pivot, pixelsPerUnit);
            s.border = border;
            return s;
        }
    }

    public struct LOD
    {
        public LOD(float screenRelativeTransitionHeight, Il2CppReferenceArray<Renderer> renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight; this.renderers = renderers;
        }
        public float screenRelativeTransitionHeight { get; set; }
        public Il2CppReferenceArray<Renderer> renderers { get; set; }
    }

    public sealed class LODGroup : Component
    {
        private LOD[] _lods = Array.Empty<LOD>();
        public bool enabled { get; set; } = true;
        public int lodCount => _lods.Length;
        public LODFadeMode fadeMode { get; set; }
        // The level shown regardless of distance (-1: chosen by distance again).
        public int forcedLevel { get; private set; } = -1;
        public void ForceLOD(int index) => forcedLevel = index;
        public Il2CppReferenceArray<LOD> GetLODs() => _lods;
        public void SetLODs(Il2CppReferenceArray<LOD> lods) => _lods = lods.ToArray();
        public void RecalculateBounds() { }
    }

    public struct LightBakingOutput
    {
        public bool isBaked { get; set; }
        public LightmapBakeType lightmapBakeType { get; set; }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1;
        public float range { get; set; } = 10;
        public float spotAngle { get; set; } = 30;
        public float bounceIntensity { get; set; } = 1;
        public bool useColorTemperature { get; set; }
        public float colorTemperature { get; set; } = 6570;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1;
        public float shadowBias { get; set; } = 0.05f;
        public float shadowNormalBias { get; set; } = 0.4f;
        public float shadowNearPlane { get; set; } = 0.2f;
        public int cullingMask { get; set; } = -1;
        public LightmapBakeType lightmapBakeType { get; set; } = LightmapBakeType.Realtime;
        public LightRenderMode renderMode { get; set; }
        public LightBakingOutput bakingOutput { get; set; }
    }

    public sealed class Camera : Behaviour
    {
        /// <summary>
        /// Unity's main is the first enabled camera tagged "MainCamera". This stub ignores tags and
        /// takes the first enabled camera it finds.
        /// </summary>
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled);
        public static Il2CppReferenceArray<Camera> allCameras => FindObjectsOfType<Camera>().Where(c => c.enabled).ToArray();
        public float fieldOfView { get; set; } = 60;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }
        public int targetDisplay { get; set; }
        public RenderTexture targetTexture { get; set; }
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public float aspect => pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1;
        public void Render() { }

        // Viewport x, y in 0..1 across the view, z the distance in front of the camera.
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            var local = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            float h = orthographic ? orthographicSize : Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * local.z;
            if (Mathf.Abs(h) < 1e-12f) h = 1e-12f;
            return new Vector3(0.5f + local.x / (h * aspect) * 0.5f, 0.5f + local.y / h * 0.5f, local.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var v = WorldToViewportPoint(p);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }
        public Ray ViewportPointToRay(Vector3 v)
        {
            float h = orthographic ? orthographicSize : Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            var offset = new Vector3((v.x - 0.5f) * 2 * h * aspect, (v.y - 0.5f) * 2 * h, 0);
            return orthographic
                ? new Ray(transform.position + transform.rotation * offset, transform.forward)
                : new Ray(transform.position, transform.rotation * (offset + Vector3.forward));
        }
        public Ray ScreenPointToRay(Vector3 p) => ViewportPointToRay(new Vector3(p.x / Math.Max(1, pixelWidth), p.y / Math.Max(1, pixelHeight), 0));
    }

    public static class RenderSettings
    {
        public static Light sun { get; set; }
        public static bool fog { get; set; }
        public static AmbientMode ambientMode { get; set; }
        public static Color ambientSkyColor { get; set; }
        public static Color ambientEquatorColor { get; set; }
        public static Color ambientGroundColor { get; set; }
        public static float ambientIntensity { get; set; } = 1;
        public static DefaultReflectionMode defaultReflectionMode { get; set; }
    }

    public sealed class ReflectionProbe : Behaviour
    {
        public ReflectionProbeMode mode { get; set; }
        public ReflectionProbeRefreshMode refreshMode { get; set; }
        public ReflectionProbeTimeSlicingMode timeSlicingMode { get; set; }
        public ReflectionProbeClearFlags clearFlags { get; set; }
        public Color backgroundColor { get; set; }
        public Vector3 size { get; set; } = new(10, 10, 10);
        public Vector3 center { get; set; }
        public int resolution { get; set; } = 128;
        public float intensity { get; set; } = 1;
        public int importance { get; set; } = 1;
        public bool hdr { get; set; } = true;
        public int cullingMask { get; set; } = -1;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000;
        // Nothing is rendered; the returned id names the (never finished) render.
        public int RenderProbe() => ++_renders;
        private static int _renders;
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public sealed class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            isPlaying = false;
            if (withChildren) foreach (var p in GetComponentsInChildren<ParticleSystem>(true)) p.isPlaying = false;
        }
    }

    public sealed class AudioSource : Behaviour { }
}
