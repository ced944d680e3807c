/*
 * Matches a number against a list of sizes or an even grid.
 */
using System;
using System.Collections.Generic;

namespace Measurements
{
    public static class SizeLookup
    {
        // The size whose nominal value lies nearest to the given value.
        public static Size FindNearest(System.Collections.Generic.IEnumerable<Size> sizes, double value)
        {
            // Strict less-than keeps the first of equally near sizes; an empty list leaves the
            // result null.
            Size best = null;
            double bestDistance = double.MaxValue;
            foreach (Size size in sizes)
            {
                double distance = System.Math.Abs(size.Nominal() - value);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = size;
                }
            }

            return best;
        }

        /// <summary>
        /// Midpoints go to an even multiple: 47 with increment 5 gives 45, 52.5 gives 50; a zero or
        /// negative increment returns the value unchanged.
        /// </summary>
        public static double RoundToIncrement(double value, double increment) => !(increment <= 0.0) ? System.Math.Round(value / increment) * increment : value;
    }
}
