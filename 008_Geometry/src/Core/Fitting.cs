namespace TormeTia.Core.Fitting
{
	/// <summary>The kinds of MEP run that are fitted. RectangularDuct and ConduitCable are other names of RectDuct and Conduit.</summary>
	public enum MepKind { Pipe, Duct, Cable, Tray, Conduit, RoundDuct, RectDuct, CableTray, DuctUserGroup, RectangularDuct = RectDuct, ConduitCable = Conduit }

	/// <summary>Whether a fitted axis is snapped to the vertical or the horizontal.</summary>
	public enum AxisSnap { Off, Vertical, Horizontal }

	/// <summary>A circle fitted to 2-D points: the circle, the rms of the inliers' distances from it, and the inliers' indices.</summary>
	public sealed class CircleFitResult
	{
		public TormeTia.Core.Geometry.Circle2 Circle;
		public double Rms;
		public List<int> Inliers = new();
	}

	/// <summary>Robust circle fits to 2-D points.</summary>
	public static class CircleFit2D
	{
		/// <summary>
		/// RANSAC over circles through three points (seeded), keeping the circle with the most points within
		/// <paramref name="tolerance"/> and a radius up to <paramref name="maxRadius"/>, then a least-squares refit
		/// on those inliers. Throws InvalidOperationException when no circle can be made.
		/// </summary>
		public static CircleFitResult FitRobust(List<TormeTia.Core.Geometry.Vec2> points, double tolerance, int iterations, int seed, double maxRadius)
		{
			if (points.Count < 3) throw new InvalidOperationException("at least three points are needed");
			var random = new Random(seed);
			List<int> best = null;
			for (int i = 0; i < iterations; i++)
			{
				var c = TormeTia.Core.Geometry.Circle2.Through(points[random.Next(points.Count)], points[random.Next(points.Count)], points[random.Next(points.Count)]);
				if (c == null || c.Value.R > maxRadius) continue;
				var inliers = Inliers(points, c.Value, tolerance);
				if (best == null || inliers.Count > best.Count) best = inliers;
			}
			if (best == null || best.Count < 3) throw new InvalidOperationException("no circle found");
			var circle = TormeTia.Core.Geometry.Circle2.LeastSquares(best.Select(i => points[i]).ToList()) ?? throw new InvalidOperationException("degenerate points");
			var final = Inliers(points, circle, tolerance);
			if (final.Count < 3) final = best;
			double sum = final.Sum(i => Math.Pow(points[i].DistanceTo(circle.Cx, circle.Cy) - circle.R, 2));
			return new CircleFitResult { Circle = circle, Inliers = final, Rms = Math.Sqrt(sum / final.Count) };
		}

		static List<int> Inliers(List<TormeTia.Core.Geometry.Vec2> points, TormeTia.Core.Geometry.Circle2 c, double tolerance)
		{
			var list = new List<int>();
			for (int i = 0; i < points.Count; i++)
				if (Math.Abs(points[i].DistanceTo(c.Cx, c.Cy) - c.R) <= tolerance) list.Add(i);
			return list;
		}
	}
}

namespace TormeTia.Core.Fitting.Box
{
	/// <summary>How a box part's depth is measured.</summary>
	public enum BoxDepthMethod { }
}

namespace TormeTia.Core.Fitting.Opening
{
	public enum OpeningKind { Door, Window }
}

namespace TormeTia.Core.Fitting.Rect
{
	/// <summary>Whether a rectangular section is scanned as a solid block or as a hollow profile.</summary>
	public enum RectProfileKind { Solid, Hollow }
}
