/*
 * Converts Unity mesh data into System.Numerics arrays and turns each non-degenerate triangle into
 * a Face with its own plane frame. FindCuts groups the faces by normal direction and plane offset,
 * and on each losing face it records the winner triangles that overlap it. Resolve then writes the
 * cut geometry back into the same Unity meshes. Combine instead merges Source pieces into new
 * Built buffers, one per output slot, and returns them without touching any mesh. In both paths
 * Remnants replaces each cut triangle with its uncovered parts, and triangles with no cuts are
 * copied by index.
 */
using System;
using System.Linq;
using System.Numerics;

namespace BaseBuilder;

// Finds triangles of different building pieces that lie on the same plane and overlap,
// and cuts the covered part out of the losing triangle, interpolating its texture coordinates
// so the texture does not smear
internal static class CoplanarFaces {
    /// <summary>
    /// Thickness of one plane-offset bucket in FindCuts, the largest offset gap at which two faces
    /// still count as coplanar, and the margin added around each piece's bounds in Combine.
    /// </summary>
    internal const float Layer = .006f;//mesh depth
    /// <summary>
    /// Offset gaps up to this count as the same height, so Beats falls through to its tie-breakers;
    /// for example, offsets .010 and .0095 differ by .0005 and are compared by rank.
    /// </summary>
    internal const float Level = .001f;//min on same level


    /// <summary>
    /// Total elapsed time of every Resolve and Combine call; it is never reset here.
    /// </summary>
    internal static double Milliseconds { get; private set; }

    /// <summary>
    /// Copies component by component; an empty input gives an empty array.
    /// </summary>
    internal static Vector3[] Read(UnityEngine.Vector3[] values) {
        var result = new Vector3[values.Length];
        for (int i = 0; i < values.Length; i++) {
            var value = values[i];
            result[i] = new Vector3(value.x, value.y, value.z);
        }
        return result;
    }

    internal static Vector2[] Read(UnityEngine.Vector2[] values) {
        var result = new Vector2[values.Length];
        for (int i = 0; i < values.Length; i++) {
            var value = values[i];
            result[i] = new Vector2(value.x, value.y);
        }
        return result;
    }

    /// <summary>
    /// Cuts overlapping coplanar triangles inside the given meshes in place and returns the number
    /// of cut shapes recorded, which can exceed the number of changed triangles. ranks and ids are
    /// read at the same index as meshes, and ids defaults to that index. Every mesh gets Piece -1,
    /// so triangles of one mesh may also cut each other.
    /// </summary>
    internal static int Resolve(System.Collections.Generic.IReadOnlyList<UnityEngine.Mesh> meshes,
        System.Collections.Generic.IReadOnlyList<int> ranks, System.Collections.Generic.IReadOnlyList<int>? ids = null) {
        var started = System.Diagnostics.Stopwatch.GetTimestamp();
        var sources = new System.Collections.Generic.List<Source>();
        var faces = new System.Collections.Generic.List<Face>();
        for (int pass = 0; pass < meshes.Count; pass++) {//build per-mesh geometry data and register its faces, skipping ineligible meshes
            var source = meshes[pass];
            // The null entry keeps sources aligned with mesh indices, because Face.Src is that
            // index and is used to find the source again. A negative rank leaves a mesh out.
            if (source == null || ranks[pass] < 0 || !source.isReadable || source.subMeshCount != 1) {
                sources.Add(null); continue;
            }
            var piece = new Source {
                Piece = -1, Rank = ranks[pass], Id = ids != null ? ids[pass] : pass,
                Vertices = Read(source.vertices.ToArray()), Normals = Read(source.normals.ToArray()), Uvs = Read(source.uv.ToArray()), Triangles = source.triangles.ToArray(),
            };
            sources.Add(piece);
            // Stops at the last complete index triple, so a trailing partial group is ignored.
            for (int triangle = 0; triangle + 2 < piece.Triangles.Length; triangle += 3) Add(faces, piece, pass, triangle, false);
        }
        var resolved = FindCuts(faces);
        // Only meshes with at least one cut face are rebuilt; the others stay as they were.
        if (resolved > 0)
            foreach (var cut in faces.Where(face => face.Cuts != null).GroupBy(face => face.Src)) {//apply per-source cuts
                var piece = sources[cut.Key];
                var built = new Built();
                // The original vertices are kept so untouched triangles keep their indices, and
                // cut triangles append new vertices after them.
                built.Vertices.AddRange(piece.Vertices);
                built.Normals.AddRange(piece.Normals);
                built.Uvs.AddRange(piece.Uvs);
                // Keyed by the triangle's first index position, which matches Face.Index (0, 3, 6,
                // …).
                var faceAt = cut.ToDictionary(face => face.Index);
                for (int triangle = 0; triangle + 2 < piece.Triangles.Length; triangle += 3)
                    if (faceAt.TryGetValue(triangle, out var face)) Remnants(built, piece, face);
                    else { built.Triangles.Add(piece.Triangles[triangle]); built.Triangles.Add(piece.Triangles[triangle + 1]); built.Triangles.Add(piece.Triangles[triangle + 2]); }
                Apply(meshes[cut.Key], built, piece.Uvs.Length > 0);
            }
        Milliseconds += (System.Diagnostics.Stopwatch.GetTimestamp() - started) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
        return resolved;
    }

