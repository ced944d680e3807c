using System;
using System.Collections.Generic;
using Geometry;

namespace BoxFitting
{
    /// <summary>
    /// Small statistics helpers: percentiles, median, standard deviation and clamping.
    /// </summary>
    internal static class Stats
    {
        /// <summary>
        /// Percentile (0..100) of the first <paramref name="count"/> values of an
        /// already sorted array, using linear interpolation.
        /// </summary>
        public static double PercentileSorted(double[] values,
            int count,
            double percentile)
        {
            // An empty range has no percentile; callers get NaN instead of an index error.
            if (count == 0) return double.NaN;

            // Linear interpolation between ranks: for count 5 and percentile 50, position is 2.0,
            // giving values[2]; for count 4, position is 1.5, giving the midpoint of values[1] and
            // values[2].
            double position = (percentile / 100.0) * (count - 1);
            int lower = (int)Math.Floor(position);
            // Clamps so that percentile 100 reads the last element without going past count.
            int upper = Math.Min(lower + 1, count - 1);

            return values[lower] + (values[upper] - values[lower]) * (position - lower);
        }

        /// <summary>
        /// Computes the requested percentile (0..100) of a numeric sequence using
        /// linear interpolation (same algorithm as NumPy’s default).
        /// The first <paramref name="count"/> values are sorted in place.
        /// </summary>
        public static double Percentile(double[] values,
            int count,
            double percentile)
        {
            // Sorts the caller's array in place; callers that still need the original order must
            // pass a copy.
            Array.Sort(values, 0, count);        // ascending
            return PercentileSorted(values, count, percentile);
        }

        // convenience wrappers
        public static double Median(double[] values, int count) => Percentile(values, count, 50.0);

        /// <summary>
        /// Computes the median of a sequence (alias for 50th percentile with linear interpolation).
        /// </summary>
        public static double MedianOfValues(
            List<double> values)
        {
            // Copies first so the caller's list is not reordered by the in-place sort.
            double[] array = values.ToArray();
            return Median(array, array.Length);
        }

        /// <summary>
        /// Standard deviation (population version)
        /// </summary>
        public static double StandardDeviation(
            List<double> values)
        {
            if (values.Count == 0) return double.NaN;

            double mean = 0;
            foreach (double value in values)
                mean += value;
            mean /= values.Count;

            double sumSquares = 0;
            foreach (double value in values)
                sumSquares += (value - mean) * (value - mean);

            // Divides by n, not n - 1, so a single value gives 0.
            return Math.Sqrt(sumSquares / values.Count);
        }

        /// <summary>
        /// Clamps the <paramref name="value"/> to the closed interval [0,&nbsp;1].
        /// Returns 0 if value &lt; 0 and 1 if value &gt; 1, otherwise returns
        /// the input value unchanged.
        /// </summary>
        public static double Clamp01(
            double value) => Math.Max(0.0, Math.Min(1.0, value));
    }

    internal sealed class RandomSampler
    {
        private readonly Random random;
        public RandomSampler(int seed)
        {
            this.random = new Random(seed);
        }

        public int[] SampleIndices(int count,
            int sampleSize)
        {
            // Asking for at least as many indices as exist returns all of them in order, with no
            // randomness consumed.
            if (sampleSize >= count)
            {
                int[] all = new int[count];
                for (int i = 0; i < count; i++) all[i] = i;
                return all;                                              // every index, in order
            }

            // If k is small, use hash-set; else partial Fisher–Yates -----------------
            if (sampleSize * 4 < count)
            {
                HashSet<int> seen = new HashSet<int>();
                int[] picked = new int[sampleSize];
                int filled = 0;
                while (filled < sampleSize)
                {
                    int candidate = this.random.Next(count);
                    // Duplicates are dropped and redrawn, so every returned index is distinct.
                    if (seen.Add(candidate)) picked[filled++] = candidate;     // success
                }
                return picked;
            }

            int[] indices = new int[count];
            for (int i = 0; i < count; i++) indices[i] = i;

            // Partial Fisher-Yates: after i swaps, the first i slots are a uniform random sample
            // without replacement.
            for (int i = 0; i < sampleSize; i++)
            {
                int swapIndex = i + this.random.Next(count - i);
                int temp = indices[i];
                indices[i] = indices[swapIndex];
                indices[swapIndex] = temp;
            }

            int[] result = new int[sampleSize];
            Array.Copy(indices, result, sampleSize);
            return result;
        }

