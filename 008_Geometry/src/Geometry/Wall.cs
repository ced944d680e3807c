/*
 * Fits a frame with a rectangular cross-section to scanned points along an axis. CandidateAxes
 * proposes starting directions, one from the spread of estimated surface normals and one from the
 * points' main extent, dropping near-duplicates. CollectFacePoints samples one chunk of a trace
 * around an AxisFrame and assigns points to the four faces by their distance to each face plane.
 * It rates each bin for clutter and spread, hands the per-bin positions to TraceBuilder, and
 * appends accepted points to a caller-owned list. RefitAxis takes such face points and tilts and
 * shifts the frame through two outlier-trimmed line fits, keeping the old frame if the axis would
 * turn too far from the seed. ScanResult is shared across these calls and collects probe and point
 * counts plus notes.
 */
using System;
using System.Collections.Generic;
using BoxFitting;
using Measurements;

namespace Geometry
{
    /// <summary>
    /// Mutable result shared by the fitting steps. CollectFacePoints adds one to probeCount per
    /// sampled chunk and adds each chunk's sample count to pointCount. RefitAxis appends a note on
    /// every refit it uses or rejects. Extent is the straight-line length from start to end.
    /// </summary>
    public sealed class ScanResult
    {
        public RectFitOptions settings;
        public bool isSet;
        public Vector3D start;
        public Vector3D end;
        public double lower;
        public double upper;
        public Vector3D near;
        public Vector3D far;
        public int probeCount;
        public int pointCount;
        public int fitCount;
        public double Extent { get { return (end - start).Length(); } }
        public string status = "", label = "";
        public List<string> notes = new List<string>();
    }

    public static class ShapeFitter
    {
        private const double SeedTolerance = 0.3;
        private const double SeedStep = 1d;
        private const double MinimumSpread = 0.01;
        private const double DuplicateAngleDeg = 5d;
        /// <summary>
        /// Used by CandidateAxes: the normals' third spread must be under a quarter of their second
        /// for the normal-based axis to be proposed.
        /// </summary>
        private const double FlatnessRatio = 0.25;
        /// <summary>
        /// A face is rejected when points in its plane beyond its edges reach half the density of
        /// points on it.
        /// </summary>
        private const double ClutterRatio = 0.5;
        /// <summary>
        /// At least one accepted face in a bin must have on-edge points spanning 30 % of its width
        /// or depth.
        /// </summary>
        private const double MinSpanRatio = 0.3;
        /// <summary>
        /// Slack added to the half width and half height in IsInsideProfile.
        /// </summary>
        private const double ProfileMargin = 0.05;

        /// <summary>
        /// Fewer face points than this skips the refit. The same count is also the minimum each
        /// line fit needs to change its result.
        /// </summary>
        private const int MinRefitPoints = 30;

        /// <summary>
        /// Points farther than three edge tolerances from a face plane are ignored for that face.
        /// </summary>
        private const double BandFactor = 3;

        /// <summary>
        /// Whether a point lies within the cross-section of a rectangular profile, with a small margin.
        /// </summary>
        private static bool IsInsideProfile(RectProfile profile, Vector3D point)
        {
            var start = ToVector(profile.Start);
            var axis = (ToVector(profile.End) - start).Normalized();
            var offset = point - start;
            offset -= axis * offset.Dot(axis);
            // The along-axis component is removed first, so only the cross-section is tested and a
            // point beyond either end of the profile can still count as inside.
            return Math.Abs(offset.Dot(ToVector(profile.WidthDirection))) <= profile.Width / 2 + ProfileMargin
                && Math.Abs(offset.Dot(ToVector(profile.HeightDirection))) <= profile.Height / 2 + ProfileMargin;
        }

