/*
 * Walks every edge of every ceiling loop in plan, samples points along it and probes sideways from
 * each point into the given obstacles. RayHit decides for each sample whether the point sits
 * inside an obstacle (an overlap, measured backward) or faces one across a gap. Ray does the
 * crossing test against outlines. Consecutive samples on one edge that hit the same obstacle with
 * the same kind and a gap above minGap are merged by Acc into one GapFinding. Distances are in the
 * units of the outlines.
 */
namespace RevitBoard.Checks;

/// <summary>
/// Finds runs of ceiling edge that stand off from, or overlap, the walls and columns beside them, in plan.
/// </summary>
public static class GapFinder
{
    const double GaugeMm = 30;

    /// <summary>
    /// minGap, search and step use the same units as the loops, and a sample reports only when its
    /// gap is strictly above minGap.
    /// </summary>
    public static List<GapFinding> Find(CeilingShape ceiling, IList<Obstacle> obstacles,
        double minGap, double search, double step, bool overlaps)
    {
        var found = new List<GapFinding>();
        double steep = Math.Cos(30 * Math.PI / 180);    // an edge within 30 degrees of the ceiling edge runs along it
        foreach (List<P2> loop in ceiling.Loops)
        {
            for (int i = 0; i < loop.Count; i++)
            {
                P2 a = loop[i];
                P2 edge = loop[(i + 1) % loop.Count] - a;
                double len = edge.Length;
                if (len < 1e-6)
                    continue;
                P2 along = edge * (1 / len);
                // This is the edge's left-hand normal. Which side is outside depends on the loop's
                // direction, so it is tested next.
                P2 outward = new(-along.Y, along.X);
                double nudge = Math.Min(0.02, len / 10);        // outward, in feet
                // A point just off the edge's middle that lands inside the ceiling means the
                // normal points inward, so it is flipped. A 1 ft edge is nudged 0.02, a 0.1 ft
                // edge only 0.01.
                if (Inside(ceiling, a + edge * 0.5 + outward * nudge))
                    outward = outward * -1;
                // Samples stay clear of the corners by end. Example: len 3, step 0.5 gives end
                // 0.08, span 2.84, steps floor(5.68)+1 = 6 and stride 0.568, so samples run from
                // 0.08 to 2.92. A span shorter than one step gets a single sample at the middle.
                double end = Math.Min(0.08, len / 4);
                int steps = Math.Max(1, (int)Math.Floor((len - 2 * end) / step) + 1);
                double stride = steps > 1 ? (len - 2 * end) / (steps - 1) : 0;
                Acc? acc = null;
                for (int t = 0; t < steps; t++)
                {
                    double s = steps > 1 ? end + t * stride : len / 2;
                    Hit hit = RayHit(a + along * s, outward, along, obstacles, search, steep, overlaps);
                    bool reports = hit.Wall != null && hit.Gap > minGap;
                    // A run grows only while samples keep reporting against the same obstacle
                    // object with the same kind. Any other sample closes the run, and a reporting
                    // sample then opens a new one.
                    if (reports && acc != null && acc.Kind == hit.Kind && acc.Wall == hit.Wall)
                        acc.Add(s, hit.Gap);
                    else
                    {
                        if (acc != null)
                            found.Add(acc.Make(ceiling, outward, stride, a, along, len));
                        acc = reports ? new Acc(hit.Kind, hit.Wall!, s, hit.Gap) : null;
                    }
                }
                if (acc != null)
                    found.Add(acc.Make(ceiling, outward, stride, a, along, len));
            }
        }
        return found;
    }

    struct Hit
    {
        public Obstacle? Wall;
        public FindingKind Kind;
        public double Gap;
    }

    /// <summary>
    /// When the probe starts inside an obstacle, the farthest way back across one (an overlap); nothing
    /// when overlaps are not checked. Otherwise the nearest obstacle outward, reported only when the edge
    /// it meets runs along the ceiling edge (a gap).
    /// </summary>
    static Hit RayHit(P2 o, P2 d, P2 along, IList<Obstacle> obstacles, double search, double steep, bool overlaps)
    {
        // A default Hit has no Wall and stands for nothing found.
        Hit bestOverlap = default;
        foreach (Obstacle w in obstacles)
        {
            if (!Inside(w.Outlines, o))
                continue;
            // With overlaps off, a point inside an obstacle yields no finding at all, and gaps are
            // not looked for.
            if (!overlaps)
                return default;
            // The probe is cast back toward the ceiling with twice the reach. The deepest crossing
            // over all containing obstacles is kept, and the edge direction is not checked for
            // overlaps.
            double t = Ray(w.Outlines, o, d * -1, search * 2, along, steep, out bool coplanar);
            if (!double.IsInfinity(t) && (bestOverlap.Wall == null || t > bestOverlap.Gap))
                bestOverlap = new Hit { Wall = w, Kind = FindingKind.Overlap, Gap = t };
        }
        // When no containing obstacle gave a crossing, the sample goes on to the gap check.
        if (bestOverlap.Wall != null)
            return bestOverlap;

        double nearest = double.PositiveInfinity;
        Hit best = default;
        foreach (Obstacle w in obstacles)
        {
            double t = Ray(w.Outlines, o, d, search, along, steep, out bool coplanar);
            if (t < nearest)
            {
                nearest = t;
                // Only the nearest obstacle counts. If the edge it crosses there does not run
                // along the ceiling edge, nothing is reported, even when a farther obstacle would
                // qualify.
                best = coplanar ? new Hit { Wall = w, Kind = FindingKind.Gap, Gap = t }
                                : default;
            }
        }
        return best;
    }