        /// <summary>
        /// Needs count of at least 3; with fewer, the loops for the second or third index never
        /// end.
        /// </summary>
        public void PickThreeDistinct(int count, out int first, out int second, out int third)
        {
            first = this.random.Next(count);
            do { second = this.random.Next(count); } while (second == first);
            do { third = this.random.Next(count); } while (third == first || third == second);
        }
    }

    /// <summary>Circle in 3-D space given by its center, axis normal and radius.</summary>
    internal struct SmallCircle
    {
        public Vector3D Center;
        public Vector3D Normal;
        public double Radius;

        /// <summary>
        /// Initializes a new instance of the <see cref="SmallCircle"/> struct.
        /// </summary>
        /// <param name="center">Center point.</param>
        /// <param name="normal">Axis normal.</param>
        /// <param name="radius">Radius.</param>
        public SmallCircle(Vector3D center, Vector3D normal, double radius)
        {
            this.Center = center;
            this.Normal = normal;
            this.Radius = radius;
        }

        /// <summary>Signed height of point p along the normal, measured from the center.</summary>
        public double SignedHeight(Vector3D p) => (p - this.Center).Dot(this.Normal);

        /// <summary>Distance of point p from the axis through the center.</summary>
        public double DistanceToPoint(Vector3D p) => DistanceToCircle(p, this.Center, this.Normal);

        /// <summary>
        /// Distance of a point from the axis given by a center and a normal.
        /// </summary>
        public static double DistanceToCircle(Vector3D point, Vector3D center, Vector3D normal)
        {
            Vector3D offset = point - center;
            double along = offset.Dot(normal);          // distance along normal
            // Pythagoras: squared offset minus the squared component along the normal leaves the
            // squared distance from the axis; clamped at 0 because rounding can make it slightly
            // negative.
            return Math.Sqrt(Math.Max(offset.Dot(offset) - along * along, 0.0));
        }

        /// <summary>
        /// Decompose every point into coordinates (u,v) in the basis perpendicular to the normal
        /// (computed by <see cref="CircleFitting.OrthogonalBasis"/>).
        /// </summary>
        public void ProjectPoints(IList<Vector3D> points, double[] u, double[] v)
        {
            CircleFitting.OrthogonalBasis(this.Normal, out Vector3D axisU, out Vector3D axisV); // basis perpendicular to normal
            for (int i = 0; i < points.Count; i++)
            {
                Vector3D offset = points[i] - this.Center;
                u[i] = offset.Dot(axisU);               // along first axis
                v[i] = offset.Dot(axisV);               // along second axis
            }
        }
    }

    internal sealed class CircleHypothesis
    {
        public SmallCircle Model;           // fitted circle
        public bool[] InlierFlags;          // per-point flag
        public bool[] OuterFlags;           // points within inflated radius
        public int InlierCount;             // inlier count
        public int OuterCount;
        public double Rms;                  // RMS error
        public string Label;

        /// <summary>
        /// Fraction of points inside the inflated radius that are also within the threshold band; 0
        /// when nothing is inside, to avoid dividing by zero.
        /// </summary>
        public double InlierRatio() => this.OuterCount > 0 ? (double)this.InlierCount / this.OuterCount : 0;
    }

    internal sealed class SeedSpec
    {
        public string Label;
        public Vector3D Seed;
        public double Threshold;
        public bool Refine;
    }

    /// <summary>
    /// Routines that fit, score and refine circles against 3-D point clouds.
    /// </summary>
    internal static class CircleFitting
    {
        private const int RefinePasses = 3;
        private const int MinRefinePoints = 10;
        /// <summary>
        /// The band for the next pass is three robust sigmas, never below MadFloor and never wider
        /// than the caller's threshold.
        /// </summary>
        private const double MadMultiplier = 3.0;    // MAD multiplier
        private const double MadFloor = 0.0020;      // MAD floor
        private const double InflationFactor = 1.5;  // inflation factor

