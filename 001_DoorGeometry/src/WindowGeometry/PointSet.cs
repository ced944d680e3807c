using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace WindowGeometry
{
    /// <summary>
    ///     A set of points with hull and edge subsets, grid counts and a tolerance.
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
        ///     Points on the edges.
        /// </summary>
        private readonly List<XYZ> edgePoints;
        /// <summary>
        ///     Number of rows.
        /// </summary>
        private readonly int rowCount;
        /// <summary>
        ///     Number of columns.
        /// </summary>
        private readonly int columnCount;
        /// <summary>
        ///     Tolerance.
        /// </summary>
        private readonly double tolerance;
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
        ///     Returns the edge points.
        /// </summary>
        public List<XYZ> GetEdgePoints()
        {
            return edgePoints;
        }
        /// <summary>
        ///     Returns the number of rows.
        /// </summary>
        public int GetRowCount()
        {
            return rowCount;
        }
        /// <summary>
        ///     Returns the number of columns.
        /// </summary>
        public int GetColumnCount()
        {
            return columnCount;
        }
        /// <summary>
        ///     Returns the tolerance.
        /// </summary>
        public double GetTolerance()
        {
            return tolerance;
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
