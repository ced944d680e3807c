/*
 * Measures how points arranged around an origin spread over angle and radius, in two stages.
 * ComputeAngularSpread and FitCluster work on 2D coordinates, binned by angle through AngleDegrees
 * and GetBinIndex. FitCluster grows a ring of neighbouring sectors whose median radius matches a
 * target, then hands it to TrimFlanks to drop rising ends before scoring it. SummarizeSectors and
 * ComputeEnvelope work on 3D points against a SmallCircle, cutting the points by height along its
 * axis between the 1st and 99th percentiles. Results come back in the nested structs, where null
 * fields mean there was too little data.
 */
using System;
using System.Collections.Generic;
using Geometry;

namespace BoxFitting
{
    internal static class CircularAnalysis
    {
        /// <summary>
        /// 5-degree bins give 72 histogram bins for the spread estimate.
        /// </summary>
        private const double SpreadBinDegrees = 5.0;
        /// <summary>
        /// 10-degree sectors give 36 sectors for clustering and GetBinIndex.
        /// </summary>
        private const double SectorDegrees = 10.0;
        private const double MinSectorPoints = 10.0;
        private const double MinGapDegrees = 10.0;
        private const int MinClusterSectors = 6;
        private const double ConcentrationScale = 0.08;
        /// <summary>
        /// Neighbouring sector medians may differ by up to this fraction of the target radius.
        /// </summary>
        private const double NeighborTolerance = 0.25;
        private const double MinArcDegrees = 120.0;
        private const double FlankDensityRatio = 0.8;
        /// <summary>
        /// A bin or sector counts only with at least this share of the fullest one's points.
        /// </summary>
        private const double OccupancyFraction = 0.2;
        private const double GapMedianMultiple = 8.0;
        private const int SliceCount = 8;
        private const int MinSlicePoints = 30;
        private const int MinSlices = 3;

        /// <summary>
        /// Percentiles, out of 100, that bound the height range in SummarizeSectors and
        /// ComputeEnvelope.
        /// </summary>
        public const double LowerQuantile = 1.0;
        public const double UpperQuantile = 99.0;

        /// <summary>
        /// Atan2 returns (-180, 180] degrees, so adding 360 to negatives maps the result into [0,
        /// 360).
        /// </summary>
        private static double AngleDegrees(double x, double y)
        {
            double angle = Math.Atan2(y, x) * 180.0 / Math.PI;
            angle %= 360.0;
            return angle < 0.0 ? angle + 360.0 : angle;
        }

        /// <summary>
        /// Angular coverage in degrees of the given points, ignoring sparsely populated bins
        /// and large gaps.
        /// </summary>
        public static double ComputeAngularSpread(double[] x, double[] y, int count)
        {
            if (count < 2)
            {
                return 0.0;
            }

            // Bins whose share of points is under 20% of the fullest bin are discarded as noise.
            int binCount = (int)Math.Round(360.0 / SpreadBinDegrees);
            var angles = new double[count];
            var bins = new int[count];
            var histogram = new int[binCount];

            for (int i = 0; i < count; i++)
            {
                angles[i] = AngleDegrees(x[i], y[i]);
                bins[i] = Math.Min((int)(angles[i] / SpreadBinDegrees), binCount - 1);
                histogram[bins[i]]++;
            }

            int peak = 0;
            foreach (int binTotal in histogram)
            {
                peak = Math.Max(peak, binTotal);
            }

            var kept = new List<double>(count);
            for (int i = 0; i < count; i++)
            {
                // The fullest bin always passes this test, so kept has at least one angle.
                if (histogram[bins[i]] >= OccupancyFraction * peak)
                {
                    kept.Add(angles[i]);
                }
            }

            kept.Sort();
            var gaps = new double[kept.Count];
            for (int i = 0; i < kept.Count; i++)
            {
                // The last gap wraps around, e.g. kept angles 10 and 350 give gaps 340 and 20.
                double next = i + 1 < kept.Count ? kept[i + 1] : kept[0] + 360.0;
                gaps[i] = next - kept[i];
            }

            double[] work = (double[])gaps.Clone();
            // A gap counts as empty arc only above both 10 degrees and eight times the median gap.
            // Example: 100 angles at 0..99 degrees one apart give a median gap of 1, a threshold
            // of 10, and the 261-degree wrap gap is skipped, so the spread is 99.
            double threshold = Math.Max(MinGapDegrees, GapMedianMultiple * Stats.Median(work, work.Length));

            double skipped = 0.0;
            foreach (double gap in gaps)
            {
                if (gap > threshold)
                {
                    skipped += gap;
                }
            }

            return 360.0 - skipped;
        }

