/*
 * Fits a rectangular cross-section to a point cloud along a run marked by two picked points,
 * either a closed box or a hollow open-top profile, and returns either an ok result carrying the
 * profile or a rejection carrying reason codes. FitRectangle loads points at a read radius and
 * fits once; if the fit fails with PROFILE_CUT and a larger radius is configured, it loads again
 * at that radius and fits once more. FitRectangleCore works in stages. It crops a corridor around
 * the picks, thins the points and removes outliers, then keeps the cluster near the picks. It
 * estimates and refines the run axis and builds a width and height frame in the section. It finds
 * planar faces as histogram peaks, takes each of the four edges from a face or a measured extent,
 * and finally scores and checks the result. From the corridor onward every point is relative to
 * the start pick, so the picks sit at the origin and at end − start.
 */
namespace Geometry {
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using BoxFitting;
    using Measurements;
    using TormeTia.Core.Fitting.Rect;

    public static class RectFitter {
        /// <summary>
        /// Picks closer together than this are rejected as ZERO_LENGTH_INPUT before the pick
        /// direction is divided by their distance.
        /// </summary>
        private const double MinPickDistance = 1e-06;
        private const double QuarterShare = 0.25;
        private const double SmallShare = 0.05;
        /// <summary>
        /// Share of a face's 5th to 95th percentile span that MeasureBow fits a curve over, which
        /// keeps the ragged face ends out of the bow estimate.
        /// </summary>
        private const double BowWindow = 0.7;
        private const double MinHorizontalLength = 0.0175;
        private const double MedianPosition = 0.5;
        private const double EdgeBandSteps = 3;
        /// <summary>
        /// Serves three roles: the least smoothed histogram count for a face peak, the least point
        /// count for a face, and the least point count for MeasureExtent.
        /// </summary>
        private const int MinPeakPoints = 10;
        private const int MinPointsPerCell = 3;
        private const int MinPointsPerSlopeCell = 5;
        private const int MinCellCount = 4;
        private const int MaxCellCount = 200;
        /// <summary>
        /// MeasureExtent accepts a step as part of the extent when its cell count reaches this
        /// share of the median count in the central quartile band.
        /// </summary>
        private const double CoreDensityShare = 0.35;
        private const int MinSpreadCells = 3;
        /// <summary>
        /// Percentile taken of the outermost steps when placing the upper end of an extent; the
        /// lower end uses the mirrored 2nd percentile.
        /// </summary>
        private const double UpperEdgePercentile = 98;
        private const double SmallAngleDeg = 0.05;
        /// <summary>
        /// Starts the diagnostics note that is written when a hollow profile's height is assumed
        /// rather than measured.
        /// </summary>
        public const string HeightAssumedLabel = "height assumed";
        /// <summary>
        /// The cluster and normal radii never fall below this multiple of the measured point
        /// spacing, so sparse scans still find neighbours.
        /// </summary>
        private const double ClusterSpacingFactor = 2.5;
        private const double NormalSpacingFactor = 2.5;
        private const int SpacingSamples = 2000;
        /// <summary>
        /// Largest accepted bow, as a share of face width. For example, 0.03 on a 300 mm face
        /// allows 9 mm of curvature before NOT_RECTANGULAR is added.
        /// </summary>
        private const double MaxBow = 0.03;
        private const int MinBowPoints = 30;
        private const double MinInPlaneNormal = 0.7;
        private const int BowBinCount = 12;
        private const int MinBowBins = 6;
        /// <summary>
        /// LooksCurved calls the section curved only when at least this share of the nearby points
        /// lies on the best circle.
        /// </summary>
        private const double MinCircleShare = 0.7;
        private const double LowPercentile = 5;
        private const int PeakRefinePasses = 2;
        private const double SlopeConvergence = 0.0005;
        private const double EdgeGapFactor = 3;
        /// <summary>
        /// Used as a 50 mm margin on the maximum section sizes, as the 5% eigenvalue ratio in
        /// EstimateAxis, and as the 50 mm search radius around each pick.
        /// </summary>
        private const double SmallMargin = 0.05;
        private const int PickNeighborCount = 10;
        private const double RunStartPercentile = 1;
        private const double UpperPercentile = 99;
        /// <summary>
        /// The seven confidence weights from InlierWeight to EdgeWeight sum to 1, so full marks on
        /// every term give a confidence of 1. InlierWeight also serves as the 0.25 eigenvalue ratio
        /// in EstimateAxis.
        /// </summary>
        private const double InlierWeight = 0.25;
        private const double RmsWeight = 0.15;
        private const double FaceWeight = 0.2;
        private const double SpreadWeight = 0.1;
        private const double AxisWeight = 0.1;
        private const double CountWeight = 0.1;
        private const double EdgeWeight = 0.1;
        /// <summary>
        /// The face-share term of the confidence is 0 at this share and rises linearly to 1 at a
        /// share of 0.9.
        /// </summary>
        private const double FaceShareFloor = 0.4;
        private const double MaxVerticalComponent = 0.9;
        private const double CountFactor = 5;
        private const double NeutralScore = 0.5;

        /// <summary>
        /// The loader is called with a radius and must return points around the picks within that
        /// radius. The log receives timing lines and the retry message when it is given.
        /// </summary>
        public static RectFitResult FitRectangle(
            Func<double, IReadOnlyList<Vector3D>> loadPoints,
            Vector3D start,
            Vector3D end,
            RectFitOptions options,
            IList<string> log = null)
        {
            RectFitResult result = FitRectangleCore(loadPoints(options.ReadRadius), start, end, options, log);
            // A second read happens only for a failed fit whose reasons include PROFILE_CUT, and
            // only when the wider radius is strictly larger. Otherwise the first result is final.
            if (result.IsOk || !result.Reasons.Contains("PROFILE_CUT") || options.WiderReadRadius <= options.ReadRadius) {
                return result;
            }
            // With ReadRadius equal to WiderReadRadius, the core treats this read as the widest
            // one. Faces that still reach the edge are then dropped as walls or slabs instead of
            // rejecting the fit again.
            RectFitOptions wider = options.Clone();
            wider.ReadRadius = options.WiderReadRadius;
            if (log != null) {
                log.Add(string.Format("section cut at {0:0.00} m: read again at {1:0.00} m", options.ReadRadius, wider.ReadRadius));
            }
            result = FitRectangleCore(loadPoints(wider.ReadRadius), start, end, wider, log);
            // The note goes on the second result whether it succeeded or was rejected. Both kinds
            // of result carry diagnostics.
            result.Diagnostics.Notes.Add(string.Format("read again {0:0.00} m around the picks: the section reached the edge at {1:0.00} m", wider.ReadRadius, options.ReadRadius));
            return result;
        }