    /// <summary>
    /// Distance along the probe to the first outline edge it crosses within max, or infinity; coplanar
    /// tells whether that edge runs along the given direction.
    /// </summary>
    static double Ray(List<List<P2>> loops, P2 o, P2 d, double max, P2 along, double steep, out bool coplanar)
    {
        double best = double.PositiveInfinity;
        coplanar = false;
        foreach (List<P2> loop in loops)
        {
            for (int i = 0; i < loop.Count; i++)
            {
                P2 p = loop[i];
                P2 e = loop[(i + 1) % loop.Count] - p;
                double det = P2.Cross(d, e);
                if (Math.Abs(det) < 1e-12)
                    continue;               // parallel (or empty)
                P2 ap = p - o;
                // These solve o + t·d = p + u·e with cross products. Since d is a unit vector, t
                // is the distance along the probe; u is the fraction along the outline edge and
                // must lie between 0 and 1.
                double t = P2.Cross(ap, e) / det;
                double u = P2.Cross(ap, d) / det;
                if (t < -1e-9 || t > max || u < -1e-9 || u > 1 + 1e-9)
                    continue;
                if (t >= best)
                    continue;
                // Tiny negative t allowed by the tolerance is clamped to 0. coplanar always
                // follows the edge of the nearest crossing so far.
                best = Math.Max(0, t);
                double en = e.Length;
                coplanar = en > 1e-9 && Math.Abs(P2.Dot(e * (1 / en), along)) >= steep;
            }
        }
        return best;
    }

    static bool Inside(CeilingShape c, P2 p)
    {
        return Inside(c.Loops, p);
    }

    // even-odd, summed over every loop: a point within an inner loop reads as outside
    public static bool Inside(List<List<P2>> loops, P2 p)
    {
        bool inside = false;
        foreach (List<P2> loop in loops)
            for (int i = 0, j = loop.Count - 1; i < loop.Count; j = i++)
            {
                P2 pi = loop[i], pj = loop[j];
                // This counts crossings of a ray toward +X. The edge must straddle p.Y with
                // exactly one end strictly above it, so a vertex lying on the ray is counted once.
                if ((pi.Y > p.Y) != (pj.Y > p.Y) &&
                    p.X < (pj.X - pi.X) * (p.Y - pi.Y) / (pj.Y - pi.Y) + pi.X)
                    inside = !inside;
            }
        return inside;
    }

    /// <summary>
    /// Gathers one run of samples: the first and last positions along the edge and the gap
    /// statistics.
    /// </summary>
    sealed class Acc
    {
        public readonly FindingKind Kind;
        public readonly Obstacle Wall;
        double min, max, sumGap;
        double first, last, firstGap, lastGap;
        int n;
        public Acc(FindingKind kind, Obstacle wall, double s, double gap)
        {
            Kind = kind;
            Wall = wall;
            first = last = s;
            min = max = sumGap = firstGap = lastGap = gap;
            n = 1;
        }
        public void Add(double s, double gap)
        {
            last = s;
            lastGap = gap;
            min = Math.Min(min, gap);
            max = Math.Max(max, gap);
            sumGap += gap;
            n++;
        }
        public GapFinding Make(CeilingShape c, P2 outward, double step, P2 origin, P2 along, double len)
        {
            // each sample stands for half a step on either side of it
            double half = step > 0 ? step / 2 : len / 2;
            // Example: first 0.08 with stride 0.568 gives half 0.284 and s0 = 0, clipped to the
            // edge start. A single-sample run, whose stride is 0, covers the whole edge.
            double s0 = Math.Max(0, first - half), s1 = Math.Min(len, last + half);
            return new GapFinding
            {
                Ceiling = c,
                Obstacle = Wall,
                Kind = Kind,
                Outward = outward,
                Z = c.Z,
                Start = origin + along * s0,
                End = origin + along * s1,
                MinGap = min,
                MaxGap = max,
                MeanGap = sumGap / n,
                Samples = n,
                StartGap = firstGap,
                EndGap = lastGap,
            };
        }
    }
}