        public static int GetBinIndex(double x, double y)
        {
            // The Min clamp keeps an angle that rounds to exactly 360 in sector 35.
            int sectorCount = (int)Math.Round(360.0 / SectorDegrees);
            return Math.Min((int)(AngleDegrees(x, y) / SectorDegrees), sectorCount - 1);
        }

        /// <summary>
        /// Finds the connected sectors whose median radius matches the target radius and
        /// rates how tightly they cluster around it.
        /// </summary>
        public static ClusterFit FitCluster(double[] x, double[] y, int count, double targetRadius, double tolerance)
        {
            // The default result has ClusterSize 0 and null Concentration, Dispersion and
            // RemovedMask.
            if (count == 0 || targetRadius <= 0.0)
            {
                return default(ClusterFit);
            }

            int sectorCount = (int)Math.Round(360.0 / SectorDegrees);
            var sectorOf = new int[count];
            var radii = new double[count];
            var occupancy = new int[sectorCount];

            for (int i = 0; i < count; i++)
            {
                radii[i] = Math.Sqrt(x[i] * x[i] + y[i] * y[i]);
                sectorOf[i] = GetBinIndex(x[i], y[i]);
                occupancy[sectorOf[i]]++;
            }

            int peak = 0;
            foreach (int sectorTotal in occupancy)
            {
                peak = Math.Max(peak, sectorTotal);
            }

            var populated = new bool[sectorCount];
            for (int s = 0; s < sectorCount; s++)
            {
                // A sector needs at least 10 points and 20% of the busiest sector's count; all
                // later steps ignore the others.
                populated[s] = occupancy[s] >= Math.Max(MinSectorPoints, OccupancyFraction * peak);
            }

            var sectorRadii = new List<double>[sectorCount];
            for (int s = 0; s < sectorCount; s++)
            {
                sectorRadii[s] = new List<double>();
            }

            for (int i = 0; i < count; i++)
            {
                if (populated[sectorOf[i]])
                {
                    sectorRadii[sectorOf[i]].Add(radii[i]);
                }
            }

            var medians = new double[sectorCount];
            var variances = new double[sectorCount];
            for (int s = 0; s < sectorCount; s++)
            {
                // Unpopulated sectors keep NaN; every later use of a median checks populated or
                // cluster membership first.
                medians[s] = double.NaN;
                if (populated[s])
                {
                    double[] values = sectorRadii[s].ToArray();
                    medians[s] = Stats.Median((double[])values.Clone(), values.Length);

                    var deviations = new double[values.Length];
                    for (int k = 0; k < values.Length; k++)
                    {
                        deviations[k] = Math.Abs(values[k] - medians[s]);
                    }

                    // The scale is 1.4826 times the median absolute deviation, the usual
                    // normal-consistent robust sigma.
                    double sigma = 1.4826 * Stats.Median(deviations, deviations.Length);
                    // The stored value is the squared standard error of the sector median,
                    // (1.2533·sigma)²/n. It is subtracted later so that sampling noise does not
                    // count as dispersion.
                    variances[s] = 1.2533 * sigma * (1.2533 * sigma) / values.Length;
                }
            }

            var inCluster = new bool[sectorCount];
            var pending = new Stack<int>();
            for (int s = 0; s < sectorCount; s++)
            {
                // Seeds are populated sectors within tolerance of the target radius.
                if (populated[s] && Math.Abs(medians[s] - targetRadius) <= tolerance)
                {
                    inCluster[s] = true;
                    pending.Push(s);
                }
            }

            // The flood fill spreads to adjacent sectors, wrapping 35 to 0. Each step compares
            // with the current sector's median, not the target, so a chain can drift gradually
            // away from the target radius.
            while (pending.Count > 0)
            {
                int current = pending.Pop();
                foreach (int neighbor in new int[] { (current + 1) % sectorCount, (current - 1 + sectorCount) % sectorCount })
                {
                    if (populated[neighbor] && !inCluster[neighbor] && Math.Abs(medians[neighbor] - medians[current]) <= NeighborTolerance * targetRadius)
                    {
                        inCluster[neighbor] = true;
                        pending.Push(neighbor);
                    }
                }
            }

            // RemovedMask marks sectors that trimming dropped; it stays null when nothing was
            // trimmed.
            bool[] trimmed = TrimFlanks(inCluster, medians, occupancy, targetRadius, tolerance);
            bool[] removed = null;
            for (int s = 0; s < sectorCount; s++)
            {
                if (inCluster[s] && !trimmed[s])
                {
                    removed = removed ?? new bool[sectorCount];
                    removed[s] = true;
                }
            }

            inCluster = trimmed;

            int size = 0;
            double squared = 0.0;
            double noise = 0.0;
            for (int s = 0; s < sectorCount; s++)
            {
                if (inCluster[s])
                {
                    size++;
                    squared += (medians[s] - targetRadius) * (medians[s] - targetRadius);
                    noise += variances[s];
                }
            }

            // With fewer than six sectors, only the size and mask are reported and the scores stay
            // null.
            if (size < MinClusterSectors)
            {
                return new ClusterFit { ClusterSize = size, RemovedMask = removed };
            }

            squared /= size;
            // The root of the mean squared offset from the target, minus the mean noise variance,
            // floored at zero.
            double dispersion = Math.Sqrt(Math.Max(0.0, squared - noise / size));
            // Example: target 100 gives a scale of 8; a dispersion of 4 gives ratio 0.5 and
            // concentration 0.75, and a dispersion of 8 or more gives 0.
            double ratio = dispersion / (ConcentrationScale * targetRadius);

            return new ClusterFit
            {
                Concentration = Math.Max(0.0, 1.0 - ratio * ratio),
                ClusterSize = size,
                Dispersion = dispersion,
                RemovedMask = removed
            };
        }