        /// <summary>
        /// Every exit returns a result with Status "ok" or "rejected". Diagnostics fill up stage by
        /// stage, so a rejection shows how far the fit got.
        /// </summary>
        public static RectFitResult FitRectangleCore(IReadOnlyList<Vector3D> points, Vector3D start, Vector3D end, RectFitOptions options, IList<string> log = null)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            // Each call logs the time since the previous mark and then restarts the stopwatch, so
            // every label reports only its own stage.
            Action<string> mark = label => {
                if (log != null) {
                    log.Add(string.Format("{0} {1:0.0} ms", label, stopwatch.Elapsed.TotalMilliseconds));
                }
                stopwatch.Restart();
            };
            RectDiagnostics diagnostics = new RectDiagnostics {
                InputPoints = points.Count,
                Notes = new List<string>(),
            };
            // Empty input returns before any geometry is computed.
            if (points.Count == 0) {
                return Reject(diagnostics, new[] {"POINTS_EMPTY"});
            }
            double length = (end - start).Length();
            if (length < MinPickDistance) {
                return Reject(diagnostics, new[] {"ZERO_LENGTH_INPUT"});
            }
            // Unit direction from the start pick to the end pick. The length check above keeps
            // this division away from zero.
            Vector3D pickDirection = (end - start) / length;
            // The corridor holds points shifted so that the start pick is the origin. All later
            // positions, picks included, use this frame.
            Vector3D[] corridor = SelectCorridor(points, start, end, options.ReadRadius, options.EndExtension);
            diagnostics.CorridorPoints = corridor.Length;
            if (corridor.Length < options.MinPoints) {
                return Reject(diagnostics, new[] {"TOO_FEW_POINTS"});
            }
            // Two filters run in order: voxel thinning first, then an outlier filter on mean
            // neighbour distance. The outlier filter gets its own index with cell size
            // max(NormalRadius, 2×VoxelSize).
            Vector3D[] voxeled = PointCloudFilters.VoxelDownsample(corridor, options.VoxelSize);
            diagnostics.AfterVoxel = voxeled.Length;
            Vector3D[] cleaned = PointCloudFilters.FilterByMeanDistance(voxeled, options.OutlierNeighbors, options.OutlierStdRatio, new SpatialIndex(voxeled, Math.Max(options.NormalRadius, options.VoxelSize * 2)));
            diagnostics.AfterOutlier = cleaned.Length;
            if (cleaned.Length < options.MinPoints) {
                return Reject(diagnostics, new[] {"TOO_FEW_POINTS"});
            }
            mark("corridor+voxel+outliers");
            // Median nearest-neighbour distance, used below to widen the radii for sparse scans.
            double spacing = EstimateSpacing(cleaned, options.VoxelSize);
            diagnostics.Notes.Add(string.Format("point spacing {0:0.0} mm", spacing * 1000));
            // Example: if ClusterRadiusFactor×VoxelSize is 0.03 m and the spacing is 0.02 m, the
            // cluster radius becomes max(0.03, 0.05) = 0.05 m.
            double clusterRadius = Math.Max(options.ClusterRadiusFactor * options.VoxelSize, ClusterSpacingFactor * spacing);
            double normalRadius = Math.Max(options.NormalRadius, NormalSpacingFactor * spacing);
            // The index cell covers the larger radius, so one index serves both the normal
            // estimation and the clustering.
            SpatialIndex index = new SpatialIndex(cleaned, Math.Max(normalRadius, clusterRadius));
            Vector3D[] normals = PointCloudFilters.EstimatePlaneNormals(cleaned, normalRadius, index);
            mark("normals");
            Vector3D span = end - start;
            // span equals the end pick in the shifted frame. The object selection looks for
            // clusters at the origin and at span.
            bool[] focusMask = SelectObjectNearPicks(cleaned, span, clusterRadius, options, index);
            Vector3D[] focusPoints = Select(cleaned, focusMask);
            Vector3D[] focusNormals = Select(normals, focusMask);
            // If the selected object is too small, the whole cleaned corridor is used instead, and
            // a note records this.
            if (focusPoints.Length < options.MinPoints) {
                focusPoints = cleaned;
                focusNormals = normals;
                diagnostics.Notes.Add("no object near the picks; all points in the corridor used");
            }
            diagnostics.FocusPoints = focusPoints.Length;
            mark("focus");
            string axisSource;
            // The first estimate comes from normals, a single face, PCA or the picks, in that
            // order. RefineAxis then tilts the estimate so that face offsets stay constant along
            // the run.
            Vector3D axis = EstimateAxis(focusPoints, focusNormals, pickDirection, options, out axisSource);
            // Notes from the refinement passes are discarded. Only the refinement angle above
            // SmallAngleDeg is recorded in the axis source.
            axis = RefineAxis(focusPoints, focusNormals, axis, span, options, out double refineAngle);
            if (refineAngle > SmallAngleDeg) {
                axisSource += string.Format(", refined {0:0.0} deg on the faces", refineAngle);
            }
            diagnostics.AxisSource = axisSource;
            diagnostics.FittedAxis = ToArray(axis);
            double axisAngle = CircleFitting.AngleBetween(axis, pickDirection);
            diagnostics.AxisAngleDeg = axisAngle;
            // Roll and the level snap come from the focus normals about the final axis. The width
            // and height axes are both perpendicular to that axis.
            ComputeSectionAxes(focusNormals, axis, options, out Vector3D widthAxis, out Vector3D heightAxis, out double roll, out bool levelSnapped);
            diagnostics.RollDeg = roll;
            diagnostics.LevelSnapped = levelSnapped;
            int count = focusPoints.Length;
            double[] across = new double[count];
            double[] up = new double[count];
            double[] along = new double[count];
            bool[] sideNormal = new bool[count];
            bool[] levelNormal = new bool[count];
            // Two thresholds classify normals. The looser tilt cosine feeds the face share and the
            // candidate counts. The stricter roll cosine picks the points used to find faces.
            double cosTilt = options.CosineOfTilt;
            double cosRoll = Math.Cos(options.MaxRollDeg * Math.PI / 180);
            bool[] strictSide = new bool[count];
            bool[] strictLevel = new bool[count];
            int inPlaneCount = 0;
            int alignedCount = 0;
            // Projects every focus point onto the section frame and the axis, and classifies its
            // normal as facing sideways, facing up or down, or neither.
            for (int i = 0; i < count; i++) {
                across[i] = focusPoints[i].Dot(widthAxis);
                up[i] = focusPoints[i].Dot(heightAxis);
                along[i] = focusPoints[i].Dot(axis);
                double normalAcross = focusNormals[i].Dot(widthAxis);
                double normalUp = focusNormals[i].Dot(heightAxis);
                // Normals with an in-plane length below 0.7 point mostly along the run, so they
                // count toward neither inPlaneCount nor any face mask.
                if (!(Math.Sqrt(normalAcross * normalAcross + normalUp * normalUp) < MinInPlaneNormal)) {
                    inPlaneCount += 1;
                    // A normal can be both side and level only if both thresholds allow it. Either
                    // one counts it as aligned.
                    sideNormal[i] = Math.Abs(normalAcross) >= cosTilt;
                    levelNormal[i] = Math.Abs(normalUp) >= cosTilt;
                    strictSide[i] = Math.Abs(normalAcross) >= cosRoll;
                    strictLevel[i] = Math.Abs(normalUp) >= cosRoll;
                    if (sideNormal[i] || levelNormal[i]) {
                        alignedCount += 1;
                    }
                }
            }
            // First face share, among in-plane normals. It only decides the early NOT_RECTANGULAR
            // reason and is replaced later by the share among profile candidates.
            double faceFraction = inPlaneCount > 0 ? (double) alignedCount / inPlaneCount : 0;
            diagnostics.FaceFraction = faceFraction;
            // Run length measured along the fitted axis, so it shrinks slightly when the axis is
            // tilted away from the picks.
            double runLength = span.Dot(axis);
            // Cells span the picked run plus EndExtension at each side, with AlongCellSize as the
            // target cell length.
            BinAlong(along, -options.EndExtension, runLength + options.EndExtension, options.AlongCellSize, out int[] cellOf, out int cellCount, out int filledCells);
            // The projection uses every corridor point, not only the focus object, so measured
            // extents can include points the clustering left out. Its cells match the BinAlong
            // cells because both use the same range and cell count.
            Projection projection = new Projection(corridor, widthAxis, heightAxis, axis, -options.EndExtension, runLength + options.EndExtension, cellCount);
            // Side faces come from width positions of side-facing points, and level faces from
            // height positions of up- or down-facing points.
            List<Face> sideFaces = FindFaces(across, strictSide, cellOf, cellCount, filledCells, options, "side", diagnostics.Notes);
            List<Face> levelFaces = FindFaces(up, strictLevel, cellOf, cellCount, filledCells, options, "level", diagnostics.Notes);
            foreach (var face in sideFaces) {
                face.IsSide = true;
            }
            // A side face taller than MaxHeight + 50 mm, or a level face wider than MaxWidth + 50
            // mm, is dropped as a wall or slab.
            DropWideFaces(sideFaces, up, options.MaxHeight + SmallMargin, "side", diagnostics.Notes);
            DropWideFaces(levelFaces, across, options.MaxWidth + SmallMargin, "level", diagnostics.Notes);
            // Distance of each focus point from the infinite line through both picks. MeasureFace
            // turns it into each face's EdgeSpan.
            double[] distanceToLine = new double[count];
            Vector3D lineDirection = span / length;
            for (int i = 0; i < count; i++) {
                distanceToLine[i] = (focusPoints[i] - lineDirection * focusPoints[i].Dot(lineDirection)).Length();
            }
            List<Face> allFaces = new List<Face>(sideFaces);
            allFaces.AddRange(levelFaces);
            foreach (Face face in allFaces) {
                // A side face lies at a width position and extends in height. A level face lies at
                // a height position and extends in width. The two arrays swap roles to match.
                MeasureFace(face, face.IsSide ? across : up, face.IsSide ? up : across, distanceToLine, projection, options);
            }
            // The face nearest either pick seeds the section. Faces joined to it by shared extents
            // or corners are collected next. With no faces, the list stays empty and later steps
            // fall back to extents.
            Face picked = FindFaceNearPicks(allFaces, new[] {Vector3D.Zero(), span}, widthAxis, heightAxis, options.EdgeTolerance);
            var faces = picked != null ? CollectConnected(picked, allFaces, EdgeGapFactor * options.EdgeTolerance) : new List<Face>();
            // A face is treated as running past the read edge when its 99.5th percentile distance
            // from the pick line comes within EdgeMargin of the read radius.
            double edgeLimit = options.ReadRadius - options.EdgeMargin;
            // True when this read already uses the wider radius, up to a small rounding tolerance.
            bool widestRead = options.ReadRadius >= options.WiderReadRadius - 1e-09;
            // The loop walks a copy made by FindAll, so removing from faces inside it does not
            // disturb the iteration.
            foreach (var face in faces.FindAll(f => f.EdgeSpan >= edgeLimit)) {
                if (!widestRead) {
                    diagnostics.Notes.Add(string.Format("the {0} face at {1:0} mm reaches the edge of the points read ({2:0} mm from the picks)", face.IsSide ? "side" : "level", face.Position * 1000, face.EdgeSpan * 1000));
                    // On a narrower read, a face reaching the edge means the section may be cut.
                    // The PROFILE_CUT rejection lets FitRectangle read again wider.
                    return Reject(diagnostics, "PROFILE_CUT");
                }
                diagnostics.Notes.Add(string.Format("the {0} face at {1:0} mm runs on beyond {2:0} mm from the picks: a slab or a wall against the object, left out", face.IsSide ? "side" : "level", face.Position * 1000, face.EdgeSpan * 1000));
                faces.Remove(face);
            }
            diagnostics.SideFaces = faces.FindAll(f => f.IsSide).Count;
            diagnostics.LevelFaces = faces.FindAll(f => !f.IsSide).Count;
            mark("faces");
            // Edge sources by slot: 0 left, 1 right, 2 bottom, 3 top. Each holds "face", "extent",
            // "assumed" or null.
            var edges = new string[4];
            // With one side face, Lowest and Highest return the same face, so right is cleared and
            // the single face stays as left.
            var left = Lowest(faces.FindAll(f => f.IsSide));
            var right = Highest(faces.FindAll(f => f.IsSide));
            if (ReferenceEquals(right, left)) {
                right = null;
            }
            var bottom = Lowest(faces.FindAll(f => !f.IsSide));
            // Only hollow profiles take a top face. A closed box gets its top from the measured
            // extent further down.
            var top = options.ProfileKind == RectProfileKind.Hollow ? Highest(faces.FindAll(f => !f.IsSide)) : null;
            if (ReferenceEquals(top, bottom)) {
                top = null;
            }
            // Example: with EdgeTolerance 0.005 the margin is 15 mm, so a level face must overhang
            // a side face by more than 15 mm to mark that side as inner.
            double margin = EdgeGapFactor * options.EdgeTolerance;
            // A level face running past a side face shows the side is inside the section. Example:
            // sides at 0.10 and 0.40, bottom from 0.05 to 0.41, margin 0.015. Since 0.05 < 0.085,
            // left is dropped, while 0.41 < 0.415 keeps right.
            foreach (Face level in new[] {bottom, top}) {
                if (level != null && level.HasExtent) {
                    if (left != null && right != null) {
                        if (level.ExtentStart < left.Position - margin) {
                            diagnostics.Notes.Add(DescribeInnerSide(left, level));
                            left = null;
                        }
                        if (level.ExtentEnd > right.Position + margin) {
                            diagnostics.Notes.Add(DescribeInnerSide(right, level));
                            right = null;
                        }
                        // The surviving side moves into left, because FindEdges pairs an extent
                        // only with its first face.
                        if (left == null) {
                            left = right;
                            right = null;
                        }
                    } else if (left != null && level.ExtentStart < left.Position - margin && level.ExtentEnd > left.Position + margin) {
                        diagnostics.Notes.Add(DescribeInnerSide(left, level));
                        left = null;
                    }
                }
            }

            var usedSides = new List<Face>();
            var usedLevels = new List<Face>();
            foreach (Face side in new[] {left, right}) {
                if (side != null) {
                    usedSides.Add(side);
                }
            }
            foreach (Face level in new[] {bottom, top}) {
                if (level != null) {
                    usedLevels.Add(level);
                }
            }

            // Width edges: both side faces give face edges. Otherwise the extent of the level
            // faces fills the gaps, with the level points' width values as the reference
            // distribution.
            FindEdges(projection, false, usedLevels, ValuesAt(across, PointIndicesOf(usedLevels)), options, left, right, out double? minAcross, out double? maxAcross, edges, 0);
            double? minUp;
            double? maxUp;
            if (options.ProfileKind == RectProfileKind.Hollow) {
                // For hollow profiles the height comes from the side faces in the same way, paired
                // with the bottom and top faces.
                FindEdges(projection, true, usedSides, ValuesAt(up, PointIndicesOf(usedSides)), options, bottom, top, out minUp, out maxUp, edges, 2);
            } else {
                // A closed box takes its top from the side-face extent. The bottom comes from the
                // bottom face unless the extent reaches clearly below it.
                maxUp = minUp = null;
                if (MeasureExtent(projection, true, usedSides, ValuesAt(up, PointIndicesOf(usedSides)), options, out double extentLow, out double extentHigh)) {
                    maxUp = extentHigh;
                    edges[3] = "extent";
                    // An extent below the bottom face by more than EdgeTolerance, but within
                    // MaxBelowBottom, is taken as a real lower edge. Otherwise the bottom face
                    // position is used.
                    bool belowBottom = bottom != null && extentLow < bottom.Position - options.EdgeTolerance && extentLow >= bottom.Position - options.MaxBelowBottom;
                    minUp = bottom != null && !belowBottom ? bottom.Position : extentLow;
                    edges[2] = bottom != null && !belowBottom ? "face" : "extent";
                }
            }

