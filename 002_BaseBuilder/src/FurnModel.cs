/*
 * Builds furniture geometry as a flat list of primitive parts, each tagged with the current group,
 * plus a table of group pivots, and exposes both through Model. Group records a pivot and makes it
 * current for every later part until Root clears it, so call order decides each part's group. Span
 * and Rod convert corner ranges or diameter and length into the centre-and-size form that Box and
 * Cylinder store.
 */
using System.Collections.Generic;

namespace BaseBuilder;

internal sealed record FurnModel(
    IReadOnlyList<FurnPart> Parts,
    IReadOnlyDictionary<string, (float X, float Y, float Z)> Groups);

internal sealed record FurnMesh(float[] Vertices, int[] Triangles, float[] UV);

internal readonly record struct FurnBox(float MinX, float MinY, float MinZ, float MaxX, float MaxY, float MaxZ)
{
    /// <summary>
    /// Sizes are plain differences, so they come out negative if a Min exceeds its Max.
    /// </summary>
    internal float SizeX => MaxX - MinX;
    internal float SizeY => MaxY - MinY;
    internal float SizeZ => MaxZ - MinZ;
}

// Assembles a piece's geometry from boxes in local units. Positions are each box's centre
// (center-pivot, like a model editor), sizes are full lengths.
internal sealed class FurnitureKit
{
    internal readonly List<FurnPart> Parts = new();
    internal readonly Dictionary<string, (float X, float Y, float Z)> Groups = new();
    private string _group = "";
    /// <summary>
    /// The record holds the live list and dictionary, so parts added after reading Model still show
    /// up in it.
    /// </summary>
    internal FurnModel Model => new(Parts, Groups);

    /// <summary>
    /// Reusing a name overwrites its pivot, and that group becomes current for the parts that
    /// follow.
    /// </summary>
    internal void Group(string name, float x, float y, float z) { Groups[name] = (x, y, z); _group = name; }

    internal void Root() => _group = "";

    internal void Box(string name, float x, float y, float z, float sx, float sy, float sz, string m, float rx = 0, float ry = 0, float rz = 0)
    {
        Parts.Add(new FurnPart(name, FurnShape.Cube, x, y, z, sx, sy, sz, m, rx, ry, rz, _group));
    }

    internal void Span(string name, float x0, float x1, float y0, float y1, float z0, float z1, string m)
    {
        // The swaps let corners come in any order, for example x0 = 2, x1 = -1 gives centre 0.5
        // and size 3.
        if (x0 > x1) (x0, x1) = (x1, x0);
        if (y0 > y1) (y0, y1) = (y1, y0);
        if (z0 > z1) (z0, z1) = (z1, z0);
        Box(name, (x0 + x1) * 0.5f, (y0 + y1) * 0.5f, (z0 + z1) * 0.5f, x1 - x0, y1 - y0, z1 - z0, m);
    }

    // A cylinder standing upright. Rod() is the common case, a post or a spindle.
    internal void Cylinder(string name, float x, float y, float z, float sx, float sy, float sz, string m,
                           float rx = 0, float ry = 0, float rz = 0)
    {
        Parts.Add(new FurnPart(name, FurnShape.Cylinder, x, y, z, sx, sy, sz, m, rx, ry, rz, _group));
    }

    internal void Rod(string name, float x, float y, float z, float d, float length, string m, char axis = 'y')
    {
        // Length is halved into sy, so d = 0.1 and length 2 give sy = 1; axis 'z' turns 90 about
        // x, 'x' turns 90 about z, and any other char stays upright.
        Cylinder(name, x, y, z, d, length * 0.5f, d, m, axis == 'z' ? 90 : 0, 0, axis == 'x' ? 90 : 0);
    }

    internal void Ball(string name, float x, float y, float z, float sx, float sy, float sz, string m)
    {
        Parts.Add(new FurnPart(name, FurnShape.Sphere, x, y, z, sx, sy, sz, m, 0, 0, 0, _group));
    }

    internal void Drape(string name, float x, float y, float z, float sx, float sy, float sz, string m)
    {
        Parts.Add(new FurnPart(name, FurnShape.Drape, x, y, z, sx, sy, sz, m, 0, 0, 0, _group));
    }
}
