// Stand-in for Unity's terrains: terrain data keeps its size, heightmap, trees and layers.
using System;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum TerrainHeightmapSyncControl { None, HeightOnly, HeightAndLod }

    public struct RectInt
    {
        public RectInt(int x, int y, int width, int height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public int x { get; set; }
        public int y { get; set; }
        public int width { get; set; }
        public int height { get; set; }
    }

    public struct TreeInstance
    {
        public Vector3 position { get; set; }
        public float widthScale { get; set; }
        public float heightScale { get; set; }
        public float rotation { get; set; }
        public Color32 color { get; set; }
        public Color32 lightmapColor { get; set; }
        public int prototypeIndex { get; set; }
    }

    public sealed class TreePrototype
    {
        public GameObject prefab { get; set; }
    }

    public sealed class TerrainLayer : Object
    {
        public Texture2D diffuseTexture { get; set; }
        public Vector2 tileSize { get; set; } = new(15, 15);
        public Vector4 diffuseRemapMax { get; set; } = new(1, 1, 1, 1);
    }

    public sealed class TerrainData : Object
    {
        // A full-height texel of a heightmap render texture holds this value.
        private const float TexelFullHeight = 32766f / 65535f;
        private float[,] _heights = new float[33, 33];
        private TreeInstance[] _trees = Array.Empty<TreeInstance>();

        public Vector3 size { get; set; } = new(1000, 600, 1000);
        public int heightmapResolution { get => _heights.GetLength(0); set => _heights = new float[Math.Max(value, 1), Math.Max(value, 1)]; }
        public int detailWidth => 0;
        public int detailHeight => 0;
        public Il2CppReferenceArray<TerrainLayer> terrainLayers { get; set; } = Array.Empty<TerrainLayer>();
        public Il2CppReferenceArray<TreePrototype> treePrototypes { get; set; } = Array.Empty<TreePrototype>();
        public Il2CppStructArray<TreeInstance> treeInstances { get => _trees; set => _trees = value?.ToArray() ?? Array.Empty<TreeInstance>(); }
        public int treeInstanceCount => _trees.Length;
        public void SetTreeInstances(TreeInstance[] instances, bool snapToHeightmap) => _trees = (TreeInstance[])instances.Clone();
        // No detail resolution is set, so no detail layer has cells anywhere.
        public Il2CppStructArray<int> GetSupportedLayers(int xBase, int yBase, int totalWidth, int totalHeight) => Array.Empty<int>();

        // Height in world units above the terrain's base at a heightmap sample.
        public float GetHeight(int x, int y)
        {
            int r = heightmapResolution - 1;
            return _heights[Math.Clamp(y, 0, r), Math.Clamp(x, 0, r)] * size.y;
        }

        // Bilinear height at normalised coordinates (0..1 across the terrain).
        public float GetInterpolatedHeight(float x, float y)
        {
            int r = heightmapResolution - 1;
            float fx = Mathf.Clamp01(x) * r, fy = Mathf.Clamp01(y) * r;
            int x0 = Math.Min((int)fx, r - 1 < 0 ? 0 : r - 1), y0 = Math.Min((int)fy, r - 1 < 0 ? 0 : r - 1);
            int x1 = Math.Min(x0 + 1, r), y1 = Math.Min(y0 + 1, r);
            float tx = fx - x0, ty = fy - y0;
            float a = Mathf.Lerp(_heights[y0, x0], _heights[y0, x1], tx), b = Mathf.Lerp(_heights[y1, x0], _heights[y1, x1], tx);
            return Mathf.Lerp(a, b, ty) * size.y;
        }

        // Writes the red channel of a block of the active render texture into the heightmap at dest.
        public void CopyActiveRenderTextureToHeightmap(RectInt sourceRect, Vector2Int dest, TerrainHeightmapSyncControl syncControl)
        {
            var rt = RenderTexture.active ?? throw new InvalidOperationException("No active render texture");
            int r = heightmapResolution;
            for (int y = 0; y < sourceRect.height; y++)
                for (int x = 0; x < sourceRect.width; x++)
                {
                    int sx = sourceRect.x + x, sy = sourceRect.y + y, hx = dest.x + x, hy = dest.y + y;
                    if (sx < 0 || sy < 0 || sx >= rt.width || sy >= rt.height || hx < 0 || hy < 0 || hx >= r || hy >= r) continue;
                    _heights[hy, hx] = Mathf.Clamp01(rt.Pixels[sy * rt.width + sx].r / TexelFullHeight);
                }
        }

        // Level-of-detail data is not kept, so there is nothing to bring in line.
        public void SyncHeightmap() { }
    }

    public sealed class Terrain : Behaviour
    {
        public TerrainData terrainData { get; set; }
        public static Il2CppReferenceArray<Terrain> activeTerrains => FindObjectsOfType<Terrain>().Where(t => t.enabled).ToArray();
        public static RenderTextureFormat heightmapRenderTextureFormat => RenderTextureFormat.R16;
        // The terrain's height under a world point, above the terrain's own position.
        public float SampleHeight(Vector3 worldPosition)
        {
            if (terrainData == null) return 0;
            var p = worldPosition - transform.position;
            return terrainData.GetInterpolatedHeight(p.x / terrainData.size.x, p.z / terrainData.size.z);
        }
    }

    public sealed class TerrainCollider : Collider
    {
        public TerrainData terrainData { get; set; }
        internal override (Vector3, Vector3) LocalBox() => terrainData == null ? base.LocalBox() : (terrainData.size * 0.5f, terrainData.size * 0.5f);
    }
}
