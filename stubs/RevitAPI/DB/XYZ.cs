// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>
/// Immutable vector of doubles: every operation returns a new XYZ, Normalize turns a zero-length
/// vector into zero, and AngleTo gives 0 when either vector has zero length.
/// </summary>
public class XYZ
{
	public static XYZ Zero => new XYZ(0, 0, 0);
	public static XYZ BasisX => new XYZ(1, 0, 0);
	public static XYZ BasisY => new XYZ(0, 1, 0);
	public static XYZ BasisZ => new XYZ(0, 0, 1);

	public XYZ() { }
	public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }

	public double X { get; }
	public double Y { get; }
	public double Z { get; }
	public double this[int index] => index switch { 0 => X, 1 => Y, 2 => Z, _ => throw new ArgumentOutOfRangeException(nameof(index)) };

	public XYZ Add(XYZ o) => new XYZ(X + o.X, Y + o.Y, Z + o.Z);
	public XYZ Subtract(XYZ o) => new XYZ(X - o.X, Y - o.Y, Z - o.Z);
	public XYZ Multiply(double k) => new XYZ(X * k, Y * k, Z * k);
	public XYZ Divide(double k) => new XYZ(X / k, Y / k, Z / k);
	public XYZ Negate() => new XYZ(-X, -Y, -Z);
	public double DotProduct(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
	public XYZ CrossProduct(XYZ o) => new XYZ(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
	public double TripleProduct(XYZ middle, XYZ right) => DotProduct(middle.CrossProduct(right));
	public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
	public double DistanceTo(XYZ o) => Subtract(o).GetLength();
	public XYZ Normalize() { double l = GetLength(); return l == 0 ? new XYZ(0, 0, 0) : Divide(l); }
	public bool IsAlmostEqualTo(XYZ o) => IsAlmostEqualTo(o, 1e-9);
	public bool IsAlmostEqualTo(XYZ o, double tolerance) => DistanceTo(o) <= tolerance;
	public double AngleTo(XYZ o)
	{
		double l = GetLength() * o.GetLength();
		return l == 0 ? 0 : Math.Acos(Math.Max(-1, Math.Min(1, DotProduct(o) / l)));
	}
	/// <summary>The angle from this vector to the other, both projected onto the plane of the normal, counterclockwise about it, 0 to 2π.</summary>
	public double AngleOnPlaneTo(XYZ right, XYZ normal)
	{
		XYZ n = normal.Normalize();
		XYZ a = Subtract(n.Multiply(DotProduct(n))), b = right.Subtract(n.Multiply(right.DotProduct(n)));
		double angle = Math.Atan2(n.DotProduct(a.CrossProduct(b)), a.DotProduct(b));
		return angle < 0 ? angle + 2 * Math.PI : angle;
	}

	public static XYZ operator +(XYZ a, XYZ b) => a.Add(b);
	public static XYZ operator -(XYZ a, XYZ b) => a.Subtract(b);
	public static XYZ operator -(XYZ a) => a.Negate();
	public static XYZ operator *(XYZ a, double k) => a.Multiply(k);
	public static XYZ operator *(double k, XYZ a) => a.Multiply(k);
	public static XYZ operator /(XYZ a, double k) => a.Divide(k);

	public override string ToString() => string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:0.000000000}, {1:0.000000000}, {2:0.000000000})", X, Y, Z);
}
