/*
 * Geometry helpers and small data holders for the BuildRenderer partial class. AddFace rotates and
 * offsets a polygon's corners, then writes one position, one shared normal and one planar UV per
 * corner. It triangulates the polygon either as a fan or from a caller-supplied index list, and
 * AddTriangle orders each triangle's winding to agree with the face normal. RingPoint and
 * SpherePoint return points on a circle or sphere from angles or grid steps. Patch, MeshData,
 * GuideBox and DesignPart only hold data and have no behaviour.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BaseBuilder;

internal sealed partial class BuildRenderer : IDisposable
{
	/// <summary>
	/// Holds lists of hidden renderers, drawn objects, meshes, and recorded transforms with their
	/// root, position and rotation.
	/// </summary>
	private sealed class Patch
	{
		internal readonly List<MeshRenderer> Hidden = new List<MeshRenderer>();

		internal readonly List<GameObject> Drawn = new List<GameObject>();

		internal readonly List<Mesh> Meshes = new List<Mesh>();

		internal readonly List<(Transform Source, GameObject Root, Vector3 Position, Quaternion Rotation)> Poses = new List<(Transform, GameObject, Vector3, Quaternion)>();

		internal float BuildAt = -1f;
	}

	/// <summary>
	/// Uses System.Numerics vectors rather than Unity's, with one triangle index array per entry of
	/// Triangles.
	/// </summary>
	private sealed class MeshData
	{
		internal System.Numerics.Vector3[] Vertices;

		internal System.Numerics.Vector3[] Normals;

		internal System.Numerics.Vector2[] Uvs;

		internal int[][] Triangles;
	}

	internal readonly record struct GuideBox(Vector3 Centre, Vector3 Half, float Yaw, Color Colour);

	private readonly record struct DesignPart(Mesh Mesh, WallMat Mat, WallGroup Group, int Leaf);

	private static void AddFace(List<Vector3> vertices, List<Vector3> normals, List<Vector2> uv, List<int> triangles, Quaternion turn, Vector3 centre, Vector2 uv0, Vector3[] corners, Vector3 normal, List<int> fill = null)
	{
		int start = vertices.Count;
		Vector3 facing = (turn * normal).normalized;
		foreach (Vector3 corner in corners)
		{
			Vector3 point = turn * corner + centre;
			vertices.Add(point);
			normals.Add(facing);
			// Projects onto the plane the face most nearly faces: mostly vertical normals use x
			// and z, mostly x-facing normals use z and y, and any other normal uses x and y. For
			// facing (0,1,0), point (2,0,4) and uv0 (0,0), the UV is (1,2).
			Vector2 flat = Math.Abs(facing.y) > 0.7f ? new Vector2(point.x, point.z) : Math.Abs(facing.x) > 0.7f ? new Vector2(point.z, point.y) : new Vector2(point.x, point.y);
			uv.Add((flat - uv0) * 0.5f);
		}
		if (fill == null)
		{
			// Fan from corner 0, so four corners give the triangles (0,1,2) and (0,2,3); fewer
			// than three corners add none.
			for (int i = 1; i + 1 < corners.Length; i++)
			{
				AddTriangle(vertices, triangles, start, facing, 0, i, i + 1);
			}
			return;
		}
		// fill holds corner indices in threes, relative to this face's first vertex; any one or
		// two indices left over at the end are ignored.
		for (int k = 0; k + 2 < fill.Count; k += 3)
		{
			AddTriangle(vertices, triangles, start, facing, fill[k], fill[k + 1], fill[k + 2]);
		}
	}

	private static void AddTriangle(List<Vector3> vertices, List<int> triangles, int start, Vector3 facing, int i, int j, int k)
	{
		Vector3 first = vertices[start + i];
		Vector3 second = vertices[start + j];
		Vector3 third = vertices[start + k];
		// Keeps i, j, k when the triangle's cross product does not point against facing, otherwise
		// swaps j and k. A degenerate triangle gives a dot of 0 and keeps the order it was given.
		if (Vector3.Dot(Vector3.Cross(second - first, third - first), facing) >= 0f)
		{
			triangles.Add(start + i);
			triangles.Add(start + j);
			triangles.Add(start + k);
			return;
		}
		triangles.Add(start + i);
		triangles.Add(start + k);
		triangles.Add(start + j);
	}

	/// <summary>
	/// Returns a circle in the XY plane with along on Z, or, when upright, a circle in the XZ plane
	/// with along on Y.
	/// </summary>
	private static Vector3 RingPoint(float angle, float along, bool upright, float radius)
	{
		if (!upright)
		{
			return new Vector3(MathF.Cos(angle) * radius, MathF.Sin(angle) * radius, along);
		}
		return new Vector3(MathF.Cos(angle) * radius, along, MathF.Sin(angle) * radius);
	}

	private static Vector3 SpherePoint(int i, int j, int around, int up, float radius)
	{
		float longitude = i * MathF.PI * 2f / around;
		// j = 0 gives latitude -π/2, the bottom pole at y = -radius, and j = up gives the top
		// pole. i = around wraps to the same longitude as i = 0.
		float latitude = -MathF.PI / 2f + j * MathF.PI / up;
		return new Vector3(MathF.Cos(latitude) * MathF.Cos(longitude) * radius, MathF.Sin(latitude) * radius, MathF.Cos(latitude) * MathF.Sin(longitude) * radius);
	}
}
