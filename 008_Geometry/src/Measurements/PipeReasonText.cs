/*
 * Turns the reason codes of a rejected pipe fit into user text, using two tables keyed by the same
 * codes. Translations gives a short label for each code, and PrimaryMessages gives one fuller
 * sentence, in priority order. PrimaryReason picks a single sentence, ExplainFailure lists every
 * code along with the measured diagnostics, and the measurement lines are built by
 * MeasurementsText. Numbers are formatted with the invariant culture, and lengths are converted
 * from meters to millimetres.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Measurements
{
    /// <summary>
    /// Turns the reason codes and diagnostics of a pipe fit into text for the user.
    /// </summary>
    public static class PipeReasonText
    {
        /// <summary>
        /// Used by TranslateCode; a code missing from this table is shown as the raw code.
        /// </summary>
        private static readonly Dictionary<string, string> Translations = new Dictionary<string, string>
        {
            { "INVALID_REQUEST", "Invalid request to the engine" },
            { "POINTS_EMPTY", "No points in the picked area" },
            { "TOO_FEW_POINTS", "Too few points around the picked run" },
            { "ZERO_LENGTH_INPUT", "The two picked points are the same" },
            { "AXIS_MISMATCH", "The pipe found runs far off the direction of the two picks" },
            { "RADIUS_TOO_SMALL", "Radius below the allowed minimum" },
            { "RADIUS_TOO_LARGE", "Radius above the allowed maximum" },
            { "LOW_INLIER_RATIO", "Few points lie on the cylinder" },
            { "RMS_TOO_HIGH", "Too far from a cylinder (RMS)" },
            { "PIPE_TOO_SHORT", "Pipe run too short" },
            { "ARC_COVERAGE_TOO_LOW", "Only a small part of the circumference was scanned" },
            { "RADIUS_UNSTABLE", "The radius changes along the pipe" },
            { "NON_CIRCULAR_PROFILE", "Not a round section (box, beam, tray...)" },
            { "LOW_CONFIDENCE", "Low confidence" }
        };

        /// <summary>
        /// An array rather than a dictionary because its order is the priority. With reasons
        /// [RMS_TOO_HIGH, TOO_FEW_POINTS], the TOO_FEW_POINTS sentence is chosen because it comes
        /// earlier here.
        /// </summary>
        private static readonly KeyValuePair<string, string>[] PrimaryMessages =
        {
            new KeyValuePair<string, string>("ZERO_LENGTH_INPUT", "The two points are the same. Click the two ends of the pipe run."),
            new KeyValuePair<string, string>("POINTS_EMPTY", "No scan points where you clicked."),
            new KeyValuePair<string, string>("TOO_FEW_POINTS", "Too few scan points on this run of pipe."),
            new KeyValuePair<string, string>("PIPE_TOO_SHORT", "Pipe run too short. Click two points farther apart."),
            new KeyValuePair<string, string>("AXIS_MISMATCH", "The two points are not along the same pipe."),
            new KeyValuePair<string, string>("NON_CIRCULAR_PROFILE", "This is not a round pipe (a box, beam or tray)."),
            new KeyValuePair<string, string>("RADIUS_TOO_LARGE", "This object is too large to be a pipe."),
            new KeyValuePair<string, string>("RADIUS_TOO_SMALL", "This object is too small to be a pipe."),
            new KeyValuePair<string, string>("ARC_COVERAGE_TOO_LOW", "Too little of the pipe was scanned to measure it."),
            new KeyValuePair<string, string>("RADIUS_UNSTABLE", "The diameter changes along this run (a reducer, a joint or something else)."),
            new KeyValuePair<string, string>("LOW_INLIER_RATIO", "The pipe is mixed up with other objects. Click a clearer part of the pipe."),
            new KeyValuePair<string, string>("RMS_TOO_HIGH", "The scan is too noisy here to measure accurately."),
            new KeyValuePair<string, string>("LOW_CONFIDENCE", "Not sure this is a pipe. Click a clearer part of the pipe."),
            new KeyValuePair<string, string>("INVALID_REQUEST", "Invalid request.")
        };

        /// <summary>
        /// Expects a non-null result whose Reasons list is not null, since both are dereferenced
        /// without checks.
        /// </summary>
        public static string PrimaryReason(PipeResult result)
        {
            foreach (var message in PrimaryMessages)
            {
                if (result.Reasons.Contains(message.Key))
                    return message.Value;
            }
            // Reached only when no listed code is present. An empty list gets the generic text;
            // otherwise the first code goes through TranslateCode, which returns an unknown code
            // unchanged.
            if (result.Reasons.Count <= 0)
                return "No pipe recognized.";
            return TranslateCode(result.Reasons[0]);
        }

        public static string TranslateCode(string code)
        {
            string text;
            // Null or unknown codes are returned as they are, so null in gives null out.
            if (code == null || !Translations.TryGetValue(code, out text))
                return code;
            return text;
        }

        public static string ExplainFailure(PipeResult result)
        {
            // Each code becomes one line with its label and the raw code, such as "- Pipe run too
            // short (PIPE_TOO_SHORT)".
            var builder = new StringBuilder("No pipe recognized.\n\nReasons:\n");
            foreach (var code in result.Reasons)
                builder.Append("- ").Append(TranslateCode(code)).Append(" (").Append(code).Append(")\n");

            string measured = MeasurementsText(result.Diagnostics);
            // The Measured section is added only when at least one diagnostic value is present.
            if (measured.Length > 0)
                builder.Append("\nMeasured:\n").Append(measured);
            // TrimEnd drops the newline left by the last line.
            return builder.ToString().TrimEnd();
        }

        /// <summary>
        /// Returns an empty string for null diagnostics. Otherwise each line is written only when
        /// its value is present, in a fixed order.
        /// </summary>
        public static string MeasurementsText(FitDiagnostics diagnostics)
        {
            if (diagnostics == null)
                return string.Empty;

            var builder = new StringBuilder();
            if (diagnostics.Diameter.HasValue)
                AppendLine(builder, "Diameter", Millimetres(diagnostics.Diameter.Value));
            if (diagnostics.Length.HasValue)
                AppendLine(builder, "Length", Millimetres(diagnostics.Length.Value));
            if (diagnostics.AxisAngleDegrees.HasValue)
                AppendLine(builder, "Off direction", Format("{0:0.0}°", diagnostics.AxisAngleDegrees.Value));
            // The inlier line needs all three values. For 1234 inliers out of 2000 candidate
            // points, the counts read "1,234 / 2,000", followed by the ratio as a whole
            // percentage.
            if (diagnostics.InlierCount.HasValue && diagnostics.CandidatePointCount.HasValue && diagnostics.InlierRatio.HasValue)
                AppendLine(builder, "Inliers", Format("{0:N0} / {1:N0} ({2:P0})", diagnostics.InlierCount.Value, diagnostics.CandidatePointCount.Value, diagnostics.InlierRatio.Value));
            if (diagnostics.Rms.HasValue)
                AppendLine(builder, "Error (RMS)", Millimetres(diagnostics.Rms.Value));
            if (diagnostics.ArcCoverageDegrees.HasValue)
                AppendLine(builder, "Scanned circumference", Format("{0:0}°", diagnostics.ArcCoverageDegrees.Value));
            if (diagnostics.CircularityScore.HasValue)
                AppendLine(builder, "Circularity", Format("{0:P0}", diagnostics.CircularityScore.Value));
            if (diagnostics.Confidence.HasValue)
                AppendLine(builder, "Confidence", Format("{0:P0}", diagnostics.Confidence.Value));
            if (diagnostics.CorridorPointCount.HasValue)
                AppendLine(builder, "Points in the picked area", Format("{0:N0}", diagnostics.CorridorPointCount.Value));
            return builder.ToString();
        }

        private static void AppendLine(StringBuilder builder, string label, string value)
        {
            builder.Append(label).Append(": ").Append(value).Append('\n');
        }

        /// <summary>
        /// Scales meters to millimetres with one decimal, so 0.0254 becomes "25.4 mm".
        /// </summary>
        private static string Millimetres(double meters)
        {
            return Format("{0:0.0} mm", meters * 1000.0);
        }

        /// <summary>
        /// The invariant culture keeps a dot as the decimal separator whatever the user's locale
        /// is.
        /// </summary>
        private static string Format(string format, params object[] values)
        {
            return string.Format(CultureInfo.InvariantCulture, format, values);
        }
    }
}
