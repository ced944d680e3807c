/*
 * Places a steel section type onto a point cloud as a beam, either from one click or from two
 * clicks at its ends, and fills a FitResult with the section, its two end points, the points near
 * its outline and a readable log. From one click it gathers seed points, takes a direction from
 * them, fits the section over a short segment, measures how far the run goes each way, and tries a
 * second fit over the whole run when it is long enough. From two clicks it refines the axis from a
 * strip of points between them, fits over the span, and retries through each click alone when that
 * fails. Both paths share ChooseCandidate, which takes the best fitted candidate snapped onto its
 * seen underside or else puts the type's underside on the click. Warnings added through
 * MarkEstimated also steer later choices, since their text prefixes are checked before the
 * whole-run refit and before it is accepted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BoxFitting;
using Geometry;

namespace BeamPlacement {
    public static class BeamPlacer {
        /// <summary>
        /// Returns early with only Status and the log set, without calling Apply, when too few seed
        /// points are found; otherwise the result always ends with Apply, from either the whole-run
        /// fit or the local one.
        /// </summary>
        public static FitResult PlaceBeamAtClick(Vector3D click, PointSampler sampler, Outline outline, Tuning tuning = null, FitDefaults defaults = null) {
            tuning = tuning ?? new Tuning();
            defaults = defaults ?? new FitDefaults();
            FitResult result = new FitResult();
            Stopwatch watch = Stopwatch.StartNew();
            List<Vector3D> seeds = BeamFinder.CollectSeedPoints(click, sampler, tuning, result.EstimateLog);
            if (seeds.Count < 50) {
                result.Status = "No points around the click: is the beam inside the Section Box, and the point cloud visible?";
                return result;
            }
            Vector3D direction = BeamFinder.FindDirection(seeds, click, tuning, result.EstimateLog);
            // Between 50 and 299 seeds the direction is still used, but the result is marked as an
            // estimate.
            if (seeds.Count < 300) {
                result.MarkEstimated("few points around the click: its direction may be off");
            }
            // LocalReach is the half-length of the segment fitted around the click, giving a
            // local fit of twice that length.
            double reach = defaults.LocalReach;
            Vector3D start = click - direction * reach;
            Vector3D end = click + direction * reach;
            MeasureOptions options = new MeasureOptions() { AllowRolled = true, Anchor = direction, MaxAspect = 1 };
            // Only the given outline is offered to the fitter, sampled in a tube of the default
            // SampleRadius around the segment through the click.
            SectionFit localFit = SectionFitter.FitBeamSection(sampler.Invoke(start, end, options.SampleRadius), start, end, new[] { outline }, options, null);
            result.EstimateLog.Add("placed near the click:");
            result.EstimateLog.AddRange(localFit.Labels.Select(line => "  " + line));
            // The frame takes the fit's own axes when the fit found them; otherwise it is built
            // from the seed direction, with the segment start as origin.
            BeamFrame frame = BeamFrame.FromFit(localFit, start, direction);
            Candidate placed = ChooseCandidate(result, localFit, frame, outline, new Vector2D(0, 0), defaults);
            BeamSpan span = BeamSpan.Measure(placed);
            // The web point of the placed section, taken to world space and then slid along the
            // axis by the click's offset, so it shares the click's position along the beam but
            // keeps the section's across and up position.
            Vector3D runStart = frame.ToWorld(new Vector2D(span.StartX, span.StartY));
            runStart += frame.AlongAxis * (click - runStart).Dot(frame.AlongAxis);
            // Offsets are relative to runStart, which already sits on the web centre and
            // underside, so both are zero here.
            WebMeasurement web = new WebMeasurement() { WebCentre = 0, Underside = 0, Width = span.Width, TopFlangeUnderside = span.Height };
            // back and ahead come out as distances from runStart, and so from the click's position
            // along the axis, to where the run stops in the points.
            BeamFinder.MeasureBeamRun(runStart, frame.AlongAxis, frame.AcrossAxis, frame.UpAxis, web, sampler, tuning, result.EstimateLog, out double back, out double ahead);
            // When the seen run is shorter than Margin, both sides are set to Scale, so the beam
            // is 2 × Scale long and centred on the click.
            if (back + ahead < defaults.Margin) {
                result.MarkEstimated(string.Format("its ends were not found in the points ({0:0} mm seen): made {1:0.0} m each way from the click", (back + ahead) * 1000, defaults.Scale));
                back = ahead = defaults.Scale;
            }
            // The ends lie on the line through the click; the fallback placement below projects
            // them onto the section's own origin line.
            Vector3D beamStart = click - frame.AlongAxis * back;
            Vector3D beamEnd = click + frame.AlongAxis * ahead;
            // Only a run at least MinRefitLength long is worth a second fit over its whole length;
            // shorter runs keep the local placement.
            if (back + ahead >= defaults.MinRefitLength) {
                // A run whose ends were made up at Scale may still pass MinRefitLength, so the
                // warning text from the length check is what blocks a refit over points that were
                // never seen.
                if (!result.Warnings.Exists(warning => warning.StartsWith("its ends"))) {
                    // Points along the whole run are cut to at most 30000 so the fit cost stays
                    // bounded on long beams.
                    IReadOnlyList<Vector3D> runPoints = Thin(sampler.Invoke(beamStart, beamEnd, options.SampleRadius), 30000);
                    // Same as the local options, but mirrored placements are also allowed and a
                    // height tolerance of 0.05 is set.
                    MeasureOptions runOptions = new MeasureOptions();
                    runOptions.AllowRolled = true;
                    runOptions.Anchor = options.Anchor;
                    runOptions.MaxAspect = 1;
                    runOptions.AllowMirrored = true;
                    runOptions.HeightTolerance = 0.05;
                    SectionFit runFit = SectionFitter.FitBeamSection(runPoints, beamStart, beamEnd, new[] { outline }, runOptions, null);
                    Candidate better = runFit.TypeFits ? runFit.Candidates[0] : null;
                    if (better != null) {
                        // Aligned before IsWellSeen because that check measures the underside
                        // strip against the candidate's current position.
                        AlignToUnderside(better, runFit, result.EstimateLog);
                    }
                    if (better != null && IsWellSeen(better, runFit, defaults)) {
                        // The run fit wins when the local fit failed, or when its seen share is at
                        // most 0.05 below the local one: against a local 0.62, a run share of 0.58
                        // is taken and 0.56 is not.
                        if (!localFit.TypeFits || better.SeenShare >= localFit.Candidates[0].SeenShare - 0.05) {
                            runFit.GetEndpoints(better, out Vector3D fitStart, out Vector3D fitEnd);
                            result.EstimateLog.Add(string.Format("placed again on the whole run ({0:0.000} m): {1}", (beamEnd - beamStart).Length(), better));
                            result.EstimateLog.AddRange(runFit.Labels.Where(line => line.Contains("end third")).Select(line => "  " + line));
                            // The seen-share warning from ChooseCandidate no longer applies to
                            // this placement; Mode returns to Normal only if no other warning is
                            // left.
                            result.Warnings.RemoveAll(warning => warning.StartsWith("little of the type"));
                            if (result.Warnings.Count == 0) {
                                result.Mode = SectionMode.Normal;
                            }
                            // Ends come from the run fit, and the points kept are those within
                            // 0.02 of the placed outline.
                            Apply(result, better, fitStart, fitEnd, SectionFitter.PointsNearOutline(runFit, better, 0.02));
                            result.EstimateLog.Add(string.Format("beam: {0:0.000} m, {1}, {2:0} ms", result.Distance(), result.Mode, watch.Elapsed.TotalMilliseconds));
                            return result;
                        }
                    }
                    // Reached when the run fit found no candidate, the candidate was not well
                    // seen, or its seen share fell too far below the local one.
                    result.EstimateLog.Add("placed again on the whole run: no better place; the one near the click kept");
                }
            }
            // The local placement keeps its section position; the ends are projected onto the axis
            // through its origin, so the beam is back + ahead long.
            Vector3D origin = frame.ToWorld(placed.Origin);
            double startOffset = (beamStart - origin).Dot(frame.AlongAxis);
            double endOffset = (beamEnd - origin).Dot(frame.AlongAxis);
            Apply(result, placed, origin + frame.AlongAxis * startOffset, origin + frame.AlongAxis * endOffset, frame.CollectPlacements(localFit, placed));
            result.EstimateLog.Add(string.Format("beam: {0:0.000} m, {1}, {2:0} ms", result.Distance(), result.Mode, watch.Elapsed.TotalMilliseconds));
            return result;
        }

        /// <summary>
        /// Unlike the single-click path, this takes a point list directly and returns early with
        /// Status set for clicks that are too close or stacked one above the other.
        /// </summary>
        public static FitResult PlaceBeamBetweenClicks(Vector3D first, Vector3D second, IReadOnlyList<Vector3D> points, Outline outline, FitDefaults defaults = null) {
            defaults = defaults ?? new FitDefaults();
            FitResult result = new FitResult();
            Vector3D span = second - first;
            if (span.Length() < defaults.Margin) {
                result.Status = "The two clicks are less than 300 mm apart: click near each end of the beam.";
                return result;
            }
            // A direction whose vertical part exceeds 0.9 is refused; this also means the level
            // direction below always has a non-zero horizontal part to normalise.
            if (Math.Abs(span.Normalized().Z) > 0.9) {
                result.Status = "The two clicks are one above the other: that is a column, not a beam.";
                return result;
            }
            BeamFinder.MeasureFlangeExtents(outline, out _, out double depth, out _, out _);
            // Sloped only when the clicks differ in height by more than the type's depth plus 50
            // mm: a 0.3 m deep type with clicks 0.4 m apart in height is sloped, while 0.3 m apart
            // is level.
            bool sloped = Math.Abs(span.Z) > depth + 0.05;
            Vector3D level = new Vector3D(span.X, span.Y, 0).Normalized();
            Vector3D middle = (first + second) / 2;
            Vector3D guess = sloped ? span.Normalized() : level;
            result.EstimateLog.Add(string.Format("clicks {0:0} mm apart in height, the type {1:0} mm deep: {2}", Math.Abs(span.Z) * 1000, depth * 1000, sloped ? "a sloped member, along the clicks" : "level unless its points slope"));
            List<Vector3D> strip = new List<Vector3D>();
            // The strip keeps points no farther than half the span along the guessed axis from the
            // midpoint and within 0.8 m of that axis line.
            foreach (Vector3D point in points) {
                Vector3D offset = point - middle;
                double along = offset.Dot(guess);
                if (Math.Abs(along) <= span.Length() / 2 && (offset - guess * along).Length() <= 0.8) {
                    strip.Add(point);
                }
            }
            Vector3D direction = guess;
            if (strip.Count >= 300) {
                // Keeps about 12000 points by taking every stride-th one: 30000 strip points give
                // a stride of 2 and 15000 points used.
                int stride = Math.Max(1, strip.Count / 12000);
                direction = SectionFitter.FitAxisWithTolerances(strip.Where((point, index) => index % stride == 0).ToList(), middle, guess, 4, 0.005, result.EstimateLog);
            }
            // Applied to the fitted or guessed direction alike, so a short strip still passes
            // through this step.
            direction = SectionFitter.FitAxisWithSlope(direction, 2, result.EstimateLog);
            // Turned to point from the first click toward the second, so reach and the retries
            // below run forward.
            if (direction.Dot(span) < 0) {
                direction = -direction;
            }
            // Length of the span measured along the final axis, which is shorter than the straight
            // click distance whenever the axis differs from the click line.
            double reach = span.Dot(direction);
            MeasureOptions options = new MeasureOptions() { AllowRolled = true, Anchor = direction, MaxAspect = 0.5, ScaleFactor = 2 };
            SectionFit fit = SectionFitter.FitBeamSection(points, first, second, new[] { outline }, options, null);
            result.EstimateLog.AddRange(fit.Labels);
            // At most two retries, only while nothing fits and reach is at least Margin: first a
            // segment of length reach starting at the first click, then one ending at the second;
            // the first one that fits replaces the fit and ends the loop.
            for (int attempt = 0; attempt < 2 && !fit.TypeFits && reach >= defaults.Margin; attempt++) {
                Vector3D from = attempt == 0 ? first : second - direction * reach;
                Vector3D to = attempt == 0 ? first + direction * reach : second;
                SectionFit retry = SectionFitter.FitBeamSection(points, from, to, new[] { outline }, options, null);
                string outcome;
                if (!retry.TypeFits) {
                    outcome = retry.Label ?? "not placed";
                } else {
                    outcome = "placed";
                }
                result.EstimateLog.Add(string.Format("through click {0} only: {1}", attempt + 1, outcome));
                if (retry.TypeFits) {
                    result.EstimateLog.AddRange(retry.Labels.Select(line => "  " + line));
                    fit = retry;
                }
            }
            BeamFrame frame = BeamFrame.FromFit(fit, first, direction);
            Candidate placed = ChooseCandidate(result, fit, frame, outline, new Vector2D(0, 0), defaults);
            Vector3D origin = frame.ToWorld(placed.Origin);
            Vector3D beamStart;
            Vector3D beamEnd;
            // Fitted end points are used only for a candidate with a fixed origin in Normal mode;
            // otherwise the clicks are projected onto the axis through the section origin.
            if (placed.HasFixedOrigin && result.Mode == SectionMode.Normal) {
                fit.GetEndpoints(placed, out beamStart, out beamEnd);
            } else {
                beamStart = origin + frame.AlongAxis * (first - origin).Dot(frame.AlongAxis);
                beamEnd = origin + frame.AlongAxis * (second - origin).Dot(frame.AlongAxis);
            }
            Apply(result, placed, beamStart, beamEnd, frame.CollectPlacements(fit, placed));
            result.EstimateLog.Add(string.Format("beam: {0:0.000} m between the clicks, {1}", result.Distance(), result.Mode));
            return result;
        }

        /// <summary>
        /// Returns the fitter's best candidate when the type fits, marking the result estimated if
        /// it is poorly seen; otherwise builds a candidate that puts the type's underside at center
        /// in the frame.
        /// </summary>
        private static Candidate ChooseCandidate(FitResult result, SectionFit fit, BeamFrame frame, Outline outline, Vector2D center, FitDefaults defaults) {
            Candidate best = fit.TypeFits ? fit.Candidates[0] : null;
            if (best != null) {
                AlignToUnderside(best, fit, result.EstimateLog);
                if (!IsWellSeen(best, fit, defaults)) {
                    result.MarkEstimated(string.Format("little of the type is seen in the points ({0:0} % of its outline; underside seen {1:0} mm wide)", best.SeenShare * 100, fit.UndersideWidth * 1000));
                }
                return best;
            }
            BeamFinder.MeasureFlangeExtents(outline, out double flangeWidth, out _, out _, out _);
            List<Vector2D> corners = outline.Segments.SelectMany(segment => segment).ToList();
            double bottom = corners.Min(corner => corner.Y);
            // Underside corners are those within 1 mm of the lowest point of the outline.
            List<Vector2D> underside = corners.Where(corner => corner.Y <= bottom + 0.001).ToList();
            double undersideMiddle = (underside.Min(corner => corner.X) + underside.Max(corner => corner.X)) / 2;
            // Points in a 15 mm high band at center's height and within one flange width across
            // form the strip used to centre the fallback.
            List<double> stripX = frame.OffsetPoints(fit)
                .Where(point => Math.Abs(point.Y - center.Y) <= 0.015 && Math.Abs(point.X - center.X) <= flangeWidth)
                .Select(point => point.X)
                .ToList();
            double across = center.X;
            if (stripX.Count >= 20) {
                double[] values = stripX.ToArray();
                // The 2nd and 98th percentiles give the strip edges; they are used only when their
                // spread is 0.5 to 1.3 flange widths, so for a 0.2 m flange a 0.18 m spread is
                // centred on and a 0.3 m spread is not.
                double low = Stats.Percentile(values, values.Length, 2);
                double high = Stats.Percentile(values, values.Length, 98);
                if (high - low >= 0.5 * flangeWidth && high - low <= 1.3 * flangeWidth) {
                    across = (low + high) / 2;
                }
            }
            // The too-few-points wording is used when the fit has a label, no candidates and no
            // axes.
            result.MarkEstimated(fit.Label != null && fit.Candidates.Count == 0 && fit.AlongAxis.Length() < 0.5 ? "too few points: the type's underside is put on the click" : "the type does not fit the points through the click: its underside is put on the click" + (across != center.X ? ", centred on the strip of points there" : ""));
            // Shifts the outline so its underside midpoint (undersideMiddle, bottom) lands at
            // (across, center.Y).
            return new Candidate() { Outline = outline, Origin = new Vector2D(across - undersideMiddle, center.Y - bottom) };
        }

        /// <summary>
        /// A candidate passes on seen share alone; failing that, it needs enough point share and a
        /// measured underside strip that covers Coverage of the type width with both edges within
        /// 15 mm of the type's edges.
        /// </summary>
        private static bool IsWellSeen(Candidate candidate, SectionFit fit, FitDefaults defaults) {
            if (candidate.SeenShare >= defaults.MinSeenShare) {
                return true;
            }
            if (candidate.PointShare < defaults.MinPointShare || !MeasureUndersideStrip(candidate, fit, out double typeLeft, out double typeRight, out double seenLeft, out double seenRight)) {
                return false;
            }
            return seenRight - seenLeft >= defaults.Coverage * (typeRight - typeLeft) && Math.Abs(seenLeft - typeLeft) <= 0.015 && Math.Abs(seenRight - typeRight) <= 0.015;
        }

        /// <summary>
        /// Two optional moves: first up or down onto the median of points near the underside, when
        /// the fit has axes and the points span no more than the default MinWebHeight, then across
        /// onto the middle of the seen underside strip.
        /// </summary>
        private static void AlignToUnderside(Candidate candidate, SectionFit fit, List<string> log) {
            if (fit.AlongAxis.Length() > 0.5 && fit.PointsHeight <= new MeasureOptions().MinWebHeight) {
                List<Vector2D> corners = SectionFitter.OutlineToPolygons(candidate).SelectMany(polygon => polygon).ToList();
                double bottom = corners.Min(corner => corner.Y);
                double left = corners.Min(corner => corner.X) - 0.03;
                double right = corners.Max(corner => corner.X) + 0.03;
                List<double> heights = new List<double>();
                foreach (Vector3D point in fit.Points) {
                    Vector3D offset = point - fit.BaseOrigin;
                    double x = offset.Dot(fit.AcrossAxis);
                    double y = offset.Dot(fit.UpAxis);
                    // Points within 30 mm of the type's width and of its underside height are
                    // taken as underside hits.
                    if (x >= left && x <= right && Math.Abs(y - bottom) <= 0.03) {
                        heights.Add(y);
                    }
                }
                if (heights.Count >= 30) {
                    double[] values = heights.ToArray();
                    // The shift is the median hit height minus the underside height; at least 30
                    // hits are needed and shifts under 0.5 mm are ignored.
                    double shift = Stats.Percentile(values, values.Length, 50) - bottom;
                    if (Math.Abs(shift) >= 0.0005) {
                        candidate.Origin = new Vector2D(candidate.Origin.X, candidate.Origin.Y + shift);
                        if (candidate.HasFixedOrigin) {
                            // Fixed end points are moved too, so they stay matched with the
                            // shifted origin.
                            candidate.FixedStart = candidate.FixedStart + fit.UpAxis * shift;
                            candidate.FixedEnd = candidate.FixedEnd + fit.UpAxis * shift;
                        }
                        log.Add(string.Format("only an underside seen: the type's underside put on it ({0:+0.0;-0.0} mm up)", shift * 1000));
                    }
                }
            }
            if (!MeasureUndersideStrip(candidate, fit, out double typeLeft, out double typeRight, out double seenLeft, out double seenRight)) {
                return;
            }
            double typeWidth = typeRight - typeLeft;
            double seenWidth = seenRight - seenLeft;
            double shiftAcross = (seenLeft + seenRight) / 2 - (typeLeft + typeRight) / 2;
            log.Add(string.Format("underside strip on the type: {0:0} mm of its {1:0} mm (edges {2:+0;-0} / {3:+0;-0} mm off)", seenWidth * 1000, typeWidth * 1000, (seenLeft - typeLeft) * 1000, (seenRight - typeRight) * 1000));
            // Moves only when the seen width is within 15% of the type's and the offset is between
            // 0.5 and 15 mm: type edges −0.100 and 0.100 with seen edges −0.090 and 0.105 give a
            // 0.195 m strip and a 7.5 mm move.
            if (seenWidth < 0.85 * typeWidth || seenWidth > 1.15 * typeWidth || Math.Abs(shiftAcross) < 0.0005 || Math.Abs(shiftAcross) > 0.015) {
                return;
            }
            candidate.Origin = new Vector2D(candidate.Origin.X + shiftAcross, candidate.Origin.Y);
            if (candidate.HasFixedOrigin) {
                candidate.FixedStart = candidate.FixedStart + fit.AcrossAxis * shiftAcross;
                candidate.FixedEnd = candidate.FixedEnd + fit.AcrossAxis * shiftAcross;
            }
            log.Add(string.Format("moved {0:+0.0;-0.0} mm across onto the middle of its underside strip", shiftAcross * 1000));
        }

        /// <summary>
        /// Returns false when the fit has no axes or fewer than 30 points lie within 6 mm of the
        /// underside height across the type's width plus 30 mm each side.
        /// </summary>
        private static bool MeasureUndersideStrip(Candidate candidate, SectionFit fit, out double typeLeft, out double typeRight, out double seenLeft, out double seenRight) {
            // The outputs are zeroed so they are assigned even on the false returns.
            typeLeft = typeRight = seenLeft = seenRight = 0;
            if (fit.AlongAxis.Length() < 0.5) {
                return false;
            }
            List<Vector2D> corners = SectionFitter.OutlineToPolygons(candidate).SelectMany(polygon => polygon).ToList();
            double bottom = corners.Min(corner => corner.Y);
            List<Vector2D> underside = corners.Where(corner => corner.Y <= bottom + 0.001).ToList();
            typeLeft = underside.Min(corner => corner.X);
            typeRight = underside.Max(corner => corner.X);
            List<double> seen = new List<double>();
            foreach (Vector3D point in fit.Points) {
                Vector3D offset = point - fit.BaseOrigin;
                double x = offset.Dot(fit.AcrossAxis);
                if (Math.Abs(offset.Dot(fit.UpAxis) - bottom) <= 0.006 && x >= typeLeft - 0.03 && x <= typeRight + 0.03) {
                    seen.Add(x);
                }
            }
            if (seen.Count < 30) {
                return false;
            }
            double[] values = seen.ToArray();
            seenLeft = Stats.Percentile(values, values.Length, 2);
            seenRight = Stats.Percentile(values, values.Length, 98);
            return true;
        }

        /// <summary>
        /// Returns the input list itself when it is within the limit; otherwise picks points at
        /// evenly spaced indices, so 45000 points and a limit of 30000 give a step of 1.5 and
        /// indices 0, 1, 3, 4, 6 and so on.
        /// </summary>
        private static IReadOnlyList<Vector3D> Thin(IReadOnlyList<Vector3D> points, int limit) {
            if (points.Count <= limit) {
                return points;
            }
            double step = points.Count / (double)limit;
            List<Vector3D> thinned = new List<Vector3D>(limit);
            for (int index = 0; index < limit; index++) {
                thinned.Add(points[(int)(index * step)]);
            }
            return thinned;
        }

        /// <summary>
        /// The only place that sets IsFitted, so any early return above leaves the result unfitted.
        /// </summary>
        private static void Apply(FitResult result, Candidate candidate, Vector3D start, Vector3D end, List<Vector3D> points) {
            result.Placed = candidate;
            result.IsMirrored = candidate.IsMirrored;
            result.IsRolled = candidate.IsRolled;
            result.Start = start;
            result.End = end;
            result.Points = points;
            result.IsFitted = true;
        }

        /// <summary>
        /// A right-handed beam frame: ToWorld maps a section point (across, up) to world space from
        /// Origin; the frame does not move along the beam.
        /// </summary>
        private sealed class BeamFrame {
            public Vector3D Origin;
            public Vector3D AlongAxis;
            public Vector3D AcrossAxis;
            public Vector3D UpAxis;
            public bool HasBasis;

            public static BeamFrame FromFit(SectionFit fit, Vector3D origin, Vector3D along) {
                if (fit.AlongAxis.Length() > 0.5) {
                    return new BeamFrame() {
                        Origin = fit.BaseOrigin,
                        AlongAxis = fit.AlongAxis,
                        AcrossAxis = fit.AcrossAxis,
                        UpAxis = fit.UpAxis,
                        HasBasis = true
                    };
                }
                // Without fitted axes the across axis is made horizontal as Z × along, and up is
                // along × across.
                Vector3D across;
                Vector3D cross = Vector3D.UnitZ;
                cross = cross.Cross(along);
                across = cross.Normalized();
                BeamFrame frame = new BeamFrame() {
                    Origin = origin,
                    AlongAxis = along,
                    AcrossAxis = across
                };
                cross = along.Cross(across);
                frame.UpAxis = cross.Normalized();
                return frame;
            }

            public Vector3D ToWorld(Vector2D local) {
                return Origin + AcrossAxis * local.X + UpAxis * local.Y;
            }

            public IEnumerable<Vector2D> OffsetPoints(SectionFit fit) {
                foreach (Vector3D point in fit.Points) {
                    Vector3D offset = point - Origin;
                    yield return new Vector2D(offset.Dot(AcrossAxis), offset.Dot(UpAxis));
                }
            }

            /// <summary>
            /// A frame built without fitted axes yields no points, since the fit's points are not
            /// set in that frame.
            /// </summary>
            public List<Vector3D> CollectPlacements(SectionFit fit, Candidate candidate) {
                if (!HasBasis) {
                    return new List<Vector3D>();
                }
                return SectionFitter.PointsNearOutline(fit, candidate, 0.02);
            }
        }

        /// <summary>
        /// The web start point and the width and height of the placed section, in section
        /// coordinates, used to seed the run measurement.
        /// </summary>
        private struct BeamSpan {
            public double StartX;
            public double StartY;
            public double Width;
            public double Height;

            public static BeamSpan Measure(Candidate candidate) {
                Outline shape = new Outline() { Segments = SectionFitter.OutlineToPolygons(candidate) };
                BeamFinder.MeasureWebOffset(shape, false, out double startX, out double startY, out _);
                BeamFinder.MeasureFlangeExtents(shape, out double band, out double depth, out _, out double lip);
                List<Vector2D> corners = shape.Segments.SelectMany(polygon => polygon).ToList();
                // The height is the depth less the lip when one is measured, then clamped to at
                // least 0.05 and at most the outline top minus startY.
                double height = depth;
                if (!double.IsNaN(lip)) {
                    height = depth - lip;
                }
                return new BeamSpan() {
                    StartX = startX,
                    StartY = startY,
                    Width = band,
                    Height = Math.Max(0.05, Math.Min(height, corners.Max(corner => corner.Y) - startY))
                };
            }
        }
    }
}