    internal static System.Collections.Generic.List<Built> Combine(System.Collections.Generic.IReadOnlyList<Source> sources, int outputs) {
        var started = System.Diagnostics.Stopwatch.GetTimestamp();
        var margin = new Vector3(Layer);
        foreach (var source in sources) {//compute each piece's loosened bounds box
            var min = new Vector3(float.PositiveInfinity); var max = new Vector3(float.NegativeInfinity);
            foreach (var vertex in source.Vertices) { min = Vector3.Min(min, vertex); max = Vector3.Max(max, vertex); }
            source.Min = min - margin; source.Max = max + margin;
        }
        var faces = new System.Collections.Generic.List<Face>();
        var neighbours = new System.Collections.Generic.List<Source>();
        for (int pass = 0; pass < sources.Count; pass++) {// context faces are unrelated pieces with overlapping bounds
            var piece = sources[pass];
            neighbours.Clear();
            // Another source counts only if its Piece differs and at least one of the two is
            // emitted, because two context pieces can never cut each other.
            foreach (var other in sources) if (other.Piece != piece.Piece && (piece.Output >= 0 || other.Output >= 0) && Touch(piece.Min, piece.Max, other.Min, other.Max)) neighbours.Add(other);
            if (neighbours.Count == 0) continue;
            for (int triangle = 0; triangle + 2 < piece.Triangles.Length; triangle += 3) {
                var a = piece.Vertices[piece.Triangles[triangle]]; var b = piece.Vertices[piece.Triangles[triangle + 1]]; var c = piece.Vertices[piece.Triangles[triangle + 2]];
                var min = Vector3.Min(a, Vector3.Min(b, c)); var max = Vector3.Max(a, Vector3.Max(b, c));
                // A triangle is registered once, on its first neighbour box hit. Triangles away
                // from every neighbour never become faces and are copied unchanged. Context
                // triangles are marked Fixed.
                foreach (var other in neighbours) if (Touch(min, max, other.Min, other.Max)) { Add(faces, piece, pass, triangle, piece.Output < 0); break; }
            }
        }
        FindCuts(faces);
        var lookup = new System.Collections.Generic.Dictionary<(int, int), Face>();
        foreach (var face in faces) if (face.Cuts != null) lookup[(face.Src, face.Index)] = face;
        var builts = new System.Collections.Generic.List<Built>();
        for (int slot = 0; slot < outputs; slot++) builts.Add(new Built());
        for (int pass = 0; pass < sources.Count; pass++) {
            var piece = sources[pass];
            if (piece.Output < 0) continue;
            var built = builts[piece.Output];
            // Several pieces share one output, so this piece's indices are offset; for example,
            // after 24 earlier vertices its index 0 becomes 24.
            int baseVertex = built.Vertices.Count;
            built.Vertices.AddRange(piece.Vertices);
            // Missing or mismatched normals and UVs are padded with up and zero, so those lists
            // match the vertex count.
            if (piece.Normals.Length == piece.Vertices.Length) built.Normals.AddRange(piece.Normals);
            else for (int i = 0; i < piece.Vertices.Length; i++) built.Normals.Add(Vector3.UnitY);
            if (piece.Uvs.Length == piece.Vertices.Length) built.Uvs.AddRange(piece.Uvs);
            else for (int i = 0; i < piece.Vertices.Length; i++) built.Uvs.Add(Vector2.Zero);
            // Remnants appends at the buffer's current vertex count, so its indices need no
            // baseVertex.
            for (int triangle = 0; triangle + 2 < piece.Triangles.Length; triangle += 3)
                if (lookup.TryGetValue((pass, triangle), out var face)) Remnants(built, piece, face);
                else {
                    built.Triangles.Add(baseVertex + piece.Triangles[triangle]);
                    built.Triangles.Add(baseVertex + piece.Triangles[triangle + 1]);
                    built.Triangles.Add(baseVertex + piece.Triangles[triangle + 2]);
                }
        }
        Milliseconds += (System.Diagnostics.Stopwatch.GetTimestamp() - started) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
        return builts;
    }