        /// <summary>
        /// Removes rising flanks at both ends of each run of cluster sectors when the remaining
        /// core is wide enough and the flanks are sparser than the core.
        /// </summary>
        private static bool[] TrimFlanks(bool[] inCluster, double[] medians, int[] occupancy, double targetRadius, double tolerance)
        {
            int sectorCount = inCluster.Length;
            int members = 0;
            foreach (bool member in inCluster)
            {
                if (member)
                {
                    members++;
                }
            }

            // With no members or all 36, there is no run start, so the mask comes back unchanged.
            if (members == 0 || members == sectorCount)
            {
                return inCluster;
            }

            var kept = (bool[])inCluster.Clone();
            var high = new bool[sectorCount];
            for (int s = 0; s < sectorCount; s++)
            {
                // A high sector has a median above the target by more than the tolerance; only
                // those can be trimmed.
                high[s] = inCluster[s] && medians[s] - targetRadius > tolerance;
            }

            for (int s = 0; s < sectorCount; s++)
            {
                // A run starts at a member whose preceding sector is not a member; the run then
                // extends forward with wraparound.
                if (inCluster[s] && !inCluster[(s - 1 + sectorCount) % sectorCount])
                {
                    var run = new List<int> { s };
                    // The length check bounds the walk even if the run would close on itself.
                    while (inCluster[(run[run.Count - 1] + 1) % sectorCount] && run.Count < sectorCount)
                    {
                        run.Add((run[run.Count - 1] + 1) % sectorCount);
                    }

                    // Side 0 walks inward from the run's last sector, side 1 from its first. Each
                    // stops at the first sector that is not high, whose median is below its inner
                    // neighbour's, or that the other side already removed. The run's own end
                    // sectors at positions 0 and Count-1 are never reached by the side that starts
                    // there.
                    for (int side = 0; side < 2; side++)
                    {
                        for (int k = run.Count - 1; k > 0; k--)
                        {
                            int sector = side == 0 ? run[k] : run[run.Count - 1 - k];
                            int inner = side == 0 ? run[k - 1] : run[run.Count - k];
                            if (!kept[sector] || !high[sector] || medians[sector] < medians[inner])
                            {
                                break;
                            }

                            kept[sector] = false;
                        }
                    }
                }
            }

            int coreCount = 0;
            double coreOccupancy = 0.0;
            double flankOccupancy = 0.0;
            int flankCount = 0;
            for (int s = 0; s < sectorCount; s++)
            {
                if (kept[s])
                {
                    // If any surviving sector is off-target, the trim is abandoned entirely.
                    if (Math.Abs(medians[s] - targetRadius) > tolerance)
                    {
                        return inCluster;
                    }

                    coreCount++;
                    coreOccupancy += occupancy[s];
                }
                else if (inCluster[s])
                {
                    flankCount++;
                    flankOccupancy += occupancy[s];
                }
            }

            // The core must span at least 120 degrees, which is 12 sectors.
            if (flankCount == 0 || coreCount * SectorDegrees < MinArcDegrees)
            {
                return inCluster;
            }

            // Example: a core averaging 50 points per sector allows flanks averaging at most 40;
            // flanks averaging 45 cancel the trim.
            if (flankOccupancy / flankCount > FlankDensityRatio * (coreOccupancy / coreCount))
            {
                return inCluster;
            }

            return kept;
        }