            if (options.ProfileKind == RectProfileKind.Hollow) {
                if (!minUp.HasValue || !maxUp.HasValue) {
                    // Height falls back to AssumedHeight above the bottom face only when the width was
                    // measured. The top edge is then marked "assumed".
                    if (options.AssumedHeight > 0 && bottom != null && minAcross.HasValue && maxAcross.HasValue && maxAcross.Value > minAcross.Value) {
                        minUp = bottom.Position;
                        maxUp = minUp + options.AssumedHeight;
                        edges[2] = "face";
                        edges[3] = "assumed";
                        diagnostics.Notes.Add(string.Format("{0} {1:0} mm: the rails were not scanned", HeightAssumedLabel, options.AssumedHeight * 1000));
                    }
                }
            }
            // Summary such as "left face, right extent, bottom face, top none".
            diagnostics.Edges = string.Format("left {0}, right {1}, bottom {2}, top {3}", edges[0] ?? "none", edges[1] ?? "none", edges[2] ?? "none", edges[3] ?? "none");

            var reasons = new List<string>();
            // The fitted axis may differ from the picks by at most MaxTiltDeg.
            if (axisAngle > options.MaxTiltDeg) {
                reasons.Add("AXIS_MISMATCH");
            }
            // Largest bow over every used face. Faces narrower than 5×EdgeTolerance, or with too
            // few points, count as 0.
            double bow = 0;
            foreach (Face face in usedSides) {
                bow = Math.Max(bow, MeasureBow(face.IsSide ? across : up, face.IsSide ? up : across, face.PointIndices, 5 * options.EdgeTolerance));
            }
            foreach (Face face in usedLevels) {
                bow = Math.Max(bow, MeasureBow(face.IsSide ? across : up, face.IsSide ? up : across, face.PointIndices, 5 * options.EdgeTolerance));
            }
            diagnostics.Notes.Add(string.Format("faces bow up to {0:P1} of their width", bow));
            // Bow is kept as a reason here but does not stop the fit. Every reason is reported
            // together at the end.
            if (bow > MaxBow) {
                reasons.Add("NOT_RECTANGULAR");
            }
            if (!minAcross.HasValue || !maxAcross.HasValue || maxAcross.Value - minAcross.Value <= 0) {
                reasons.Add("WIDTH_NOT_MEASURED");
            }
            if (!minUp.HasValue || !maxUp.HasValue || maxUp.Value - minUp.Value <= 0) {
                reasons.Add("HEIGHT_NOT_MEASURED");
            }
            // Without both dimensions nothing more can be measured, so the fit rejects here. A low
            // face share puts NOT_RECTANGULAR first as the likelier cause.
            if (reasons.Contains("WIDTH_NOT_MEASURED") || reasons.Contains("HEIGHT_NOT_MEASURED")) {
                if (faceFraction < options.MinFaceShare) {
                    reasons.Insert(0, "NOT_RECTANGULAR");
                }
                return Reject(diagnostics, reasons.ToArray());
            }

            double width = maxAcross.Value - minAcross.Value;
            double height = maxUp.Value - minUp.Value;
            double centerAcross = (minAcross.Value + maxAcross.Value) / 2;
            double centerUp = (minUp.Value + maxUp.Value) / 2;
            diagnostics.Width = width;
            diagnostics.Height = height;
            // Hollow profiles are scored against a three-sided open profile, and closed ones
            // against the full box outline.
            bool hollow = options.ProfileKind == RectProfileKind.Hollow;
            var residuals = new List<double>(count);
            var inlierAlong = new List<double>(count);
            int candidates = 0;
            int inPlaneCandidates = 0;
            int alignedCandidates = 0;
            for (int i = 0; i < count; i++) {
                double dx = across[i] - centerAcross;
                double dy = up[i] - centerUp;
                // For a hollow profile, points inside the walls and above the bottom band are
                // skipped. Example: width 0.3, tolerance 0.005, so |dx| < 0.145 and dy above −h/2
                // + 0.005 are ignored, as is anything higher up between the walls.
                if (hollow && Math.Abs(dx) < width / 2 - options.EdgeTolerance && dy > -height / 2 + options.EdgeTolerance) {
                    continue;
                }
                double distance = hollow ? DistanceToOpenProfile(dx, dy, width / 2, height / 2) : DistanceToBox(dx, dy, width / 2, height / 2);
                // Points farther than CandidateTolerance from the profile are not candidates. Among the
                // candidates, only those within EdgeTolerance are inliers, so inlierRatio measures
                // how tightly the nearby points follow the profile.
                if (distance > options.CandidateTolerance) {
                    continue;
                }
                candidates += 1;
                // The face share is counted again here, among candidates only, so clutter far from
                // the profile does not lower it.
                double normalAcross = focusNormals[i].Dot(widthAxis);
                double normalUp = focusNormals[i].Dot(heightAxis);
                if (Math.Sqrt(normalAcross * normalAcross + normalUp * normalUp) >= MinInPlaneNormal) {
                    inPlaneCandidates += 1;
                    if (sideNormal[i] || levelNormal[i]) {
                        alignedCandidates += 1;
                    }
                }
                if (distance <= options.EdgeTolerance) {
                    residuals.Add(distance);
                    inlierAlong.Add(along[i]);
                }
            }
            int inlierCount = residuals.Count;
            double inlierRatio = candidates > 0 ? (double) inlierCount / candidates : 0;
            // Fits a circle to the same neighbourhood to reject round sections that a box would
            // also roughly fit.
            bool curved = LooksCurved(across, up, centerAcross, centerUp, width, height, hollow, options, diagnostics.Notes);
            double faceShare = inPlaneCandidates > 0 ? (double) alignedCandidates / inPlaneCandidates : 0;
            // Replaces the earlier corridor-wide face share. The later check and the confidence
            // both use this candidate-based value.
            diagnostics.FaceFraction = faceShare;

            // Stays infinite with no inliers. That fails the RMS check below and scores 0 in
            // Falloff.
            double rms = double.PositiveInfinity;
            if (inlierCount > 0) {
                double sumSquares = 0;
                foreach (double residual in residuals) {
                    sumSquares += residual * residual;
                }
                rms = Math.Sqrt(sumSquares / inlierCount);
            }
            diagnostics.CandidatePoints = candidates;
            diagnostics.Inliers = inlierCount;
            diagnostics.InlierRatio = inlierRatio;
            diagnostics.Rms = double.IsInfinity(rms) ? (double?) null : rms;

            double? spread = null;
            foreach (var face in usedSides) {
                spread = MaxOf(spread, FaceSpread(across, face, cellOf, cellCount));
            }
            foreach (var face in usedLevels) {
                spread = MaxOf(spread, FaceSpread(up, face, cellOf, cellCount));
            }
            diagnostics.FaceSpread = spread;

            double runStart = 0;
            double runEnd = 0;
            if (inlierCount > 0) {
                double[] sortedAlong = inlierAlong.ToArray();
                Array.Sort(sortedAlong);
                // The 1st and 99th percentiles of inlier positions trim stray points. The run is
                // clamped to the picked span plus EndExtension at each end, and runEnd never
                // falls below runStart, so the run is never negative.
                runStart = Math.Max(Stats.PercentileSorted(sortedAlong, sortedAlong.Length, RunStartPercentile), -options.EndExtension);
                runEnd = Math.Min(Stats.PercentileSorted(sortedAlong, sortedAlong.Length, UpperPercentile), runLength + options.EndExtension);
                runEnd = Math.Max(runEnd, runStart);
            }
            double run = runEnd - runStart;
            diagnostics.Length = run;

            // The farthest rectangle corner from the pick midpoint, in the section plane, must
            // stay inside the read radius less EdgeMargin, or the section may extend past the
            // points read.
            Vector3D middle = span / 2;
            double middleAcross = middle.Dot(widthAxis);
            double middleUp = middle.Dot(heightAxis);
            double reach = 0;
            foreach (double x in new[] {minAcross.Value, maxAcross.Value}) {
                foreach (double y in new[] {minUp.Value, maxUp.Value}) {
                    reach = Math.Max(reach, Math.Sqrt((x - middleAcross) * (x - middleAcross) + (y - middleUp) * (y - middleUp)));
                }
            }

            mark("measurements");
            // Each edge taken from a face adds a quarter of EdgeWeight to the confidence.
            int faceEdges = 0;
            foreach (string edge in edges) {
                if (edge == "face") {
                    faceEdges += 1;
                }
            }
            // The confidence is computed before the threshold checks, so it appears in the
            // diagnostics even when the fit is rejected.
            double confidence = ComputeConfidence(inlierRatio, rms, faceShare, spread, axisAngle, inlierCount, faceEdges, options);
            diagnostics.Confidence = confidence;

            // Either a low face share among candidates or a circle fitting better than the
            // rectangle adds NOT_RECTANGULAR.
            if (faceShare < options.MinFaceShare | curved) {
                reasons.Add("NOT_RECTANGULAR");
            }
            if (inlierCount < options.MinPoints) {
                reasons.Add("TOO_FEW_POINTS");
            }
            if (inlierRatio < options.MinInlierRatio) {
                reasons.Add("LOW_INLIER_RATIO");
            }
            // Written as a negated comparison, so an infinite RMS (no inliers) also fails.
            if (!(rms <= options.MaxRms)) {
                reasons.Add("RMS_TOO_HIGH");
            }
            if (width < options.MinWidth) {
                reasons.Add("WIDTH_TOO_SMALL");
            }
            if (width > options.MaxWidth) {
                reasons.Add("WIDTH_TOO_LARGE");
            }
            if (height < options.MinHeight) {
                reasons.Add("HEIGHT_TOO_SMALL");
            }
            if (height > options.MaxHeight) {
                reasons.Add("HEIGHT_TOO_LARGE");
            }
            // Same test as the reach computed above. A cut here can also trigger the wider read in
            // FitRectangle.
            if (reach > options.ReadRadius - options.EdgeMargin) {
                reasons.Add("PROFILE_CUT");
            }
            if (run < options.MinRunLength) {
                reasons.Add("RUN_TOO_SHORT");
            }
            if (spread.HasValue && spread.Value > options.MaxSpread) {
                reasons.Add("FACES_NOT_PARALLEL");
            }
            if (confidence < options.MinConfidence) {
                reasons.Add("LOW_CONFIDENCE");
            }
            if (reasons.Count > 0) {
                return Reject(diagnostics, reasons.ToArray());
            }

