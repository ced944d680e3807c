/*
 * Finds a door or window opening in a point cloud from one clicked point. Detect crops the points
 * to a cylinder around the click and takes the wall face as the vertical plane whose depth
 * histogram has the densest bin. It then projects that face's points into an occupancy grid of
 * along-wall position against height. From the click's cell it walks up, down and sideways to the
 * first runs of occupied cells, refines each edge with percentiles of the raw points, and compares
 * the bottom with the lowest face points to call it a door or a window. Each step appends to
 * Notes, and any failure returns early through Fail with Found left false.
 */
namespace BoxFitting
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using TormeTia.Core.Fitting.Opening;
    using Geometry;

    /// <summary>
    /// Distances are in the same units as the points (the notes print them as metres); the defaults
    /// give a 4 m by 5 m search window, 1 cm depth bins and a 2 cm grid.
    /// </summary>
    public sealed class ScanSettings
    {
        public double SearchRadius = 2.0;
        public double SearchHeight = 2.5;
        public double DepthRange = 0.6;
        public double BinSize = 0.01;
        public double PlaneTolerance = 0.025;
        public double CellSize = 0.02;
        public int MinPointsPerCell = 2;
        public int RequiredRun = 2;
        public double ClickSearchRadius = 0.15;
        public double FloorTolerance = 0.15;
        public double MinOpeningSize = 0.3;
    }

    /// <summary>
    /// Found stays false unless Detect runs to its end; FloorGap and WallThickness stay NaN when
    /// they could not be measured.
    /// </summary>
    public sealed class OpeningResult
    {
        public bool Found;
        public string ProblemText;
        public Vector3D ClickPoint;
        public Vector3D WallNormal;
        public Vector3D WallDirection;
        public Vector3D OpeningCenter;
        public double OpeningWidth;
        public double OpeningHeight;
        public double BottomZ;
        public double TopZ;
        public OpeningKind Kind;
        public double FloorGap = double.NaN;
        public double WallThickness = double.NaN;
        public List<string> Notes = new List<string>();
    }

    public static class OpeningDetector
    {
        public static OpeningResult Detect(
            Vector3D Click,
            IReadOnlyList<Vector3D> points,
            ScanSettings Settings = null)
        {
            Settings = Settings ?? new ScanSettings();
            OpeningResult Result = new OpeningResult() { ClickPoint = Click };

            // Keeps points inside a vertical cylinder around the click: within SearchHeight above
            // or below it and within SearchRadius horizontally.
            List<Vector3D> ScanPoints = points.Where(p =>
                Math.Abs(p.Z - Click.Z) <= Settings.SearchHeight
                && PlanarDistance(p - Click) <= Settings.SearchRadius).ToList();
            Result.Notes.Add($"points: {points.Count} read, {ScanPoints.Count} within {Settings.SearchRadius:0.0} m around the click");
            // With fewer than 200 points the histogram and grid below are too sparse to give a
            // usable face.
            if (ScanPoints.Count < 200)
            {
                return Fail(Result,
                    "Too few scan points around the click: click on a door or window in the point cloud.");
            }

            // With the defaults 2 * 0.6 / 0.01 = 120 bins, covering signed offsets from -0.6 to
            // +0.6 along the tested normal.
            int BinCount = (int)Math.Round(2.0 * Settings.DepthRange / Settings.BinSize);

            // Wall face: the normal direction whose histogram of the nearby points along it has
            // the tallest spike, i.e. the most points lying on one plane; its perpendicular serves
            // as the along-wall axis everywhere below.
            double BestScore = -1, BestAngle = 0;
            void ScoreAngle(double angle)
            {
                double score = HistogramOffNormal(ScanPoints, Click, DirectionXY(angle), BinCount, Settings).Max();
                if (score > BestScore) { BestScore = score; BestAngle = angle; }
            }
            // A normal and its opposite give mirrored histograms with the same peak, so half a
            // turn in 1 degree steps covers every wall direction.
            for (double angle = 0; angle < 180; angle += 1)
            {
                ScoreAngle(angle);
            }
            double coarseAngle = BestAngle;
            // Refines the coarse winner in 0.1 degree steps within one degree on either side;
            // ScoreAngle only replaces the best on a strictly higher score.
            for (double angle = coarseAngle - 1; angle <= coarseAngle + 1; angle += 0.1)
            {
                ScoreAngle(angle);
            }
            Vector3D WallNormalVector = DirectionXY(BestAngle);
            int[] counts = HistogramOffNormal(ScanPoints, Click, WallNormalVector, BinCount, Settings);
            int wallBin = Array.IndexOf(counts, counts.Max());
            // Bin centre back to an offset, e.g. bin 65 gives 65.5 * 0.01 - 0.6 = 0.055; the
            // median of points within 1.5 bins of it then refines this.
            double wallOffset = (wallBin + 0.5) * Settings.BinSize - Settings.DepthRange;
            List<double> wallCoords = ScanPoints.Select(p => (p - Click).Dot(WallNormalVector))
                .Where(d => Math.Abs(d - wallOffset) <= Settings.BinSize * 1.5).ToList();
            wallOffset = Median(wallCoords);
            Result.WallNormal = WallNormalVector;
            // The normal turned 90 degrees counter-clockwise in the XY plane, so it lies along the
            // wall face.
            Result.WallDirection = new Vector3D(-WallNormalVector.Y, WallNormalVector.X, 0);
            Result.Notes.Add($"wall face: normal {BestAngle:0.0} deg, {wallOffset * 1000} mm from the click, "
                + $"{counts[wallBin]} points in its bin ({100.0 * counts[wallBin] / ScanPoints.Count:0} % of the points)");

            int candidateBin = -1;
            for (int bin = 0; bin < BinCount; bin++)
            {
                // Skips bins whose centre is within 0.05 of the wall face, so the face's own spike
                // and its neighbours cannot be taken as a second face.
                if (Math.Abs((bin + 0.5) * Settings.BinSize - Settings.DepthRange - wallOffset) < 0.05) continue;
                // A second face must hold at least 30 % of the wall bin's count; of those bins the
                // fullest wins.
                if (counts[bin] < 0.3 * counts[wallBin]) continue;
                if (candidateBin < 0 || counts[bin] > counts[candidateBin]) candidateBin = bin;
            }
            if (candidateBin >= 0)
            {
                Result.WallThickness = Math.Abs((candidateBin + 0.5) * Settings.BinSize - Settings.DepthRange - wallOffset);
                Result.Notes.Add($"second face {Result.WallThickness * 1000:0} mm behind ({counts[candidateBin]} points): "
                    + $"wall about {Result.WallThickness * 1000:0} mm thick");
            }
            else
            {
                Result.Notes.Add("no second face found (one side scanned)");
            }

            // Points of the wall face, as a metric grid seen from the front over (along wall, height).
            List<Vector3D> NearPoints = ScanPoints.Where(p =>
                Math.Abs((p - Click).Dot(WallNormalVector) - wallOffset) <= Settings.PlaneTolerance).ToList();
            double CellDistance = Settings.CellSize;
            // 2 * 2.0 / 0.02 = 200 columns and 2 * 2.5 / 0.02 = 250 rows with the defaults; the
            // click lands at the centre cell (100, 125).
            int GridWidth = (int)Math.Ceiling(2 * Settings.SearchRadius / CellDistance);
            int GridHeight = (int)Math.Ceiling(2 * Settings.SearchHeight / CellDistance);
            int[,] Grid = new int[GridWidth, GridHeight];
            foreach (Vector3D p in NearPoints)
            {
                int ia = (int)Math.Floor(((p - Click).Dot(Result.WallDirection) + Settings.SearchRadius) / CellDistance);
                int iz = (int)Math.Floor((p.Z - Click.Z + Settings.SearchHeight) / CellDistance);
                // Points whose projection falls outside the grid are dropped.
                if (ia >= 0 && ia < GridWidth && iz >= 0 && iz < GridHeight) Grid[ia, iz]++;
            }

            // Despite its name this returns true for an occupied (wall) cell, and also for any
            // cell outside the grid, so the grid border acts as wall in every search below.
            bool IsCellEmpty(int x, int z) =>
                x < 0 || x >= GridWidth || z < 0 || z >= GridHeight || Grid[x, z] >= Settings.MinPointsPerCell;

            int ClickCellX = GridWidth / 2, centerZ = GridHeight / 2;
            if (IsCellEmpty(ClickCellX, centerZ))
            {
                // When the click's cell is wall, searches square rings of up to ceil(0.15 / 0.02)
                // = 8 cells, visiting only each ring's perimeter, and moves the start to the first
                // open cell found.
                int ring = (int)Math.Ceiling(Settings.ClickSearchRadius / CellDistance);
                int foundRing = -1;
                for (int r = 1; r <= ring && foundRing < 0; r++)
                {
                    for (int da = -r; da <= r && foundRing < 0; da++)
                    {
                        for (int dz = -r; dz <= r && foundRing < 0; dz++)
                        {
                            if (Math.Max(Math.Abs(da), Math.Abs(dz)) != r) continue;
                            if (!IsCellEmpty(ClickCellX + da, centerZ + dz))
                            {
                                ClickCellX += da;
                                centerZ += dz;
                                foundRing = r;
                            }
                        }
                    }
                }
                if (foundRing < 0)
                {
                    return Fail(Result,
                        "The click is on a solid part of the wall: click on the door or window itself, inside its opening.");
                }
                Result.Notes.Add($"the click's cell is wall: started {foundRing * CellDistance * 1000} mm away");
            }

            // TopFreeCell returns the first row, going up or down, that starts RequiredRun
            // consecutive wall rows in the start column, or an index past the grid edge when none
            // does.
            int zAbove = TopFreeCell(centerZ, 1, GridHeight, z => IsCellEmpty(ClickCellX, z), Settings.RequiredRun);
            int zBelow = TopFreeCell(centerZ, -1, GridHeight, z => IsCellEmpty(ClickCellX, z), Settings.RequiredRun);
            if (zAbove >= GridHeight || zBelow < 0)
            {
                return Fail(Result,
                    $"No head or sill / floor found above and below the click (within {Settings.SearchHeight.ToString()} m): is there a wall around this opening?");
            }
            // Rows strictly between head and sill, e.g. zAbove 200 and zBelow 60 give 139 open
            // rows, 2.78 m with 2 cm cells.
            int openingHeightCells = zAbove - zBelow - 1;
            if (openingHeightCells * CellDistance < Settings.MinOpeningSize)
            {
                return Fail(Result,
                    $"The opening found is only {openingHeightCells * CellDistance * 1000:0} mm high: click on the door or window itself.");
            }

            // Sides: from the open cells at rows between the top and the bottom, go out along the run
            // until the first wall cell on each side.
            List<double> lefts = new List<double>(), rights = new List<double>();
            // Trims a tenth of the height (at least one row) at each end to avoid the head and
            // sill corners; with 139 rows that is 13, so rows 74 to 186 are scanned.
            int rowFrom = zBelow + 1 + Math.Max(1, openingHeightCells / 10);
            int rowTo = zAbove - 1 - Math.Max(1, openingHeightCells / 10);
            for (int Index = rowFrom; Index <= rowTo; Index++)
            {
                // Skips rows where the click column itself is wall.
                if (IsCellEmpty(ClickCellX, Index)) continue;
                int leftCell = TopFreeCell(ClickCellX, -1, GridWidth, x => IsCellEmpty(x, Index), Settings.RequiredRun);
                int rightCell = TopFreeCell(ClickCellX, 1, GridWidth, x => IsCellEmpty(x, Index), Settings.RequiredRun);
                // A side that reaches the grid edge without meeting wall gives no usable row.
                if (leftCell < 0 || rightCell >= GridWidth) continue;
                // Left edge is the far side of the left wall cell, right edge the near side of the
                // right one, in along-wall offsets from the click: leftCell 80 gives 81 * 0.02 - 2
                // = -0.38, rightCell 130 gives 130 * 0.02 - 2 = 0.6.
                lefts.Add((leftCell + 1) * CellDistance - Settings.SearchRadius);
                rights.Add(rightCell * CellDistance - Settings.SearchRadius);
            }
            // Requires sides in at least a third of the scanned rows, and never fewer than 3.
            if (lefts.Count < Math.Max(3, (rowTo - rowFrom + 1) / 3))
            {
                return Fail(Result,
                    $"No sides found for the opening (more than {(2 * Settings.SearchRadius).ToString("0.0")} m wide, or no wall beside it).");
            }
            double LeftSide = Median(lefts), RightSide = Median(rights);
            // SillZ is the bottom of the first open row above zBelow and HeadZ the bottom of the
            // wall row zAbove, both in absolute z.
            double SillZ = Click.Z - Settings.SearchHeight + (zBelow + 1) * CellDistance;
            double HeadZ = Click.Z - Settings.SearchHeight + zAbove * CellDistance;
            double SideMargin = 0.1 * (RightSide - LeftSide);

            // Despite its name this returns along-wall offsets, not heights, of face points in the
            // middle 80 % of the opening's height that pass the filter.
            List<double> CollectHeights(Func<double, bool> filter) => NearPoints
                .Where(p => p.Z > SillZ + 0.1 * (HeadZ - SillZ) && p.Z < HeadZ - 0.1 * (HeadZ - SillZ))
                .Select(p => (p - Click).Dot(Result.WallDirection))
                .Where(filter).ToList();
            // Returns the heights of face points passing both the along-wall and the height
            // filter.
            List<double> CollectSides(Func<double, bool> alongFilter, Func<double, bool> heightFilter) => NearPoints
                .Where(p => alongFilter((p - Click).Dot(Result.WallDirection)) && heightFilter(p.Z))
                .Select(p => p.Z).ToList();

            // The left band reaches three cells into the wall and one into the opening; its 95th
            // percentile picks the innermost wall points while ignoring a few strays, and the grid
            // value is kept when fewer than 10 points fall in the band.
            LeftSide = Percentile(CollectHeights(c => c > LeftSide - 3 * CellDistance
                && c < LeftSide + CellDistance), true, LeftSide);
            RightSide = Percentile(CollectHeights(c => c > RightSide - CellDistance
                && c < RightSide + 3 * CellDistance), false, RightSide);
            // Top and bottom use only the middle 80 % of the width; the head takes the 5th
            // percentile (lowest head points) and the sill the 95th (highest sill points),
            // mirroring the side bands.
            Result.TopZ = Percentile(CollectSides(c => c > LeftSide + SideMargin && c < RightSide - SideMargin,
                z => z > HeadZ - CellDistance && z < HeadZ + 3 * CellDistance), false, HeadZ);
            Result.BottomZ = Percentile(CollectSides(c => c > LeftSide + SideMargin && c < RightSide - SideMargin,
                z => z > SillZ - 3 * CellDistance && z < SillZ + CellDistance), true, SillZ);
            Result.OpeningWidth = RightSide - LeftSide;
            Result.OpeningHeight = Result.TopZ - Result.BottomZ;
            Result.OpeningCenter = Click + WallNormalVector * wallOffset
                + Result.WallDirection * ((LeftSide + RightSide) / 2);
            // The centre sits on the wall face midway between the sides, with z replaced by the
            // bottom, so it marks the middle of the opening's lower edge.
            Result.OpeningCenter = new Vector3D(Result.OpeningCenter.X, Result.OpeningCenter.Y, Result.BottomZ);
            Result.Notes.Add($"opening: {Result.OpeningWidth * 1000:0} wide x {Result.OpeningHeight * 1000:0} high (mm), "
                + $"sides from {lefts.Count} rows (spread {Spread(lefts) * 1000:0} / {Spread(rights) * 1000:0} mm), "
                + $"bottom z {Result.BottomZ:0.000}, top z {Result.TopZ:0.000}");
            if (Result.OpeningWidth < Settings.MinOpeningSize)
            {
                return Fail(Result,
                    $"The opening found is only {Result.OpeningWidth * 1000:0} mm wide: click on the door or window itself.");
            }

            // Floor level: the median of the lowest wall-face points under and beside the opening,
            // as a single extreme point is too unstable.
            double Centre = (LeftSide + RightSide) / 2;
            // This list only feeds the count in the note below.
            List<double> underOpening = NearPoints.Where(p =>
                Math.Abs((p - Click).Dot(Result.WallDirection) - Centre) <= Result.OpeningWidth / 2
                && p.Z < Result.BottomZ + 0.01).Select(p => p.Z).ToList();
            List<double> LowPoints = NearPoints.Where(p =>
                Math.Abs((p - Click).Dot(Result.WallDirection) - Centre) <= Result.OpeningWidth / 2 + 0.5)
                .Select(p => p.Z).OrderBy(z => z).ToList();
            // Index Count / 50 is the 2nd percentile; the median of points within 0.02 above it is
            // taken, e.g. with 1000 points and index 20 at -0.98, z up to -0.96 are kept; 20 or
            // fewer points give NaN.
            double floorZ = LowPoints.Count > 20 ? Median(LowPoints.Where(z => z <= LowPoints[LowPoints.Count / 50] + 0.02).ToList()) : double.NaN;
            Result.FloorGap = double.IsNaN(floorZ) ? double.NaN : Result.BottomZ - floorZ;
            // A bottom within FloorTolerance of the floor is a door; a NaN gap, where no floor
            // could be measured, falls to Window.
            Result.Kind = !double.IsNaN(Result.FloorGap) && Result.FloorGap <= Settings.FloorTolerance
                ? OpeningKind.Door : OpeningKind.Window;
            Result.Notes.Add($"lowest face points z {floorZ:0.000} ({underOpening.Count} points under the opening): "
                + $"bottom {Result.FloorGap * 1000:0} mm over it -> {Result.Kind}");
            Result.Found = true;
            return Result;
        }

        /// <summary>
        /// Steps from one past from in direction step and returns the first index where maxGap
        /// consecutive cells satisfy the predicate, or the first index outside 0..n-1; cells
        /// checked beyond the end rely on the predicate accepting them.
        /// </summary>
        private static int TopFreeCell(int from, int step, int n, Func<int, bool> isOpening, int maxGap)
        {
            int i = from + step;
            while (true)
            {
                if (i < 0 || i >= n) return i;
                bool free = true;
                for (int g = 0; g < maxGap && free; g++) free = isOpening(i + g * step);
                if (free) return i;
                i += step;
            }
        }

        private static double Percentile(List<double> values, bool high, double empty)
        {
            // Fewer than 10 values are too few for a stable percentile, so the fallback is
            // returned instead; the passed list is sorted in place.
            if (values.Count < 10) return empty;
            values.Sort();
            // Integer index, e.g. 40 values give index 38 for the 95th percentile and index 2 for
            // the 5th.
            return values[high ? values.Count * 95 / 100 : values.Count * 5 / 100];
        }

        private static int[] HistogramOffNormal(List<Vector3D> points, Vector3D origin, Vector3D normal, int bins, ScanSettings o)
        {
            int[] counts = new int[bins];
            foreach (Vector3D p in points)
            {
                // Shifts the signed distance by DepthRange so offset -DepthRange lands in bin 0;
                // points outside the range are not counted.
                int bin = (int)Math.Floor(((p - origin).Dot(normal) + o.DepthRange) / o.BinSize);
                if (bin >= 0 && bin < bins) counts[bin]++;
            }
            return counts;
        }

        private static Vector3D DirectionXY(double angleDegrees)
        {
            double a = angleDegrees * Math.PI / 180;
            return new Vector3D(Math.Cos(a), Math.Sin(a), 0);
        }

        private static double PlanarDistance(Vector3D v) => Math.Sqrt(v.X * v.X + v.Y * v.Y);

        private static double Median(List<double> values)
        {
            List<double> sorted = values.OrderBy(v => v).ToList();
            // Takes the upper middle element for an even count, and NaN for an empty list.
            return sorted.Count != 0 ? sorted[sorted.Count / 2] : double.NaN;
        }

        private static double Spread(List<double> values)
        {
            List<double> sorted = values.OrderBy(v => v).ToList();
            // Width between the 10th and 90th percentile values, or 0 with fewer than 4 values.
            return sorted.Count >= 4 ? sorted[sorted.Count * 9 / 10] - sorted[sorted.Count / 10] : 0;
        }

        /// <summary>
        /// Records the error in both ProblemText and Notes and returns the same result object,
        /// leaving Found false.
        /// </summary>
        private static OpeningResult Fail(OpeningResult result, string error)
        {
            result.ProblemText = error;
            result.Notes.Add("problem: " + error);
            return result;
        }
    }
}
