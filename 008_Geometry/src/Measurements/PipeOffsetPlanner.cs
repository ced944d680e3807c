using System;
using System.Collections.Generic;
using Geometry;

namespace Measurements
{
    /// <summary>One picked segment, reduced to what the planner needs of it.</summary>
    public sealed class PipeRun
    {
        public Vector3D Start, End;
        public double Diameter;
        public double Width;
        public double Height;

        /// <summary>The direction of travel from <see cref="Start"/> to <see cref="End"/>.</summary>
        public Vector3D Direction => (End - Start).Normalized();

        public double Length => (End - Start).Length();

        /// <summary>Half of the section's extent, measured across <paramref name="direction"/>.</summary>
        public double DistanceTo(Vector3D direction)
        {
            var round = this.IsRound;
            // A round section reaches half its diameter in every direction.
            if (round) return Diameter / 2;
            var axis = Direction;
            // The up vector is projected off the axis and normalised, so it must not be parallel
            // to the run.
            var across = (this.UpVector - axis * this.UpVector.Dot(axis)).Normalized();
            var depth = axis.Cross(across);
            var stride = (direction - axis * direction.Dot(axis)).Normalized();
            // Half of the rectangle's extent along stride; for example, stride along across with
            // Width 0.4 gives 0.2.
            return Math.Abs(stride.Dot(across)) * Width / 2 + Math.Abs(stride.Dot(depth)) * Height / 2;
        }

        /// <summary>Whether or not the segment is round.</summary>
        public bool IsRound = true;
        /// <summary>
        /// UnitX is the default; a run along X has to set another up vector.
        /// </summary>
        public Vector3D UpVector = Vector3D.UnitX();
    }

    /// <summary>One candidate connection, together with whether it can be built.</summary>
    public sealed class RuleCheck
    {
        public ResultStatus Kind;
        public Vector3D Position, Anchor, Tip;
        public double Distance, Offset, SlopeAngle;
        public override string ToString() =>
            Kind.ToString() + (IsSatisfied ? "" : " (not possible: " + Reason + ")") + (IsSatisfied && Reason != "" ? " (" + Reason + ")" : "");
        /// <summary>Whether the connection can be built.</summary>
        public bool IsSatisfied = true;
        /// <summary>Why it can't, if it can't.</summary>
        public string Reason = "";
    }

    /// <summary>The candidate connections for one junction, best first.</summary>
    public sealed class TeeLayout
    {
        public string Message;

        /// <summary>How far the branch's axis lies off the main run's axis.</summary>
        public double Gap;

        /// <summary>Unit, from the main run towards the branch.</summary>
        public Vector3D BranchDirection;

        /// <summary>The angle between the two axes, and where along the main run the branch meets it.</summary>
        public double Angle, RelativePosition;
        public List<RuleCheck> Checks = new List<RuleCheck>();

        /// <summary>Whether the kept part of the branch lies before the point where it meets the main run.</summary>
        public bool BranchIsBefore;
    }

    /// <summary>The limits a junction's candidates are tested against.</summary>
    public sealed class TeeTolerances
    {
        /// <summary>The distance below which two axes are taken to meet.</summary>
        public double SnapDistance = 0.05;

        /// <summary>The margin the branch must keep inside the main run's face.</summary>
        public double FaceTolerance = 0.01;

        /// <summary>The shortest length kept on either side of a junction.</summary>
        public double MinimumLength = 0.15;

        public double RiserFactor = 1;

        public double ClearanceFactor = 1;
    }

