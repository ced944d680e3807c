/*
 * Snaps a target to the nearest positive candidate when within tolerance, otherwise to a grid of
 * increments; SnapResult records the chosen value, whether a candidate won, and the original
 * target.
 */
using System;
using System.Collections.Generic;

namespace Measurements
{
    public sealed class SnapResult
    {
        private readonly double value;

        // True when a candidate value was chosen (within tolerance of the target).
        private readonly bool snapped;

        private readonly double origin;

        public SnapResult(double value, bool snapped, double origin)
        {
            this.value = value;
            this.snapped = snapped;
            this.origin = origin;
        }

        public double Value() => this.value;

        public bool Snapped() => this.snapped;

        public double Origin() => this.origin;
    }

    public static class SnapCalculator
    {
        public static SnapResult Snap(double target, IEnumerable<double> candidates, double tolerance, double increment)
        {
            double best = double.NaN;
            double bestDistance = double.MaxValue;
            // A null candidate list acts as empty, leaving the grid branch to decide.
            if (candidates != null)
            {
                foreach (double candidate in candidates)
                {
                    double distance = Math.Abs((candidate - target));
                    // Zero and negative candidates are skipped, and strict less-than keeps the
                    // first of equally near ones.
                    if (candidate > 0.0 && distance < bestDistance)
                    {
                        best = candidate;
                        bestDistance = distance;
                    }
                }
            }

            // The tolerance test is inclusive. The grid result is at least one increment: target 7
            // with increment 5 gives 5, and target 2 also gives 5, since 0 is raised.
            return !double.IsNaN(best) && bestDistance <= tolerance
                ? new SnapResult(best, true, target)
                : new SnapResult(increment > 0.0 ? Math.Max(increment, Math.Round(target / increment) * increment) : target, false, target);
        }
    }
}
