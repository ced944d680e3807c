// Stand-in for the Revit API, for building and testing off Revit.
using System.Collections;

namespace Autodesk.Revit.DB;

public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
{
	readonly List<GeometryObject> items;

	public GeometryElement(IEnumerable<GeometryObject> items) { this.items = items.ToList(); }

	public IEnumerator<GeometryObject> GetEnumerator() => items.GetEnumerator();
	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

	/// <summary>The box of every point of the geometry.</summary>
	public BoundingBoxXYZ GetBoundingBox()
	{
		List<XYZ> points = new();
		foreach (GeometryObject o in items) Collect(o, Transform.Identity, points);
		if (points.Count == 0) return null;
		return new BoundingBoxXYZ
		{
			Min = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
			Max = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z))
		};
	}

	static void Collect(GeometryObject o, Transform t, List<XYZ> points)
	{
		// Only solids, meshes and instances add points; Revit's box also covers curves.
		switch (o)
		{
			case Solid s: foreach (Face f in s.Faces) points.AddRange(f.Triangulate().Vertices.Select(t.OfPoint)); break;
			case Mesh m: points.AddRange(m.Vertices.Select(t.OfPoint)); break;
			case GeometryInstance g: foreach (GeometryObject c in g.GetSymbolGeometry()) Collect(c, t.Multiply(g.Transform), points); break;
			case GeometryElement e: foreach (GeometryObject c in e) Collect(c, t, points); break;
		}
	}
}
