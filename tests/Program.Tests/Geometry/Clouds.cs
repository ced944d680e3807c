using Geometry;

namespace Program.Tests.Geo;

/// <summary>Synthetic point clouds (metres, Z up, seeded) and a sampler over them, as the add-in's point reader answers.</summary>
static class Clouds
{
	public static Random Seeded() => new Random(7);

	static double Noise(Random random, double size) => (random.NextDouble() - 0.5) * size;

	/// <summary>The points within radius of the segment from a to b.</summary>
	public static PointSampler Sampler(IReadOnlyList<Vector3D> cloud) => (a, b, radius) =>
	{
		Vector3D d = b - a;
		double squared = d.Dot(d);
		return cloud.Where(p => { double t = squared < 1e-12 ? 0 : Math.Clamp((p - a).Dot(d) / squared, 0, 1); return (p - (a + d * t)).Length() <= radius; }).ToList();
	};

	/// <summary>n points on a cylinder of radius r from a to b, with 1 mm noise.</summary>
	public static List<Vector3D> Cylinder(Vector3D a, Vector3D b, double r, int n, Random random)
	{
		Vector3D axis = (b - a).Normalized();
		Vector3D.BuildBasis(axis, out Vector3D side, out Vector3D up);
		double length = (b - a).Length();
		var points = new List<Vector3D>();
		for (int i = 0; i < n; i++)
		{
			double t = random.NextDouble() * length, angle = random.NextDouble() * 2 * Math.PI, radius = r + Noise(random, 0.002);
			points.Add(a + axis * t + side * (radius * Math.Cos(angle)) + up * (radius * Math.Sin(angle)));
		}
		return points;
	}

	/// <summary>n points on the outline of a closed plan polygon (X across, Y up as given), swept along X from x0 to x1 at height z.</summary>
	public static List<Vector3D> Sweep(Vector2D[] ring, double x0, double x1, double z, int n, Random random)
	{
		double perimeter = Enumerable.Range(0, ring.Length).Sum(i => (ring[(i + 1) % ring.Length] - ring[i]).Length);
		var points = new List<Vector3D>();
		for (int k = 0; k < n; k++)
		{
			double s = random.NextDouble() * perimeter;
			int i = 0;
			while (s > (ring[(i + 1) % ring.Length] - ring[i]).Length) s -= (ring[(i + 1) % ring.Length] - ring[i++]).Length;
			Vector2D a = ring[i], b = ring[(i + 1) % ring.Length], p = a + (b - a) * (s / (b - a).Length);
			points.Add(new Vector3D(x0 + random.NextDouble() * (x1 - x0), p.X + Noise(random, 0.002), z + p.Y + Noise(random, 0.002)));
		}
		return points;
	}

	/// <summary>A wall length m long (X, 4 m unless given), 2.7 m high, faces at Y = 0 and Y = 0.2 (the second left out when oneFace), with a hole, 1 cm grid.</summary>
	public static List<Vector3D> Wall(double step, bool oneFace = false, double holeX0 = 9, double holeX1 = 9, double holeZ0 = 9, double holeZ1 = 9, Random? random = null, double length = 4)
	{
		random ??= Seeded();
		var points = new List<Vector3D>();
		for (double x = 0; x <= length; x += step)
			for (double z = 0; z <= 2.7; z += step)
			{
				if (x > holeX0 && x < holeX1 && z > holeZ0 && z < holeZ1) continue;
				points.Add(new Vector3D(x, Noise(random, 0.002), z));
				if (!oneFace) points.Add(new Vector3D(x, 0.2 + Noise(random, 0.002), z));
			}
		return points;
	}

	/// <summary>A level floor at Z = 0 over x0..x1 × y0..y1 on a grid, with up to ±noise/2.</summary>
	public static List<Vector3D> Floor(double x0, double x1, double y0, double y1, double step, double noise, Random random)
	{
		var points = new List<Vector3D>();
		for (double x = x0; x < x1; x += step)
			for (double y = y0; y < y1; y += step) points.Add(new Vector3D(x, y, Noise(random, noise)));
		return points;
	}

	public static void Near(double expected, double actual, double tolerance) =>
		Xunit.Assert.True(Math.Abs(expected - actual) <= tolerance, $"expected {expected} ± {tolerance}, got {actual}");

	public static void Near(Vector3D expected, Vector3D actual, double tolerance) =>
		Xunit.Assert.True((expected - actual).Length() <= tolerance, $"expected {expected} ± {tolerance}, got {actual}");
}
