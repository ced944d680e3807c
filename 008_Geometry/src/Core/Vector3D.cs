using System;
using System.Collections.Generic;

/// <summary>A 3-D point or direction in metres, Z up.</summary>
public readonly struct Vector3D
{
	public readonly double X, Y, Z;
	public Vector3D(double x, double y, double z) { X = x; Y = y; Z = z; }

	public static Vector3D Zero() => new Vector3D(0, 0, 0);
	public static Vector3D UnitX() => new Vector3D(1, 0, 0);
	public static Vector3D UnitY() => new Vector3D(0, 1, 0);
	public static Vector3D UnitZ => new Vector3D(0, 0, 1);

	public double Length() => Math.Sqrt(X * X + Y * Y + Z * Z);
	/// <summary>The unit vector along this one; the zero vector stays zero.</summary>
	public Vector3D Normalized() { double l = Length(); return l > 0 ? this / l : this; }

	public double Dot(Vector3D o) => X * o.X + Y * o.Y + Z * o.Z;
	public Vector3D Cross(Vector3D o) => new Vector3D(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
	public double DistanceTo(Vector3D o) => (this - o).Length();

	/// <summary>The angle between two directions, in radians (0 when either is zero).</summary>
	public static double AngleBetween(Vector3D a, Vector3D b)
	{
		double l = a.Length() * b.Length();
		return l > 0 ? Math.Acos(Math.Clamp(a.Dot(b) / l, -1, 1)) : 0;
	}

	public static Vector3D Centroid(IEnumerable<Vector3D> points)
	{
		double x = 0, y = 0, z = 0; int n = 0;
		foreach (var p in points) { x += p.X; y += p.Y; z += p.Z; n++; }
		return n == 0 ? Zero() : new Vector3D(x / n, y / n, z / n);
	}

	/// <summary>Two unit vectors square to <paramref name="axis"/> and to each other; <paramref name="up"/> leans to +Z.</summary>
	public static void BuildBasis(Vector3D axis, out Vector3D side, out Vector3D up)
	{
		Vector3D helper = Math.Abs(axis.Normalized().Z) > 0.9 ? UnitX() : UnitZ;
		side = helper.Cross(axis).Normalized();
		up = axis.Cross(side).Normalized();
	}

	public static Vector3D operator +(Vector3D a, Vector3D b) => new Vector3D(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
	public static Vector3D operator -(Vector3D a, Vector3D b) => new Vector3D(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
	public static Vector3D operator -(Vector3D a) => new Vector3D(-a.X, -a.Y, -a.Z);
	public static Vector3D operator *(Vector3D a, double k) => new Vector3D(a.X * k, a.Y * k, a.Z * k);
	public static Vector3D operator *(double k, Vector3D a) => a * k;
	public static Vector3D operator /(Vector3D a, double k) => new Vector3D(a.X / k, a.Y / k, a.Z / k);
	public override string ToString() => $"({X:0.####}, {Y:0.####}, {Z:0.####})";
}

/// <summary>The scan points within <c>radius</c> of the segment from <c>from</c> to <c>to</c>.</summary>
public delegate IReadOnlyList<Vector3D> PointSampler(Vector3D from, Vector3D to, double radius);
