/*
 * Copies a mesh's vertex and index buffers back from the GPU and decodes positions, normals, the
 * first UV set and triangle indices from the raw bytes. Get builds one instance per mesh instance
 * ID and keeps it in a static cache until Clear runs while Retain is false. The constructor reads
 * every vertex stream, looks up each attribute's stream, stride, offset and format with Attribute,
 * and decodes each vertex through Component. Triangles then slices the stored index list for one
 * submesh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;
namespace BaseBuilder
{
	/// <summary>Reads geometry back from a mesh's GPU vertex and index buffers.</summary>
	internal sealed class MeshGeometry
	{
		/// <summary>
		/// Keyed by mesh instance ID, so every later Get for the same mesh returns the same decoded
		/// arrays.
		/// </summary>
		private static readonly Dictionary<int, MeshGeometry> Cache = [];
		internal readonly Vector3[] Vertices;
		internal readonly Vector3[] Normals;
		internal readonly Vector2[] UV;
		private readonly int[] _indices;
		/// <summary>
		/// While true, Clear leaves the cache untouched.
		/// </summary>
		internal static bool Retain;
		private MeshGeometry(Mesh mesh)
		{
			// One byte array per vertex stream, indexed by the stream number that Attribute
			// reports.
			byte[][] streams = new byte[mesh.vertexBufferCount][];
			for (int i = 0; i < streams.Length; i++)
				streams[i] = Read(mesh.GetVertexBuffer(i));
			var position = Attribute(mesh, VertexAttribute.Position);
			var normal = Attribute(mesh, VertexAttribute.Normal);
			var uv = Attribute(mesh, VertexAttribute.TexCoord0);
			Vertices = new Vector3[mesh.vertexCount];
			// Empty when the mesh lacks normals; the loop below tests the length to skip decoding
			// them.
			Normals = mesh.HasVertexAttribute(VertexAttribute.Normal) ? new Vector3[mesh.vertexCount] : [];
			UV = mesh.HasVertexAttribute(VertexAttribute.TexCoord0) ? new Vector2[mesh.vertexCount] : [];
			for (int i = 0; i < Vertices.Length; i++)
			{
				float[] p = Component(position, i, streams);
				Vertices[i] = new Vector3(p[0], p[1], p[2]);
				if (Normals.Length > 0)
				{
					float[] n = Component(normal, i, streams);
					Normals[i] = new Vector3(n[0], n[1], n[2]);
				}

				if (UV.Length > 0)
				{
					float[] t = Component(uv, i, streams);
					UV[i] = new Vector2(t[0], t[1]);
				}
			}

			// Index bytes are decoded after the vertices; a 12-byte UInt16 buffer gives 6 indices,
			// a 12-byte UInt32 buffer gives 3.
			byte[] bytes = Read(mesh.GetIndexBuffer());
			int width = mesh.indexFormat == IndexFormat.UInt16 ? sizeof(ushort) : sizeof(uint);
			_indices = new int[bytes.Length / width];
			for (int i = 0; i < _indices.Length; i++)
				_indices[i] = width == sizeof(ushort)
					? BitConverter.ToUInt16(bytes, i * width)
					: checked((int)BitConverter.ToUInt32(bytes, i * width));
			// A readback with fewer than three vertices or with every position at the origin
			// throws here, so Get caches nothing and a later call retries.
			if (Vertices.Length < 3 || Vertices.All(v => v.sqrMagnitude == 0f))
				throw new InvalidOperationException("GPU mesh readback contains no geometry");
		}

		/// <summary>
		/// Disposes the buffer in every case, so each buffer handed in by GetVertexBuffer or
		/// GetIndexBuffer is read once; the checked size throws on overflow rather than allocating
		/// a short array.
		/// </summary>
		private static byte[] Read(GraphicsBuffer buffer)
		{
			try
			{
				var data = new Il2CppStructArray<byte>(checked(buffer.count * buffer.stride));
				buffer.InternalGetData(new Il2CppSystem.Array(data.Pointer), 0, 0, data.Length, 1);
				// Copies the interop array into a managed array.
				return [.. data];
			}
			finally { buffer.Dispose(); }
		}

		internal static MeshGeometry Get(Mesh mesh)
		{
			int id = mesh.GetInstanceID();
			if (!Cache.TryGetValue(id, out MeshGeometry result))
				Cache[id] = result = new(mesh);
			return result;
		}

		/// <summary>Returns the submesh's indices, offset by its base vertex.</summary>
		internal int[] Triangles(Mesh mesh, int sub)
		{
			SubMeshDescriptor descriptor = mesh.GetSubMesh(sub);
			int start = Math.Max(0, descriptor.indexStart);
			// Clamps the range to the stored indices: with indexStart 90, indexCount 30 and 100
			// indices, count is 10; a start past the end gives an empty array.
			int count = Math.Max(0, Math.Min(descriptor.indexCount, _indices.Length - start));
			var triangles = new int[count];
			for (int i = 0; i < count; i++)
				triangles[i] = checked(_indices[start + i] + descriptor.baseVertex);
			return triangles;
		}

		internal static void Clear()
		{ if (!Retain) Cache.Clear(); }

		/// <summary>
		/// A missing attribute returns the default tuple, whose Dimension of 0 makes Component
		/// return an empty array.
		/// </summary>
		private static (int Stream, int Dimension, int Stride, int Offset, VertexAttributeFormat Format) Attribute(Mesh mesh, VertexAttribute attribute) =>
			mesh.HasVertexAttribute(attribute)
				? (mesh.GetVertexAttributeStream(attribute), mesh.GetVertexAttributeDimension(attribute),
					mesh.GetVertexBufferStride(mesh.GetVertexAttributeStream(attribute)),
					mesh.GetVertexAttributeOffset(attribute), mesh.GetVertexAttributeFormat(attribute))
				: default;

		private static float[] Component((int Stream, int Dimension, int Stride, int Offset, VertexAttributeFormat Format) layout,
			int vertex, byte[][] streams)
		{
			if (layout.Dimension == 0) return [];
			// Byte offset of this vertex's attribute: vertex 2 with stride 32 and offset 12 starts
			// at byte 76.
			int position = vertex * layout.Stride + layout.Offset;
			byte[] stream = streams[layout.Stream];
			VertexAttributeFormat format = layout.Format;
			var result = new float[layout.Dimension];
			// Bytes per component; the 8-bit formats fall through to 1.
			int width = format switch
			{
				VertexAttributeFormat.Float32 or VertexAttributeFormat.UInt32 or VertexAttributeFormat.SInt32 => sizeof(float),
				VertexAttributeFormat.Float16 or VertexAttributeFormat.UNorm16 or VertexAttributeFormat.UInt16
					or VertexAttributeFormat.SNorm16 or VertexAttributeFormat.SInt16 => sizeof(ushort),
				_ => 1,
			};
			for (int i = 0; i < layout.Dimension; i++)
			{
				int at = position + i * width;
				result[i] = format switch
				{
					VertexAttributeFormat.Float32 => BitConverter.ToSingle(stream, at),
					VertexAttributeFormat.Float16 => (float)BitConverter.UInt16BitsToHalf(BitConverter.ToUInt16(stream, at)),
					VertexAttributeFormat.UNorm8 => stream[at] / 255f,
					VertexAttributeFormat.SNorm8 => Math.Max(-1f, (sbyte)stream[at] / 127f),
					VertexAttributeFormat.UNorm16 => BitConverter.ToUInt16(stream, at) / 65535f,
					VertexAttributeFormat.SNorm16 => Math.Max(-1f, BitConverter.ToInt16(stream, at) / 32767f),
					VertexAttributeFormat.UInt8 => stream[at],
					VertexAttributeFormat.SInt8 => (sbyte)stream[at],
					VertexAttributeFormat.UInt16 => BitConverter.ToUInt16(stream, at),
					VertexAttributeFormat.SInt16 => BitConverter.ToInt16(stream, at),
					VertexAttributeFormat.UInt32 => BitConverter.ToUInt32(stream, at),
					VertexAttributeFormat.SInt32 => BitConverter.ToInt32(stream, at),
					_ => throw new InvalidOperationException("Unknown mesh vertex format"),
				};
			}

			return result;
		}
	}
}
