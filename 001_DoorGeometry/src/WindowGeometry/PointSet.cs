using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace WindowGeometry
{
    /// <summary>
    ///     A set of points with hull and inside subsets, counts of the points left out and an area.
    /// </summary>
    public sealed class PointSet
    {
        #region Properties
        /// <summary>
        ///     All points.
        /// </summary>
        private readonly List<XYZ> points;
        /// <summary>
        ///     Points on the hull.
        /// </summary>
        private readonly List<XYZ> hullPoints;
        /// <summary>
        ///     Points inside the hull.
        /// </summary>
        private readonly List<XYZ> insidePoints;
        /// <summary>
        ///     Number of duplicate points left out.
        /// </summary>
        private readonly int duplicateCount;
        /// <summary>
        ///     Number of inside points left out near the edge.
        /// </summary>
        private readonly int nearEdgeCount;
        /// <summary>
        ///     Area of the hull seen from above.
        /// </summary>
        private readonly double area;
        #endregion
        #region Constructors
        /// <summary>
        ///     Points of a surface: its boundary in order around it and the points inside. A
        ///     point within 1 mm (in plan) of one already taken is a duplicate; an inside point
        ///     within 20 mm of the boundary is left out.
        /// </summary>
        public PointSet(IList<XYZ> boundary, IList<XYZ> inside)
        {
            double duplicate = App.Commands.UnitConversion.ToInternalMillimeters(1);
            double edge = App.Commands.UnitConversion.ToInternalMillimeters(20);
            hullPoints = new List<XYZ>();
            foreach (XYZ point in boundary)
            {
                if (hullPoints.Any(taken => Plan(taken, point) <= duplicate)) duplicateCount++;
                else hullPoints.Add(point);
            }
            insidePoints = new List<XYZ>();
            foreach (XYZ point in inside)
            {
                if (hullPoints.Concat(insidePoints).Any(taken => Plan(taken, point) <= duplicate)) duplicateCount++;
                else if (DistanceToOutline(hullPoints, point) <= edge) nearEdgeCount++;
                else insidePoints.Add(point);
            }
            points = hullPoints.Concat(insidePoints).ToList();
            area = Area(hullPoints);
        }
        /// <summary>
        ///     Clicked points in any order: the ones within mergeMm of an earlier click are
        ///     dropped, the outline (convex hull, seen from above) goes round the rest, and a
        ///     point within edgeMm of the outline is left out of the inside points.
        /// </summary>
        public PointSet(IList<XYZ> clicks, double mergeMm, double edgeMm)
        {
            double merge = App.Commands.UnitConversion.ToInternalMillimeters(mergeMm);
            double edge = App.Commands.UnitConversion.ToInternalMillimeters(edgeMm);
            List<XYZ> kept = new List<XYZ>();
            foreach (XYZ point in clicks)
            {
                if (kept.Any(taken => Plan(taken, point) <= merge)) duplicateCount++;
                else kept.Add(point);
            }
            hullPoints = ConvexHull(kept);
            insidePoints = new List<XYZ>();
            foreach (XYZ point in kept.Where(point => !hullPoints.Contains(point)))
            {
                if (DistanceToOutline(hullPoints, point) <= edge) nearEdgeCount++;
                else insidePoints.Add(point);
            }
            points = hullPoints.Concat(insidePoints).ToList();
            area = Area(hullPoints);
        }
        static double Plan(XYZ a, XYZ b) => System.Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
        static double Area(List<XYZ> ring)
        {
            double twice = 0;
            for (int i = 0; i < ring.Count; i++)
                twice += ring[i].X * ring[(i + 1) % ring.Count].Y - ring[(i + 1) % ring.Count].X * ring[i].Y;
            return System.Math.Abs(twice) / 2;
        }
        static double DistanceToOutline(List<XYZ> ring, XYZ p)
        {
            double best = double.MaxValue;
            for (int i = 0; i < ring.Count; i++)
            {
                XYZ a = ring[i], b = ring[(i + 1) % ring.Count];
                double dx = b.X - a.X, dy = b.Y - a.Y, length = dx * dx + dy * dy;
                double t = length > 0 ? System.Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / length, 0, 1) : 0;
                best = System.Math.Min(best, Plan(p, new XYZ(a.X + t * dx, a.Y + t * dy, p.Z)));
            }
            return best;
        }
        /// <summary>
        ///     Monotone chain in plan, counter-clockwise, collinear points left out.
        /// </summary>
        static List<XYZ> ConvexHull(List<XYZ> pts)
        {
            List<XYZ> sorted = pts.OrderBy(p => p.X).ThenBy(p => p.Y).ToList();
            if (sorted.Count < 3) return sorted;
            List<XYZ> hull = new List<XYZ>();
            foreach (IEnumerable<XYZ> pass in new[] { sorted, Enumerable.Reverse(sorted) })
            {
                int start = hull.Count;
                foreach (XYZ p in pass)
                {
                    while (hull.Count >= start + 2 && Turn(hull[hull.Count - 2], hull[hull.Count - 1], p) <= 0) hull.RemoveAt(hull.Count - 1);
                    hull.Add(p);
                }
                hull.RemoveAt(hull.Count - 1);
            }
            return hull;
        }
        static double Turn(XYZ o, XYZ a, XYZ b) => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
        #endregion
        #region Methods
        /// <summary>
        ///     Returns all points.
        /// </summary>
        public List<XYZ> GetPoints()
        {
            // The list itself is returned, not a copy, so a caller's edits change what GetMinZ and
            // GetMaxZ see.
            return points;
        }
        /// <summary>
        ///     Returns the hull points.
        /// </summary>
        public List<XYZ> GetHullPoints()
        {
            return hullPoints;
        }
        /// <summary>
        ///     Returns the inside points.
        /// </summary>
        public List<XYZ> GetInsidePoints()
        {
            return insidePoints;
        }
        /// <summary>
        ///     Returns the number of duplicate points left out.
        /// </summary>
        public int GetDuplicateCount()
        {
            return duplicateCount;
        }
        /// <summary>
        ///     Returns the number of inside points left out near the edge.
        /// </summary>
        public int GetNearEdgeCount()
        {
            return nearEdgeCount;
        }
        /// <summary>
        ///     Returns the area of the hull seen from above.
        /// </summary>
        public double GetArea()
        {
            return area;
        }
        /// <summary>
        ///     Returns the lowest Z of all points.
        /// </summary>
        public double GetMinZ()
        {
            // Enumerable.Min on doubles throws InvalidOperationException when the list has no
            // points, so callers need at least one point. A NaN Z makes the result NaN.
            return GetPoints().Min(point => point.Z);
        }
        /// <summary>
        ///     Returns the highest Z of all points.
        /// </summary>
        public double GetMaxZ()
        {
            // Same rule as GetMinZ: an empty point list throws instead of returning a default.
            // GetMaxZ - GetMinZ gives the vertical extent, for example 0.5 and 3.2 give 2.7.
            return GetPoints().Max(aA => aA.Z);
        }
        /// <summary>
        ///     Returns the base elevation, the lowest Z of all points.
        /// </summary>
        public double GetBaseElevation()
        {
            // The base elevation always matches GetMinZ, so changing how the lowest point is found
            // moves the base too.
            return GetMinZ();
        }
        #endregion
    }
}