        /// <summary>
        /// Samples one chunk of a trace, collects the points lying on the four faces of the frame and
        /// marks the bins whose faces are clear of clutter and spread wide enough.
        /// </summary>
        private static void CollectFacePoints(ScanTrace trace, AxisFrame frame, Vector3D point, PointSampler sampler, List<SidePoint> facePoints, ScanResult result, RectFitOptions options, PipeSearchOptions search)
        {
            // Everything below works in frame coordinates: along = offset·direction, across =
            // offset·frame.across and up = offset·frame.up. All are measured from the point's
            // closest point on the axis.
            double band = options.EdgeTolerance;
            double halfWidth = frame.width / 2;
            double halfDepth = frame.depth / 2;
            var origin = frame.ClosestPointOnAxis(point);
            var direction = frame.axis * trace.Index;
            double start = trace.StartY;
            // The chunk covers [start, end), where end is capped at MaxTraceLength.
            double end = Math.Min(trace.StartY + search.ChunkLength, search.MaxTraceLength);
            // The sampling radius is the half diagonal of the cross-section plus SurfaceMargin.
            // For example, width 0.4 and depth 0.3 give sqrt(0.04 + 0.0225) = 0.25 before the
            // margin.
            double radius = Math.Sqrt(halfWidth * halfWidth + halfDepth * halfDepth) + search.SurfaceMargin;
            IReadOnlyList<Vector3D> samples = sampler(origin + direction * start, origin + direction * end, radius);
            result.probeCount++;
            result.pointCount += samples.Count;

            // The 1e-9 keeps an exact multiple from gaining an extra bin through rounding, so a
            // length of 1.0 with bins of 0.25 gives 4 bins. There is always at least one bin.
            int binCount = Math.Max(1, (int)Math.Ceiling((end - start) / search.BinWidth - 1e-9));
            var binPositions = new List<double>[binCount];
            var binPoints = new List<SidePoint>[binCount];
            var binAlong = new List<double>[binCount];
            var onEdgeCounts = new int[binCount, 4];
            var outsideCounts = new int[binCount, 4];
            var minLateral = new double[binCount, 4];
            var maxLateral = new double[binCount, 4];
            for (var bin = 0; bin < binCount; bin++)
            {
                binPositions[bin] = new List<double>();
                binPoints[bin] = new List<SidePoint>();
                binAlong[bin] = new List<double>();
                for (var side = 0; side < 4; side++)
                {
                    minLateral[bin, side] = double.MaxValue; maxLateral[bin, side] = double.MinValue;
                }
            }

            foreach (var sample in samples)
            {
                var offset = sample - origin;
                var along = offset.Dot(direction);
                if (along < start || along >= end) continue;
                // Positions at the far end that round past the last bin are clamped into it.
                var bin = Math.Min(binCount - 1, (int)((along - start) / search.BinWidth));
                var across = offset.Dot(frame.across);
                var up = offset.Dot(frame.up);
                for (var side = 0; side < 4; side++)
                {
                    double distance;
                    switch (side)
                    {
                        // Sides 0 and 1 are the faces at +halfWidth and −halfWidth across; sides 2
                        // and 3 are the faces at +halfDepth and −halfDepth up. The distance is
                        // signed from each face plane.
                        case 0: distance = across - halfWidth; break;
                        case 1: distance = across + halfWidth; break;
                        case 2: distance = up - halfDepth; break;
                        default: distance = up + halfDepth; break;
                    }
                    if (Math.Abs(distance) > BandFactor * band) continue;
                    // Lateral is the coordinate running along the face, and halfExtent is that
                    // face's half size, so the test below asks whether the point lies over the
                    // face itself.
                    var lateral = side < 2 ? up : across;
                    var halfExtent = side < 2 ? halfDepth : halfWidth;
                    var onEdge = Math.Abs(distance) <= band;
                    // A point over the face is kept whether or not it is within band of the plane,
                    // and near a corner it can be kept for two sides. Only points within band
                    // count toward density and lateral span.
                    if (Math.Abs(lateral) <= halfExtent + band)
                    {
                        if (onEdge)
                        {
                            onEdgeCounts[bin, side]++;
                            minLateral[bin, side] = Math.Min(minLateral[bin, side], lateral);
                            maxLateral[bin, side] = Math.Max(maxLateral[bin, side], lateral);
                        }
                        binPoints[bin].Add(new SidePoint { Point = sample, side = side, onEdge = onEdge });
                        binAlong[bin].Add(along);
                    }
                    else if (onEdge && Math.Abs(lateral) <= halfExtent + search.SurfaceMargin)
                    {
                        outsideCounts[bin, side]++;
                    }
                }
            }

            var usable = new bool[binCount];
            for (var bin = 0; bin < binCount; bin++)
            {
                var sideOk = new bool[4];
                var spread = false;
                for (var side = 0; side < 4; side++)
                {
                    var extent = side < 2 ? frame.depth : frame.width;
                    var density = onEdgeCounts[bin, side] / (extent + 2 * band);
                    // Both densities are per unit length: on-edge points over the face plus band
                    // on each side, clutter over the two strips between band and SurfaceMargin.
                    // For example, depth 0.3, band 0.01 and 32 points give 32 / 0.32 = 100. With
                    // margin 0.05, 3 clutter points give 3 / 0.08 = 37.5, which is below 50, so
                    // the side is accepted.
                    var clutter = outsideCounts[bin, side] / (2 * (search.SurfaceMargin - band));
                    sideOk[side] = onEdgeCounts[bin, side] > 0 && clutter < ClutterRatio * density;
                    if (sideOk[side] && maxLateral[bin, side] - minLateral[bin, side] >= MinSpanRatio * extent) spread = true;
                }
                // Only points of accepted sides are passed on. All of them go into facePoints,
                // while only on-edge ones give along positions to the bin.
                for (var i = 0; i < binPoints[bin].Count; i++)
                {
                    if (!sideOk[binPoints[bin][i].side]) continue;
                    if (binPoints[bin][i].onEdge) binPositions[bin].Add(binAlong[bin][i]);
                    facePoints.Add(binPoints[bin][i]);
                }
                // A bin is usable only with some accepted, wide-spread face and at least
                // MinPointsPerChunk on-edge positions.
                usable[bin] = spread && binPositions[bin].Count >= search.MinPointsPerChunk;
            }
            TraceBuilder.BuildTrace(trace, start, end, binPositions, usable, samples.Count, "face", search);
        }

