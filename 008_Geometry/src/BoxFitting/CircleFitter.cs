/*
 * Fits circles to 2D point sets in two ways. FitCircle draws random point triples and turns each
 * into a circle with circleThrough. It scores each circle with a truncated squared residual on at
 * most gaGenomeLength points, and shrinks its draw count through iterationsFor as the inlier share
 * grows. It then polishes the winner with refine, a Levenberg-Marquardt least-squares fit on the
 * points within band. FitCircleRansac follows the same draw, score and refine path, but counts
 * inliers within a tolerance and uses a seeded Random, so equal seeds give equal results.
 */
using System;
using System.Collections.Generic;
using Geometry;

namespace BoxFitting {

	static class CircleFitter {
		/// <summary>
		/// gaGenerations caps the draws, gaGenomeLength caps the points scored per draw, and
		/// gaGenomesAtParent sets the number of refinement passes.
		/// </summary>
		const int gaGenerations = 2000, gaGenomeLength = 4000, gaGenomesAtParent = 3;
		/// <summary>
		/// gaEliteFraction is the wanted chance of at least one all-inlier draw, and
		/// gaMutationRatio multiplies the draw estimate in iterationsFor.
		/// </summary>
		const double gaEliteFraction = 0.99, gaMutationRatio = 3;
		const int minimumIterationsForNoGa = 20;

		/// <summary>
		/// Robust circle through a cross-section's points: random three-point circles scored by a
		/// truncated squared residual (band), then refined a few times on the points within band.
		/// The result holds the centre, the radius and the RMS residual of the points within band.
		/// </summary>
		public static Bounds2D FitCircle (double[] xs, double[] zs, int n, double band, RandomSampler sampler, double? minimumRadius = null, double? maximumRadius = null) {
			if (n < 3)
				throw new ArgumentException ("Need at least 3 points");
			double[] sampleXs, sampleZs;
			int sampleCount;
			// Large inputs are scored on a random subset of gaGenomeLength points to bound the
			// cost of each draw; the triples themselves are still drawn from all n points.
			if (n <= gaGenomeLength) {
				sampleXs = xs;
				sampleZs = zs;
				sampleCount = n;
			} else {
				var indices = sampler.SampleIndices (n, gaGenomeLength);
				sampleXs = new double[gaGenomeLength];
				sampleZs = new double[gaGenomeLength];
				for (int i = 0; i < gaGenomeLength; i++) {
					sampleXs [i] = xs [indices [i]];
					sampleZs [i] = zs [indices [i]];
				}
				sampleCount = gaGenomeLength;
			}
			var bandSquared = band * band;
			bool found = false;
			double centreX = 0, centreZ = 0, radius = 0, bestCost = double.PositiveInfinity;
			int bestInliers = 0;
			// iterations is lowered inside the loop, so the loop can end well before gaGenerations
			// once a good circle is seen.
			int iterations = gaGenerations;
			for (int iteration = 0; iteration < iterations; iteration++) {
				int first, second, third;
				sampler.PickThreeDistinct (n, out first, out second, out third);
				double cx, cz, r;
				// Collinear or coincident points yield no circle, and the draw is skipped.
				if (!circleThrough (xs [first], zs [first], xs [second], zs [second], xs [third], zs [third], out cx, out cz, out r))
					continue;
				if (minimumRadius.HasValue && r < minimumRadius.Value)
					continue;
				if (maximumRadius.HasValue && r > maximumRadius.Value)
					continue;
				double cost = 0;
				int inliers = 0;
				for (int k = 0; k < sampleCount; k++) {
					double dx = sampleXs [k] - cx;
					double dz = sampleZs [k] - cz;
					double residual = Math.Sqrt (dx * dx + dz * dz) - r;
					double squared = residual * residual;
					// A point costs its squared residual if within band and band squared
					// otherwise, so far outliers cannot outweigh one missed point. Example: with
					// band 0.01, a residual of 0.003 adds 0.000009, while a residual of 0.5 adds
					// only 0.0001.
					if (squared < bandSquared) {
						cost += squared;
						inliers++;
					} else
						cost += bandSquared;
					// Once the partial sum reaches the best cost this circle cannot win, so the
					// remaining points are skipped.
					if (cost >= bestCost)
						break;
				}
				if (cost < bestCost) {
					bestCost = cost;
					centreX = cx;
					centreZ = cz;
					radius = r;
					found = true;
					// Only a new inlier record recomputes the draw budget; a lower cost with fewer
					// inliers keeps the old budget.
					if (inliers > bestInliers) {
						bestInliers = inliers;
						iterations = iterationsFor ((double) inliers / sampleCount);
					}
				}
			}
			// Reached when no draw gave an admissible circle (every triple collinear or outside
			// the radius limits). The centroid becomes the centre, and the radius is the square
			// root of half the mean squared distance from it.
			if (!found) {
				double meanX = 0, meanZ = 0;
				for (int i = 0; i < n; i++) {
					meanX += xs [i];
					meanZ += zs [i];
				}
				meanX /= n;
				meanZ /= n;
				double spread = 0;
				for (int i = 0; i < n; i++)
					spread += (xs [i] - meanX) * (xs [i] - meanX) + (zs [i] - meanZ) * (zs [i] - meanZ);
				centreX = meanX;
				centreZ = meanZ;
				radius = Math.Sqrt (spread / (2 * n));
			}
			var inXs = new double[n];
			var inZs = new double[n];
			// Each pass re-selects the points within band of the current circle and refits on
			// them, so the inlier set can change between passes. Fewer than three inliers stop
			// refinement and keep the current circle.
			for (int pass = 0; pass < gaGenomesAtParent; pass++) {
				int count = 0;
				for (int i = 0; i < n; i++) {
					double dx = xs [i] - centreX;
					double dz = zs [i] - centreZ;
					if (Math.Abs (Math.Sqrt (dx * dx + dz * dz) - radius) < band) {
						inXs [count] = xs [i];
						inZs [count] = zs [i];
						count++;
					}
				}
				if (count < 3)
					break;
				refine (inXs, inZs, count, ref centreX, ref centreZ, ref radius);
			}
			// The reported RMS covers only points within band; with none, it is positive infinity.
			double sum = 0;
			int within = 0;
			for (int i = 0; i < n; i++) {
				double dx = xs [i] - centreX;
				double dz = zs [i] - centreZ;
				double residual = Math.Sqrt (dx * dx + dz * dz) - radius;
				if (Math.Abs (residual) < band) {
					sum += residual * residual;
					within++;
				}
			}
			return new Bounds2D { CenterX = centreX, CenterY = centreZ, Radius = radius,
				RmsError = within > 0 ? Math.Sqrt (sum / within) : double.PositiveInfinity };
		}

