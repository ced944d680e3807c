/*
 * Holds one scan's geometry and settings as a snapshot built inside the assembly; only Computed,
 * Label and IsReady can be changed afterwards, and only by internal code. Heading turns Origin
 * into an angle in the XY plane that ignores direction. GetCorners builds a box around Center,
 * using Origin and Target as its two in-plane axes.
 */
using System;
using System.Collections.Generic;
using Geometry;

namespace BoxFitting
{
    public sealed class ScanPlan
    {
        /// <summary>
        /// Stores every argument as given, with no checks. The lists passed for Waypoints,
        /// RowIndices and ColumnIndices are the same objects the plan exposes.
        /// </summary>
        internal ScanPlan(Vector3D center, double width, double height, double altitude, Vector3D origin, Vector3D target, bool isInverted, double overlap, int repeats, double spacing, IReadOnlyList<Vector3D> waypoints, SearchOptions detector, SearchRegion gimbal, DepthLevel path, IReadOnlyList<int> rowIndices, IReadOnlyList<int> columnIndices, int index)
        {
            Center = center;
            Width = width;
            Height = height;
            Altitude = altitude;
            Origin = origin;
            Target = target;
            IsInverted = isInverted;
            Overlap = overlap;
            Repeats = repeats;
            Spacing = spacing;
            Waypoints = waypoints;
            Detector = detector;
            Gimbal = gimbal;
            Path = path;
            RowIndices = rowIndices;
            ColumnIndices = columnIndices;
            Index = index;
        }

        public bool Computed { get; internal set; }

        public Vector3D Center { get; }
        public double Width { get; }
        public double Height { get; }
        public double Altitude { get; }
        public Vector3D Origin { get; }
        public Vector3D Target { get; }
        public bool IsInverted { get; }
        public double Overlap { get; }
        public int Repeats { get; }
        public double Spacing { get; }
        public IReadOnlyList<Vector3D> Waypoints { get; }
        public SearchOptions Detector { get; }
        public SearchRegion Gimbal { get; }
        public DepthLevel Path { get; }
        public IReadOnlyList<int> RowIndices { get; }
        public IReadOnlyList<int> ColumnIndices { get; }
        public string Label { get; internal set; } = "the scan";
        public bool IsReady { get; internal set; }
        public int Index { get; }

        /// <summary>
        /// Folds Origin's XY direction into the range (-90, 90] degrees, so opposite directions
        /// give the same heading. For Origin (-1, 1), Atan2 gives 135, which is over 90 and becomes
        /// -45. For (0, -1), the result -90 becomes 90.
        /// </summary>
        public double Heading
        {
            get
            {
                double val = Math.Atan2(Origin.Y, Origin.X) * 180.0 / Math.PI;
                if (val > 90.0) val -= 180.0;
                else if (val <= -90.0) val += 180.0;
                return val;
            }
        }

        /// <summary>
        /// Uses the width, height and depth arguments, not the Width and Height properties. Origin
        /// is scaled by half the width and Target by half the height, so the sides match those
        /// values only when both vectors have unit length.
        /// </summary>
        public Vector3D[] GetCorners(double width, double height, double depth)
        {
            Vector3D[] corners = new Vector3D[8];
            // The sign pairs walk around the rectangle in order, so neighbouring entries share an
            // edge.
            double[,] signs = new double[,]
            {
                { -1.0, 1.0 },
                {  1.0, 1.0 },
                {  1.0, -1.0 },
                { -1.0, -1.0 }
            };
            for (int i = 0; i < 2; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    // Indices 0 to 3 form the base rectangle through Center; indices 4 to 7 are
                    // the same rectangle raised by depth along Z.
                    corners[i * 4 + j] = Center + Origin * (signs[j, 0] * width / 2.0) + Target * (signs[j, 1] * height / 2.0) + Vector3D.UnitZ * ((double)i * depth);
                }
            }
            return corners;
        }
    }
}
