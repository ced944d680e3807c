/*
 * Defines the data contract types for a pipe fit result.json, plus a reader that deserializes and
 * validates it. The file, string and stream entry points all funnel into ReadFitResult. It
 * deserializes with DataContractJsonSerializer and rejects a wrong kind, schema version, units or
 * status with InvalidDataException. It then replaces a null reasons list, a null diagnostics
 * object and a null notes list with empty ones. For an ok result it also checks the pipe endpoints
 * and radius, so callers get back a result that has passed these checks. DataMember names map the
 * camelCase JSON keys onto the properties.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Measurements
{
    /// <summary>
    /// One pipe candidate; its Start and End arrays are not checked for length or finiteness
    /// anywhere in this file.
    /// </summary>
    [DataContract]
    public sealed class PipeCandidate
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "category")]
        public string Category { get; set; }

        [DataMember(Name = "start")]
        public double[] Start { get; set; }

        [DataMember(Name = "end")]
        public double[] End { get; set; }

        [DataMember(Name = "radius")]
        public double Radius { get; set; }

        [DataMember(Name = "diameter")]
        public double Diameter { get; set; }

        [DataMember(Name = "confidence")]
        public double Confidence { get; set; }
    }

    [DataContract]
    public sealed class FitDiagnostics
    {
        /// <summary>
        /// The diagnostic counts are nullable, so a key missing from the JSON stays null instead of
        /// reading as zero.
        /// </summary>
        [DataMember(Name = "inputPoints")]
        public int? InputPointCount { get; set; }

        [DataMember(Name = "corridorPoints")]
        public int? CorridorPointCount { get; set; }

        [DataMember(Name = "afterVoxel")]
        public int? AfterVoxelCount { get; set; }

        [DataMember(Name = "afterOutlier")]
        public int? AfterOutlierCount { get; set; }

        [DataMember(Name = "focusPoints")]
        public int? FocusPointCount { get; set; }

        [DataMember(Name = "candidatePoints")]
        public int? CandidatePointCount { get; set; }

        [DataMember(Name = "userAxis")]
        public double[] UserAxis { get; set; }

        [DataMember(Name = "pcaAxis")]
        public double[] PcaAxis { get; set; }

        [DataMember(Name = "normalAxis")]
        public double[] NormalAxis { get; set; }

        [DataMember(Name = "fittedAxis")]
        public double[] FittedAxis { get; set; }

        [DataMember(Name = "axisSource")]
        public string AxisSource { get; set; }

        [DataMember(Name = "axisAngleDeg")]
        public double? AxisAngleDegrees { get; set; }

        [DataMember(Name = "radius")]
        public double? Radius { get; set; }

        [DataMember(Name = "diameter")]
        public double? Diameter { get; set; }

        [DataMember(Name = "length")]
        public double? Length { get; set; }

        [DataMember(Name = "rawStart")]
        public double[] RawStart { get; set; }

        [DataMember(Name = "rawEnd")]
        public double[] RawEnd { get; set; }

        [DataMember(Name = "finalStart")]
        public double[] FinalStart { get; set; }

        [DataMember(Name = "finalEnd")]
        public double[] FinalEnd { get; set; }

        [DataMember(Name = "inliers")]
        public int? InlierCount { get; set; }

        [DataMember(Name = "inlierRatio")]
        public double? InlierRatio { get; set; }

        [DataMember(Name = "rms")]
        public double? Rms { get; set; }

        [DataMember(Name = "arcCoverageDeg")]
        public double? ArcCoverageDegrees { get; set; }

        [DataMember(Name = "radiusSpread")]
        public double? RadiusSpread { get; set; }

        [DataMember(Name = "radiusSlices")]
        public int? RadiusSliceCount { get; set; }

        [DataMember(Name = "circularityScore")]
        public double? CircularityScore { get; set; }

        [DataMember(Name = "angularBinsUsed")]
        public int? AngularBinCount { get; set; }

        [DataMember(Name = "radialResidualStd")]
        public double? RadialResidualStd { get; set; }

        [DataMember(Name = "confidence")]
        public double? Confidence { get; set; }

        /// <summary>
        /// Left null when absent; the reader does not fill it in.
        /// </summary>
        [DataMember(Name = "scores")]
        public FitScores Scores { get; set; }

        /// <summary>
        /// The reader replaces a null Notes list with an empty one.
        /// </summary>
        [DataMember(Name = "notes")]
        public List<string> Notes { get; set; }
    }

    /// <summary>
    /// Every score is nullable, so each one may be missing on its own.
    /// </summary>
    [DataContract]
    public sealed class FitScores
    {
        [DataMember(Name = "inlierRatio")]
        public double? InlierRatio { get; set; }

        [DataMember(Name = "rms")]
        public double? Rms { get; set; }

        [DataMember(Name = "circularity")]
        public double? Circularity { get; set; }

        [DataMember(Name = "radiusStability")]
        public double? RadiusStability { get; set; }

        [DataMember(Name = "arcCoverage")]
        public double? ArcCoverage { get; set; }

        [DataMember(Name = "axis")]
        public double? Axis { get; set; }

        [DataMember(Name = "pointCount")]
        public double? PointCount { get; set; }
    }

    /// <summary>
    /// Reads and validates a pipe fit result.json.
    /// </summary>
    public static class PipeFitReader
    {
        public static PipeResult ReadFitResult(Stream stream)
        {
            // A new serializer is built for each call.
            var serializer =
                new DataContractJsonSerializer(typeof(PipeResult));
            PipeResult result;
            try
            {
                result = (PipeResult)serializer.ReadObject(stream);
            }
            catch (SerializationException ex)
            {
                // Wraps deserialization failures so callers handle one exception type; the inner
                // message is kept in the text.
                throw new InvalidDataException(
                    "Pipe fit result is not valid JSON: " + ex.Message, ex);
            }

            if (result == null)
            {
                throw new InvalidDataException("Empty pipe fit result.");
            }
            // Ordinal and case-sensitive: "PipeFit" or a missing kind (null) is rejected.
            if (result.Kind != "pipeFit")
            {
                throw new InvalidDataException(
                    "Not a pipe fit result (kind '" + result.Kind + "').");
            }
            // Only version 1 is accepted; any other number, including 0 from a missing key, is
            // rejected.
            if (result.SchemaVersion != 1)
            {
                throw new InvalidDataException(
                    $"Pipe fit result schema v{result.SchemaVersion} is not " +
                    $"supported (expected v1). " +
                    $"Update the add-in or the engine.");
            }
            // Units are compared ignoring case, so "Meters" passes, while null fails because it
            // never equals "meters".
            if (!string.Equals(result.Units, "meters",
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    "Unsupported units '" + result.Units + "'.");
            }
            // Status is case-sensitive and must be exactly "ok" or "rejected"; null also fails.
            if (result.Status != "ok" && result.Status != "rejected")
            {
                throw new InvalidDataException(
                    "Unknown pipe fit status '" + result.Status + "'.");
            }
            // These defaults let callers enumerate Reasons, Diagnostics and Notes without null
            // checks.
            if (result.Reasons == null)
            {
                result.Reasons = new List<string>();
            }
            if (result.Diagnostics == null)
            {
                result.Diagnostics = new FitDiagnostics();
            }
            if (result.Diagnostics.Notes == null)
            {
                result.Diagnostics.Notes = new List<string>();
            }

            // Geometry is checked only when IsOk is true; a rejected result may leave Pipe null
            // without error.
            if (result.IsOk)
            {
                var fit = result.Pipe;
                if (fit == null)
                {
                    throw new InvalidDataException(
                        "Pipe fit result is ok but has no pipe.");
                }
                if (!IsPoint3(fit.Start) || !IsPoint3(fit.End))
                {
                    throw new InvalidDataException(
                        "Pipe start and end must be [x, y, z].");
                }
                // Written as !(r > 0) so NaN is rejected too, because every comparison with NaN is
                // false; for example NaN, 0 and -1 throw, and 0.05 passes. Infinity needs its own
                // check.
                if (!(fit.Radius > 0d) || double.IsInfinity(fit.Radius))
                {
                    throw new InvalidDataException(
                        "Pipe radius must be a positive number.");
                }
            }
            return result;
        }

        public static PipeResult ReadFitResultFromFile(string path)
        {
            // The using block closes the file even when validation throws.
            using (var stream = File.OpenRead(path))
            {
                return ReadFitResult(stream);
            }
        }

        public static PipeResult ParseFitResult(string json)
        {
            // The JSON text is encoded as UTF-8 bytes before it is deserialized.
            using (var stream =
                   new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return ReadFitResult(stream);
            }
        }

        /// <summary>
        /// Returns true only for an array of exactly three finite numbers: null, length 2 or 4, or
        /// any NaN or infinity gives false.
        /// </summary>
        private static bool IsPoint3(double[] p)
        {
            if (p == null || p.Length != 3)
            {
                return false;
            }
            foreach (double v in p)
            {
                if (double.IsNaN(v) || double.IsInfinity(v))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