    /// <summary>Works out how a branch can join a main run.</summary>
    public static class TeeSolver
    {
        /// <summary>How two runs meet.</summary>
        public static TeeLayout SolveTee(PipeRun main, PipeRun branch, Vector3D? pick, TeeTolerances tolerances)
        {
            var result = new TeeLayout();

            var axisA = main.Direction; var axisB = branch.Direction;
            result.Angle = Vector3D.AngleBetween(axisA, axisB);
            // Parallel runs are not given any checks, only a message.
            if (result.Angle < CornerTrimmer.DegreesToRadians || result.Angle > Math.PI - CornerTrimmer.DegreesToRadians)
            {
                result.Message = "The branch is parallel to the main run: no junction (use an offset with two elbows).";
                return result;
            }

            // The two axes come closest where the common perpendicular crosses both.
            var gap = main.Start - branch.Start;
            var cos = axisA.Dot(axisB);
            var onA = axisA.Dot(gap);
            var onB = axisB.Dot(gap);
            var denominator = 1 - cos * cos;
            var t = (cos * onB - onA) / denominator;
            var u = (onB - cos * onA) / denominator;
            var meets = main.Start + axisA * t;
            var ends = branch.Start + axisB * u;
            var offset = ends - meets;
            result.Gap = offset.Length();
            // When the axes actually cross, the gap is zero, so the common normal of the two axes
            // stands in as the direction.
            result.BranchDirection = result.Gap > 1e-9 ? offset / result.Gap : axisA.Cross(axisB).Normalized();

            // How far along the main run the branch is taken off, measured from the run's start.
            result.RelativePosition = t / main.Length;
            // Junctions within MinimumLength of either end of the main run are refused, so each
            // side keeps at least that much.
            if (t < tolerances.MinimumLength || t > main.Length - tolerances.MinimumLength)
            {
                result.Message = "The branch meets the main run beyond (or at) its end: that is an elbow, not a tee.";
                return result;
            }

            // The part of the branch that is kept: the picked side, or else the end farther from the main run.
            var keptAt = pick.HasValue
                ? (pick.Value - branch.Start).Dot(axisB)
                : Math.Abs(u) > Math.Abs(u - branch.Length) ? 0 : branch.Length;
            // keptAt and u are both measured along the branch from branch.Start, so they compare
            // directly.
            result.BranchIsBefore = keptAt < u;
            var kept = result.BranchIsBefore ? branch.Start : branch.End;

            var keptPart = ends - kept;
            var toward = keptPart.Normalized();
            if (keptPart.Length() < tolerances.MinimumLength)
            {
                result.Message = "The branch's kept part would be too short: click the part to keep, away from the main run.";
                return result;
            }
            var branchHalf = branch.DistanceTo(result.BranchDirection);
            var branchSize = branch.IsRound ? branch.Diameter / 2 : Math.Max(branch.Width, branch.Height) / 2;

            result.Checks.Add(new RuleCheck
            {
                Kind = ResultStatus.Unspecified,
                IsSatisfied = result.Gap <= tolerances.SnapDistance,
                Reason = result.Gap <= tolerances.SnapDistance
                    ? ""
                    : $"{result.Gap:0.###} off the main axis, more than the snap distance {tolerances.SnapDistance:0.###}",
                Position = meets, Anchor = meets, Offset = result.Gap
            });

            var mainHalf = main.DistanceTo(result.BranchDirection);
            // The branch fits only if its edge, pushed off-centre by the gap, stays FaceTolerance
            // inside the main run's half-size.
            var laid = result.Gap + branchHalf <= mainHalf - tolerances.FaceTolerance;

            // How deep into the main run the branch's axis reaches before it meets the wall.
            var depth = main.IsRound
                ? Math.Sqrt(Math.Max(0, main.Diameter * main.Diameter / 4 - result.Gap * result.Gap))
                : main.DistanceTo(toward);
            var tap = ends - toward * depth;

            result.Checks.Add(new RuleCheck
            {
                Kind = ResultStatus.Primary,
                IsSatisfied = laid && Math.Abs(result.Angle - Math.PI / 2) < Math.PI / 6,
                Reason = !laid
                    ? $"the branch ({branchHalf:0.###} half-size) {result.Gap:0.###} off-centre does not land on the main's face ({mainHalf:0.###} half-size)"
                    : Math.Abs(result.Angle - Math.PI / 2) >= Math.PI / 6
                        ? "the branch arrives too slanted for a tap"
                        : "",
                Position = tap,
                Anchor = tap,
            });

            var teeLength = mainHalf + tolerances.ClearanceFactor * branchSize;
            var elbowLength = tolerances.RiserFactor * 2 * branchSize;
            // A riser fits only when the axes are at least one tee plus one elbow apart.
            var fits = result.Gap >= teeLength + elbowLength;

            result.Checks.Add(new RuleCheck
            {
                Kind = ResultStatus.Secondary,
                IsSatisfied = fits,
                Reason = fits
                    ? ""
                    : $"a riser needs {teeLength + elbowLength:0.###} between the axes (tee {teeLength:0.###} + elbow {elbowLength:0.###}), there is {result.Gap:0.###}",
                Position = meets,
                Tip = ends,
                Distance = result.Gap,
                Anchor = ends
            });

            // How far the branch would have to change slope to reach the main run's axis.
            var raise = Vector3D.AngleBetween(ends - kept, meets - kept);
            result.Checks.Add(new RuleCheck
            {
                Kind = ResultStatus.Tertiary,
                IsSatisfied = true,
                Reason = raise > 0.5 * CornerTrimmer.DegreesToRadians ? $"the branch changes slope by {raise * 180 / Math.PI:0.0} deg" : "",
                Position = meets, Anchor = meets, SlopeAngle = raise
            });

            // Satisfied checks come first, then the checks are ordered by Kind.
            result.Checks.Sort(delegate(RuleCheck first, RuleCheck second)
            {
                if (first.IsSatisfied != second.IsSatisfied) return first.IsSatisfied ? -1 : 1;
                return first.Kind.CompareTo(second.Kind);
            });
            return result;
        }
    }

