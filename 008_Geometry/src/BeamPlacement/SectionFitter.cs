/*
 * Fits section outlines to the points of a beam, and fits the beam's axis. FitBeamSection keeps
 * the points between two ends and projects them into a plane square to the axis (X across, Y up).
 * It marks the grid cells near those points. For each variant of each outline it runs a grid
 * search for the offset that sees the most cells, slides the outline onto the points (Refine),
 * then grades it (Score). The best-scoring candidate decides whether the type fits. The other
 * public methods reuse a placed outline (OutlineToPolygons), or refit an axis direction from
 * points or from its slope.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BoxFitting;
using Geometry;
using Measurements;

namespace BeamPlacement {
    /// <summary>
    /// Fits a type's outline to a beam's points: the points between two ends are seen along the axis (X across, Y up), and the
    /// outline (as drawn, mirrored or rolled 180 when allowed) is slid over them to where most of it is seen and most points lie on it.
    /// </summary>
    public static class SectionFitter {
        /// <summary>
        /// Grid cell size in metres (5 mm); also the spacing of the samples taken along an
        /// outline's edges.
        /// </summary>
        private const double Cell = 0.005;

        /// <summary>
        /// Returns a fit with no candidates when fewer than 30 points lie in reach; otherwise every
        /// candidate is kept in fit.Candidates, best first.
        /// </summary>
        public static SectionFit FitBeamSection(IReadOnlyList<Vector3D> points, Vector3D start, Vector3D end, Outline[] outlines, MeasureOptions options, List<string> log) {
            SectionFit fit = new SectionFit();
            // An Anchor longer than 0.5 overrides the ends' direction; length is then the ends'
            // separation measured along that axis, so points past its projection are dropped.
            Vector3D along = options.Anchor.Length() > 0.5 ? options.Anchor.Normalized() : (end - start).Normalized();
            double length = (end - start).Dot(along);
            // Only the points between the ends and within SampleRadius × ScaleFactor of the line count.
            double reach = options.SampleRadius * options.ScaleFactor;
            List<Vector3D> kept = points.Where(point => {
                Vector3D offset = point - start;
                double at = offset.Dot(along);
                return at >= 0 && at <= length && (offset - along * at).Length() <= reach;
            }).ToList();
            if (kept.Count < 30) {
                fit.Label = string.Format("too few points between the ends ({0})", kept.Count);
                fit.Labels.Add(fit.Label);
                log?.Add(fit.Label);
                return fit;
            }
            // Across is horizontal unless the axis is near vertical (|Z| of 0.9 or more), when X
            // is crossed instead so the cross product does not vanish; up then completes a
            // right-handed frame.
            Vector3D across = (Math.Abs(along.Z) < 0.9 ? Vector3D.UnitZ : Vector3D.UnitX()).Cross(along).Normalized();
            fit.BaseOrigin = start;
            fit.AlongAxis = along;
            fit.AcrossAxis = across;
            fit.UpAxis = along.Cross(across).Normalized();
            fit.Length = length;
            fit.Points = kept;
            // Thins the section for the searches to between about 4000 and 8000 points: 10,000
            // kept points give a stride of 2 and 5,000 samples, while fit.Points keeps them all.
            int stride = Math.Max(1, kept.Count / 4000);
            List<Vector2D> section = kept.Where((point, index) => index % stride == 0).Select(point => ToSection(fit, point)).ToList();
            double[] heights = section.Select(point => point.Y).ToArray();
            // Spread between the 2nd and 98th percentiles of height, so a few stray points do not
            // set it.
            fit.PointsHeight = Stats.Percentile(heights, heights.Length, 98) - Stats.Percentile(heights, heights.Length, 2);
            // Cells within two cells (10 mm) of a point count as seen.
            HashSet<long> near = new HashSet<long>();
            foreach (Vector2D point in section) {
                long ix = (long)Math.Floor(point.X / Cell), iy = (long)Math.Floor(point.Y / Cell);
                for (long dx = -2; dx <= 2; dx++) for (long dy = -2; dy <= 2; dy++) near.Add(Key(ix + dx, iy + dy));
            }
            // The section's bounding box bounds the coarse search below.
            double minX = section.Min(p => p.X), maxX = section.Max(p => p.X), minY = section.Min(p => p.Y), maxY = section.Max(p => p.Y);
            foreach (Outline outline in outlines) {
                // Each outline gives up to four candidates: as drawn, mirrored, rolled, and both.
                foreach (bool mirrored in options.AllowMirrored ? new[] { false, true } : new[] { false }) {
                    foreach (bool rolled in options.AllowRolled ? new[] { false, true } : new[] { false }) {
                        Candidate candidate = new Candidate() { Outline = outline, IsMirrored = mirrored, IsRolled = rolled };
                        List<Vector2D[]> shape = OutlineToPolygons(candidate);
                        List<Vector2D> samples = Sample(shape);
                        double shapeMinX = samples.Min(p => p.X), shapeMaxX = samples.Max(p => p.X), shapeMinY = samples.Min(p => p.Y), shapeMaxY = samples.Max(p => p.Y);
                        // A coarse search over every place where the outline overlaps the points, then a fine one round the best.
                        Vector2D best = new Vector2D(0, 0);
                        int bestSeen = -1;
                        // best and bestSeen are shared by both calls, so the fine pass only moves
                        // the offset when it sees strictly more samples; a tie keeps the first
                        // offset met.
                        void Search(double fromX, double toX, double fromY, double toY, double step) {
                            for (double x = fromX; x <= toX + 1e-9; x += step) {
                                for (double y = fromY; y <= toY + 1e-9; y += step) {
                                    // Counts the outline's 5 mm samples that fall in a marked cell
                                    // once shifted by (x, y).
                                    int seen = samples.Count(s => near.Contains(Key((long)Math.Floor((s.X + x) / Cell), (long)Math.Floor((s.Y + y) / Cell))));
                                    if (seen > bestSeen) {
                                        bestSeen = seen;
                                        best = new Vector2D(x, y);
                                    }
                                }
                            }
                        }
                        // Covers every offset at which the outline's box touches the points' box,
                        // in 10 mm steps: a section 0.3 m wide and an outline 0.2 m wide give an X
                        // range of 0.5 m, 51 positions.
                        Search(minX - shapeMaxX, maxX - shapeMinX, minY - shapeMaxY, maxY - shapeMinY, 0.01);
                        Vector2D coarse = best;
                        // A 2 mm grid over 10 mm either way of the coarse best: 11 by 11 offsets.
                        Search(coarse.X - 0.01, coarse.X + 0.01, coarse.Y - 0.01, coarse.Y + 0.01, 0.002);
                        candidate.Origin = best;
                        // Refine moves the grid's offset onto the points before Score grades it,
                        // so the score belongs to the settled position.
                        Refine(candidate, section, options.EdgeTolerance);
                        Score(candidate, section, options.EdgeTolerance);
                        fit.Candidates.Add(candidate);
                    }
                }
            }
            // Descending by Score, which runs from 0 to 2 (PointShare plus SeenShare).
            fit.Candidates.Sort((a, b) => b.Score.CompareTo(a.Score));
            Candidate chosen = fit.Candidates[0];
            // At least half the points must lie on the outline and at least a tenth of the outline
            // must be seen; IsValid and TypeFits get the same value.
            fit.TypeFits = fit.IsValid = chosen.PointShare >= 0.5 && chosen.SeenShare >= 0.1;
            // The chosen outline's lowest corner as placed; section points within 6 mm of it form
            // the underside band, whose X spread between the 2nd and 98th percentiles is its
            // width, or 0 with fewer than two points.
            double bottom = OutlineToPolygons(chosen).SelectMany(polygon => polygon).Min(corner => corner.Y);
            double[] underside = section.Where(point => Math.Abs(point.Y - bottom) <= 0.006).Select(point => point.X).ToArray();
            fit.UndersideWidth = underside.Length >= 2 ? Stats.Percentile(underside, underside.Length, 98) - Stats.Percentile(underside, underside.Length, 2) : 0;
            fit.Labels.Add(string.Format("section: {0} points over {1:0.000} m, {2:0} mm high", kept.Count, length, fit.PointsHeight * 1000));
            fit.Labels.Add(chosen.ToString());
            if (!fit.TypeFits) {
                fit.Label = string.Format("the type does not fit the points ({0:0} % on it, {1:0} % of it seen)", chosen.PointShare * 100, chosen.SeenShare * 100);
                fit.Labels.Add(fit.Label);
            }
            log?.AddRange(fit.Labels);
            return fit;
        }

        /// <summary>The fit's points lying within <paramref name="tolerance"/> of the candidate's outline.</summary>
        public static List<Vector3D> PointsNearOutline(SectionFit fit, Candidate candidate, double tolerance) {
            List<Vector2D[]> shape = OutlineToPolygons(candidate);
            // Tests every kept point, not only the thinned section, in the frame FitBeamSection
            // stored.
            return fit.Points.Where(point => Distance(shape, ToSection(fit, point)) <= tolerance).ToList();
        }

        /// <summary>
        /// The main direction of a strip of points along a beam, fitted again without the points farthest from the axis until it
        /// turns less than <paramref name="tolerance"/> (radians); the guess is kept when the fit turns more than 15 degrees from it.
        /// </summary>
        public static Vector3D FitAxisWithTolerances(List<Vector3D> points, Vector3D middle, Vector3D guess, int iterations, double tolerance, List<string> log) {
            Vector3D direction = guess;
            List<Vector3D> kept = points;
            // Each pass drops about a tenth of the points (1000 become about 900, then 810); the
            // loop ends once fewer than 30 remain, the iterations run out, or the axis settles.
            for (int iteration = 0; iteration < iterations && kept.Count >= 30; iteration++) {
                AxisFrame frame = AxisAnalyzer.Analyze(kept);
                // Principal axes carry no sign, so the axis is turned to agree with the guess;
                // turn is measured from the previous pass's direction, which is the guess on the
                // first pass.
                Vector3D axis = frame.Axes[0].Dot(guess) < 0 ? -frame.Axes[0] : frame.Axes[0];
                double turn = Vector3D.AngleBetween(axis, direction);
                direction = axis;
                if (turn < tolerance) break;
                // Distances from the line through the frame's origin along the axis; points beyond
                // the 90th percentile are dropped before the next pass.
                double[] distances = kept.Select(point => ((point - frame.Origin) - axis * (point - frame.Origin).Dot(axis)).Length()).ToArray();
                double limit = Stats.Percentile(distances, distances.Length, 90);
                kept = kept.Where((point, index) => distances[index] <= limit).ToList();
            }
            // Compares with the guess, not the last pass, so a drift made of several small turns
            // also falls back to the guess.
            if (Vector3D.AngleBetween(direction, guess) > 15 * Math.PI / 180) {
                log.Add(string.Format("axis from the points turned {0:0.0} deg from the clicks': the clicks' kept", Vector3D.AngleBetween(direction, guess) * 180 / Math.PI));
                return guess;
            }
            log.Add(string.Format("axis from {0} points: ({1:0.000}, {2:0.000}, {3:0.000})", kept.Count, direction.X, direction.Y, direction.Z));
            return direction;
        }

        /// <summary>A direction sloping no more than <paramref name="maxDegrees"/> is made level; a steeper one is kept as a sloped member.</summary>
        public static Vector3D FitAxisWithSlope(Vector3D direction, double maxDegrees, List<string> log) {
            // Slope is the angle above horizontal from the unit vector's Z: with maxDegrees 3, (1,
            // 0, 0.02) gives about 1.1 degrees and becomes (1, 0, 0), while (1, 0, 0.1) gives
            // about 5.7 degrees and is kept.
            double slope = Math.Asin(Math.Min(1, Math.Abs(direction.Normalized().Z))) * 180 / Math.PI;
            if (slope > maxDegrees) {
                log.Add(string.Format("sloped {0:0.0} deg: kept", slope));
                return direction.Normalized();
            }
            log.Add(string.Format("sloped {0:0.0} deg: made level", slope));
            return new Vector3D(direction.X, direction.Y, 0).Normalized();
        }

        /// <summary>The candidate's outline as placed: mirrored (X negated) and rolled 180 (X and Y negated) as flagged, then moved by its origin.</summary>
        public static List<Vector2D[]> OutlineToPolygons(Candidate candidate) {
            // Mirroring and rolling both negate X, so together they cancel in X and leave only Y
            // negated: a corner (0.1, 0.2) with both flags lands at (0.1, -0.2) plus the origin.
            double sx = (candidate.IsMirrored ? -1 : 1) * (candidate.IsRolled ? -1 : 1), sy = candidate.IsRolled ? -1 : 1;
            return candidate.Outline.Segments.Select(ring => ring.Select(p => new Vector2D(p.X * sx + candidate.Origin.X, p.Y * sy + candidate.Origin.Y)).ToArray()).ToList();
        }

        /// <summary>
        /// Coordinates across and up, relative to the fit's base origin.
        /// </summary>
        private static Vector2D ToSection(SectionFit fit, Vector3D point) {
            Vector3D offset = point - fit.BaseOrigin;
            return new Vector2D(offset.Dot(fit.AcrossAxis), offset.Dot(fit.UpAxis));
        }

        /// <summary>
        /// Packs the X cell index into the high 32 bits and Y into the low 32, masked so a negative
        /// Y does not spill into X's bits.
        /// </summary>
        private static long Key(long x, long y) => (x << 32) ^ (y & 0xffffffffL);

        private static IEnumerable<(Vector2D, Vector2D)> Edges(List<Vector2D[]> shape) {
            foreach (Vector2D[] ring in shape) {
                // A two-point ring is an open segment with one edge; any other ring is closed, its
                // last corner joined back to the first.
                int count = ring.Length == 2 ? 1 : ring.Length;
                for (int i = 0; i < count; i++) yield return (ring[i], ring[(i + 1) % ring.Length]);
            }
        }

        /// <summary>Points every 5 mm along the outline's edges.</summary>
        private static List<Vector2D> Sample(List<Vector2D[]> shape) {
            List<Vector2D> samples = new List<Vector2D>();
            foreach ((Vector2D a, Vector2D b) in Edges(shape)) {
                // The ceiling keeps spacing at most 5 mm: a 12 mm edge takes 3 steps, at 0, 4 and
                // 8 mm. Each edge's end is left to the next edge's start, so an open segment's far
                // end is not sampled.
                int steps = Math.Max(1, (int)Math.Ceiling((b - a).Length / Cell));
                for (int i = 0; i < steps; i++) samples.Add(a + (b - a) * ((double)i / steps));
            }
            return samples;
        }

        private static Vector2D Nearest(List<Vector2D[]> shape, Vector2D point) {
            Vector2D best = point;
            double bestDistance = double.MaxValue;
            foreach ((Vector2D a, Vector2D b) in Edges(shape)) {
                Vector2D ab = b - a;
                double squared = ab.X * ab.X + ab.Y * ab.Y;
                // Projects the point onto the edge's line and clamps to its ends; an edge of zero
                // length gives its first corner.
                double t = squared < 1e-18 ? 0 : Math.Max(0, Math.Min(1, ((point.X - a.X) * ab.X + (point.Y - a.Y) * ab.Y) / squared));
                Vector2D foot = a + ab * t;
                double distance = (point - foot).Length;
                if (distance < bestDistance) {
                    bestDistance = distance;
                    best = foot;
                }
            }
            // With no edges the point itself comes back, so Distance is then 0.
            return best;
        }

        private static double Distance(List<Vector2D[]> shape, Vector2D point) => (point - Nearest(shape, point)).Length;

        /// <summary>Slides the candidate by the mean offset of the points near its outline to their nearest edge points, a few times.</summary>
        private static void Refine(Candidate candidate, List<Vector2D> section, double tolerance) {
            for (int iteration = 0; iteration < 30; iteration++) {
                List<Vector2D[]> shape = OutlineToPolygons(candidate);
                double sumX = 0, sumY = 0;
                int count = 0;
                foreach (Vector2D point in section) {
                    Vector2D foot = Nearest(shape, point);
                    // Points farther than twice the tolerance from the outline do not pull it.
                    if ((point - foot).Length <= 2 * tolerance) {
                        sumX += point.X - foot.X;
                        sumY += point.Y - foot.Y;
                        count++;
                    }
                }
                if (count == 0) return;
                candidate.Origin = new Vector2D(candidate.Origin.X + sumX / count, candidate.Origin.Y + sumY / count);
                // Stops once the mean shift is under 0.01 mm, otherwise after 30 passes.
                if (Math.Sqrt(sumX * sumX + sumY * sumY) / count < 1e-5) return;
            }
        }

        private static void Score(Candidate candidate, List<Vector2D> section, double tolerance) {
            List<Vector2D[]> shape = OutlineToPolygons(candidate);
            double sum = 0;
            int on = 0;
            foreach (Vector2D point in section) {
                double distance = Distance(shape, point);
                if (distance <= tolerance) {
                    on++;
                    sum += distance * distance;
                }
            }
            List<Vector2D> samples = Sample(shape);
            candidate.PointShare = (double)on / section.Count;
            // Compares every sample with every section point, so its cost grows with their
            // product.
            candidate.SeenShare = (double)samples.Count(sample => section.Any(point => (point - sample).Length <= tolerance)) / samples.Count;
            candidate.RmsMetres = on > 0 ? Math.Sqrt(sum / on) : double.NaN;
            // Both shares weigh equally; RmsMetres and InsideShare do not enter the score.
            candidate.Score = candidate.PointShare + candidate.SeenShare;
            List<Vector3D> ring = shape[0].Select(p => new Vector3D(p.X, p.Y, 0)).ToList();
            // Points inside the first ring yet farther than tolerance from every edge, as a share
            // of all section points; a first ring of two corners or fewer gives 0.
            candidate.InsideShare = (double)section.Count(point => ring.Count > 2 && PolygonGeometry.ContainsPoint(ring, new Vector3D(point.X, point.Y, 0)) && Distance(shape, point) > tolerance) / section.Count;
        }
    }
}
