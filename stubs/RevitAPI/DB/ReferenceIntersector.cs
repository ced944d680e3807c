// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>
/// Casts a ray against the faces of the view's document's elements that pass the filter. Off Revit
/// the faces are those the elements' geometry gives (their triangles); links are not searched.
/// </summary>
public class ReferenceIntersector
{
	readonly ElementFilter filter;
	readonly View3D view;

	public ReferenceIntersector(ElementFilter filter, FindReferenceTarget targetType, View3D view3d)
	{
		this.filter = filter; TargetType = targetType; view = view3d;
	}

	public FindReferenceTarget TargetType { get; set; }
	public bool FindReferencesInRevitLinks { get; set; }

	/// <summary>The nearest hit in front of the origin along the direction, or null.</summary>
	public ReferenceWithContext FindNearest(XYZ origin, XYZ direction)
	{
		XYZ d = direction.Normalize();
		ReferenceWithContext best = null;
		foreach (Element element in view.Document.AllElements.Where(filter.PassesFilter))
			foreach (Solid solid in (element.get_Geometry(new Options()) ?? Enumerable.Empty<GeometryObject>()).OfType<Solid>())
				foreach (Face face in solid.Faces)
				{
					Mesh mesh = face.Triangulate();
					for (int i = 0; i < mesh.NumTriangles; i++)
					{
						MeshTriangle t = mesh.get_Triangle(i);
						double? hit = Hit(origin, d, t.get_Vertex(0), t.get_Vertex(1), t.get_Vertex(2));
						if (hit is double at && (best == null || at < best.Proximity))
							best = new ReferenceWithContext(new Reference(element) { GlobalPoint = origin + d * at }, at);
					}
				}
		return best;
	}

	// Möller–Trumbore: the distance along the ray to the triangle, or null when it misses.
	static double? Hit(XYZ o, XYZ d, XYZ a, XYZ b, XYZ c)
	{
		XYZ e1 = b - a, e2 = c - a, p = d.CrossProduct(e2);
		double det = e1.DotProduct(p);
		if (Math.Abs(det) < 1e-12) return null;
		XYZ s = o - a;
		double u = s.DotProduct(p) / det;
		if (u < 0 || u > 1) return null;
		XYZ q = s.CrossProduct(e1);
		double v = d.DotProduct(q) / det;
		if (v < 0 || u + v > 1) return null;
		double t = e2.DotProduct(q) / det;
		return t >= 0 ? t : null;
	}
}
