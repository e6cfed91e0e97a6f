// Stand-in for UnityEngine.Mesh, MeshFilter, CombineInstance and GraphicsBuffer: meshes keep their geometry, their buffers hold it as bytes.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = Array.Empty<Vector3>(), _normals = Array.Empty<Vector3>();
        private Vector2[] _uv = Array.Empty<Vector2>();
        private List<int[]> _subMeshes = new() { Array.Empty<int>() };

        public Il2CppStructArray<Vector3> vertices { get => _vertices; set => _vertices = value?.ToArray() ?? Array.Empty<Vector3>(); }
        public Il2CppStructArray<Vector3> normals { get => _normals; set => _normals = value?.ToArray() ?? Array.Empty<Vector3>(); }
        public Il2CppStructArray<Vector2> uv { get => _uv; set => _uv = value?.ToArray() ?? Array.Empty<Vector2>(); }
        public Il2CppStructArray<int> triangles
        {
            get => _subMeshes.SelectMany(s => s).ToArray();
            set { _subMeshes = new() { value?.ToArray() ?? Array.Empty<int>() }; RecalculateBounds(); }
        }
        public int vertexCount => _vertices.Length;
        public Bounds bounds { get; set; }
        public IndexFormat indexFormat { get; set; }
        /// <summary>
        /// Always true in this stub, unlike Unity, where a mesh whose asset was imported without
        /// Read/Write enabled reports false and its CPU-side data cannot be read.
        /// </summary>
        public bool isReadable => true;
        public int subMeshCount
        {
            get => _subMeshes.Count;
            set { while (_subMeshes.Count > Math.Max(value, 0)) _subMeshes.RemoveAt(_subMeshes.Count - 1); while (_subMeshes.Count < value) _subMeshes.Add(Array.Empty<int>()); }
        }

        public void SetVertices(Il2CppStructArray<Vector3> v) => vertices = v;
        /// <summary>
        /// Only UV channel 0 is stored in this stub, and a call for any other channel is ignored;
        /// Unity keeps separate UV sets for channels 0 through 7.
        /// </summary>
        public void SetUVs(int channel, Il2CppStructArray<Vector2> v) { if (channel == 0) uv = v; }
        public void SetTriangles(Il2CppStructArray<int> tris, int submesh)
        {
            // An index past the last submesh grows the submesh list here. Unity logs an
            // out-of-bounds error and leaves the mesh unchanged unless subMeshCount was raised
            // first.
            if (submesh >= subMeshCount) subMeshCount = submesh + 1;
            _subMeshes[submesh] = tris.ToArray();
            RecalculateBounds();
        }
        public Il2CppStructArray<int> GetTriangles(int submesh) => (int[])_subMeshes[submesh].Clone();
        public SubMeshDescriptor GetSubMesh(int index)
        {
            var used = _subMeshes[index].Where(i => i >= 0 && i < _vertices.Length).Select(i => _vertices[i]).ToArray();
            var b = used.Length == 0 ? default : new Bounds(used[0], Vector3.zero);
            foreach (var v in used) b.Encapsulate(v);
            return new() { indexStart = _subMeshes.Take(index).Sum(s => s.Length), indexCount = _subMeshes[index].Length, bounds = b };
        }

        public void Clear()
        {
            _vertices = Array.Empty<Vector3>(); _normals = Array.Empty<Vector3>(); _uv = Array.Empty<Vector2>();
            _subMeshes = new() { Array.Empty<int>() };
            bounds = default;
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (var v in _vertices) b.Encapsulate(v);
            bounds = b;
        }

        // Area-weighted vertex normals from the triangles.
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            foreach (var s in _subMeshes)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    var f = Vector3.Cross(_vertices[s[i + 1]] - _vertices[s[i]], _vertices[s[i + 2]] - _vertices[s[i]]);
                    n[s[i]] += f; n[s[i + 1]] += f; n[s[i + 2]] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            _normals = n;
        }

        // Tangents are kept by nothing here (nothing is shaded), so there is nothing to recompute.
        public void RecalculateTangents() { }

        /// <summary>
        /// hasLightmapData is ignored here because no second UV set is kept. Unity uses it to apply
        /// each renderer's lightmap scale and offset to the lightmap UVs.
        /// </summary>
        public void CombineMeshes(Il2CppStructArray<CombineInstance> combine, bool mergeSubMeshes, bool useMatrices, bool hasLightmapData)
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uvs = new List<Vector2>(); var subs = new List<int[]>();
            foreach (var c in combine)
            {
                if (c.mesh == null) continue;
                var m = useMatrices ? c.transform : Matrix4x4.identity;
                int start = v.Count;
                v.AddRange(c.mesh._vertices.Select(m.MultiplyPoint3x4));
                n.AddRange(c.mesh._normals.Length == c.mesh._vertices.Length ? c.mesh._normals.Select(x => m.MultiplyVector(x).normalized) : new Vector3[c.mesh._vertices.Length]);
                uvs.AddRange(c.mesh._uv.Length == c.mesh._vertices.Length ? c.mesh._uv : new Vector2[c.mesh._vertices.Length]);
                subs.Add(c.mesh._subMeshes[Math.Clamp(c.subMeshIndex, 0, c.mesh._subMeshes.Count - 1)].Select(i => i + start).ToArray());
            }
            _vertices = v.ToArray(); _normals = n.ToArray(); _uv = uvs.ToArray();
            _subMeshes = mergeSubMeshes || subs.Count == 0 ? new() { subs.SelectMany(s => s).ToArray() } : subs;
            if (_vertices.Length > 65535) indexFormat = IndexFormat.UInt32;
            RecalculateBounds();
        }

        // One interleaved vertex stream: position, then normal and UV when present, as 32-bit floats.
        public int vertexBufferCount => _vertices.Length > 0 ? 1 : 0;
        public bool HasVertexAttribute(VertexAttribute a) => a switch
        {
            VertexAttribute.Position => _vertices.Length > 0,
            VertexAttribute.Normal => _vertices.Length > 0 && _normals.Length == _vertices.Length,
            VertexAttribute.TexCoord0 => _vertices.Length > 0 && _uv.Length == _vertices.Length,
            _ => false,
        };
        public int GetVertexAttributeStream(VertexAttribute a) => HasVertexAttribute(a) ? 0 : -1;
        /// <summary>
        /// Always Float32 in this stub, to match the all-float layout that GetVertexBuffer writes.
        /// Unity reports each attribute's real format, which can also be Float16, UNorm8 or another
        /// type.
        /// </summary>
        public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute a) => VertexAttributeFormat.Float32;
        public int GetVertexAttributeDimension(VertexAttribute a) => !HasVertexAttribute(a) ? 0 : a == VertexAttribute.TexCoord0 ? 2 : 3;
        public int GetVertexAttributeOffset(VertexAttribute a) => !HasVertexAttribute(a) ? -1 : a switch
        {
            VertexAttribute.Position => 0,
            VertexAttribute.Normal => 12,
            _ => HasVertexAttribute(VertexAttribute.Normal) ? 24 : 12,
        };
        public int GetVertexBufferStride(int stream) => stream != 0 ? 0 : 12 + (HasVertexAttribute(VertexAttribute.Normal) ? 12 : 0) + (HasVertexAttribute(VertexAttribute.TexCoord0) ? 8 : 0);

        public GraphicsBuffer GetVertexBuffer(int index)
        {
            if (index != 0 || _vertices.Length == 0) throw new IndexOutOfRangeException("No vertex stream " + index);
            int stride = GetVertexBufferStride(0);
            var floats = new List<float>(_vertices.Length * stride / 4);
            for (int i = 0; i < _vertices.Length; i++)
            {
                floats.Add(_vertices[i].x); floats.Add(_vertices[i].y); floats.Add(_vertices[i].z);
                if (HasVertexAttribute(VertexAttribute.Normal)) { floats.Add(_normals[i].x); floats.Add(_normals[i].y); floats.Add(_normals[i].z); }
                if (HasVertexAttribute(VertexAttribute.TexCoord0)) { floats.Add(_uv[i].x); floats.Add(_uv[i].y); }
            }
            var bytes = new byte[floats.Count * 4];
            Buffer.BlockCopy(floats.ToArray(), 0, bytes, 0, bytes.Length);
            return new GraphicsBuffer(bytes, _vertices.Length, stride);
        }

        public GraphicsBuffer GetIndexBuffer()
        {
            int[] all = triangles.ToArray();
            bool wide = indexFormat == IndexFormat.UInt32;
            var bytes = new byte[all.Length * (wide ? 4 : 2)];
            for (int i = 0; i < all.Length; i++)
                if (wide) BitConverter.TryWriteBytes(bytes.AsSpan(i * 4), (uint)all[i]);
                else BitConverter.TryWriteBytes(bytes.AsSpan(i * 2), (ushort)all[i]);
            return new GraphicsBuffer(bytes, all.Length, wide ? 4 : 2);
        }

        private static readonly Dictionary<PrimitiveType, Mesh> Primitives = new();

        // The built-in primitive meshes: a unit cube and a unit quad have their geometry; the round ones only their bounds.
        internal static Mesh Primitive(PrimitiveType type)
        {
            if (Primitives.TryGetValue(type, out var mesh) && mesh != null) return mesh;
            mesh = new Mesh { name = type.ToString() };
            if (type == PrimitiveType.Cube)
            {
                var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
                foreach (var f in new[] { Vector3.forward, Vector3.back, Vector3.up, Vector3.down, Vector3.right, Vector3.left })
                {
                    Vector3 u = Mathf.Abs(f.y) > 0.5f ? Vector3.forward : Vector3.up, r = Vector3.Cross(u, f);
                    int s = v.Count;
                    foreach (var (a, b) in new[] { (-1, -1), (1, -1), (1, 1), (-1, 1) })
                    {
                        v.Add((f + r * a + u * b) * 0.5f); n.Add(f); uv.Add(new Vector2((a + 1) / 2, (b + 1) / 2));
                    }
                    t.AddRange(new[] { s, s + 1, s + 2, s, s + 2, s + 3 });
                }
                mesh._vertices = v.ToArray(); mesh._normals = n.ToArray(); mesh._uv = uv.ToArray(); mesh._subMeshes = new() { t.ToArray() };
                mesh.RecalculateBounds();
            }
            else if (type == PrimitiveType.Quad)
            {
                mesh._vertices = new[] { new Vector3(-.5f, -.5f, 0), new Vector3(.5f, -.5f, 0), new Vector3(-.5f, .5f, 0), new Vector3(.5f, .5f, 0) };
                mesh._normals = Enumerable.Repeat(Vector3.back, 4).ToArray();
                mesh._uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
                mesh._subMeshes = new() { new[] { 0, 3, 1, 3, 0, 2 } };
                mesh.RecalculateBounds();
            }
            else mesh.bounds = new Bounds(Vector3.zero, type switch
            {
                PrimitiveType.Sphere => Vector3.one,
                PrimitiveType.Plane => new Vector3(10, 0, 10),
                _ => new Vector3(1, 2, 1),
            });
            mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return Primitives[type] = mesh;
        }
    }

    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public int subMeshIndex { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh
        {
            // As in Unity, reading mesh gives this filter its own copy of a shared mesh.
            get
            {
                if (sharedMesh != null && !_owned) { sharedMesh = Instantiate(sharedMesh); _owned = true; }
                return sharedMesh;
            }
            set { sharedMesh = value; _owned = true; }
        }
        private bool _owned;
    }

    // A buffer of bytes copied from a mesh.
    public sealed class GraphicsBuffer : IDisposable
    {
        private byte[] _data;
        internal GraphicsBuffer(byte[] data, int count, int stride) { _data = data; this.count = count; this.stride = stride; }
        public int count { get; }
        public int stride { get; }
        public void InternalGetData(Il2CppSystem.Array data, int managedBufferStartIndex, int computeBufferStartIndex, int count, int elemSize)
        {
            var target = Il2CppArrayBase.Find(data.Pointer) ?? throw new ArgumentException("No managed array behind the pointer");
            Buffer.BlockCopy(_data ?? throw new ObjectDisposedException(nameof(GraphicsBuffer)), computeBufferStartIndex * elemSize,
                target, managedBufferStartIndex * elemSize, count * elemSize);
        }
        public void Dispose() => _data = null;
    }
}
