using System;
using System.Collections.Generic;
using Geometry;

namespace Measurements
{
    /// <summary>
    /// A slightly crooked measured line (a pipe or a piece of steel) gets a
    /// straight model line, checked two ways:
    ///
    ///   1. A line that runs along one of its neighbours follows it. Among the
    ///      neighbours that run about the same way (within the bend limit),
    ///      whose nearest end is within reach and whose axis both ends stay
    ///      close to, the closest one is followed: both ends are projected
    ///      onto that neighbour's axis.
    ///   2. Otherwise a line that goes nearly straight up or down is made
    ///      vertical about its midpoint, and a line that is nearly level gets
    ///      both ends at their mean height. A level line that runs nearly along
    ///      the model's X or Y axis is also turned onto it about its midpoint.
    ///
    /// When the straightening would move either end farther than the end-move
    /// limit, the line is kept as measured.
    /// </summary>
    public static class Straightener
    {
        public static RouteConnection Straighten(
            Vector3D start, Vector3D end, Vector3D modelDirection,
            IList<(Vector3D, Vector3D)> neighbours, RouteTolerances g)
        {
            var result = new RouteConnection { Start = start, End = end };

            var d = end - start;
            var length = d.Length();
            // A near-zero length has no direction to straighten along; the line is returned
            // unchanged but still gets a frame.
            if (length < 1e-9)
            {
                result.Label = "too short to straighten";
                return Finish(result, start, end, modelDirection);
            }

            var direction = d / length;
            var notes = new List<string>();

            // (0) A line that runs along a neighbour follows it.
            if (neighbours != null)
            {
                // The neighbour with the smallest axis offset wins; on a tie the earlier index
                // stays because the test is strict.
                var best = double.MaxValue;
                for (int i = 0; i < neighbours.Count; i++)
                {
                    var (n0, n1) = neighbours[i];
                    double nlen = (n1 - n0).Length();
                    // A degenerate neighbour has no axis to follow and would divide by zero.
                    if (nlen < 1e-9) continue;
                    var nd = (n1 - n0) / nlen;

                    // Both the same way along its own line, within the angle limit.
                    if (Vector3D.AngleBetween(direction, nd) * 180.0 / Math.PI > g.NeighbourAngleLimitDegrees) continue;

                    // The nearest pair of ends, and the farthest either end of the
                    // line stands off the neighbour's axis.
                    var neighbourReach = Math.Min(Math.Min((n0 - start).Length(), (n0 - end).Length()),
                                                  Math.Min((n1 - start).Length(), (n1 - end).Length()));
                    // The farther end decides, so a line touching the axis at one end but leaning
                    // away at the other is not taken.
                    double off = Math.Max(DevFromLine(start, n0, nd), DevFromLine(end, n0, nd));

                    // Too far off the axis or out of reach: not a continuation.
                    if (off > g.AxisOffsetLimit || neighbourReach > g.EndReachLimit) continue;

                    if (off < best)
                    {
                        best = off;
                        result.Index = i;
                    }
                }
                // This assumes RouteConnection.Index starts below zero when no neighbour was
                // chosen.
                if (result.Index >= 0)
                {
                    // Each end is set on the neighbour's axis at its own station.
                    var (n0, n1) = neighbours[result.Index];
                    var nd = (n1 - n0).Normalized();
                    // Projecting each end keeps its station along the axis, so the length shrinks
                    // only by the lateral offset.
                    var sS = n0 + nd * (start - n0).Dot(nd);
                    var sE = n0 + nd * (end - n0).Dot(nd);
                    // A followed neighbour skips the end-move check below, so AxisOffsetLimit
                    // alone bounds how far its ends move.
                    result.IsLocked = true;
                    result.Weight = best;
                    result.Label = $"follows neighbour {result.Index}: {best:0.###} off its axis at most";
                    return Finish(result, sS, sE, modelDirection);
                }
            }

            // (1) Vertical or level, checked only when no neighbour was followed.
            var A = start;
            var B = end;
            // The inclination is the angle above the horizontal, from 0 (level) to 90 (vertical);
            // the clamp keeps Asin in range when rounding gives |Z| slightly above 1.
            double inclination = Math.Asin(Math.Min(1.0, Math.Abs(direction.Z))) * 180.0 / Math.PI;
            // With a 2 degree limit, a line at 88.5 degrees is vertical and one at 1.5 degrees is
            // level; a limit of 45 or more would make the vertical test win for every line it
            // covers.
            if (90.0 - inclination < g.VerticalLevelLimitDegrees)
            {
                // Nearly vertical: both ends are put straight above each other
                // about the midpoint, keeping the length.
                var mid = (start + end) / 2.0;
                // The sign keeps the original up or down order of the ends, so Start stays the
                // lower end of a rising line.
                var half = length / 2.0 * Math.Sign(direction.Z == 0.0 ? 1.0 : direction.Z);
                A = new Vector3D(mid.X, mid.Y, mid.Z - half);
                B = new Vector3D(mid.X, mid.Y, mid.Z + half);
                result.IsBlocked = true;
                notes.Add($"vertical ({(90.0 - inclination):0.00} deg off)");
            }
            else if (inclination < g.VerticalLevelLimitDegrees)
            {
                // Nearly level: both ends are set to their mean height.
                var h = (start.Z + end.Z) / 2.0;
                A = new Vector3D(start.X, start.Y, h);
                B = new Vector3D(end.X, end.Y, h);
                result.IsFixed = true;
                notes.Add($"level ({inclination:0.00} deg slope, {Math.Abs(end.Z - start.Z):0.###} end to end)");
            }
            else
            {
                notes.Add($"kept sloping {inclination:0.00} deg");
            }

            // (2) A level line that runs nearly at 0, 90, 180 or 270 degrees is
            // turned onto that direction about its midpoint, keeping its length.
            if (result.IsFixed)
            {
                var ld = B - A;
                double angle = Math.Atan2(ld.Y, ld.X) * 180.0 / Math.PI;
                var rounded = Math.Round(angle / 90.0) * 90.0;
                // The lower bound skips a line already on the axis, so it is not marked as turned
                // for a change of nothing.
                if (Math.Abs(angle - rounded) < g.AxisTurnLimitDegrees
                    && Math.Abs(angle - rounded) > 1e-9)
                {
                    var mid = (A + B) / 2.0;
                    double halfLength = ld.Length() / 2.0;
                    double radians = rounded * Math.PI / 180.0;
                    var axis = new Vector3D(Math.Cos(radians), Math.Sin(radians), 0.0);
                    A = mid - axis * halfLength;
                    B = mid + axis * halfLength;
                    result.IsHidden = true;
                    // A rounded angle of 90 or -90 has |sin| of 1 and names Y; 0 or 180 names X.
                    notes.Add($"turned {(angle - rounded):0.00} deg onto the model's {(Math.Abs(Math.Sin(radians)) > 0.5 ? "Y" : "X")}");
                }
            }

            // The largest end move: above EndMoveLimit the straightening
            // is dropped and the line kept as measured.
            result.Weight = Math.Max(DevFromLine(start, A, (B - A).Normalized()),
                                     DevFromLine(end, A, (B - A).Normalized()));
            // The move is measured off the new line, not between old and new end points, so
            // sliding along the line is not counted.
            if (result.Weight > g.EndMoveLimit)
            {
                // All shape flags are cleared so a rejected line is not reported as vertical,
                // level or turned.
                result.IsFixed = result.IsBlocked = result.IsHidden = false;
                result.Label = $"kept as measured: straightening would move an end {result.Weight:0.###} (more than {g.EndMoveLimit:0.###})";
                result.Weight = 0.0;
                return Finish(result, start, end, modelDirection);
            }
            result.Label = string.Join(", ", notes);
            return Finish(result, A, B, modelDirection);
        }

