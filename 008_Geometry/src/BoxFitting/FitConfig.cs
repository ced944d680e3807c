/*
 * Holds the tuning values for pipe fitting, with defaults on the fields, and reads overrides from
 * text made of 'key: value' lines. FromText, or FromFile after reading the whole file, starts from
 * the defaults and passes each line to Set, which maps the key to one field. SampleCountFor turns
 * a radius into an integer count, scaled by VoxelSize, that PipeFitter hands to cluster labelling.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace BoxFitting
{
    public sealed class FitConfig
    {
        /// <summary>
        /// Distances and radii are in the units of the input points, which PipeFitter reports as
        /// meters.
        /// </summary>
        public double CorridorRadius = 0.3;
        public double EndExtension = 0.1;
        public double VoxelSize = 0.005;
        public int OutlierNeighbors = 20;
        public double OutlierStdRatio = 2.0;
        public double NormalRadius = 0.02;
        public int MaxFitPoints = 20000;
        public double AxisMaxAngle = 15.0;
        public double CylinderTolerance = 0.008;
        public int MinPoints = 100;
        public double MinInlierRatio = 0.5;
        public double MinRadius = 0.01;
        public double MaxRadius = 0.25;
        public double MinLength = 0.2;
        public double MaxRms = 0.005;
        public double MinConfidence = 0.7;
        public double ArcCoverageSoftMin = 180.0;
        public double ArcCoverageHardMin = 60.0;
        public double MaxRadiusSpread = 0.005;
        public double MinCircularity = 0.5;
        public int Seed = 12345;

        public static FitConfig FromText(string text)
        {
            var config = new FitConfig();
            // Null text is read as empty and gives a config with every default unchanged.
            using (var reader = new StringReader(text ?? ""))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Everything from the first '#' on is dropped, including a '#' inside a quoted
                    // value.
                    int comment = line.IndexOf('#');
                    if (comment >= 0) line = line.Substring(0, comment);
                    line = line.Trim();
                    if (line.Length == 0) continue;
                    // Only the first colon splits the line, so a line with no colon or one
                    // starting with a colon throws. The value is trimmed of spaces and then of any
                    // quote characters at either end, so pipe_min_radius: "0.02" sets 0.02.
                    int colon = line.IndexOf(':');
                    if (colon <= 0) throw new FormatException("Config line is not 'key: value': " + line);
                    config.Set(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim().Trim('"', '\''));
                }
            }
            return config;
        }

        public static FitConfig FromFile(string path)
        {
            return FromText(File.ReadAllText(path));
        }

        /// <summary>
        /// The number is parsed before the key is looked up, so even a key that is then ignored
        /// throws on non-numeric text. Parsing uses the invariant culture: "0.5" and "5e-3" work,
        /// "0,5" does not. A key given twice keeps its last value.
        /// </summary>
        void Set(string key, string text)
        {
            double value;
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                throw new FormatException(string.Format("Config '{0}' must be a number, got '{1}'", key, text));
            }
            var setters = new Dictionary<string, Action<double>>
            {
                { "pipe_corridor_radius", v => CorridorRadius = v },
                { "pipe_end_extension", v => EndExtension = v },
                { "pipe_voxel_size", v => VoxelSize = v },
                { "pipe_outlier_neighbors", v => OutlierNeighbors = WholeNumber(key, v) },
                { "pipe_outlier_std_ratio", v => OutlierStdRatio = v },
                { "pipe_normal_radius", v => NormalRadius = v },
                { "pipe_max_fit_points", v => MaxFitPoints = WholeNumber(key, v) },
                { "pipe_axis_max_angle_degrees", v => AxisMaxAngle = v },
                { "pipe_cylinder_tolerance", v => CylinderTolerance = v },
                { "pipe_min_points", v => MinPoints = WholeNumber(key, v) },
                { "pipe_min_inlier_ratio", v => MinInlierRatio = v },
                { "pipe_min_radius", v => MinRadius = v },
                { "pipe_max_radius", v => MaxRadius = v },
                { "pipe_min_length", v => MinLength = v },
                { "pipe_max_rms", v => MaxRms = v },
                { "pipe_min_confidence", v => MinConfidence = v },
                { "pipe_arc_coverage_soft_min", v => ArcCoverageSoftMin = v },
                { "pipe_arc_coverage_hard_min", v => ArcCoverageHardMin = v },
                { "pipe_max_radius_spread", v => MaxRadiusSpread = v },
                { "pipe_min_circularity", v => MinCircularity = v },
                { "seed", v => Seed = WholeNumber(key, v) }
            };
            Action<double> setter;
            if (setters.TryGetValue(key, out setter))
            {
                setter(value);
                return;
            }
            // Unknown keys without the "pipe_" prefix are ignored without error; an unknown key
            // with that prefix throws.
            if (key.StartsWith("pipe_", StringComparison.Ordinal))
            {
                throw new FormatException("Unknown config key: " + key);
            }
        }

        /// <summary>
        /// Accepts values such as "20" or "2e1" (both give 20) and throws on "20.5".
        /// </summary>
        static int WholeNumber(string key, double value)
        {
            if (Math.Floor(value) != value)
            {
                throw new FormatException(string.Format("Config '{0}' must be a whole number, got {1}", key, value));
            }
            return (int)value;
        }

        /// <summary>
        /// Example with defaults: radius 0.02 and VoxelSize 0.005 give 0.7853975 × 0.0004 /
        /// 0.000025 ≈ 12.57, truncated to 12. Small radii never go below 5.
        /// </summary>
        internal int SampleCountFor(double radius)
        {
            return Math.Max(5, (int)(0.7853975 * radius * radius / (VoxelSize * VoxelSize)));
        }
    }
}
