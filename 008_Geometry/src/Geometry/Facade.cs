/*
 * Classifies a point scan's terrain as Flat, Urban, Slope or Trees from the ground surface that
 * DensityClusterer separates out of the points. Classify builds a grid over the scan's horizontal
 * bounding box using the clusterer's cell size. On that grid it measures four things: the
 * 90th-percentile ground slope, the 2–98 percentile height range of the ground, the share of cells
 * under tree crowns, and the half width of the widest tall object region. It writes them into a
 * TerrainReport and then picks a label by fixed thresholds. MinimumClearance turns a finished
 * report into a spacing value, and DistanceTransform supplies the object widths.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Geometry
{
    /// <summary>
    /// Result of TerrainClassifier.Classify. Setters are internal, so outside code only reads it.
    /// Until Classify fills it in, Classification is "Urban" and every number is 0. WidestBuilding
    /// holds a half width, measured from a region's centre to its edge.
    /// </summary>
    public sealed class TerrainReport
    {
        private string classification = "Urban";
        private double groundSteepness, treeCrown, objectRatio, widestBuilding, relief;
        private double computeMs;
        private string summary = "";
        /// <summary>
        /// The list has no setter but its contents can be changed. Classify adds the clusterer's
        /// ground samples to it and nothing else.
        /// </summary>
        private readonly List<Vector3D> groundPoints = new List<Vector3D>();

        public string Classification
        {
            get { return classification; }
            internal set { classification = value; }
        }

        public double SteepSlope
        {
            get { return groundSteepness; }
            internal set { groundSteepness = value; }
        }

        public double TreeCoverage
        {
            get { return treeCrown; }
            internal set { treeCrown = value; }
        }

        public double ObjectCoverage
        {
            get { return objectRatio; }
            internal set { objectRatio = value; }
        }

        public double WidestBuilding
        {
            get { return widestBuilding; }
            internal set { widestBuilding = value; }
        }

        public double Relief
        {
            get { return relief; }
            internal set { relief = value; }
        }

        public string Summary
        {
            get { return summary; }
            internal set { summary = value; }
        }

        public List<Vector3D> GroundPoints
        {
            get { return groundPoints; }
        }

        public double ElapsedMs
        {
            get { return computeMs; }
            internal set { computeMs = value; }
        }

        /// <summary>
        /// Ratios are multiplied by 100 to give percentages. The half width is doubled and both
        /// lengths are divided by scale. For example, with scale 2 and WidestBuilding 6 the text
        /// reads "widest building 6.0 m".
        /// </summary>
        public string Describe(double scale)
        {
            return string.Format("{0}: slope (90%) {1:0.0} %, trees {2:0.0} %, objects {3:0.0} %, widest building {4:0.0} m, relief {5:0.00} m; {6} ({7:0} ms)",
                Classification, SteepSlope * 100, TreeCoverage * 100, ObjectCoverage * 100, 2 * WidestBuilding / scale, Relief / scale, Summary, ElapsedMs);
        }
    }

    public static class TerrainClassifier
    {
        public const string FlatLabel = "Flat";
        public const string UrbanLabel = "Urban";
        public const string SlopeLabel = "Slope";
        public const string TreesLabel = "Trees";

        /// <summary>
        /// The slope threshold is rise over run, so 0.18 means an 18 % grade. The tree threshold is
        /// the fraction of ground cells that count as crowns.
        /// </summary>
        public const double SteepThreshold = 0.18;
        public const double TreeThreshold = 0.08;

        /// <summary>
        /// Classifies the terrain of a scan from the ground surface filtered out of its points.
        /// </summary>
        public static TerrainReport Classify(IReadOnlyList<Vector3D> points, double spacing, double scale, bool indoor)
        {
            var stopwatch = Stopwatch.StartNew();
            var report = new TerrainReport();
            // Below 200 points the report keeps its default Urban label, holds no ground points
            // and leaves ElapsedMs at 0.
            if (points.Count < 200) { report.Summary = "too few points to judge: " + UrbanLabel; return report; }

            var unit = scale;
            var options = new FilterOptions(unit);
            // The grid cell is at least one scale unit and at least twice the point spacing. For
            // example, scale 1 and spacing 0.8 give a cell of 1.6.
            options.CellSizeRatio = Math.Max(1 * unit, 2 * spacing);
            options.MaxWindowSize = 25 * unit;
            options.SlopeTolerance = 0.35;
            options.SpikeHeight = 0.15 * unit;
            options.ObjectWidth = 1 * unit;
            options.RemoveLowOutliers = false;
            // All later grid measures use the clusterer's GridSize, ground samples, object points
            // and cell counts, not the option values set above.
            var ground = DensityClusterer.Cluster(points, options);
            report.GroundPoints.AddRange(ground.GroundSamples);
            var cellSize = ground.GridSize;
            // At least 10 ground samples are also what keeps the relief percentile indices below
            // valid.
            if (ground.GroundSamples.Count < 10 || cellSize <= 0) { report.Summary = "too little ground to judge: " + UrbanLabel; report.ElapsedMs = stopwatch.Elapsed.TotalMilliseconds; return report; }

            var minX = double.MaxValue;
            var minY = double.MaxValue;
            var maxX = double.MinValue;
            var maxY = double.MinValue;
            foreach (var point in points)
            {
                minX = Math.Min(minX, point.X);
                minY = Math.Min(minY, point.Y);
                maxX = Math.Max(maxX, point.X);
                maxY = Math.Max(maxY, point.Y);
            }
            // Columns and rows cover the bounding box of all points, not just the ground. For
            // example, a 10.4-wide box with cell 1 gives floor(10.4) + 1 = 11 columns.
            var columns = (int)Math.Floor((maxX - minX) / cellSize) + 1;
            var rows = (int)Math.Floor((maxY - minY) / cellSize) + 1;
            var cellCount = columns * rows;
            // Points outside the box are clamped into the border cells, so no point can index
            // outside the arrays.
            Func<double, double, int> cellIndex = (x, y) =>
                Math.Min(rows - 1, Math.Max(0, (int)((y - minY) / cellSize))) * columns
                + Math.Min(columns - 1, Math.Max(0, (int)((x - minX) / cellSize)));

            var groundHeights = new double[cellCount];
            var hasGround = new bool[cellCount];
            foreach (var sample in ground.GroundSamples)
            {
                var cell = cellIndex(sample.X, sample.Y);
                // When several ground samples share a cell, the last one's height is kept.
                groundHeights[cell] = sample.Z;
                hasGround[cell] = true;
            }
            // Cells are stored row by row, with index row * columns + column, matching cellIndex.
            // The resulting surface supplies a height for every cell, which the later "height
            // above ground" tests rely on.
            var surface = DensityClusterer.InpaintMasked(groundHeights, hasGround, columns, rows);

            // Slope of the ground cells from central differences across a fixed span
            var span = Math.Max(1, (int)Math.Round(1.5 * unit / cellSize));
            var slopes = new List<double>();
            for (var row = 0; row < rows; row++)
            for (var column = 0; column < columns; column++)
            {
                var cell = row * columns + column;
                if (!hasGround[cell]) continue;
                // The column bounds are checked before stepping by span, so cell ± span never
                // wraps into the neighbouring row.
                var overX = column - span >= 0 && column + span < columns && hasGround[cell - span] && hasGround[cell + span];
                var overY = row - span >= 0 && row + span < rows && hasGround[cell - span * columns] && hasGround[cell + span * columns];
                if (!overX && !overY) continue;
                // The differences use the raw per-cell ground heights, not the filled surface. An
                // axis whose end cells lack ground contributes 0.
                var dx = overX ? (groundHeights[cell + span] - groundHeights[cell - span]) / (2 * span * cellSize) : 0;
                var dy = overY ? (groundHeights[cell + span * columns] - groundHeights[cell - span * columns]) / (2 * span * cellSize) : 0;
                slopes.Add(Math.Sqrt(dx * dx + dy * dy));
            }
            slopes.Sort();
            // The index count * 0.9 is always below count. With 10 slopes it is index 9, the
            // steepest; with 100 slopes it is index 90.
            report.SteepSlope = slopes.Count > 0 ? slopes[(int)(slopes.Count * 0.9)] : 0;

            // Height range of the ground between the 2nd and 98th percentile
            var heights = ground.GroundSamples.Select(sample => sample.Z).OrderBy(height => height).ToList();
            // For example, with 100 ground samples this is heights[98] − heights[2].
            report.Relief = heights[(int)(heights.Count * 0.98)] - heights[(int)(heights.Count * 0.02)];

            // Removed objects are counted per cell with points, giving a fraction between cells.
            report.ObjectCoverage = ground.CellsWithPoints > 0 ? (double)ground.RemovedObjectCount / ground.CellsWithPoints : 0;

            // Ground cells with points high above the surface but few in the trunk zone count as tree crowns
            var highCounts = new int[cellCount];
            var middleCounts = new int[cellCount];
            foreach (var point in points)
            {
                var cell = cellIndex(point.X, point.Y);
                var height = point.Z - surface[cell];
                // Heights are measured above the filled surface. Points above 2.5 units are
                // counted as high and points between 0.3 and 2 units as trunk zone. Points between
                // 2 and 2.5 units, or at or below 0.3 units, are counted in neither.
                if (height > 2.5 * unit) highCounts[cell]++;
                else if (height > 0.3 * unit && height < 2 * unit) middleCounts[cell]++;
            }
            var groundCells = 0; var crownCells = 0;
            for (var cell = 0; cell < cellCount; cell++)
            {
                if (!hasGround[cell]) continue;
                groundCells++;
                // A crown cell needs at least 3 high points and trunk-zone points fewer than 30 %
                // of them. For example, 10 high and 2 middle points pass; 10 high and 3 middle
                // points do not.
                if (highCounts[cell] >= 3 && middleCounts[cell] < 0.3 * highCounts[cell]) crownCells++;
            }
            report.TreeCoverage = groundCells > 0 ? (double)crownCells / groundCells : 0;

            // Half width of the widest tall object region, measured by its distance transform
            var isObject = new bool[cellCount];
            var objectHeights = new double[cellCount];
            foreach (var point in ground.ObjectPoints)
            {
                var cell = cellIndex(point.X, point.Y);
                // As with the ground heights, the last object point in a cell sets that cell's
                // height.
                isObject[cell] = true; objectHeights[cell] = point.Z;
            }
            // Each object cell's distance to the nearest non-object cell or grid edge is its half
            // width in cells at that spot.
            var distances = DistanceTransform(isObject, columns, rows);
            var labels = new int[cellCount];
            for (var cell = 0; cell < cellCount; cell++) labels[cell] = -1;
            var label = 0;
            var queue = new Queue<int>();
            // Breadth-first flood fill over 8-connected object cells. A label of −1 marks an
            // unvisited cell, and the label number is only used to mark cells as visited. Each
            // region records its heights above the surface and its largest distance.
            for (var start = 0; start < cellCount; start++)
            {
                if (!isObject[start] || labels[start] >= 0) continue;
                var regionHeights = new List<double>(); var maxDistance = 0;
                labels[start] = label; queue.Enqueue(start);
                while (queue.Count > 0)
                {
                    var current = queue.Dequeue();
                    regionHeights.Add(objectHeights[current] - surface[current]);
                    maxDistance = Math.Max(maxDistance, distances[current]);
                    var column = current % columns; var row = current / columns;
                    for (var neighborRow = Math.Max(0, row - 1); neighborRow <= Math.Min(rows - 1, row + 1); neighborRow++)
                        for (var neighborColumn = Math.Max(0, column - 1); neighborColumn <= Math.Min(columns - 1, column + 1); neighborColumn++)
                        {
                            var neighbor = neighborRow * columns + neighborColumn;
                            if (!isObject[neighbor] || labels[neighbor] >= 0) continue;
                            labels[neighbor] = label; queue.Enqueue(neighbor);
                        }
                }
                label++; regionHeights.Sort();
                // A region is never empty because its start cell is always added. Its median
                // height (the middle of the sorted list) must reach 2.5 units for its largest
                // distance times cellSize to count as a building half width.
                if (regionHeights[regionHeights.Count / 2] >= 2.5 * unit)
                    report.WidestBuilding = Math.Max(report.WidestBuilding, maxDistance * cellSize);
            }

            // The first matching branch wins. Indoor scans become Flat only through the first
            // branch. Steepness takes precedence over trees, and the outdoor Flat branch needs a
            // slope under 3 %, objects under 5 % of cells and relief under half a unit.
            if (indoor && report.SteepSlope < 0.08) { report.Classification = FlatLabel; report.Summary = "a nearly level floor"; }
            else if (report.SteepSlope >= SteepThreshold) { report.Classification = SlopeLabel; report.Summary = string.Format("steep ground ({0:0} % or more on a tenth of it)", report.SteepSlope * 100); }
            else if (report.TreeCoverage >= TreeThreshold) { report.Classification = TreesLabel; report.Summary = string.Format("tree crowns over {0:0} % of the ground", report.TreeCoverage * 100); }
            else if (!indoor && report.SteepSlope < 0.03 && report.ObjectCoverage < 0.05 && report.Relief < 0.5 * unit) { report.Classification = FlatLabel; report.Summary = "level ground with few objects"; }
            else { report.Classification = UrbanLabel; report.Summary = "gentle ground with objects"; }

            report.ElapsedMs = stopwatch.Elapsed.TotalMilliseconds;
            return report;
        }

        /// <summary>
        /// Clearance derived from the widest building for urban and flat terrain; otherwise the spacing itself.
        /// </summary>
        public static double MinimumClearance(TerrainReport report, double spacing, double scale)
        {
            // With no report, no building, or a label other than Urban or Flat, the spacing is
            // returned unchanged.
            if (report == null || report.WidestBuilding <= 0 || (report.Classification != UrbanLabel && report.Classification != FlatLabel)) return spacing;
            // For example, with scale 1 and WidestBuilding 5 the value is min(20, 7) = 7, raised
            // to spacing if spacing is larger. WidestBuilding 20 would give 25, which is capped at
            // 20.
            return Math.Max(spacing, Math.Min(20 * scale, 1.2 * report.WidestBuilding + 1 * scale));
        }

        /// <summary>
        /// For every set cell, the number of cells to the nearest unset cell or the grid border.
        /// </summary>
        internal static int[] DistanceTransform(bool[] mask, int columns, int rows)
        {
            // Set cells start at a quarter of int.MaxValue, so adding 1 to a neighbour's value
            // cannot overflow.
            const int far = int.MaxValue / 4;
            var size = columns * rows;
            var distances = new int[size];
            // Unset cells are 0 and are skipped in both passes. This makes them the sources the
            // distances grow from.
            for (var index = 0; index < size; index++) distances[index] = mask[index] ? far : 0;
            for (var yy = 0; yy < rows; yy++)
                for (int xx = 0; xx < columns; xx++)
                {
                    var idx = yy * columns + xx;
                    if (distances[idx] == 0) continue;
                    var nearby = far;
                    // Cells in the first row or column are given 1, as if the area beyond the grid
                    // were unset. Otherwise the minimum is taken over the left, up, up-left and
                    // up-right neighbours, each plus 1.
                    if (xx == 0 || yy == 0) nearby = 1;
                    else
                    {
                        nearby = Math.Min(nearby, distances[idx - 1] + 1);
                        nearby = Math.Min(nearby, distances[idx - columns] + 1);
                        nearby = Math.Min(nearby, distances[idx - columns - 1] + 1);
                        if (xx + 1 < columns) nearby = Math.Min(nearby, distances[idx - columns + 1] + 1);
                    }
                    distances[idx] = nearby;
                }
            // The backward pass mirrors the forward one from the bottom-right corner. Together the
            // two passes give chessboard distances: a solid 3×3 block of set cells surrounded by
            // unset cells ends with 2 at its centre and 1 on its rim.
            for (var yy = rows - 1; yy >= 0; yy--)
                for (int xx = columns - 1; xx >= 0; xx--)
                {
                    var idx = yy * columns + xx;
                    if (distances[idx] == 0) continue;
                    var nearby = distances[idx];
                    // Cells in the last row or column are set to 1, the smallest value a set cell
                    // can hold, so nothing smaller from the first pass is lost.
                    if (xx == columns - 1 || yy == rows - 1) nearby = 1;
                    else
                    {
                        nearby = Math.Min(nearby, distances[idx + 1] + 1);
                        nearby = Math.Min(nearby, distances[idx + columns] + 1);
                        nearby = Math.Min(nearby, distances[idx + columns + 1] + 1);
                        if (xx > 0) nearby = Math.Min(nearby, distances[idx + columns - 1] + 1);
                    }
                    distances[idx] = nearby;
                }
            return distances;
        }
    }
}
