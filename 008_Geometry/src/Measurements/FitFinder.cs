using System;
using System.Collections.Generic;

namespace Measurements
{
    public static class FitFinder
    {
        private const double DefaultBiteFraction = 0.05;

        // How many times the increment may be halved when deriving a value.
        private const int MaxHalvings = 3;

        public static FitResult FitWithMarginPercent(System.Collections.Generic.IReadOnlyList<Size> sizes, double target, double tolerance, double marginPercent, double increment, bool derive)
        {
            // Margin is a percentage of the target and is only allowed to widen the tolerance: 2%
            // of 500 is 10, so a tolerance of 5 becomes 10. A negative margin counts as zero.
            double effectiveTolerance = System.Math.Max(tolerance, System.Math.Max(0.0, marginPercent) / 100.0 * target);
            return FitFinder.FitOrDerive(sizes, target, effectiveTolerance, increment, derive);
        }

        public static FitResult FitOrDerive(System.Collections.Generic.IReadOnlyList<Size> sizes, double target, double tolerance, double increment, bool derive)
        {
            // 1. Direct lookup: the nearest size, accepted within tolerance
            //    when deriving is allowed.
            Size nearest = SizeLookup.FindNearest(sizes, target);
            if (nearest != null)
            {
                // When derivation is off, the nearest size is returned whatever its distance.
                if (!derive || System.Math.Abs(nearest.Nominal() - target) <= tolerance)
                {
                    return new FitResult(nearest, false, nearest.Nominal() - target);
                }
            }

            // 2. Derivation: a value on the increment grid, halving the
            //    increment while a listed size lies too close to it.
            if (!derive)
            {
                // Only reached with no sizes and derivation off.
                return null;
            }

            double derived = double.NaN;
            // Tries the increment, then a half, a quarter and an eighth, matching MaxHalvings;
            // e.g. increment 8 tries 8, 4, 2 and 1.
            for (int halving = 0; halving <= 3; halving++)
            {
                double candidate = SizeLookup.RoundToIncrement(target, increment / (double)(1 << halving));
                // A listed size counts as too close when it lies within 1% of increment/8, judged
                // against its Value rather than its Nominal.
                if (!HasValueNear(sizes, candidate, increment / 8.0))
                {
                    derived = candidate;
                    break;
                }
            }

            // As a last resort the raw target is used when every grid value is taken.
            if (double.IsNaN(derived) && !HasValueNear(sizes, target, increment / 8.0))
            {
                derived = target;
            }

            if (double.IsNaN(derived))
            {
                // No free value: keep the direct one, or nothing if there is none.
                return nearest == null ? null : new FitResult(nearest, false, nearest.Nominal() - target);
            }

            // The bite taken from the matched size when one serves,
            // otherwise a default fraction.
            double bite = nearest != null && nearest.Nominal() > 0.0
                ? (nearest.Nominal() - nearest.Tolerance()) / (2.0 * nearest.Nominal())
                : DefaultBiteFraction;
            // The bite is capped at 0.45 and floored at 0. With a bite of 0.05, derived 100 gives
            // a tolerance of 90.
            double derivedTolerance = derived * (1.0 - 2.0 * System.Math.Max(0.0, System.Math.Min(0.45, bite)));
            return new FitResult(new Size(derived, derivedTolerance, derived), true, derived - target);
        }

        /// <summary>
        /// Expects a non-null list; a null one throws.
        /// </summary>
        private static bool HasValueNear(System.Collections.Generic.IReadOnlyList<Size> sizes, double value, double spacing)
        {
            foreach (Size size in sizes)
            {
                if (System.Math.Abs((size.Value() - value)) < 0.01 * spacing)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
