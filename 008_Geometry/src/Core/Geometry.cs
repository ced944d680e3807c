namespace TormeTia.Core.Geometry
{
	/// <summary>What a click on a surface outline hit.</summary>
	public enum SurfaceClick { Nothing, Face, Edge, Vertex, Corner }

	/// <summary>How two lines meeting at a corner need trimming.</summary>
	public enum CornerTrimProblem { NoProblem, Overlap, Gap }

	/// <summary>A 2-D point.</summary>
	public readonly struct Vec2(double x, double y)
	{
		public double X { get; } = x;
		public double Y { get; } = y;
		public double DistanceTo(double x, double y) => Math.Sqrt((X - x) * (X - x) + (Y - y) * (Y - y));
	}

	/// <summary>A circle in the plane: centre (Cx, Cy), radius R.</summary>
	public readonly struct Circle2(double cx, double cy, double r)
	{
		public double Cx { get; } = cx;
		public double Cy { get; } = cy;
		public double R { get; } = r;

		/// <summary>The circle through three points, or null when they are (nearly) in a line.</summary>
		public static Circle2? Through(Vec2 a, Vec2 b, Vec2 c)
		{
			double d = 2 * (a.X * (b.Y - c.Y) + b.X * (c.Y - a.Y) + c.X * (a.Y - b.Y));
			if (Math.Abs(d) < 1e-12) return null;
			double a2 = a.X * a.X + a.Y * a.Y, b2 = b.X * b.X + b.Y * b.Y, c2 = c.X * c.X + c.Y * c.Y;
			double x = (a2 * (b.Y - c.Y) + b2 * (c.Y - a.Y) + c2 * (a.Y - b.Y)) / d;
			double y = (a2 * (c.X - b.X) + b2 * (a.X - c.X) + c2 * (b.X - a.X)) / d;
			return new Circle2(x, y, a.DistanceTo(x, y));
		}

		/// <summary>Algebraic (Kåsa) least-squares circle, or null when the points give none.</summary>
		public static Circle2? LeastSquares(IReadOnlyList<Vec2> points)
		{
			// x² + y² + D x + E y + F = 0, solved by the 3 × 3 normal equations.
			double[,] m = new double[3, 4];
			foreach (var p in points)
			{
				double[] row = { p.X, p.Y, 1, -(p.X * p.X + p.Y * p.Y) };
				for (int i = 0; i < 3; i++)
					for (int j = 0; j < 4; j++) m[i, j] += row[i] * row[j];
			}
			for (int k = 0; k < 3; k++)
			{
				int pivot = k;
				for (int i = k + 1; i < 3; i++) if (Math.Abs(m[i, k]) > Math.Abs(m[pivot, k])) pivot = i;
				if (Math.Abs(m[pivot, k]) < 1e-12) return null;
				for (int j = 0; j < 4; j++) (m[k, j], m[pivot, j]) = (m[pivot, j], m[k, j]);
				for (int i = 0; i < 3; i++)
				{
					if (i == k) continue;
					double f = m[i, k] / m[k, k];
					for (int j = k; j < 4; j++) m[i, j] -= f * m[k, j];
				}
			}
			double D = m[0, 3] / m[0, 0], E = m[1, 3] / m[1, 1], F = m[2, 3] / m[2, 2];
			double r2 = D * D / 4 + E * E / 4 - F;
			return r2 <= 0 ? null : new Circle2(-D / 2, -E / 2, Math.Sqrt(r2));
		}
	}
}