    /// <summary>How two run ends can be joined, or why they cannot.</summary>
    public sealed class ElbowResult
    {
        /// <summary>The kind of connection found.</summary>
        public FitOutcome Result = FitOutcome.Cone;

        /// <summary>Why it does not fit, when it does not; <c>null</c> when it does.</summary>
        public string Message;

        /// <summary>The distance between the two ends.</summary>
        public double EndDistance;

        /// <summary>How far apart the two axes pass.</summary>
        public double Gap;

        /// <summary>The angle the connection turns through.</summary>
        public double Angle;

        public Vector3D FirstPoint, SecondPoint;
        public override string ToString() => Result.ToString() + (Message != null ? ": " + Message : "");
    }

    /// <summary>Plans the elbow or offset that joins two run ends.</summary>
    public static class ElbowSolver
    {
        /// <summary>The arrangement of two runs.</summary>
        public static ElbowResult SolveElbow(Vector3D firstEnd, Vector3D firstDirection, Vector3D secondEnd, Vector3D secondDirection, double snapDistance, double offsetAngle, double minimumLeg)
        {
            var result = new ElbowResult();
            var backB = firstDirection.Normalized();
            var backC = secondDirection.Normalized();
            var delta = secondEnd - firstEnd;
            result.EndDistance = delta.Length();

            var cos = backB.Dot(-backC);
            // The first direction and the negated second are within one degree of each other, so
            // the ends face each other.
            if (cos > Math.Cos(CornerTrimmer.DegreesToRadians))
            {
                // The ends face each other: the axes are parallel, possibly with an offset between them.
                var along = delta.Dot(backB);
                var gap = delta - backB * along;
                result.Gap = gap.Length();
                if (along <= 0)
                {
                    result.Message = "The ends point away from each other (they overlap): shorten one first.";
                    return result;
                }
                if (result.Gap <= snapDistance)
                {
                    result.Result = FitOutcome.None;
                    return result;
                }

                var angle = offsetAngle;
                // The slanted leg covers Gap / tan(angle) along the axis, plus minimumLeg before
                // and after; for example, a gap of 0.2 at 45 degrees needs 0.2 + 2·minimumLeg.
                var run = result.Gap / Math.Tan(angle) + 2 * minimumLeg;
                result.Result = FitOutcome.Cylinder;
                result.Angle = angle;
                if (along < run)
                {
                    result.Message =
                        $"Too little room for an offset of {result.Gap:0.###} at {angle * 180 / Math.PI:0} deg: needs {run:0.###} along the axis, there is {along:0.###}.";
                    return result;
                }

                // What is left along the axis, beyond the slanted part, is split evenly between
                // the two ends.
                var back = (along - result.Gap / Math.Tan(angle)) / 2;
                result.FirstPoint = firstEnd + backB * back;
                result.SecondPoint = secondEnd + backC * back;
                return result;
            }

            // Both ends point the same way, so their axes are parallel and never meet.
            if (cos < -Math.Cos(CornerTrimmer.DegreesToRadians))
            {
                result.Message = "Both ends point the same way: join them with two elbows by hand (a U).";
                return result;
            }

            var backA = firstEnd - secondEnd;

            // The points where the common perpendicular crosses both axes.
            var s = backB.Dot(backC);
            var s2 = backB.Dot(backA);
            var s3 = backC.Dot(backA);
            var s4 = 1 - s * s;
            var t = (s * s3 - s2) / s4;
            var u = (s3 - s * s2) / s4;
            var meets = firstEnd + backB * t;
            var ends = secondEnd + backC * u;
            // A negative t or u means the meeting point lies behind that end.
            if (t < 0 || u < 0)
            {
                result.Message = "The axes meet behind an end: extend or trim the runs first (Trim MEP).";
                return result;
            }

            result.Gap = (ends - meets).Length();
            if (result.Gap <= snapDistance)
            {
                result.Result = FitOutcome.Plane;
                // Within snap distance the axes are treated as meeting, at the midpoint of the two
                // closest points.
                result.FirstPoint = (meets + ends) / 2;
                result.Angle = Math.Acos(Math.Max(-1, Math.Min(1, backB.Dot(-backC))));
                return result;
            }

            result.Result = FitOutcome.Sphere;

            // The axes pass each other: the connection bridges them along the common perpendicular.
            result.FirstPoint = meets;
            result.SecondPoint = ends;
            // Bridging along the common perpendicular makes the connection turn through a right
            // angle.
            result.Angle = Math.PI / 2;
            if (t < minimumLeg || u < minimumLeg)
            {
                // The message is set, but the points and kind are still returned.
                result.Message = "Too little room in front of an end for the elbow.";
            }

            return result;
        }
    }