		// The number of three-point draws that gives a gaEliteFraction chance of one all-inlier draw, with a safety factor.
		static int iterationsFor (double inlierRatio) {
			// Example: an inlier ratio of 0.5 gives 0.125; ln(0.01)/ln(0.875) is about 34.5, times
			// 3 is 103.5, rounded up to 104 draws, inside the 20 to 2000 range.
			double allInliers = inlierRatio * inlierRatio * inlierRatio;
			if (allInliers <= 0)
				return gaGenerations;
			// A ratio of 1 returns the minimum directly, since Math.Log(1 - 1) would be negative
			// infinity.
			if (allInliers >= 1)
				return Math.Min (minimumIterationsForNoGa, gaGenerations);
			double estimate = Math.Log (1 - gaEliteFraction) / Math.Log (1 - allInliers) * gaMutationRatio;
			return (int) Math.Min (gaGenerations, Math.Max (minimumIterationsForNoGa, Math.Ceiling (estimate)));
		}

		static bool circleThrough (double x1, double z1, double x2, double z2, double x3, double z3, out double cx, out double cz, out double radius) {
			// determinant is four times the triangle's signed area, so it is zero for collinear
			// points; 1e-14 is an absolute threshold, not scaled to the coordinates. Example:
			// (1,0), (0,1), (-1,0) give determinant 4, centre (0,0) and radius 1.
			double determinant = 2 * (x1 * (z2 - z3) + x2 * (z3 - z1) + x3 * (z1 - z2));
			if (Math.Abs (determinant) < 1e-14) {
				cx = cz = radius = 0;
				return false;
			}
			double s1 = x1 * x1 + z1 * z1;
			double s2 = x2 * x2 + z2 * z2;
			double s3 = x3 * x3 + z3 * z3;
			cx = (s1 * (z2 - z3) + s2 * (z3 - z1) + s3 * (z1 - z2)) / determinant;
			cz = (s1 * (x3 - x2) + s2 * (x1 - x3) + s3 * (x2 - x1)) / determinant;
			double dx = x1 - cx;
			double dz = z1 - cz;
			radius = Math.Sqrt (dx * dx + dz * dz);
			return true;
		}

