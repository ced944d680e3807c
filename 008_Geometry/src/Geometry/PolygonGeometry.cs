using System;
using System.Collections.Generic;
using System.Linq;
using Measurements;

namespace Geometry
{
    public static class PolygonGeometry
    {
        /// <summary>True if the point is inside the loop (ray casting in the XY plane).</summary>
        public static bool ContainsPoint(IReadOnlyList<Vector3D> poly, Vector3D p)
        {
            bool inside = false;
            // The division happens only when the edge straddles p.Y, so a horizontal edge never
            // divides by zero; points on the boundary can fall on either side.
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                var pi = poly[i]; var pj = poly[j];
                if ((pi.Y > p.Y) != (pj.Y > p.Y) &&
                    p.X < (pj.X - pi.X) * (p.Y - pi.Y) / (pj.Y - pi.Y) + pi.X)
                    inside = !inside;
            }
            return inside;
        }

        /// <summary>
        /// The corner moved by <paramref name="reach"/> across the line through
        /// its two neighbours, to whichever side lies inside the loop; the
        /// corner itself if neither side does.
        /// </summary>
        public static Vector3D OffsetCorner(
            IReadOnlyList<Vector3D> poly,
            int edge,
            double reach)
        {
            int n = poly.Count;
            var a = poly[edge]; Vector3D B1 = poly[(edge + n - 1) % n], B2 = poly[(edge + 1) % n];
            double dx = B2.X - B1.X, dy = B2.Y - B1.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            // Coincident neighbours give no line to offset across.
            if (len < 1e-12) return a;
            var side = new Vector3D(-dy / len * reach, dx / len * reach, 0.0);
            var p1 = a + side;
            if (ContainsPoint(poly, p1)) return p1;
            var p2 = a - side;
            if (!ContainsPoint(poly, p2)) return a;
            return p2;
        }

        /// <summary>Distance from a point to the loop: to its nearest edge.</summary>
        public static double DistanceToBoundary(IReadOnlyList<Vector3D> poly, Vector3D p)
        {
            double best = double.MaxValue;
            for (int i = 0; i < poly.Count; i++) best = Math.Min(
                best, DistanceToSegment(poly[i], poly[(i + 1) % poly.Count], p));
            return best;
        }

        public static double DistanceToSegment(Vector3D a, Vector3D B, Vector3D p)
        {
            double dx = B.X - a.X, dy = B.Y - a.Y;
            double len2 = dx * dx + dy * dy;
            // A zero-length segment measures to its start point; t is clamped so the nearest point
            // stays on the segment.
            double t = len2 > 0 ? ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2 : 0;
            t = Math.Max(0.0, Math.Min(1.0, t));
            double ex = a.X + t * dx - p.X, ey = a.Y + t * dy - p.Y;
            return Math.Sqrt(ex * ex + ey * ey);
        }

        /// <summary>
        /// Indices of the points at least <paramref name="radius"/> from the
        /// loop's edges (all of them when the loop has fewer than 3 corners).
        /// </summary>
        public static List<int> IndicesClearOfBoundary(
            IReadOnlyList<Vector3D> a,
            IReadOnlyList<Vector3D> b,
            double radius)
        {
            var inside = new List<int>();
            for (int i = 0; i < b.Count; i++)
                if (a.Count < 3 || DistanceToBoundary(
                    a, b[i]) >= radius) inside.Add(i);
            return inside;
        }

        /// <summary>
        /// The loops that lie in another loop of larger area and whose corners
        /// all lie inside <paramref name="boundary"/>, at least
        /// <paramref name="radius"/> from its edges.
        /// </summary>
        public static bool[] Nested(
            IReadOnlyList<IReadOnlyList<Vector3D>> surfaceLoops,
            IReadOnlyList<Vector3D> boundary, double radius)
        {
            var doesTryDelete = new bool[surfaceLoops.Count];
            var areas = surfaceLoops.Select(
                loop => loop.Count < 3 ? 0.0 : Math.Abs(PointSetGeometry.PolygonArea(loop))).ToArray();
            for (int i = 0; i < surfaceLoops.Count; i++)
            {
                if (surfaceLoops[i].Count < 3 || boundary.Count < 3) continue;
                bool encloses = false;
                for (int j = 0; j < surfaceLoops.Count && !encloses; j++)
                    encloses = j != i && areas[j] > areas[i]
                        && surfaceLoops[j].Count >= 3 && ContainsPoint(surfaceLoops[j], surfaceLoops[i][0]);
                if (encloses) doesTryDelete[i] = surfaceLoops[i].All(
                    p => ContainsPoint(boundary, p) && DistanceToBoundary(boundary, p) >= radius);
            }
            return doesTryDelete;
        }

        /// <summary>
        /// The loop (of at least 2 corners) whose edges pass nearest the point;
        /// -1 if none.
        /// </summary>
        public static int Nearest(
            IReadOnlyList<IReadOnlyList<Vector3D>> loops,
            Vector3D p)
        {
            int best = -1; double rb = double.MaxValue;
            for (int si = 0; si < loops.Count; si++)
            {
                if (loops[si].Count < 2)
                    continue;

                double v = DistanceToBoundary(loops[si], p);
                if (v < rb)
                {
                    rb = v; best = si;
                }
            }

            return best;
        }
    }

    /// <summary>2-D point, no external reference library needed.</summary>
    public readonly struct Vector2D
    {
        /// <summary>
        /// X and Y are fixed at construction; the operators always return new values.
        /// </summary>
        public readonly double X, Y;
        public Vector2D(double x, double y) { X = x; Y = y; }
        public double Length => Math.Sqrt(X * X + Y * Y);
        public static Vector2D operator +(
            Vector2D a, Vector2D b) => new Vector2D(a.X + b.X, a.Y + b.Y);
        public static Vector2D operator -(
            Vector2D a, Vector2D b) => new Vector2D(a.X - b.X, a.Y - b.Y);
        public static Vector2D operator *(
            Vector2D a, double k) => new Vector2D(a.X * k, a.Y * k);
        public override string ToString() => $"({X:0.####}, {Y:0.####})";
    }
}