        /// <summary>
        /// Produces a basis {t1, t2} perpendicular to <paramref name="normal"/>.
        /// The method picks the coordinate axis that is *least* parallel to the normal,
        /// crosses it with the normal to obtain the normalized first tangent, then takes
        /// the cross-product of the normal with the first tangent to finish the basis.
        /// </summary>
        public static void OrthogonalBasis(Vector3D normal,
            out Vector3D axisU,
            out Vector3D axisV)
        {
            double absX = Math.Abs(normal.X);
            double absY = Math.Abs(normal.Y);
            double absZ = Math.Abs(normal.Z);

            // Picking the axis with the smallest normal component keeps the cross product far from
            // zero length before normalizing.
            Vector3D reference = (absX <= absY && absX <= absZ) ? Vector3D.UnitX() : (absY <= absZ ? Vector3D.UnitY() : Vector3D.UnitZ);

            // crossProduct(referenceAxis, normal): gives first tangent
            axisU = reference.Cross(normal).Normalized();
            // The normal is assumed to be unit length here, so the cross product of two orthogonal
            // unit vectors gives a unit second tangent.
            axisV = normal.Cross(axisU);
        }

        /// <summary>Angle (deg) between two unit vectors.</summary>
        public static double AngleBetween(Vector3D first,
            Vector3D second) => Math.Acos(Math.Min(1.0, Math.Abs(first.Dot(second)))) * 180.0 / Math.PI; // radians -> degrees

        /// <summary>
        /// Evaluates how well a candidate circle fits a set of 3-D points. The returned
        /// <see cref="CircleHypothesis"/> contains per-point masks plus aggregated
        /// statistics (inlier count, RMS error, etc.).
        /// </summary>
        /// <param name="points">Input point cloud</param>
        /// <param name="circle">Candidate circle</param>
        /// <param name="threshold">Absolute distance threshold for inliers</param>
        /// <param name="label">Tag propagated to the result</param>
        public static CircleHypothesis EvaluateCircle(Vector3D[] points, SmallCircle circle, double threshold, string label)
        {
            CircleHypothesis result = new CircleHypothesis();
            result.Model = circle;
            result.InlierFlags = new bool[points.Length];
            result.OuterFlags = new bool[points.Length];
            result.Label = label;

            double sumSquares = 0;              // Σ err² of inliers
            // Outer membership counts every point within 1.5 radii plus the threshold of the axis,
            // including points inside the circle; with radius 10 and threshold 0.5 the limit is
            // 15.5.
            double outerLimit = InflationFactor * circle.Radius + threshold; // inflated distance limit

            for (int i = 0; i < points.Length; i++)
            {
                double distance = circle.DistanceToPoint(points[i]);

                double error = (distance - circle.Radius);
                if (Math.Abs(error) <= threshold)
                {
                    result.InlierFlags[i] = true;                // inlier used for RMS
                    result.InlierCount++;
                    sumSquares += error * error;
                }

                if (distance <= outerLimit)
                {
                    result.OuterFlags[i] = true;                 // inflated membership
                    result.OuterCount++;
                }
            }

            // No inliers gives infinite RMS, so such a candidate loses every RMS tie-break.
            result.Rms = (result.InlierCount > 0) ? Math.Sqrt(sumSquares / result.InlierCount) : double.PositiveInfinity;

            return result;
        }

        /// <summary>
        /// Fits a circle with the given <paramref name="normal"/> to the points: the points are
        /// centered on their centroid, projected onto the basis perpendicular to the normal and
        /// passed to the 2-D circle fitter.
        /// </summary>
        public static SmallCircle FitCircleToPoints(Vector3D[] points,
            Vector3D normal,
            double threshold,
            RandomSampler sampler,
            double? maxAngle,
            double? maxShift)
        {
            // Re-center coordinates to local mean for numerical stability
            Vector3D centroid = Vector3D.Centroid(points);
            OrthogonalBasis(normal, out Vector3D axisU, out Vector3D axisV);

            double[] u = new double[points.Length];
            double[] v = new double[points.Length];
            for (int i = 0; i < points.Length; i++)
            {
                Vector3D offset = points[i] - centroid;
                u[i] = offset.Dot(axisU);
                v[i] = offset.Dot(axisV);
            }

            Bounds2D fit = CircleFitter.FitCircle(u, v, points.Length, threshold, sampler, maxAngle, maxShift);
            // The fitted 2-D center is mapped back into 3-D through the same centroid and basis used for projecting.
            return new SmallCircle(centroid + axisU * fit.CenterX + axisV * fit.CenterY, normal, fit.Radius);
        }