        /// <summary>
        /// Refits the axis of a frame from a random subset of its face points with two robust line fits,
        /// keeping the seed frame when too few points are given or the axis would turn too far.
        /// </summary>
        private static AxisFrame RefitAxis(AxisFrame frame, List<SidePoint> facePoints, Vector3D seedAxis, ScanResult result, RandomSampler sampler, double tolerance, PipeSearchOptions search)
        {
            if (facePoints.Count < MinRefitPoints) return frame;
            // Up to MaxRefitIterations indices are drawn from the face points, or all of them if
            // there are fewer.
            var picks = sampler.SampleIndices(facePoints.Count, Math.Min(facePoints.Count, search.MaxRefitIterations));
            double halfWidth = frame.width / 2;
            double halfDepth = frame.depth / 2;
            var acrossFit = new LineFit();
            var upFit = new LineFit();
            foreach (var index in picks)
            {
                var sidePoint = facePoints[index];
                var offset = sidePoint.Point - frame.center;
                var along = offset.Dot(frame.axis);
                // Each point's residual is its offset from its own face plane as a function of
                // position along the axis. Sides 0 and 1 feed the across fit and sides 2 and 3 the
                // up fit.
                if (sidePoint.side < 2)
                    acrossFit.Add2(along, offset.Dot(frame.across) - (sidePoint.side == 0 ? halfWidth : -halfWidth));
                else
                    upFit.Add2(along, offset.Dot(frame.up) - (sidePoint.side == 2 ? halfDepth : -halfDepth));
            }
            double acrossOffset, acrossSlope, upOffset, upSlope;
            acrossFit.Solve(MinRefitPoints, tolerance, out acrossOffset, out acrossSlope);
            upFit.Solve(MinRefitPoints, tolerance, out upOffset, out upSlope);
            // The slopes are drift per unit along the axis, so they tilt the axis. For example, an
            // across slope of 0.01 turns it by about 0.57°.
            var axis = (frame.axis + frame.across * acrossSlope + frame.up * upSlope).Normalized();
            // The turn is measured against seedAxis, not the current frame's axis, so repeated
            // refits cannot drift beyond MaxAxisTurn in total.
            var turn = CircleFitting.AngleBetween(axis, seedAxis);
            if (turn > search.MaxAxisTurn)
            {
                result.notes.Add(string.Format("refit not used: axis turned {0:0.0} deg", turn));
                return frame;
            }
            result.notes.Add(string.Format("refit on {0} points: axis moved {1:0.0} / {2:0.0} mm across / up, turned {3:0.00} deg from the seed's",
                picks.Length, acrossOffset * 1000, upOffset * 1000, turn));
            // The centre moves by the fitted offsets, and the old across direction is
            // re-orthogonalised against the new axis in the constructor.
            return new AxisFrame(frame.center + frame.across * acrossOffset + frame.up * upOffset, axis, frame.across, frame.width, frame.depth);
        }