    internal static void Apply(UnityEngine.Mesh mesh, Built built, bool uvs) {//push a rebuilt geometry back to the unity mesh
        UnityEngine.Vector3[] vertices = new UnityEngine.Vector3[built.Vertices.Count];
        for (int vertex = 0; vertex < vertices.Length; vertex++) { var v = built.Vertices[vertex]; vertices[vertex] = new UnityEngine.Vector3 { x = v.X, y = v.Y, z = v.Z }; }
        UnityEngine.Vector3[] normals = new UnityEngine.Vector3[built.Normals.Count];
        for (int index = 0; index < normals.Length; index++) { var value = built.Normals[index]; normals[index] = new UnityEngine.Vector3 { x = value.X, y = value.Y, z = value.Z }; }
        // Clearing the triangles first keeps the old index list from pointing past a new, shorter
        // vertex array while the vertices are swapped.
        mesh.triangles = System.Array.Empty<int>();
        if (vertices.Length > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;//16-bit indices top out at ~65k verts
        mesh.vertices = vertices; mesh.normals = normals;
        if (uvs) {
            UnityEngine.Vector2[] values = new UnityEngine.Vector2[built.Uvs.Count];
            for (int index = 0; index < values.Length; index++) { var value = built.Uvs[index]; values[index] = new UnityEngine.Vector2 { x = value.X, y = value.Y }; }
            mesh.uv = values;
        }
        // Triangles are set last, after every vertex attribute has its final length. Normals are
        // copied as built; only tangents and bounds are recalculated.
        mesh.triangles = built.Triangles.ToArray();
        mesh.RecalculateTangents(); mesh.RecalculateBounds();
    }

    /// <summary>
    /// Inclusive box overlap on all three axes, so boxes that only share a face or a corner count
    /// as touching.
    /// </summary>
    static bool Touch(Vector3 aMin, Vector3 aMax, Vector3 bMin, Vector3 bMax) =>
        aMin.X <= bMax.X && aMax.X >= bMin.X && aMin.Y <= bMax.Y && aMax.Y >= bMin.Y && aMin.Z <= bMax.Z && aMax.Z >= bMin.Z;

    static void Add(System.Collections.Generic.List<Face> faces, Source s, int src, int i, bool context) {//register a triangle as a face candidate
        var x = s.Vertices[s.Triangles[i]]; var y = s.Vertices[s.Triangles[i + 1]]; var z = s.Vertices[s.Triangles[i + 2]];
        var cross = Vector3.Cross(y - x, z - x); var length = cross.Length(); if (length < 2e-7f) return;//no zero area
        // u is perpendicular to the normal and to world up, or to world X when the normal is
        // within about 26 degrees of vertical, so the cross product never vanishes. Because v = n
        // × u, u × v = n, so a triangle wound like its normal projects counter-clockwise in (u,
        // v).
        var n = cross / length; var u = Vector3.Normalize(Vector3.Cross(n, MathF.Abs(n.Y) < .9f ? Vector3.UnitY : Vector3.UnitX)); var v = Vector3.Cross(n, u);
        // D is the plane's signed distance from the origin along n, and Area is half the cross
        // product length. PA to PC are the corners in plane coordinates, and the Min/Max fields
        // bound them for the grid.
        var face = new Face {
            Src = src, Index = i, Rank = s.Rank, Id = s.Id, Piece = s.Piece, Fixed = context, N = n, U = u, V = v, Centre = (x + y + z) / 3, D = Vector3.Dot(n, x), Area = length * .5f,
            PA = Flat(x, u, v), PB = Flat(y, u, v), PC = Flat(z, u, v),
        }; face.MinU = MathF.Min(face.PA.X, MathF.Min(face.PB.X, face.PC.X)); face.MaxU = MathF.Max(face.PA.X, MathF.Max(face.PB.X, face.PC.X));
        face.MinV = MathF.Min(face.PA.Y, MathF.Min(face.PB.Y, face.PC.Y)); face.MaxV = MathF.Max(face.PA.Y, MathF.Max(face.PB.Y, face.PC.Y));
        faces.Add(face);
    }

    static int FindCuts(System.Collections.Generic.List<Face> faces) {// test every face against the co-planar faces in its layer
        var buckets = new System.Collections.Generic.Dictionary<(int, int, int, int), System.Collections.Generic.List<Face>>();
        var directions = new System.Collections.Generic.List<Vector3>();
        var known = new System.Collections.Generic.Dictionary<(int, int, int), int>();
        // Reuses the first earlier direction whose dot with n exceeds .9995 (about 1.8 degrees),
        // or else starts a new one. Answers are cached per normal rounded to 1/200. Opposite
        // normals get different directions, so back-to-back faces are never compared.
        int Direction(Vector3 n) {
            var key = ((int)MathF.Round(n.X * 200), (int)MathF.Round(n.Y * 200), (int)MathF.Round(n.Z * 200));//quantised normal as cache key
            if (known.TryGetValue(key, out int direction)) return direction;
            direction = -1;//match an already seen direction within tolerance
            for (int index = 0; index < directions.Count; index++) if (Vector3.Dot(directions[index], n) > .9995f) { direction = index; break; }
            if (direction < 0) { direction = directions.Count; directions.Add(n); }
            return known[key] = direction;
        }
        foreach (var face in faces) {
            // For example, D = .013 falls in layer floor(.013 / .006) = 2. The two middle key
            // parts are always 0.
            var key = (Direction(face.N), 0, 0, (int)MathF.Floor(face.D / Layer));
            if (!buckets.TryGetValue(key, out var slot)) buckets[key] = slot = [];
            slot.Add(face);
        }
        int resolved = 0;
        // One grid, reused for every bucket. used lists the non-empty cells so they can be emptied
        // without rebuilding the dictionary.
        var cells = new System.Collections.Generic.Dictionary<(int U, int V), System.Collections.Generic.List<Face>>();
        var used = new System.Collections.Generic.List<System.Collections.Generic.List<Face>>();
        var seen = new System.Collections.Generic.HashSet<Face>(System.Collections.Generic.ReferenceEqualityComparer.Instance);
        void Register(Face f) {
            for (int u = Cell(f.MinU); u <= Cell(f.MaxU); u++)
                for (int v = Cell(f.MinV); v <= Cell(f.MaxV); v++) {
                    if (!cells.TryGetValue((u, v), out var slot)) cells[(u, v)] = slot = [];
                    if (slot.Count == 0) used.Add(slot);
                    slot.Add(f);
                }
        }
        var near = new System.Collections.Generic.List<Vector2>(8);
        foreach (var ((direction, second, third, layer), list) in buckets) {
            // Faces one layer up are included because coplanar faces can straddle a layer
            // boundary, such as D .0119 in layer 1 and .0121 in layer 2. Such a pair is met only
            // from the lower layer, because only faces in list are walked.
            buckets.TryGetValue((direction, second, third, layer + 1), out var above);
            if (list.Count + (above?.Count ?? 0) < 2) continue;
            foreach (var cell in used) { cell.Clear(); } used.Clear();
            foreach (var face in list) Register(face);
            if (above != null) foreach (var face in above) Register(face);
            foreach (var r in list) {//walk this triangle's own grid cells, which hold only its neighbours
                seen.Clear();
                for (int u = Cell(r.MinU); u <= Cell(r.MaxU); u++)
                    for (int v = Cell(r.MinV); v <= Cell(r.MaxV); v++)
                        if (cells.TryGetValue((u, v), out var around))
                            foreach (var other in around) {
                                if (ReferenceEquals(r, other) || !seen.Add(other)) continue;
                                if (other.D < (layer + 1) * Layer && (other.Src < r.Src || (other.Src == r.Src && other.Index < r.Index))) continue;//same-layer pair already tested the other way
                                if (r.Fixed && other.Fixed) continue;
                                // Sources in the same Piece never cut each other. Resolve sets
                                // Piece to -1, which turns this test off.
                                if (r.Piece >= 0 && r.Piece == other.Piece) continue;
                                // The 2D boxes must overlap by more than .0001 on both axes, so
                                // faces that only share an edge are dropped early.
                                if (other.MaxU <= r.MinU + .0001f || other.MinU >= r.MaxU - .0001f || other.MaxV <= r.MinV + .0001f || other.MinV >= r.MaxV - .0001f) continue;
                                if (Vector3.Dot(r.N, other.N) < .9995f || MathF.Abs(r.D - other.D) > Layer) continue;
                                // Beats gives 0 only when every tie-breaker is equal, and such
                                // pairs are left alone.
                                int beats = Beats(r, other); if (beats == 0) continue; var (winner, loser) = beats > 0 ? (r, other) : (other, r);
                                if (loser.Fixed) continue;
                                // The winner is re-expressed in the loser's frame, because close
                                // but unequal normals give different frames. Facing then makes it
                                // counter-clockwise for the clipping, or rejects it if degenerate.
                                var shape = Facing(Onto(winner, loser)); if (shape == null) continue;
                                near.Clear(); near.Add(loser.PA); near.Add(loser.PB); near.Add(loser.PC);
                                // Slivers of overlap under 1e-6 are ignored. resolved counts
                                // shapes added, and one loser may gather several.
                                if (Area(Clip(near, shape)) < 1e-6f) continue;
                                (loser.Cuts ??= []).Add(shape); resolved++;
                            }
            }
        }
        return resolved;
    }

    /// <summary>
    /// Cells are half a unit wide: x = 1.3 falls in cell 2 and x = -0.1 in cell -1.
    /// </summary>
    static int Cell(float x) => (int)MathF.Floor(x * 2);

    /// <summary>
    /// Appends the parts of a cut triangle that no cut shape covers. Every part gets its own
    /// vertices, so neighbouring parts share no indices.
    /// </summary>
    static void Remnants(Built into, Source s, Face f) {
        var pieces = new System.Collections.Generic.List<System.Collections.Generic.List<Vector2>> { new() { f.PA, f.PB, f.PC } };
        // Each shape is subtracted from every current part, so one shape can split a part into as
        // many as three convex parts.
        foreach (var shape in f.Cuts!) {
            var next = new System.Collections.Generic.List<System.Collections.Generic.List<Vector2>>();
            foreach (var piece in pieces) next.AddRange(Subtract(piece, shape));
            pieces = next;
        }
        int a = s.Triangles[f.Index], b = s.Triangles[f.Index + 1], c = s.Triangles[f.Index + 2];
        // The first corner's normal serves every new vertex, or the face normal if the source has
        // none. UVs are interpolated only when the UV array covers all three corners.
        var normal = s.Normals.Length > a ? s.Normals[a] : f.N; bool uvs = s.Uvs.Length > Math.Max(a, Math.Max(b, c));
        foreach (var piece in pieces) {
            if (piece.Count < 3 || Area(piece) < 1e-7f) continue;
            int baseVertex = into.Vertices.Count;
            foreach (var p in piece) {
                var w = Weights(p, f.PA, f.PB, f.PC);
                // Lifts the 2D point back onto the face's plane at offset D.
                into.Vertices.Add(f.U * p.X + f.V * p.Y + f.N * f.D);
                into.Normals.Add(normal);
                // For example, a point halfway along PB–PC gets the average of the UVs at b and c,
                // so the texture keeps its place.
                into.Uvs.Add(uvs ? s.Uvs[a] * w.X + s.Uvs[b] * w.Y + s.Uvs[c] * w.Z : Vector2.Zero);
            }
            // Clipping yields convex parts, so a fan from the first point triangulates each one. A
            // clockwise part is flipped so the new triangles keep the original counter-clockwise
            // winding.
            bool flip = Cross(piece[1] - piece[0], piece[2] - piece[0]) < 0;
            for (int i = 1; i + 1 < piece.Count; i++) {
                into.Triangles.Add(baseVertex);
                into.Triangles.Add(flip ? baseVertex + i + 1 : baseVertex + i);
                into.Triangles.Add(flip ? baseVertex + i : baseVertex + i + 1);
            }
        }
    }

    /// <summary>
    /// Returns 1 if a stays visible over b, -1 if b does, and 0 if nothing separates them. The face
    /// further along the normal wins first. Within Level the higher Rank wins, then the smaller
    /// area, then the higher Id, then the larger centre X, Y and Z in turn.
    /// </summary>
    static int Beats(Face a, Face b) {
        if (MathF.Abs(a.D - b.D) > Level) return a.D > b.D ? 1 : -1;
        if (a.Rank != b.Rank) return a.Rank > b.Rank ? 1 : -1;
        if (MathF.Abs(a.Area - b.Area) > 1e-6f) return a.Area < b.Area ? 1 : -1;
        if (a.Id != b.Id) return a.Id > b.Id ? 1 : -1;
        if (MathF.Abs(a.Centre.X - b.Centre.X) > 1e-5f) return a.Centre.X > b.Centre.X ? 1 : -1;
        if (MathF.Abs(a.Centre.Y - b.Centre.Y) > 1e-5f) return a.Centre.Y > b.Centre.Y ? 1 : -1;
        return MathF.Abs(a.Centre.Z - b.Centre.Z) > 1e-5f ? (a.Centre.Z > b.Centre.Z ? 1 : -1) : 0;
    }

    static Vector2 Flat(Vector3 p, Vector3 u, Vector3 v) => new(Vector3.Dot(p, u), Vector3.Dot(p, v));
    /// <summary>
    /// Lifts the corners of from onto its own plane and flattens them in the frame of to. The
    /// offset between the two planes is dropped by that projection.
    /// </summary>
    static Vector2[] Onto(Face from, Face to) {
        Vector2[] one = [from.PA, from.PB, from.PC];
        Vector3 Back(Vector2 p) => from.U * p.X + from.V * p.Y + from.N * from.D;
        return [Flat(Back(one[0]), to.U, to.V), Flat(Back(one[1]), to.U, to.V), Flat(Back(one[2]), to.U, to.V)];
    }
    /// <summary>
    /// Swaps the last two corners when the signed area is negative, and returns null when the
    /// doubled area is below 1e-8.
    /// </summary>
    static Vector2[]? Facing(Vector2[] s) {
        var area = Cross(s[1] - s[0], s[2] - s[0]); if (MathF.Abs(area) < 1e-8f) return null;
        return area < 0 ? [s[0], s[2], s[1]] : s;
    }

    static System.Collections.Generic.IEnumerable<System.Collections.Generic.List<Vector2>> Subtract(System.Collections.Generic.List<Vector2> piece, Vector2[] s) {// piece minus the triangle, as not more than three pieces
        var inside = piece;
        // Each edge emits the part of the piece to its right, which lies outside s, and passes
        // only the left part on to the next edge, so emitted parts never overlap. s must be
        // counter-clockwise.
        for (int edge = 0; edge < 3 && inside.Count >= 3; edge++) {
            var p = s[edge]; var q = s[(edge + 1) % 3];
            var outside = HalfPlane(inside, p, q, false); if (outside.Count >= 3 && Area(outside) > 1e-8f) yield return outside;
            inside = HalfPlane(inside, p, q, true);
        }
    }

    /// <summary>
    /// Keeps the left side of each edge of the counter-clockwise triangle s, which leaves the
    /// overlap of poly and s. An empty result means they do not overlap.
    /// </summary>
    static System.Collections.Generic.List<Vector2> Clip(System.Collections.Generic.List<Vector2> poly, Vector2[] s) {
        var result = poly;
        for (int edge = 0; edge < 3 && result.Count > 0; edge++) result = HalfPlane(result, s[edge], s[(edge + 1) % 3], true);
        return result;
    }

    /// <summary>
    /// One clipping step: keeps the vertices on the chosen side of line p→q and inserts the
    /// crossing point wherever an edge changes side. Points lying on the line are kept for both
    /// sides.
    /// </summary>
    static System.Collections.Generic.List<Vector2> HalfPlane(System.Collections.Generic.List<Vector2> poly, Vector2 p, Vector2 q, bool left) {
        var result = new System.Collections.Generic.List<Vector2>(poly.Count + 2);
        for (int i = 0; i < poly.Count; i++) {
            var current = poly[i]; var previous = poly[(i + poly.Count - 1) % poly.Count];
            float currentSide = Cross(q - p, current - p), previousSide = Cross(q - p, previous - p);
            bool currentIn = left ? currentSide >= 0 : currentSide <= 0, previousIn = left ? previousSide >= 0 : previousSide <= 0;
            if (currentIn) { if (!previousIn) result.Add(Cut(previous, current, previousSide, currentSide)); result.Add(current); }
            else if (previousIn) result.Add(Cut(previous, current, previousSide, currentSide));
        }
        return result;
    }

    /// <summary>
    /// With sa = 2 and sb = -1, the crossing lies two thirds of the way from a to b.
    /// </summary>
    static Vector2 Cut(Vector2 a, Vector2 b, float sa, float sb) => a + (b - a) * (sa / (sa - sb));
    /// <summary>
    /// Positive when b turns counter-clockwise from a.
    /// </summary>
    static float Cross(Vector2 a, Vector2 b) => a.X * b.Y - a.Y * b.X;
    /// <summary>
    /// Shoelace formula, returned unsigned.
    /// </summary>
    static float Area(System.Collections.Generic.List<Vector2> poly) {
        float area = 0; for (int i = 0; i < poly.Count; i++) area += Cross(poly[i], poly[(i + 1) % poly.Count]);
        return MathF.Abs(area) * .5f;
    }
    /// <summary>
    /// Barycentric weights (a, b, c) that sum to 1, so p = a gives (1, 0, 0). A degenerate triangle
    /// puts all the weight on a.
    /// </summary>
    static Vector3 Weights(Vector2 p, Vector2 a, Vector2 b, Vector2 c) {
        float denominator = Cross(b - a, c - a); if (MathF.Abs(denominator) < 1e-12f) return new Vector3(1, 0, 0);
        float u = Cross(p - a, c - a) / denominator, v = Cross(b - a, p - a) / denominator;
        return new Vector3(1 - u - v, u, v);
    }

    /// <summary>
    /// Cuts holds the winner triangles in this face's plane coordinates, and it stays null until
    /// the face first loses.
    /// </summary>
    sealed class Face { internal int Src, Index, Rank, Id, Piece; internal bool Fixed; internal Vector3 N, U, V, Centre; internal float D, Area; internal Vector2 PA, PB, PC; internal float MinU, MaxU, MinV, MaxV; internal System.Collections.Generic.List<Vector2[]>? Cuts; }

    /// <summary>
    /// Output is the Combine slot, and -1 marks context only. Combine overwrites Min and Max.
    /// </summary>
    internal sealed class Source { internal int Piece, Rank, Id, Output = -1; internal Vector3 Min, Max; internal Vector3[] Vertices = [], Normals = []; internal Vector2[] Uvs = []; internal int[] Triangles = []; }
    internal sealed class Built { internal readonly System.Collections.Generic.List<Vector3> Vertices = [], Normals = []; internal readonly System.Collections.Generic.List<Vector2> Uvs = []; internal readonly System.Collections.Generic.List<int> Triangles = []; }
}
