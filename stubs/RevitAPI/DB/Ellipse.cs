// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>An ellipse (or an arc of one) in the plane of its two axes; the parameter is the angle.</summary>
public class Ellipse : Curve
{
	readonly double start, end;

	Ellipse(XYZ center, double radiusX, double radiusY, XYZ xDirection, XYZ yDirection, double start, double end)
	{
		Center = center; RadiusX = radiusX; RadiusY = radiusY; XDirection = xDirection; YDirection = yDirection; this.start = start; this.end = end;
		IsBound = end - start < 2 * Math.PI - 1e-9;
	}

	public XYZ Center { get; }
	public double RadiusX { get; }
	public double RadiusY { get; }
	public XYZ XDirection { get; }
	public XYZ YDirection { get; }
	public override bool IsCyclic => true;
	public override double Period => 2 * Math.PI;

	public static Curve CreateCurve(XYZ center, double radiusX, double radiusY, XYZ xDirection, XYZ yDirection, double startParameter, double endParameter) =>
		new Ellipse(center, radiusX, radiusY, xDirection, yDirection, startParameter, endParameter);

	XYZ At(double angle) => Center + XDirection * (RadiusX * Math.Cos(angle)) + YDirection * (RadiusY * Math.Sin(angle));

	/// <summary>Ramanujan's approximation of the arc's length.</summary>
	public override double Length
	{
		get
		{
			double a = RadiusX, b = RadiusY, h = (a - b) * (a - b) / ((a + b) * (a + b));
			return Math.PI * (a + b) * (1 + 3 * h / (10 + Math.Sqrt(4 - 3 * h))) * (end - start) / (2 * Math.PI);
		}
	}

	public override XYZ GetEndPoint(int index) => index switch { 0 => At(start), 1 => At(end), _ => throw new ArgumentOutOfRangeException(nameof(index)) };
	public override XYZ Evaluate(double parameter, bool normalized) => At(normalized ? start + (end - start) * parameter : parameter);
	public override Curve CreateTransformed(Transform transform) =>
		new Ellipse(transform.OfPoint(Center), RadiusX, RadiusY, transform.OfVector(XDirection), transform.OfVector(YDirection), start, end);
}
