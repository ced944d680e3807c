using System;
using System.Collections.Generic;
using System.Linq;
using BoxFitting;
using Geometry;

namespace BeamPlacement {
    /// <summary>
    /// Finds a beam round a click: the points there, its direction, how far it runs either way, and the measures of a type's outline
    /// (flange width, depth, web) in the outline's own plane, X across and Y up.
    /// </summary>
    public static class BeamFinder {
        public static List<Vector3D> CollectSeedPoints(Vector3D click, PointSampler sampler, Tuning tuning, List<string> log) {
            List<Vector3D> seeds = sampler.Invoke(click, click, tuning.SeedRadius).ToList();
            log.Add(string.Format("{0} points within {1:0} mm of the click", seeds.Count, tuning.SeedRadius * 1000));
            return seeds;
        }

        /// <summary>
        /// The beam's direction at the click: the horizontal direction across which the points round the click spread least
        /// (the beam's width), turned 90 degrees; a 1-degree sweep, then 0.1 degree round the best.
        /// </summary>
        public static Vector3D FindDirection(List<Vector3D> seeds, Vector3D click, Tuning tuning, List<string> log) {
            double bestAngle = 0, bestSpread = double.MaxValue;
            void Score(double angle) {
                double radians = angle * Math.PI / 180;
                double[] across = seeds.Select(point => (point.X - click.X) * -Math.Sin(radians) + (point.Y - click.Y) * Math.Cos(radians)).ToArray();
                double spread = Stats.Percentile(across, across.Length, 98) - Stats.Percentile(across, across.Length, 2);
                if (spread < bestSpread) {
                    bestSpread = spread;
                    bestAngle = angle;
                }
            }
            for (double angle = 0; angle < 180; angle += 1) Score(angle);
            double coarse = bestAngle;
            for (double angle = coarse - 1; angle <= coarse + 1.001; angle += 0.1) Score(angle);
            Vector3D direction = new Vector3D(Math.Cos(bestAngle * Math.PI / 180), Math.Sin(bestAngle * Math.PI / 180), 0);
            // The ball cuts the beam evenly either side of the click, so the points' main axis, when it lies near the sweep's
            // direction, gives the direction finer than the percentiles do.
            Vector3D main = Measurements.AxisAnalyzer.Analyze(seeds).Axes[0];
            main = new Vector3D(main.X, main.Y, 0).Normalized();
            if (Math.Abs(main.Dot(direction)) >= Math.Cos(5 * Math.PI / 180)) {
                direction = main.Dot(direction) < 0 ? -main : main;
            }
            log.Add(string.Format("direction ({0:0.000}, {1:0.000}) in plan: the points spread {2:0} mm across it", direction.X, direction.Y, bestSpread * 1000));
            return direction;
        }

        /// <summary>
        /// Walks from the section's reference point both ways along the beam, reading bins of RunStep, and gives how far each way
        /// the points of the section (the web's window: Width across, Underside to TopFlangeUnderside up) go on without a gap of RunGap.
        /// </summary>
        public static void MeasureBeamRun(Vector3D start, Vector3D along, Vector3D across, Vector3D up, WebMeasurement web, PointSampler sampler, Tuning tuning, List<string> log, out double back, out double ahead) {
            double radius = Math.Sqrt(web.Width * web.Width / 4 + web.TopFlangeUnderside * web.TopFlangeUnderside) + 0.05;
            ahead = Walk(start, along, across, up, web, radius, sampler, tuning);
            back = Walk(start, -along, across, up, web, radius, sampler, tuning);
            log.Add(string.Format("beam run: {0:0.000} m back and {1:0.000} m ahead of the click", back, ahead));
        }

