// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public class UV
{
	public static UV Zero => new UV(0, 0);

	public UV() { }
	public UV(double u, double v) { U = u; V = v; }

	public double U { get; }
	public double V { get; }

	public UV Add(UV o) => new UV(U + o.U, V + o.V);
	public UV Subtract(UV o) => new UV(U - o.U, V - o.V);
	public UV Multiply(double k) => new UV(U * k, V * k);
	public UV Divide(double k) => new UV(U / k, V / k);
	public UV Negate() => new UV(-U, -V);
	public double DotProduct(UV o) => U * o.U + V * o.V;
	public double CrossProduct(UV o) => U * o.V - V * o.U;
	public double GetLength() => Math.Sqrt(U * U + V * V);
	public double DistanceTo(UV o) => Subtract(o).GetLength();
	public UV Normalize() { double l = GetLength(); return l == 0 ? new UV(0, 0) : Divide(l); }
	public bool IsAlmostEqualTo(UV o) => DistanceTo(o) <= 1e-9;
	public bool IsAlmostEqualTo(UV o, double tolerance) => DistanceTo(o) <= tolerance;

	public static UV operator +(UV a, UV b) => a.Add(b);
	public static UV operator -(UV a, UV b) => a.Subtract(b);
	public static UV operator -(UV a) => a.Negate();
	public static UV operator *(UV a, double k) => a.Multiply(k);
	public static UV operator *(double k, UV a) => a.Multiply(k);
	public static UV operator /(UV a, double k) => a.Divide(k);

	public override string ToString() => string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:0.000000000}, {1:0.000000000})", U, V);
}
