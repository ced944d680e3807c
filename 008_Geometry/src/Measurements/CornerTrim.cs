using System;
using TormeTia.Core.Geometry;
using Geometry;

namespace Measurements
{
    /// <summary>Trims two runs back to the corner where their axes meet.</summary>
    public static class CornerTrimmer
    {
        /// <summary>
        /// One degree in radians; two axes closer than this are treated as parallel and rejected
        /// before the corner is solved.
        /// </summary>
        public const double DegreesToRadians = 0.017453292519943295;

        public static TrimResult TrimCorner(
            Vector3D firstStart, Vector3D firstEnd, Vector3D? firstPick,
            Vector3D secondStart, Vector3D secondEnd, Vector3D? secondPick,
            double minimumLength)
        {
            var first = firstEnd - firstStart;
            var second = secondEnd - secondStart;
            double firstLength = first.Length();
            double secondLength = second.Length();
            var firstDirection = first / firstLength;
            var secondDirection = second / secondLength;
            double angle = Vector3D.AngleBetween(firstDirection, secondDirection);
            // Within one degree of parallel, in either direction, the closest-point solution divides
            // by almost zero, so near-parallel runs are reported as an overlap with only the angle filled in.
            if (angle < DegreesToRadians || angle > Math.PI - DegreesToRadians)
                return TrimResult.FromAngle(CornerTrimProblem.Overlap, angle);

            // The two axes come closest where their common perpendicular crosses both.
            var offset = firstStart - secondStart;
            double cos = firstDirection.Dot(secondDirection);
            double alongFirst = firstDirection.Dot(offset);
            double alongSecond = secondDirection.Dot(offset);
            // This equals the squared sine of the angle, which the one-degree check above keeps
            // away from zero.
            double denominator = 1 - cos * cos;
            // Distance from firstStart along the first axis to its closest point; it can be
            // negative or pass firstLength when the corner lies outside the run.
            double firstAt = (cos * alongSecond - alongFirst) / denominator;
            double secondAt = (alongSecond - cos * alongFirst) / denominator;
            var corner = firstStart + firstAt * firstDirection;
            var secondCorner = secondStart + secondAt * secondDirection;

            // Which end of each run survives depends on where the corner falls and on the pick, so
            // this must run before the from/to points are chosen.
            bool keepFirstStart = KeepsStartSide(firstStart, firstDirection, firstLength, firstAt, firstPick);
            bool keepSecondStart = KeepsStartSide(secondStart, secondDirection, secondLength, secondAt, secondPick);
            var firstFar = keepFirstStart ? firstStart : firstEnd;
            var secondFar = keepSecondStart ? secondStart : secondEnd;
            var firstFrom = keepFirstStart ? firstStart : corner;
            var firstTo = keepFirstStart ? corner : firstEnd;
            var secondFrom = keepSecondStart ? secondStart : corner;
            var secondTo = keepSecondStart ? corner : secondEnd;
            // Angles measured from the far kept ends; if either vector collapses to zero length,
            // AngleOrZero returns 0.
            double clearanceFirst = AngleOrZero(secondCorner - secondFar, corner - secondFar);
            double clearanceSecond = AngleOrZero(corner - firstFar, secondFar - corner);

            // The smallest turn that any other choice of kept sides would give.
            double? minimumGap = null;
            // Only a corner lying at least minimumLength inside a run offers both sides; otherwise
            // the current choice is the only option.
            foreach (bool firstOption in SideOptions(keepFirstStart, firstAt, firstLength, minimumLength))
            {
                foreach (bool secondOption in SideOptions(keepSecondStart, secondAt, secondLength, minimumLength))
                {
                    // The current pair is skipped, so minimumGap stays null when neither run can
                    // switch sides.
                    if (firstOption != keepFirstStart || secondOption != keepSecondStart)
                    {
                        double alternative = AngleOrZero(
                            corner - (firstOption ? firstStart : firstEnd),
                            (secondOption ? secondStart : secondEnd) - corner);
                        if (!minimumGap.HasValue || alternative < minimumGap.Value)
                            minimumGap = alternative;
                    }
                }
            }

            var result = new TrimResult(
                CornerTrimProblem.NoProblem, corner, firstFrom, firstTo, keepFirstStart,
                secondFrom, secondTo, keepSecondStart, (corner - secondCorner).Length(),
                clearanceFirst, clearanceSecond, angle, minimumGap);
            // Center is set after construction because the constructor takes no slot for it;
            // WithProblem copies it over.
            result.Center = secondCorner;
            // A kept part shorter than minimumLength still returns the full geometry, just flagged
            // as a gap.
            if ((firstTo - firstFrom).Length() < minimumLength || (secondTo - secondFrom).Length() < minimumLength)
                return result.WithProblem(CornerTrimProblem.Gap);
            return result;
        }

