// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>A straight edge of a solid between two vertices.</summary>
public class Edge : GeometryObject
{
	readonly XYZ start, end;

	internal Edge(XYZ start, XYZ end) { this.start = start; this.end = end; }

	public double ApproximateLength => start.DistanceTo(end);
	public IList<XYZ> Tessellate() => new List<XYZ> { start, end };
	public Curve AsCurve() => Line.CreateBound(start, end);
}
