/*
 * Converts an accepted pipe fit from meters into model units, and checks a fitted segment against
 * the two clicked points. ToMeasurement checks its input, then multiplies the ends, the radius and
 * the RMS by one scale factor, while point counts pass through unscaled. ComputeEndpointCheck
 * works on points already in model units and packs its distances into an EndpointCheck.
 */
using System;
using TormeTia.Core.Fitting;
using Geometry;

namespace Measurements
{
    /// <summary>
    /// Converts the result of the fit from meters to model units.
    /// </summary>
    public static class UnitConverter
    {
        /// <param name="unitsPerMeter">100 para centímetros.</param>
        public static PipeFitResult ToMeasurement(PipeResult result, double unitsPerMeter)
        {
            // The caller must pass a non-null result whose status is ok and which carries a pipe,
            // plus a positive scale; otherwise this throws instead of returning a result.
            if (result == null) throw new ArgumentNullException("result");
            if (!result.IsOk || result.Pipe == null)
                throw new InvalidOperationException("A rejected pipe fit has no pipe to convert.");
            // Written as a negated comparison so NaN is rejected too, along with zero and negative
            // scales.
            if (!(unitsPerMeter > 0)) throw new ArgumentOutOfRangeException("unitsPerMeter");

            var tube = result.Pipe;
            // A missing diagnostics block is replaced by a new FitDiagnostics, so the reads below
            // need no null checks.
            var diagnostics = result.Diagnostics ?? new FitDiagnostics();
            int inliers = diagnostics.InlierCount.GetValueOrDefault();
            // The remaining count uses the first value present: CandidatePointCount, then
            // AfterOutlierCount, then the inlier count, which is itself 0 when absent.
            int remaining = diagnostics.CandidatePointCount ?? diagnostics.AfterOutlierCount ?? inliers;

            return new PipeFitResult(
                ToVector3(tube.Start, unitsPerMeter),
                ToVector3(tube.End, unitsPerMeter),
                tube.Radius * unitsPerMeter,
                diagnostics.Rms.GetValueOrDefault() * unitsPerMeter,
                inliers,
                remaining,
                AxisSnap.Off);
        }

        public static Vector3D ToVector3(double[] value, double unitsPerMeter)
        {
            if (value == null || value.Length != 3)
                throw new ArgumentException("Expected [x, y, z].", "meters");
            return new Vector3D(value[0] * unitsPerMeter, value[1] * unitsPerMeter, value[2] * unitsPerMeter);
        }

        /// <summary>
        /// Compares the ends of the fitted segment with the two clicks, in either
        /// order, and the segment length with the distance between the clicks.
        /// </summary>
        public static EndpointCheck ComputeEndpointCheck(Vector3D clickA, Vector3D clickB, Vector3D segmentStart, Vector3D segmentEnd, double tolerance)
        {
            // Each pairing is scored by its worse end. For clicks A(0,0,0) and B(10,0,0) and a
            // segment running from (10,0,0.1) to (0,0,0), the direct pairing gives about 10 and
            // the swapped pairing gives 0.1.
            double direct = Math.Max((segmentStart - clickA).Length(), (segmentEnd - clickB).Length());
            double swapped = Math.Max((segmentStart - clickB).Length(), (segmentEnd - clickA).Length());
            // The smaller of the two scores is kept, so a segment fitted in reverse is not
            // penalised. The length difference is positive when the segment is longer than the
            // span between the clicks.
            return new EndpointCheck(
                Math.Min(direct, swapped),
                (segmentEnd - segmentStart).Length() - (clickB - clickA).Length(),
                tolerance);
        }
    }

    /// <summary>
    /// Holds the result of ComputeEndpointCheck and cannot be changed after construction.
    /// IsWithinTolerance compares only the end distance with the tolerance, inclusively, so the
    /// length difference is there only to be reported.
    /// </summary>
    public sealed class EndpointCheck
    {
        private readonly double EndDistance;
        private readonly double Difference;
        private readonly double ToleranceValue;

        public EndpointCheck(double minEndDistance, double lengthDifference, double tolerance)
        {
            EndDistance = minEndDistance;
            Difference = lengthDifference;
            ToleranceValue = tolerance;
        }

        public double MinEndDistance { get { return EndDistance; } }
        public double LengthDifference { get { return Difference; } }
        public double Tolerance { get { return ToleranceValue; } }
        /// <summary>The segment ends lie within the tolerance of the clicks.</summary>
        public bool IsWithinTolerance { get { return this.MinEndDistance <= this.Tolerance; } }
    }
}