		static void refine (double[] xs, double[] zs, int n, ref double centreX, ref double centreZ, ref double radius) {
			// Each point's residual is its distance to the centre minus the radius; its Jacobian
			// row holds the partial derivatives with respect to centre x, centre z and radius.
			var solution = LevenbergMarquardt.Solve ((parameters, residuals, jacobian) => {
				for (int i = 0; i < n; i++) {
					double dx = xs [i] - parameters [0];
					double dz = zs [i] - parameters [1];
					double distance = Math.Sqrt (dx * dx + dz * dz);
					residuals [i] = distance - parameters [2];
					if (jacobian != null) {
						// Guards the division when a point lies exactly on the centre.
						double safe = Math.Max (distance, 1e-300);
						jacobian [i, 0] = -dx / safe;
						jacobian [i, 1] = -dz / safe;
						jacobian [i, 2] = -1;
					}
				}
			}, new double[] { centreX, centreZ, radius }, new double[n]);
			centreX = solution [0];
			centreZ = solution [1];
			radius = solution [2];
		}

		/// <summary>
		/// The circle through three plan points; false when they lie (nearly) in a line.
		/// </summary>
		public static bool TryCircleFromThreePoints (Vector2D a, Vector2D b, Vector2D c, out Circle circle) {
			circle = null;
			// The Y coordinates of plan points take the role of z in circleThrough.
			if (!circleThrough (a.X, a.Y, b.X, b.Y, c.X, c.Y, out double cx, out double cy, out double radius))
				return false;
			circle = new Circle (cx, cy, radius);
			return true;
		}

		/// <summary>
		/// RANSAC circle: seeded three-point draws whose diameter stays within maxDiameter, scored by the points within
		/// tolerance, then refined on the best draw's inliers. Null when no draw makes a circle.
		/// </summary>
		public static CircleFitResult FitCircleRansac (List<Vector2D> points, double tolerance, int iterations, int seed, double maxDiameter) {
			if (points.Count < 3)
				return null;
			var random = new Random (seed);
			double bestX = 0, bestY = 0, bestR = 0;
			int bestCount = -1;
			for (int i = 0; i < iterations; i++) {
				// Indices are drawn with replacement, so a triple may repeat a point, and
				// circleThrough then rejects it.
				Vector2D a = points [random.Next (points.Count)], b = points [random.Next (points.Count)], c = points [random.Next (points.Count)];
				// Circles wider than maxDiameter are skipped before their inliers are counted.
				if (!circleThrough (a.X, a.Y, b.X, b.Y, c.X, c.Y, out double cx, out double cy, out double r) || 2 * r > maxDiameter)
					continue;
				int count = inliersOf (points, cx, cy, r, tolerance).Count;
				// Strict greater-than keeps the earliest draw among ties; bestCount starts at -1,
				// so the first admissible draw always becomes the best.
				if (count > bestCount) {
					bestCount = count; bestX = cx; bestY = cy; bestR = r;
				}
			}
			// Covers both cases: no admissible draw (bestCount still -1), and a best circle with
			// fewer than three inliers.
			if (bestCount < 3)
				return null;
			var inliers = inliersOf (points, bestX, bestY, bestR, tolerance);
			var xs = inliers.ConvertAll (i => points [i].X).ToArray ();
			var ys = inliers.ConvertAll (i => points [i].Y).ToArray ();
			refine (xs, ys, xs.Length, ref bestX, ref bestY, ref bestR);
			// Inliers are recounted around the refined circle. If fewer than three remain, the RMS
			// is taken over the pre-refinement inliers while the circle stays refined.
			var final = inliersOf (points, bestX, bestY, bestR, tolerance);
			if (final.Count < 3)
				final = inliers;
			double sum = 0;
			foreach (int i in final) {
				double d = Math.Sqrt ((points [i].X - bestX) * (points [i].X - bestX) + (points [i].Y - bestY) * (points [i].Y - bestY)) - bestR;
				sum += d * d;
			}
			return new CircleFitResult { Circle = new Circle (bestX, bestY, bestR), Inliers = final, RmsError = Math.Sqrt (sum / final.Count) };
		}

		/// <summary>
		/// Returns indices into points whose radial distance is within tolerance, inclusive, unlike
		/// FitCircle's strict band test.
		/// </summary>
		static List<int> inliersOf (List<Vector2D> points, double cx, double cy, double r, double tolerance) {
			var list = new List<int> ();
			for (int i = 0; i < points.Count; i++) {
				double dx = points [i].X - cx, dy = points [i].Y - cy;
				if (Math.Abs (Math.Sqrt (dx * dx + dy * dy) - r) <= tolerance)
					list.Add (i);
			}
			return list;
		}
	}
}