        /// <summary>
        /// Candidate axis directions of a point set: from the spread of its surface normals and from its main extent.
        /// </summary>
        private static List<KeyValuePair<string, Vector3D>> CandidateAxes(List<Vector3D> points, Vector3D center, RectFitOptions options)
        {
            var candidates = new List<KeyValuePair<string, Vector3D>>();
            // Fewer than MinPoints points, before or after voxel downsampling, yields an empty
            // list.
            if (points.Count < options.MinPoints) return candidates;
            var centered = new Vector3D[points.Count];
            for (var i = 0; i < centered.Length; i++) centered[i] = points[i] - center;
            centered = PointCloudFilters.VoxelDownsample(centered, options.VoxelSize);
            if (centered.Length < options.MinPoints) return candidates;
            var index = new SpatialIndex(centered, Math.Max(options.NormalRadius, options.VoxelSize * 2));
            var normals = PointCloudFilters.EstimatePlaneNormals(centered, options.NormalRadius, index);
            // Each normal is added together with its negation, so the set is centred and the sign
            // of an estimated normal does not affect the analysis.
            var mirrored = new Vector3D[normals.Length * 2];
            for (var i = 0; i < normals.Length; i++)
            {
                mirrored[2 * i] = normals[i];
                mirrored[2 * i + 1] = -normals[i];
            }
            var normalFrame = AxisAnalyzer.Analyze(mirrored);
            // When the normals' third spread is much smaller than their second, the normals lie
            // close to a plane and Axes[2] is perpendicular to most of them, which makes it a
            // prism-like axis candidate. It is added first, so it needs no duplicate check.
            if (normalFrame.Lengths[2] < FlatnessRatio * normalFrame.Lengths[1])
                candidates.Add(new KeyValuePair<string, Vector3D>("normals", normalFrame.Axes[2].Normalized()));
            AddCandidate(candidates, "pca", AxisAnalyzer.Analyze(centered).Axes[0].Normalized());
            return candidates;
        }

        private static void AddCandidate(List<KeyValuePair<string, Vector3D>> candidates, string label, Vector3D direction)
        {
            // A direction within DuplicateAngleDeg of one already listed is dropped, so an earlier
            // candidate keeps its label.
            foreach (var candidate in candidates)
                if (CircleFitting.AngleBetween(direction, candidate.Value) <= DuplicateAngleDeg) return;
            candidates.Add(new KeyValuePair<string, Vector3D>(label, direction));
        }

        private static Vector3D ToVector(double[] values)
        {
            return new Vector3D(values[0], values[1], values[2]);
        }

        private sealed class AxisFrame
        {
            public readonly Vector3D center;
            public readonly Vector3D axis;
            public readonly Vector3D across;
            public readonly Vector3D up;
            public readonly double width;
            public readonly double depth;

            /// <summary>
            /// The reference loses its component along the axis and is normalised to become across,
            /// and up = axis × across. A reference parallel to the axis leaves no across direction.
            /// The projections here treat axis as unit length.
            /// </summary>
            public AxisFrame(Vector3D center, Vector3D axis, Vector3D reference, double width, double depth)
            {
                this.center = center;
                this.axis = axis;
                across = (reference - axis * reference.Dot(axis)).Normalized();
                up = axis.Cross(across).Normalized();
                this.width = width;
                this.depth = depth;
            }

            public Vector3D ClosestPointOnAxis(Vector3D point)
            {
                return center + axis * (point - center).Dot(axis);
            }
        }

        private sealed class LineFit
        {
            private readonly List<double> xs = new List<double>();
            private readonly List<double> ys = new List<double>();

            public void Add2(double x, double y)
            {
                xs.Add(x);
                ys.Add(y);
            }

            /// <summary>
            /// The first pass fits all points by least squares. The second refits only points
            /// within tolerance of that line. A pass with fewer than minCount points returns its
            /// input unchanged, so too few points give offset and slope 0, and too few inliers keep
            /// the first-pass line.
            /// </summary>
            public void Solve(int minCount, double tolerance, out double offset, out double slope)
            {
                SolveOnce(minCount, null, 0, 0, out offset, out slope);
                SolveOnce(minCount, tolerance, offset, slope, out offset, out slope);
            }

            private void SolveOnce(int minCount, double? tolerance, double offset, double slope, out double newOffset, out double newSlope)
            {
                newOffset = offset;
                newSlope = slope;
                double count = 0, sumX = 0, sumY = 0, sumXX = 0, sumXY = 0;
                for (var i = 0; i < xs.Count; i++)
                {
                    if (tolerance.HasValue && Math.Abs(ys[i] - offset - slope * xs[i]) > tolerance.Value) continue;
                    count++;
                    sumX += xs[i];
                    sumY += ys[i];
                    sumXX += xs[i] * xs[i];
                    sumXY += xs[i] * ys[i];
                }
                if (count < minCount) return;
                var meanX = sumX / count;
                var meanY = sumY / count;
                var varianceX = sumXX / count - meanX * meanX;
                // If the variance of x is at or below MinimumSpread, the slope is set to 0 and the
                // offset becomes the mean of y, avoiding division by a near-zero spread.
                newSlope = varianceX > MinimumSpread ? (sumXY / count - meanX * meanY) / varianceX : 0;
                newOffset = meanY - newSlope * meanX;
            }
        }

        /// <summary>
        /// side uses the 0–3 face numbering of CollectFacePoints. onEdge marks points within the
        /// edge tolerance of that face plane rather than only within three times it.
        /// </summary>
        private struct SidePoint
        {
            public Vector3D Point;
            public int side;
            public bool onEdge;
        }
    }
}