    /// <summary>
    /// Finds the principal axes of a set of points from their covariance, longest spread first.
    /// </summary>
    public static class AxisAnalyzer
    {
        public static AxisFrame Analyze(IReadOnlyList<Vector3D> points)
        {
            var centroid = Vector3D.Centroid(points);
            var matrix = new double[3, 3];
            foreach (var vertex in points)
            {
                var p = vertex - centroid;
                matrix[0, 0] += p.X * p.X;
                matrix[0, 1] += p.X * p.Y;
                matrix[0, 2] += p.X * p.Z;
                matrix[1, 1] += p.Y * p.Y;
                matrix[1, 2] += p.Y * p.Z;
                matrix[2, 2] += p.Z * p.Z;
            }

            // An empty list gives zero covariance instead of dividing by zero.
            int count = Math.Max(1, points.Count);
            matrix[0, 0] /= count;
            matrix[0, 1] /= count;
            matrix[0, 2] /= count;
            matrix[1, 1] /= count;
            matrix[1, 2] /= count;
            matrix[2, 2] /= count;
            // Only the upper triangle is accumulated; it is mirrored here so that Diagonalize sees
            // a symmetric matrix.
            matrix[1, 0] = matrix[0, 1];
            matrix[2, 0] = matrix[0, 2];
            matrix[2, 1] = matrix[1, 2];

            MatrixSolver.Diagonalize(matrix, out var diagonal, out var vectors);

            // Eigenvalues are sorted descending, so the largest spread comes first.
            var order = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.OrderByDescending(System.Linq.Enumerable.Range(0, 3), r => diagonal[r]));
            var axes = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(order, r => new Vector3D(vectors[0, r], vectors[1, r], vectors[2, r]).Normalized()));
            // Each length is an eigenvalue of the covariance (a variance), not a distance.
            var stride = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(order, r => diagonal[r]));
            return new AxisFrame(centroid, axes, stride);
        }
    }

    /// <summary>A centre, its principal axes and the spread along each.</summary>
    public sealed class AxisFrame
    {
        private readonly Vector3D origin;
        public Vector3D Origin => origin;
        private readonly Vector3D[] axes;
        public Vector3D[] Axes => axes;
        private readonly double[] lengths;
        public double[] Lengths => lengths;

        public AxisFrame(
            Vector3D origin, Vector3D[] axes, double[] lengths)
        {
            this.origin = origin;
            this.axes = axes;
            this.lengths = lengths;
        }
    }

    /// <summary>The limits used when routing between run ends.</summary>
    public sealed class RouteTolerances
    {
        public double VerticalLevelLimitDegrees = 2;

        public double AxisTurnLimitDegrees = 1, NeighbourAngleLimitDegrees = 1;

        public double AxisOffsetLimit = 0.05;

        public double EndReachLimit = 3, EndMoveLimit = 0.05;
    }

    /// <summary>One connection between runs, with its points and flags.</summary>
    public sealed class RouteConnection
    {
        public Vector3D Start, End, Pivot;

        public Vector3D Target;

        public bool IsFixed;

        public bool IsBlocked;

        public bool IsHidden;

        public bool IsLocked;

        public double Weight;

        /// <summary>Whether any of the flags is set.</summary>
        public bool HasAnyFlag => IsFixed || IsBlocked || IsHidden || IsLocked;

        public int Index = -1;
        public string Label = "";
    }
}
