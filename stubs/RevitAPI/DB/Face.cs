// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>A face held as its triangles (a planar polygon or a faceted patch).</summary>
public class Face : GeometryObject
{
	readonly Mesh mesh;

	public Face(Mesh mesh) { this.mesh = mesh; }

	public Mesh Triangulate() => mesh;
	public ElementId MaterialElementId { get; set; } = ElementId.InvalidElementId;
	/// <summary>Set when the geometry was asked for with ComputeReferences.</summary>
	public Reference Reference { get; internal set; }

	/// <summary>The face's own UV: lengths along its first triangle's first edge and across it, from its first corner.</summary>
	(XYZ origin, XYZ u, XYZ v) Frame()
	{
		MeshTriangle t = mesh.get_Triangle(0);
		XYZ u = (t.get_Vertex(1) - t.get_Vertex(0)).Normalize(), n = u.CrossProduct(t.get_Vertex(2) - t.get_Vertex(0)).Normalize();
		return (t.get_Vertex(0), u, n.CrossProduct(u));
	}

	/// <summary>Where a curve (its chord, off Revit) passes through the face's triangles: Overlap with the points, else Disjoint.</summary>
	public SetComparisonResult Intersect(Curve curve, out IntersectionResultArray results)
	{
		results = new IntersectionResultArray();
		XYZ start = curve.GetEndPoint(0), direction = curve.GetEndPoint(1) - start;
		for (int i = 0; i < mesh.NumTriangles; i++)
		{
			MeshTriangle t = mesh.get_Triangle(i);
			XYZ e1 = t.get_Vertex(1) - t.get_Vertex(0), e2 = t.get_Vertex(2) - t.get_Vertex(0), p = direction.CrossProduct(e2);
			double det = e1.DotProduct(p);
			if (Math.Abs(det) < 1e-12) continue;
			XYZ s = start - t.get_Vertex(0), q = s.CrossProduct(e1);
			double u = s.DotProduct(p) / det, v = direction.DotProduct(q) / det, along = e2.DotProduct(q) / det;
			if (u < -1e-9 || v < -1e-9 || u + v > 1 + 1e-9 || along < -1e-9 || along > 1 + 1e-9) continue;
			results.Append(new IntersectionResult { XYZPoint = start + direction * along, Parameter = along });
		}
		if (results.Size > 0) return SetComparisonResult.Overlap;
		results = null;
		return SetComparisonResult.Disjoint;
	}

	/// <summary>The nearest point of the face's triangles.</summary>
	public IntersectionResult Project(XYZ point)
	{
		if (mesh.NumTriangles == 0) return null;
		XYZ best = null;
		for (int i = 0; i < mesh.NumTriangles; i++)
		{
			XYZ q = Closest(mesh.get_Triangle(i), point);
			if (best == null || q.DistanceTo(point) < best.DistanceTo(point)) best = q;
		}
		var (origin, u, v) = Frame();
		return new IntersectionResult { XYZPoint = best, Distance = best.DistanceTo(point), UVPoint = new UV((best - origin).DotProduct(u), (best - origin).DotProduct(v)) };
	}

	/// <summary>The outward normal of the triangle at the UV point.</summary>
	public XYZ ComputeNormal(UV point)
	{
		var (origin, u, v) = Frame();
		XYZ at = origin + u * point.U + v * point.V;
		MeshTriangle nearest = Enumerable.Range(0, mesh.NumTriangles).Select(mesh.get_Triangle).OrderBy(t => Closest(t, at).DistanceTo(at)).First();
		return (nearest.get_Vertex(1) - nearest.get_Vertex(0)).CrossProduct(nearest.get_Vertex(2) - nearest.get_Vertex(0)).Normalize();
	}

	static XYZ Closest(MeshTriangle t, XYZ p)
	{
		XYZ a = t.get_Vertex(0), b = t.get_Vertex(1), c = t.get_Vertex(2), n = (b - a).CrossProduct(c - a).Normalize();
		XYZ q = p - n * (p - a).DotProduct(n);
		bool inside = new[] { (a, b), (b, c), (c, a) }.All(e => (e.Item2 - e.Item1).CrossProduct(q - e.Item1).DotProduct(n) >= 0);
		if (inside) return q;
		return new[] { (a, b), (b, c), (c, a) }.Select(e =>
		{
			XYZ d = e.Item2 - e.Item1;
			double s = Math.Max(0, Math.Min(1, (p - e.Item1).DotProduct(d) / Math.Max(1e-18, d.DotProduct(d))));
			return e.Item1 + d * s;
		}).OrderBy(x => x.DistanceTo(p)).First();
	}
	public Mesh Triangulate(double levelOfDetail) => mesh;

	public double Area
	{
		get
		{
			double a = 0;
			for (int i = 0; i < mesh.NumTriangles; i++)
			{
				MeshTriangle t = mesh.get_Triangle(i);
				a += (t.get_Vertex(1) - t.get_Vertex(0)).CrossProduct(t.get_Vertex(2) - t.get_Vertex(0)).GetLength() / 2;
			}
			return a;
		}
	}
}
