using System;
using System.Collections.Generic;
using System.Linq;
using Geometry;

namespace Measurements
{
    /// <summary>
    /// 2D helpers on point sets, using the (x, y) coordinates only.
    /// </summary>
    public static class PointSetGeometry
    {
        /// <summary>
        /// Monotone chain convex hull in the (x, y) plane over the points that
        /// lie at least <paramref name="tolerance"/> apart. Returns indices into
        /// <paramref name="points"/>. Points closer than the tolerance to a hull
        /// edge are dropped. Fewer than three spaced points are returned as they
        /// are; a degenerate hull returns an empty list.
        /// </summary>
        public static List<int> ConvexHullIndices(IReadOnlyList<Vector3D> points,
            double tolerance)
        {
            // Near-duplicate points are thinned first, so zero-length edges cannot upset the turn
            // test. The points are then sorted by x and then y, which monotone chain needs.
            var sorted = SelectSpacedIndices(points, tolerance)
                .OrderBy(i => points[i].X)
                .ThenBy(i => points[i].Y)
                .ToList();
            if (sorted.Count < 3)
            {
                return sorted;
            }

            var lower = new List<int>();
            var upper = new List<int>();
            foreach (int i in sorted)
            {
                AppendHullPoint(lower, i, points, tolerance);
            }
            for (int i = sorted.Count - 1; i >= 0; i--)
            {
                AppendHullPoint(upper, sorted[i], points, tolerance);
            }

            // Each chain ends on the other's first point.
            lower.RemoveAt(lower.Count - 1);
            upper.RemoveAt(upper.Count - 1);
            lower.AddRange(upper);
            // Collinear input folds down to fewer than three vertices here and is reported as an
            // empty hull.
            if (lower.Count < 3)
            {
                return new List<int>();
            }
            return lower;
        }

        /// <summary>
        /// Indices of the points, in input order, that are at least
        /// <paramref name="minSpacing"/> away from every point kept before them.
        /// </summary>
        public static List<int> SelectSpacedIndices(IReadOnlyList<Vector3D> points,
            double minSpacing)
        {
            var selected = new List<int>();
            for (int i = 0; i < points.Count; i++)
            {
                // Each point is compared with every point kept so far, so the cost grows as O(n²)
                // in the worst case.
                if (selected.All(j => Distance(points[j], points[i]) >= minSpacing))
                {
                    selected.Add(i);
                }
            }
            return selected;
        }

        /// <summary>
        /// Signed shoelace area of the closed (x, y) polygon; positive when
        /// counter-clockwise.
        /// </summary>
        public static double PolygonArea(IReadOnlyList<Vector3D> polygon)
        {
            double sum = 0d;
            for (int i = 0; i < polygon.Count; i++)
            {
                Vector3D a = polygon[i];
                Vector3D b = polygon[(i + 1) % polygon.Count];
                sum += a.X * b.Y - b.X * a.Y;
            }
            // Works for any vertex order; the wrap-around index closes the polygon. Fewer than
            // three points give 0.
            return sum / 2d;
        }

        /// <summary>
        /// Distance between two points in the (x, y) plane.
        /// </summary>
        public static double Distance(Vector3D a, Vector3D b)
        {
            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        private static void AppendHullPoint(List<int> hull, int index,
            IReadOnlyList<Vector3D> points, double tolerance)
        {
            while (hull.Count >= 2)
            {
                Vector3D a = points[hull[hull.Count - 2]];
                Vector3D b = points[hull[hull.Count - 1]];
                Vector3D c = points[index];
                // A positive cross product means c turns left of a→b, so only counter-clockwise
                // turns are kept.
                double cross = (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
                // Dividing by |ac| turns the cross product into b's distance from line ac, so the
                // tolerance is a length. For example, cross 0.02 over a base of 2 puts b 0.01 off
                // the line.
                double baseLength = Distance(a, c);
                if (baseLength > 0d && cross / baseLength > tolerance)
                {
                    break;
                }
                hull.RemoveAt(hull.Count - 1);
            }
            hull.Add(index);
        }
    }
}
