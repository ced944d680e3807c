/*
 * Fits one cylinder, reported as a pipe, to a point cloud near a segment picked by two clicks.
 * FitPipe crops the points to a corridor around the segment and shifts them so the start click is
 * the origin. It then downsamples, removes outliers, estimates normals, keeps the cluster nearest
 * the picks and builds candidate axis directions. FitCylinder tries these with fallbacks, a
 * circularity check may trigger a refit, and the measurements are scored. The result is "ok" only
 * if no shape check fails; otherwise it is "rejected" with reasons, and the diagnostics are filled
 * as far as the run got.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Geometry;
using Measurements;

namespace BoxFitting
{
    public static class PipeFitter
    {
        /// <summary>
        /// Used as the Id of the pipe in a successful result.
        /// </summary>
        const string MeasurementSetId = "P1";
        const double Eps = 1e-06;
        /// <summary>
        /// Cluster radius is this times VoxelSize: with defaults 4 × 0.005 = 0.02.
        /// </summary>
        internal const double VoxelRadiusFactor = 4.0;
        /// <summary>
        /// The normals seed is used only if the third spread of the doubled normals is below this
        /// fraction of the second.
        /// </summary>
        internal const double NormalFlatnessRatio = 0.25;

        public static PipeResult FitPipe(IReadOnlyList<Vector3D> points, Vector3D startClick, Vector3D endClick, FitConfig config, IList<string> timings = null)
        {
            // mark records the time since the previous mark and restarts the timer, so each entry
            // is the duration of one stage. With null timings nothing is recorded.
            var timer = Stopwatch.StartNew();
            Action<string> mark = stage =>
            {
                if (timings != null) timings.Add($"{stage} {timer.Elapsed.TotalMilliseconds:0.0} ms");
                timer.Restart();
            };
            // One sampler from config.Seed is passed to every randomized step, so the order of
            // those calls decides which draws each step gets.
            var sampler = new RandomSampler(config.Seed);
            var diag = new FitDiagnostics { InputPointCount = points.Count, Notes = new List<string>() };
            if (points.Count == 0) return Reject(diag, "POINTS_EMPTY");

            double seedRange = (endClick - startClick).Length();
            // Clicks closer than Eps give no direction; this check also keeps Prepare and
            // FocusMask from dividing by zero.
            if (seedRange < Eps) return Reject(diag, "ZERO_LENGTH_INPUT");
            Vector3D axisDirection = (endClick - startClick) / seedRange;
            diag.UserAxis = Vec(axisDirection);

            Vector3D[] prepared = Prepare(points, startClick, endClick, config.CorridorRadius, config.EndExtension);
            diag.CorridorPointCount = prepared.Length;
            // Checked on the raw corridor count, before downsampling reduces it.
            if (prepared.Length < config.MinPoints) return Reject(diag, "TOO_FEW_POINTS");
            mark("corridor");
            // From here on points are relative to the start click, so the segment runs from the
            // origin to span. That is why FocusMask projects from the origin, the envelope uses
            // Vector3D.Zero, and endpoints get startClick added back.
            for (int i = 0; i < prepared.Length; i++) prepared[i] = prepared[i] - startClick;

            Vector3D[] voxels = PointCloudFilters.VoxelDownsample(prepared, config.VoxelSize);
            diag.AfterVoxelCount = voxels.Length;
            // Under defaults the index is built with Math.Max(0.02, 0.01) = 0.02.
            Vector3D[] cleaned = PointCloudFilters.FilterByMeanDistance(voxels, config.OutlierNeighbors, config.OutlierStdRatio,
                new SpatialIndex(voxels, Math.Max(config.NormalRadius, config.VoxelSize * 2.0)));
            diag.AfterOutlierCount = cleaned.Length;
            if (cleaned.Length < config.MinPoints) return Reject(diag, "TOO_FEW_POINTS");
            mark("voxel+outliers");

            double clusterRadius = VoxelRadiusFactor * config.VoxelSize;
            // A new index is needed because outlier filtering produced a different point array.
            var index = new SpatialIndex(cleaned, Math.Max(config.NormalRadius, clusterRadius));
            Vector3D[] normals = PointCloudFilters.EstimatePlaneNormals(cleaned, config.NormalRadius, index);
            mark("normals");

            Vector3D span = endClick - startClick;
            bool[] focusMask = FocusMask(cleaned, span, clusterRadius, config, index);
            int focusCount = Count(focusMask);
            // If the nearest clusters hold too few points, every cleaned point is used instead;
            // FitCylinder then sees focusIsAll as true and skips its wide retry.
            if (focusCount < config.MinPoints)
            {
                for (int i = 0; i < focusMask.Length; i++) focusMask[i] = true;
                focusCount = focusMask.Length;
            }
            diag.FocusPointCount = focusCount;
            Vector3D[] focusPoints = Filter(cleaned, focusMask);
            Vector3D[] focusNormals = Filter(normals, focusMask);
            // Only the pca and normals seeds are copied into diagnostics; the user seed equals
            // axisDirection, already stored as UserAxis.
            List<SeedSpec> seeds = AxisSeeds(focusPoints, focusNormals, axisDirection, config);
            foreach (SeedSpec seed in seeds)
            {
                if (seed.Label == "pca")
                {
                    diag.PcaAxis = Vec(seed.Seed);
                }
                else if (seed.Label == "normals")
                {
                    diag.NormalAxis = Vec(seed.Seed);
                }
            }
            mark("focus+axes");

            CircleHypothesis fit = FitCylinder(cleaned, focusPoints, focusCount == cleaned.Length, seeds, config, sampler, diag.Notes);
            mark("cylinder");

            CircularAnalysis.ClusterFit circularity = MeasureCircularity(cleaned, fit, config.CylinderTolerance);
            // When the circularity pass marks points to leave out, the cylinder is refitted
            // without them and circularity is measured again on the new fit.
            if (circularity.RemovedMask != null)
            {
                fit = CircleFitting.RefitHypothesis(cleaned, fit, circularity.RemovedMask, config.CylinderTolerance, sampler, config.MaxFitPoints);
                circularity = MeasureCircularity(cleaned, fit, config.CylinderTolerance);
                diag.Notes.Add("edge trails at the ends of the scanned arc left out of the fit and of the circularity");
            }

            SmallCircle model = fit.Model;
            var inliers = new List<Vector3D>(fit.InlierCount);
            // InlierFlags is indexed by position in cleaned, so the fit must cover every cleaned
            // point and not only the focus subset.
            for (int i = 0; i < cleaned.Length; i++)
            {
                if (fit.InlierFlags[i]) inliers.Add(cleaned[i]);
            }
            CircularAnalysis.SectorSummary sectors = CircularAnalysis.SummarizeSectors(inliers, model, config.CylinderTolerance, sampler);
            CircularAnalysis.Envelope? envelope = null;
            double radialSpread = 0.0;
            // With no inliers, the envelope stays null, Length becomes 0 and ArcCoverage stays 0,
            // which scoring then judges.
            if (inliers.Count > 0)
            {
                envelope = CircularAnalysis.ComputeEnvelope(inliers, model, Vector3D.Zero(), span, config.EndExtension);
                var along = new double[inliers.Count];
                var radial = new double[inliers.Count];
                model.ProjectPoints(inliers, along, radial);
                radialSpread = CircularAnalysis.ComputeAngularSpread(along, radial, inliers.Count);
            }
            if (!sectors.SpreadEstimate.HasValue)
            {
                diag.Notes.Add(string.Format("insufficient slice data: radius stability not measured ({0} slices fitted)", sectors.SectorCount));
            }
            if (!circularity.Concentration.HasValue)
            {
                diag.Notes.Add(string.Format("circularity not measured: only {0} directions with enough points", circularity.ClusterSize));
            }
            // The fitted axis is flipped to point the same way as start-to-end, so the reported
            // axis and the angle to the user axis do not depend on the model's sign.
            Vector3D fittedAxis = model.Normal.Dot(axisDirection) >= 0.0 ? model.Normal : -model.Normal;

            var scores = new FitResult
            {
                CleanedPointCount = cleaned.Length,
                CandidateCount = fit.OuterCount,
                InlierCount = fit.InlierCount,
                InlierRatio = fit.InlierRatio(),
                Rms = fit.Rms,
                Radius = model.Radius,
                Length = envelope.HasValue ? envelope.Value.Span : 0.0,
                AxisAngle = CircleFitting.AngleBetween(fittedAxis, axisDirection),
                ArcCoverage = radialSpread,
                RadiusSpread = sectors.SpreadEstimate,
                Circularity = circularity.Concentration
            };
            mark("measurements");
            FitScores quality = FitScoring.BuildQualityScores(scores, config);
            double confidence = FitScoring.ComputeWeightedScore(quality);
            List<string> failures = FitScoring.CollectShapeFailures(scores, confidence, config);

            diag.FittedAxis = Vec(fittedAxis);
            diag.AxisSource = fit.Label;
            diag.AxisAngleDegrees = scores.AxisAngle;
            diag.Radius = scores.Radius;
            diag.Diameter = 2.0 * scores.Radius;
            diag.Length = scores.Length;
            if (envelope.HasValue)
            {
                diag.RawStart = Vec(envelope.Value.Minimum + startClick);
                diag.RawEnd = Vec(envelope.Value.Maximum + startClick);
                diag.FinalStart = Vec(envelope.Value.LowerBound + startClick);
                diag.FinalEnd = Vec(envelope.Value.Tuning + startClick);
            }
            diag.CandidatePointCount = scores.CandidateCount;
            diag.InlierCount = scores.InlierCount;
            diag.InlierRatio = scores.InlierRatio;
            // An infinite Rms is reported as null.
            diag.Rms = double.IsInfinity(scores.Rms) ? (double?)null : scores.Rms;
            diag.ArcCoverageDegrees = scores.ArcCoverage;
            diag.RadiusSpread = scores.RadiusSpread;
            diag.RadiusSliceCount = sectors.SectorCount;
            diag.CircularityScore = circularity.Concentration;
            diag.AngularBinCount = circularity.ClusterSize;
            diag.RadialResidualStd = circularity.Dispersion;
            diag.Confidence = confidence;
            diag.Scores = quality;
            // A shape failure still returns the full diagnostics, with every failure listed as a
            // reason.
            if (failures.Count > 0) return Reject(diag, failures.ToArray());

            return new PipeResult
            {
                Kind = "pipeFit",
                SchemaVersion = 1,
                Units = "meters",
                Status = "ok",
                Reasons = new List<string>(),
                Pipe = new PipeCandidate
                {
                    Id = MeasurementSetId,
                    Category = "pipe",
                    Start = diag.FinalStart,
                    End = diag.FinalEnd,
                    Radius = scores.Radius,
                    Diameter = 2.0 * scores.Radius,
                    Confidence = confidence
                },
                Diagnostics = diag
            };
        }

        /// <summary>
        /// Tries up to three fits and returns the first one that passes the inlier count, ratio and
        /// Rms checks. First, seeds within AxisMaxAngle are fitted on the focus points, with all
        /// points passed as the last argument. Next, if focus is a strict subset, the same seeds
        /// are fitted on all points. Last, every seed is tried, with no minimum radius and the
        /// maximum radius raised to CorridorRadius. A note records which fallback was used. If none
        /// passes, the first fit is returned so the later checks reject it.
        /// </summary>
        static CircleHypothesis FitCylinder(Vector3D[] all, Vector3D[] focus, bool focusIsAll, List<SeedSpec> seeds, FitConfig config, RandomSampler sampler, List<string> notes)
        {
            double tolerance = config.CylinderTolerance;
            List<SeedSpec> refined = seeds.FindAll(s => s.Refine);
            Func<CircleHypothesis, bool> passes = h => FitScoring.CollectFitFailures(h.InlierCount, h.InlierRatio(), h.Rms, config).Count == 0;

            CircleHypothesis best = CircleFitting.SelectBestSeedFit(focus, refined, tolerance, sampler, config.MinRadius, config.MaxRadius, config.MaxFitPoints, all);
            if (passes(best)) return best;
            if (!focusIsAll)
            {
                CircleHypothesis wide = CircleFitting.SelectBestSeedFit(all, refined, tolerance, sampler, config.MinRadius, config.MaxRadius, config.MaxFitPoints, null);
                if (passes(wide))
                {
                    notes.Add("no pipe in the object nearest to the picks; fitted on all points in the corridor");
                    return wide;
                }
            }
            CircleHypothesis unrestricted = CircleFitting.SelectBestSeedFit(focus, seeds, tolerance, sampler, null, config.CorridorRadius, config.MaxFitPoints, all);
            if (passes(unrestricted))
            {
                notes.Add("no pipe along the picked direction within the radius limits; reporting the cylinder found without those limits");
                return unrestricted;
            }
            return best;
        }

        /// <summary>
        /// Collects the points flagged in OuterFlags, which is indexed by position in points. It
        /// projects them on the model into along-axis and radial values and fits the circularity
        /// cluster, using the model radius and the tolerance.
        /// </summary>
        static CircularAnalysis.ClusterFit MeasureCircularity(Vector3D[] points, CircleHypothesis fit, double tolerance)
        {
            var outer = new List<Vector3D>(fit.OuterCount);
            for (int i = 0; i < points.Length; i++)
            {
                if (fit.OuterFlags[i]) outer.Add(points[i]);
            }
            var along = new double[outer.Count];
            var radial = new double[outer.Count];
            fit.Model.ProjectPoints(outer, along, radial);
            return CircularAnalysis.FitCluster(along, radial, outer.Count, fit.Model.Radius, tolerance);
        }

        /// <summary>
        /// Keeps finite points within radius of the segment extended by extension at both ends.
        /// Because t is clamped, points beyond the extended ends are measured to the end point,
        /// giving rounded caps. Example: length 1, extension 0.1, a point 1.2 along the axis and
        /// 0.05 off it. t clamps to 1.1, and the distance is √(0.1² + 0.05²) ≈ 0.112 ≤ 0.3, so it
        /// is kept. Points are returned in their original coordinates.
        /// </summary>
        static Vector3D[] Prepare(IReadOnlyList<Vector3D> points, Vector3D start, Vector3D end, double radius, double extension)
        {
            Vector3D span = end - start;
            double length = span.Length();
            Vector3D direction = span / length;
            double radiusSquared = radius * radius;
            var kept = new List<Vector3D>(points.Count);
            foreach (Vector3D p in points)
            {
                if (double.IsNaN(p.X) || double.IsNaN(p.Y) || double.IsNaN(p.Z) ||
                    double.IsInfinity(p.X) || double.IsInfinity(p.Y) || double.IsInfinity(p.Z))
                {
                    continue;
                }
                Vector3D offset = p - start;
                double t = Math.Max(-extension, Math.Min(length + extension, offset.Dot(direction)));
                Vector3D lateral = offset - direction * t;
                if (lateral.Dot(lateral) <= radiusSquared) kept.Add(p);
            }
            return kept.ToArray();
        }

        static bool[] FocusMask(Vector3D[] points, Vector3D span, double clusterRadius, FitConfig config, SpatialIndex index)
        {
            bool[] mask = new bool[points.Length];
            // Points with a negative label belong to no cluster and are never kept by the mask.
            int[] labels = PointCloudFilters.LabelClusters(points, clusterRadius, config.SampleCountFor(clusterRadius), index);
            int clusterCount = 0;
            foreach (int label in labels) clusterCount = Math.Max(clusterCount, label + 1);
            if (clusterCount == 0)
            {
                for (int i = 0; i < mask.Length; i++) mask[i] = true;
                return mask;
            }

            double length = span.Length();
            Vector3D direction = span / length;
            var distances = new List<double>[clusterCount];
            for (int c = 0; c < clusterCount; c++) distances[c] = new List<double>();
            for (int i = 0; i < points.Length; i++)
            {
                if (labels[i] >= 0)
                {
                    // Points are already relative to the start click, so this clamps each
                    // projection to the segment [0, length] and measures the distance to the
                    // nearest segment point.
                    double t = Math.Max(0.0, Math.Min(length, points[i].Dot(direction)));
                    distances[labels[i]].Add((points[i] - direction * t).Length());
                }
            }

            var nearest = new double[clusterCount];
            double closest = double.MaxValue;
            for (int c = 0; c < clusterCount; c++)
            {
                double[] values = distances[c].ToArray();
                // The 5th percentile is used rather than the minimum, so a few stray points cannot
                // pull a cluster close. Example with clusterRadius 0.02: clusters at 0.01 and
                // 0.025 are both kept (0.025 ≤ 0.03), while one at 0.05 is dropped.
                nearest[c] = Stats.Percentile(values, values.Length, 5.0);
                closest = Math.Min(closest, nearest[c]);
            }
            for (int i = 0; i < points.Length; i++)
            {
                mask[i] = labels[i] >= 0 && nearest[labels[i]] <= closest + clusterRadius;
            }
            return mask;
        }

        /// <summary>
        /// Builds candidate axis directions. The user direction is always included. The main PCA
        /// axis is added when there are at least three points. The normals axis is added when there
        /// are at least MinPoints normals and they lie close to a plane. Each candidate is flipped
        /// toward the user direction, and it is marked for refinement only when its angle is within
        /// AxisMaxAngle (15 by default).
        /// </summary>
        static List<SeedSpec> AxisSeeds(Vector3D[] points, Vector3D[] normals, Vector3D axisDirection, FitConfig config)
        {
            var candidates = new List<KeyValuePair<string, Vector3D>>
            {
                new KeyValuePair<string, Vector3D>("user", axisDirection)
            };
            if (points.Length >= 3)
            {
                candidates.Add(new KeyValuePair<string, Vector3D>("pca", AxisAnalyzer.Analyze(points).Axes[0]));
            }
            if (normals.Length >= config.MinPoints)
            {
                // Adding each normal's negative makes the set symmetric, so the analysis does not
                // depend on which way each normal points.
                var doubled = new Vector3D[normals.Length * 2];
                for (int i = 0; i < normals.Length; i++)
                {
                    doubled[2 * i] = normals[i];
                    doubled[2 * i + 1] = -normals[i];
                }
                AxisFrame frame = AxisAnalyzer.Analyze(doubled);
                // Normals on a cylinder wall lie nearly in one plane, so a small third spread
                // means that plane is well defined; Axes[2], across it, is the axis candidate.
                if (frame.Lengths[2] < NormalFlatnessRatio * frame.Lengths[1])
                {
                    candidates.Add(new KeyValuePair<string, Vector3D>("normals", frame.Axes[2]));
                }
            }

            var seeds = new List<SeedSpec>();
            foreach (var kv in candidates)
            {
                Vector3D candidate = kv.Value.Normalized();
                if (candidate.Dot(axisDirection) < 0.0) candidate = -candidate;
                double seedAngle = CircleFitting.AngleBetween(candidate, axisDirection);
                seeds.Add(new SeedSpec
                {
                    Label = kv.Key,
                    Seed = candidate,
                    Threshold = seedAngle,
                    Refine = seedAngle <= config.AxisMaxAngle
                });
            }
            return seeds;
        }

        /// <summary>
        /// Same envelope as a success, but with status "rejected", the given reasons and no Pipe.
        /// </summary>
        static PipeResult Reject(FitDiagnostics diag, params string[] reasons)
        {
            return new PipeResult
            {
                Kind = "pipeFit",
                SchemaVersion = 1,
                Units = "meters",
                Status = "rejected",
                Reasons = new List<string>(reasons),
                Diagnostics = diag
            };
        }

        static int Count(bool[] mask)
        {
            int count = 0;
            foreach (bool flag in mask)
            {
                if (flag) count++;
            }
            return count;
        }

        /// <summary>
        /// mask must be at least as long as points; FitPipe uses the same focus mask for cleaned
        /// and for normals, so the two stay aligned.
        /// </summary>
        static Vector3D[] Filter(Vector3D[] points, bool[] mask)
        {
            var kept = new List<Vector3D>(points.Length);
            for (int i = 0; i < points.Length; i++)
            {
                if (mask[i]) kept.Add(points[i]);
            }
            return kept.ToArray();
        }

        /// <summary>
        /// Diagnostics store vectors as three-element arrays in X, Y, Z order.
        /// </summary>
        static double[] Vec(Vector3D v)
        {
            return new double[] { v.X, v.Y, v.Z };
        }
    }
}