            // Section centre in the shifted frame. The ends are the start pick moved by this
            // offset and by runStart or runEnd along the axis.
            Vector3D offset = widthAxis * centerAcross + heightAxis * centerUp;
            return new RectFitResult {
                Kind = "rectFit",
                SchemaVersion = 1,
                Units = "meters",
                Status = "ok",
                Reasons = new List<string>(),
                Profile = new RectProfile {
                    Category = hollow ? "tray" : "duct",
                    Start = ToArray(start + offset + axis * runStart),
                    End = ToArray(start + offset + axis * runEnd),
                    Width = width,
                    Height = height,
                    WidthDirection = ToArray(widthAxis),
                    HeightDirection = ToArray(heightAxis),
                    RollDeg = roll,
                    Confidence = confidence,
                },
                Diagnostics = diagnostics,
            };
        }

        /// <summary>
        /// Tries four sources in turn and reports which one succeeded through source. Every
        /// candidate is oriented to point along the picks.
        /// </summary>
        private static Vector3D EstimateAxis(Vector3D[] points, Vector3D[] normals, Vector3D pickDirection, RectFitOptions options, out string source) {
            // Mirroring each normal makes the set symmetric about the origin, so the principal
            // directions do not depend on which way the normals face.
            if (normals.Length >= options.MinPoints) {
                Vector3D[] mirrored = new Vector3D[normals.Length * 2];
                for (int i = 0; i < normals.Length; i++) {
                    mirrored[2 * i] = normals[i];
                    mirrored[2 * i + 1] = -normals[i];
                }
                AxisFrame frame = AxisAnalyzer.Analyze(mirrored);
                // With Lengths[1] at least 5% of Lengths[0] and Lengths[2] under a quarter of
                // Lengths[1], the normals spread in a plane, as walls around a run do. Axes[2],
                // the third direction, is then taken as the run. It is still refused when tilted
                // beyond MaxTiltDeg from the picks.
                if (frame.Lengths[1] >= SmallMargin * frame.Lengths[0] && frame.Lengths[2] < InlierWeight * frame.Lengths[1]) {
                    Vector3D candidate = Orient(frame.Axes[2], pickDirection);
                    if (CircleFitting.AngleBetween(candidate, pickDirection) <= options.MaxTiltDeg) {
                        source = "normals";
                        return candidate;
                    }
                } else if (frame.Lengths[1] < SmallMargin * frame.Lengths[0]) {
                    Vector3D faceNormal = frame.Axes[0];
                    Vector3D inPlane = pickDirection - faceNormal * pickDirection.Dot(faceNormal);
                    if (inPlane.Length() > 0.5) {
                        source = "picks on the face";
                        return Orient(inPlane, pickDirection);
                    }
                }
            }
            // Falls back to the main direction of the point positions, accepted only within
            // MaxTiltDeg of the picks.
            if (points.Length >= 3) {
                Vector3D principal = Orient(AxisAnalyzer.Analyze(points).Axes[0], pickDirection);
                if (CircleFitting.AngleBetween(principal, pickDirection) <= options.MaxTiltDeg) {
                    source = "pca";
                    return principal;
                }
            }
            // With no estimate accepted, the pick direction itself becomes the axis.
            source = "user";
            return pickDirection;
        }

        /// <summary>
        /// Returns the median distance to the nearest other point, or cellSize when no sampled
        /// point has a neighbour within 4×cellSize.
        /// </summary>
        private static double EstimateSpacing(Vector3D[] points, double cellSize) {
            SpatialIndex index = new SpatialIndex(points, cellSize * 4);
            double[] distances = new double[2];
            int[] neighbors = new int[2];
            List<double> nearest = new List<double>();
            // Samples about SpacingSamples points. Example: 10,000 points give a step of 5 and
            // 2,000 samples, while fewer than 4,000 points use every point.
            int step = Math.Max(1, points.Length / SpacingSamples);
            for (int i = 0; i < points.Length; i += step) {
                // Two neighbours are requested because the nearest one is usually the point
                // itself. Distances come back squared, as the square root below shows.
                int found = index.FindNearest(points[i], 2, cellSize * 4, distances, neighbors);
                for (int k = 0; k < found; k++) {
                    if (neighbors[k] != i) {
                        nearest.Add(Math.Sqrt(distances[k]));
                        break;
                    }
                }
            }
            // No neighbours found within the search radius means the cloud is too sparse to
            // measure.
            if (nearest.Count <= 0) {
                return cellSize;
            }
            return Stats.MedianOfValues(nearest);
        }

        /// <summary>
        /// Runs at most two passes. Each pass rebuilds the frame, finds faces with the strict roll
        /// test, fits how far each face's offset drifts per metre of run, and tilts the axis by the
        /// count-weighted mean drift.
        /// </summary>
        private static Vector3D RefineAxis(Vector3D[] points, Vector3D[] normals, Vector3D axis, Vector3D span, RectFitOptions options, out double angle) {
            Vector3D initial = axis;
            // angle reports the total change from the incoming axis, in degrees, across both
            // passes.
            for (int pass = 0; pass < 2; pass++) {
                ComputeSectionAxes(normals, axis, options, out Vector3D widthAxis, out Vector3D heightAxis, out _, out _);
                int count = points.Length;
                double[] across = new double[count];
                double[] up = new double[count];
                double[] along = new double[count];
                bool[] sideNormal = new bool[count];
                bool[] levelNormal = new bool[count];
                double cosRoll = Math.Cos(options.MaxRollDeg * Math.PI / 180);
                for (int i = 0; i < count; i++) {
                    across[i] = points[i].Dot(widthAxis);
                    up[i] = points[i].Dot(heightAxis);
                    along[i] = points[i].Dot(axis);
                    sideNormal[i] = Math.Abs(normals[i].Dot(widthAxis)) >= cosRoll;
                    levelNormal[i] = Math.Abs(normals[i].Dot(heightAxis)) >= cosRoll;
                }
                double runLength = span.Dot(axis);
                // Uses the same cell layout as FitRectangleCore, so each cell covers about
                // AlongCellSize of run.
                BinAlong(along, -options.EndExtension, runLength + options.EndExtension, options.AlongCellSize, out int[] cellOf, out int cellCount, out int filledCells);
                // Cell length in metres. The slopes therefore come out in metres of offset per
                // metre of run.
                double cellLength = (runLength + 2 * options.EndExtension) / cellCount;
                List<Face> sideFaces = FindFaces(across, sideNormal, cellOf, cellCount, filledCells, options, "side", new List<string>());
                List<Face> levelFaces = FindFaces(up, levelNormal, cellOf, cellCount, filledCells, options, "level", new List<string>());
                double slopeSumAcross = 0;
                double slopeSumUp = 0;
                double weightAcross = 0;
                double weightUp = 0;
                foreach (Face face in sideFaces) {
                    // Each face's slope is weighted by its point count. Faces with too few filled
                    // cells give null and are skipped by AddWeighted.
                    AddWeighted(FaceSlope(across, face.PointIndices, cellOf, cellCount, cellLength), face.PointIndices.Count, ref slopeSumAcross, ref weightAcross);
                    // With no level faces, the side faces' height drift also steers the up
                    // component, and the mirrored case is handled below.
                    if (levelFaces.Count == 0) {
                        AddWeighted(FaceSlope(up, face.PointIndices, cellOf, cellCount, cellLength), face.PointIndices.Count, ref slopeSumUp, ref weightUp);
                    }
                }
                foreach (Face face in levelFaces) {
                    AddWeighted(FaceSlope(up, face.PointIndices, cellOf, cellCount, cellLength), face.PointIndices.Count, ref slopeSumUp, ref weightUp);
                    if (sideFaces.Count == 0) {
                        AddWeighted(FaceSlope(across, face.PointIndices, cellOf, cellCount, cellLength), face.PointIndices.Count, ref slopeSumAcross, ref weightAcross);
                    }
                }
                double slopeAcross = weightAcross > 0 ? slopeSumAcross / weightAcross : 0;
                double slopeUp = weightUp > 0 ? slopeSumUp / weightUp : 0;
                // Example: a side slope of 0.002 tilts the axis by widthAxis×0.002, about 0.11°,
                // before normalising.
                axis = (axis + widthAxis * slopeAcross + heightAxis * slopeUp).Normalized();
                // Stops early when both slopes are below 0.0005, that is, under 0.5 mm of drift
                // per metre.
                if (Math.Abs(slopeAcross) < SlopeConvergence && Math.Abs(slopeUp) < SlopeConvergence) {
                    break;
                }
            }
            angle = CircleFitting.AngleBetween(axis, initial);
            return axis;
        }

        /// <summary>
        /// Fits y = a + bx + cx² to binned median offsets over the central window, with x scaled to
        /// −1…1. It returns |c| divided by the window width, so c is the sag from the centre to the
        /// window ends. Example: width 0.3 m gives a window of 0.21 m, and c = 3 mm gives about
        /// 1.4%.
        /// </summary>
        private static double MeasureBow(double[] offsets, double[] positions, List<int> indices, double minWidth) {
            int count = indices.Count;
            if (count < MinBowPoints) {
                return 0;
            }
            double[] along = new double[count];
            for (int k = 0; k < count; k++) {
                along[k] = positions[indices[k]];
            }
            double[] sorted = (double[]) along.Clone();
            Array.Sort(sorted);
            double low = Stats.PercentileSorted(sorted, count, LowPercentile);
            double high = Stats.PercentileSorted(sorted, count, 95);
            if (high - low < minWidth) {
                return 0;
            }
            // Half of the central window. The 5th to 95th percentile span is scaled by BowWindow.
            double halfWidth = BowWindow * (high - low) / 2;
            double center = (high + low) / 2;
            List<double>[] bins = new List<double>[BowBinCount];
            for (int k = 0; k < count; k++) {
                double t = (along[k] - center) / halfWidth;
                if (t < -1 || t > 1) {
                    continue;
                }
                // t = 1 would index bin BowBinCount, so it is clamped into the last bin.
                int bin = Math.Min(BowBinCount - 1, (int) ((t + 1) / 2 * BowBinCount));
                if (bins[bin] == null) {
                    bins[bin] = new List<double>();
                }
                bins[bin].Add(offsets[indices[k]]);
            }
            double n = 0;
            double sumX = 0;
            double sumX2 = 0;
            double sumX3 = 0;
            double sumX4 = 0;
            double sumY = 0;
            double sumXY = 0;
            double sumX2Y = 0;
            int usedBins = 0;
            for (int bin = 0; bin < BowBinCount; bin++) {
                if (bins[bin] == null || bins[bin].Count < MinPointsPerCell) {
                    continue;
                }
                // Bin centre on the −1…1 scale. The median of each bin resists stray points.
                double x = (bin + 0.5) / BowBinCount * 2 - 1;
                double y = Stats.MedianOfValues(bins[bin]);
                double x2 = x * x;
                n += 1;
                sumX += x;
                sumX2 += x2;
                sumX3 += x2 * x;
                sumX4 += x2 * x2;
                sumY += y;
                sumXY += y * x;
                sumX2Y += y * x2;
                usedBins += 1;
            }
            if (usedBins < MinBowBins) {
                return 0;
            }
            // Normal equations for the least-squares quadratic in (1, x, x²).
            double[,] system = {
                {n, sumX, sumX2},
                {sumX, sumX2, sumX3},
                {sumX2, sumX3, sumX4},
            };
            double[] rhs = {sumY, sumXY, sumX2Y};
            double determinant = Determinant(system);
            if (Math.Abs(determinant) < 1e-12) {
                return 0;
            }
            // Cramer's rule: replacing the third column with the right-hand side gives the x²
            // coefficient c.
            double[,] replaced = (double[,]) system.Clone();
            for (int row = 0; row < 3; row++) {
                replaced[row, 2] = rhs[row];
            }
            // The result is returned as a share of the window width; the section width is not used
            // here.
            return Math.Abs(Determinant(replaced) / determinant) / (2 * halfWidth);
        }

