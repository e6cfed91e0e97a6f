// Stand-in for the game's Main scene map: its wild ground (grass, terrain and instanced trees), the town road's dead end
// and the hill behind it, the sea, and the materials, sprite and fonts the mod looks up by name.
using Il2CppScheduleOne.Instancing;
using Il2CppScheduleOne.Map;
using Il2CppTMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ModHost;

public static partial class MainScene
{
    // Grass over the whole ground in 1 m cells, two pines among the terrain's trees and two drawn by the tree instancing.
    static void Wilds(Terrain terrain, Transform area)
    {
        var data = terrain.terrainData;
        int cells = (int)data.size.x;
        data.SetDetailResolution(cells, 8);
        var grass = new int[cells, cells];
        for (int z = 0; z < cells; z++) for (int x = 0; x < cells; x++) grass[z, x] = 2;
        data.SetDetailLayer(0, 0, 0, grass);
        // The pine as the terrain and the instancing draw it: a trunk 6 m tall, off the map.
        var pine = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        Object.DestroyImmediate(pine.GetComponent<Collider>());
        (pine.name, pine.transform.localScale) = ("Pine", new Vector3(0.8f, 3, 0.8f));
        var prefabs = new GameObject("Map prefabs");
        prefabs.SetActive(false);
        Object.DontDestroyOnLoad(prefabs);
        Kept.Add(prefabs);
        pine.transform.SetParent(prefabs.transform, false);
        data.treePrototypes = new[] { new TreePrototype { prefab = pine } };
        // Each standing on the ground at y 0.
        var at = terrain.transform.position;
        TreeInstance Tree(float x, float z) => new() { position = new Vector3((x - at.x) / data.size.x, -at.y / data.size.y, (z - at.z) / data.size.z), widthScale = 1, heightScale = 1 };
        data.treeInstances = new[] { Tree(-4.5f, 23), Tree(-30, 50) };
        var positions = new Texture2D(2, 1, TextureFormat.RGBAFloat, false, true) { name = "TreeInstanceData_Pos" };
        // Each texel: where the tree stands (its middle, 3 m up), and its scale.
        positions.SetPixels(new[] { new Color(-5, 3, 20.5f, 3), new Color(-34, 3, 54, 3) });
        var trees = new GameObject("Tree instancing").AddComponent<InstancingManager>();
        trees.transform.SetParent(area, false);
        trees.BackedInstanceObjects.Add(new InstanceObjectData { Mesh = pine.GetComponent<MeshFilter>().sharedMesh, PositionData = positions });
    }

    // A terrain with its base at `at` (below y 0, so its ground can be dug), a height sample about every 1.7 m, and the
    // ground at each world point (x, z) `height` m above y 0. A base 16 m down in a 64 m height keeps flat ground at exactly 0.
    static GameObject Land(string name, Vector3 at, Vector3 size, Func<float, float, float> height)
    {
        const int samples = 129;
        var data = new TerrainData { heightmapResolution = samples, size = size };
        var heights = new float[samples, samples];
        for (int z = 0; z < samples; z++)
            for (int x = 0; x < samples; x++)
                heights[z, x] = (height(at.x + size.x * x / (samples - 1), at.z + size.z * z / (samples - 1)) - at.y) / size.y;
        data.SetHeights(0, 0, heights);
        var land = new GameObject(name);
        land.transform.position = at;
        land.AddComponent<Terrain>().terrainData = data;
        land.AddComponent<TerrainCollider>().terrainData = data;
        return land;
    }

    // The town road behind the chapel, coming up from the south (clear of Big John's usual yard) past where the hill road
    // starts at (139, 11.67) to its dead end 27 m on, and the hill's ground around it, rising behind the dead end; the sea
    // south of the map; and the game's materials, sprite and fonts.
    static void Town(Transform map)
    {
        // The hill: level with the town road and its dead end, then rising 12 m in 100 north of z 40.
        Land("Terrain (hill)", new Vector3(130, -16, -30), new Vector3(160, 64, 220), (_, z) => Math.Max(0, (z - 40) * 0.12f));

        Material Lit(string name) => new(Shader.Find("Universal Render Pipeline/Lit")) { name = name };
        var (road, walk, cap) = (Lit("straight road 10m mat"), Lit("Straightroad_10m_sidewalks"), Lit("road cap mat"));
        Lit("straight road 10m mat nolines");
        var roads = new GameObject("Roads").transform;
        roads.SetParent(map, false);
        // Each piece, its far end that many metres short of where the hill road starts (past it where negative): a carriageway
        // 6 m wide between two 2 m sidewalks. The town road goes on 4 m past the start; the dead end's pieces continue it north.
        foreach (var (name, end, length) in new[] { ("Road straight 10m (31)", 26f, 10f), ("Road straight 10m (32)", 16f, 10f),
            ("Road straight 10m (33)", 6f, 10f), ("Road straight 10m (34)", -4f, 10f), ("Road straight 10m (35)", -14f, 10f),
            ("Road straight 10m (36)", -24f, 10f), ("Road Cap (4)", -27f, 3f) })
        {
            var piece = new GameObject(name);
            piece.transform.SetParent(roads, false);
            piece.transform.position = new Vector3(139, 0, 11.67f - end - length / 2);
            var mesh = new Mesh { vertices = new Vector3[] { new(-3, 0.05f, -length / 2), new(3, 0.05f, -length / 2), new(3, 0.05f, length / 2), new(-3, 0.05f, length / 2),
                new(-5, 0.05f, -length / 2), new(5, 0.05f, -length / 2), new(5, 0.05f, length / 2), new(-5, 0.05f, length / 2) } };
            mesh.SetTriangles(new[] { 0, 2, 1, 0, 3, 2 }, 0);
            mesh.SetTriangles(new[] { 4, 7, 0, 0, 7, 3, 1, 2, 5, 5, 2, 6 }, 1);
            mesh.RecalculateBounds();
            piece.AddComponent<MeshFilter>().sharedMesh = mesh;
            piece.AddComponent<MeshRenderer>().sharedMaterials = new[] { name.StartsWith("Road Cap") ? cap : road, walk };
            piece.AddComponent<MeshCollider>().sharedMesh = mesh;
        }

        // The sea along the map's south shore, its surface at 0 m.
        var sea = new GameObject("Ocean");
        sea.transform.position = new Vector3(0, 0, -200);
        sea.AddComponent<WaterCollider>();
        var water = sea.AddComponent<BoxCollider>();
        (water.size, water.isTrigger) = (new Vector3(600, 10, 200), true);

        foreach (var name in new[] { "wood light brown", "wood brown", "brick brick colored", "concrete light beige", "alum sheet grey",
            "alum sheet very dark grey", "window_glass_material", "Metal", "White" }) Lit(name);
        for (int slot = 1; slot <= 3; slot++) Lit("Loading dock decal mat " + slot).SetTexture("_Base_Map", new Texture2D(64, 64) { name = "Loading dock decal " + slot });
        Sprite.Create(new Texture2D(256, 256), new Rect(0, 0, 256, 256), new Vector2(0.5f, 0.5f), 100, 0, SpriteMeshType.FullRect, new Vector4(10, 10, 10, 10)).name = "Rect_Rounded_10PX_256";
        foreach (var name in new[] { "OpenSans-BoldItalic SDF", "OpenSans-Bold SDF", "OpenSans-SemiBold SDF" })
        {
            var font = ScriptableObject.CreateInstance<TMP_FontAsset>();
            (font.name, font.material) = (name, new Material(Shader.Find("TextMeshPro/Distance Field")) { name = name + " Material" });
        }
    }
}
