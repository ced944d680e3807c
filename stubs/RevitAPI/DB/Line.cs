// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public class Line : Curve
{
	readonly XYZ start, end;

	Line(XYZ start, XYZ end, bool bound) { this.start = start; this.end = end; IsBound = bound; }

	public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
	{
		if (endpoint1.DistanceTo(endpoint2) < 1.0 / 256 / 12 * 2) throw new ArgumentException("The points are too close together to make a line.");
		return new Line(endpoint1, endpoint2, true);
	}

	public static Line CreateUnbound(XYZ origin, XYZ direction) => new Line(origin, origin + direction.Normalize(), false);

	public XYZ Origin => start;
	public XYZ Direction => (end - start).Normalize();
	public override double Length => start.DistanceTo(end);

	/// <summary>The nearest point of the line (of the segment, when bound) to the point.</summary>
	public IntersectionResult Project(XYZ point)
	{
		XYZ d = end - start;
		double t = (point - start).DotProduct(d) / d.DotProduct(d);
		if (IsBound) t = Math.Max(0, Math.Min(1, t));
		XYZ at = start + d * t;
		return new IntersectionResult { XYZPoint = at, Distance = at.DistanceTo(point) };
	}

	public double Distance(XYZ point) => Project(point).Distance;
	/// <summary>
	/// Unbound lines still give two points here; Revit throws for them.
	/// </summary>
	public override XYZ GetEndPoint(int index) => index switch { 0 => start, 1 => end, _ => throw new ArgumentOutOfRangeException(nameof(index)) };
	public override XYZ Evaluate(double parameter, bool normalized) => start + (end - start) * (normalized ? parameter : parameter / Length);
	public override Curve CreateTransformed(Transform transform) => new Line(transform.OfPoint(start), transform.OfPoint(end), IsBound);
}
