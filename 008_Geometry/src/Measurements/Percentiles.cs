using System;
using System.Linq;

namespace Measurements
{
    public static class Percentiles
    {
        /// <summary>
        /// Percentile via linear interpolation (0–100) with an array
        /// that is already sorted.
        /// </summary>
        /// <param name="sorted">The array to read (sorted ascending).</param>
        /// <param name="position">The required percentile (0 to 100).</param>
        /// <returns>The value at that percentile, by linear interpolation.</returns>
        public static double Percentile(double[] sorted, double position)
        {
            if (sorted == null || sorted.Length == 0)
                throw new ArgumentException("Array is empty.", nameof(sorted));
            if (sorted.Length == 1)
                return sorted[0];

            // The position is clamped to 0–100 and mapped onto the index range; for 5 values at
            // 30, pos = 1.2, giving 0.8·s[1] + 0.2·s[2].
            double pos = Math.Max(0.0, Math.Min(100.0, position)) / 100.0 * (sorted.Length - 1);

            int lo = (int)Math.Floor(pos);
            // At 100, lo is the last index and the clamp keeps hi in range with weight 0.
            int hi = Math.Min(lo + 1, sorted.Length - 1);
            double weight = pos - lo;

            return sorted[lo] * (1.0 - weight) + sorted[hi] * weight;
        }
    }
}