        /// <summary>
        /// Refines a circle with a few Levenberg–Marquardt passes over the points near it;
        /// the band around the circle is narrowed with a MAD-based noise estimate after each pass.
        /// </summary>
        public static SmallCircle RefineCircle(Vector3D[] points,
            SmallCircle circle, double threshold, RandomSampler sampler, int maxSamples)
        {
            // sub-sample points for speed
            if (points.Length > maxSamples)
            {
                // Subsampling uses the shared sampler, so results depend on its seed and on the
                // order of calls.
                int[] indices = sampler.SampleIndices(points.Length, maxSamples);
                Vector3D[] subset = new Vector3D[maxSamples];
                for (int i = 0; i < maxSamples; i++) subset[i] = points[indices[i]];
                points = subset;
            }

            double bandWidth = threshold;
            List<Vector3D> band = new List<Vector3D>(points.Length);

            for (int pass = 0; pass < RefinePasses; pass++)
            {
                CircleResidualModel model = new CircleResidualModel();
                band.Clear();

                // points close to the current circle
                foreach (Vector3D point in points)
                    if (Math.Abs(circle.DistanceToPoint(point) - circle.Radius) <= bandWidth) band.Add(point);

                // Fewer than ten points in the band ends refinement, keeping the circle from the
                // previous pass.
                if (band.Count < MinRefinePoints) break;

                // mean signed height
                double meanHeight = 0;
                foreach (Vector3D point in band) meanHeight += circle.SignedHeight(point);
                meanHeight /= band.Count;

                // reference point & orthonormal basis
                model.Center = circle.Center + circle.Normal * meanHeight;
                model.Normal = circle.Normal;
                OrthogonalBasis(model.Normal, out model.AxisU, out model.AxisV);
                model.Points = band.ToArray();

                // LM initial guess p = [cu, cv, nu, nv, radius]
                LevenbergMarquardt.ModelEvaluator evaluator = new LevenbergMarquardt.ModelEvaluator(model.Evaluate);

                // one residual per point
                double[] residuals = new double[model.Points.Length];
                // Parameters are center offsets along AxisU and AxisV, normal tilt along the same
                // axes, and radius; starting from zero offsets means the initial guess is the
                // current circle.
                double[] solution = LevenbergMarquardt.Solve(evaluator, new double[] { 0, 0, 0, 0, circle.Radius }, residuals);

                // decode result
                Vector3D center = model.Center + model.AxisU * solution[0] + model.AxisV * solution[1];
                Vector3D normal = (model.Normal + model.AxisU * solution[2] + model.AxisV * solution[3]).Normalized();
                // The radius enters the residuals only as a subtraction, so LM may return it
                // negative; the magnitude is used.
                double radius = Math.Abs(solution[4]);

                // A non-finite solution stops refinement and keeps the last good circle.
                if (!IsFinite(center) || !IsFinite(normal) || double.IsNaN(radius) || double.IsInfinity(radius)) break;

                circle = new SmallCircle(center, normal, radius);

                // robust sigma for next pass
                double median = Stats.Median((double[])residuals.Clone(), residuals.Length);
                double[] deviations = new double[residuals.Length];
                for (int i = 0; i < residuals.Length; i++) deviations[i] = Math.Abs(residuals[i] - median);
                // 1.4826 times the median absolute deviation estimates the standard deviation for
                // normally distributed noise.
                double sigma = 1.4826 * Stats.Median(deviations, deviations.Length);
                bandWidth = Math.Min(threshold, Math.Max(MadMultiplier * sigma, MadFloor));
            }

            return circle;
        }

