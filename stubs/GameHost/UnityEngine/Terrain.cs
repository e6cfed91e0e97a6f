// Stand-in for Unity's terrains: terrain data keeps its size, heightmap, trees, layers and detail density layers.
using System;
using System.Collections.Generic;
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
        // Detail densities as [layer, z, x]; one array, so a copy of the data copies them too.
        private int[,,] _details = new int[0, 0, 0];

        public Vector3 size { get; set; } = new(1000, 600, 1000);
        public int heightmapResolution { get => _heights.GetLength(0); set => _heights = new float[Math.Max(value, 1), Math.Max(value, 1)]; }
        public int detailWidth => _details.GetLength(2);
        public int detailHeight => _details.GetLength(1);
        public Il2CppReferenceArray<TerrainLayer> terrainLayers { get; set; } = Array.Empty<TerrainLayer>();
        public Il2CppReferenceArray<TreePrototype> treePrototypes { get; set; } = Array.Empty<TreePrototype>();
        public Il2CppStructArray<TreeInstance> treeInstances { get => _trees; set => _trees = value?.ToArray() ?? Array.Empty<TreeInstance>(); }
        public int treeInstanceCount => _trees.Length;
        public void SetTreeInstances(TreeInstance[] instances, bool snapToHeightmap) => _trees = (TreeInstance[])instances.Clone();
        // Every detail layer becomes an empty grid detailResolution cells a side.
        public void SetDetailResolution(int detailResolution, int resolutionPerPatch) =>
            _details = new int[_details.GetLength(0), Math.Max(detailResolution, 0), Math.Max(detailResolution, 0)];

        // The layers with a non-zero density somewhere in the rectangle.
        public Il2CppStructArray<int> GetSupportedLayers(int xBase, int yBase, int totalWidth, int totalHeight)
        {
            int x0 = Math.Max(xBase, 0), z0 = Math.Max(yBase, 0);
            int x1 = Math.Min(xBase + totalWidth, detailWidth), z1 = Math.Min(yBase + totalHeight, detailHeight);
            var found = new List<int>();
            for (int layer = 0; layer < _details.GetLength(0); layer++)
            {
                bool any = false;
                for (int z = z0; z < z1 && !any; z++)
                    for (int x = x0; x < x1 && !any; x++) any = _details[layer, z, x] != 0;
                if (any) found.Add(layer);
            }
            return found.ToArray();
        }

        // The densities of one layer's rectangle, indexed [z, x].
        public int[,] GetDetailLayer(int xBase, int yBase, int width, int height, int layer)
        {
            var cells = new int[height, width];
            for (int z = 0; z < height; z++)
                for (int x = 0; x < width; x++) cells[z, x] = _details[layer, yBase + z, xBase + x];
            return cells;
        }

        public void SetDetailLayer(int xBase, int yBase, int layer, int[,] details) =>
            SetDetailLayer(xBase, yBase, details.GetLength(1), details.GetLength(0), layer, details);

        // Writes a [z, x] block of densities into a layer, adding layers up to it; cells off the grid are left out.
        internal void SetDetailLayer(int xBase, int yBase, int width, int height, int layer, int[,] details)
        {
            if (layer >= _details.GetLength(0))
            {
                var grown = new int[layer + 1, detailHeight, detailWidth];
                Array.Copy(_details, grown, _details.Length);
                _details = grown;
            }
            for (int z = 0; z < height; z++)
                for (int x = 0; x < width; x++)
                    if (xBase + x >= 0 && yBase + z >= 0 && xBase + x < detailWidth && yBase + z < detailHeight)
                        _details[layer, yBase + z, xBase + x] = details[z, x];
        }

        // Height in world units above the terrain's base at a heightmap sample.
        public float GetHeight(int x, int y)
        {
            int r = heightmapResolution - 1;
            return _heights[Math.Clamp(y, 0, r), Math.Clamp(x, 0, r)] * size.y;
        }

        // Writes a [z, x] block of heights (0..1 of the terrain's height) into the heightmap at (xBase, yBase).
        public void SetHeights(int xBase, int yBase, float[,] heights)
        {
            for (int y = 0; y < heights.GetLength(0); y++)
                for (int x = 0; x < heights.GetLength(1); x++) _heights[yBase + y, xBase + x] = Mathf.Clamp01(heights[y, x]);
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