        /// <summary>
        /// Cofactor expansion of a 3×3 determinant along the first row.
        /// </summary>
        private static double Determinant(double[,] m) {
            return m[0, 0] * (m[1, 1] * m[2, 2] - m[1, 2] * m[2, 1]) - m[0, 1] * (m[1, 0] * m[2, 2] - m[1, 2] * m[2, 0]) + m[0, 2] * (m[1, 0] * m[2, 1] - m[1, 1] * m[2, 0]);
        }

        /// <summary>
        /// Adds a weighted value to a running sum and weight total. A null value changes neither,
        /// so faces without a slope do not dilute the mean.
        /// </summary>
        private static void AddWeighted(double? value, double weight, ref double sum, ref double weightSum) {
            if (!value.HasValue) {
                return;
            }
            sum += value.Value * weight;
            weightSum += weight;
        }

        /// <summary>
        /// Least-squares slope of per-cell medians against cell position. It needs at least 5
        /// points per cell and 3 such cells, otherwise null. x starts at 0 for the first cell,
        /// which shifts the line but leaves its slope unchanged.
        /// </summary>
        private static double? FaceSlope(double[] values, List<int> indices, int[] cellOf, int cellCount, double cellLength) {
            var bins = GroupByCell(values, indices, cellOf, cellCount);
            double sumX = 0;
            double sumY = 0;
            double sumXX = 0;
            double sumXY = 0;
            int n = 0;
            for (int cell = 0; cell < cellCount; cell++) {
                if (bins[cell] == null || bins[cell].Count < MinPointsPerSlopeCell) {
                    continue;
                }
                double x = cell * cellLength;
                double y = Stats.MedianOfValues(bins[cell]);
                sumX += x;
                sumY += y;
                sumXX += x * x;
                sumXY += x * y;
                n += 1;
            }
            // The denominator is n times the variance of x. It is zero when every used cell has
            // the same x.
            double denominator = n * sumXX - sumX * sumX;
            if (n < MinSpreadCells || denominator <= 0) {
                return null;
            }
            return (n * sumXY - sumX * sumY) / denominator;
        }

        /// <summary>
        /// Builds a right-handed section frame around the axis, then rotates it by the roll that
        /// best matches the face normals.
        /// </summary>
        private static void ComputeSectionAxes(Vector3D[] normals, Vector3D axis, RectFitOptions options, out Vector3D widthAxis, out Vector3D heightAxis, out double rollDeg, out bool snapped) {
            // Up is world Z with its component along the axis removed. An axis within about 1° of
            // vertical has too little left, so world Y is used instead.
            Vector3D vertical = Vector3D.UnitZ - axis * axis.Z;
            if (vertical.Length() < MinHorizontalLength) {
                vertical = Vector3D.UnitY() - axis * axis.Y;
            }
            Vector3D up = vertical.Normalized();
            // Side is perpendicular to both up and the axis.
            Vector3D side = up.Cross(axis).Normalized();
            double cosSum = 0;
            double sinSum = 0;
            // Multiplying each normal's in-plane angle by 4 makes faces 90° apart agree. Example:
            // normals at 10°, 100°, 190° and 280° all map to 40°, so the weighted mean angle
            // divided by 4 gives a roll of 10°, always within ±45°.
            foreach (Vector3D normal in normals) {
                double normalSide = normal.Dot(side);
                double normalUp = normal.Dot(up);
                double weight = normalSide * normalSide + normalUp * normalUp;
                // Normals whose squared in-plane length is below 0.49, an in-plane length under
                // 0.7, are skipped. When none remain, Atan2(0, 0) returns 0 and the roll is 0.
                if (weight < 0.48999999999999994) {
                    continue;
                }
                double theta = Math.Atan2(normalUp, normalSide);
                cosSum += weight * Math.Cos(4 * theta);
                sinSum += weight * Math.Sin(4 * theta);
            }
            // Weighted circular mean of the folded angles, divided back by 4.
            double rotation = Math.Atan2(sinSum, cosSum) / 4;
            rollDeg = rotation * 180 / Math.PI;
            // A roll within RollSnapDeg degrees is snapped to zero, which keeps the width axis
            // level.
            snapped = Math.Abs(rollDeg) <= options.RollSnapDeg;
            if (snapped) {
                rotation = 0;
                rollDeg = 0;
            }
            widthAxis = side * Math.Cos(rotation) + up * Math.Sin(rotation);
            heightAxis = up * Math.Cos(rotation) - side * Math.Sin(rotation);
        }

        /// <summary>
        /// Splits the along-run range [min, max) into equal cells and reports each value's cell, or
        /// −1 outside. filledCells counts cells with at least 3 points and is the base for face
        /// coverage.
        /// </summary>
        private static void BinAlong(double[] values, double min, double max, double cellSize, out int[] cellOf, out int cellCount, out int filledCells) {
            // The cell count is the rounded ratio of range to cell size, clamped to 4…200.
            // Example: a 3 m run with 0.5 m extension at each end and 0.1 m cells gives 40 cells.
            cellCount = Math.Max(MinCellCount, Math.Min(MaxCellCount, (int) Math.Round((max - min) / cellSize)));
            cellOf = new int[values.Length];
            int[] counts = new int[cellCount];
            double cellLength = (max - min) / cellCount;
            for (int i = 0; i < values.Length; i++) {
                // Floor keeps values just below min at −1 rather than rounding them into cell 0.
                int cell = (int) Math.Floor((values[i] - min) / cellLength);
                cellOf[i] = cell >= 0 && cell < cellCount ? cell : -1;
                if (cellOf[i] >= 0) {
                    counts[cellOf[i]]++;
                }
            }
            filledCells = 0;
            foreach (int cellPoints in counts) {
                if (cellPoints >= MinPointsPerCell) {
                    filledCells++;
                }
            }
        }

        /// <summary>
        /// Finds planes as dense positions among the masked points. It builds a histogram with
        /// FaceBinSize bins, smooths it with a three-bin sum, refines each peak with medians, and
        /// keeps tight peaks covering enough of the run. Notes are written only for peaks with at
        /// least 40 points.
        /// </summary>
        private static List<Face> FindFaces(double[] values, bool[] mask, int[] cellOf, int cellCount, int filledCells, RectFitOptions options, string label, List<string> notes) {
            var faces = new List<Face>();
            var candidates = new List<int>();
            for (int i = 0; i < values.Length; i++) {
                if (mask[i]) {
                    candidates.Add(i);
                }
            }
            // Too few masked points, or no filled cells, returns an empty list. That also avoids
            // dividing by zero in the coverage.
            if (candidates.Count < MinPeakPoints || filledCells == 0) {
                return faces;
            }
            int[] order = candidates.ToArray();
            double[] sorted = new double[order.Length];
            for (int k = 0; k < order.Length; k++) {
                sorted[k] = values[order[k]];
            }
            Array.Sort(sorted, order);
            double min = sorted[0];
            double max = sorted[sorted.Length - 1];
            double binSize = options.FaceBinSize;
            // One extra bin makes room for the maximum value.
            int binCount = (int) Math.Ceiling((max - min) / binSize) + 1;
            int[] histogram = new int[binCount];
            foreach (double value in sorted) {
                histogram[Math.Min(binCount - 1, (int) ((value - min) / binSize))]++;
            }
            // Each smoothed bin sums itself and its two neighbours, so a plane split across a bin
            // boundary still forms one peak.
            int[] smoothed = new int[binCount];
            for (int bin = 0; bin < binCount; bin++) {
                smoothed[bin] = histogram[bin] + (bin > 0 ? histogram[bin - 1] : 0) + (bin + 1 < binCount ? histogram[bin + 1] : 0);
            }
            double tolerance = options.EdgeTolerance;
            for (int bin = 0; bin < binCount; bin++) {
                // A peak must be at least its left neighbour and strictly above its right one. On
                // a flat top only the rightmost bin qualifies, so one plateau yields one peak.
                bool isPeak = smoothed[bin] >= MinPeakPoints && (bin == 0 || smoothed[bin] >= smoothed[bin - 1]) && (bin + 1 == binCount || smoothed[bin] > smoothed[bin + 1]);
                if (!isPeak) {
                    continue;
                }
                double peak = min + (bin + 0.5) * binSize;
                // Moves the peak to the median of values within ±EdgeTolerance, twice, so it
                // settles on the plane rather than the bin centre.
                for (int pass = 0; pass < PeakRefinePasses; pass++) {
                    int low = LowerBound(sorted, peak - tolerance);
                    int high = LowerBound(sorted, peak + tolerance + 1e-12);
                    if (high <= low) {
                        break;
                    }
                    peak = MedianOfRange(sorted, low, high);
                }
                // A refined peak within tolerance of an accepted face is a duplicate and is
                // skipped.
                if (faces.Exists(f => Math.Abs(f.Position - peak) <= tolerance)) {
                    continue;
                }
                int first = LowerBound(sorted, peak - tolerance);
                int last = LowerBound(sorted, peak + tolerance + 1e-12);
                // Counts values within ±3×tolerance. A plane must hold at least half of them
                // within ±tolerance, which rejects broad spreads of clutter.
                int wide = LowerBound(sorted, peak + 3 * tolerance + 1e-12) - LowerBound(sorted, peak - 3 * tolerance);
                if (last - first < MinPeakPoints || last - first < 0.5 * wide) {
                    if (last - first >= 40) {
                        notes.Add(string.Format("{0} peak at {1:0} mm: {2} points, {3} within {4:0} mm: not a plane", label, peak * 1000, last - first, wide, 3 * tolerance * 1000));
                    }
                    continue;
                }
                Face face = new Face {
                    Position = peak,
                    PointIndices = new List<int>(last - first),
                };
                var perCell = new int[cellCount];
                for (int k = first; k < last; k++) {
                    face.PointIndices.Add(order[k]);
                    if (cellOf[order[k]] >= 0) {
                        perCell[cellOf[order[k]]]++;
                    }
                }
                int coveredCells = 0;
                foreach (int cellPoints in perCell) {
                    if (cellPoints >= MinPointsPerCell) {
                        coveredCells += 1;
                    }
                }
                // Coverage is the share of filled cells where this face has at least 3 points.
                // Example: 30 of 40 filled cells gives 0.75.
                face.Coverage = (double) coveredCells / filledCells;
                if (face.Coverage >= options.MinFaceCoverage) {
                    faces.Add(face);
                }
                // Larger peaks are always noted, including faces dropped for low coverage.
                if (last - first >= 40) {
                    notes.Add(string.Format("{0} face at {1:0} mm: {2} points, along {3:P0} of the run{4}", label, peak * 1000, last - first, face.Coverage, face.Coverage >= options.MinFaceCoverage ? "" : ": too short, left out"));
                }
            }
            return faces;
        }

