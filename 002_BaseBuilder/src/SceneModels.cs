#nullable enable
using UnityEngine;

namespace BaseBuilder;

/// <summary>
/// Look-only copies of scene and prefab models: the meshes and materials of the renderers, placed
/// as they sit under their source, without colliders, scripts or network parts. Used for showroom
/// displays, table-top and sink measuring, save-station props and cached furniture models.
/// </summary>
internal static class SceneModels
{
    /// <summary>
    /// A copy of every enabled mesh renderer under <paramref name="source"/> (or only
    /// <paramref name="only"/>), in the source's own frame, at the origin. Null when nothing has a mesh.
    /// </summary>
    internal static GameObject? Copy(Transform source, MeshRenderer? only)
    {
        var renderers = only != null ? new[] { only }
            : source.GetComponentsInChildren<MeshRenderer>(true).Where(r => r.enabled).ToArray();
        GameObject? root = null;
        foreach (var renderer in renderers)
        {
            var mesh = renderer.GetComponent<MeshFilter>()?.sharedMesh;
            if (mesh == null) continue;
            root ??= new GameObject(source.name + " copy");
            var part = new GameObject(renderer.name);
            part.transform.SetParent(root.transform, false);
            // Placement relative to the source, so the copy keeps the model's own axes.
            part.transform.localPosition = source.InverseTransformPoint(renderer.transform.position);
            part.transform.localRotation = Quaternion.Inverse(source.rotation) * renderer.transform.rotation;
            var scale = source.lossyScale;
            var own = renderer.transform.lossyScale;
            part.transform.localScale = new Vector3(own.x / scale.x, own.y / scale.y, own.z / scale.z);
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            var copy = part.AddComponent<MeshRenderer>();
            copy.sharedMaterials = renderer.sharedMaterials;
            copy.shadowCastingMode = renderer.shadowCastingMode;
        }
        return root;
    }

    /// <summary>Adds one mesh as a part at the model's origin.</summary>
    internal static void AddPart(GameObject model, string name, Mesh mesh, Material material)
    {
        var part = new GameObject(name);
        part.transform.SetParent(model.transform, false);
        part.AddComponent<MeshFilter>().sharedMesh = mesh;
        part.AddComponent<MeshRenderer>().sharedMaterial = material;
    }

    /// <summary>Destroys a copy, and the meshes built for it (named "furniture mesh"); shared game meshes stay.</summary>
    internal static void DestroyCopy(GameObject copy)
    {
        if (copy == null) return;
        foreach (var filter in copy.GetComponentsInChildren<MeshFilter>(true))
            if (filter.sharedMesh != null && filter.sharedMesh.name.Contains("furniture mesh")) UnityEngine.Object.Destroy(filter.sharedMesh);
        copy.SetActive(false);
        UnityEngine.Object.Destroy(copy);
    }

    /// <summary>The box around every mesh under <paramref name="root"/>, in the root's own frame.</summary>
    internal static Bounds LocalBounds(GameObject root)
    {
        Bounds? total = null;
        foreach (var filter in root.GetComponentsInChildren<MeshFilter>(true))
        {
            var mesh = filter.sharedMesh;
            if (mesh == null) continue;
            var box = mesh.bounds;
            for (int c = 0; c < 8; c++)
            {
                var corner = box.center + Vector3.Scale(box.extents, new Vector3((c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1 : 1));
                var p = root.transform.InverseTransformPoint(filter.transform.TransformPoint(corner));
                if (total is Bounds b) { b.Encapsulate(p); total = b; }
                else total = new Bounds(p, Vector3.zero);
            }
        }
        return total ?? new Bounds(Vector3.zero, Vector3.zero);
    }

    /// <summary>
    /// The height, in <paramref name="frame"/>'s axes, of the highest upward-facing surface that holds
    /// at least a tenth of all upward-facing area; null when no readable mesh faces up.
    /// </summary>
    internal static float? TopSurface(GameObject model, Transform frame)
    {
        // Upward area by height in centimetres.
        var area = new SortedDictionary<int, float>();
        float total = 0f;
        foreach (var filter in model.GetComponentsInChildren<MeshFilter>(true))
        {
            var mesh = filter.sharedMesh;
            if (mesh == null || !mesh.isReadable) continue;
            var vertices = new List<Vector3>();
            foreach (Vector3 v in mesh.vertices) vertices.Add(frame.InverseTransformPoint(filter.transform.TransformPoint(v)));
            var triangles = mesh.triangles;
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                Vector3 a = vertices[triangles[i]], b = vertices[triangles[i + 1]], c = vertices[triangles[i + 2]];
                var cross = Vector3.Cross(b - a, c - a);
                float size = cross.magnitude * .5f;
                // Nearly level faces only: the normal within about 25 degrees of straight up.
                if (size < 1e-6f || cross.y / (2f * size) < .9f) continue;
                int key = (int)MathF.Round((a.y + b.y + c.y) / 3f * 100f);
                area[key] = area.GetValueOrDefault(key) + size;
                total += size;
            }
        }
        if (total <= 0f) return null;
        foreach (var height in area.Keys.Reverse())
            if (area[height] >= total * .1f) return height / 100f;
        return null;
    }
}
