// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>
/// Builds geometry from planar polygons. Each polygon is fanned into triangles; a face set whose
/// every edge is shared by exactly two faces is closed and becomes a solid (when the target allows),
/// otherwise a mesh (when the fallback allows).
/// </summary>
public class TessellatedShapeBuilder : IDisposable
{
	readonly List<List<TessellatedFace>> sets = new();
	List<TessellatedFace> open;
	TessellatedShapeBuilderResult result;

	public TessellatedShapeBuilderTarget Target { get; set; } = TessellatedShapeBuilderTarget.Solid;
	public TessellatedShapeBuilderFallback Fallback { get; set; } = TessellatedShapeBuilderFallback.Mesh;

	public void OpenConnectedFaceSet(bool isSolid) => open = new List<TessellatedFace>();
	public void AddFace(TessellatedFace face) => (open ?? throw new InvalidOperationException("No face set is open.")).Add(face);
	public void CloseConnectedFaceSet() { sets.Add(open); open = null; }

	public void Build()
	{
		List<GeometryObject> objects = new();
		bool allClosed = true, any = false;
		foreach (List<TessellatedFace> set in sets)
		{
			List<Face> faces = set.Where(f => f.Vertices.Count >= 3).Select(f => new Face(Fan(f.Vertices))).ToList();
			if (faces.Count == 0) continue;
			any = true;
			bool closed = IsClosed(set);
			allClosed &= closed;
			if (closed && Target != TessellatedShapeBuilderTarget.Mesh) objects.Add(new Solid(faces));
			else if (Target == TessellatedShapeBuilderTarget.Mesh || Fallback != TessellatedShapeBuilderFallback.Abort)
				objects.Add(new Mesh(faces.SelectMany(f => f.Triangulate().Vertices), Enumerable.Range(0, faces.Sum(f => f.Triangulate().NumTriangles)).Select(i => new[] { 3 * i, 3 * i + 1, 3 * i + 2 })));
		}
		TessellatedShapeBuilderOutcome outcome = !any || objects.Count == 0 ? TessellatedShapeBuilderOutcome.Nothing
			: objects.All(o => o is Solid) ? TessellatedShapeBuilderOutcome.TessellatedSolid
			: allClosed ? TessellatedShapeBuilderOutcome.Closed : TessellatedShapeBuilderOutcome.Mesh;
		result = new TessellatedShapeBuilderResult(outcome, objects);
	}

	public TessellatedShapeBuilderResult GetBuildResult() => result ?? throw new InvalidOperationException("Build has not been called.");
	public void Clear() { sets.Clear(); open = null; result = null; }
	public void Dispose() { }

	/// <summary>The polygon as triangles from its first corner, three vertices apiece.</summary>
	static Mesh Fan(IList<XYZ> v)
	{
		List<XYZ> points = new();
		for (int i = 1; i + 1 < v.Count; i++) { points.Add(v[0]); points.Add(v[i]); points.Add(v[i + 1]); }
		return new Mesh(points, Enumerable.Range(0, points.Count / 3).Select(i => new[] { 3 * i, 3 * i + 1, 3 * i + 2 }));
	}

	static bool IsClosed(List<TessellatedFace> faces)
	{
		Dictionary<(long, long, long, long, long, long), int> edges = new();
		static (long, long, long) K(XYZ p) => ((long)Math.Round(p.X * 1e6), (long)Math.Round(p.Y * 1e6), (long)Math.Round(p.Z * 1e6));
		foreach (TessellatedFace f in faces)
			for (int i = 0; i < f.Vertices.Count; i++)
			{
				var a = K(f.Vertices[i]); var b = K(f.Vertices[(i + 1) % f.Vertices.Count]);
				var key = a.CompareTo(b) <= 0 ? (a.Item1, a.Item2, a.Item3, b.Item1, b.Item2, b.Item3) : (b.Item1, b.Item2, b.Item3, a.Item1, a.Item2, a.Item3);
				edges[key] = edges.TryGetValue(key, out int n) ? n + 1 : 1;
			}
		return edges.Values.All(n => n == 2);
	}
}