        /// <summary>
        /// Index of the first element not below value, or sorted.Length. Together with the 1e-12
        /// added at the callers, [low, high) holds exactly the values within ±tolerance.
        /// </summary>
        private static int LowerBound(double[] sorted, double value) {
            int low = 0;
            int high = sorted.Length;
            while (low < high) {
                int mid = (low + high) / 2;
                if (sorted[mid] < value) {
                    low = mid + 1;
                } else {
                    high = mid;
                }
            }
            return low;
        }

        /// <summary>
        /// Interpolated median of sorted[first..end), which must hold at least one value. Example:
        /// first 4 and end 8 give position 1.5, so the result lies halfway between sorted[5] and
        /// sorted[6].
        /// </summary>
        private static double MedianOfRange(double[] sorted, int first, int end) {
            int count = end - first;
            double position = MedianPosition * (count - 1);
            int lower = first + (int) Math.Floor(position);
            int upper = Math.Min(lower + 1, end - 1);
            return sorted[lower] + (sorted[upper] - sorted[lower]) * (position - Math.Floor(position));
        }

        /// <summary>
        /// Removes faces whose 5th to 95th percentile extent, measured along the other section
        /// axis, exceeds maxExtent.
        /// </summary>
        private static void DropWideFaces(List<Face> faces, double[] values, double maxExtent, string label, List<string> notes) {
            // Walks backwards so RemoveAt does not shift faces not yet checked.
            for (int f = faces.Count - 1; f >= 0; f--) {
                int count = faces[f].PointIndices.Count;
                double[] faceValues = new double[count];
                for (int k = 0; k < count; k++) {
                    faceValues[k] = values[faces[f].PointIndices[k]];
                }
                Array.Sort(faceValues);
                double extent = Stats.PercentileSorted(faceValues, count, 95) - Stats.PercentileSorted(faceValues, count, LowPercentile);
                if (extent > maxExtent) {
                    notes.Add(string.Format("a {0} face {1:0} mm across was left out: larger than any section (a wall or a slab)", label, extent * 1000));
                    faces.RemoveAt(f);
                }
            }
        }

        /// <summary>
        /// Fills the face's extent from the corridor projection and its EdgeSpan from focus points
        /// within EdgeTolerance of its position. The single-face list lets both helpers work on one
        /// face.
        /// </summary>
        private static void MeasureFace(Face face, double[] position, double[] other, double[] distanceToLine, Projection projection, RectFitOptions options) {
            var single = new List<Face> {face};
            face.HasExtent = MeasureExtent(projection, face.IsSide, single, ValuesAt(other, face.PointIndices), options, out double low, out double high);
            face.ExtentStart = low;
            face.ExtentEnd = high;
            var near = IndicesNearFaces(position, single, options.EdgeTolerance);
            double[] distances = new double[near.Count];
            for (int k = 0; k < distances.Length; k++) {
                distances[k] = distanceToLine[near[k]];
            }
            // The 99.5th percentile ignores a few stray far points. A face with no nearby points
            // gets 0.
            face.EdgeSpan = distances.Length != 0 ? Stats.Percentile(distances, distances.Length, 99.5) : 0;
        }

        private static double[] ValuesAt(double[] values, List<int> indices) {
            double[] result = new double[indices.Count];
            for (int k = 0; k < result.Length; k++) {
                result[k] = values[indices[k]];
            }
            return result;
        }

        /// <summary>
        /// Scores every face against both picks as the pick's distance from the face plane in the
        /// section. A pick lying more than 3×tolerance outside the face's extent adds a 1 m
        /// penalty. Returns null for an empty list.
        /// </summary>
        private static Face FindFaceNearPicks(List<Face> faces, Vector3D[] picks, Vector3D widthAxis, Vector3D heightAxis, double tolerance) {
            Face best = null;
            double bestScore = double.MaxValue;
            foreach (Face face in faces) {
                foreach (Vector3D pick in picks) {
                    double offset = face.IsSide ? pick.Dot(widthAxis) : pick.Dot(heightAxis);
                    double along = face.IsSide ? pick.Dot(heightAxis) : pick.Dot(widthAxis);
                    double score = Math.Abs(offset - face.Position);
                    // The penalty favours faces the pick actually lies on over faces that only
                    // line up with it.
                    if (face.HasExtent && (along < face.ExtentStart - 3 * tolerance || along > face.ExtentEnd + 3 * tolerance)) {
                        score += 1;
                    }
                    if (score < bestScore) {
                        bestScore = score;
                        best = face;
                    }
                }
            }
            return best;
        }

        /// <summary>
        /// Grows the set until a full pass adds nothing, so chains of connected faces are all
        /// collected whatever their order in the list.
        /// </summary>
        private static List<Face> CollectConnected(Face seed, List<Face> faces, double gap) {
            var connected = new List<Face>() {seed};
            bool grew = true;
            while (grew) {
                grew = false;
                foreach (Face candidate in faces) {
                    if (!connected.Contains(candidate) && connected.Exists(f => AreConnected(candidate, f, gap))) {
                        connected.Add(candidate);
                        grew = true;
                    }
                }
            }
            return connected;
        }

        /// <summary>
        /// Parallel faces connect when both ends of their extents match within gap, as opposite
        /// walls of one section do. Perpendicular faces connect when one ends at the other's
        /// position, as at a corner.
        /// </summary>
        private static bool AreConnected(Face first, Face second, double gap) {
            if (first.IsSide == second.IsSide) {
                return first.HasExtent && second.HasExtent && Math.Abs(first.ExtentStart - second.ExtentStart) <= gap && Math.Abs(first.ExtentEnd - second.ExtentEnd) <= gap;
            }
            Face side = first.IsSide ? first : second;
            Face level = first.IsSide ? second : first;
            // Example: a side face spanning 0.00 to 0.20 and a level face at 0.005 meet when gap ≥
            // 0.005.
            bool sideReaches = side.HasExtent && (Math.Abs(side.ExtentStart - level.Position) <= gap || Math.Abs(side.ExtentEnd - level.Position) <= gap);
            bool levelReaches = level.HasExtent && (Math.Abs(level.ExtentStart - side.Position) <= gap || Math.Abs(level.ExtentEnd - side.Position) <= gap);
            return sideReaches | levelReaches;
        }

        private static List<int> IndicesNearFaces(double[] values, List<Face> faces, double tolerance) {
            var indices = new List<int>();
            for (int i = 0; i < values.Length; i++) {
                foreach (Face face in faces) {
                    if (Math.Abs(values[i] - face.Position) <= tolerance) {
                        indices.Add(i);
                        break;
                    }
                }
            }
            return indices;
        }

        /// <summary>
        /// Sets the low and high edges of one section direction and writes their sources into
        /// edges[slot] and edges[slot + 1]. Both outputs stay null when neither faces nor a
        /// measured extent are available.
        /// </summary>
        private static void FindEdges(Projection projection, bool vertical, List<Face> crossFaces, double[] values, RectFitOptions options, Face first, Face second, out double? low, out double? high, string[] edges, int slot) {
            high = low = null;
            // With two faces, the faces define both edges and no extent is measured.
            if (first != null && second != null) {
                low = first.Position;
                high = second.Position;
                edges[slot] = edges[slot + 1] = "face";
                return;
            }
            if (!MeasureExtent(projection, vertical, crossFaces, values, options, out double extentLow, out double extentHigh)) {
                return;
            }
            // Without first, the extent sets both edges, even if second is present. Callers move a
            // lone side into first.
            if (first == null) {
                low = extentLow;
                high = extentHigh;
                edges[slot] = edges[slot + 1] = "extent";
                return;
            }
            // A single face replaces the nearer end of the extent. Example: face at 0.10 and
            // extent 0.09…0.42 give low 0.10 and high 0.42.
            double facePosition = first.Position;
            if (Math.Abs(facePosition - extentLow) <= Math.Abs(facePosition - extentHigh)) {
                low = facePosition;
                high = extentHigh;
                edges[slot] = "face";
                edges[slot + 1] = "extent";
            } else {
                low = extentLow;
                high = facePosition;
                edges[slot] = "extent";
                edges[slot + 1] = "face";
            }
        }

        /// <summary>
        /// Measures how far the given faces reach along the other section axis, using corridor
        /// points near them. Density is measured as the number of distinct along-run cells per
        /// step, so one dense spot cannot fake an edge. Returns false when there are too few points
        /// or the result is empty.
        /// </summary>
        private static bool MeasureExtent(Projection projection, bool vertical, List<Face> faces, double[] values, RectFitOptions options, out double low, out double high) {
            low = high = 0;
            if (faces.Count == 0 || values.Length < MinPeakPoints) {
                return false;
            }
            // For side faces, position is the width coordinate and extent the height. For level
            // faces the two swap.
            double[] position = vertical ? projection.Along : projection.Across;
            double[] extent = vertical ? projection.Across : projection.Along;
            var nearFaces = new List<int>();
            for (int i = 0; i < position.Length; i++) {
                if (projection.Cell[i] < 0) {
                    continue;
                }
                foreach (Face face in faces) {
                    if (Math.Abs(position[i] - face.Position) <= options.EdgeTolerance) {
                        nearFaces.Add(i);
                        break;
                    }
                }
            }
            if (nearFaces.Count < MinPeakPoints) {
                return false;
            }
            // Steps are half the edge tolerance. Example: a 10 mm tolerance gives 5 mm steps.
            double step = options.EdgeTolerance / 2;
            double min = double.MaxValue;
            double max = double.MinValue;
            foreach (int i in nearFaces) {
                min = Math.Min(min, extent[i]);
                max = Math.Max(max, extent[i]);
            }
            // Number of steps from min to max, plus one so max has a step of its own.
            int stepCount = (int) Math.Ceiling((max - min) / step) + 1;
            int cellCount = projection.CellCount;
            var seen = new bool[stepCount * cellCount];
            var cellsPerStep = new int[stepCount];
            // seen marks each step and cell pair once, so cellsPerStep counts cells, not points.
            foreach (int i in nearFaces) {
                int stepIndex = Math.Min(stepCount - 1, (int) ((extent[i] - min) / step));
                int key = stepIndex * cellCount + projection.Cell[i];
                if (!seen[key]) {
                    seen[key] = true;
                    cellsPerStep[stepIndex]++;
                }
            }
            // values are the faces' own focus points on the extent axis, in the same shifted
            // frame. Their quartiles and median anchor the search inside the face.
            var sorted = (double[]) values.Clone();
            Array.Sort(sorted);
            int lowerQuartile = StepOf(Stats.PercentileSorted(sorted, sorted.Length, 25), min, step, stepCount);
            int upperQuartile = StepOf(Stats.PercentileSorted(sorted, sorted.Length, 75), min, step, stepCount);
            var core = new List<double>();
            for (int s = lowerQuartile; s <= upperQuartile; s++) {
                core.Add(cellsPerStep[s]);
            }
            // Dense means at least 35% of the median cell count in the central band, and never
            // below 1.
            double threshold = Math.Max(1, CoreDensityShare * Stats.MedianOfValues(core));
            int center = StepOf(Stats.PercentileSorted(sorted, sorted.Length, 50), min, step, stepCount);
            // Example: MaxExtentGap 0.02 m with 5 mm steps lets the walk cross up to 4 sparse
            // steps.
            int maxGap = Math.Max(1, (int) Math.Ceiling(options.MaxExtentGap / step));
            int top = center;
            int bottom = center;
            // The walk starts from the median step and accepts dense steps. It stops after more
            // than maxGap steps without one, so gaps up to MaxExtentGap are bridged.
            for (int s = center + 1; s < stepCount && s - top <= maxGap; s++) {
                if (cellsPerStep[s] >= threshold) {
                    top = s;
                }
            }
            for (int s = center - 1; s >= 0 && bottom - s <= maxGap; s--) {
                if (cellsPerStep[s] >= threshold) {
                    bottom = s;
                }
            }
            // The outer edges come from points in the last three accepted steps at each end. The
            // 98th and 2nd percentiles trim single strays.
            var upper = new List<double>();
            var lower = new List<double>();
            foreach (int i in nearFaces) {
                int stepIndex = Math.Min(stepCount - 1, (int) ((extent[i] - min) / step));
                if (stepIndex <= top && stepIndex > top - 3) {
                    upper.Add(extent[i]);
                }
                if (stepIndex >= bottom && stepIndex < bottom + 3) {
                    lower.Add(extent[i]);
                }
            }
            // Without points in the end steps, the edges fall back to the step boundaries.
            high = upper.Count > 0 ? PercentileOf(upper, UpperEdgePercentile) : min + (top + 1) * step;
            low = lower.Count > 0 ? PercentileOf(lower, 2) : min + bottom * step;
            return high > low;
        }

