// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.PointClouds;

/// <summary>Keeps the points on the inner side (the normal's side) of every plane.</summary>
public class PointCloudFilter : IDisposable
{
	readonly List<Plane> planes;

	internal PointCloudFilter(IEnumerable<Plane> planes) { this.planes = planes.ToList(); }

	/// <summary>-1 when the box lies wholly outside a plane, 1 wholly inside every plane, 0 across an edge.</summary>
	public int TestCell(XYZ min, XYZ max)
	{
		List<XYZ> corners = Enumerable.Range(0, 8).Select(i => new XYZ((i & 1) == 0 ? min.X : max.X, (i & 2) == 0 ? min.Y : max.Y, (i & 4) == 0 ? min.Z : max.Z)).ToList();
		if (planes.Any(plane => corners.All(c => plane.SignedDistanceTo(c) < 0))) return -1;
		return planes.All(plane => corners.All(c => plane.SignedDistanceTo(c) >= 0)) ? 1 : 0;
	}

	public void PrepareForCell(XYZ min, XYZ max, int numTests) { }

	public bool TestPoint(CloudPoint p)
	{
		XYZ point = new XYZ(p.X, p.Y, p.Z);
		return planes.All(plane => plane.SignedDistanceTo(point) >= 0);
	}

	public void Dispose() { }
}
