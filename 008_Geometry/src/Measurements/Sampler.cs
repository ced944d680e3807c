using System;
using System.Collections.Generic;
using System.Linq;

namespace Measurements
{
    public static class Sampler
    {
        /// <summary>
        /// Up to <paramref name="sampleSize"/> distinct indices below
        /// <paramref name="count"/>, picked by a partial shuffle seeded with
        /// <paramref name="seed"/>; all indices in order when the sample would
        /// hold them all.
        /// </summary>
        public static int[] ShuffledIndices(int count, int sampleSize, int seed)
        {
            // The sample is drawn without replacement, so each index appears at most once.
            int[] indices = Enumerable.Range(0, count).ToArray();
            if (count <= sampleSize)
                return indices;

            var random = new Random(seed);
            // Only the first sampleSize slots are shuffled; each swap uses the same seeded
            // sequence, so equal inputs give equal samples.
            for (int i = 0; i < sampleSize; i++)
            {
                int j = random.Next(i, count);
                int swap = indices[i];
                indices[i] = indices[j];
                indices[j] = swap;
            }

            var picked = new int[sampleSize];
            Array.Copy(indices, picked, sampleSize);
            return picked;
        }

        /// <summary>A repeatable random sample of the items, see <see cref="ShuffledIndices"/>.</summary>
        public static List<T> RandomSample<T>(IReadOnlyList<T> items, int sampleSize, int seed)
        {
            // The items are picked in shuffled order, except when the whole list is returned in
            // its original order.
            return ShuffledIndices(items.Count, sampleSize, seed).Select(i => items[i]).ToList();
        }
    }
}
