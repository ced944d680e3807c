// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>
/// Cuts of solids by planes. Off Revit the solids are taken as convex: the face left where a plane
/// cuts is the outline (convex hull) of the cut, and the intersection of two solids is the first cut
/// by every face plane of the second.
/// </summary>
public static class BooleanOperationsUtils
{
	/// <summary>The part of the solid on the side the plane's normal points to.</summary>
	public static Solid CutWithHalfSpace(Solid solid, Plane plane) => Cut(solid, plane.Origin, plane.Normal);

	public static Solid ExecuteBooleanOperation(Solid solid0, Solid solid1, BooleanOperationsType booleanType)
	{
		if (booleanType != BooleanOperationsType.Intersect)
			throw new Autodesk.Revit.Exceptions.InvalidOperationException("Off Revit only the intersection of solids is worked out.");
		Solid result = solid0;
		foreach (Face face in solid1.Faces)
		{
			Mesh mesh = face.Triangulate();
			for (int t = 0; t < mesh.NumTriangles; t++)
			{
				MeshTriangle tri = mesh.get_Triangle(t);
				XYZ normal = (tri.get_Vertex(1) - tri.get_Vertex(0)).CrossProduct(tri.get_Vertex(2) - tri.get_Vertex(0));
				if (normal.GetLength() < 1e-12) continue;
				result = Cut(result, tri.get_Vertex(0), normal.Normalize().Negate());
			}
		}
		return result;
	}

	static Solid Cut(Solid solid, XYZ origin, XYZ normal)
	{
		const double eps = 1e-9;
		List<Face> faces = new();
		List<XYZ> section = new();
		List<XYZ> Clip(IList<XYZ> polygon)
		{
			List<XYZ> kept = new();
			for (int i = 0; i < polygon.Count; i++)
			{
				XYZ a = polygon[i], b = polygon[(i + 1) % polygon.Count];
				double da = (a - origin).DotProduct(normal), db = (b - origin).DotProduct(normal);
				if (da >= -eps) kept.Add(a);
				if (Math.Abs(da) <= eps) section.Add(a);
				if ((da > eps && db < -eps) || (da < -eps && db > eps))
				{
					XYZ x = a + (b - a) * (da / (da - db));
					kept.Add(x);
					section.Add(x);
				}
			}
			return kept;
		}
		foreach (Face face in solid.Faces)
		{
			if (face is PlanarFace planar)
			{
				List<XYZ> kept = Clip(planar.Corners);
				if (kept.Count >= 3) faces.Add(new PlanarFace(kept));
				continue;
			}
			Mesh mesh = face.Triangulate();
			List<XYZ> vertices = new();
			List<int[]> triangles = new();
			for (int t = 0; t < mesh.NumTriangles; t++)
			{
				MeshTriangle tri = mesh.get_Triangle(t);
				List<XYZ> kept = Clip(new[] { tri.get_Vertex(0), tri.get_Vertex(1), tri.get_Vertex(2) });
				for (int k = 1; k + 1 < kept.Count; k++)
				{
					triangles.Add(new[] { vertices.Count, vertices.Count + 1, vertices.Count + 2 });
					vertices.AddRange(new[] { kept[0], kept[k], kept[k + 1] });
				}
			}
			if (triangles.Count > 0) faces.Add(new Face(new Mesh(vertices, triangles)));
		}
		List<XYZ> cap = Hull(section, normal);
		if (cap.Count >= 3) faces.Add(new PlanarFace(cap));
		return new Solid(faces);
	}

	/// <summary>The convex outline of points on a plane, running clockwise about the normal (so the face points against it).</summary>
	static List<XYZ> Hull(List<XYZ> points, XYZ normal)
	{
		if (points.Count < 3) return new List<XYZ>();
		XYZ seed = Math.Abs(normal.Z) < 0.9 ? XYZ.BasisZ : XYZ.BasisX;
		XYZ u = seed.CrossProduct(normal).Normalize(), v = normal.CrossProduct(u);
		List<XYZ> sorted = points.OrderBy(p => p.DotProduct(u)).ThenBy(p => p.DotProduct(v)).ToList();
		double Turn(XYZ o, XYZ a, XYZ b) => (a - o).DotProduct(u) * (b - o).DotProduct(v) - (a - o).DotProduct(v) * (b - o).DotProduct(u);
		List<XYZ> hull = new();
		foreach (bool upper in new[] { false, true })
		{
			int start = hull.Count;
			foreach (XYZ p in upper ? Enumerable.Reverse(sorted) : sorted)
			{
				while (hull.Count >= start + 2 && Turn(hull[^2], hull[^1], p) <= 1e-12) hull.RemoveAt(hull.Count - 1);
				hull.Add(p);
			}
			hull.RemoveAt(hull.Count - 1);
		}
		hull.Reverse();
		return hull;
	}
}