        private static double Walk(Vector3D start, Vector3D direction, Vector3D across, Vector3D up, WebMeasurement web, double radius, PointSampler sampler, Tuning tuning) {
            double seen = 0;
            for (double from = 0; from < tuning.MaxRun; from += tuning.RunChunk) {
                double to = Math.Min(from + tuning.RunChunk, tuning.MaxRun);
                int bins = Math.Max(1, (int)Math.Ceiling((to - from) / tuning.RunStep - 1e-9));
                int[] counts = new int[bins];
                foreach (Vector3D point in sampler.Invoke(start + direction * from, start + direction * to, radius)) {
                    Vector3D offset = point - start;
                    double at = offset.Dot(direction), x = offset.Dot(across) - web.WebCentre, y = offset.Dot(up) - web.Underside;
                    if (at >= from && at < to && Math.Abs(x) <= web.Width / 2 + 0.02 && y >= -0.02 && y <= web.TopFlangeUnderside + 0.02) {
                        counts[Math.Min(bins - 1, (int)((at - from) / tuning.RunStep))]++;
                    }
                }
                for (int bin = 0; bin < bins; bin++) {
                    double binStart = from + bin * tuning.RunStep;
                    if (counts[bin] >= tuning.MinRunPoints) {
                        seen = Math.Min(to, binStart + tuning.RunStep);
                    } else if (binStart - seen >= tuning.RunGap) {
                        return seen;
                    }
                }
            }
            return seen;
        }

        /// <summary>
        /// The outline's overall width (X) and depth (Y), its web's thickness at mid-depth, and its top flange's thickness at a
        /// tenth of the width in from the edge (NaN when that cut reaches below mid-depth: no flange).
        /// </summary>
        public static void MeasureFlangeExtents(Outline outline, out double width, out double depth, out double webThickness, out double flange) {
            List<Vector2D> corners = outline.Segments.SelectMany(segment => segment).ToList();
            double minX = corners.Min(c => c.X), maxX = corners.Max(c => c.X), minY = corners.Min(c => c.Y), maxY = corners.Max(c => c.Y);
            width = maxX - minX;
            depth = maxY - minY;
            MeasureWebOffset(outline, false, out _, out _, out webThickness);
            List<double> cuts = Crossings(outline, false, minX + 0.1 * width);
            flange = cuts.Count >= 2 && cuts[cuts.Count - 2] > (minY + maxY) / 2 ? cuts[cuts.Count - 1] - cuts[cuts.Count - 2] : double.NaN;
        }

        /// <summary>
        /// The web's centre across (X) and thickness at mid-depth: the piece of the mid-depth cut nearest the middle; Y is the
        /// outline's underside, or its top when <paramref name="top"/>.
        /// </summary>
        public static void MeasureWebOffset(Outline outline, bool top, out double x, out double y, out double thickness) {
            List<Vector2D> corners = outline.Segments.SelectMany(segment => segment).ToList();
            double minX = corners.Min(c => c.X), maxX = corners.Max(c => c.X), minY = corners.Min(c => c.Y), maxY = corners.Max(c => c.Y);
            List<double> cuts = Crossings(outline, true, (minY + maxY) / 2);
            double middle = (minX + maxX) / 2;
            x = middle;
            thickness = maxX - minX;
            for (int i = 0; i + 1 < cuts.Count; i += 2) {
                if (i == 0 || Math.Abs((cuts[i] + cuts[i + 1]) / 2 - middle) < Math.Abs(x - middle)) {
                    x = (cuts[i] + cuts[i + 1]) / 2;
                    thickness = cuts[i + 1] - cuts[i];
                }
            }
            y = top ? maxY : minY;
        }

        /// <summary>Where the outline's edges cross a horizontal line (at Y = value) or a vertical one (X = value), sorted.</summary>
        private static List<double> Crossings(Outline outline, bool horizontal, double value) {
            List<double> cuts = new List<double>();
            foreach (Vector2D[] ring in outline.Segments) {
                int count = ring.Length == 2 ? 1 : ring.Length;
                for (int i = 0; i < count; i++) {
                    Vector2D a = ring[i], b = ring[(i + 1) % ring.Length];
                    double ca = horizontal ? a.Y : a.X, cb = horizontal ? b.Y : b.X;
                    if ((ca > value) != (cb > value)) {
                        double t = (value - ca) / (cb - ca);
                        cuts.Add(horizontal ? a.X + (b.X - a.X) * t : a.Y + (b.Y - a.Y) * t);
                    }
                }
            }
            cuts.Sort();
            return cuts;
        }
    }
}
