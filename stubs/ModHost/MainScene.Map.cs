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
        TreeInstance Tree(float x, float z) => new() { position = new Vector3((x - terrain.transform.position.x) / data.size.x, 0, (z - terrain.transform.position.z) / data.size.z), widthScale = 1, heightScale = 1 };
        data.treeInstances = new[] { Tree(-4.5f, 23), Tree(-30, 50) };
        var positions = new Texture2D(2, 1, TextureFormat.RGBAFloat, false, true) { name = "TreeInstanceData_Pos" };
        // Each texel: where the tree stands (its middle, 3 m up), and its scale.
        positions.SetPixels(new[] { new Color(-5, 3, 20.5f, 3), new Color(-34, 3, 54, 3) });
        var trees = new GameObject("Tree instancing").AddComponent<InstancingManager>();
        trees.transform.SetParent(area, false);
        trees.BackedInstanceObjects.Add(new InstanceObjectData { Mesh = pine.GetComponent<MeshFilter>().sharedMesh, PositionData = positions });
    }

    // The town road's dead end behind the chapel, coming up from the south (clear of Big John's usual yard) to where the
    // hill road starts at (139, 11.67), and the hill's ground east of it; the sea south of the map; and the game's
    // materials, sprite and fonts.
    static void Town(Transform map)
    {
        var data = new TerrainData { heightmapResolution = 33, size = new Vector3(160, 50, 220) };
        var hill = new GameObject("Terrain (hill)");
        hill.transform.position = new Vector3(130, 0, -30);
        hill.AddComponent<Terrain>().terrainData = data;
        hill.AddComponent<TerrainCollider>().terrainData = data;

        Material Lit(string name) => new(Shader.Find("Universal Render Pipeline/Lit")) { name = name };
        var (road, walk, cap) = (Lit("straight road 10m mat"), Lit("Straightroad_10m_sidewalks"), Lit("road cap mat"));
        Lit("straight road 10m mat nolines");
        var roads = new GameObject("Roads").transform;
        roads.SetParent(map, false);
        // Each piece up to the dead end, its far end that many metres short of it: a carriageway 6 m wide between two 2 m sidewalks.
        foreach (var (name, end, length) in new[] { ("Road straight 10m (34)", 23f, 10f), ("Road straight 10m (35)", 13f, 10f),
            ("Road straight 10m (36)", 3f, 10f), ("Road Cap (4)", 0f, 3f) })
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
