/*
 * Snaps a ray hit onto a local plane by repeated fitting. Each pass gathers neighbours around the
 * current point, fits a plane with AxisAnalyzer, optionally refits on the points near that plane,
 * and intersects the view ray with it. The loop ends on too few neighbours, a grazing view angle,
 * an implausibly far intersection, or a step shorter than MinSpacing, and the Status text records
 * which.
 */
using Measurements;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Geometry
{
	/// <summary>
	/// Moves a ray hit onto a plane fitted to the points around it, repeating
	/// while the hit keeps moving.
	/// </summary>
	public static class HitRefiner
	{
		/// <summary>
		/// The loop count comes from MaxIterations and the neighbour minimum from MinInliers.
		/// </summary>
		public static RefinementResult Refine(Vector3D rayOrigin, Vector3D rayDirection, Vector3D hit,
			Func<Vector3D, double, IReadOnlyList<Vector3D>> neighbours, FitSettings settings)
		{
			// Normalising here keeps the dot products below true cosines, which the angle test
			// relies on.
			rayDirection = rayDirection.Normalized();
			var result = new RefinementResult();
			result.Seed = hit;
			result.Normal = Vector3D.Zero();
			result.Status = "not refined";
			Vector3D current = hit;

			for (int iteration = 0; iteration < settings.MaxIterations; iteration++)
			{
				// The callback's result is filtered again, so it may return a superset such as a
				// whole grid cell.
				List<Vector3D> nearby = neighbours(current, settings.SearchRadius)
					.Where(p => (p - current).Length() <= settings.SearchRadius).ToList();
				result.NeighborCount = nearby.Count;
				if (nearby.Count < settings.MinInliers)
				{
					result.Status = string.Format("{0} points around the hit: too few for a plane", nearby.Count);
					break;
				}

				AxisFrame frame = AxisAnalyzer.Analyze(nearby);
				Vector3D normal = frame.Axes[2];
				// Keeps points within StepSize of the first plane, so outliers stop tilting the
				// refit; Coverage is the share kept, e.g. 8 of 10 gives 0.8.
				List<Vector3D> onPlane = nearby
					.Where(p => Math.Abs((p - frame.Origin).Dot(normal)) <= settings.StepSize).ToList();
				result.Coverage = (double)onPlane.Count / nearby.Count;
				if (onPlane.Count >= settings.MinInliers)
				{
					AxisFrame refit = AxisAnalyzer.Analyze(onPlane);
					normal = refit.Axes[2];
					frame = refit;
				}

				// Flips the normal to face back toward the ray origin, so Normal has a consistent
				// side.
				if (normal.Dot(rayDirection) > 0.0)
					normal = -normal;
				double cosine = Math.Abs(normal.Dot(rayDirection));
				result.Normal = normal;
				// Asin of the cosine is the angle between ray and surface: head-on gives 90, a
				// cosine of 0.05 gives about 2.9, below the default limit of 5.
				result.Angle = Math.Asin(Math.Min(1.0, cosine)) * 180.0 / Math.PI;
				result.Iterations = iteration + 1;
				if (result.Angle < settings.ViewAngleLimit)
				{
					result.IsRejected = true;
					result.Status = string.Format("the view ray is {0:0.0} deg from the surface", result.Angle);
					return result;
				}

				// Ray-plane intersection; the grazing check above keeps the denominator away from
				// zero for rays nearly parallel to the plane.
				double along = (frame.Origin - rayOrigin).Dot(normal) / rayDirection.Dot(normal);
				Vector3D intersection = rayOrigin + rayDirection * along;
				// Distance is measured from the original hit, not the current point, and on
				// failure Seed reverts to that hit.
				if ((intersection - hit).Length() > settings.MaxSpan)
				{
					result.Status = string.Format("the ray meets the fitted plane {0:0} units from the first hit: not believed",
						(intersection - hit).Length());
					result.Seed = hit;
					result.Shift = 0.0;
					return result;
				}

				double moved = (intersection - current).Length();
				current = intersection;
				result.Seed = current;
				result.Shift = (current - hit).Length();
				result.Status = "refined on the fitted plane";
				// Converged once a pass moves the point less than MinSpacing.
				if (moved < settings.MinSpacing)
					break;
			}
			return result;
		}
	}
}