        /// <summary>
        /// Trims the corner after shifting the second run so that its axis crosses the first one;
        /// the shift used is returned as <see cref="TrimResult.Corner"/>.
        /// </summary>
        public static TrimResult TrimCornerOffset(
            Vector3D firstStart, Vector3D firstEnd, Vector3D? firstPick,
            Vector3D secondStart, Vector3D secondEnd, Vector3D? secondPick,
            double minimumLength)
        {
            var trimmed = TrimCorner(firstStart, firstEnd, firstPick, secondStart, secondEnd, secondPick, minimumLength);
            if (trimmed.Problem == CornerTrimProblem.Overlap)
                return trimmed;

            // FirstStart holds the corner on the first axis and Center the closest point on the
            // second, so adding this shift makes the second axis cross the first.
            var shift = trimmed.FirstStart - trimmed.Center;
            // The pick moves with the run so that it still selects the same side; a null pick
            // stays null.
            var result = TrimCorner(
                firstStart, firstEnd, firstPick,
                secondStart + shift, secondEnd + shift, secondPick + shift,
                minimumLength);
            result.Corner = shift;
            return result;
        }

        /// <summary>
        /// Whether <paramref name="other"/> lies, within <paramref name="tolerance"/> along the
        /// segment, at the same place as <paramref name="point"/>, which itself must lie at least
        /// <paramref name="margin"/> inside both ends.
        /// </summary>
        public static bool HitsSegment(Vector3D start, Vector3D end, Vector3D point, Vector3D? other, double tolerance, double margin)
        {
            if (!other.HasValue)
                return false;

            var segment = end - start;
            double length = segment.Length();
            var direction = segment / length;
            double along = (point - start).Dot(direction);
            // A point closer than margin to either end never counts as a hit, whatever other is.
            if (along < margin || along > length - margin)
                return false;

            return Math.Abs((other.Value - start).Dot(direction) - along) <= tolerance;
        }

        private static bool[] SideOptions(bool current, double at, double length, double minimumLength)
        {
            // Written as a negated range so that a NaN position also falls back to the single
            // current option.
            if (!(at >= minimumLength && at <= length - minimumLength))
                return new[] { current };
            return new[] { true, false };
        }

        private static bool KeepsStartSide(Vector3D start, Vector3D direction, double length, double at, Vector3D? pick)
        {
            // A corner at or before the start keeps the end side; one at or past the end keeps the
            // start side; a pick matters only in between.
            if (at <= 0)
                return false;
            if (at >= length)
                return true;
            if (pick.HasValue)
                return (pick.Value - start).Dot(direction) < at;
            // Without a pick, the longer side is kept; an exact tie keeps the start.
            return at >= length - at;
        }

        private static double AngleOrZero(Vector3D first, Vector3D second)
        {
            double firstLength = first.Length();
            double secondLength = second.Length();
            if (firstLength < 1e-12 || secondLength < 1e-12)
                return 0;
            // The cosine is clamped to [-1, 1] because rounding can push it just outside, where
            // Acos returns NaN.
            return Math.Acos(Math.Max(-1, Math.Min(1, first.Dot(second) / (firstLength * secondLength))));
        }
    }

    /// <summary>The outcome of <see cref="CornerTrimmer.TrimCorner"/>.</summary>
    public sealed class TrimResult
    {
        internal TrimResult(
            CornerTrimProblem problem, Vector3D firstStart, Vector3D firstEnd, Vector3D secondStart,
            bool firstOnSegment, Vector3D secondEnd, Vector3D secondFinish, bool secondOnSegment,
            double centerOffset, double clearanceFirst, double clearanceSecond, double angle, double? minimumGap)
        {
            MinimumGap = minimumGap;
            Problem = problem;
            FirstStart = firstStart;
            FirstEnd = firstEnd;
            SecondStart = secondStart;
            FirstOnSegment = firstOnSegment;
            SecondEnd = secondEnd;
            SecondFinish = secondFinish;
            SecondOnSegment = secondOnSegment;
            CenterOffset = centerOffset;
            ClearanceFirst = clearanceFirst;
            ClearanceSecond = clearanceSecond;
            Angle = angle;
        }

        internal static TrimResult FromAngle(CornerTrimProblem problem, double angle)
            => new TrimResult(problem, default, default, default, true, default, default, true, 0, 0, 0, angle, null);

        internal TrimResult WithProblem(CornerTrimProblem problem)
        {
            var copy = new TrimResult(problem, FirstStart, FirstEnd, SecondStart, FirstOnSegment, SecondEnd, SecondFinish,
                SecondOnSegment, CenterOffset, ClearanceFirst, ClearanceSecond, Angle, MinimumGap);

            copy.Center = Center;
            copy.Corner = Corner;

            return copy;
        }

        public Vector3D Corner { get; internal set; }

        /// <summary>The point on the second axis closest to the first one.</summary>
        public Vector3D Center { get; internal set; }

        public CornerTrimProblem Problem { get; }

        /// <summary>Whether the corner was trimmed without a problem.</summary>
        public bool IsValid => Problem == CornerTrimProblem.NoProblem;

        /// <summary>The point on the first axis closest to the second one.</summary>
        public Vector3D FirstStart { get; }
        public Vector3D FirstEnd { get; }
        public Vector3D SecondStart { get; }
        public bool FirstOnSegment { get; }
        public Vector3D SecondEnd { get; }
        public Vector3D SecondFinish { get; }
        public bool SecondOnSegment { get; }

        /// <summary>How far apart the two axes pass.</summary>
        public double CenterOffset { get; }
        public double ClearanceFirst { get; }
        public double ClearanceSecond { get; }

        /// <summary>The smallest turn that another choice of kept sides would give, if there is one.</summary>
        public double? MinimumGap { get; }

        /// <summary>The angle between the two axes.</summary>
        public double Angle { get; }
    }
}
