/*
 * Builds, and can fully undo, a graded side road with pavement, verge, retaining walls, a paved
 * turning circle and a railed brick fence, and answers terrain, clearance and placement queries
 * against it. Trace lays out a centreline of roughly 1 m samples from Start; Build runs it flat to
 * record bends and measure the effective run, then again with a grade that climbs from the sampled
 * town-road height to the ground just past the end. Build then hides props, moves signs, opens
 * invisible colliders and creates meshes through Strip, Wall and Part under Root, recording each
 * hidden object, moved sign, opened collider and mesh so Remove can reverse them. Ensure is the
 * repeated driver: it drops the road when a world piece overlaps its plan, adds the fence and wall
 * material once the renderer exists, and retries Build at most every 10 s. Shape, OnBed, Grass,
 * Clears and Blocks read Path, Bounds and the circle centre, and give neutral answers once Root is
 * gone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BaseBuilder;

internal static class HillRoad
{
    /// <summary>
    /// Half width of the carriageway: the road strip runs from -Lane to +Lane along Out, 6 m in
    /// all, and the walls, mouths and fillets measure from these edges.
    /// </summary>
    private const float Lane = 3f;
    /// <summary>
    /// Width of the left pavement, which lies from Lane to Lane + Walk (3 to 5 m) on the negative
    /// Out side.
    /// </summary>
    private const float Walk = 2f;
    /// <summary>
    /// Narrowest width of the right verge; Side widens it to 2 m near both ends. The same 0.6 m is
    /// also used for the seam sampling offset and the fence plinth height.
    /// </summary>
    private const float Verge = 0.6f;
    private const float Step = 1f;
    /// <summary>
    /// Bank slopes Shape applies beyond the bed: ground above the road may rise 1 m per metre
    /// outward (CutSlope), ground below may fall 1 / 0.67 ≈ 1.49 m per metre (FillSlope).
    /// </summary>
    private const float CutSlope = 1f;
    private const float FillSlope = 0.67f;
    /// <summary>
    /// Radius of the turning circle's kerb line; the arc, the fillets and the pavement ring follow
    /// it, and Bounds and Taken pad by it.
    /// </summary>
    private const float Circle = 8.5f;
    private const float Ring = 2f;
    private const float Flare = 5f;

    /// <summary>
    /// Horizontal (x, z) point where the new road joins the town road; Trace starts here heading
    /// 60°, the seam samples are taken around it, and Away measures distances from it.
    /// </summary>
    private static readonly Vector2 Start = new(139f, 11.67f);

    /// <summary>
    /// Fence polyline in (x, z); BuildFence spaces piers about 4 m apart along each leg and
    /// FenceGap measures distance to it.
    /// </summary>
    private static readonly Vector2[] FenceLine =
    {
        new(255f, 163f),
        new(255f, -20f),
        new(209f, -22f)
    };

    /// <summary>
    /// Readable progress and failure messages; Build clears and refills it, and Ensure joins them
    /// into the log when a build fails.
    /// </summary>
    internal static readonly List<string> Notes = new();

    /// <summary>
    /// Scene objects deactivated by Hide, reactivated by Remove.
    /// </summary>
    private static readonly List<GameObject> Hidden = new();

    /// <summary>
    /// Every mesh made by Part or BuildFence; Remove destroys them, since meshes created in code
    /// outlive the objects that show them.
    /// </summary>
    private static readonly List<Mesh> Meshes = new();

    /// <summary>
    /// For-sale sign transforms moved off the road, each with its original position for Remove to
    /// restore.
    /// </summary>
    private static readonly List<(Transform Sign, Vector3 From)> Moved = new();
    /// <summary>
    /// Colliders disabled where they crossed the road; Remove re-enables them.
    /// </summary>
    private static readonly List<Collider> Opened = new();
    /// <summary>
    /// Centreline samples: At is the position (y is the road height once graded), Out the
    /// horizontal unit vector to the road's right, and Dist the arc length along the unshifted
    /// trace.
    /// </summary>
    private static readonly List<(Vector3 At, Vector3 Out, float Dist)> Path = new();

    /// <summary>
    /// Arc-length span of each bend with the factor Ease caps the grade to there; only the flat
    /// pass of Trace fills it, and the graded pass reuses it.
    /// </summary>
    private static readonly List<(float From, float To, float Grade)> Bends = new();

    /// <summary>
    /// Where each road edge meets the turning circle, left (Sign -1) first, then right; set by
    /// Build from Mouth and read by Curve.
    /// </summary>
    private static (float Sign, float S, Vector3 At, Vector3 Out, Vector3 Edge)[] _mouths =
        Array.Empty<(float, float, Vector3, Vector3, Vector3)>();

    /// <summary>
    /// Per-point flags for a retaining wall on the left and right; BankWallLine fills both with
    /// Path's length, and Remove empties them.
    /// </summary>
    private static bool[] _wallLeft = Array.Empty<bool>();
    private static bool[] _wallRight = Array.Empty<bool>();

    /// <summary>
    /// Grid cells of 4 m that lie within reach of the bed, used by Grass as a quick prefilter
    /// before the full distance scan.
    /// </summary>
    private static readonly HashSet<(int, int)> Near = new();

    /// <summary>
    /// Road height at the join; the graded trace starts its climb here. Build resets it from
    /// surface samples.
    /// </summary>
    private static float _base = 0.05f;
    /// <summary>
    /// Target height at the far end, 0.15 m above the original ground 7 m past the last point.
    /// </summary>
    private static float _end;
    /// <summary>
    /// Rise per metre of effective run, chosen so the graded trace ends exactly at _end.
    /// </summary>
    private static float _grade;
    /// <summary>
    /// Kerb height above the road, sampled from the town sidewalks; pavement, verge and wall tops
    /// sit on it.
    /// </summary>
    private static float _kerb = 0.10f;

    /// <summary>
    /// World and revision last passed to Taken, so Ensure re-tests only when either changes.
    /// </summary>
    private static World? _checked;
    private static long _revision;
    /// <summary>
    /// Result of the last Taken test.
    /// </summary>
    private static bool _taken;
    /// <summary>
    /// Whether the retaining walls already carry the renderer's wall material.
    /// </summary>
    private static bool _walls;
    /// <summary>
    /// True once a failure has been logged, so repeated failures log once until a build succeeds or
    /// Forget runs.
    /// </summary>
    private static bool _failed;

    /// <summary>
    /// Earliest realtime at which Ensure may try Build again.
    /// </summary>
    private static float _retryAt;

    /// <summary>
    /// Arc length of the traced road, about 149 m for the fixed straights and bends; Side and Mouth
    /// read it.
    /// </summary>
    private static float _length;

    /// <summary>
    /// Layer copied from the first town-road piece and given to every object Part creates.
    /// </summary>
    private static int _layer;

    /// <summary>
    /// Fence object under Root; null until BuildFence succeeds and again after Remove.
    /// </summary>
    private static GameObject? _fence;

    /// <summary>
    /// Turning-circle centre, 7 m ahead of the last path point along the final heading, at the end
    /// height.
    /// </summary>
    private static Vector3 _circle;

    internal static GameObject? Root { get; private set; }

    /// <summary>
    /// Most queries test it through Inside, so they stop reshaping or blocking once Remove clears
    /// Root.
    /// </summary>
    internal static bool Active => Root != null;

    internal static IReadOnlyList<(Vector3 At, Vector3 Out, float Dist)> Points => Path;

    internal static IReadOnlyList<GameObject> HiddenObjects => Hidden;

    /// <summary>
    /// Lane plus pavement, 5 m: the distance from the centreline to the back of the left pavement.
    /// </summary>
    internal static float Width => Lane + Walk;

    /// <summary>
    /// Right verge width at arc length s: 2 m over the first 6 m, narrowing linearly to Verge by 14
    /// m, and, on roads longer than 40 m, widening back toward 2 m over the 8 m that start 14 m
    /// before the end. Example: s = 10 gives Lerp(2, 0.6, 0.5) = 1.3 m.
    /// </summary>
    private static float Side(float s)
    {
        const float margin = 14f;

        if (s < 6f)
        {
            return 2f;
        }

        if (s < margin)
        {
            return Mathf.Lerp(2f, Verge, (s - 6f) / 8f);
        }

        return _length > 40f && s > _length - margin
            ? Mathf.Lerp(Verge, 2f, Mathf.Min(1f, (s - (_length - margin)) / 8f))
            : Verge;
    }

    /// <summary>
    /// Distance from the centreline to the outside of the right verge: the 3 m lane plus Side(s),
    /// so 3.6 m along most of the road.
    /// </summary>
    internal static float RightEdge(float s)
    {
        return 3f + Side(s);
    }

    /// <summary>
    /// Identifies the built road by point count and turning-circle height; empty when nothing is
    /// built.
    /// </summary>
    internal static string Key => Active ? $"hillroad:{Path.Count}:{_circle.y:F2}" : "";

    /// <summary>
    /// West, south, east and north limits of the area the road may reshape, padded by Edge + 30 =
    /// 35.5 m around the path and the circle; set by Build.
    /// </summary>
    internal static (float West, float South, float East, float North) Bounds { get; private set; }

    /// <summary>
    /// Grade multiplier near bends: for every bend within 5 m of t, the factor rises linearly from
    /// that bend's cap at its edge to 1 at 5 m away, and the smallest factor wins. Example: cap
    /// 0.77 with t 2.5 m past the bend gives Lerp(0.77, 1, 0.5) ≈ 0.885.
    /// </summary>
    private static float Ease(float t)
    {
        var f = 1f;
        foreach (var (From, To, Cap) in Bends)
        {
            var gap = t < From ? From - t : t > To ? t - To : 0f;
            if (gap < 5f)
            {
                f = Math.Min(f, Mathf.Lerp(Cap, 1f, gap / 5f));
            }
        }

        return f;
    }

    /// <summary>
    /// Share of the full grade at arc length t: ramps from 0 to 1 over the first 10 m, is 1
    /// mid-road, falls to 0 over the 10 m that end 8 m before total so the last 8 m are level, and
    /// is scaled by Ease. Example: total 149 and t 133 give (149 - 8 - 133) / 10 = 0.8.
    /// </summary>
    private static float Profile(float t, float total)
    {
        return (t < 10f ? t / 10f : Math.Clamp((total - 8f - t) / 10f, 0f, 1f)) * Ease(t);
    }

    /// <summary>
    /// Sideways offset toward Out applied to the trace: smoothstepped from 0 to 4 m between s 16
    /// and 42, held at 4 m, and back to 0 between 66 and 92. Example: s = 29 is halfway up the
    /// first ramp, so Smooth gives 0.5 and the shift is 2 m.
    /// </summary>
    private static float Shift(float s)
    {
        float Smooth(float a, float b)
        {
            var t = Math.Clamp((s - a) / (b - a), 0f, 1f);
            return t * t * (3f - 2f * t);
        }

        return 4f * (Smooth(16f, 42f) - Smooth(66f, 92f));
    }

    /// <summary>
    /// Effective length of the climb: each segment's horizontal length weighted by Profile at its
    /// mid arc length. Trace adds height with exactly this weighting times _grade, so _grade = rise
    /// / Run lands the last point at the target. It reads the current Path, so a Trace must come
    /// first.
    /// </summary>
    private static float Run(float total)
    {
        var run = 0f;
        for (var i = 1; i < Path.Count; i++)
        {
            var (From, _, _) = Path[i - 1];
            var (To, _, _) = Path[i];
            run += Profile((Path[i - 1].Dist + Path[i].Dist) * 0.5f, total) *
                   new Vector2(To.x - From.x, To.z - From.z).magnitude;
        }

        return run;
    }

    /// <summary>
    /// Rebuilds Path from Start along the fixed sequence of straights and bends. With total &lt;= 0
    /// it is the flat pass: it resets Bends, records each bend's span and grade cap, and leaves
    /// every point at height 0. With a positive total it keeps the recorded Bends and integrates
    /// heights from _base, so the flat pass must run first.
    /// </summary>
    private static void Trace(float total)
    {
        Path.Clear();
        if (total <= 0f)
        {
            Bends.Clear();
        }

        var p = Start;
        // Heading in degrees measured from +z toward +x, so 60° points mostly along +x.
        var heading = 60f;
        var s = 0f;

        // Straight run in 1 m steps, the last step shorter when length isn't whole; a point is
        // added before each step, so the point at the run's end comes from the next Add.
        void Aim(float length)
        {
            for (var d = 0f; d < length; d++)
            {
                Add();
                var dir = new Vector2(Mathf.Sin(heading * Mathf.Deg2Rad), Mathf.Cos(heading * Mathf.Deg2Rad));
                var took = Math.Min(1f, length - d);
                p += dir * took;
                s += took;
            }
        }

        // Arc of the given radius turning by turn degrees, positive toward the Out side; it is
        // split into equal steps that each move along the current heading and then turn by an
        // equal share.
        void Bend(float radius, float turn)
        {
            var length = radius * Mathf.Abs(turn) * Mathf.Deg2Rad;
            if (total <= 0f)
            {
                // Radius of the inner lane edge at mid-bend, after the sideways Shift. A left turn
                // (negative) adds the shift and a right turn subtracts it. The cap is the ratio of
                // the inner lane edge to that radius. Example: the 9 m, -115° bend is centred near
                // s = 58.8, where Shift is 4, so shiftedRadius = 13 and cap = (13 - 3) / 13 ≈ 0.77.
                var shiftedRadius = radius + (turn < 0f ? Shift(s + length / 2f) : -Shift(s + length / 2f));
                var cap = (shiftedRadius - HillRoad.Lane) / shiftedRadius;
                Bends.Add((s, s + length, cap));
            }

            // Example: the 30 m, 55° bend is 28.8 m long, so 29 steps of about 0.99 m and 1.9°
            // each.
            var steps = Mathf.CeilToInt(length / Step);
            for (var i = 0; i < steps; i++)
            {
                Add();
                var dir = new Vector2(Mathf.Sin(heading * Mathf.Deg2Rad), Mathf.Cos(heading * Mathf.Deg2Rad));
                p += dir * (length / steps);
                s += length / steps;
                heading += turn / steps;
            }
        }

        // Records the current point shifted by Shift(s) along the right-hand perpendicular (cos h,
        // 0, -sin h), keeping that perpendicular as a provisional Out.
        void Add()
        {
            var direction = new Vector3(Mathf.Sin(heading * Mathf.Deg2Rad), 0f, Mathf.Cos(heading * Mathf.Deg2Rad));
            var across = new Vector3(direction.z, 0f, -direction.x);
            var offset = across * Shift(s);
            var at = new Vector3(p.x, 0f, p.y) + offset;
            Path.Add((at, across, s));
        }

        Aim(6f);
        Bend(30f, 55f);
        Aim(15f);
        Bend(9f, -115f);
        Aim(30f);
        Bend(70f, -8f);
        Aim(28f);
        Bend(24f, 32f);
        // Closes the path with the point at the end of the last bend.
        Add();
        _length = s;

        // Out is recomputed from the neighbouring points because the sideways shift turns the line
        // away from the traced heading; the ends use their single neighbour, and coincident
        // neighbours keep the provisional value.
        for (var i = 0; i < Path.Count; i++)
        {
            var (At, _, _) = Path[Math.Max(0, i - 1)];
            var (Aft, _, _) = Path[Math.Min(Path.Count - 1, i + 1)];
            var along = new Vector3(Aft.x - At.x, 0f, Aft.z - At.z);
            if (along.sqrMagnitude > 1e-6f)
            {
                along.Normalize();
                Path[i] = (Path[i].At, new Vector3(along.z, 0f, -along.x), Path[i].Dist);
            }
        }

        if (total <= 0f)
        {
            return;
        }

        // Heights accumulate segment by segment with the same weighting Run uses, so with the
        // grade Build derives the last point reaches _end.
        var height = _base;
        for (var i = 0; i < Path.Count; i++)
        {
            var (At, _, _) = Path[i];
            if (i > 0)
            {
                var (From, _, _) = Path[i - 1];
                height += _grade * Profile((Path[i - 1].Dist + Path[i].Dist) * 0.5f, total) *
                          new Vector2(At.x - From.x, At.z - From.z).magnitude;
            }

            Path[i] = (new Vector3(At.x, height, At.z), Path[i].Out, Path[i].Dist);
        }
    }

    /// <summary>
    /// Searches all loaded materials, preferring an exact name over one that only starts with it;
    /// null when neither exists.
    /// </summary>
    private static Material? Find(string name)
    {
        var all = Resources.FindObjectsOfTypeAll<Material>().Where(m => m != null).ToList();
        return all.FirstOrDefault(m => m.name == name) ??
               all.FirstOrDefault(m => m.name.StartsWith(name, StringComparison.Ordinal));
    }

    /// <summary>
    /// Half width of the flat road bed, 3 + 2 + 0.5 = 5.5 m; within it the ground is pinned to the
    /// road height.
    /// </summary>
    private static float Edge => Lane + Math.Max(Walk, Verge) + 0.5f;

    /// <summary>
    /// Whether (x, z) lies in Bounds; false while no road is built, which makes every query that
    /// calls it inert.
    /// </summary>
    private static bool Inside(float x, float z)
    {
        return Active && Bounds is var (West, South, East, North) &&
               x >= West && x <= East && z >= South && z <= North;
    }

    /// <summary>
    /// Distance from (x, z) to the nearer of the road line and the circle's bed, with the height
    /// the ground should take there.
    /// </summary>
    private static float Nearest(float x, float z, out float target)
    {
        return Nearest(x, z, out target, out _, out _);
    }

    /// <summary>
    /// The circle wins when its gap is smaller and reports seg -1, since no road segment applies;
    /// side keeps the road's value.
    /// </summary>
    private static float Nearest(float x, float z, out float target, out int seg, out float side)
    {
        var best = NearestRoad(x, z, out target, out seg, out side);

        var circle = CircleGap(x, z, out var onConcrete);
        if (circle < best)
        {
            best = circle;
            target = onConcrete;
            seg = -1;
        }

        return best;
    }

    /// <summary>
    /// Scans every segment, projects (x, z) onto it in the ground plane and keeps the closest.
    /// target is the road height at the projection less 6 cm, so shaped ground sits just under the
    /// road meshes. side is a 2D cross product, positive on the Out (right) side; seg stays -1 if
    /// Path has no segment of non-zero length.
    /// </summary>
    private static float NearestRoad(float x, float z, out float target, out int seg, out float side)
    {
        var best = float.MaxValue;
        target = 0f;
        seg = -1;
        side = 0f;
        for (var i = 0; i + 1 < Path.Count; i++)
        {
            var (At, _, _) = Path[i];
            var (Next, _, _) = Path[i + 1];
            var (dx, dz) = (Next.x - At.x, Next.z - At.z);
            var span = dx * dx + dz * dz;
            // Zero-length segments are skipped, since the projection would divide by zero.
            if (span < 1e-6f)
            {
                continue;
            }

            var u = Math.Clamp(((x - At.x) * dx + (z - At.z) * dz) / span, 0f, 1f);
            var (sx, sz) = (At.x + dx * u, At.z + dz * u);
            var dist = Mathf.Sqrt((x - sx) * (x - sx) + (z - sz) * (z - sz));
            if (dist < best)
            {
                best = dist;
                target = At.y + (Next.y - At.y) * u - 0.06f;
                seg = i;
                side = (x - At.x) * dz - (z - At.z) * dx;
            }
        }

        return best;
    }

    /// <summary>
    /// Distance from the circle centre minus 5.5 m (11 - Edge), so the result is within Edge, the
    /// bed test, out to 11 m from the centre. Example: 8 m from the centre gives 2.5, inside the
    /// bed; 14 m gives 8.5, 3 m past it.
    /// </summary>
    private static float CircleGap(float x, float z, out float target)
    {
        target = _circle.y - 0.06f;
        return Mathf.Sqrt((x - _circle.x) * (x - _circle.x) + (z - _circle.z) * (z - _circle.z)) -
               (11f - Edge);
    }

    /// <summary>
    /// Position and Out at arc length s, by a linear scan for the bracketing points and
    /// interpolation between them; s beyond either end clamps to the first or last segment. Needs
    /// at least two points.
    /// </summary>
    private static (Vector3 At, Vector3 Across) PathAt(float s)
    {
        var i = 0;
        while (i + 2 < Path.Count && Path[i + 1].Dist < s)
        {
            i++;
        }

        var (A, oa, sa) = Path[i];
        var (B, ob, sb) = Path[i + 1];
        var u = sb > sa ? Math.Clamp((s - sa) / (sb - sa), 0f, 1f) : 0f;
        return (Vector3.Lerp(A, B, u), Vector3.Lerp(oa, ob, u));
    }

    /// <summary>
    /// Finds the arc length where a point 8 m out on the given side is 13.5 m from the circle
    /// centre. That point is the pivot of the 5 m fillet Curve draws: the lane edge 3 m out is 5 m
    /// from it, and the 8.5 m kerb line of the circle is also 5 m from it, so both fillet ends lie
    /// on one radius.
    /// </summary>
    private static (float Sign, float S, Vector3 At, Vector3 Out, Vector3 Edge) Mouth(float sign)
    {
        float Gap(float s)
        {
            var (at, across) = PathAt(s);
            var edge = at + across * (sign * 8f);
            return new Vector2(edge.x - _circle.x, edge.z - _circle.z).magnitude - 13.5f;
        }

        var from = Math.Max(0f, _length - 30f);
        var to = _length;
        // Bisection over the last 30 m: a positive Gap means the point is still outside 13.5 m, so
        // the search moves forward. Forty halvings shrink the 30 m bracket far below a millimetre.
        for (var pass = 0; pass < 40; pass++)
        {
            var mid = (from + to) * 0.5f;
            if (Gap(mid) > 0f)
            {
                from = mid;
            }
            else
            {
                to = mid;
            }
        }

        var (At, Out) = PathAt(from);
        // Returns the side, the arc length, the lane-edge point, Out turned to point away from the
        // road on that side, and the pivot.
        return (sign, from, At + Out * (sign * 3f), Out * sign, At + Out * (sign * 8f));
    }

    /// <summary>
    /// Distance from the centreline to the outside of the road on one side: the right verge edge
    /// for a positive side, the back of the 5 m pavement otherwise.
    /// </summary>
    private static float Outer(int i, float side)
    {
        return side > 0f ? RightEdge(Path[i].Dist) : Lane + Walk;
    }

    internal static bool WallAt(int i, bool right)
    {
        return Walled(i, right ? 1f : -1f);
    }

    /// <summary>
    /// Out-of-range indices, including the -1 Nearest reports for the circle, count as unwalled;
    /// both arrays are filled together with one length, so one bound serves both.
    /// </summary>
    private static bool Walled(int i, float side)
    {
        return i >= 0 && i < _wallRight.Length && (side > 0f ? _wallRight[i] : _wallLeft[i]);
    }

    /// <summary>
    /// Terrain height to use at (x, z) given the natural height. Each feature becomes a band [low,
    /// high]: inside Edge the band is the feature's target height, beyond it the band widens by the
    /// cut and fill slopes. Example: 2 m past Edge of a road at 5 m gives low 5 - 2 / 0.67 ≈ 2.0
    /// and high 7, so ground at 1 m is raised to about 2.0 and ground at 9 m is cut to 7.
    /// </summary>
    internal static float Shape(float x, float z, float height)
    {
        if (!Inside(x, z))
        {
            return height;
        }

        var low = float.NegativeInfinity;
        var high = float.PositiveInfinity;

        void Limit(float gap, float target)
        {
            if (gap <= Edge)
            {
                low = Math.Max(low, target);
                high = Math.Min(high, target);
            }
            else
            {
                var off = gap - Edge;
                low = Math.Max(low, target - off / FillSlope);
                high = Math.Min(high, target + off / CutSlope);
            }
        }

        var d = NearestRoad(x, z, out var road, out var seg, out var offset);

        // When the natural ground is below the road, that side is walled, and the point lies
        // beyond 0.2 m short of the road's outer edge, the road sets no band, so the wall holds
        // the drop instead of a fill bank.
        if (!(height < road && Walled(seg, offset) &&
              d > Outer(seg, offset) - 0.2f))
        {
            Limit(d, road);
        }

        // The circle always sets a band, walled or not.
        Limit(CircleGap(x, z, out var onConcrete), onConcrete);
        // If the road and circle bands don't overlap, the midpoint of the two limits splits the
        // difference; otherwise the natural height is clamped into the band.
        return low > high ? (low + high) * 0.5f : Math.Clamp(height, low, high);
    }

    /// <summary>
    /// Whether (x, z) is on the flat bed of the road or the circle.
    /// </summary>
    internal static bool OnBed(float x, float z)
    {
        return Inside(x, z) && Nearest(x, z, out _) <= Edge;
    }

    /// <summary>
    /// The Bounds rectangle as a Unity box centred at y 10 and 120 m tall, so it spans heights -50
    /// to 70.
    /// </summary>
    internal static Bounds Area => new(
        new Vector3((Bounds.West + Bounds.East) * 0.5f, 10f, (Bounds.South + Bounds.North) * 0.5f),
        new Vector3(Bounds.East - Bounds.West, 120f, Bounds.North - Bounds.South));

    /// <summary>
    /// Indices of the 4 m grid cell; Floor keeps negative coordinates in the right cell, so x = -1
    /// maps to -1, not 0.
    /// </summary>
    private static (int, int) Cell(float x, float z)
    {
        return ((int)Mathf.Floor(x / 4f), (int)Mathf.Floor(z / 4f));
    }

    /// <summary>
    /// Marks each 4 m cell within reach of a path point (Edge + 2 = 7.5 m) or of the circle centre
    /// (12.5 m).
    /// </summary>
    private static void MarkNear()
    {
        void Around(Vector3 c, float r)
        {
            // The loops run 4 m past c + r so the cell holding the far edge is reached even when c
            // - r isn't on a cell boundary.
            for (var x = c.x - r; x <= c.x + r + 4f; x += 4f)
            {
                for (var z = c.z - r; z <= c.z + r + 4f; z += 4f)
                {
                    Near.Add(Cell(x, z));
                }
            }
        }

        Near.Clear();
        foreach (var (At, _, _) in Path)
        {
            Around(At, Edge + 2f);
        }

        Around(_circle, 12.5f);
    }

    /// <summary>
    /// The cell lookup rejects far objects before the full Nearest scan; the bed plus 0.3 m counts.
    /// </summary>
    internal static bool Grass(Bounds b)
    {
        var p = b.center;
        return Inside(p.x, p.z) && Near.Contains(Cell(p.x, p.z)) && Nearest(p.x, p.z, out _) <= Edge + 0.3f;
    }

    internal static bool Fenced => _fence != null;

    internal static IReadOnlyList<Vector2> FencePoints => FenceLine;

    /// <summary>
    /// Shortest horizontal distance from (x, z) to any leg of the fence line.
    /// </summary>
    private static float FenceGap(float x, float z)
    {
        var best = float.MaxValue;
        for (var i = 0; i + 1 < FenceLine.Length; i++)
        {
            var a = FenceLine[i];
            var ab = FenceLine[i + 1] - a;
            // The projection is clamped to the leg, so points beyond an end measure to that end.
            var u = Math.Clamp(Vector2.Dot(new Vector2(x, z) - a, ab) / ab.sqrMagnitude, 0f, 1f);
            best = Math.Min(best, Vector2.Distance(new Vector2(x, z), a + ab * u));
        }

        return best;
    }

    /// <summary>
    /// Height of the nearest hit on a 140 m ray cast down from y 90. Terrain counts as soil; other
    /// colliders count only if at least 2 m wide in x, not part of the road and not named Cube, and
    /// return Land false. With no hit it falls back to the original ground height, or 0, as soil.
    /// </summary>
    private static (float Y, bool Land) Footing(Vector2 p)
    {
        foreach (var h in Physics.RaycastAll(new Vector3(p.x, 90f, p.y), Vector3.down, 140f, -5,
                     QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
        {
            var terrain = h.collider != null && h.collider.TryCast<TerrainCollider>() != null;
            if (h.collider == null)
            {
                continue;
            }

            if (!terrain)
            {
                var b = h.collider.bounds;
                if (b.size.x < 2f || (Root != null && h.collider.transform.IsChildOf(Root.transform)) ||
                    h.collider.name == "Cube")
                {
                    continue;
                }
            }

            return (h.point.y, terrain);
        }

        return (GroundShaper.Original(p.x, p.y) ?? 0f, true);
    }

    /// <summary>
    /// Places piers along FenceLine, sets them on the ground, and builds brick, stone and iron
    /// meshes plus box colliders for piers and panels under a fence object parented to Root.
    /// Without the renderer or Root it does nothing, leaving _fence null so Ensure calls it again
    /// later.
    /// </summary>
    private static void BuildFence()
    {
        var r = BuilderMod.Instance?.Renderer;
        if (r == null || Root == null)
        {
            return;
        }

        var spans = new List<Vector3>();
        var soil = new List<bool>();
        void Post(Vector2 spot)
        {
            var (ground, bed) = Footing(spot);
            spans.Add(new Vector3(spot.x, ground, spot.y));
            soil.Add(bed);
        }

        for (var leg = 0; leg + 1 < FenceLine.Length; leg++)
        {
            var a = FenceLine[leg];
            var b = FenceLine[leg + 1];
            // Spans per leg round the leg length to whole 4 m pieces, at least one. Example: the
            // first leg is 183 m, so 46 spans of about 3.98 m; the second is about 46.04 m, so 12
            // spans of about 3.84 m; with the last corner that makes 59 piers.
            var per = Math.Max(1, Mathf.RoundToInt(Vector2.Distance(a, b) / 4f));
            for (var i = 0; i < per; i++)
            {
                Post(a + (b - a) * ((float)i / per));
            }
        }

        Post(FenceLine[^1]);

        // Leading piers whose ground is below 0.5 m are dropped, keeping at least two, which the
        // note at the end relies on.
        while (spans.Count > 2 && spans[0].y < 0.5f)
        {
            spans.RemoveAt(0);
            soil.RemoveAt(0);
        }

        var land = spans.Select(_ => true).ToList();

        // From each end, piers before the first one standing on terrain are moved to that pier's
        // height and marked to get no pier, so only railings cross them. If no pier stands on
        // terrain, or the end pier already does, that end stays as found.
        foreach (var fromLast in new[] { false, true })
        {
            var end = fromLast ? spans.Count - 1 : 0;
            var step = fromLast ? -1 : 1;
            var good = end;
            while (good >= 0 && good < spans.Count && !soil[good])
            {
                good += step;
            }

            if (good >= 0 && good < spans.Count && good != end)
            {
                for (var i = end; i != good; i += step)
                {
                    spans[i] = new Vector3(spans[i].x, spans[good].y, spans[i].z);
                    land[i] = false;
                }
            }
        }

        _fence = new GameObject("Hill fence");
        _fence.transform.SetParent(Root.transform, false);

        var brick = new Bits();
        var stone = new Bits();
        var iron = new Bits();
        foreach (var (p, kept) in spans.Select((p, i) => (p, land[i])))
        {
            if (!kept)
            {
                continue;
            }

            // Pier: a 0.35 m square of brick from 0.35 m below the footing to 1.60 m, topped by a
            // 0.43 m stone cap to 1.67 m. The collider below, centred 0.625 m up and 1.95 m tall,
            // spans the same -0.35 to 1.60 m.
            brick.Block(
                (s, y, z) => p + new Vector3(s, y, z), -0.175f, 0.175f, -0.35f, 1.60f, 0.175f);
            stone.Block(
                (s, y, z) => p + new Vector3(s, y, z), -0.215f, 0.215f, 1.60f, 1.67f, 0.215f);

            var pier = new GameObject("Fence pier");
            pier.transform.SetParent(_fence.transform, false);
            pier.transform.position = p + Vector3.up * 1.25f * 0.5f;
            pier.AddComponent<BoxCollider>().size = new Vector3(0.35f, 1.95f, 0.35f);
        }

        for (var leg = 0; leg + 1 < spans.Count; leg++)
        {
            var a = spans[leg];
            var b = spans[leg + 1];
            var along = new Vector3(b.x - a.x, 0f, b.z - a.z);
            var len = along.magnitude;
            if (len < 0.5f)
            {
                continue;
            }

            var dir = along / len;
            var side = new Vector3(-dir.z, 0f, dir.x);

            // Maps (along, height, sideways) in this span to world space, with heights following
            // the straight line between the two footings.
            Vector3 Run(float s, float y, float z)
            {
                return a + dir * s + side * z + Vector3.up * (y + (b.y - a.y) * s / len);
            }

            // Panels start and stop 0.175 m in, at the faces of the 0.35 m piers.
            var from = 0.175f;
            var to = len - 0.175f;

            // Brick plinth from -0.35 m to 0.6 m, stone coping to 0.66 m, then 3 cm iron rails at
            // 0.72 m and 1.47 m; the next step, 2.22 m, fails the loop test.
            brick.Block(Run, from, to, -0.350f, Verge, 0.110f, ends: false);
            stone.Block(Run, from, to, Verge, 0.66f, 0.140f, ends: false);

            for (var rail = 0.72f; rail < 1.51f; rail += 0.75f)
            {
                iron.Block(Run, from, to, rail, rail + 0.03f, 0.015f, ends: false);
            }

            // Bars about 0.12 m apart, one more bar than gaps. Example: a 3.98 m span leaves 3.63
            // m between piers, giving 30 gaps and 31 bars, the first and last 6 cm in from the
            // pier faces.
            var posts = Math.Max(1, Mathf.RoundToInt((to - from) / 0.12f));
            for (var post = 0; post <= posts; post++)
            {
                var s = from + 0.06f + post * (to - from - 0.12f) / posts;
                var foot = Run(s, 0f, 0f);
                // Each bar is a 2.2 cm square standing upright from 0.75 m to 1.56 m above its
                // foot on the sloped line.
                iron.Block((v, w, g) => foot + dir * (v - s) + side * g + Vector3.up * w,
                    s - 0.011f, s + 0.011f, 0.75f, 1.56f, 0.011f);

                var spear = foot + Vector3.up * 1.63f;
                var hinge = foot + Vector3.up * 1.56f - dir * 0.022f;
                var neck = foot + Vector3.up * 1.56f + dir * 0.022f;
                // Spear tips: each quad repeats the spear point, so it draws one real triangle per
                // side, from the bar top up to a point 7 cm higher.
                iron.Quad(neck + side * 0.011f, spear + side * 0.011f, spear + side * 0.011f, hinge + side * 0.011f);
                iron.Quad(hinge - side * 0.011f, spear - side * 0.011f, spear - side * 0.011f,
                    neck - side * 0.011f);
            }

            var at = Run(len * 0.5f, 0.65f, 0f);
            var face = b - a;
            var direction = face.normalized;
            // The panel box looks along the span's sideways direction, flipped so its up axis, the
            // cross with the span direction, points upward; its local x then runs along the span.
            var up = side;
            if (Vector3.Cross(up, direction).y < 0f)
            {
                up = -up;
            }

            var plate = new GameObject("Fence panel");
            plate.transform.SetParent(_fence.transform, false);
            plate.transform.SetPositionAndRotation(at, Quaternion.LookRotation(up, Vector3.Cross(up, direction)));
            // A box 1.9 m tall around a centre 0.65 m up covers -0.3 to 1.6 m, 0.3 m thick and as
            // long as the 3D span.
            plate.AddComponent<BoxCollider>().size = new Vector3(Vector3.Distance(a, b), 1.90f, 0.300f);
        }

        // One mesh per material; 32-bit indices lift the 65,535-vertex limit of 16-bit ones. Each
        // mesh is recorded for Remove.
        foreach (var (name, bits, material) in new[]
                 {
                     ("brick", brick, r.Design(WallMat.Body, BuildStyle.Brick)),
                     ("stone", stone, r.Design(WallMat.Stone, BuildStyle.Brick)),
                     ("iron", iron, r.Design(WallMat.Iron, BuildStyle.Brick))
                 })
        {
            var mesh = new Mesh
            {
                name = $"Build-A-Base hill fence {name}",
                indexFormat = UnityEngine.Rendering.IndexFormat.UInt32
            };
            Meshes.Add(mesh);
            mesh.vertices = bits.V.ToArray();
            mesh.normals = bits.N.ToArray();
            mesh.uv = bits.U.ToArray();
            mesh.triangles = bits.T.ToArray();
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();

            var part = new GameObject($"Hill fence {name}");
            part.transform.SetParent(_fence.transform, false);
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            part.AddComponent<MeshRenderer>().sharedMaterial = material;
        }

        // Total 3D length along the piers, for the note.
        var reach = 0f;
        for (var i = 0; i + 1 < spans.Count; i++)
        {
            reach += Vector3.Distance(spans[i], spans[i + 1]);
        }

        Notes.Add(
            $"hill fence: {spans.Count} brick piers with iron railings between them, {reach:F0} m, from {spans[0]:F0} to {spans[^1]:F0}");
    }

    /// <summary>
    /// Whether an object with these bounds should be cleared. Non-rocks within 4.5 m of a built
    /// fence go. Otherwise only objects inside Bounds are considered, and rocks wider than 6 m or
    /// taller than 5 m stay. The rest go when their centre is within Edge plus half their larger
    /// width, at most 3 m, of the road or circle, or where Shape moves the natural ground by more
    /// than 0.3 m. Example: a 2 m bush goes up to 6.5 m from the road line.
    /// </summary>
    internal static bool Clears(Bounds b, bool rock)
    {
        var h = b.center;
        if (Fenced && !rock && FenceGap(h.x, h.z) < 4.5f)
        {
            return true;
        }

        if (!Inside(h.x, h.z))
        {
            return false;
        }

        var s = b.size;

        if (rock && (s.x > 6f || s.z > 6f || s.y > 5f))
        {
            return false;
        }

        return Nearest(h.x, h.z, out _) <= Edge + Math.Min(3f, Math.Max(s.x, s.z) * 0.5f) ||
               GroundShaper.Natural(h.x, h.z) is float high && Math.Abs(Shape(h.x, h.z, high) - high) > 0.3f;
    }

    /// <summary>
    /// Whether a placed rectangle conflicts with the road. With a fence, the rectangle blocks when
    /// the fence comes within its half diagonal plus 1 m of its centre. Otherwise it blocks when
    /// any path sample lies within Edge of it or the circle centre within 11 m. Only the 1 m
    /// samples are tested, not the segments between them.
    /// </summary>
    internal static bool Blocks(RoadGeometry.Rect r)
    {
        // Distance from a point to the rectangle, 0 when the point is inside.
        static float Gap(RoadGeometry.Rect h, float x, float z)
        {
            var dx = Math.Max(0f, Math.Max(h.MinX - x, x - h.MaxX));
            var dz = Math.Max(0f, Math.Max(h.MinZ - z, z - h.MaxZ));
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        if (!Active)
        {
            return false;
        }

        if (Fenced)
        {
            var cx = (r.MinX + r.MaxX) * 0.5f;
            var cz = (r.MinZ + r.MaxZ) * 0.5f;
            var half = Mathf.Sqrt((r.MaxX - r.MinX) * (r.MaxX - r.MinX) +
                                  (r.MaxZ - r.MinZ) * (r.MaxZ - r.MinZ)) * 0.5f;
            if (FenceGap(cx, cz) < half + 1f)
            {
                return true;
            }
        }

        // Rectangles wholly outside Bounds can't reach the bed.
        if (r.MaxX < Bounds.West || r.MinX > Bounds.East || r.MaxZ < Bounds.South || r.MinZ > Bounds.North)
        {
            return false;
        }

        foreach (var (At, _, _) in Path)
        {
            if (Gap(r, At.x, At.z) < Edge)
            {
                return true;
            }
        }

        return Gap(r, _circle.x, _circle.z) < 11f;
    }

    /// <summary>
    /// Turns the lists into a mesh on a child of Root at the road layer. If the summed normals
    /// point against facing, every triangle's winding is swapped in the caller's tri list and
    /// normals recomputed, so facing only needs to name the rough side. twoSided appends a second
    /// copy of the vertices with reversed triangles so the surface shows from both sides. Root must
    /// already exist.
    /// </summary>
    private static GameObject Part(string name, Material? material, List<Vector3> v, List<Vector2> uv,
        List<int> tri, bool solid, Vector3 facing, bool twoSided)
    {
        var mesh = new Mesh
        {
            name = $"Build-A-Base hill road {name}",
            indexFormat = UnityEngine.Rendering.IndexFormat.UInt32
        };
        Meshes.Add(mesh);
        mesh.vertices = v.ToArray();
        mesh.uv = uv.ToArray();
        mesh.triangles = tri.ToArray();
        mesh.RecalculateNormals();

        var up = Vector3.zero;
        foreach (var n in mesh.normals)
        {
            up += n;
        }

        if (Vector3.Dot(up, facing) < 0)
        {
            for (var i = 0; i < tri.Count; i += 3)
            {
                (tri[i + 1], tri[i + 2]) = (tri[i + 2], tri[i + 1]);
            }

            mesh.triangles = tri.ToArray();
            mesh.RecalculateNormals();
        }

        if (twoSided)
        {
            var n = v.Count;
            var both = new List<Vector3>(v);
            both.AddRange(v);
            var bothUv = new List<Vector2>(uv);
            bothUv.AddRange(uv);
            var more = new List<int>(tri);
            for (var i = 0; i < tri.Count; i += 3)
            {
                more.AddRange(new[] { tri[i] + n, tri[i + 2] + n, tri[i + 1] + n });
            }

            mesh.vertices = both.ToArray();
            mesh.uv = bothUv.ToArray();
            mesh.triangles = more.ToArray();
            mesh.RecalculateNormals();
        }

        mesh.RecalculateBounds();
        mesh.RecalculateTangents();
        var part = new GameObject(name);
        part.transform.SetParent(Root.transform, false);
        part.layer = _layer;
        part.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = part.AddComponent<MeshRenderer>();
        if (material != null) renderer.sharedMaterial = material;
        if (solid) part.AddComponent<MeshCollider>().sharedMesh = mesh;

        return part;
    }

    /// <summary>
    /// Grid mesh along Path: one row per point whose Dist is at most until, with a column per
    /// across value placed by at(index, value), plus an interpolated row exactly at until when it
    /// falls between points. Example: until 140.3 between points at 140 and 141 adds a row 30% of
    /// the way along. Each cell of rows and columns becomes two triangles; with fewer than two rows
    /// or columns nothing is built.
    /// </summary>
    private static void Strip(string name, Material? material, Func<int, float, Vector3> at, float[] across,
        Func<int, float, Vector2> uv, bool solid, Vector3 facing, bool twoSided, float until)
    {
        var v = new List<Vector3>();
        var u = new List<Vector2>();
        var t = new List<int>();
        var w = across.Length;

        var n = 0;
        while (n < Path.Count && Path[n].Dist <= until)
        {
            n++;
        }

        for (var i = 0; i < n; i++)
        {
            foreach (var k in across)
            {
                v.Add(at(i, k));
                u.Add(uv(i, k));
            }
        }

        // The cut row needs a following point, so none is added when every point lies within
        // until.
        if (n > 0 && n < Path.Count && Path[n - 1].Dist < until)
        {
            var i = n - 1;
            var f = (until - Path[i].Dist) / (Path[i + 1].Dist - Path[i].Dist);
            foreach (var k in across)
            {
                v.Add(Vector3.Lerp(at(i, k), at(i + 1, k), f));
                u.Add(Vector2.Lerp(uv(i, k), uv(i + 1, k), f));
            }

            n++;
        }

        for (var i = 0; i + 1 < n; i++)
        {
            for (var k = 0; k + 1 < w; k++)
            {
                var a = i * w + k;
                var b = a + 1;
                var c = a + w;
                var d = c + 1;
                t.AddRange(new[] { a, c, b, b, c, d });
            }
        }

        if (t.Count > 0)
        {
            Part(name, material, v, u, t, solid, facing, twoSided);
        }
    }

    /// <summary>
    /// Retaining wall 0.3 m thick along points from..to on side sign (+1 right), standing at the
    /// road's outer edge, all heights relative to the road. The front face runs from just under the
    /// kerb to the top at kerb + 0.55 m, the back face down to 0.4 m under the natural ground just
    /// behind it; five-sided caps close both ends and invisible rails stand on tall stretches.
    /// </summary>
    private static void Wall(int from, int to, float sign, Material? material)
    {
        // Facing hint for the front and back faces, taken at the run's middle point.
        var away = Path[(from + to) / 2].Out * sign;

        Vector3 At(int i, float outward, float y)
        {
            return Path[i].At + Path[i].Out * (sign * (Outer(i, sign) + outward)) + Vector3.up * y;
        }

        float Top(int i)
        {
            // Top height above the road, the same at every point.
            return _kerb + 0.55f;
        }

        // Example: road at 4 m, ground behind at 2.5 m, kerb 0.1 m: Min(0.6, 2.5 - 0.4 - 4) =
        // -1.9, so the back face is 2.55 m tall. Missing ground falls back to the road height,
        // giving -0.4; the Min keeps the foot at least 5 cm under the top.
        float Foot(int i)
        {
            var back = At(i, 0.3f, 0f);
            return Math.Min(Top(i) - 0.05f,
                (GroundShaper.Natural(back.x, back.z) ?? Path[i].At.y) - 0.4f - Path[i].At.y);
        }

        // Two-row strip from index from to to, rows k = 0 and 1; u is half the arc length, v comes
        // from the callback, and the result is solid and two-sided.
        void Face(string name, Func<int, float, Vector3> at, Func<int, float, float> v, Vector3 facing)
        {
            var verts = new List<Vector3>();
            var uv = new List<Vector2>();
            var tri = new List<int>();
            for (var i = from; i <= to; i++)
            {
                for (var k = 0; k < 2; k++)
                {
                    verts.Add(at(i, k));
                    uv.Add(new Vector2(Path[i].Dist * 0.5f, v(i, k)));
                }
            }

            for (var i = 0; i < to - from; i++)
            {
                var a = i * 2;
                tri.AddRange(new[] { a, a + 2, a + 1, a + 1, a + 2, a + 3 });
            }

            Part(name, material, verts, uv, tri, true, facing, true);
        }

        Face("Retaining wall face", (i, k) => At(i, 0f, k == 0f ? _kerb - 0.02f : Top(i)),
            (_, k) => k == 0f ? 0f : 0.275f, -away);
        Face("Retaining wall top", (i, k) => At(i, k * 0.3f, Top(i)), (_, k) => k * 0.3f * 0.5f, Vector3.up);
        Face("Retaining wall back", (i, k) => At(i, 0.3f, k == 0f ? Foot(i) : Top(i)),
            (i, k) => k == 0f ? 0f : (Top(i) - Foot(i)) * 0.5f, away);

        // End caps: kerb edge, top front, top back, back foot and front foot, fanned from the
        // first corner.
        foreach (var i in new[] { from, to })
        {
            var face = new List<Vector3>
            {
                At(i, 0f, _kerb - 0.02f),
                At(i, 0f, Top(i)),
                At(i, 0.3f, Top(i)),
                At(i, 0.3f, Foot(i)),
                At(i, 0f, Foot(i))
            };
            var uv = face.Select(p =>
                new Vector2(Vector3.Dot(p - face[0], Path[i].Out) * 0.5f, (p.y - face[0].y) * 0.5f)).ToList();
            Part("Retaining wall end", material, face, uv, new List<int> { 0, 1, 2, 0, 2, 3, 0, 3, 4 },
                true, Vector3.Cross(Path[i].Out, Vector3.up) * (i == from ? -1 : 1), true);
        }

        // Invisible 1.5 m rails sit on the wall between neighbouring points where either stands at
        // least 1.2 m above its foot; centred 0.75 m above the top, they span the top to 1.5 m
        // over it.
        for (var i = from; i < to; i++)
        {
            if (Top(i) - Foot(i) < 1.2f && Top(i + 1) - Foot(i + 1) < 1.2f)
            {
                continue;
            }

            var a = At(i, 0.15f, Top(i) + 0.75f);
            var b = At(i + 1, 0.15f, Top(i + 1) + 0.75f);
            var along = b - a;
            if (along.sqrMagnitude < 1e-4f)
            {
                continue;
            }

            var rail = new GameObject("Rail above the retaining wall");
            rail.transform.SetParent(Root.transform, false);
            rail.transform.SetPositionAndRotation((a + b) * 0.5f, Quaternion.LookRotation(along));
            rail.AddComponent<BoxCollider>().size = new Vector3(0.3f, 1.5f, along.magnitude + 0.1f);
        }
    }

    /// <summary>
    /// Horizontal distance from Start to the mean of the object's renderer centres, or to its
    /// position when it has no renderer.
    /// </summary>
    private static float Away(Transform t)
    {
        var pts = t.GetComponentsInChildren<Renderer>().Where(r => r != null).Select(r => r.bounds.center)
            .ToList();
        var at = pts.Count > 0 ? pts.Aggregate(Vector3.zero, (s, p) => s + p) / pts.Count : t.position;
        return Vector2.Distance(new Vector2(at.x, at.z), Start);
    }

    /// <summary>
    /// Only active objects are recorded, so Remove reactivates nothing that was already hidden.
    /// </summary>
    private static void Hide(GameObject go)
    {
        if (go.activeSelf)
        {
            go.SetActive(false);
            Hidden.Add(go);
        }
    }

    /// <summary>
    /// Builds the road from scratch, returning false with a reason in Notes when materials, the
    /// three town-road pieces or the hill's ground aren't found. Order matters: surface samples and
    /// the flat trace come first, the graded trace needs the grade measured on the flat one, scene
    /// edits happen before Root is created, and every Part call comes after it.
    /// </summary>
    internal static bool Build()
    {
        Remove();
        Notes.Clear();

        var road = Find("straight road 10m mat");
        var edge = Find("straight road 10m mat nolines") ?? road;
        var walk = Find("Straightroad_10m_sidewalks");
        if (road == null || walk == null)
        {
            Notes.Add("the town's road materials aren't loaded yet");
            return false;
        }

        var ends = new List<Transform>();
        foreach (var name in new[] { "Road straight 10m (35)", "Road straight 10m (36)", "Road Cap (4)" })
        {
            // Of the objects with this name in the Main scene, the one nearest Start; it must be
            // within 30 m.
            var t = UnityEngine.Object.FindObjectsOfType<Transform>().Where(x =>
                        x != null && x.name == name && x.gameObject.scene.name == "Main")
                    .OrderBy(Away)
                    .FirstOrDefault();

            if (t == null || Away(t) > 30f)
            {
                Notes.Add(
                    $"the dead end behind the chapel isn't where it should be: {name}{(t == null ? " is missing" : $" is {Away(t):F0} m away")}");
                return false;
            }

            ends.Add(t);
        }

        var seam = new Vector3(Start.x, 0f, Start.y);
        var ahead = new Vector3(Mathf.Sin(60f * Mathf.Deg2Rad), 0f, Mathf.Cos(60f * Mathf.Deg2Rad));
        var across = new Vector3(ahead.z, 0f, -ahead.x);
        // Point on the town-road side of the join: 0.6 m back from Start against the heading and a
        // metres across it.
        Vector3 Seam(float a)
        {
            return seam - ahead * Verge + across * a;
        }

        // Height of the nearest non-terrain hit from 3 m above to 3 m below, skipping the
        // town-road pieces about to be hidden; null when nothing else is hit.
        float? Surface(Vector3 at)
        {
            foreach (var h in Physics.RaycastAll(at + Vector3.up * 3f, Vector3.down, 6f, -5,
                         QueryTriggerInteraction.Ignore).OrderBy(hit => hit.distance))
            {
                if (h.collider == null || h.collider.TryCast<TerrainCollider>() != null ||
                    ends.Any(e => h.collider.transform.IsChildOf(e)))
                {
                    continue;
                }

                return h.point.y;
            }

            return null;
        }

        // Road height at the join: the mean of hits at five points across the lane, clamped to
        // ±0.5 m, or 0.05 when none hit.
        var heights = new[] { -2f, -1f, 0f, 1f, 2f }
            .Select(a => Surface(Seam(a))).Where(y => y.HasValue).Select(y => y!.Value).ToList();
        _base = heights.Count > 0 ? Math.Clamp(heights.Average(), -0.5f, 0.5f) : 0.05f;

        // Kerb height: hits 4 m either side count only when 3 to 30 cm above the road height; the
        // mean of those, or 0.10 when neither counts.
        var lifted = new[] { -4f, 4f }.Select(a => Surface(Seam(a)))
            .Where(y => y.HasValue && y!.Value - _base > 0.03f && y.Value - _base < 0.3f)
            .Select(y => y!.Value - _base).ToList();
        _kerb = lifted.Count > 0 ? lifted.Average() : 0.10f;

        Notes.Add($"the town road at the join is at {_base:F3} m ({heights.Count} of 5 samples), " +
                  $"its kerb {_kerb:F3} m high ({lifted.Count} of 2 sidewalks found)");
        // Flat pass: fixes the plan, Bends and arc lengths before any height is known.
        Trace(0f);
        var (end, endOut, endDist) = Path[^1];

        // Out points right, so its cross with up points along the final heading; the probe lies 7
        // m ahead of the end, where the circle centre will go.
        var east = Vector3.Cross(endOut, Vector3.up).normalized;
        var where = end + east * 7f;
        var level = GroundShaper.Original(where.x, where.z);
        if (level is null)
        {
            Notes.Add("the hill's ground isn't loaded yet");
            return false;
        }

        // Example: ground 11.9 m ahead and a base of 0.05 give _end 12.05; with an effective run
        // of 120 m the grade is 12 / 120, 10% on the straights.
        _end = level.Value + 0.15f;
        _grade = (_end - _base) / Run(endDist);
        // Graded pass over the same plan; endDist is the road length, so Profile's level last 8 m
        // sits at the real end.
        Trace(endDist);

        (end, endOut, _) = Path[^1];
        east = Vector3.Cross(endOut, Vector3.up).normalized;
        // Centre recomputed from the graded end so its height matches the road.
        _circle = end + east * 7f;
        _circle.y = end.y;

        var minX = float.MaxValue;
        var minZ = float.MaxValue;
        var maxX = float.MinValue;
        var maxZ = float.MinValue;
        foreach (var (p, _, _) in Path)
        {
            minX = Math.Min(minX, p.x);
            minZ = Math.Min(minZ, p.z);
            maxX = Math.Max(maxX, p.x);
            maxZ = Math.Max(maxZ, p.z);
        }

        // Padding of Edge + 30 = 35.5 m leaves room for banks beyond the bed.
        var margin = Edge + 30f;
        Bounds = (Math.Min(minX, _circle.x - Circle) - margin, Math.Min(minZ, _circle.z - Circle) - margin,
            Math.Max(maxX, _circle.x + Circle) + margin, Math.Max(maxZ, _circle.z + Circle) + margin);
        MarkNear();

        var propertyKeep = new List<Bounds>();
        foreach (var property in Il2CppScheduleOne.Property.Property.Properties)
        {
            if (property?.propertyBoundsColliders == null)
            {
                continue;
            }

            foreach (var bc in property.propertyBoundsColliders)
            {
                if (bc == null)
                {
                    continue;
                }

                var bb = bc.bounds;
                // Grown by 1.5 m each way (3 m in all) across the ground, so banks keep clear of buildings.
                bb.Expand(new Vector3(3f, 0f, 3f));
                // Only boxes overlapping Bounds are kept for the bank test below.
                if (bb.max.x >= Bounds.West && bb.min.x <= Bounds.East && bb.max.z >= Bounds.South &&
                    bb.min.z <= Bounds.North)
                {
                    propertyKeep.Add(bb);
                }
            }
        }

        // Flags points on one side that need a retaining wall. Where the road stands 0.4 m or more
        // above the natural ground just past its outer edge, samples every 0.75 m out to where the
        // fill bank would end (Edge plus the drop over FillSlope plus 1 m) are tested against the
        // grown property boxes. Example: a 2 m drop checks out to 5.5 + 2.99 + 1 ≈ 9.5 m. Each hit
        // is then spread four points either way.
        bool[] BankWallLine(float sign)
        {
            var banks = new bool[Path.Count];
            for (var i = 0; i < Path.Count; i++)
            {
                var (at, outward, _) = Path[i];
                var (side, outBound) = (outward * sign, Outer(i, sign));
                var probe = at + side * (outBound + Verge);
                var ground = GroundShaper.Natural(probe.x, probe.z);
                if (ground is null || at.y - ground.Value < 0.4f)
                {
                    continue;
                }

                for (var d = outBound; d <= Edge + ((at.y - ground.Value) / FillSlope) + 1f; d += 0.75f)
                {
                    var q = at + side * d;
                    if (propertyKeep.Any(b => q.x >= b.min.x && q.x <= b.max.x && q.z >= b.min.z && q.z <= b.max.z))
                    {
                        banks[i] = true;
                        break;
                    }
                }
            }

            var spread = new bool[Path.Count];
            for (var i = 0; i < Path.Count; i++)
            {
                if (banks[i])
                {
                    for (var j = Math.Max(0, i - 4); j <= Math.Min(Path.Count - 1, i + 4); j++)
                    {
                        spread[j] = true;
                    }
                }
            }

            return spread;
        }

        // The right side measures from the verge edge, the left from the pavement back.
        _wallRight = BankWallLine(1f);
        _wallLeft = BankWallLine(-1f);
        if (_wallRight.Contains(true) || _wallLeft.Contains(true))
        {
            Notes.Add($"retaining walls keep the banks off nearby buildings: {_wallRight.Count(w => w)} m on the right, " +
                      $"{_wallLeft.Count(w => w)} m on the left");
        }

        // Texture scale along a run of this length: u grows about 1/3 per 2 m slab and ends on a
        // multiple of 1/3, the whole number of slabs divided by 3. Example: 140 m gives 70 slabs
        // and a scale of 70 / 420 = 1/6 per metre.
        float Slabs(float length)
        {
            return Math.Max(1f, MathF.Round(length / 2f)) / (3f * length);
        }

        Notes.Add(
            $"materials: road {road.name}, pavement {walk.name}; climb {_end - _base:F1} m over {endDist:F0} m, " +
            $"{_grade * 100f:F1}% on the straights, eased on the bends down to {_grade * Bends.Min(b => b.Grade) * 100f:F1}%");
        // Road objects take the layer of the first town-road piece, which is then hidden with the
        // other two.
        _layer = ends[0].gameObject.layer;
        foreach (var t in ends)
        {
            Hide(t.gameObject);
        }

        foreach (var pl in Il2CppScheduleOne.Property.Property.Properties)
        {
            var zone = pl?.ForSaleSign;
            if (zone == null)
            {
                continue;
            }

            var at = zone.transform.position;
            // Nearest path point to the sign; beside is its offset along Out, positive to the
            // right. The sign must clear the verge edge plus 0.9 m on the right, or 5.9 m, the
            // pavement back plus 0.9 m, on the left.
            var (nearest, dir, roadDistance) = Path.OrderBy(p =>
                new Vector2(p.At.x - at.x, p.At.z - at.z).sqrMagnitude).First();
            var beside = Vector3.Dot(at - nearest, dir);
            var wanted = beside > 0f ? RightEdge(roadDistance) + 0.9f : 5.9f;

            if (Math.Abs(beside) >= wanted)
            {
                continue;
            }

            var toPath = new Vector2(nearest.x - at.x, nearest.z - at.z);
            // Signs off the end of the road are skipped: the nearest point must lie nearly
            // straight across from the sign.
            if (toPath.magnitude > Math.Abs(beside) + 0.5f)
            {
                continue;
            }

            // Example: a sign 2 m right of a point with a 0.6 m verge wants 4.5 m, so it moves 2.5
            // m outward along Out.
            var moved = at + dir * ((beside > 0f ? wanted : -wanted) - beside);
            Moved.Add((zone.transform, at));
            zone.transform.position = moved;
            Notes.Add(
                $"moved {pl.PropertyName}'s For Sale sign {Vector3.Distance(at, moved):F1} m back off the road edge");
        }

        foreach (var (point, outward, _) in Path)
        {
            var ground = GroundShaper.Original(point.x, point.z);
            // At each path point, a box 15 m across the road, 2 m along it and 6 m tall, from 1.5
            // m below to 4.5 m above the original ground.
            foreach (var col in Physics.OverlapBox(
                         new Vector3(point.x, (ground ?? point.y) + 1.5f, point.z), new Vector3(Edge + 2f, 3f, 1f),
                         Quaternion.LookRotation(Vector3.Cross(outward, Vector3.up)), -5,
                         QueryTriggerInteraction.Ignore))
            {
                if (col == null || col.TryCast<TerrainCollider>() != null)
                {
                    continue;
                }

                var b = col.bounds;
                // Colliders larger than 9 m across or 8 m tall are left alone.
                if (b.size.x > 9f || b.size.z > 9f || b.size.y > 8f)
                {
                    continue;
                }

                // Lower-case names from the collider up to the scene root for the keyword tests;
                // poles and wires are tested first, so they are only noted even under a matching
                // parent.
                var path = "";
                for (Transform? t = col.transform; t != null; t = t.parent)
                {
                    path += t.name.ToLowerInvariant() + "/";
                }

                if (path.Contains("pole") || path.Contains("wire"))
                {
                    Notes.Add($"pole near the road at {col.bounds.center:F1}: {col.name}");
                }
                else if (path.Contains("sale") || col.GetComponentInParent<Il2CppScheduleOne.Property.Property>() !=
                         null)
                {
                    Notes.Add($"left in place (part of a property) at {col.bounds.center:F1}: {col.name}");
                }
                else if (path.Contains("rock") || path.Contains("boulder") || path.Contains("tree") ||
                         path.Contains("bush") || path.Contains("fence") || path.Contains("sign"))
                {
                    // Climbs parents while the parent holds fewer than 6 colliders and isn't named
                    // Map* or Rocks, so a small prop is hidden whole rather than one of its
                    // colliders.
                    var root = col.transform;
                    while (root.parent != null &&
                           root.parent.GetComponentsInChildren<Collider>().Length < 6 &&
                           !root.parent.name.StartsWith("Map", StringComparison.Ordinal) &&
                           root.parent.name != "Rocks")
                    {
                        root = root.parent;
                    }

                    if (!Hidden.Contains(root.gameObject))
                    {
                        Hide(root.gameObject);
                        Notes.Add($"cleared for the road: {root.name}");
                    }
                }
            }
        }

        // Opens invisible colliders across the road: from the third point on, a box 10 m across,
        // 1.2 m along and 3.8 m tall, from 0.4 m to 4.2 m above the road, catches them.
        var walls = new List<(Collider Collider, Vector3 At)>();
        for (var i = 2; i < Path.Count; i++)
        {
            foreach (var col in Physics.OverlapBox(Path[i].At + Vector3.up * 2.3f, new Vector3(Lane + Walk, 1.90f, Verge),
                         Quaternion.LookRotation(Vector3.Cross(Path[i].Out, Vector3.up)), -5,
                         QueryTriggerInteraction.Ignore))
            {
                // Terrain, character controllers and anything under a property, player, NPC or
                // vehicle is never opened, nor is a collider opened at an earlier point.
                if (col == null || !col.enabled || Opened.Contains(col) ||
                    col.TryCast<TerrainCollider>() != null || col.TryCast<CharacterController>() != null ||
                    col.GetComponentInParent<Il2CppScheduleOne.Property.Property>() != null ||
                    col.GetComponentInParent<Il2CppScheduleOne.PlayerScripts.Player>() != null ||
                    col.GetComponentInParent<Il2CppScheduleOne.NPCs.NPC>() != null ||
                    col.GetComponentInParent<Il2CppScheduleOne.Vehicles.LandVehicle>() != null)
                {
                    continue;
                }

                // Full hierarchy path, root first, for the Roads test and the note.
                var hierarchy = "";
                for (Transform? t = col.transform; t != null; t = t.parent)
                {
                    hierarchy = $"{t.name}/{hierarchy}";
                }

                // Renderers under the collider's parent count only when there are fewer than 20,
                // so a large parent with many meshes doesn't by itself keep an invisible collider.
                Renderer[] roads = col.transform.parent != null
                    ? col.transform.parent.GetComponentsInChildren<Renderer>()
                    : Array.Empty<Renderer>();
                if (hierarchy.Contains("/Roads/", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // A collider with any enabled renderer on itself, its children, its parents or
                // those siblings is visible and stays.
                if (col.GetComponentsInChildren<Renderer>().Concat(col.GetComponentsInParent<Renderer>())
                        .Concat(roads.Length < 20 ? roads : Array.Empty<Renderer>())
                        .Any(r => r != null && r.enabled))
                {
                    continue;
                }

                col.enabled = false;
                Opened.Add(col);
                walls.Add((col, Path[i].At));
                Notes.Add($"opened a gap in an invisible wall across the road at {Path[i].Dist:F0} m: {hierarchy.TrimEnd('/')}");
            }
        }

        // Get, With and Unit read a component, replace it, and give the unit axis for index 0 (x),
        // 1 (y) or any other (z).
        float Get(Vector3 v, int k)
        {
            return k switch
            {
                0 => v.x,
                1 => v.y,
                _ => v.z
            };
        }

        Vector3 With(Vector3 v, int k, float value)
        {
            if (k == 0)
            {
                v.x = value;
            }
            else if (k == 1)
            {
                v.y = value;
            }
            else
            {
                v.z = value;
            }

            return v;
        }

        Vector3 Unit(int k)
        {
            return k switch
            {
                0 => Vector3.right,
                1 => Vector3.up,
                _ => Vector3.forward
            };
        }

        // A new object at the origin with unit scale, so local and world placement of its children
        // agree.
        Root = new GameObject("Build-A-Base hill road");
        // Each opened box collider is replaced by up to two boxes covering its length either side
        // of the road, so only the crossing stays open.
        foreach (var (col, at) in walls)
        {
            var box = col.TryCast<BoxCollider>();
            if (box == null)
            {
                continue;
            }

            var tf = box.transform;
            var scale = tf.lossyScale;
            var size = box.size;
            var cen = box.center;

            int alongAxis = -1, acrossAxis = -1;
            var length = 0f;
            // The along axis is the horizontal local axis with the largest world extent and the
            // across axis the other horizontal one; a box lacking either is left fully open.
            for (var k = 0; k < 3; k++)
            {
                if (Math.Abs(tf.TransformDirection(Unit(k)).y) > 0.5f)
                {
                    continue;
                }

                var extent = Math.Abs(Get(size, k) * Get(scale, k));
                if (extent > length)
                {
                    length = extent;
                    alongAxis = k;
                }
            }

            for (var k = 0; k < 3; k++)
            {
                if (k != alongAxis && Math.Abs(tf.TransformDirection(Unit(k)).y) <= 0.5f)
                {
                    acrossAxis = k;
                }
            }

            if (alongAxis < 0 || acrossAxis < 0)
            {
                continue;
            }

            var unit = Math.Max(0.0001f, Math.Abs(Get(scale, alongAxis)));

            // Half the box's local thickness plus 1 m in local units: bed samples within this of
            // its mid-plane count as crossing it.
            var reach = Get(size, acrossAxis) * 0.5f + 1f / Math.Max(0.0001f, Math.Abs(Get(scale, acrossAxis)));
            var lo = float.MaxValue;
            var hi = float.MinValue;
            // Samples the bed every 0.25 m across at each path point and keeps the range of
            // along-axis coordinates near the box; if none qualify, a band of 2 × Edge around the
            // point that caught the collider is used.
            foreach (var (point, outward, _) in Path)
            {
                for (var a = -Edge; a <= Edge; a += 0.25f)
                {
                    var q = tf.InverseTransformPoint(point + outward * a);
                    if (Math.Abs(Get(q, acrossAxis) - Get(cen, acrossAxis)) > reach)
                    {
                        continue;
                    }

                    lo = Math.Min(lo, Get(q, alongAxis));
                    hi = Math.Max(hi, Get(q, alongAxis));
                }
            }

            if (lo > hi)
            {
                var d = Get(tf.InverseTransformPoint(at), alongAxis);
                lo = d - Edge / unit;
                hi = d + Edge / unit;
            }

            // 0.5 m of world clearance either side, converted to local units.
            lo -= 0.5f / unit;
            hi += 0.5f / unit;
            var near = Get(cen, alongAxis) - Get(size, alongAxis) * 0.5f;
            var far = Get(cen, alongAxis) + Get(size, alongAxis) * 0.5f;
            // Keeps the piece from the box's near end to the gap and from the gap to its far end;
            // a piece of 0.01 local units or less is skipped, as when the road passes beyond that
            // end. Example: a 40 m box along x at scale 1 crossed at -3..3 keeps -20..-3.5 and
            // 3.5..20.
            foreach (var (low, high) in new[] { (near, lo), (hi, far) })
            {
                if (high - low <= 0.01f)
                {
                    continue;
                }

                var rest = new GameObject("Boundary beside the road");
                rest.transform.SetParent(Root.transform, false);
                rest.transform.SetPositionAndRotation(tf.position, tf.rotation);
                rest.transform.localScale = scale;
                rest.layer = col.gameObject.layer;
                var b = rest.AddComponent<BoxCollider>();
                b.center = With(cen, alongAxis, (low + high) * 0.5f);
                b.size = With(size, alongAxis, high - low);
            }

            Notes.Add(
                $"the rest of {col.name} stays: {length:F0} m long, a {(hi - lo) * unit:F1} m gap where the road crosses");
        }

        // edgeAt is the normalised mean of all Out vectors, a rough right-hand direction used as
        // the facing hint for vertical strips; Part corrects the winding per mesh.
        var half = Lane;
        var edgeAt = Vector3.zero;
        foreach (var p in Path)
        {
            edgeAt += p.Out;
        }

        edgeAt.Normalize();

        // The carriageway stops at the earlier mouth; each side's pavement or verge runs on to its
        // own mouth.
        _mouths = new[] { Mouth(-1f), Mouth(1f) };
        var leftMouth = _mouths[0].S;
        var rightMouth = _mouths[1].S;
        var tapered = Math.Min(leftMouth, rightMouth);

        var leftSlabs = Slabs(leftMouth);
        var rightSlabs = Slabs(rightMouth);

        Vector3 At(int i, float a, float lift = 0f) => Path[i].At + Path[i].Out * a + Vector3.up * lift;
        // Walked maps 0..1 into v from 0.338 to 0.662; LeftUv and RightUv add u along the arc
        // length at each side's slab scale.
        float Walked(float f) => 0.338f + 0.324f * Math.Clamp(f, 0f, 1f);
        Vector2 LeftUv(int i, float v) => new(Path[i].Dist * leftSlabs, Walked(v));
        Vector2 RightUv(int i, float v) => new(Path[i].Dist * rightSlabs, Walked(v));

        // Road surface: a 6 m strip with u 0 and 1 at the edges and v advancing one repeat per 10
        // m.
        Strip("Road", road,
            (i, a) => At(i, a),
            new[] { -half, half }, (i, a) => new Vector2(a < 0f ? 0 : 1, Path[i].Dist / 10f),
            true, Vector3.up, false, tapered);
        // Left pavement top, 2 m wide at kerb height outside the lane edge.
        Strip("Pavement", walk,
            (i, a) => At(i, a, _kerb),
            new[] { -half - 2f, -half },
            (i, a) => LeftUv(i, (-half - a) / 2f),
            true, Vector3.up, false, leftMouth);

        float Spin(Vector3 p) => Mathf.Atan2(p.z - _circle.z, p.x - _circle.x);

        float Wrapped(float a)
        {
            a %= Mathf.PI * 2f;
            return a < 0f ? a + Mathf.PI * 2f : a;
        }

        // Vertical faces: kerbs at the lane edges from road to kerb height, and backs dropping
        // from kerb height to 0.4 m below the road.
        Strip("Pavement kerb", walk, (i, a) => At(i, -half, a * _kerb), new[] { 0f, 1f },
            (i, a) => LeftUv(i, (1f - a) * _kerb * 0.5f), true, edgeAt, true, leftMouth);
        Strip("Pavement back", walk, (i, a) => At(i, -half - Walk, a * _kerb - 0.4f * (1f - a)),
            new[] { 0f, 1f }, (i, a) => LeftUv(i, 1f - (1f - a) * (_kerb + 0.4f) * 0.5f), true, -edgeAt, true,
            leftMouth);

        // Right verge top, Side(s) wide, so it narrows and widens with arc length.
        Strip("Verge", walk, (i, a) => At(i, half + a * Side(Path[i].Dist), _kerb), new[] { 0f, 1f },
            (i, a) => RightUv(i, a * Side(Path[i].Dist) / 2f), true, Vector3.up, false, rightMouth);

        Strip("Verge kerb", walk, (i, a) => At(i, half, a * _kerb),
            new[] { 0f, 1f }, (i, a) => RightUv(i, (1f - a) * _kerb * 0.5f), true,
            -edgeAt, true, rightMouth);

        Strip("Verge back", walk, (i, a) => At(i, half + Side(Path[i].Dist), a * _kerb - 0.4f * (1f - a)),
            new[] { 0f, 1f },
            (i, a) => RightUv(i, Side(Path[i].Dist) / 2f - (1f - a) * (_kerb + 0.4f) * 0.5f), true, edgeAt, true,
            rightMouth);

        var wallMat = BuilderMod.Instance?.Renderer?.RoadWallMaterial ?? walk;
        // Each run of consecutive flagged points on a side becomes one wall; a run must span at
        // least two points.
        foreach (var from in new[] { 1f, -1f })
        {
            var cliff = from > 0f ? _wallRight : _wallLeft;
            for (var i = 0; i < cliff.Length; i++)
            {
                if (!cliff[i])
                {
                    continue;
                }

                var stop = i;
                while (stop + 1 < cliff.Length && cliff[stop + 1])
                {
                    stop++;
                }

                if (stop > i)
                {
                    Wall(i, stop, from, wallMat);
                }

                i = stop;
            }
        }

        // Fillet from a mouth to the circle: a 5 m arc around the pivot from the lane-edge point
        // to the kerb line, in pieces of about 0.25 m (at least two), easing height from the road
        // to the circle by smoothstep. Out points toward the pivot, away from the paved area.
        // Example: a 90° turn is 7.85 m long, giving 32 pieces.
        List<(Vector3 At, Vector3 Out)> Curve((float Sign, float S, Vector3 At, Vector3 Out, Vector3 Edge) m)
        {
            var pivot = m.Edge;
            var toward = new Vector3(pivot.x - _circle.x, 0f, pivot.z - _circle.z).normalized;
            var meet = _circle + toward * Circle;
            var fromAngle = Mathf.Atan2(m.At.z - pivot.z, m.At.x - pivot.x);
            var toAngle = Mathf.Atan2(meet.z - pivot.z, meet.x - pivot.x);
            var delta = Mathf.DeltaAngle(fromAngle * Mathf.Rad2Deg, toAngle * Mathf.Rad2Deg) * Mathf.Deg2Rad;
            var pieces = Math.Max(2, Mathf.CeilToInt(Math.Abs(delta) * 5f / 0.25f));
            var points = new List<(Vector3 At, Vector3 Out)> { (m.At, m.Out) };
            for (var j = 1; j <= pieces; j++)
            {
                var f = (float)j / pieces;
                var angle = fromAngle + delta * f;
                var spoke = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                var q = pivot + spoke * 5f;
                q.y = Mathf.Lerp(m.At.y, _circle.y, f * f * (3f - 2f * f));
                points.Add((q, -spoke));
            }

            return points;
        }

        var arc = new List<(Vector3 At, Vector3 Out)>();
        var leftArc = Curve(_mouths[0]);
        var rightArc = Curve(_mouths[1]);
        rightArc.Reverse();
        arc.AddRange(leftArc);
        // Around the circle from the end of the left fillet to the start of the right one: the
        // sweep of increasing atan2 angle is used unless it passes the road's last point, in which
        // case the arc goes the other way.
        var startAngle = Spin(leftArc[^1].At);
        var sweep = Wrapped(Spin(rightArc[0].At) - startAngle);
        var turn = Wrapped(Spin(Path[^1].At) - startAngle) < sweep ? sweep - Mathf.PI * 2f : sweep;
        // Only interior points are added, about every 0.25 m at the 8.5 m radius, since the
        // fillets supply both ends; Out is radial.
        var steps = Mathf.CeilToInt(Math.Abs(turn) * Circle / 0.25f);
        for (var i = 1; i < steps; i++)
        {
            var angle = startAngle + turn * i / steps;
            var dir = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            arc.Add((_circle + dir * Circle, dir));
        }

        arc.AddRange(rightArc);

        // Fan for the paved circle: the outline runs from the left lane edge where the carriageway
        // stops, along that edge to the left mouth, round the arc, back along the right lane edge,
        // and ends at the right lane edge at the stop.
        var mouth = PathAt(tapered);
        var chapel = Vector3.Cross(mouth.Across, Vector3.up).normalized;

        var west = new List<Vector3> { mouth.At - mouth.Across * half };
        for (var i = 0; i < Path.Count; i++)
        {
            if (Path[i].Dist > tapered && Path[i].Dist < leftMouth)
            {
                west.Add(At(i, -half));
            }
        }

        west.AddRange(arc.Select(k => k.At));

        for (var i = Path.Count - 1; i >= 0; i--)
        {
            if (Path[i].Dist > tapered && Path[i].Dist < rightMouth)
            {
                west.Add(At(i, half));
            }
        }

        west.Add(mouth.At + mouth.Across * half);
        var fanPoints = new List<Vector3> { _circle };
        fanPoints.AddRange(west);

        // Planar UVs: u across the road over 22 m centred on 0.5, v along the road's direction at
        // the stop, one repeat per 10 m.
        var uv = fanPoints.Select(q => new Vector2(
            0.5f + Vector3.Dot(q - _circle, mouth.Across) / 22f,
            Vector3.Dot(q - _circle, chapel) / 10f)).ToList();

        var tri = new List<int>();
        for (var i = 1; i < west.Count; i++)
        {
            tri.AddRange(new[] { 0, i, i + 1 });
        }

        // Closing triangle back to the first outline point.
        tri.AddRange(new[] { 0, west.Count, 1 });
        Part("Turning circle", edge, fanPoints, uv, tri, true, Vector3.up, false);

        // Pavement round the circle: six vertices per arc point (kerb foot, kerb top twice, outer
        // top twice, outer foot 0.4 m down) make three strips, kerb face, top and back, unshared
        // so each face gets its own normals.
        var gather = new List<Vector3>();
        var paving = new List<Vector2>();
        var ring = new List<int>();
        var total = 0f;
        for (var i = 1; i < arc.Count; i++)
        {
            total += new Vector2(arc[i].At.x - arc[i - 1].At.x, arc[i].At.z - arc[i - 1].At.z).magnitude;
        }

        // u follows the arc length at the Slabs scale of the whole arc.
        var per = Slabs(total);
        var along = 0f;

        for (var i = 0; i < arc.Count; i++)
        {
            var (point, outward) = arc[i];
            if (i > 0)
            {
                along += new Vector2(point.x - arc[i - 1].At.x, point.z - arc[i - 1].At.z).magnitude;
            }

            var k = along * per;
            var top = point + Vector3.up * _kerb;
            var outer = point + outward * 2f + Vector3.up * _kerb;
            gather.AddRange(new[] { point, top, top, outer, outer, point + outward * 2f - Vector3.up * 0.4f });
            paving.AddRange(new[]
            {
                new Vector2(k, Walked(_kerb * 0.5f)), new Vector2(k, Walked(0f)), new Vector2(k, Walked(0f)),
                new Vector2(k, Walked(1f)), new Vector2(k, Walked(1f)),
                new Vector2(k, Walked(1f - (_kerb + 0.4f) * 0.5f))
            });
            if (i == 0)
            {
                continue;
            }

            // Each face joins vertex pair side × 2 of the previous point with the same pair of
            // this point, two triangles per face.
            for (var side = 0; side < 3; side++)
            {
                var low = (i - 1) * 6 + side * 2;
                var high = i * 6 + side * 2;
                ring.AddRange(new[] { low, high, low + 1, low + 1, high, high + 1 });
            }
        }

        Part("Turning circle pavement", walk, gather, paving, ring, true, Vector3.up, true);

        Notes.Add(
            $"hill road: {Path.Count} points, {Path[^1].Dist:F0} m, from {Path[0].At:F1} to {Path[^1].At:F1}, " +
            $"turning circle at {_circle:F1}");
        return true;
    }

    /// <summary>
    /// Whether any placed world piece overlaps the road plan, using a circle 7 m ahead of the last
    /// point and a box padded by Edge only. A piece counts when the fence line is within its half
    /// diagonal, any path sample within Edge of its footprint, or the circle centre within 11 m.
    /// Pieces whose anchor id isn't found are ignored; duplicate ids resolve to the first.
    /// </summary>
    private static bool Taken(World world)
    {
        // A flat trace is enough, since only horizontal positions are read.
        if (Path.Count == 0)
        {
            Trace(0f);
        }

        var (last, lastOut, _) = Path[^1];
        var circle = last + Vector3.Cross(lastOut, Vector3.up).normalized * 7f;

        var west = Math.Min(Path.Min(p => p.At.x), circle.x - Circle) - Edge;
        var east = Math.Max(Path.Max(p => p.At.x), circle.x + Circle) + Edge;
        var south = Math.Min(Path.Min(p => p.At.z), circle.z - Circle) - Edge;
        var north = Math.Max(Path.Max(p => p.At.z), circle.z + Circle) + Edge;
        var anchors = world.Anchors.GroupBy(a => a.Id, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        foreach (var piece in world.Pieces)
        {
            if (!anchors.TryGetValue(piece.AnchorId, out var anchor))
            {
                continue;
            }

            var rect = RoadGeometry.Footprint(anchor, piece);
            var x = (rect.MinX + rect.MaxX) * 0.5f;
            var z = (rect.MinZ + rect.MaxZ) * 0.5f;
            var half = Mathf.Sqrt((rect.MaxX - rect.MinX) * (rect.MaxX - rect.MinX) +
                                  (rect.MaxZ - rect.MinZ) * (rect.MaxZ - rect.MinZ)) * 0.5f;
            if (FenceGap(x, z) < half)
            {
                return true;
            }

            if (rect.MaxX < west || rect.MinX > east || rect.MaxZ < south || rect.MinZ > north)
            {
                continue;
            }

            foreach (var (At, _, _) in Path)
            {
                var dx = Math.Max(0f, Math.Max(rect.MinX - At.x, At.x - rect.MaxX));
                var dz = Math.Max(0f, Math.Max(rect.MinZ - At.z, At.z - rect.MaxZ));
                if (dx * dx + dz * dz < Edge * Edge)
                {
                    return true;
                }
            }

            var ox = Math.Max(0f, Math.Max(rect.MinX - circle.x, circle.x - rect.MaxX));
            var oz = Math.Max(0f, Math.Max(rect.MinZ - circle.z, circle.z - rect.MaxZ));
            if (ox * ox + oz * oz < 11f * 11f)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Called repeatedly. A site covered by a placed piece removes any built road. Otherwise it
    /// adds the fence and wall material when the renderer appears and, when no road exists, tries
    /// Build no more than once every 10 seconds.
    /// </summary>
    internal static void Ensure(World world)
    {
        // Taken runs only when the world object or its revision changes, and the message logs only
        // when the result turns true.
        if (_checked != world || _revision != world.Revision)
        {
            var before = _taken;
            _checked = world;
            _revision = world.Revision;
            _taken = Taken(world);
            if (_taken && !before)
            {
                BuilderMod.Instance?.LoggerInstance.Msg(
                    "A base already stands where the hill road behind the chapel would go, so the road is left out of this game.");
            }
        }

        if (_taken)
        {
            if (Active)
            {
                Remove();
                VegetationClearance.RoadChanged();
            }

            return;
        }

        // BuildFence runs again on later calls until the renderer is available.
        if (Active && _fence == null)
        {
            BuildFence();
            if (_fence != null)
            {
                VegetationClearance.RoadChanged();
            }
        }

        // Walls built before the wall material existed use the pavement material until this swaps
        // it in, once.
        if (Active && !_walls)
        {
            var wallMat = BuilderMod.Instance?.Renderer?.RoadWallMaterial;
            if (wallMat is not null)
            {
                foreach (var renderer in Root.GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (renderer != null && renderer.name.StartsWith("Retaining wall", StringComparison.Ordinal))
                    {
                        renderer.sharedMaterial = wallMat;
                    }
                }

                _walls = true;
            }
        }

        if (Active || Time.realtimeSinceStartup < _retryAt)
        {
            return;
        }

        // The retry time is set before Build, so a throwing build also waits 10 s.
        _retryAt = Time.realtimeSinceStartup + 10f;
        try
        {
            if (Build())
            {
                _failed = false;
                VegetationClearance.RoadChanged();
            }
            else
            {
                // Build may have hidden objects or made meshes before failing; Remove undoes them,
                // and only the first failure in a row is logged.
                Remove();
                if (!_failed)
                {
                    BuilderMod.Instance?.LoggerInstance.Msg(
                        $"The hill road isn't built yet: {string.Join("; ", Notes)}. Trying again shortly.");
                }

                _failed = true;
            }
        }
        catch (Exception e)
        {
            Remove();
            if (!_failed)
            {
                BuilderMod.Instance?.LoggerInstance.Warning($"The hill road couldn't be built: {e}");
            }

            _failed = true;
        }
    }

    /// <summary>
    /// Undoes what Build and BuildFence did: destroys Root with its children and every recorded
    /// mesh, reactivates hidden objects, puts signs back and re-enables opened colliders. Path,
    /// Bounds and the circle are kept, but with Root null the queries stop using them. With nothing
    /// built, every list is empty and only the resets take effect.
    /// </summary>
    internal static void Remove()
    {
        if (Root != null)
        {
            UnityEngine.Object.Destroy(Root);
        }

        Root = null;
        _fence = null;
        _walls = false;

        foreach (var mesh in Meshes)
        {
            if (mesh != null)
            {
                UnityEngine.Object.Destroy(mesh);
            }
        }

        Meshes.Clear();

        foreach (var go in Hidden)
        {
            if (go != null)
            {
                go.SetActive(true);
            }
        }

        Hidden.Clear();

        foreach (var (sign, from) in Moved)
        {
            if (sign != null)
            {
                sign.position = from;
            }
        }

        Moved.Clear();
        foreach (var col in Opened)
        {
            if (col != null)
            {
                col.enabled = true;
            }
        }

        Opened.Clear();
        _wallLeft = Array.Empty<bool>();
        _wallRight = Array.Empty<bool>();
    }

    /// <summary>
    /// Also drops the Taken cache and retry state, so the next Ensure re-tests the world, may build
    /// at once, and logs its first failure again.
    /// </summary>
    internal static void Forget()
    {
        Remove();
        _checked = null;
        _taken = false;
        _failed = false;
        _retryAt = 0f;
    }

    /// <summary>
    /// Accumulates vertices, flat normals, UVs and triangles for one fence mesh.
    /// </summary>
    private sealed class Bits
    {
        internal readonly List<Vector3> V = new();
        internal readonly List<Vector3> N = new();
        internal readonly List<Vector2> U = new();
        internal readonly List<int> T = new();

        /// <summary>
        /// Adds a quad as triangles (a, b, c) and (a, c, d) with one normal from the a-b and a-d
        /// edges. UVs are world-planar at one repeat per 2 m: x and z for faces whose normal is
        /// mostly vertical, the horizontal tangent and y for the rest.
        /// </summary>
        internal void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            var normal = Vector3.Cross(b - a, d - a).normalized;
            var flat = Math.Abs(normal.y) > 0.5f;
            var uAxis = flat ? Vector3.right : Vector3.Cross(Vector3.up, normal).normalized;
            var vAxis = flat ? Vector3.forward : Vector3.up;
            var first = V.Count;
            foreach (var p in new[] { a, b, c, d })
            {
                V.Add(p);
                N.Add(normal);
                U.Add(new Vector2(Vector3.Dot(p, uAxis), Vector3.Dot(p, vAxis)) * 0.5f);
            }

            T.AddRange(new[] { first, first + 1, first + 2, first, first + 2, first + 3 });
        }

        /// <summary>
        /// Box-like prism through at(s, y, z): faces at z = -w and z = +w, a top face, and faces at
        /// s0 and s1 unless ends is false; no bottom face is made.
        /// </summary>
        internal void Block(Func<float, float, float, Vector3> at, float s0, float s1, float y0, float y1, float w,
            bool ends = true)
        {
            Quad(at(s0, y0, -w), at(s0, y1, -w), at(s1, y1, -w), at(s1, y0, -w));
            Quad(at(s1, y0, w), at(s1, y1, w), at(s0, y1, w), at(s0, y0, w));
            Quad(at(s0, y1, -w), at(s0, y1, w), at(s1, y1, w), at(s1, y1, -w));
            if (ends)
            {
                Quad(at(s0, y0, w), at(s0, y1, w), at(s0, y1, -w), at(s0, y0, -w));
                Quad(at(s1, y0, -w), at(s1, y1, -w), at(s1, y1, w), at(s1, y0, w));
            }
        }
    }
}
