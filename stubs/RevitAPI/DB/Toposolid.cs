// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>A solid of terrain on a level: its boundary (a sketch), and its top shaped by points.</summary>
public class Toposolid : HostObject
{
	public Toposolid() { }

	public ElementId SketchId { get; private set; } = ElementId.InvalidElementId;

	/// <summary>A Toposolid within the loops, its top flat at the level until shaped.</summary>
	public static Toposolid Create(Document document, IList<CurveLoop> profileLoops, ElementId topoTypeId, ElementId levelId)
	{
		Toposolid solid = Make(document, topoTypeId, levelId, profileLoops[0].Select(c => c.GetEndPoint(0)));
		solid.SketchId = document.AddElement(new Sketch(profileLoops, solid.Id)).Id;
		return solid;
	}

	/// <summary>A Toposolid through the points: its boundary is their outline, its top shaped by all of them.</summary>
	public static Toposolid Create(Document document, IList<XYZ> points, ElementId topoTypeId, ElementId levelId)
	{
		if (points.Count < 3) throw new Autodesk.Revit.Exceptions.ArgumentException("A Toposolid needs at least three points.");
		Level level = (Level)document.GetElement(levelId);
		Toposolid solid = Make(document, topoTypeId, levelId, points);
		solid.GetSlabShapeEditor().AddPoints(points.Select(p => new XYZ(p.X, p.Y, p.Z - level.Elevation)).ToList());
		return solid;
	}

	static Toposolid Make(Document document, ElementId topoTypeId, ElementId levelId, IEnumerable<XYZ> corners)
	{
		if (document.GetElement(topoTypeId) is not ToposolidType) throw new Autodesk.Revit.Exceptions.ArgumentException("topoTypeId is not a Toposolid type.");
		if (document.GetElement(levelId) is not Level) throw new Autodesk.Revit.Exceptions.ArgumentException("levelId is not a level.");
		Toposolid solid = document.AddElement(new Toposolid { LevelId = levelId });
		solid.Category = Category.GetCategory(document, BuiltInCategory.OST_Toposolid);
		solid.ChangeTypeId(topoTypeId);
		solid.Corners = corners.ToList();
		solid.AddParameter("Height Offset From Level", StorageType.Double, SpecTypeId.Length, BuiltInParameter.TOPOSOLID_HEIGHTABOVELEVEL_PARAM).Set(0.0);
		return solid;
	}

	/// <summary>
	/// Off Revit: the Toposolid's body: its top the surface through its shape's points (at its level plus
	/// its height offset, triangulated in plan), down by its type's thickness, closed round its outline.
	/// </summary>
	public override GeometryElement get_Geometry(Options options)
	{
		double thickness = (Document?.GetElement(GetTypeId()) as ToposolidType)?.GetCompoundStructure()?.GetWidth() ?? 0;
		XYZ top = new XYZ(0, 0, AboveLevel(BuiltInParameter.TOPOSOLID_HEIGHTABOVELEVEL_PARAM));
		// A point shaped again at the same place in plan stands for the one before it.
		List<XYZ> points = GetSlabShapeEditor().SlabShapeVertices.Select(v => v.Position).GroupBy(p => (Math.Round(p.X, 6), Math.Round(p.Y, 6))).Select(g => g.Last() + top).ToList();
		if (points.Count < 3 || thickness <= 0) return null;
		XYZ down = new XYZ(0, 0, thickness);
		List<int[]> triangles = Triangulate(points);
		HashSet<(int, int)> sides = triangles.SelectMany(t => new[] { (t[0], t[1]), (t[1], t[2]), (t[2], t[0]) }).ToHashSet();
		List<Face> faces = new();
		foreach (int[] t in triangles)
		{
			faces.Add(new PlanarFace(new[] { points[t[0]], points[t[1]], points[t[2]] }));
			faces.Add(new PlanarFace(new[] { points[t[2]] - down, points[t[1]] - down, points[t[0]] - down }));
		}
		// The outline: the sides of one triangle only.
		foreach ((int a, int b) in sides.Where(s => !sides.Contains((s.Item2, s.Item1))))
			faces.Add(new PlanarFace(new[] { points[a] - down, points[b] - down, points[b], points[a] }));
		return new GeometryElement(new GeometryObject[] { new Solid(faces) });
	}

	/// <summary>Off Revit: the points' Delaunay triangles in plan (Bowyer–Watson), each counter-clockwise seen from above.</summary>
	static List<int[]> Triangulate(List<XYZ> points)
	{
		int n = points.Count;
		double minX = points.Min(p => p.X), minY = points.Min(p => p.Y), size = 10 * Math.Max(points.Max(p => p.X) - minX, points.Max(p => p.Y) - minY) + 1;
		List<XYZ> all = points.Concat(new[] { new XYZ(minX - size, minY - size, 0), new XYZ(minX + 2 * size, minY - size, 0), new XYZ(minX - size, minY + 2 * size, 0) }).ToList();
		List<int[]> triangles = new() { new[] { n, n + 1, n + 2 } };
		bool InCircle(int[] t, XYZ p)
		{
			XYZ a = all[t[0]] - p, b = all[t[1]] - p, c = all[t[2]] - p;
			return (a.X * a.X + a.Y * a.Y) * (b.X * c.Y - c.X * b.Y) - (b.X * b.X + b.Y * b.Y) * (a.X * c.Y - c.X * a.Y) + (c.X * c.X + c.Y * c.Y) * (a.X * b.Y - b.X * a.Y) > 1e-12;
		}
		for (int i = 0; i < n; i++)
		{
			List<int[]> cavity = triangles.Where(t => InCircle(t, all[i])).ToList();
			List<(int, int)> sides = cavity.SelectMany(t => new[] { (t[0], t[1]), (t[1], t[2]), (t[2], t[0]) }).ToList();
			triangles.RemoveAll(cavity.Contains);
			foreach ((int a, int b) in sides.Where(s => !sides.Contains((s.Item2, s.Item1))))
				triangles.Add(new[] { a, b, i });
		}
		return triangles.Where(t => t.All(k => k < n)).ToList();
	}
}