        /// <summary>
        /// Sets the final ends and builds a right-handed frame: the line direction, Pivot and
        /// Target = direction × Pivot.
        /// </summary>
        static RouteConnection Finish(
            RouteConnection result, Vector3D a, Vector3D b, Vector3D modelDirection)
        {
            result.Start = a;
            result.End = b;
            // d is along the line, the pivot is kept as close to the model's
            // direction as the line allows, and the target completes the frame.
            Vector3D d;
            var line = b - a;
            d = line.Normalized();
            // For a near-vertical line, Z × d would be close to zero, so Pivot comes from the
            // model direction with its along-line part removed; a model direction parallel to the
            // line leaves no usable remainder.
            if (Math.Abs(d.Z) > 0.999)
            {
                line = modelDirection - d * modelDirection.Dot(d);
                result.Pivot = line.Normalized();
            }
            else
            {
                line = Vector3D.UnitZ;
                line = line.Cross(d);
                result.Pivot = line.Normalized();
                // The horizontal normal is flipped toward the model direction, so the frame does
                // not depend on which way the line was drawn.
                if (result.Pivot.Dot(modelDirection) < 0.0)
                {
                    result.Pivot = -result.Pivot;
                }
                // A model direction steeper than 45 degrees makes Pivot the in-plane normal d ×
                // Pivot, again turned toward the model direction.
                if (Math.Abs(modelDirection.Normalized().Z) > 0.7071)
                {
                    line = d.Cross(result.Pivot);
                    var q = line.Normalized();
                    result.Pivot = q.Dot(modelDirection) < 0.0 ? -q : q;
                }
            }
            line = d.Cross(result.Pivot);
            result.Target = line.Normalized();
            return result;
        }

        /// <summary>
        /// The distance of <paramref name="p"/> from the infinite line through
        /// <paramref name="a"/> along the unit vector <paramref name="axis"/>.
        /// </summary>
        static double DevFromLine(Vector3D p, Vector3D a, Vector3D axis)
        {
            var ap = p - a;
            return (ap - axis * ap.Dot(axis)).Length();
        }
    }
}