        /// <summary>
        /// Refits a hypothesis from its inliers, leaving out those whose angular bin is excluded,
        /// and evaluates the refined circle against all points.
        /// </summary>
        public static CircleHypothesis RefitHypothesis(Vector3D[] points,
            CircleHypothesis hypothesis,
            bool[] excludedBins,
            double threshold,
            RandomSampler sampler,
            int maxSamples)
        {
            List<Vector3D> inliers = new List<Vector3D>(hypothesis.InlierCount);

            for (int i = 0; i < points.Length; i++)
                if (hypothesis.InlierFlags[i]) inliers.Add(points[i]);

            double[] u = new double[inliers.Count];
            double[] v = new double[inliers.Count];
            hypothesis.Model.ProjectPoints(inliers, u, v);

            List<Vector3D> kept = new List<Vector3D>(inliers.Count);
            for (int i = 0; i < inliers.Count; i++)
                if (!excludedBins[CircularAnalysis.GetBinIndex(u[i], v[i])])
                    kept.Add(inliers[i]);

            // Excluded bins come from the angular position of each inlier around the current
            // circle, so refinement ignores points in those sectors.
            SmallCircle refined = RefineCircle(kept.ToArray(), hypothesis.Model, threshold, sampler, maxSamples);
            return EvaluateCircle(points, refined, threshold, hypothesis.Label);
        }

        public static CircleHypothesis SelectBestSeedFit(Vector3D[] points,
            IList<SeedSpec> seeds,
            double threshold,
            RandomSampler sampler,
            double? maxAngle,
            double? maxShift,
            int maxSamples,
            Vector3D[] evaluationPoints)
        {
            CircleHypothesis best = null;

            foreach (SeedSpec seed in seeds)
            {
                SmallCircle circle = FitCircleToPoints(points,
                             seed.Seed,
                             threshold,
                             sampler,
                             maxAngle,
                             maxShift);

                CircleHypothesis candidate = EvaluateCircle(points, circle, threshold, seed.Label);

                // More inliers wins; on a tie the lower RMS wins, and with equal RMS the earlier
                // seed is kept.
                if (best == null ||
                    candidate.InlierCount > best.InlierCount ||
                    (candidate.InlierCount == best.InlierCount && candidate.Rms < best.Rms))
                    best = candidate;
            }

            if (best == null) return null;

            SmallCircle refined = RefineCircle(points, best.Model, threshold, sampler, maxSamples);
            // The refined circle can be scored on a different point set than it was fitted on;
            // null falls back to the fitting points.
            return EvaluateCircle((evaluationPoints ?? points), refined, threshold, best.Label);
        }

        private static bool IsFinite(Vector3D vector)
        {
            return !double.IsNaN(vector.X) && !double.IsNaN(vector.Y) && !double.IsNaN(vector.Z) &&
                   !double.IsInfinity(vector.X) && !double.IsInfinity(vector.Y) && !double.IsInfinity(vector.Z);
        }

        private sealed class CircleResidualModel
        {
            public Vector3D Center, AxisU, AxisV, Normal;
            public Vector3D[] Points;

            internal void Evaluate(double[] p, double[] residuals, double[,] jacobian)
            {
                Vector3D center = Center + this.AxisU * p[0] + this.AxisV * p[1];
                Vector3D rawNormal = this.Normal + this.AxisU * p[2] + this.AxisV * p[3];
                double length = rawNormal.Length();
                // The tilted normal is renormalized so distances along it stay correct; length is
                // kept for the derivative below.
                Vector3D normal = rawNormal / length;
                double normalU = normal.Dot(this.AxisU);
                double normalV = normal.Dot(this.AxisV);

                for (int i = 0; i < Points.Length; i++)
                {
                    Vector3D offset = Points[i] - center;
                    double along = offset.Dot(normal);
                    double radial = Math.Sqrt(Math.Max(offset.Dot(offset) - along * along, 0.0));

                    residuals[i] = radial - p[4];

                    if (jacobian != null)
                    {
                        // A point on the axis would divide by zero; the floor keeps derivatives
                        // finite there.
                        double safeRadial = Math.Max(radial, 1e-300);
                        double du = offset.Dot(this.AxisU) - along * normalU;
                        double dv = offset.Dot(this.AxisV) - along * normalV;

                        jacobian[i, 0] = -du / safeRadial;
                        jacobian[i, 1] = -dv / safeRadial;
                        // Tilt derivatives include the 1/length factor from renormalizing the
                        // normal.
                        jacobian[i, 2] = -along * du / (length * safeRadial);
                        jacobian[i, 3] = -along * dv / (length * safeRadial);
                        // Residual is radial distance minus p[4], so its derivative with respect
                        // to the radius is always -1.
                        jacobian[i, 4] = -1.0;
                    }
                }
            }
        }
    }
}