        /// <summary>
        /// Fits a circle in each of several slices along the axis and summarises the fitted values.
        /// </summary>
        public static SectorSummary SummarizeSectors(IList<Vector3D> points, SmallCircle circle, double tolerance, RandomSampler sampler)
        {
            int count = points.Count;
            if (count == 0)
            {
                return default(SectorSummary);
            }

            var heights = new double[count];
            var projectedX = new double[count];
            var projectedY = new double[count];

            for (int i = 0; i < count; i++)
            {
                heights[i] = circle.SignedHeight(points[i]);
            }

            circle.ProjectPoints(points, projectedX, projectedY);

            double[] sorted = (double[])heights.Clone();
            Array.Sort(sorted);
            // Heights are clipped to the 1st to 99th percentile range, so extreme points do not
            // stretch the slices.
            double low = Stats.PercentileSorted(sorted, count, LowerQuantile);
            double high = Stats.PercentileSorted(sorted, count, UpperQuantile);

            var values = new List<double>();
            var sliceX = new double[count];
            var sliceY = new double[count];

            for (int slice = 0; slice < SliceCount; slice++)
            {
                double from = low + (high - low) * slice / (double)SliceCount;
                // The last slice ends exactly at high, so rounding cannot exclude the top points.
                // Bounds are inclusive on both sides, so a point on a boundary falls into two
                // slices.
                double to = slice + 1 == SliceCount ? high : low + (high - low) * (slice + 1) / (double)SliceCount;
                int used = 0;

                for (int i = 0; i < count; i++)
                {
                    if (heights[i] >= from && heights[i] <= to)
                    {
                        // The slice buffers are reused; only the first used entries are valid for
                        // this slice.
                        sliceX[used] = projectedX[i];
                        sliceY[used] = projectedY[i];
                        used++;
                    }
                }

                // Slices with fewer than 30 points are skipped and add no radius.
                if (used >= MinSlicePoints)
                {
                    values.Add(CircleFitter.FitCircle(sliceX, sliceY, used, tolerance, sampler, null, null).Radius);
                }
            }

            if (values.Count < MinSlices)
            {
                // With fewer than three fitted slices, only the count is returned and the
                // estimates stay null.
                return new SectorSummary { SectorCount = values.Count };
            }

            double sum = 0.0;
            foreach (double value in values)
            {
                sum += value;
            }

            return new SectorSummary
            {
                SectorCount = values.Count,
                MeanEstimate = sum / values.Count,
                SpreadEstimate = Stats.StandardDeviation(values)
            };
        }

        /// <summary>
        /// Bounds the points along the circle's axis, limited to the given end points plus a margin.
        /// </summary>
        public static Envelope ComputeEnvelope(IList<Vector3D> points, SmallCircle circle, Vector3D start, Vector3D end, double margin)
        {
            // The axis is flipped if needed so that heights increase from start toward end.
            Vector3D axis = circle.Normal.Dot(end - start) >= 0.0 ? circle.Normal : -circle.Normal;
            int count = points.Count;
            var heights = new double[count];
            double minimum = double.MaxValue;
            double maximum = double.MinValue;

            for (int i = 0; i < count; i++)
            {
                heights[i] = (points[i] - circle.Center).Dot(axis);
                // Minimum and Maximum use the raw extremes, with no percentile clipping or end
                // limits.
                minimum = Math.Min(minimum, heights[i]);
                maximum = Math.Max(maximum, heights[i]);
            }

            Array.Sort(heights);
            double low = Stats.PercentileSorted(heights, count, LowerQuantile);
            double high = Stats.PercentileSorted(heights, count, UpperQuantile);

            double startLimit = (start - circle.Center).Dot(axis) - margin;
            double endLimit = (end - circle.Center).Dot(axis) + margin;

            // The percentile bounds are then clamped to the end points widened by the margin.
            low = Math.Max(low, startLimit);
            high = Math.Min(high, endLimit);
            // Raising high to at least low keeps Span non-negative when the limits cross.
            high = Math.Max(high, low);

            return new Envelope
            {
                LowerBound = circle.Center + axis * low,
                Tuning = circle.Center + axis * high,
                Minimum = circle.Center + axis * minimum,
                Maximum = circle.Center + axis * maximum
            };
        }

        /// <summary>
        /// Points on the circle's axis; LowerBound and Tuning are the clipped lower and upper
        /// bounds.
        /// </summary>
        public struct Envelope
        {
            public Vector3D LowerBound;
            public Vector3D Tuning;
            public Vector3D Minimum;
            public Vector3D Maximum;

            public double Span
            {
                get { return (Tuning - LowerBound).Length(); }
            }
        }

        /// <summary>
        /// Concentration and Dispersion are null when the cluster has fewer than six sectors.
        /// </summary>
        public struct ClusterFit
        {
            public double? Concentration;
            public int ClusterSize;
            public double? Dispersion;
            public bool[] RemovedMask;
        }

        /// <summary>
        /// The estimates are the mean and standard deviation of the slice radii, null when fewer
        /// than three slices were fitted.
        /// </summary>
        public struct SectorSummary
        {
            public int SectorCount;
            public double? MeanEstimate;
            public double? SpreadEstimate;
        }
    }
}