        /// <summary>
        /// Converts a value to its step index, clamped to the valid range.
        /// </summary>
        private static int StepOf(double value, double min, double step, int stepCount) {
            return Math.Max(0, Math.Min(stepCount - 1, (int) ((value - min) / step)));
        }

        private static double PercentileOf(List<double> values, double percentile) {
            double[] array = values.ToArray();
            return Stats.Percentile(array, array.Length, percentile);
        }

        /// <summary>
        /// Groups face values by along-run cell. Cells without points stay null and points outside
        /// the cells are dropped.
        /// </summary>
        private static List<double>[] GroupByCell(double[] values, List<int> indices, int[] cellOf, int cellCount) {
            var bins = new List<double>[cellCount];
            foreach (int i in indices) {
                if (cellOf[i] >= 0) {
                    if (bins[cellOf[i]] == null) {
                        bins[cellOf[i]] = new List<double>();
                    }
                    bins[cellOf[i]].Add(values[i]);
                }
            }
            return bins;
        }

        /// <summary>
        /// Standard deviation of per-cell medians along the face. It needs at least 5 points in
        /// each of at least 3 cells, otherwise null. A face that wanders or tilts along the run
        /// gets a large spread.
        /// </summary>
        private static double? FaceSpread(double[] values, Face face, int[] cellOf, int cellCount) {
            var bins = GroupByCell(values, face.PointIndices, cellOf, cellCount);
            var medians = new List<double>();
            foreach (List<double> bin in bins) {
                if (bin != null && bin.Count >= MinPointsPerSlopeCell) {
                    medians.Add(Stats.MedianOfValues(bin));
                }
            }
            if (medians.Count < MinSpreadCells) {
                return null;
            }
            return Stats.StandardDeviation(medians);
        }

        /// <summary>
        /// Collects points near the fitted profile or inside the box, fits the best circle to them,
        /// and calls the section curved when at least 70% lie on the circle and more lie on the
        /// circle than on the rectangle. Example: 80% on the circle and 60% on the rectangle gives
        /// true.
        /// </summary>
        private static bool LooksCurved(double[] across, double[] up, double centerAcross, double centerUp, double width, double height, bool hollow, RectFitOptions options, List<string> notes) {
            var xs = new List<double>();
            var ys = new List<double>();
            int onSection = 0;
            for (int i = 0; i < across.Length; i++) {
                double dx = across[i] - centerAcross;
                double dy = up[i] - centerUp;
                double distance = hollow ? DistanceToOpenProfile(dx, dy, width / 2, height / 2) : DistanceToBox(dx, dy, width / 2, height / 2);
                bool inside = Math.Abs(dx) < width / 2 && Math.Abs(dy) < height / 2;
                // Points inside the box are kept even when far from the outline, so a round
                // section inscribed in the box still adds points to the circle fit.
                if (!(distance > options.CandidateTolerance) || inside) {
                    xs.Add(dx);
                    ys.Add(dy);
                    if (distance <= options.EdgeTolerance) {
                        onSection++;
                    }
                }
            }
            if (xs.Count < options.MinPoints) {
                return false;
            }
            double[] x = xs.ToArray();
            double[] y = ys.ToArray();
            // Runs in section coordinates centred on the fitted box, with EdgeTolerance as the fit
            // tolerance and ReadRadius as the last argument.
            Bounds2D circle = BoxFitting.CircleFitter.FitCircle(
                x,
                y,
                x.Length,
                options.EdgeTolerance,
                new RandomSampler(options.RandomSeed),
                null,
                options.ReadRadius
            );
            int onCircle = 0;
            for (int k = 0; k < x.Length; k++) {
                double dx = x[k] - circle.CenterX;
                double dy = y[k] - circle.CenterY;
                if (Math.Abs(Math.Sqrt(dx * dx + dy * dy) - circle.Radius) <= options.EdgeTolerance) {
                    onCircle++;
                }
            }
            double circleShare = (double) onCircle / x.Length;
            double sectionShare = (double) onSection / x.Length;
            notes.Add(string.Format("on the section {0:P0}, on the best circle (r {1:0} mm) {2:P0}", sectionShare, circle.Radius * 1000, circleShare));
            // Fewer candidate points than MinPoints returned false above without fitting.
            return circleShare >= MinCircleShare && circleShare > sectionShare;
        }

        /// <summary>
        /// Unsigned distance to the rectangle outline centred at the origin. Inside, it is the
        /// distance to the nearest side; outside, the distance to the nearest point. Example: half
        /// sizes 0.15 and 0.1 give 0.05 for both (0.2, 0) and (0.1, 0.05).
        /// </summary>
        private static double DistanceToBox(double x, double y, double halfWidth, double halfHeight) {
            double dx = Math.Abs(x) - halfWidth;
            double dy = Math.Abs(y) - halfHeight;
            if (dx <= 0 && dy <= 0) {
                return Math.Min(-dx, -dy);
            }
            return Math.Sqrt(Math.Max(dx, 0) * Math.Max(dx, 0) + Math.Max(dy, 0) * Math.Max(dy, 0));
        }

        /// <summary>
        /// Distance to a three-sided profile: bottom plus both walls, with no top segment.
        /// </summary>
        private static double DistanceToOpenProfile(double x, double y, double halfWidth, double halfHeight) {
            double bottom = DistanceToSegment(x, y, -halfWidth, -halfHeight, halfWidth, -halfHeight);
            double left = DistanceToSegment(x, y, -halfWidth, -halfHeight, -halfWidth, halfHeight);
            double right = DistanceToSegment(x, y, halfWidth, -halfHeight, halfWidth, halfHeight);
            return Math.Min(bottom, Math.Min(left, right));
        }

        /// <summary>
        /// Distance from a point to segment AB. The projection parameter is clamped to 0…1 so
        /// points beyond an end measure to that endpoint.
        /// </summary>
        private static double DistanceToSegment(double x, double y, double ax, double ay, double bx, double by) {
            double dx = bx - ax;
            double dy = by - ay;
            // t is the projection of the point onto AB as a share of its length.
            double t = Math.Max(0, Math.Min(1, ((x - ax) * dx + (y - ay) * dy) / (dx * dx + dy * dy)));
            double ex = ax + t * dx - x;
            double ey = ay + t * dy - y;
            return Math.Sqrt(ex * ex + ey * ey);
        }

        /// <summary>
        /// Weighted sum of seven terms, each kept in 0…1. The terms are inlier ratio, RMS and
        /// spread falloffs, face share between 0.4 and 0.9, axis tilt falloff, inlier count against
        /// 5×MinPoints, and face edges out of 4. Example: all terms full but no spread gives 1 −
        /// 0.1×0.5 = 0.95.
        /// </summary>
        private static double ComputeConfidence(double inlierRatio, double rms, double faceShare, double? spread, double axisAngle, int inlierCount, int faceEdges, RectFitOptions options) {
            double score = InlierWeight * Stats.Clamp01(inlierRatio)
                + RmsWeight * Falloff(rms, options.MaxRms)
                + FaceWeight * Stats.Clamp01((faceShare - FaceShareFloor) / 0.5)
                + SpreadWeight * (spread.HasValue ? Falloff(spread.Value, options.MaxSpread) : NeutralScore)
                + AxisWeight * Falloff(axisAngle, options.MaxTiltDeg)
                + CountWeight * Stats.Clamp01(inlierCount / (CountFactor * options.MinPoints))
                + EdgeWeight * faceEdges / 4.0;
            // The weights already sum to 1, so this divisor leaves the score unchanged before
            // clamping.
            double total = 1;
            return Stats.Clamp01(score / total);
        }

        /// <summary>
        /// Returns 1 − (value/limit)², clamped to 0…1. Example: half the limit scores 0.75, and the
        /// limit or beyond scores 0. A non-positive limit, infinity or NaN scores 0.
        /// </summary>
        private static double Falloff(double value, double limit) {
            if (limit <= 0 || double.IsInfinity(value) || double.IsNaN(value)) {
                return 0;
            }
            double ratio = value / limit;
            return Stats.Clamp01(1 - ratio * ratio);
        }

        /// <summary>
        /// Keeps finite points within radius of the pick segment extended by margin at both ends, a
        /// capsule around the run. Returns them shifted so start is the origin. The segment must
        /// have non-zero length.
        /// </summary>
        private static Vector3D[] SelectCorridor(IReadOnlyList<Vector3D> points, Vector3D start, Vector3D end, double radius, double margin) {
            Vector3D span = end - start;
            double length = span.Length();
            Vector3D direction = span / length;
            double radiusSquared = radius * radius;
            var selected = new List<Vector3D>(points.Count);
            foreach (Vector3D point in points) {
                if (double.IsNaN(point.X) || double.IsNaN(point.Y) || double.IsNaN(point.Z) || double.IsInfinity(point.X) || double.IsInfinity(point.Y) || double.IsInfinity(point.Z)) {
                    continue;
                }
                Vector3D relative = point - start;
                // Clamping the along position makes the ends round caps of the given radius beyond
                // the extended segment.
                double along = Math.Max(-margin, Math.Min(length + margin, relative.Dot(direction)));
                Vector3D offset = relative - direction * along;
                if (offset.Dot(offset) <= radiusSquared) {
                    selected.Add(relative);
                }
            }
            return selected.ToArray();
        }

