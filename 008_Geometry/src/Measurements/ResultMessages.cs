/*
 * Builds a single user message for a rejected pipe fit or box fit from its reason codes, with the
 * caller's object name put into each {0}. Each fit type has its own ordered table of codes and
 * sentences, and both tables go through the shared Pick, where the first listed code present wins.
 * SectionReport formats the diagnostics of a rectangular fit as multi-line text, with sizes in
 * millimetres.
 */
using System.Collections.Generic;
using Geometry;

namespace Measurements
{
    public static class ResultMessages
    {
        /// <summary>
        /// The table is built on every call and uses the pipe reason codes. For objectName "duct"
        /// and reasons [AXIS_MISMATCH], the result is "The two points are not along the same duct."
        /// </summary>
        public static string PipeFitMessage(PipeResult result, string objectName)
        {
            var messages = new[]
            {
                Pair("ZERO_LENGTH_INPUT", "The two points are the same. Click the two ends of the {0} run."),
                Pair("POINTS_EMPTY", "No scan points where you clicked."),
                Pair("TOO_FEW_POINTS", "Too few scan points on this run of {0}."),
                Pair("PIPE_TOO_SHORT", "Run too short. Click two points farther apart."),
                Pair("AXIS_MISMATCH", "The two points are not along the same {0}."),
                Pair("NON_CIRCULAR_PROFILE", "This is not a round {0} (it looks rectangular)."),
                Pair("RADIUS_TOO_LARGE", "This object is too large to be a {0}."),
                Pair("RADIUS_TOO_SMALL", "This object is too small to be a {0}."),
                Pair("ARC_COVERAGE_TOO_LOW", "Too little of the {0} was scanned to measure it."),
                Pair("RADIUS_UNSTABLE", "The diameter changes along this run (a reducer, a joint or something else)."),
                Pair("LOW_INLIER_RATIO", "The {0} is mixed up with other objects. Click a clearer part of it."),
                Pair("RMS_TOO_HIGH", "The scan is too noisy here to measure accurately."),
                Pair("LOW_CONFIDENCE", "Not sure this is a {0}. Click a clearer part of it.")
            };
            return Pick(result.Reasons, messages, objectName);
        }

        /// <summary>
        /// Uses the box reason codes, such as RUN_TOO_SHORT, NOT_RECTANGULAR and CLICK_OFF_SECTION,
        /// with the same priority-by-order rule. result.Reasons must not be null.
        /// </summary>
        public static string BoxFitMessage(RectFitResult result, string objectName)
        {
            var messages = new[]
            {
                Pair("ZERO_LENGTH_INPUT", "The two points are the same. Click the two ends of the {0} run."),
                Pair("POINTS_EMPTY", "No scan points where you clicked."),
                Pair("TOO_FEW_POINTS", "Too few scan points on this run of {0}."),
                Pair("RUN_TOO_SHORT", "Run too short. Click two points farther apart."),
                Pair("AXIS_MISMATCH", "The two points are not along the same {0}."),
                Pair("NOT_RECTANGULAR", "This is not a rectangular {0} (it looks round or irregular)."),
                Pair("HEIGHT_NOT_MEASURED", "The height of the {0} cannot be measured here: only one face was scanned, or the object is taller than a {0}. Try a part where a side is visible too."),
                Pair("WIDTH_NOT_MEASURED", "The width of the {0} cannot be measured here: only a side was scanned, or the object is wider than a {0}. Try a part where the bottom is visible too."),
                Pair("PROFILE_CUT", "This {0} is larger than the search area. Increase the search radius in settings.xml."),
                Pair("WIDTH_TOO_LARGE", "This object is too wide to be a {0}."),
                Pair("HEIGHT_TOO_LARGE", "This object is too tall to be a {0}."),
                Pair("WIDTH_TOO_SMALL", "This object is too narrow to be a {0}."),
                Pair("HEIGHT_TOO_SMALL", "This object is too low to be a {0}."),
                Pair("FACES_NOT_PARALLEL", "The faces do not run along the clicked direction. Click two points on the same straight run."),
                Pair("LOW_INLIER_RATIO", "The {0} is mixed up with other objects. Click a clearer part of it."),
                Pair("RMS_TOO_HIGH", "The scan is too noisy here to measure accurately."),
                Pair("LOW_CONFIDENCE", "Not sure this is a {0}. Click a clearer part of it."),
                Pair("CLICK_OFF_SECTION", "What was found near the click is not the clicked {0} (a support or another object). Click a clearer part of the {0}.")
            };
            return Pick(result.Reasons, messages, objectName);
        }

        /// <summary>
        /// Returns an empty string for null diagnostics. Most lines appear only when their values
        /// are present, but the axis line is always written.
        /// </summary>
        public static string SectionReport(RectDiagnostics result)
        {
            if (result == null)
                return string.Empty;

            var sb = new System.Text.StringBuilder();
            // Both width and height must be present. For 0.3 by 0.1 meters the line reads
            // "Section: 300.0 x 100.0 mm" followed by Edges in parentheses.
            if (result.Width.HasValue && result.Height.HasValue)
                sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "Section: {0:0.0} x {1:0.0} mm ({2})\n", result.Width.Value * 1000.0, result.Height.Value * 1000.0, result.Edges);
            if (result.Length.HasValue)
                sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "Length: {0:0} mm\n", result.Length.Value * 1000.0);
            // A missing FaceFraction is shown as 0 %.
            if (result.InlierRatio.HasValue)
                sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "Inliers: {0:P0}, faces {1:P0}\n", result.InlierRatio, result.FaceFraction ?? 0.0);
            if (result.Confidence.HasValue)
                sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "Confidence: {0:P0}\n", result.Confidence);
            // Missing angles are printed as 0.0, so a zero here can mean either a measured zero or
            // no value.
            sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "Axis: {0} ({1:0.0} deg from the clicks), roll {2:0.0} deg\n", result.AxisSource, result.AxisAngleDeg ?? 0.0, result.RollDeg ?? 0.0);
            if (result.Notes != null)
                foreach (var reason in result.Notes)
                    sb.Append("- ").Append(reason).Append('\n');
            return sb.ToString();
        }

        private static KeyValuePair<string, string> Pair(string code, string message)
        {
            return new KeyValuePair<string, string>(code, message);
        }

        /// <summary>
        /// Scans the messages in array order and formats the first one whose code is in reasons
        /// with objectName. A sentence without {0} simply ignores the name.
        /// </summary>
        private static string Pick(List<string> reasons, KeyValuePair<string, string>[] messages, string objectName)
        {
            foreach (var message in messages)
            {
                if (reasons.Contains(message.Key))
                    return string.Format(message.Value, objectName);
            }
            // An empty reason list gets a generic "No <name> recognized." message.
            if (reasons.Count <= 0)
                return string.Format("No {0} recognized.", objectName);
            // When no listed code matches, the first raw code is returned untranslated.
            return reasons[0];
        }
    }
}
