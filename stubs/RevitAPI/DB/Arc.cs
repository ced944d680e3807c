// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>A circular arc: a centre, a radius and the angles it runs between about its normal.</summary>
public class Arc : Curve
{
	readonly double start, end;

	Arc(XYZ center, double radius, XYZ xDirection, XYZ yDirection, double start, double end)
	{
		Center = center; Radius = radius; XDirection = xDirection; YDirection = yDirection; this.start = start; this.end = end;
	}

	public XYZ Center { get; }
	public double Radius { get; }
	public XYZ XDirection { get; }
	public XYZ YDirection { get; }
	public XYZ Normal => XDirection.CrossProduct(YDirection);

	/// <summary>The arc from one end to the other through the third point.</summary>
	public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc)
	{
		XYZ a = end0, b = pointOnArc, c = end1;
		XYZ ab = b - a, ac = c - a, n = ab.CrossProduct(ac);
		if (n.GetLength() < 1e-12) throw new ArgumentException("The points lie on one line.");
		XYZ center = a + (n.CrossProduct(ab) * ac.DotProduct(ac) + ac.CrossProduct(n) * ab.DotProduct(ab)) / (2 * n.DotProduct(n));
		XYZ x = (a - center).Normalize(), y = n.Normalize().CrossProduct(x);
		double Angle(XYZ p) { double t = Math.Atan2((p - center).DotProduct(y), (p - center).DotProduct(x)); return t < 0 ? t + 2 * Math.PI : t; }
		return new Arc(center, a.DistanceTo(center), x, y, 0, Angle(c));
	}

	/// <summary>
	/// Revit rejects a radius out of range, an end angle not past the start, and axes that are not
	/// unit length and perpendicular; this stub checks none of these.
	/// </summary>
	public static Arc Create(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis) =>
		new Arc(center, radius, xAxis, yAxis, startAngle, endAngle);

	public static Arc Create(Plane plane, double radius, double startAngle, double endAngle) =>
		new Arc(plane.Origin, radius, plane.XVec, plane.YVec, startAngle, endAngle);

	XYZ At(double angle) => Center + (XDirection * Math.Cos(angle) + YDirection * Math.Sin(angle)) * Radius;

	public override double Length => Radius * Math.Abs(end - start);
	public override XYZ GetEndPoint(int index) => index switch { 0 => At(start), 1 => At(end), _ => throw new ArgumentOutOfRangeException(nameof(index)) };
	public override XYZ Evaluate(double parameter, bool normalized) => At(normalized ? start + (end - start) * parameter : start + parameter / Radius);
	public override Curve CreateTransformed(Transform transform) =>
		new Arc(transform.OfPoint(Center), Radius, transform.OfVector(XDirection), transform.OfVector(YDirection), start, end);

	/// <summary>Points along the arc, at most 15 degrees apart.</summary>
	public override IList<XYZ> Tessellate()
	{
		int n = Math.Max(2, (int)Math.Ceiling(Math.Abs(end - start) / (Math.PI / 12)));
		return Enumerable.Range(0, n + 1).Select(i => At(start + (end - start) * i / n)).ToList();
	}
}