        /// <summary>
        /// Labels clusters, then chooses the majority cluster among the 10 nearest points within 50
        /// mm of each pick. Noise labels below zero never vote. The chosen clusters can then be
        /// grown to neighbours, and the mask marks every point of a chosen cluster.
        /// </summary>
        private static bool[] SelectObjectNearPicks(Vector3D[] points, Vector3D span, double radius, RectFitOptions options, SpatialIndex index) {
            bool[] selected = new bool[points.Length];
            int[] labels = PointCloudFilters.LabelClusters(points, radius, options.ResolveMinCount(radius), index);
            var chosen = new HashSet<int>();
            double[] distances = new double[PickNeighborCount];
            int[] neighbors = new int[PickNeighborCount];
            // The picks are the origin and span in the shifted frame.
            foreach (Vector3D pick in new[] {Vector3D.Zero(), span}) {
                int found = index.FindNearest(pick, PickNeighborCount, SmallMargin, distances, neighbors);
                var votes = new Dictionary<int, int>();
                for (int k = 0; k < found; k++) {
                    int label = labels[neighbors[k]];
                    if (label < 0) {
                        continue;
                    }

                    votes.TryGetValue(label, out int current);
                    votes[label] = current + 1;
                }

                int bestLabel = -1;
                int bestVotes = 0;
                foreach (KeyValuePair<int, int> vote in votes) {
                    if (vote.Value > bestVotes) {
                        bestLabel = vote.Key;
                        bestVotes = vote.Value;
                    }
                }

                if (bestLabel >= 0) {
                    chosen.Add(bestLabel);
                }
            }
            // When neither pick has labelled points nearby, the single cluster holding the
            // labelled point closest to the pick segment is chosen.
            if (chosen.Count == 0) {
                double spanLength = span.Length();
                double bestDistance = double.MaxValue;
                Vector3D direction = span / spanLength;
                for (int k = 0; k < points.Length; k++) {
                    if (labels[k] < 0) {
                        continue;
                    }
                    double along = Math.Max(0, Math.Min(spanLength, points[k].Dot(direction)));
                    double distance = (points[k] - direction * along).Length();
                    if (distance < bestDistance) {
                        bestDistance = distance;
                        chosen.Clear();
                        chosen.Add(labels[k]);
                    }
                }
            }
            // With SnapToLevel, nearby clusters that keep the section within the size limit join,
            // so a duct split into several clusters stays whole.
            if (options.SnapToLevel && chosen.Count > 0 && span.Length() > 1e-09) {
                GrowClusters(points, labels, chosen, span / span.Length(), radius, Math.Max(options.MaxWidth, options.MaxHeight) + SmallMargin);
            }
            for (int k = 0; k < points.Length; k++) {
                selected[k] = labels[k] >= 0 && chosen.Contains(labels[k]);
            }
            return selected;
        }

        /// <summary>
        /// Builds each cluster's bounding box in a plane across the run, then repeatedly merges
        /// boxes within gap of the grown box while the union stays within maxSize in both
        /// directions. Merged labels are added to chosen.
        /// </summary>
        private static void GrowClusters(Vector3D[] points, int[] labels, HashSet<int> chosen, Vector3D direction, double gap, double maxSize) {
            // When the run is within about 26° of vertical (|z| ≥ 0.9), world X replaces Z so the
            // cross product stays well defined.
            Vector3D side = !(Math.Abs(direction.Z) < MaxVerticalComponent) ? Vector3D.UnitX().Cross(direction).Normalized() : Vector3D.UnitZ.Cross(direction).Normalized();
            Vector3D up = direction.Cross(side).Normalized();
            var boxes = new Dictionary<int, double[]>();
            for (int k = 0; k < points.Length; k++) {
                if (labels[k] < 0) {
                    continue;
                }
                double u = points[k].Dot(side);
                double v = points[k].Dot(up);
                if (!boxes.TryGetValue(labels[k], out double[] box)) {
                    box = new[] {u, u, v, v};
                    boxes[labels[k]] = box;
                }
                box[0] = Math.Min(box[0], u);
                box[1] = Math.Max(box[1], u);
                box[2] = Math.Min(box[2], v);
                box[3] = Math.Max(box[3], v);
            }
            double[] grown = null;
            // The starting box is the union of the chosen clusters. The first box is cloned so
            // that the union never changes a stored box.
            foreach (int label in chosen) {
                grown = grown == null ? (double[]) boxes[label].Clone() : Union(grown, boxes[label]);
            }
            bool added = true;
            while (added) {
                added = false;
                foreach (KeyValuePair<int, double[]> entry in boxes) {
                    if (chosen.Contains(entry.Key)) {
                        continue;
                    }
                    double[] box = entry.Value;
                    // Clusters whose box does not touch the grown box within gap are skipped.
                    if (!(box[0] <= grown[1] + gap && box[1] >= grown[0] - gap && box[2] <= grown[3] + gap && box[3] >= grown[2] - gap)) {
                        continue;
                    }
                    double[] merged = Union(grown, box);
                    // A touching cluster is still refused when the merged box would exceed the
                    // largest section size.
                    if (merged[1] - merged[0] > maxSize || merged[3] - merged[2] > maxSize) {
                        continue;
                    }
                    chosen.Add(entry.Key);
                    grown = merged;
                    added = true;
                }
            }
        }

        /// <summary>
        /// Boxes are [minU, maxU, minV, maxV], and the union takes the outer bound of each.
        /// </summary>
        private static double[] Union(double[] first, double[] second) {
            return new[] {Math.Min(first[0], second[0]), Math.Max(first[1], second[1]), Math.Min(first[2], second[2]), Math.Max(first[3], second[3])};
        }

        /// <summary>
        /// Note text in millimetres, with the level face's extent explaining why the side face was
        /// left out.
        /// </summary>
        private static string DescribeInnerSide(Face side, Face level) {
            return string.Format("the side face at {0:0} mm is inside the section (the level face at {1:0} mm runs from {2:0} to {3:0} mm): left out", side.Position * 1000, level.Position * 1000, level.ExtentStart * 1000, level.ExtentEnd * 1000);
        }

        private static List<int> PointIndicesOf(List<Face> faces) {
            var indices = new List<int>();
            foreach (Face face in faces) {
                indices.AddRange(face.PointIndices);
            }
            return indices;
        }

        /// <summary>
        /// Face with the smallest position, or null for an empty list. Ties keep the first.
        /// </summary>
        private static Face Lowest(List<Face> faces) {
            Face lowest = null;
            foreach (Face face in faces) {
                if (lowest == null || face.Position < lowest.Position) {
                    lowest = face;
                }
            }
            return lowest;
        }

        private static Face Highest(List<Face> faces) {
            Face highest = null;
            foreach (Face face in faces) {
                if (highest == null || face.Position > highest.Position) {
                    highest = face;
                }
            }
            return highest;
        }

        /// <summary>
        /// Maximum that ignores missing values. It is null only when both are null.
        /// </summary>
        private static double? MaxOf(double? first, double? second) {
            if (!first.HasValue) {
                return second;
            }
            if (!second.HasValue) {
                return first;
            }
            return Math.Max(first.Value, second.Value);
        }

        /// <summary>
        /// Unit direction flipped when needed so that it has a non-negative dot product with
        /// reference.
        /// </summary>
        private static Vector3D Orient(Vector3D direction, Vector3D reference) {
            direction = direction.Normalized();
            if (!(direction.Dot(reference) >= 0)) {
                return -direction;
            }
            return direction;
        }

        /// <summary>
        /// Builds a rejected result with the reasons de-duplicated in first-seen order, so repeated
        /// codes such as NOT_RECTANGULAR appear once.
        /// </summary>
        private static RectFitResult Reject(RectDiagnostics diagnostics, params string[] reasons) {
            return new RectFitResult {
                Kind = "rectFit",
                SchemaVersion = 1,
                Units = "meters",
                Status = "rejected",
                Reasons = Distinct(reasons),
                Diagnostics = diagnostics,
            };
        }

        /// <summary>
        /// Keeps the first occurrence of each value in order.
        /// </summary>
        private static List<string> Distinct(string[] values) {
            var result = new List<string>();
            foreach (string value in values) {
                if (!result.Contains(value)) {
                    result.Add(value);
                }
            }
            return result;
        }

        /// <summary>
        /// Mask and values must have the same length. The result keeps the input order.
        /// </summary>
        private static Vector3D[] Select(Vector3D[] values, bool[] mask) {
            var selected = new List<Vector3D>(values.Length);
            for (int k = 0; k < values.Length; k++) {
                if (mask[k]) {
                    selected.Add(values[k]);
                }
            }
            return selected.ToArray();
        }

        private static double[] ToArray(Vector3D vector) {
            return new[] {vector.X, vector.Y, vector.Z};
        }

        /// <summary>
        /// A plane found in the section. Positions are in metres in the shifted frame.
        /// </summary>
        private sealed class Face {
            public bool IsSide;

            /// <summary>
            /// Offset of the plane along the width axis for side faces, or along the height axis
            /// for level faces.
            /// </summary>
            public double Position;

            /// <summary>
            /// Indices into the focus arrays of the points within EdgeTolerance of Position.
            /// </summary>
            public List<int> PointIndices;

            /// <summary>
            /// Share of filled along-run cells where the face has at least 3 points.
            /// </summary>
            public double Coverage;

            /// <summary>
            /// When false, ExtentStart and ExtentEnd are 0 and play no part in connection or pick
            /// scoring.
            /// </summary>
            public bool HasExtent;

            public double ExtentStart;

            public double ExtentEnd;

            /// <summary>
            /// 99.5th percentile distance of nearby points from the pick line. It is compared with
            /// ReadRadius − EdgeMargin to detect a face cut by the read edge.
            /// </summary>
            public double EdgeSpan;
        }

        /// <summary>
        /// Corridor points projected onto the section frame and binned along the run, with the same
        /// cell layout as BinAlong. MeasureExtent reads it.
        /// </summary>
        private sealed class Projection {
            /// <summary>
            /// Along holds width-axis coordinates and Across holds height-axis coordinates; the run
            /// position appears only through Cell.
            /// </summary>
            public readonly double[] Along;

            public readonly double[] Across;

            /// <summary>
            /// Along-run cell of each point, or −1 outside the binned range. MeasureExtent ignores
            /// points with −1.
            /// </summary>
            public readonly int[] Cell;

            public readonly int CellCount;

            public Projection(Vector3D[] points, Vector3D widthAxis, Vector3D heightAxis, Vector3D axis, double start, double end, int cellCount) {
                Along = new double[points.Length];
                Across = new double[points.Length];
                Cell = new int[points.Length];
                CellCount = cellCount;
                double cellLength = (end - start) / cellCount;
                for (int k = 0; k < points.Length; k++) {
                    Along[k] = points[k].Dot(widthAxis);
                    Across[k] = points[k].Dot(heightAxis);
                    int cell = (int) Math.Floor((points[k].Dot(axis) - start) / cellLength);
                    Cell[k] = cell >= 0 && cell < cellCount ? cell : -1;
                }
            }
        }
    }
}
